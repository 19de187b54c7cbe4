// Stand-in for the agent plug-in common library's utilities (Torritix.Genoa.Agent.Plugin.Common.Utilities):
// plug-in data, WMI, the certificate validator, telemetry dumps, registry helpers, the secure object store and
// the machine GUID, each doing its work on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPolicyReceiverPluginData
    {
        long PolicyIteration { get; set; }
    }

    /// <summary>
    /// Keeps T in a JSON file named after PluginCacheIdentifier in the agent data directory; a new T when absent.
    /// </summary>
    public abstract class BasePluginDataUtility<T> where T : class, new()
    {
        private readonly IAgent agent;
        private readonly ILog log;
        private readonly object sync = new object();
        private T data;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            this.agent = agent;
            this.log = log;
        }

        protected abstract string PluginCacheIdentifier { get; }

        private string FilePath => Path.Combine(agent.AgentDataDirectory, PluginCacheIdentifier + ".json");

        private T Data => data ??= File.Exists(FilePath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(FilePath)) : new T();

        public TResult ReadPluginData<TResult>(Func<T, TResult> read)
        {
            lock (sync)
            {
                return read(Data);
            }
        }

        public void UpdatePluginData(Action<T> update)
        {
            lock (sync)
            {
                update(Data);
            }
        }

        public void SecureSavePluginCache()
        {
            lock (sync)
            {
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Data));
            }
            log?.Trace($"Plugin data saved to {FilePath}");
        }
    }

    public sealed class WMIDriveRelationship : IWMIDriveRelationship
    {
        public string DriveLetter { get; set; }
        public double LogicalDiskSize { get; set; }
        public string UniqueID { get; set; }
        public List<IVolume> MountedFolders { get; set; } = new List<IVolume>();
        public int DiskIndex { get; set; }
        public double PhysicalDiskSize { get; set; }
        public string PhysicalDiskType { get; set; }
    }

    /// <summary>
    /// This machine seen as WMI would show it: the fixed drives from DriveInfo, one disk each, the logical
    /// processors, and no monitors.
    /// </summary>
    public sealed class WMI : IWMI
    {
        private readonly Func<ILog> log;

        public WMI(Func<ILog> log)
        {
            this.log = log;
        }

        internal static List<DriveInfo> FixedDrives() =>
            DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).ToList();

        internal static double Gigabytes(long bytes) => Math.Round(bytes / (1024.0 * 1024 * 1024), 2);

        public bool IsAvailable() => FixedDrives().Count > 0;

        public List<IWMIDriveRelationship> GetPhysicalDiskLogicalDriveRelationship()
        {
            var drives = FixedDrives();
            log()?.Trace($"WMI: {drives.Count} fixed drive(s)");
            return drives.Select((d, i) => (IWMIDriveRelationship)new WMIDriveRelationship
            {
                DriveLetter = d.Name,
                LogicalDiskSize = Gigabytes(d.TotalSize),
                UniqueID = $"{d.DriveFormat}:{d.Name}",
                DiskIndex = i,
                PhysicalDiskSize = Gigabytes(d.TotalSize),
                PhysicalDiskType = d.DriveType.ToString()
            }).ToList();
        }

        public List<string> GetAdditionalCPUs() =>
            Enumerable.Range(0, Environment.ProcessorCount).Select(i => $"{RuntimeInformation.ProcessArchitecture} processor {i}").ToList();

        public List<MonitorInfo> GetMonitorInfo() => new List<MonitorInfo>();
    }

    /// <summary>
    /// Nothing is code-signed here, so there is nothing to validate.
    /// </summary>
    public sealed class CertValidator : ICertValidator
    {
    }

    public static class DumpTelemetryDataUtility
    {
        public static void DumpTelemetryData(ILog log, string data, string folder)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"telemetry_dump_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.txt");
            File.WriteAllText(path, data ?? string.Empty);
            log?.Warning($"Telemetry data dumped to {path}");
        }
    }

    public static class RegistryHelper
    {
        /// <summary>
        /// The integer value under HKLM\path, or the default when it is absent or not a number.
        /// </summary>
        public static int GetRegKeyInt(string path, string name, int defaultValue)
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
            return int.TryParse(key?.GetValue(name)?.ToString(), out int value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// Stores objects as XML in a registry value or a file. The real store encrypts them with a key bound to
    /// the machine GUID; there is no DPAPI here, so they are kept as plain XML.
    /// </summary>
    public sealed class PersistObject : IDisposable
    {
        public PersistObject(string machineGuid)
        {
        }

        private static TResult Guard<TResult>(Func<TResult> action, TResult failed, bool throwExceptions)
        {
            try
            {
                return action();
            }
            catch when (!throwExceptions)
            {
                return failed;
            }
        }

        public bool SaveObjectToRegistry(object o, RegistryKey key, string identifier, bool throwExceptions) =>
            Guard(() => { key.SetValue(identifier, XmlHelper.SerializeObject(o)); return true; }, false, throwExceptions);

        public object LoadObjectFromRegistry(Type t, RegistryKey key, string identifier, bool throwExceptions) =>
            Guard(() => key.GetValue(identifier) is string xml ? XmlHelper.DeserializeObject(t, xml) : null, null, throwExceptions);

        public bool DeleteObjectFromRegistry(RegistryKey key, string identifier, bool throwExceptions) =>
            Guard(() => { key.DeleteValue(identifier, false); return true; }, false, throwExceptions);

        public bool SaveObjectToFile(object o, string path, bool throwExceptions) =>
            Guard(() => { File.WriteAllText(path, XmlHelper.SerializeObject(o)); return true; }, false, throwExceptions);

        public object LoadObjectFromFile(Type t, string path, bool throwExceptions) =>
            Guard(() => XmlHelper.DeserializeObject(t, File.ReadAllText(path)), null, throwExceptions);

        public void Dispose()
        {
        }
    }

    public static class AppHelper
    {
        public static string GetWindowsMachineGuid() =>
            File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
    }
}
