// Stand-in for the agent plug-in common library's performance policy (Torritix.Genoa.Agent.Plugin.Common.
// Policy.Performance): the policy JSON read into PerformancePolicy_V2.
using System;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.Performance
{
    public sealed class PerformancePolicy_V2
    {
        public bool Enabled { get; set; }
        public uint SecondsPerSample { get; set; }
        public uint SecondsPerAggregation { get; set; }
        public uint SecondsPerFlush { get; set; }
        public uint SecondsPerDepCheck { get; set; }
        public bool EnableSystemInfo { get; set; }
        public bool EnableOsInfo { get; set; }
        public bool EnableUserInfo { get; set; }
        public bool EnableCpu { get; set; }
        public bool EnableMemory { get; set; }
        public bool EnableBattery { get; set; }
        public bool EnableDisk { get; set; }
        public bool EnableDisplay { get; set; }
        public bool EnableDrive { get; set; }
        public bool EnableForegroundApp { get; set; }
        public bool EnableNetwork { get; set; }
        public bool EnableGPU { get; set; }
        public bool EnableProcess { get; set; }
        public float MinimumProcessCpuPercent { get; set; }
        public int MinimumProcessDiskBytes { get; set; }
        public uint ForegroundAppOverlapSeconds { get; set; }
        public GenoaQueueSettings SamplesUploadQueue { get; set; }
    }

    public sealed class PerformancePolicyManagement
    {
        private readonly ILog log;

        private PerformancePolicyManagement(ILog log)
        {
            this.log = log;
        }

        public static PerformancePolicyManagement GetInstance(ILog log) => new PerformancePolicyManagement(log);

        /// <summary>
        /// The policy, or null (with the reason logged) when it does not parse or lacks the upload queue settings.
        /// </summary>
        public PerformancePolicy_V2 ValidateAndMigrate(PluginPolicy rawPolicy)
        {
            PerformancePolicy_V2 policy;
            try
            {
                policy = JsonConvert.DeserializeObject<PerformancePolicy_V2>(rawPolicy?.Policy ?? "");
            }
            catch (Exception ex)
            {
                log?.Error("PerformancePolicyManagement: policy does not parse: " + ex.Message);
                return null;
            }

            if (policy?.SamplesUploadQueue?.Watermark == null)
            {
                log?.Error("PerformancePolicyManagement: policy lacks the upload queue settings");
                return null;
            }

            return policy;
        }
    }
}
