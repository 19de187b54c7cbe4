// Stand-in for the agent plug-in common library's interfaces (Torritix.Genoa.Agent.Plugin.Common.Interfaces):
// WMI, the certificate validator and the capture engine, as the plug-ins call them.
using System.Collections.Generic;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IVolume
    {
        string Label { get; }
        double Capacity { get; }
    }

    public interface IWMIDriveRelationship
    {
        string DriveLetter { get; }
        double LogicalDiskSize { get; }
        string UniqueID { get; }
        List<IVolume> MountedFolders { get; }
        int DiskIndex { get; }
        double PhysicalDiskSize { get; }
        string PhysicalDiskType { get; }
    }

    public sealed class MonitorInfo
    {
        public string InstanceName { get; set; }
        public string MonitorId { get; set; }
    }

    public interface IWMI
    {
        bool IsAvailable();
        List<IWMIDriveRelationship> GetPhysicalDiskLogicalDriveRelationship();
        List<string> GetAdditionalCPUs();
        List<MonitorInfo> GetMonitorInfo();
    }

    public interface ICertValidator
    {
    }

    public static class DependencyStatus
    {
        public enum Value
        {
            Available,
            Unavailable
        }
    }

    public interface ITelemetryCaptureWrapper
    {
        void Configure(string name, string value);
        void StartCapture();
        void StopCapture();
        void FlushSamples();
        void GetCachedJson(ref string json);
        string Retrieve(string name);
        void StartScreenLock();
        void StopScreenLock();
        DependencyStatus.Value GetPerfCtrStatus();
        void Release();
    }
}
