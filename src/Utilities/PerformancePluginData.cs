/*
 * Plugin data whose only value is the 64-bit PolicyIteration counter.
 */
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.Performance.Utilities
{
    public sealed class PerformancePluginData : IPolicyReceiverPluginData
    {
        public long PolicyIteration { get; set; }
    }
}
