/*
 * Dependency status whose single flag reads false until a caller sets it.
 */
namespace Torritix.Genoa.Agent.Plugin.Performance
{
    public class UserPluginDependencyStatus
    {
        public bool PerformanceCounters { get; set; }
    }
}
