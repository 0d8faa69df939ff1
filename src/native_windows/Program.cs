/*
 * Starts a desktop app that shows a bundled web UI in a WebView2 control inside a WinForms window.
 * Main sets DPI awareness and parses arguments. PrepareRuntimeAndDataFolders then fills the shared
 * static folder fields, extracts the embedded WebView2 assemblies and native loader into a
 * per-user runtime folder, and unpacks the zipped web content whenever its stamp changes. Once
 * preparation is done, an AssemblyResolve handler loads the WebView2 assemblies from that folder,
 * so the folder must be ready before any WebView2 type is used. LaunchStudioUi checks that a
 * WebView2 runtime is installed and runs StudioMainForm. A --verify-out path makes failures go to
 * a JSON file instead of a dialog.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FrostQrStudioHyper
{
    internal static class NativeWin32
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibrary(string lpFileName);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);
        [DllImport("dwmapi.dll")]
        internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Asks for the awareness context handle -4 first. If that call returns false, or throws
        /// because the entry point is absent, it falls back to the system-wide DPI-aware call. Any
        /// error there is swallowed, so startup never fails in this method.
        /// </summary>
        internal static void EnablePerMonitorDpiV2()
        {
            try
            {
                if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                {
                    SetProcessDPIAware();
                }
            }
            catch 
            { 
                try { SetProcessDPIAware(); } catch { }
            }
        }

        /// <summary>
        /// Best effort: sets DWM attribute 20 to 1. If that returns a nonzero HRESULT, it retries
        /// with attribute 19. The size argument 4 is the byte size of the int, and every failure is
        /// ignored.
        /// </summary>
        internal static void TryEnableDarkTitleBar(IntPtr hwnd)
        {
            try
            {
                int dark = 1;
                if (DwmSetWindowAttribute(hwnd, 20, ref dark, 4) != 0)
                {
                    DwmSetWindowAttribute(hwnd, 19, ref dark, 4);
                }
            }
            catch { }
        }
    }

    internal static class Bootstrap
    {
        /// <summary>
        /// Set by PrepareRuntimeAndDataFolders and read afterwards by Main and
        /// ResolveEmbeddedAssembly.
        /// </summary>
        private static string _runtimeDir = "";
        private static string _wwwDir = "";
        private static string _userDataDir = "";
        /// <summary>
        /// Becomes false only when a .frost_installed marker file exists beside the executable. It
        /// decides where user data is stored.
        /// </summary>
        private static bool _isPortable = true;

        private const string RuntimeVersionTag = "1.0.1-hotfix02";

        /// <summary>
        /// Tests writability by creating the folder, then writing and deleting a uniquely named
        /// probe file. Any exception at any step, such as access denied, makes the result false.
        /// </summary>
        private static bool IsDirectoryWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".frost_write_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites destPath with the named manifest resource, because FileMode.Create truncates
        /// an existing file. A missing resource raises FileNotFoundException, which propagates to
        /// the error handler in Main.
        /// </summary>
        private static void ExtractResourceAlways(string resName, string destPath)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(resName))
            {
                if (s == null) throw new FileNotFoundException("Embedded resource missing: " + resName);
                using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    s.CopyTo(fs);
                }
            }
        }

        private static void ExtractResourceIfMissing(string resName, string destPath)
        {
            // A file that exists but has zero length, such as one left by an interrupted copy, is
            // treated as missing and extracted again.
            if (File.Exists(destPath) && new FileInfo(destPath).Length > 0)
            {
                return;
            }
            ExtractResourceAlways(resName, destPath);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            NativeWin32.EnablePerMonitorDpiV2();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string outPath = null;
            string frostqrPath = null;
            // Later arguments win, so with two existing .frostqr paths the last one is used. A
            // .frostqr argument naming a file that does not exist is ignored. Surrounding quotes
            // are trimmed from the value, so --verify-out="out.json" yields out.json.
            foreach (string a in args)
            {
                if (a.StartsWith("--verify-out=", StringComparison.OrdinalIgnoreCase))
                {
                    outPath = a.Substring("--verify-out=".Length).Trim('"');
                }
                else if (a.EndsWith(".frostqr", StringComparison.OrdinalIgnoreCase) && File.Exists(a))
                {
                    frostqrPath = a;
                }
            }

            try
            {
                PrepareRuntimeAndDataFolders();
                // Registered after extraction so the handler can find the DLLs. It only runs for
                // assemblies that normal probing fails to locate.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
                string loaderPath = Path.Combine(_runtimeDir, "WebView2Loader.dll");
                // Loading the native loader by full path puts it in the process before any
                // WebView2 call needs it. The returned handle is not checked.
                if (File.Exists(loaderPath))
                {
                    NativeWin32.LoadLibrary(loaderPath);
                }

                return LaunchStudioUi(_wwwDir, _userDataDir, _isPortable, frostqrPath, outPath);
            }
            catch (Exception ex)
            {
                string detailed = "FROST QR STUDIO HYPER could not initialize.\n\n" + ex.Message;
                // In verify mode the file receives {"ok":false,"error":...}, with the full
                // exception text serialized as a JSON string, and the exit code is 2. Otherwise
                // the user sees a dialog and the exit code is 1.
                if (!string.IsNullOrEmpty(outPath))
                {
                    try
                    {
                        JavaScriptSerializer jss = new JavaScriptSerializer();
                        File.WriteAllText(outPath, "{\"ok\":false,\"error\":" + jss.Serialize(ex.ToString()) + "}", Encoding.UTF8);
                    }
                    catch { }
                    return 2;
                }
                MessageBox.Show(detailed, "FROST QR STUDIO HYPER v1.0.1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static int LaunchStudioUi(string wwwDir, string userDataDir, bool isPortable, string initialFrostQrPath, string verifyOutPath)
        {
            try
            {
                // An empty version string, or any exception from this query, is treated as no
                // runtime installed. Both the verify and dialog paths then return 3, and verify
                // mode writes a fixed JSON error.
                string v = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrWhiteSpace(v))
                {
                    throw new InvalidOperationException("Microsoft Edge WebView2 Runtime is not installed on this Windows PC.");
                }
            }
            catch
            {
                string msg = "Microsoft Edge WebView2 Runtime is required to run FROST QR STUDIO HYPER Desktop.\n\n" +
                             "Windows 10/11 includes WebView2 by default via Windows Update. Please install the free Microsoft Edge WebView2 Runtime (Evergreen) or use FROST QR STUDIO WEB OFFLINE.";
                if (!string.IsNullOrEmpty(verifyOutPath))
                {
                    File.WriteAllText(verifyOutPath, "{\"ok\":false,\"error\":\"WebView2 Runtime missing\"}", Encoding.UTF8);
                    return 3;
                }
                MessageBox.Show(msg, "FROST QR STUDIO HYPER — WebView2 Runtime Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 3;
            }

            var form = new StudioMainForm(wwwDir, userDataDir, isPortable, initialFrostQrPath, verifyOutPath);
            // ExitCode is read after the message loop ends, and the form is disposed even if Run
            // throws.
            try
            {
                Application.Run(form);
                return form.ExitCode;
            }
            finally
            {
                form.Dispose();
            }
        }

        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            // Only the two managed WebView2 assemblies are served from the runtime folder.
            // Returning null for any other name lets normal load failure continue.
            string shortName = new AssemblyName(args.Name).Name ?? "";
            if (shortName == "Microsoft.Web.WebView2.Core" || shortName == "Microsoft.Web.WebView2.WinForms")
            {
                string candidate = Path.Combine(_runtimeDir, shortName + ".dll");
                if (File.Exists(candidate))
                {
                    return Assembly.LoadFrom(candidate);
                }
            }
            return null;
        }

        private static void PrepareRuntimeAndDataFolders()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            bool isInstalled = File.Exists(Path.Combine(exeDir, ".frost_installed"));
            _isPortable = !isInstalled;
            string baseLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string baseRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            
            // The runtime folder name includes the version tag, so a different tag gets a fresh
            // folder instead of reusing files extracted under another tag.
            _runtimeDir = Path.Combine(baseLocal, "FROST_QR_STUDIO_HYPER", "runtime_" + RuntimeVersionTag);
            _wwwDir = Path.Combine(_runtimeDir, "www");
            Directory.CreateDirectory(_runtimeDir);
            
            if (_isPortable)
            {
                // A portable copy keeps its data beside the executable when that folder is
                // writable. Otherwise it uses the same roaming-profile folder as an installed
                // copy.
                string portableDataCandidate = Path.Combine(exeDir, "FROST_QR_STUDIO_DATA");
                if (IsDirectoryWritable(portableDataCandidate))
                {
                    _userDataDir = portableDataCandidate;
                }
                else
                {
                    _userDataDir = Path.Combine(baseRoaming, "FROST QR STUDIO HYPER", "UserData");
                }
            }
            else
            {
                _userDataDir = Path.Combine(baseRoaming, "FROST QR STUDIO HYPER", "UserData");
            }
            Directory.CreateDirectory(_userDataDir);
            
            // These calls only fill files that are missing or empty, so DLLs already in the
            // runtime folder are kept across launches that share the tag.
            ExtractResourceIfMissing("Microsoft.Web.WebView2.Core.dll", Path.Combine(_runtimeDir, "Microsoft.Web.WebView2.Core.dll"));
            ExtractResourceIfMissing("Microsoft.Web.WebView2.WinForms.dll", Path.Combine(_runtimeDir, "Microsoft.Web.WebView2.WinForms.dll"));
            ExtractResourceIfMissing("WebView2Loader.dll", Path.Combine(_runtimeDir, "WebView2Loader.dll"));
            
            // The stamp combines the tag with the executable's last write time in ticks. Replacing
            // the executable therefore forces the web content to be extracted again, even when the
            // tag is unchanged.
            string stampTag = RuntimeVersionTag + "_" + new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTimeUtc.Ticks;
            string stampFile = Path.Combine(_wwwDir, ".frost_www_stamp");
            string previous = File.Exists(stampFile) ? File.ReadAllText(stampFile, Encoding.UTF8).Trim() : "";
            // Extraction runs again when the stamp differs or index.html is missing. The old
            // folder is deleted first because ExtractToDirectory throws if a target file already
            // exists. The stamp is written last, so an extraction that throws leaves no matching
            // stamp and the next launch retries.
            if (previous != stampTag || !File.Exists(Path.Combine(_wwwDir, "index.html")))
            {
                if (Directory.Exists(_wwwDir))
                {
                    try { Directory.Delete(_wwwDir, true); } catch { }
                }
                Directory.CreateDirectory(_wwwDir);
                string zipPath = Path.Combine(_runtimeDir, "app_www.zip");
                ExtractResourceAlways("app_www.zip", zipPath);
                ZipFile.ExtractToDirectory(zipPath, _wwwDir);
                try { File.Delete(zipPath); } catch { }
                // new UTF8Encoding(false) writes no byte-order mark, and the reading side trims
                // the text before comparing.
                File.WriteAllText(stampFile, stampTag, new UTF8Encoding(false));
            }
        }
    }
}
