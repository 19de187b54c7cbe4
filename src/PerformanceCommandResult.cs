/*
 * Plain data holder with no logic, pairing a result value with two separate string payloads,
 * Content and SysInfoContent.
 */
namespace Torritix.Genoa.Agent.Plugin.Performance
{
    public class PerformanceCommandResult
    {
        public PerformanceResult_ApiResults Result { get; set; }
        public string Content { get; set; }
        public string SysInfoContent { get; set; }
    }
}
