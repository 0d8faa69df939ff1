/*
 * Hosts a local web UI in a WebView2 control inside a WinForms window and bridges it to the
 * desktop. The constructor can read a project file given at startup into pending fields. On Load,
 * the WebView2 environment is created with the user data folder, and the web asset folder is
 * mapped to a virtual host. Navigation is confined to that host plus data and blob URIs before
 * index.html loads. The page sends JSON messages carrying an action and optional id;
 * OnWebMessageReceived runs save, open, copy and consume-pending actions and answers through
 * PostResponse with the same id. When a verify output path is given, the form instead polls the
 * page until it is ready, writes a JSON report there, sets ExitCode and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FrostQrStudioHyper
{
    internal sealed class StudioMainForm : Form
    {
        /// <summary>
        /// Folder served as the frost.local virtual host by the mapping in OnFormLoad.
        /// </summary>
        private readonly string _wwwDir;
        /// <summary>
        /// Profile folder passed to the WebView2 environment; the verify report also records it and
        /// whether it exists.
        /// </summary>
        private readonly string _userDataDir;
        private readonly bool _isPortable;
        /// <summary>
        /// A non-empty path switches on verify mode: results and initialization failures are
        /// written here as JSON and the form closes itself.
        /// </summary>
        private readonly string _verifyOutPath;
        /// <summary>
        /// Project file opened at startup, held until the page sends consumePendingFrostQr; both
        /// fields are cleared on delivery so the file is handed over at most once.
        /// </summary>
        private string _pendingFrostQrName;
        private string _pendingFrostQrContent;
        private readonly WebView2 _webView;
        /// <summary>
        /// Raised to 33554432 characters, above the serializer's default, so large base64 exports
        /// and project files in messages can be deserialized.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 33554432 };

        /// <summary>
        /// Result code for the caller: 0 success, 4 WebView2 initialization failed, 5 verify
        /// navigation failed, 6 page never reported ready, 7 error during verification.
        /// </summary>
        public int ExitCode { get; private set; }

        public StudioMainForm(string wwwDir, string userDataDir, bool isPortable, string initialFrostQrPath, string verifyOutPath)
        {
            _wwwDir = wwwDir;
            _userDataDir = userDataDir;
            _isPortable = isPortable;
            _verifyOutPath = verifyOutPath;
            ExitCode = 0;

            // A missing or unreadable file is ignored; the pending fields stay null and
            // consumePendingFrostQr then sends nothing.
            if (!string.IsNullOrEmpty(initialFrostQrPath) && File.Exists(initialFrostQrPath))
            {
                try
                {
                    _pendingFrostQrName = Path.GetFileName(initialFrostQrPath);
                    _pendingFrostQrContent = File.ReadAllText(initialFrostQrPath, Encoding.UTF8);
                }
                catch
                {
                }
            }

            Text = $"FROST QR STUDIO — HYPER EDITION v1.0.1{(_isPortable ? " (Portable)" : "")}";
            Width = 1380;
            Height = 860;
            MinimumSize = new Size(380, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 17, 32);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(11, 17, 32)
            };
            Controls.Add(_webView);

            // The dark title bar needs a window handle, so it is applied once the handle exists
            // rather than here.
            HandleCreated += (s, e) => NativeWin32.TryEnableDarkTitleBar(Handle);
            Load += OnFormLoad;
        }

        /// <summary>
        /// As an async void event handler it catches everything itself, because an exception could
        /// not reach any caller.
        /// </summary>
        private async void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                // The environment is created first so EnsureCoreWebView2Async stores the browser
                // profile in _userDataDir instead of the default location.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, _userDataDir, null);
                await _webView.EnsureCoreWebView2Async(env);

                CoreWebView2 wv = _webView.CoreWebView2;
                wv.Settings.AreDevToolsEnabled = false;
                wv.Settings.AreDefaultContextMenusEnabled = false;
                wv.Settings.IsStatusBarEnabled = false;
                wv.Settings.IsZoomControlEnabled = false;
                wv.Settings.IsBuiltInErrorPageEnabled = true;

                wv.SetVirtualHostNameToFolderMapping("frost.local", _wwwDir, CoreWebView2HostResourceAccessKind.Allow);

                // Cancels any navigation whose host is not frost.local and that is not a data: or
                // blob: URI, so links to other sites go nowhere; a URI that fails to parse is
                // cancelled too.
                wv.NavigationStarting += (s, args) =>
                {
                    try
                    {
                        Uri u = new Uri(args.Uri);
                        if (!string.Equals(u.Host, "frost.local", StringComparison.OrdinalIgnoreCase) &&
                            !args.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) &&
                            !args.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                        {
                            args.Cancel = true;
                        }
                    }
                    catch
                    {
                        args.Cancel = true;
                    }
                };

                // Marking the request handled without supplying a window suppresses every popup.
                wv.NewWindowRequested += (s, args) =>
                {
                    args.Handled = true;
                };

                wv.WebMessageReceived += OnWebMessageReceived;

                if (!string.IsNullOrEmpty(_verifyOutPath))
                {
                    // Attached before Navigate so the first completed navigation starts the
                    // verification.
                    wv.NavigationCompleted += OnVerifyNavigationCompleted;
                }

                wv.Navigate("https://frost.local/index.html");
            }
            catch (Exception ex)
            {
                // In verify mode the error goes to the report file instead of a message box, so an
                // unattended run is not blocked.
                ExitCode = 4;
                if (!string.IsNullOrEmpty(_verifyOutPath))
                {
                    try
                    {
                        File.WriteAllText(_verifyOutPath, _json.Serialize(new
                        {
                            ok = false,
                            error = ex.ToString()
                        }), Encoding.UTF8);
                    }
                    catch
                    {
                    }
                    Close();
                    return;
                }

                MessageBox.Show(
                    $"WebView2 initialization failed:\n\n{ex.Message}",
                    "FROST QR STUDIO HYPER",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Close();
            }
        }

        private async void OnVerifyNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Detached first so later navigations do not start a second polling run.
            _webView.CoreWebView2.NavigationCompleted -= OnVerifyNavigationCompleted;
            try
            {
                if (!e.IsSuccess)
                {
                    File.WriteAllText(_verifyOutPath, _json.Serialize(new
                    {
                        ok = false,
                        error = "NavigationFailed:" + e.WebErrorStatus
                    }), Encoding.UTF8);
                    ExitCode = 5;
                    Close();
                    return;
                }

                // The page counts as ready only when the root HTML exceeds 5000 characters, the
                // live preview contains an SVG and the scan guard pill text contains PASS; the
                // other fields are diagnostics for the report.
                string script = @"
                    (function(){
                        var root = document.getElementById('root');
                        var svg = document.querySelector('[data-testid=""live-qr-preview""] svg');
                        var sg = document.querySelector('[data-testid=""bottom-scanguard-pill""]');
                        var sgText = sg ? sg.textContent.trim() : '';
                        return JSON.stringify({
                            ready: Boolean(root && root.innerHTML.length > 5000 && svg && sgText.indexOf('PASS') >= 0),
                            rootLen: root ? root.innerHTML.length : 0,
                            hasQrSvg: Boolean(svg),
                            scanGuardText: sgText,
                            title: document.title,
                            href: location.href,
                            platform: document.querySelector('.hyper-shell') ? document.querySelector('.hyper-shell').getAttribute('data-platform') : '',
                            theme: document.documentElement.getAttribute('data-theme'),
                            overflowX: document.documentElement.scrollWidth - window.innerWidth
                        });
                    })();
                ";

                string lastJson = "{}";
                bool ok = false;
                // Polls up to 40 times with a 300 ms wait before each, about 12 seconds in all;
                // lastJson keeps the latest snapshot for the report even if ready never turns
                // true.
                for (int i = 0; i < 40; i++)
                {
                    await Task.Delay(300);
                    string scriptResult = await _webView.CoreWebView2.ExecuteScriptAsync(script);
                    if (!string.IsNullOrEmpty(scriptResult))
                    {
                        // ExecuteScriptAsync returns the script's value JSON-encoded, so the
                        // returned string arrives quoted; the first Deserialize unwraps it to the
                        // inner JSON text, the second parses that into fields.
                        lastJson = _json.Deserialize<string>(scriptResult);
                        var obj = _json.Deserialize<Dictionary<string, object>>(lastJson);
                        if (obj != null && obj.ContainsKey("ready") && Convert.ToBoolean(obj["ready"]))
                        {
                            ok = true;
                            break;
                        }
                    }
                }

                var output = new Dictionary<string, object>();
                output.Add("ok", ok);
                output.Add("runtimeVersion", CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
                output.Add("isPortable", _isPortable);
                output.Add("userDataDir", _userDataDir);
                output.Add("userDataDirExists", Directory.Exists(_userDataDir));
                // Embeds the last DOM snapshot as a nested object rather than as an escaped
                // string.
                output.Add("dom", _json.Deserialize<object>(lastJson));

                File.WriteAllText(_verifyOutPath, _json.Serialize(output), Encoding.UTF8);
                ExitCode = ok ? 0 : 6;
            }
            catch (Exception ex)
            {
                try
                {
                    File.WriteAllText(_verifyOutPath, _json.Serialize(new
                    {
                        ok = false,
                        error = ex.ToString()
                    }), Encoding.UTF8);
                }
                catch
                {
                }
                ExitCode = 7;
            }
            finally
            {
                // Runs on every path, including errors, so verify mode always ends the form.
                Close();
            }
        }

        /// <summary>
        /// Any exception in an action is swallowed, so a failed request, such as bad base64 or a
        /// write error, gets no reply at all.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = _json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                if (msg == null) return;

                string id = msg.ContainsKey("id") ? Convert.ToString(msg["id"]) : "";
                string action = msg.ContainsKey("action") ? Convert.ToString(msg["action"]) : "";

                if (action == "saveBinaryFile")
                {
                    string fileName = msg.ContainsKey("fileName") ? Convert.ToString(msg["fileName"]) : "frost-qr-hyper.png";
                    string b64 = msg.ContainsKey("base64Data") ? Convert.ToString(msg["base64Data"]) : "";
                    // Invalid base64 throws here and ends the handler silently; the 50 MB limit
                    // (52428800 bytes) is checked after decoding, so it applies to the decoded
                    // bytes.
                    byte[] bytes = Convert.FromBase64String(b64);
                    const int maxSize = 50 * 1024 * 1024;
                    if (bytes.Length > maxSize)
                    {
                        PostResponse(id, new { ok = false, error = "File exceeds 50 MB guard" });
                        return;
                    }

                    string ext = Path.GetExtension(fileName);
                    using (SaveFileDialog dlg = new SaveFileDialog())
                    {
                        dlg.Title = "Save FROST QR STUDIO Export";
                        dlg.FileName = SanitizeFileName(fileName);
                        // For "qr.svg" the filter becomes "SVG File (*.svg)|*.svg|All Files
                        // (*.*)|*.*"; a name without an extension offers only All Files.
                        dlg.Filter = string.IsNullOrEmpty(ext)
                            ? "All Files (*.*)|*.*"
                            : $"{ext.TrimStart('.').ToUpperInvariant()} File (*{ext})|*{ext}|All Files (*.*)|*.*";
                        if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.FileName))
                        {
                            File.WriteAllBytes(dlg.FileName, bytes);
                            PostResponse(id, new { ok = true, path = dlg.FileName });
                        }
                        else
                        {
                            PostResponse(id, new { ok = false, cancelled = true });
                        }
                    }
                    return;
                }

                if (action == "openFrostQrDialog")
                {
                    using (var dlg = new OpenFileDialog())
                    {
                        dlg.Title = "Open FROST QR Project (.frostqr)";
                        dlg.Filter = "FROST QR Project (*.frostqr;*.json)|*.frostqr;*.json|All Files (*.*)|*.*";
                        if (dlg.ShowDialog(this) == DialogResult.OK && File.Exists(dlg.FileName))
                        {
                            string content = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                            PostResponse(id, new { name = Path.GetFileName(dlg.FileName), content = content });
                        }
                        else
                        {
                            // A cancelled or missing selection replies with a null result, which
                            // the page can tell apart from a loaded file.
                            PostResponse(id, null);
                        }
                    }
                    return;
                }

                if (action == "copyText")
                {
                    string t = msg.ContainsKey("text") ? Convert.ToString(msg["text"]) : "";
                    if (!string.IsNullOrEmpty(t))
                    {
                        Clipboard.SetText(t);
                    }
                    // Replies true even when the text was empty and nothing was copied.
                    PostResponse(id, true);
                    return;
                }

                if (action == "consumePendingFrostQr")
                {
                    // No reply is posted; the content goes out as a separate external-file-open
                    // message, and nothing is sent when no file is pending.
                    if (!string.IsNullOrEmpty(_pendingFrostQrContent))
                    {
                        var payload = new
                        {
                            action = "external-file-open",
                            name = _pendingFrostQrName ?? "project.frostqr",
                            content = _pendingFrostQrContent
                        };
                        _pendingFrostQrName = null;
                        _pendingFrostQrContent = null;
                        _webView.CoreWebView2.PostWebMessageAsJson(_json.Serialize(payload));
                    }
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        private void PostResponse(string id, object result)
        {
            // Requests without an id get no reply.
            if (string.IsNullOrEmpty(id)) return;
            _webView.CoreWebView2.PostWebMessageAsJson(_json.Serialize(new { type = "response", id = id, result = result }));
        }

        /// <summary>
        /// Replaces each invalid file name character with an underscore and cuts the result to 120
        /// characters; for example "a:b?.png" becomes "a_b_.png", and blank input falls back to the
        /// default PNG name.
        /// </summary>
        private static string SanitizeFileName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "frost-qr-hyper.png";
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                raw = raw.Replace(c, '_');
            }
            if (raw.Length > 120) return raw.Substring(0, 120);
            return raw;
        }
    }
}
