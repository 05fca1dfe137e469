/*
 * Helpers that find the build output, make unique temporary folders and start processes with a
 * controlled HOME and PATH. RunChild starts this test exe again, and ChildProcess.Main picks a
 * command from its first argument. It calls the program's helper classes and prints Name=Value
 * lines, which RunChild parses into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TaltaNo.Tests
{
    /// <summary>
    /// Runs the built program, or ChildProcess.Main of this test exe, in a process of its own with
    /// a temporary HOME and the stand-ins of stubs/ first on PATH.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// The test exe and TaltaNo.exe are expected in this same folder.
        /// </summary>
        public static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ProgramExe = Path.Combine(OutputDir, "TaltaNo.exe");
        public static readonly string TestExe = Path.Combine(OutputDir, "TaltaNo.Tests.exe");

        /// <summary>
        /// Recomputed on each access. It walks up from the output folder to the first ancestor
        /// whose stubs folder holds cmd.exe, so a deeper bin folder still finds a stubs folder at
        /// the project root.
        /// </summary>
        public static string StubsDir
        {
            get
            {
                for (var dir = new DirectoryInfo(OutputDir); dir != null; dir = dir.Parent)
                {
                    string stubs = Path.Combine(dir.FullName, "stubs");
                    if (File.Exists(Path.Combine(stubs, "cmd.exe"))) return stubs;
                }
                throw new DirectoryNotFoundException("stubs/ not found above " + OutputDir);
            }
        }

        public static string NewTempDir()
        {
            // The GUID is formatted as 32 hex digits without dashes, so parallel tests never share
            // a folder. The folders are not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "taltano-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int Run(string exe, string arguments, string home, out string stdout)
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            // A null home leaves the caller's environment variables in place.
            if (home != null)
            {
                psi.EnvironmentVariables["HOME"] = home;
                // The XDG variables are removed so these locations are not taken from the caller's
                // environment alongside the temporary HOME.
                psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
                psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            }
            // The stubs folder goes first on PATH, so its programs are found before same-named
            // ones on the system. If it is missing, StubsDir throws before any process starts.
            psi.EnvironmentVariables["PATH"] = StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting. ReadToEnd returns only when the child
                // closes its output, so a full pipe can't block the child, and the 60 s limit
                // applies only after that.
                stdout = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " " + arguments);
                }
                return p.ExitCode;
            }
        }

        /// <summary>Runs one ChildProcess command and reads its Name=Value lines.</summary>
        public static Dictionary<string, string> RunChild(string command, string home)
        {
            string stdout;
            int code = Run(TestExe, command, home, out stdout);
            // The exception carries the child's output, which helps when a command fails or is
            // unknown.
            if (code != 0) throw new InvalidOperationException("child " + command + " exited with " + code + ": " + stdout);
            var values = new Dictionary<string, string>();
            // Lines are split on newline and trailing carriage returns are trimmed. For example,
            // "AgentPids=12,34\r" becomes key AgentPids with value "12,34". Lines without '=' or
            // starting with '=' are skipped, and a repeated key keeps its last value.
            foreach (string line in stdout.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1).TrimEnd('\r');
            }
            return values;
        }
    }

    /// <summary>
    /// Entry point of this test exe when a test starts it as a child process: Mono reads HOME once
    /// per process, so code that works under the user's profile runs here with a temporary one.
    /// </summary>
    internal static class ChildProcess
    {
        public static int Main(string[] args)
        {
            // No byte-order mark is written, so the first line starts directly with its key and
            // matches the UTF-8 decoding in Run.
            Console.OutputEncoding = new UTF8Encoding(false);
            // With no argument or an unknown command the method returns 1, which RunChild turns
            // into an exception.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "agent-inspect":
                    PrintStatus(AgentWatchdogHelper.Inspect());
                    return 0;
                case "agent-restart":
                    Console.WriteLine("Result=" + AgentWatchdogHelper.RestartAgent());
                    return 0;
                case "autostart-toggle":
                    // The error text is appended directly after True or False. With no error the
                    // line reads, for example, "Enable=True".
                    string error;
                    Console.WriteLine("Before=" + AutoStartHelper.IsEnabled());
                    Console.WriteLine("Enable=" + AutoStartHelper.SetEnabled(true, out error) + error);
                    Console.WriteLine("AfterEnable=" + AutoStartHelper.IsEnabled());
                    Console.WriteLine("Disable=" + AutoStartHelper.SetEnabled(false, out error) + error);
                    Console.WriteLine("AfterDisable=" + AutoStartHelper.IsEnabled());
                    return 0;
                default:
                    return 1;
            }
        }

        private static void PrintStatus(AgentStatusInfo info)
        {
            Console.WriteLine("TaskInstalled=" + info.TaskInstalled);
            Console.WriteLine("TaskState=" + info.TaskState);
            // The process IDs are joined with commas on one line, so a single key holds them all.
            Console.WriteLine("AgentPids=" + string.Join(",", info.AgentPids));
            Console.WriteLine("AgentUptimeText=" + info.AgentUptimeText);
            Console.WriteLine("ConfigDir=" + info.ConfigDir);
            Console.WriteLine("ConfigDirExists=" + info.ConfigDirExists);
            Console.WriteLine("StartVbsExists=" + info.StartVbsExists);
        }
    }
}
