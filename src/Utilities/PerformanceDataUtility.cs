/*
 * Ties the shared plugin data utility base to PerformancePluginData and supplies the cache
 * identifier string it overrides; all other behaviour comes from the base class.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.Performance.Utilities
{
    public sealed class PerformanceDataUtility : BasePluginDataUtility<PerformancePluginData>, IPerformanceDataUtility
    {
        protected override string PluginCacheIdentifier => "Performance Agent Plugin";

        public PerformanceDataUtility(IAgent p_agent, ILog p_log) : base(p_agent, p_log) 
        {

        }
    }
}
