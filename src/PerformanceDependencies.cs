/*
 * Holds two independent boolean flags, each false until set, for performance counters and WMI.
 */
using Torritix.Client.Framework.UserProcess.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;

namespace Torritix.Genoa.Agent.Plugin.Performance
{
    public class PerformanceDependencies
    {
        public bool PerformanceCounters { get; set; }
        public bool WMI { get; set; }
    }
}
