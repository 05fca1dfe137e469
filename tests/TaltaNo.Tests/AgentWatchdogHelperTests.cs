using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TaltaNo.Tests
{
    /// <summary>
    /// Inspect and RestartAgent in a child process with a temporary HOME, through the stand-ins for
    /// schtasks.exe, wmic.exe and wscript.exe, with a real node process as the agent.
    /// </summary>
    public class AgentWatchdogHelperTests : IDisposable
    {
        private readonly string home = TestSupport.NewTempDir();
        private readonly string configDir;

        public AgentWatchdogHelperTests()
        {
            configDir = Path.Combine(home, ".soldaren-air");
        }

        public void Dispose()
        {
            foreach (int pid in AgentPids(TestSupport.RunChild("agent-inspect", home)))
            {
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            }
        }

        [Fact]
        public void Nothing_set_up_shows_nothing_and_restart_says_why()
        {
            Dictionary<string, string> status = TestSupport.RunChild("agent-inspect", home);

            Assert.Equal("False", status["TaskInstalled"]);
            Assert.Equal("", status["AgentPids"]);
            Assert.Equal(configDir, status["ConfigDir"]);
            Assert.Equal("False", status["ConfigDirExists"]);
            Assert.Equal("False", status["StartVbsExists"]);
            Assert.StartsWith("未找到计划任务 SoldaRenAirAgentWatchdog", TestSupport.RunChild("agent-restart", home)["Result"]);
        }

        [Fact]
        public void Installed_task_and_running_agent_are_reported_with_pid_and_uptime()
        {
            SetUpAgent(withTask: true);
            int pid = StartAgentDirectly();

            Dictionary<string, string> status = WaitForAgent(p => p.Contains(pid));

            Assert.Equal("True", status["TaskInstalled"]);
            Assert.Equal("Ready", status["TaskState"]);
            Assert.EndsWith("秒", status["AgentUptimeText"]);
            Assert.Equal("True", status["ConfigDirExists"]);
            Assert.Equal("True", status["StartVbsExists"]);
        }

        [Theory]
        [InlineData(true, "已通过计划任务")]
        [InlineData(false, "已通过启动脚本")]
        public void Restart_stops_the_agent_and_starts_it_again(bool withTask, string expected)
        {
            SetUpAgent(withTask);
            int oldPid = StartAgentDirectly();
            WaitForAgent(p => p.Contains(oldPid));

            Assert.StartsWith(expected, TestSupport.RunChild("agent-restart", home)["Result"]);

            List<int> pids = AgentPids(WaitForAgent(p => p.Count > 0 && !p.Contains(oldPid)));
            Assert.DoesNotContain(oldPid, pids);
        }

        // The agent, its start script (a shell script here, as wscript.exe's stand-in runs it) and,
        // when asked, the watchdog task that runs the start script.
        private void SetUpAgent(bool withTask)
        {
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, "soldaren-air-agent.mjs"), "setInterval(() => {}, 1000);\n");
            File.WriteAllText(Path.Combine(configDir, "start-agent.vbs"),
                "cd \"$(dirname \"$0\")\" && nohup node soldaren-air-agent.mjs >/dev/null 2>&1 &\n");
            if (withTask)
            {
                Directory.CreateDirectory(Path.Combine(home, ".schtasks"));
                File.WriteAllText(Path.Combine(home, ".schtasks", AgentWatchdogHelper.TaskName),
                    "sh \"" + Path.Combine(configDir, "start-agent.vbs") + "\"\n");
            }
        }

        private int StartAgentDirectly()
        {
            var psi = new ProcessStartInfo("node", "soldaren-air-agent.mjs")
            {
                UseShellExecute = false,
                WorkingDirectory = configDir,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi)) return p.Id;
        }

        private Dictionary<string, string> WaitForAgent(Func<List<int>, bool> condition)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (true)
            {
                Dictionary<string, string> status = TestSupport.RunChild("agent-inspect", home);
                if (condition(AgentPids(status))) return status;
                Assert.True(wait.Elapsed < TimeSpan.FromSeconds(15), "agent not seen: " + status["AgentPids"]);
                Thread.Sleep(300);
            }
        }

        private static List<int> AgentPids(Dictionary<string, string> status)
        {
            return status["AgentPids"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }
    }
}
