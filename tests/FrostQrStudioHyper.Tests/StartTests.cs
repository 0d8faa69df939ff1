/*
 * Launches a copy of the studio executable under mono with --verify-out, then checks its exit code
 * and the JSON report it writes. Each run gets fresh temporary folders for the executable and for
 * HOME, plus an explicit PATH, so a test decides whether a .frost_installed marker sits beside the
 * executable and whether chromium can be found. Parallel test runs are turned off for the whole
 * assembly, so these processes and the UI-thread tests in StudioTests never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrostQrStudioHyper.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The first PATH directory holding a file named mono; with none, First throws and the type
        /// initializer fails, so every test in this class fails before any process starts.
        /// </summary>
        private static readonly string Mono = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(dir => Path.Combine(dir, "mono")).First(File.Exists);

        internal static string NewTempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "frostqr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The assembly is copied with its .config into exeDir so the program takes exeDir as its
        /// own folder. XDG_CONFIG_HOME and XDG_DATA_HOME are removed so data locations fall back to
        /// HOME, as the installed test expects with HOME/.config. The report is read only after
        /// exit, and a run that writes none makes File.ReadAllText throw FileNotFoundException.
        /// </summary>
        private static int VerifyCopy(string exeDir, string home, string path, out Dictionary<string, object> report)
        {
            string exe = typeof(StudioMainForm).Assembly.Location;
            string copy = Path.Combine(exeDir, Path.GetFileName(exe));
            File.Copy(exe, copy);
            File.Copy(exe + ".config", copy + ".config");
            string reportPath = Path.Combine(home, "report.json");
            var start = new ProcessStartInfo(Mono, "\"" + copy + "\" \"--verify-out=" + reportPath + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables["PATH"] = path;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(reportPath));
                return process.ExitCode;
            }
        }

        [Fact]
        public void SelfCheckReportsTheStudioReadyWithPortableData()
        {
            string exeDir = NewTempFolder();
            Dictionary<string, object> report;

            // No marker file is written, so the copy counts as portable and keeps its data in
            // FROST_QR_STUDIO_DATA beside the executable.
            Assert.Equal(0, VerifyCopy(exeDir, NewTempFolder(), Environment.GetEnvironmentVariable("PATH"), out report));

            var dom = (Dictionary<string, object>)report["dom"];
            Assert.True((bool)report["ok"]);
            Assert.True((bool)dom["hasQrSvg"]);
            Assert.Contains("PASS", (string)dom["scanGuardText"]);
            Assert.Equal("desktop", dom["platform"]);
            Assert.True((bool)report["isPortable"]);
            Assert.Equal(Path.Combine(exeDir, "FROST_QR_STUDIO_DATA"), report["userDataDir"]);
            Assert.True((bool)report["userDataDirExists"]);
        }

        [Fact]
        public void InstalledCopyKeepsUserDataInTheRoamingFolder()
        {
            string exeDir = NewTempFolder();
            string home = NewTempFolder();
            // Only the marker's presence matters; its contents are empty.
            File.WriteAllText(Path.Combine(exeDir, ".frost_installed"), "");
            Dictionary<string, object> report;

            Assert.Equal(0, VerifyCopy(exeDir, home, Environment.GetEnvironmentVariable("PATH"), out report));

            Assert.False((bool)report["isPortable"]);
            Assert.Equal(Path.Combine(home, ".config", "FROST QR STUDIO HYPER", "UserData"), report["userDataDir"]);
        }

        [Fact]
        public void MissingRuntimeExitsWithThree()
        {
            Dictionary<string, object> report;

            // PATH is an empty folder, so chromium cannot be found, while mono still starts
            // through its full path.
            Assert.Equal(3, VerifyCopy(NewTempFolder(), NewTempFolder(), NewTempFolder(), out report));

            Assert.False((bool)report["ok"]);
            Assert.Equal("WebView2 Runtime missing", report["error"]);
        }
    }
}
