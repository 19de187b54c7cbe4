using System;

namespace Torritix.Genoa.Agent.Plugin.Performance.Utilities
{
    /// <summary>
    /// The plugin data store as the agent plugin uses it; PerformanceDataUtility gets these members from
    /// BasePluginDataUtility.
    /// </summary>
    public interface IPerformanceDataUtility
    {
        TResult ReadPluginData<TResult>(Func<PerformancePluginData, TResult> read);
        void UpdatePluginData(Action<PerformancePluginData> update);
        void SecureSavePluginCache();
    }
}
