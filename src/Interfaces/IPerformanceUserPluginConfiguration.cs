/*
 * Contract for the performance settings: every value is both readable and writable, so a caller
 * can load, change and store a configuration through the interface alone.
 */
using Torritix.Genoa.Agent.Plugin.Common;
using System;

namespace Torritix.Genoa.Agent.Plugin.Performance.Interfaces
{
    public interface IPerformanceUserPluginConfiguration
    {
        #region Properties

        /// <summary>
        /// Sample and aggregation intervals are unsigned seconds; the contract allows zero and sets
        /// no upper bound.
        /// </summary>
        uint SecondsBetweenSamples { get; set; }
        uint SecondsBetweenAggregations { get; set; }
        DateTime LastUpdated { get; set; }

        bool EnableSystemInfo { get; set; }
        bool EnableOsInfo { get; set; }
        bool EnableUserInfo { get; set; }
        bool EnableCpu { get; set; }
        bool EnableMemory { get; set; }
        bool EnableBattery { get; set; }
        bool EnableDisk { get; set; }
        bool EnableDisplay { get; set; }
        bool EnableDrive { get; set; }
        bool EnableForegroundApp { get; set; }
        bool EnableNetwork { get; set; }
        bool EnableGPU { get; set; }
        bool EnableProcess { get; set; }

        float MinimumProcessCpuPercent { get; set; }
        int MinimumProcessDiskBytes { get; set; }

        uint ForegroundAppOverlapSeconds { get; set; }

        string TelemetryPipeName { get; set; }
        string TelemetryPipeEntropyBase64 { get; set; }

        #endregion

    }
}
