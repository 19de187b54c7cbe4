// Stand-in for the native capture engine (Torritix.Genoa.Agent.Plugin.Common.Interop.TelemetryCaptureWrapper):
// keeps its Configure settings, and each flush closes the current sample with one node per configured
// IncludeCounters_* category, read from this machine through .NET and /sys.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.Common.Interop
{
    public sealed class TelemetryCaptureWrapper : ITelemetryCaptureWrapper
    {
        private const string DrmFolder = "/sys/class/drm";
        private readonly Func<ILog> log;
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly JArray samples = new JArray();
        private bool capturing;
        // Start of the open sample; null while none is open (not capturing, or the screen is locked).
        private DateTime? sampleStart;

        public TelemetryCaptureWrapper(Func<ILog> log, GenoaNativeMethods nativeMethods, ICertValidator certValidator)
        {
            this.log = log;
        }

        public void Configure(string name, string value)
        {
            lock (samples)
            {
                settings[name] = value;
            }
        }

        public void StartCapture()
        {
            lock (samples)
            {
                capturing = true;
                sampleStart = DateTime.UtcNow;
                log()?.Trace("TelemetryCaptureWrapper: capturing " + string.Join(", ", settings.Keys.Where(k => k.StartsWith("IncludeCounters_"))));
            }
        }

        public void StopCapture()
        {
            lock (samples)
            {
                capturing = false;
                sampleStart = null;
            }
        }

        public void Release() => StopCapture();

        public void FlushSamples()
        {
            lock (samples)
            {
                CloseSample();
                sampleStart = capturing ? DateTime.UtcNow : null;
            }
        }

        public void StartScreenLock()
        {
            lock (samples)
            {
                CloseSample();
                sampleStart = null;
            }
        }

        public void StopScreenLock()
        {
            lock (samples)
            {
                sampleStart ??= capturing ? DateTime.UtcNow : null;
            }
        }

        /// <summary>
        /// The buffered samples with their headers, emptying the buffer; "" when there is nothing.
        /// </summary>
        public void GetCachedJson(ref string json)
        {
            lock (samples)
            {
                if (samples.Count == 0)
                {
                    json = string.Empty;
                    return;
                }
                var cached = new JObject
                {
                    ["Endpoint"] = new JObject
                    {
                        ["MachineName"] = Environment.MachineName,
                        ["OsDescription"] = RuntimeInformation.OSDescription,
                        ["InsightsVersion"] = settings.GetValueOrDefault("InsightsVersion"),
                        ["InternalDisplayIsPresent"] = settings.GetValueOrDefault("InternalDisplayIsPresent"),
                        ["InternalDisplaySizeInInches"] = settings.GetValueOrDefault("InternalDisplaySizeInInches")
                    },
                    ["User"] = new JObject { ["Name"] = Environment.UserName, ["Domain"] = Environment.UserDomainName },
                    ["Samples"] = new JArray(samples)
                };
                samples.Clear();
                json = cached.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// This machine's internal display: a connected eDP or LVDS connector; its size is not known here.
        /// </summary>
        public string Retrieve(string name)
        {
            switch (name)
            {
                case "InternalDisplayIsPresent":
                    return ConnectedDisplays().Any(d => d.Contains("eDP") || d.Contains("LVDS")) ? "1" : "0";
                case "InternalDisplaySizeInInches":
                    return "0";
                default:
                    return settings.GetValueOrDefault(name);
            }
        }

        public DependencyStatus.Value GetPerfCtrStatus() =>
            File.Exists("/proc/stat") ? DependencyStatus.Value.Available : DependencyStatus.Value.Unavailable;

        private static IEnumerable<string> ConnectedDisplays() =>
            !Directory.Exists(DrmFolder) ? Enumerable.Empty<string>() : Directory.GetDirectories(DrmFolder)
                .Where(d => File.Exists(Path.Combine(d, "status")) && File.ReadAllText(Path.Combine(d, "status")).Trim() == "connected")
                .Select(Path.GetFileName);

        private void CloseSample()
        {
            if (sampleStart == null)
            {
                return;
            }
            var sample = new JObject { ["SampleId"] = Guid.NewGuid().ToString(), ["start"] = sampleStart.Value, ["end"] = DateTime.UtcNow };
            var drives = WMI.FixedDrives();
            foreach (string category in settings.Keys.Where(k => k.StartsWith("IncludeCounters_")))
            {
                switch (category)
                {
                    case "IncludeCounters_SystemInfo":
                        sample["SystemInfo"] = new JObject { ["MachineName"] = Environment.MachineName, ["Architecture"] = RuntimeInformation.OSArchitecture.ToString(), ["LogicalProcessors"] = Environment.ProcessorCount };
                        break;
                    case "IncludeCounters_OsInfo":
                        sample["OsInfo"] = new JObject { ["Description"] = RuntimeInformation.OSDescription, ["Version"] = Environment.OSVersion.VersionString };
                        break;
                    case "IncludeCounters_UserInfo":
                        sample["UserInfo"] = new JObject { ["UserName"] = Environment.UserName, ["Domain"] = Environment.UserDomainName };
                        break;
                    case "IncludeCounters_Cpu":
                        sample["Cpu"] = new JObject { ["LogicalProcessors"] = Environment.ProcessorCount, ["CaptureProcessCpuSeconds"] = Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds };
                        break;
                    case "IncludeCounters_Memory":
                        sample["Memory"] = new JObject { ["TotalBytes"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, ["CaptureProcessWorkingSetBytes"] = Environment.WorkingSet };
                        break;
                    case "IncludeCounters_Battery":
                        sample["Batteries"] = new JArray(Directory.Exists("/sys/class/power_supply") ? Directory.GetDirectories("/sys/class/power_supply")
                            .Where(d => File.Exists(Path.Combine(d, "capacity")))
                            .Select(d => new JObject { ["name"] = Path.GetFileName(d), ["percent"] = File.ReadAllText(Path.Combine(d, "capacity")).Trim() }) : Enumerable.Empty<JObject>());
                        break;
                    case "IncludeCounters_Disk":
                        sample["PhysicalDisks"] = new JArray(drives.Select((d, i) => new JObject { ["name"] = $"{i} {d.Name}", ["freeGb"] = WMI.Gigabytes(d.AvailableFreeSpace) }));
                        break;
                    case "IncludeCounters_Display":
                        sample["Displays"] = new JArray(ConnectedDisplays().Select(d => new JObject { ["MonitorId"] = d }));
                        break;
                    case "IncludeCounters_Drive":
                        sample["Drives"] = new JArray(drives.Select(d => new JObject { ["name"] = d.Name, ["format"] = d.DriveFormat, ["freeGb"] = WMI.Gigabytes(d.AvailableFreeSpace) }));
                        break;
                    case "IncludeCounters_ForegroundApp":
                        // No desktop session here, so no foreground application.
                        sample["ForegroundApp"] = new JObject();
                        break;
                    case "IncludeCounters_Network":
                        sample["Network"] = new JArray(NetworkInterface.GetAllNetworkInterfaces().Select(n => (n.Name, Statistics: n.GetIPStatistics())).Select(n => new JObject
                        {
                            ["name"] = n.Name,
                            ["bytesSent"] = n.Statistics.BytesSent,
                            ["bytesReceived"] = n.Statistics.BytesReceived
                        }));
                        break;
                    case "IncludeCounters_GPU":
                        sample["GPU"] = new JArray(Directory.Exists(DrmFolder) ? Directory.GetDirectories(DrmFolder).Select(Path.GetFileName).Where(n => Regex.IsMatch(n, @"^card\d+$")) : Enumerable.Empty<string>());
                        break;
                    case "IncludeCounters_Processes":
                        sample["Processes"] = new JArray(Processes());
                        break;
                }
            }
            samples.Add(sample);
        }

        /// <summary>
        /// Processes whose share of the machine's CPU since they started reaches MinimumProcessCpuPercent.
        /// </summary>
        private IEnumerable<JObject> Processes()
        {
            float.TryParse(settings.GetValueOrDefault("MinimumProcessCpuPercent"), out float minimumPercent);
            var found = new List<JObject>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    double percent = process.TotalProcessorTime.TotalSeconds * 100 / (DateTime.Now - process.StartTime).TotalSeconds / Environment.ProcessorCount;
                    if (percent >= minimumPercent)
                    {
                        found.Add(new JObject { ["name"] = process.ProcessName, ["pid"] = process.Id, ["cpuPercent"] = Math.Round(percent, 2), ["workingSetBytes"] = process.WorkingSet64 });
                    }
                }
                catch (Exception)
                {
                    // The process ended or cannot be read.
                }
                finally
                {
                    process.Dispose();
                }
            }
            return found;
        }
    }
}
