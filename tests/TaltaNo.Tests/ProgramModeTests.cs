/*
 * Each test starts the built TaltaNo.exe as a separate process with its own arguments and a fresh
 * temporary HOME, then checks what it prints, its exit code and the files it leaves behind. The
 * dependency check and uninstall tests first build a folder or a fake user profile, so the outcome
 * depends only on what the test put there. The tray test only checks that the process is still
 * running after five seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TaltaNo.Tests
{
    /// <summary>The command-line modes, run through the built TaltaNo.exe.</summary>
    public class ProgramModeTests
    {
        [Fact]
        public void Check_names_missing_and_empty_dlls_and_exits_2()
        {
            string dir = TestSupport.NewTempDir();
            // The program runs from a copy placed beside one real DLL and one empty DLL, with the
            // loader left out, so the check has to catch both an empty file and a missing file.
            File.Copy(TestSupport.ProgramExe, Path.Combine(dir, "TaltaNo.exe"));
            File.Copy(Path.Combine(TestSupport.OutputDir, "Microsoft.Web.WebView2.Core.dll"), Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll"));
            File.WriteAllBytes(Path.Combine(dir, "Microsoft.Web.WebView2.WinForms.dll"), new byte[0]);

            string stdout;
            int code = TestSupport.Run(Path.Combine(dir, "TaltaNo.exe"), "--check", dir, out stdout);

            // The list is comma-separated with no spaces, and the empty WinForms DLL comes before
            // the missing loader.
            Assert.Equal("NATIVE_WEBVIEW2_FAIL missing_dlls=Microsoft.Web.WebView2.WinForms.dll,WebView2Loader.dll", stdout.Trim());
            Assert.Equal(2, code);
        }

        [Fact]
        public void CheckUpdateSim_reports_the_updater_ready_and_the_manifest_url()
        {
            string stdout;
            // A fresh temporary HOME keeps the simulation from reading anything in the real user
            // profile.
            int code = TestSupport.Run(TestSupport.ProgramExe, "--check-update-sim", TestSupport.NewTempDir(), out stdout);

            Assert.Equal(0, code);
            Assert.StartsWith("UPDATER_SIM_OK version=v1.1.0 updater=ready tls12=enabled", stdout);
            // Only the start and the trimmed end of the line are fixed, so fields between them can
            // vary.
            Assert.EndsWith(" manifest_url=https://updates.example/soldaren/download/win-native-version.json", stdout.Trim());
        }

        [Fact]
        public void Tray_mode_opens_the_main_window_and_keeps_running()
        {
            var psi = new ProcessStartInfo(TestSupport.ProgramExe, "--url=https://portal.example/wolong/") { UseShellExecute = false };
            // This test starts the process itself instead of calling TestSupport.Run, so only HOME
            // is replaced and PATH stays as inherited.
            psi.EnvironmentVariables["HOME"] = TestSupport.NewTempDir();
            using (Process p = Process.Start(psi))
            {
                // Here the window waits at its prompt about the missing WebView2 runtime.
                bool exited = p.WaitForExit(5000);
                // Killing a still-running process keeps it from outliving the test.
                if (!exited) p.Kill();
                // ExitCode is read only after an exit, because reading it on a running process
                // throws InvalidOperationException.
                Assert.False(exited, "TaltaNo.exe ended with " + (exited ? p.ExitCode : 0));
            }
        }

        [Fact]
        public void Silent_uninstall_removes_autostart_shortcut_uninstall_key_and_install_folder()
        {
            string home = TestSupport.NewTempDir();
            string shortcut = Path.Combine(home, "Desktop", MainForm.AppDisplayName + ".lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            // Only the file's presence matters, so an empty shortcut is enough.
            File.WriteAllText(shortcut, "");
            // Mono keeps HKEY_CURRENT_USER as folders of values.xml files under ~/.mono/registry.
            string hkcu = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion");
            // The path to the run key's values.xml is kept, because uninstall may rewrite that
            // file or delete it.
            string runValues = WriteRegistryValue(Path.Combine(hkcu, "run"), "TaltaNo", "\"C:\\TaltaNo.exe\"");
            WriteRegistryValue(Path.Combine(hkcu, "uninstall", "taltano"), "DisplayName", MainForm.AppDisplayName);
            string installDir = Path.Combine(home, ".local", "share", "SoldaRen", "AirNative");
            Directory.CreateDirectory(installDir);
            File.WriteAllText(Path.Combine(installDir, "TaltaNo.exe"), "");

            string stdout;
            // The arguments are passed as one string, and the child process splits them into two
            // arguments.
            int code = TestSupport.Run(TestSupport.ProgramExe, "--uninstall --silent", home, out stdout);

            Assert.Equal(0, code);
            Assert.False(File.Exists(shortcut));
            // A missing values file and a file without the entry both count as removed.
            Assert.DoesNotContain("TaltaNo", File.Exists(runValues) ? File.ReadAllText(runValues) : "");
            Assert.False(Directory.Exists(Path.Combine(hkcu, "uninstall", "taltano")));
            // The install folder is allowed to disappear after the program exits, so the test
            // polls every 200 ms for up to 15 s.
            Stopwatch wait = Stopwatch.StartNew();
            while (Directory.Exists(installDir) && wait.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(200);
            Assert.False(Directory.Exists(installDir));
        }

        /// <summary>
        /// Writes a Mono-style values.xml holding one string value and returns its path. The value
        /// is XML-escaped, but the name is inserted as is, so names must not contain quotes or
        /// angle brackets.
        /// </summary>
        private static string WriteRegistryValue(string keyDir, string name, string value)
        {
            Directory.CreateDirectory(keyDir);
            string file = Path.Combine(keyDir, "values.xml");
            File.WriteAllText(file, "<values>\n<value name=\"" + name + "\"\ntype=\"string\">" + System.Security.SecurityElement.Escape(value) + "</value>\n</values>\n");
            return file;
        }
    }
}
