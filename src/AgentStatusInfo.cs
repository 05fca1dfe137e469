/*
 * Result of one AgentWatchdogHelper.Inspect call, read by AgentStatusDialog. AgentPids is never
 * null; AgentUptimeText is empty when no agent process runs.
 */
using System.Collections.Generic;

namespace TaltaNo
{
    internal sealed class AgentStatusInfo
    {
        public bool TaskInstalled;
        public string TaskState = "";
        public List<int> AgentPids = new List<int>();
        public string AgentUptimeText = "";
        public string ConfigDir = "";
        public bool ConfigDirExists;
        public bool StartVbsExists;
    }
}
