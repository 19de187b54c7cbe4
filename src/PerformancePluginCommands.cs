/*
 * Numeric codes for the plugin's commands and API results.
 */
namespace Torritix.Genoa.Agent.Plugin.Performance
{
    /// <summary>
    /// Every member has an explicit value: -1 is the invalid or unknown case and the rest count up
    /// from zero, so existing numbers must stay fixed.
    /// </summary>
    public enum PerfCtrCommand
    {
        InvalidCommand = -1,
        ProcessUpdatedConfigAndRestart = 0,
        StartCapture = 1,
        FlushSamples = 2,
        StopCapture = 3,
        SetSystemInfo = 4,
        GetSystemInfo = 5,
        StartScreenLock = 6,
        StopScreenLock = 7,
        GetCaptureStatus = 8,
        GetDependencyStatus = 9,
        MarkCycle = 10
    }

    public enum PerformanceResult_ApiResults
    {
        UnknownError = -1,
        Success = 0,
        InvalidConfig = 1,
        InvalidFilePath = 2,
        InvalidCaptureInterface = 3,
        CertValidationFailed = 4,
        EmptyCachedJson = 5,
        UnknownCommand = 6,
        SendToAgentFailed = 7
    }
}
