/*
 * Holds one plugin's performance settings as a plain mutable object. It has no constructor,
 * defaults or checks, so each flag starts false, each number zero, the strings null and
 * LastUpdated at DateTime.MinValue until a caller sets them.
 */
using System;
using Torritix.Genoa.Agent.Plugin.Performance.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Performance.Implementations
{
    public class PerformanceUserPluginConfiguration : IPerformanceUserPluginConfiguration
    {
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
        /// <summary>
        /// The timing values are unsigned, so they can never be negative, but nothing here rejects
        /// zero.
        /// </summary>
        public uint ForegroundAppOverlapSeconds { get; set; }
        public uint SecondsBetweenSamples { get; set; }
        public uint SecondsBetweenAggregations { get; set; }
        public DateTime LastUpdated { get; set; }
        public string TelemetryPipeName { get; set; }
        public string TelemetryPipeEntropyBase64 { get; set; }
    }
}
