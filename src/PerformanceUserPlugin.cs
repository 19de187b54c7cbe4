/*
 * Runs in the user process as a plugin that drives a native telemetry capture wrapper on commands
 * from the agent and sends the collected JSON back to the agent over a named pipe.
 * OnAgentRequestReceived dispatches each command to a handler, and the handlers share one capture
 * wrapper guarded by a single lock; the handler's result comes back serialized as XML. Capture can
 * start only after ReceiveConfig has stored a configuration. StopCapture saves unsent telemetry to
 * a cache file through PersistObject, and the next StartCapture sends that file first. Before
 * sending, the JSON loses samples shorter than five seconds and gains drive, disk, monitor and CPU
 * details from WMI. Power suspend and resume callbacks stop and restart capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.Common.Interop;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Genoa.Agent.Plugin.Performance.Interfaces;
using Torritix.Genoa.Agent.Plugin.Performance.Utilities;
using Torritix.Client.Framework.UserProcess.Interfaces;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Collections.Concurrent;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using System.Threading;

namespace Torritix.Genoa.Agent.Plugin.Performance
{
    /// <summary>
    /// The attribute takes its id, name, version and description from the private constants below,
    /// and PluginGuid parses the same id string, so the two always agree.
    /// </summary>
    [Plugin(pluginId, pluginName, Version = pluginVersion, Description = pluginDescription)]
    public sealed class PerformanceUserPlugin : BaseLifecycleManagement, IUserProcessPlugin
    {
        /// <summary>
        /// Parsed once from the braced id string. Changing pluginId also changes the identifier
        /// under which PerformanceSystemInfo is loaded and saved, because SecureDataLoad and
        /// SecureDataSave are keyed on pluginId.
        /// </summary>
        public static readonly Guid PluginGuid = new Guid(PerformanceUserPlugin.pluginId);

        private const string pluginName = "Performance UserProcess plugin";
        private const string pluginVersion = "1.0";
        private const string pluginId = "{44C22F50-B227-49A9-98C4-8115F1DE30F6}";
        private const string pluginDescription = "Plugin responsible for capturing user-specific system performance metrics.";

        // Timeout in seconds for SendTelemetryToAgentAsync()
        private const int sendTelemetryToAgentAsyncTimeoutSeconds = 60;
        // Timeout in seconds for RPC message to Agent
        private const int sendRPCMessageTimeoutSeconds = 15;

        // Power-management event values
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_POWERSETTINGCHANGE = 32787;
        /// <summary>
        /// The power callback returns this for every event, unknown ones included, so native code
        /// always sees success.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Created once in the constructor and handed to each new TelemetryCaptureWrapper that
        /// StartCapture builds.
        /// </summary>
        private readonly ICertValidator certValidator;
        /// <summary>
        /// The current capture wrapper, null when no capture is running. It is read and replaced
        /// only under cptrInterfaceSyncObject. Every handler except StartCapture returns
        /// InvalidCaptureInterface when it is null.
        /// </summary>
        private ITelemetryCaptureWrapper cptrInterface;
        /// <summary>
        /// The last configuration ReceiveConfig deserialized successfully; a failed deserialization
        /// leaves the previous value in place. It stays null until the first success, and while it
        /// is null StartCapture returns InvalidConfig and SendTelemetryToAgentAsync throws.
        /// </summary>
        private IPerformanceUserPluginConfiguration currentConfig;
        /// <summary>
        /// Nonzero only after a successful registration. CleanUp unregisters it and resets it to
        /// zero, so a second cleanup skips the native call.
        /// </summary>
        private IntPtr powerRegistrationHandle;
        /// <summary>
        /// Held in a field so the struct's Callback delegate stays referenced for as long as native
        /// code can still invoke PowerStateChangeCallback.
        /// </summary>
        private DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS powerRegistrationParams;
        /// <summary>
        /// True only when the three-argument constructor ran. StartCapture then assigns
        /// mockPerfCtrHelper instead of building a TelemetryCaptureWrapper.
        /// </summary>
        private readonly bool utilizeMockPerfCtrHelper;
        private readonly ITelemetryCaptureWrapper mockPerfCtrHelper;
        /// <summary>
        /// Display presence and size remembered between runs. The constructor loads it from the
        /// registry store, StopCapture refreshes it from the wrapper and saves it, and StartCapture
        /// pushes it back into the wrapper's configuration.
        /// </summary>
        private readonly PerformanceSystemInfo performanceSystemInfo;

        private readonly IUserProcess _manager;
        private readonly ILog log;
        private readonly string performanceFolder;
        private readonly string regKeyPath;
        private readonly Microsoft.Win32.RegistryKey regKeyData;
        /// <summary>
        /// Built from the machine GUID in the constructor, and used by every Secure* load, save and
        /// delete in this class. CleanUp disposes it.
        /// </summary>
        private readonly PersistObject persistData;
        private const string PerformanceFolderName = "Performance";
        private const string secureJsonCacheFileName = "telemetry_cache.bin";
        /// <summary>
        /// Full path of the telemetry cache file. StopCapture writes it, and
        /// SendPersistentStoreJson reads it and deletes it after a completed send.
        /// </summary>
        private readonly string SecureJsonCachePath;

        // RPCSenderClient CancellationTokenSource
        private readonly object cptrInterfaceSyncObject = new object();
        /// <summary>
        /// A single source for the plugin's lifetime: every pipe connect, every send and every
        /// 60-second wait observes its token, and OnStop cancels it. Nothing here replaces it, so
        /// after cancellation each later wait on the token fails at once.
        /// </summary>
        private readonly CancellationTokenSource _clientRPCCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Ends with a directory separator. It is the parent of the Performance folder and the
        /// folder that receives dumps of unparsable telemetry.
        /// </summary>
        private readonly string _agentDataDirectory;
        /// <summary>
        /// The three-argument constructor replaces this with the injected instance.
        /// </summary>
        private readonly IWMI _wmi;

        /// <summary>
        /// Filled by ReceiveConfig only when WMI is available and drive or disk capture is enabled.
        /// Otherwise it keeps the list from an earlier configuration, or null, and
        /// SendTelemetryToAgentAsync skips drive injection while it is null.
        /// </summary>
        List<IWMIDriveRelationship> _driveRelationships;

        #region Constructor and Destructor

        /// <summary>
        /// The steps run in a fixed order. Power registration comes first and its failure is only
        /// logged. Next come the registry key, the persistence object and the cache folder, which
        /// have no guard, so an exception from them ends construction. Last, PerformanceSystemInfo
        /// is loaded, with a fresh object as the fallback.
        /// </summary>
        public PerformanceUserPlugin(IUserProcess manager)
        {
            _manager = manager;
            this.log = manager.CreateLog("PerformanceCounters");
            // WMI receives a lambda rather than the log itself, so it reads this.log each time it
            // logs and sees the log the three-argument constructor assigns later.
            _wmi = new WMI(() => this.log);

            try
            {
                log?.Debug("Beginning registration for power notifications...");

                // Context stays zero; the callback never reads it.
                powerRegistrationParams = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
                {
                    Callback = PowerStateChangeCallback,
                    Context = IntPtr.Zero
                };

                powerRegistrationHandle = GenoaNativeMethods.Instance.RegisterForSuspendResumeNotification(() => this.log, ref powerRegistrationParams);

                // A zero handle is only logged. The plugin keeps running without suspend and
                // resume handling, and CleanUp skips unregistration.
                if (powerRegistrationHandle == IntPtr.Zero)
                {
                    log?.Warning("Performance User Plugin - Failed to register for power state changes!");
                }
                else
                {
                    log?.Debug($"Power notification registration handle: {powerRegistrationHandle}");
                }
            }
            catch (Exception ex)
            {
                log?.Error("PerformanceUserPlugin: Power notification registration failed with exception: " + ex.Message);
                log?.Trace("PerformanceUserPlugin: Stack Trace: " + ex.StackTrace);
            }

            certValidator = new CertValidator();
            regKeyPath = string.Format(@"SOFTWARE\{0}\{1}", manager.CompanyName, manager.ProductName);
            // With a company "C" and product "P" this opens
            // HKCU\SOFTWARE\Torritix\SOFTWARE\C\P\UserProcessData, creating it if absent. The key
            // is owned here and disposed in CleanUp.
            regKeyData = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Torritix\{regKeyPath}\UserProcessData");

            // The GUID from AppHelper seeds PersistObject, and every later registry and file load
            // or save goes through that same object.
            string machineGUID = AppHelper.GetWindowsMachineGuid();
            persistData = new PersistObject(machineGUID);

            // With company C and product P this is the common app data folder followed by the
            // segments C and P and a trailing separator. The cache file therefore ends up as
            // Performance\telemetry_cache.bin beneath it.
            _agentDataDirectory = $@"{Platform.Instance.CommonAppDataFolder}{Path.DirectorySeparatorChar}{manager.CompanyName}{Path.DirectorySeparatorChar}{manager.ProductName}{Path.DirectorySeparatorChar}";
            performanceFolder = Path.Combine(_agentDataDirectory, PerformanceFolderName);
            SecureJsonCachePath = Path.Combine(performanceFolder, secureJsonCacheFileName);

            // StopCapture writes the cache file into this folder, and StartCapture hands the
            // folder path to the wrapper, so it is created up front.
            if (!Directory.Exists(performanceFolder))
            {
                Directory.CreateDirectory(performanceFolder);
            }

            try
            {
                // Uses the overload that passes throwExceptions as false. A null return and an
                // exception from the load or the cast both end in the fresh object created below.
                performanceSystemInfo = (PerformanceSystemInfo)SecureDataLoad(log, typeof(PerformanceSystemInfo), pluginId);
            }
            catch (Exception ex)
            {
                log?.Error("PerformanceUserPlugin:  Failed to load from registry cache. Exception: " + ex.Message);
                log?.Trace("PerformanceUserPlugin: Stack Trace: " + ex.StackTrace);
            }

            if (performanceSystemInfo == null)
            {
                performanceSystemInfo = new PerformanceSystemInfo();
            }

            // Always overwritten with the running product version, so a value stored in the
            // registry never survives for this field.
            performanceSystemInfo.InsightsVersion = manager.ProductVersion;
        }

        /// <summary>
        /// Allows a Mock IPerformanceCounterHelper to be passed in.
        /// For unit test purposes, the default constructor must be called first.
        /// </summary>
        public PerformanceUserPlugin(IUserProcess p_userProcessManager, ITelemetryCaptureWrapper p_mockPerCtrHelper, IWMI p_wmi) : this(p_userProcessManager)
        {
            // The chained constructor has already registered for power notifications, opened the
            // registry key and loaded system info. This body then creates a second log for the
            // same manager and swaps in the injected WMI.
            _manager = p_userProcessManager;
            this.log = p_userProcessManager.CreateLog("PerformanceCounters");
            _wmi = p_wmi;
            // From here on, StartCapture assigns mockPerfCtrHelper on every start instead of
            // creating a TelemetryCaptureWrapper.
            utilizeMockPerfCtrHelper = true;
            mockPerfCtrHelper = p_mockPerCtrHelper;
        }

        /// <summary>
        /// Releases all of the COM interfaces and native-type variables being used.
        /// Called from Dispose().
        /// </summary>
        private void CleanUp()
        {
            // Clean up any capture in progress
            lock (cptrInterfaceSyncObject)
            {
                // This only releases the wrapper; it does not stop capture or write cached
                // telemetry. OnStop calls StopCapture first, and StopCapture does both.
                if (cptrInterface != null)
                {
                    cptrInterface.Release();
                    cptrInterface = null;
                }
            }

            // Unregister for power change notifications
            if (powerRegistrationHandle != IntPtr.Zero)
            {
                // A failed unregistration is only logged, and the handle is cleared either way.
                if (!GenoaNativeMethods.Instance.UnregisterForSuspendResumeNotifications(() => this.log, powerRegistrationHandle))
                {
                    log?.Warning("Performance User Plugin - Failed to unregister for power state changes!");
                }

                powerRegistrationHandle = IntPtr.Zero;
            }

            _clientRPCCancellationSource?.Dispose();

            // PersistObject is disposed before the registry key it was given, so the key is
            // released last.
            persistData?.Dispose();
            regKeyData?.Dispose();
        }

        #endregion

        #region IFrameworkPlugin Methods

        /// <summary>
        /// This method is only called on the interactive plugins
        /// Messages received from the main process
        /// </summary>
        /// <param name="command">command type</param>
        /// <param name="param1">first parameter</param>
        /// <param name="param2">second parameter</param>
        /// <returns></returns>
        public object OnAgentRequestReceived(int command, object param1, object param2)
        {
            // Every branch of the switch assigns this, the fallback included, so serialization
            // below always receives a result object.
            PerformanceCommandResult result = null;

            // The int command is cast to PerfCtrCommand. A value with no matching case falls to
            // default and is answered with UnknownCommand.
            switch ((PerfCtrCommand)command)
            {
                case PerfCtrCommand.ProcessUpdatedConfigAndRestart:
                    log?.Trace($"Performance User Plugin - ProcessUpdatedConfigAndRestart command received: {param1}.");
                    // param1 must be the configuration XML as a string. ReceiveConfig stores it
                    // and then starts capture.
                    result = ReceiveConfig(param1);
                    log?.Trace("Performance User Plugin - ProcessUpdatedConfigAndRestart command completed.");
                    break;

                case PerfCtrCommand.StartCapture:
                    log?.Trace($"Performance User Plugin - StartCapture command received: {param1}.");
                    result = StartCapture();
                    log?.Trace("Performance User Plugin - StartCapture command completed.");
                    break;

                case PerfCtrCommand.FlushSamples:
                    log?.Trace($"Performance User Plugin - FlushSamples command received: {param1}.");
                    result = FlushSamples();
                    log?.Trace("Performance User Plugin - FlushSamples command completed.");
                    break;

                case PerfCtrCommand.StopCapture:
                    log?.Trace($"Performance User Plugin - StopCapture command received: {param1}.");
                    result = StopCapture();
                    log?.Trace("Performance User Plugin - StopCapture command completed.");
                    break;

                case PerfCtrCommand.StartScreenLock:
                    // The handler runs on a new thread, and Join blocks this call until that
                    // thread finishes. As a result, result is assigned before serialization below
                    // and the reply stays synchronous for the caller.
                    Thread startScreenLockThread = new Thread(() =>
                    {
                        log?.Trace("Performance User Plugin - StartScreenLock command received.");
                        result = StartScreenLock();
                        log?.Trace("Performance User Plugin - StartStartScreenLockCapture command completed.");
                        return;
                    });
                    startScreenLockThread.Start();
                    startScreenLockThread.Join();
                    break;

                case PerfCtrCommand.StopScreenLock:
                    // Same pattern as the start case: the thread is joined before result is read.
                    Thread stopScreenLockThread = new Thread(() =>
                    {
                        log?.Trace("Performance User Plugin - StopScreenLock command received.");
                        result = StopScreenLock();
                        log?.Trace("Performance User Plugin - StopScreenLock command completed.");
                        return;
                    });
                    stopScreenLockThread.Start();
                    stopScreenLockThread.Join();
                    break;

                case PerfCtrCommand.GetCaptureStatus:
                    log?.Debug("Performance User Plugin - GetCaptureStatus command received.");
                    result = GetCaptureStatus();
                    break;

                case PerfCtrCommand.SetSystemInfo:
                // Both retired commands share one branch and get the same UnknownCommand code as
                // an unrecognized value, but they log a warning rather than an error.
                case PerfCtrCommand.GetSystemInfo:
                    log?.Warning($"Performance User Plugin - Deprecated command received - {command}");
                    result = new PerformanceCommandResult { Result = PerformanceResult_ApiResults.UnknownCommand };
                    break;

                case PerfCtrCommand.GetDependencyStatus:
                    log?.Debug("Performance User Plugin - GetDependencyStatus command received");
                    result = GetDependencyStatus();
                    break;
                default:
                    log?.Error($"Performance User Plugin - unknown command received - {command}");
                    result = new PerformanceCommandResult { Result = PerformanceResult_ApiResults.UnknownCommand };
                    break;
            }

            // Stays null if serialization throws, and then the caller receives null instead of
            // XML.
            string resultContent = null;

            try
            {
                resultContent = XmlHelper.SerializeObject(result);
            }
            catch (Exception ex)
            {
                log?.Error("OnAgentRequestReceived: Serialization of result object failed. Exception: " + ex.Message);
                log?.Trace("OnAgentRequestReceived: Stack Trace: " + ex.StackTrace);
            }

            return resultContent;
        }

        /// <summary>
        /// Each Secure* method forwards to persistData. The registry variants work under the key
        /// opened in the constructor, using the identifier as the entry name.
        /// </summary>
        public void SecureDataDelete(ILog pluginLog, string identifier)
        {
            persistData.DeleteObjectFromRegistry(regKeyData, identifier, false);
        }

        public object SecureDataLoad(ILog pluginLog, Type t, string identifier)
        {
            // Forwards with throwExceptions set to false.
            return SecureDataLoad(pluginLog, t, identifier, false);
        }

        public object SecureDataLoad(ILog pluginLog, Type t, string identifier, bool throwExceptions)
        {
            return persistData.LoadObjectFromRegistry(t, regKeyData, identifier, throwExceptions);
        }

        public bool SecureDataSave(ILog pluginLog, object o, string identifier)
        {
            return persistData.SaveObjectToRegistry(o, regKeyData, identifier, false);
        }

        public bool SecureDataSave(ILog pluginLog, object o, string identifier, bool throwExceptions)
        {
            return persistData.SaveObjectToRegistry(o, regKeyData, identifier, throwExceptions);
        }

        /// <summary>
        /// The file variants take a full path. This class passes SecureJsonCachePath to them.
        /// </summary>
        public object SecureFileLoad(ILog pluginLog, Type t, string fileName)
        {
            return persistData.LoadObjectFromFile(t, fileName, false);
        }

        public bool SecureFileSave(ILog pluginLog, object o, string fileName)
        {
            return persistData.SaveObjectToFile(o, fileName, false);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Sends telemetry data saved in the secure cache file if any, on capture start
        /// </summary>
        private void SendPersistentStoreJson()
        {
            // The outer catch covers the existence check and the load, and the inner catch covers
            // the send. In every failure path the cache file stays on disk for the next
            // StartCapture.
            try
            {
                if (File.Exists(SecureJsonCachePath))
                {
                    var cachedJson = (string)SecureFileLoad(log, typeof(string), SecureJsonCachePath);
                    // A blank cache is neither sent nor deleted; only a completed send removes the
                    // file.
                    if (!string.IsNullOrWhiteSpace(cachedJson))
                    {
                        try
                        {
                            // Waits at most 60 × 1000 = 60000 ms. On true the file is deleted, and
                            // that includes the cases where SendTelemetryToAgentAsync returned
                            // early after dumping unparsable JSON or dropping every sample. A
                            // false result throws. A faulted task or a cancelled token also
                            // throws.
                            if (SendTelemetryToAgentAsync(cachedJson).Wait(sendTelemetryToAgentAsyncTimeoutSeconds * 1000, _clientRPCCancellationSource.Token))
                                File.Delete(SecureJsonCachePath);
                            else
                                throw new Exception($"Send telemetry data to agent time out ({sendTelemetryToAgentAsyncTimeoutSeconds}: seconds)");
                        }
                        catch (Exception ex)
                        {
                            log?.Error("Performance User Plugin - SendPersistentStoreJson failed -  : Exception: " + ex.Message);
                            log?.Trace("Performance User Plugin - SendPersistentStoreJson: Stack Trace: " + ex.StackTrace);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Error("SendPersistentStoreJson: Failed to load from cache. Exception: " + ex.Message);
                log?.Trace("SendPersistentStoreJson: Stack Trace: " + ex.StackTrace);
            }
        }

        #endregion

        #region Power State Notifications

        /// <summary>
        /// Handles notification messages for power events, such as battery status changes.
        /// https://docs.microsoft.com/en-us/windows/win32/api/powrprof/nc-powrprof-deviceNOTIFY_SUBSCRIBE_PARAMETERS-d
        /// </summary>
        /// <param name="context">The parameter value passed to the RegisterSuspendResumeNotification function.</param>
        /// <param name="type">The power-management event that has occurred.This parameter can be one of the following values: https://docs.microsoft.com/en-us/windows/win32/power/power-management-events </param>
        /// <param name="setting">A pointer to a POWERBROADCAST_SETTING structure. This parameter is sent when the type parameter is PBT_POWERSETTINGCHANGE, otherwise setting is NULL. https://docs.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-power_broadcast_setting</param>
        /// <returns>If the function succeeds, it returns ERROR_SUCCESS.If the function fails, it returns a system error code.</returns>
        private int PowerStateChangeCallback(IntPtr context, int type, IntPtr setting)
        {
            log?.Debug("Performance User Plugin - PowerStateChangeCallback (begin)");

            // Looked up on every callback: the manager finds the plugin by the
            // IReceivesPowerStateNotifications interface, and the result is cast to
            // PerformanceAgentPlugin. If the manager is null this stays null, and the
            // null-conditional calls below skip notification.
            PerformanceAgentPlugin perfAgent = null;

            if (_manager != null)
                perfAgent = (PerformanceAgentPlugin)_manager.FindPluginByType(typeof(IReceivesPowerStateNotifications)); //Now we use the manager to get the agent instead
            else
                log?.Trace("PowerStateChangeCallback: The user process manager is null.");

            // The primary event we are worried about is when we resume capture, so we know when hardware has changed.
            // Because of Windows limitations, we cannot do this in the system context process, but instead must do it from the user context process.
            switch (type)
            {
                case PBT_APMPOWERSTATUSCHANGE:
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: Power status has changed");
                    break;
                // Resume restarts capture before telling the agent. StartCapture stops any wrapper
                // still present and sends cached telemetry first. Its result is discarded, so a
                // failed restart, such as InvalidConfig when no configuration has arrived yet,
                // shows up only in the log.
                case PBT_APMRESUMEAUTOMATIC:
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: Operation is resuming automatically from a low-power state. This message is sent every time the system resumes.");
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: Resuming capture...");
                    StartCapture();
                    // Try to commuincate that the event has occurred to the agent
                    try
                    {
                        // Passes the raw event value, 18 here, as PowerStateNotificationType.
                        perfAgent?.ReceivePowerStateNotification((PowerStateNotificationType)type);
                    }
                    catch (Exception ex)
                    {
                        log?.Error("PowerStateChangeCallback: Failed to communicate power resume notification to Performance Agent Plugin. Exception: " + ex.Message);
                        log?.Trace("PowerStateChangeCallback: Stack Trace: " + ex.StackTrace);
                    }                   
                    break;
                case PBT_APMRESUMESUSPEND:
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: Operation is resuming from a low-power state. This message is sent after PBT_APMRESUMEAUTOMATIC if the resume is triggered by user input, such as pressing a key.");
                    break;
                // Suspend notifies the agent first, passing 4, and then stops capture. Stopping
                // saves display info to the registry and unsent telemetry to the cache file. A
                // failed notification is caught, so the stop still runs.
                case PBT_APMSUSPEND:
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: System is suspending operation.");
                    // Send our notification
                    try
                    {
                        perfAgent?.ReceivePowerStateNotification((PowerStateNotificationType)type);
                    }
                    catch (Exception ex)
                    {
                        log?.Error("PowerStateChangeCallback: Failed to communicate power suspend notification to Performance Agent Plugin. Exception " + ex.Message);
                        log?.Trace("PowerStateChangeCallback: Stack Trace: " + ex.StackTrace);
                    }

                    // Also stop capture in case the notification getter times out
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: Stopping capture...");
                    StopCapture();
                    break;
                case PBT_POWERSETTINGCHANGE:
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: A power setting change event has been received.");
                    break;
                default:
                    log?.Trace("Performance User Plugin - PowerStateChangeCallback: Unknown");
                    break;
            }

            log?.Debug("Performance User Plugin - PowerStateChangeCallback (end)");
            return ERROR_SUCCESS;
        }

        #endregion

        #region RPC Commands

        /// <summary>
        /// Extracts configuration object and restarts capture. Starts capture immediately for the first time.
        /// </summary>
        /// <param name="param1">IPerformanceCounterConfiguration serialized as an XML string</param>
        /// <returns></returns>
        private PerformanceCommandResult ReceiveConfig(object param1)
        {
            // Configuration is applied in three steps: deserialize it, refresh the drive
            // relationships for the new settings, then restart capture. Each of the first two
            // steps catches its own failure, so StartCapture always runs and decides the result.
            log?.Debug($"ReceiveConfig (begin)");

            log?.Debug($"ReceiveConfig: InsightsVersion " + performanceSystemInfo.InsightsVersion + ".");

            // Extract the actual configuration interface from the caller
            try
            {
                // Deserializes into the concrete PerformanceUserPluginConfiguration. A param1 that
                // is not a string, or XML that does not deserialize, throws here and is logged.
                // currentConfig then keeps its old value, which is null on first use.
                currentConfig = (IPerformanceUserPluginConfiguration)XmlHelper.DeserializeObject(typeof(Implementations.PerformanceUserPluginConfiguration), (string)param1, null, true);
            }
            catch (Exception ex)
            {
                log?.Error($"ReceiveConfig: Deserialization of configuration info failed. Exception: " + ex.Message);
                log?.Trace("ReceiveConfig: Stack Trace: " + ex.StackTrace);
            }

            try
            {
                // Get the physical disk / logical drive relationship
                if (_wmi.IsAvailable())
                {
                    // With no configuration yet, this throws NullReferenceException. The catch
                    // below logs it, and StartCapture then reports InvalidConfig.
                    if (this.currentConfig.EnableDrive || this.currentConfig.EnableDisk)
                    {
                        // Refreshed only when drive or disk capture is enabled and WMI responds.
                        // Otherwise InjectDriveRelationshipData keeps using the list from an
                        // earlier configuration.
                        _driveRelationships = _wmi.GetPhysicalDiskLogicalDriveRelationship();
                    }
                }
                else
                {
                    log?.Warning("ReceiveConfig: WMI is not available to capture physical disk / logical disk relationship.");
                }
            }
            catch (Exception ex)
            {
                log?.Error($"ReceiveConfig: Error getting physical disk / logical drive relationship. Exception: " + ex.Message);
                log?.Trace("ReceiveConfig: Stack Trace: " + ex.StackTrace);
            }

            // Start the capture
            log?.Trace("ReceiveConfig: Starting capture...");
            // Any failure code from StartCapture, such as InvalidConfig or CertValidationFailed,
            // is passed through unchanged. Success is answered with a new result object.
            PerformanceCommandResult result = StartCapture();
            if (result.Result != PerformanceResult_ApiResults.Success)
            {
                log?.Error($"{nameof(ReceiveConfig)}: StartCapture failed: Error {result.Result}");
                return result;
            }

            log?.Debug($"ReceiveConfig (end)");

            return new PerformanceCommandResult() { Result = PerformanceResult_ApiResults.Success };
        }

        /// <summary>
        /// Starts collection of performance metrics
        /// </summary>
        /// <returns></returns>
        private PerformanceCommandResult StartCapture()
        {
            // The lock is held for the whole start, including both cache sends, and each send can
            // wait up to 60 seconds. Other commands and the power callback block in the meantime.
            // Monitor locks are re-entrant, so the nested StopCapture can take the same lock.
            lock (cptrInterfaceSyncObject)
            {
                // Check and send persistent store telmetry data
                SendPersistentStoreJson();

                // The first send runs before the configuration check. With no configuration yet,
                // it fails inside SendTelemetryToAgentAsync and the cache file is kept.
                log?.Debug("Performance User Plugin - StartCapture (begin)");

                // Verify configuration is valid
                if (currentConfig == null)
                {
                    log?.Error("Performance User Plugin - Current config is invalid");
                    return new PerformanceCommandResult() { Result = PerformanceResult_ApiResults.InvalidConfig };
                }

                // A running wrapper is stopped before a new one is made, and a result other than
                // Success aborts the start.
                if (cptrInterface != null)
                {
                    log?.Trace("Performance User Plugin - StartCapture: Stopping in-progress capture...");

                    // StopCapture writes the old wrapper's unsent telemetry to the cache file. The
                    // second SendPersistentStoreJson call after this block then delivers it before
                    // the new wrapper starts.
                    PerformanceCommandResult result = StopCapture();
                    if (result.Result != PerformanceResult_ApiResults.Success)
                    {
                        log?.Error($"Performance User Plugin - StartCapture: StopCapture failed: Error {result.Result}");
                        return result;
                    }
                }

                // Send persistent store telmetry data again, if any previous failure to send data to agent
                SendPersistentStoreJson();

                // Setup mock or actual based on flag set in code
                if (utilizeMockPerfCtrHelper)
                {
                    // The same injected instance is assigned on every start.
                    cptrInterface = mockPerfCtrHelper;
                }
                else
                {
                    // Safely instantiate the wrapper interface for the performance counters
                    try
                    {
                        // Any exception from construction is reported as CertValidationFailed.
                        // cptrInterface then stays null, because any earlier wrapper was already
                        // stopped and cleared above.
                        cptrInterface = new TelemetryCaptureWrapper(() => this.log, GenoaNativeMethods.Instance, certValidator);
                    }
                    catch (Exception ex)
                    {
                        log?.Error("StartCapture: Certificate validation failed. Exception: " + ex.Message);
                        log?.Trace("StartCapture: Stack Trace: " + ex.StackTrace);

                        // This failure would be very weird, but if we're not digitally signed, we can't start capture
                        return new PerformanceCommandResult() { Result = PerformanceResult_ApiResults.CertValidationFailed };
                    }
                }

                // Create fixed configs
                log?.Trace("Performance User Plugin - StartCapture: Configuring...");
                // Settings are passed to the wrapper as key and string pairs, and all of them are
                // set before the wrapper's StartCapture. Each enabled category below is switched
                // on by its key with an empty value. Disabled categories are simply not sent, so a
                // fresh wrapper holds only the categories of the current configuration.
                cptrInterface.Configure("SecondsBetweenSamples", currentConfig.SecondsBetweenSamples.ToString());
                cptrInterface.Configure("SecondsBetweenAggregations", currentConfig.SecondsBetweenAggregations.ToString());

                // Category configs
                if (currentConfig.EnableSystemInfo) { cptrInterface.Configure("IncludeCounters_SystemInfo", ""); }
                if (currentConfig.EnableOsInfo) { cptrInterface.Configure("IncludeCounters_OsInfo", ""); }
                if (currentConfig.EnableUserInfo) { cptrInterface.Configure("IncludeCounters_UserInfo", ""); }
                if (currentConfig.EnableCpu) { cptrInterface.Configure("IncludeCounters_Cpu", ""); }
                if (currentConfig.EnableMemory) { cptrInterface.Configure("IncludeCounters_Memory", ""); }
                if (currentConfig.EnableBattery) { cptrInterface.Configure("IncludeCounters_Battery", ""); }
                if (currentConfig.EnableDisk) { cptrInterface.Configure("IncludeCounters_Disk", ""); }
                if (currentConfig.EnableDisplay) { cptrInterface.Configure("IncludeCounters_Display", ""); }
                if (currentConfig.EnableDrive) { cptrInterface.Configure("IncludeCounters_Drive", ""); }
                if (currentConfig.EnableForegroundApp) { cptrInterface.Configure("IncludeCounters_ForegroundApp", ""); }
                if (currentConfig.EnableNetwork) { cptrInterface.Configure("IncludeCounters_Network", ""); }
                if (currentConfig.EnableGPU) { cptrInterface.Configure("IncludeCounters_GPU", ""); }
                if (currentConfig.EnableProcess) { cptrInterface.Configure("IncludeCounters_Processes", ""); }

                // Mins
                cptrInterface.Configure("MinimumProcessCpuPercent", currentConfig.MinimumProcessCpuPercent.ToString());
                // The process thresholds are sent whether or not process capture is enabled.
                cptrInterface.Configure("MinimumProcessDiskBytes", currentConfig.MinimumProcessDiskBytes.ToString());

                // Show Top configs
                cptrInterface.Configure("ForegroundAppOverlapSeconds", currentConfig.ForegroundAppOverlapSeconds.ToString());

                // Set system info
                cptrInterface.Configure("InsightsVersion", performanceSystemInfo.InsightsVersion);

                // Set our internal values for the monitor. Delay setting these values until after cptrInterface.Configure()
                cptrInterface.Configure("InternalDisplayIsPresent", performanceSystemInfo.InternalDisplayIsPresent.ToString());
                // Invariant culture keeps a decimal point, so 15.6 is sent as "15.6" on any
                // locale, and StopCapture parses it back with the same culture. The presence flag
                // above goes as "True" or "False".
                cptrInterface.Configure("InternalDisplaySizeInInches", performanceSystemInfo.InternalDisplaySizeInInches.ToString(CultureInfo.InvariantCulture));
                // Gives the wrapper the same Performance folder that holds the cache file.
                cptrInterface.Configure("PerformanceFolderPath", performanceFolder);

                // Begin capture
                log?.Trace("Performance User Plugin - StartCapture: Beginning capture...");
                // The wrapper begins sampling only after every Configure call above.
                cptrInterface.StartCapture();

                log?.Debug("Performance User Plugin - StartCapture (end)");
                return new PerformanceCommandResult() { Result = PerformanceResult_ApiResults.Success };
            }
        }

        /// <summary>
        /// Flushes samples and transmits performance metrics to caller.
        /// </summary>
        /// <returns>A serialized PerformanceCaptureData object.</returns>
        private PerformanceCommandResult FlushSamples()
        {
            // Runs under the lock, so a flush cannot interleave with a stop or a restart. The send
            // below keeps the lock held for up to 60 seconds.
            lock (cptrInterfaceSyncObject)
            {
                log?.Debug("Performance User Plugin - FlushSamples (begin)");

                if (cptrInterface == null)
                {
                    log?.Error("Performance User Plugin FlushSamples - Capture interface is invalid");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.InvalidCaptureInterface };
                }

                // FlushSamples and get the cached JSON.
                log?.Trace("Performance User Plugin - FlushSamples: Flushing samples...");
                // Flushing first makes GetCachedJson return the samples gathered up to this
                // moment.
                cptrInterface.FlushSamples();
                log?.Debug("Performance User Plugin - FlushSamples (end)");

                log?.Trace("Performance User Plugin - FlushSamples: Retrieving cached JSON...");
                string cachedJson = string.Empty;
                // The wrapper fills cachedJson by reference. It starts as an empty string, so a
                // value the wrapper leaves untouched reads as length zero.
                cptrInterface.GetCachedJson(ref cachedJson);

                // Zero length returns EmptyCachedJson without contacting the agent.
                if (cachedJson.Length == 0)
                {
                    log?.Error("Performance User Plugin - FlushSamples: Empty cached JSON retrieved");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.EmptyCachedJson };
                }

                // Send JSON telemetry to agent
                log?.Trace("Performance User Plugin - FlushSamples: Sending telemetry to agent...");

                PerformanceCommandResult result;
                try
                {
                    // True maps to Success, even when SendTelemetryToAgentAsync returned early
                    // after dumping unparsable JSON or dropping every sample. A timeout, a
                    // cancellation or a send failure becomes SendToAgentFailed. This path does not
                    // write the JSON to the cache file.
                    if (SendTelemetryToAgentAsync(cachedJson).Wait(sendTelemetryToAgentAsyncTimeoutSeconds * 1000, _clientRPCCancellationSource.Token))
                        result = new PerformanceCommandResult { Result = PerformanceResult_ApiResults.Success };
                    else
                        throw new Exception($"Send telemetry data to agent time out ({sendTelemetryToAgentAsyncTimeoutSeconds}: seconds)");
                }
                catch (Exception ex)
                {
                    log?.Error("Performance User Plugin - FlushSamples : Exception: " + ex.Message);
                    log?.Trace("Performance User Plugin - FlushSamples : Stack Trace: " + ex.StackTrace);
                    result = new PerformanceCommandResult { Result = PerformanceResult_ApiResults.SendToAgentFailed };
                }

                log?.Debug("Performance User Plugin - FlushSamples (end) Result:" + result.Result.ToString());
                return result;
            }
        }

        /// <summary>
        /// Stops transmission of performance metrics.
        /// </summary>
        /// <returns></returns>
        private PerformanceCommandResult StopCapture()
        {
            // Captured data outlives the stop in two places, and both are written before the
            // wrapper is stopped: display info goes to the registry store and unsent telemetry to
            // the cache file.
            lock (cptrInterfaceSyncObject)
            {
                log?.Debug("Performance User Plugin - StopCapture (begin)");

                // With no wrapper this returns InvalidCaptureInterface. OnStop, StartCapture and
                // the suspend callback all reach this check.
                if (cptrInterface == null)
                {
                    log?.Error("Performance User Plugin StopCapture - Capture interface is invalid");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.InvalidCaptureInterface };
                }

                // Stop monitoring
                log?.Trace("Performance User Plugin - StopCapture: Stopping capture and releasing...");

                // Save PerformanceSystemInfo before calling FlushSamples:

                // Save our monitor / display data
                try
                {
                    // The wrapper reports presence as a string, and only "1" counts as present. A
                    // size that does not parse, such as an empty string, throws FormatException.
                    // The save is then skipped, although the presence flag has already changed in
                    // memory.
                    performanceSystemInfo.InternalDisplayIsPresent = cptrInterface.Retrieve("InternalDisplayIsPresent") == "1";
                    performanceSystemInfo.InternalDisplaySizeInInches = Convert.ToDouble(cptrInterface.Retrieve("InternalDisplaySizeInInches"), CultureInfo.InvariantCulture);
                    // Saved under pluginId, the same identifier the constructor loads from.
                    SecureDataSave(log, performanceSystemInfo, pluginId);
                }
                catch (Exception ex)
                {
                    log?.Error("PerformanceCommandResult: Failed to save to registry cache. Exception: " + ex.Message);
                    log?.Trace("PerformanceCommandResult: Stack Trace: " + ex.StackTrace);
                }

                // Also save any in-progress data we've not gotten around to sending to the agent yet.
                cptrInterface.FlushSamples();
                // Nothing is sent here; the flushed JSON is only written to the cache path. Blank
                // JSON writes nothing, so an earlier cache file stays as it was.
                string cachedJson = string.Empty;
                cptrInterface.GetCachedJson(ref cachedJson);
                if (!string.IsNullOrWhiteSpace(cachedJson))
                {
                    try
                    {
                        log?.Debug($"Performance User Plugin - Saving telemetry to secure file");
                        // Written through PersistObject, so SendPersistentStoreJson reads it back
                        // with SecureFileLoad.
                        SecureFileSave(log, cachedJson, SecureJsonCachePath);
                        log?.Debug($"Performance User Plugin - Telemetry save completed");
                    }
                    catch (Exception ex)
                    {
                        log?.Error("PerformanceCommandResult: Failed to save to cache. Exception: " + ex.Message);
                        log?.Trace("PerformanceCommandResult: Stack Trace: " + ex.StackTrace);
                    }
                }

                // Try to stop and release. Don't return error, since we still want to clear the cptrInterface to perform a fresh start.
                try
                {
                    cptrInterface.StopCapture();
                    cptrInterface.Release();
                }
                catch (Exception ex)
                {
                    log?.Error("StopCapture: Failed to stop and release the capture controller. Exception: " + ex.Message);
                    log?.Trace("StopCapture: Stack Trace: " + ex.StackTrace);
                }

                // Cleared even if the stop or the release threw, so the next StartCapture builds a
                // fresh wrapper.
                cptrInterface = null;
            }

            // Logged and returned after the lock is released. Whenever a wrapper existed the
            // result is Success, whatever happened with the save or the stop.
            log?.Debug("Performance User Plugin - StopCapture (end)");
            return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.Success };
        }

        /// <summary>
        /// Success here means only that a wrapper object exists; the wrapper's own state is not
        /// queried.
        /// </summary>
        private PerformanceCommandResult GetCaptureStatus()
        {
            lock (cptrInterfaceSyncObject)
            {
                log?.Debug("Performance User Plugin - GetCaptureStatus (begin)");

                if (cptrInterface == null)
                {
                    log?.Error("Performance User Plugin GetCaptureStatus - Capture interface is invalid");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.InvalidCaptureInterface };
                }

                log?.Debug("Performance User Plugin - GetCaptureStatus (end)");
                return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.Success };
            }
        }

        /// <summary>
        /// Both screen-lock handlers forward to the wrapper under the lock and need a running
        /// capture. OnAgentRequestReceived calls each of them on a dedicated thread that it joins.
        /// </summary>
        private PerformanceCommandResult StartScreenLock()
        {
            lock (cptrInterfaceSyncObject)
            {
                log?.Info("Performance User Plugin - StartScreenLock (begin)");

                if (cptrInterface == null)
                {
                    log?.Error("Performance User Plugin StartScreenLock -  Capture interface is invalid");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.InvalidCaptureInterface };
                }

                cptrInterface.StartScreenLock();

                log?.Info("Performance User Plugin - StartScreenLock (end)");
                return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.Success };
            }
        }

        /// <summary>
        /// Returns InvalidCaptureInterface without touching the wrapper when no capture is running.
        /// </summary>
        private PerformanceCommandResult StopScreenLock()
        {
            lock (cptrInterfaceSyncObject)
            {
                log?.Info("Performance User Plugin - StopScreenLock (begin)");

                if (cptrInterface == null)
                {
                    log?.Error("Performance User Plugin StopScreenLock - Capture interface is invalid");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.InvalidCaptureInterface };
                }

                cptrInterface.StopScreenLock();

                log?.Info("Performance User Plugin - StopScreenLock (end)");
                return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.Success };
            }
        }

        /// <summary>
        /// Asks the running wrapper for the performance counter status and returns it as JSON in
        /// Content. Without a wrapper it reports InvalidCaptureInterface.
        /// </summary>
        private PerformanceCommandResult GetDependencyStatus()
        {
            lock (cptrInterfaceSyncObject)
            {
                log?.Debug("Performance User Plugin - GetDependencyStatus (begin)");

                if (cptrInterface == null)
                {
                    log?.Error("Performance User Plugin GetDependencyStatus - Capture interface is invalid");
                    return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.InvalidCaptureInterface };
                }

                // Only DependencyStatus.Value.Available counts as true. Every other status reports
                // false.
                var perfCtrStatus = cptrInterface.GetPerfCtrStatus();

                var dependencyStatus = new UserPluginDependencyStatus()
                {
                    PerformanceCounters = perfCtrStatus == DependencyStatus.Value.Available
                };

                log?.Trace("Performance User Plugin - GetDependencyStatus: Performance Counter status is " + dependencyStatus.PerformanceCounters.ToString());

                log?.Debug("Performance User Plugin - GetDependencyStatus (end)");
                // The status travels as a JSON string inside Content, and OnAgentRequestReceived
                // then serializes the whole result as XML.
                return new PerformanceCommandResult { Result = PerformanceResult_ApiResults.Success, Content = Newtonsoft.Json.JsonConvert.SerializeObject(dependencyStatus) };
            }
        }

        #endregion

        #region Telemetry Send Functionality

        /// <summary>
        /// Sends telemetry data available in cachedJson to agent
        /// </summary>
        /// <param name="cachedJson"></param>
        /// <returns></returns>
        private async Task SendTelemetryToAgentAsync(string cachedJson)
        {
            // The steps run in a fixed order: validate the JSON, require the pipe configuration,
            // drop short samples, inject drive, monitor and CPU data, then connect, hash and send.
            // For callers waiting on the task, a normal return counts as delivered. That is why
            // the early returns for unparsable or fully filtered data let SendPersistentStoreJson
            // delete its file.
            log?.Info("SendTelemetryToAgentAsync: Start");

            try
            {
                // Parsed only as a check. The parsed result is discarded, and each later step
                // parses the string again.
                JObject.Parse(cachedJson);
            }
            catch (Exception ex)
            {
                log?.Error("Performance User Plugin - SendTelemetryToAgentAsync: Failed to parse telemetry data. Exception: " + ex.Message);
                log?.Trace("Performance User Plugin - SendTelemetryToAgentAsync: Stack Trace: " + ex.StackTrace);
                // Unparsable data is written under the agent data folder, and the method returns
                // without throwing, so that data is never retried.
                DumpTelemetryDataUtility.DumpTelemetryData(log, cachedJson, _agentDataDirectory);

                return;
            }

            // Without a pipe configuration the send fails, so a cached file stays for a later
            // StartCapture.
            if (currentConfig == null ||
               string.IsNullOrWhiteSpace(currentConfig.TelemetryPipeEntropyBase64))
            {
                log?.Trace("Performance User Plugin SendTelemetryToAgentAsync - Pipe entropy configuration is missing or invalid");
                log?.Warning("Performance User Plugin SendTelemetryToAgentAsync - Pipe configuration is missing!");
                throw new Exception("Performance User Plugin SendTelemetryToAgentAsync - Pipe configuration is missing");
            }

            // Remove sample if start and end time difference is less than 5 seconds
            var updatedCachedJson = CheckAndRemoveInvalidSamples(cachedJson);

            // An empty string from the filter means every sample was shorter than five seconds.
            // Nothing is sent and the task completes normally.
            if (string.IsNullOrEmpty(updatedCachedJson))
            {
                log?.Warning("SendTelemetryToAgentAsync: Empty or null telemetry data after removing invalid samples");
                return;
            }

            // Inject drive / disk metadata
            var metedataUpdatedJson = this._driveRelationships != null ? InjectDriveRelationshipData(updatedCachedJson) : updatedCachedJson;

            //Inject monitor unique id
            var monitorUpdatedJson = currentConfig.EnableDisplay ? InjectUniqueMonitorId(metedataUpdatedJson) : metedataUpdatedJson;

            // Inject other CPU information
            var telemetry = currentConfig.EnableCpu ? InjectAdditionalCpus(monitorUpdatedJson) : monitorUpdatedJson;

            // Each injection step above returns its input unchanged when it fails or has nothing
            // to add. The monitor and CPU steps run only for enabled categories, and the drive
            // step only when relationships were loaded.
            log?.Debug($"Performance User Plugin SendTelemetryToAgentAsync - Creating pipe client to {currentConfig.TelemetryPipeName}");
            RPCSenderClient client = null;
            try
            {
                // A new client is created for each send. A connection exception or a false result
                // is logged and rethrown, so the caller's wait fails and cached data is kept.
                client = new RPCSenderClient(log, currentConfig.TelemetryPipeName);
                if (await client.ConnectToRPCServerAsync(_clientRPCCancellationSource.Token))
                {
                    log?.Trace($"Performance User Plugin - SendTelemetryToAgentAsync: Connected to RPCServer");
                }
                else
                {
                    throw new Exception($"Performance User Plugin - SendTelemetryToAgentAsync: Connect to RPCServer failed. Time out");
                }
            }
            catch (Exception ex)
            {
                log?.Error("Performance User Plugin - SendTelemetryToAgentAsync: failed with exception: " + ex.Message);
                log?.Trace("Performance User Plugin - SendTelemetryToAgentAsync: Stack Trace: " + ex.StackTrace);
                throw;
            }

            // A fresh random id per payload: resending the same cached JSON gives a different id
            // but the same hash.
            string payloadId = Guid.NewGuid().ToString();
            byte[] hash;
            using (SHA256 mySHA256 = SHA256.Create())
            {
                // SHA-256 over the UTF-8 bytes of the final telemetry gives 32 bytes, which Base64
                // turns into a 44-character string.
                hash = mySHA256.ComputeHash(Encoding.UTF8.GetBytes(telemetry));
            }

            // Length here counts UTF-16 characters, not the UTF-8 bytes that were hashed.
            log?.Trace($"Performance User Plugin {nameof(SendTelemetryToAgentAsync)} - Sending {payloadId}. Length: {telemetry.Length}");

            log?.Debug("Performance User Plugin SendTelemetryToAgentAsync - Sending Msg: START");
            TelemetryMessage telemetryMsg = new TelemetryMessage();
            telemetryMsg.PayloadId = payloadId;
            telemetryMsg.PayloadHash = Convert.ToBase64String(hash);
            telemetryMsg.PayloadMessage = telemetry;
            try
            {

                // TimeSpan(0, 0, 0, 15) is 15 seconds. Past that, WaitAsync throws
                // TimeoutException, which the general catch logs and rethrows. The callers'
                // 60-second wait covers this send plus the connection attempt.
                await client.RPCProcessTelemetryMessageAsync(telemetryMsg)
                    .WaitAsync(new TimeSpan(0, 0, 0, sendRPCMessageTimeoutSeconds), _clientRPCCancellationSource.Token);

                log?.Debug($"Performance User Plugin - Completed delivering payload {payloadId}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation, such as from OnStop, is rethrown after a single error line.
                log?.Error("Performance User Plugin SendTelemetryToAgentAsync - Senddata to server cancelled");
                throw;
            }
            catch (Exception ex)
            {
                log?.Error("SendTelemetryToAgentAsync: Failed to send telemetry data. Exception: " + ex.Message);
                log?.Trace("SendTelemetryToAgentAsync: Stack Trace: " + ex.StackTrace);

                // Throw the Exception, so that Unit Tests can determine the Exception type and behave accordingly
                throw;
            }
            finally
            {
                // Once connected, the client is closed and disposed on success and failure alike.
                // Errors from closing are only logged and do not change the outcome.
                log?.Trace("SendTelemetryToAgentAsync: Closing RPC Connection");
                try
                {
                    client?.Close();
                    client?.Dispose();
                }
                catch (Exception ex)
                {
                    log?.Error("SendTelemetryToAgentAsync: Close. Exception: " + ex.Message);
                    log?.Trace("SendTelemetryToAgentAsync: Stack Trace: " + ex.StackTrace);

                }

            }
            log?.Debug("Performance User Plugin - Sending Msg: END");
        }



        /// <summary>
        /// Parses through telemetry JSON and removes any samples with start and end time difference less than 5 seconds
        /// </summary>
        /// <param name="cachedJson"></param>
        /// <returns>Returns the updated JSON by removing samples</returns>
        public string CheckAndRemoveInvalidSamples(string cachedJson)
        {
            // Parsed outside the try, so invalid JSON throws to the caller. With no Samples node,
            // or an empty one, the input comes back unchanged. Otherwise the result is the compact
            // re-serialized JSON, or an empty string once every sample is dropped. Any exception
            // inside the try also returns the unchanged input.
            var telemetryJson = JObject.Parse(cachedJson);
            try
            {
                bool containsSamplesNode = telemetryJson.TryGetValue("Samples", out var samples);
                bool samplesNodeIsNotNull = samples is JArray jArray && jArray.HasValues;
                if (containsSamplesNode && samplesNodeIsNotNull)
                {
                    // Matches are collected first and removed after the loop, because removing
                    // from a JArray while enumerating it throws.
                    List<JToken> samplesToBeRemoved = new List<JToken>();
                    string updatedJson = string.Empty;
                    foreach (JToken sample in samples as JArray)
                    {
                        log?.Trace("CheckAndRemoveInvalidSamples: Parsing a sample...");
                        log?.Debug($"{nameof(CheckAndRemoveInvalidSamples)}: Sample is not null? {sample != null}");

                        if (sample != null)
                        {

                            ((JObject)sample).TryGetValue("start", out var startToken);

                            ((JObject)sample).TryGetValue("end", out var endToken);

                            // Example: start 10:00:00 and end 10:00:04 give 4 seconds, so the
                            // sample is dropped; end 10:00:05 gives exactly 5 and is kept. A
                            // missing start or end, or a sample that is not a JObject, throws, and
                            // the unmodified input is returned.
                            if (((DateTime)endToken - (DateTime)startToken).TotalSeconds < 5)
                            {
                                log?.Info($"{nameof(CheckAndRemoveInvalidSamples)}: Start time is {startToken} and end time is {endToken} " +
                                    $"and difference is {((DateTime)endToken - (DateTime)startToken).TotalSeconds} in sample from telemetry JSON.");

                                samplesToBeRemoved.Add(sample);
                            }
                        }
                    }

                    foreach (var sample in samplesToBeRemoved)
                    {
                        sample.Remove();

                        log?.Info($"{nameof(CheckAndRemoveInvalidSamples)}: Dropping sample from telemetry JSON.");
                    }

                    // samples still refers to the same array, now without the removed items.
                    if (samples.Any())
                    {
                        updatedJson = telemetryJson.ToString(Newtonsoft.Json.Formatting.None);


                        log?.Info($"{nameof(CheckAndRemoveInvalidSamples)}: Returning modified telemetry JSON.");
                    }

                    // updatedJson stays empty when no sample is left, and the caller treats that
                    // as nothing to send.
                    return updatedJson;
                }
            }
            catch (Exception ex)
            {
                log?.Error($"InjectUniqueMonitorId: Exception occurred while removing samples: " + ex.Message);
                log?.Trace("InjectUniqueMonitorId: Stack Trace: " + ex.StackTrace);
            }

            return cachedJson;
        }

        private string InjectAdditionalCpus(string telemetryJson)
        {
            bool processedTelemetry = false;
            // The WMI query and the parse both sit outside the try, so an exception from either
            // reaches SendTelemetryToAgentAsync.
            var cpus = _wmi.GetAdditionalCPUs();
            var telemetryObj = JObject.Parse(telemetryJson);
            try
            {
                bool containsEndpoint = telemetryObj.TryGetValue("Endpoint", out var endpoint);
                bool endpointNodeIsNotNull = endpoint is JObject && endpoint.HasValues;
                // Added only when WMI reports more than one CPU: with 2, the whole list of 2 goes
                // into Endpoint.AdditionalCpus; with 1, the JSON is returned unchanged. A missing
                // or empty Endpoint object also leaves the JSON unchanged.
                if (containsEndpoint && endpointNodeIsNotNull && cpus.Count > 1)
                {
                    var endpointObj = (JObject)JToken.FromObject(endpoint);
                    endpointObj.Add("AdditionalCpus", JArray.FromObject(cpus));
                    // The rebuilt object replaces the original Endpoint property.
                    telemetryObj["Endpoint"] = endpointObj;

                    processedTelemetry = true;
                }

                if (processedTelemetry)
                {
                    var updatedJson = telemetryObj.ToString(Newtonsoft.Json.Formatting.None);

                    log?.Info($"InjectAdditionalCpus: Returning modified telemetry JSON.");
                    return updatedJson;
                }
            } catch (Exception ex)
            {
                log?.Error($"InjectAdditionalCpus: Failed to inject the additional CPUs Ex: " + ex.Message);
                log?.Trace("InjectAdditionalCpus: Stack Trace: " + ex.StackTrace);
            }

            log?.Trace($"InjectAdditionalCpus: Returning unmodified telemetry JSON.");
            return telemetryJson;
        }

        private string InjectUniqueMonitorId(string telemetryJson)
        {
            bool processedTelemetry = false;
            // Each entry carries an InstanceName and a MonitorId. A display is matched when its
            // own MonitorId equals an entry's InstanceName exactly, with case counting.
            var monitorInfos = _wmi.GetMonitorInfo();
            var telemetryObj = JObject.Parse(telemetryJson);
            try
            {
                bool containsSamplesNode = telemetryObj.TryGetValue("Samples", out var samples);
                bool samplesNodeIsNotNull = samples is JArray jArray && jArray.HasValues;
                if (containsSamplesNode && samplesNodeIsNotNull)
                {
                    foreach (JToken sample in samples as JArray)
                    {
                        log?.Trace("InjectUniqueMonitorId: Parsing a sample...");
                        log?.Debug($"{nameof(InjectUniqueMonitorId)}: Sample is not null? {sample != null}");

                        if (sample != null && this.currentConfig.EnableDisplay)
                        {
                            bool sampleIsJObject = sample is JObject;
                            bool containedDisplays = ((JObject)sample).TryGetValue("Displays", out var displays);
                            bool displayNodeIsNotNull = displays is JArray && ((JArray)displays).HasValues;
                            log?.Debug($"{nameof(InjectUniqueMonitorId)}: " +
                                $"Enable Monitor? {this.currentConfig.EnableDisplay}. " +
                                $"Sample is JObject? {sampleIsJObject}. " +
                                $"Sample contains Displays node? {containedDisplays}. " +
                                $"Displays is non-empty JArray? {displayNodeIsNotNull}.");

                            // A sample without a non-empty Displays array is logged and skipped. A
                            // processed sample moves straight on to the next one.
                            if (sampleIsJObject &&
                                containedDisplays &&
                                displayNodeIsNotNull)
                            {
                                log?.Trace($"InjectUniqueMonitorId: Parsing disk data...");
                                foreach (JToken _monitor in displays as JArray)
                                {
                                    bool monitorIsObject = _monitor is JObject;
                                    bool containedName = _monitor is JObject jObject && jObject.TryGetValue("MonitorId", out var monitorInstanceName);
                                    log?.Debug($"{nameof(InjectUniqueMonitorId)}: " +
                                        $"Monitor is JObject? {monitorIsObject}. " +
                                        $"Monitor contains non-empty name field? {containedName}.");

                                    if (monitorIsObject &&
                                        containedName)
                                    {
                                        // Example: a display whose MonitorId equals a WMI
                                        // InstanceName gains UniqueId, set to that entry's
                                        // MonitorId. With no match it gains nothing, but it still
                                        // counts as processed.
                                        string monitorInstanceNameString = _monitor.Value<string>("MonitorId");

                                        foreach (var monitorInfo in monitorInfos.Where(monitor => monitor.InstanceName.Equals(monitorInstanceNameString)))
                                        {
                                            ((JObject)_monitor).Add("UniqueId", monitorInfo.MonitorId);
                                        }

                                        processedTelemetry = true;
                                    }
                                }

                                continue;
                            }

                            log?.Debug($"InjectUniqueMonitorId: Can't continue with sample while processing monitor data. Object: " + sample.ToString(Newtonsoft.Json.Formatting.Indented));
                        }
                    }

                    if (processedTelemetry)
                    {
                        // Once any display was processed, every MonitorId property anywhere in the
                        // document is removed, not only inside Displays, so an unmatched display
                        // ends with neither field. The properties are listed first, because
                        // removing them while enumerating Descendants would fail.
                        var oldMonitorIds = telemetryObj
                            .Descendants().Where(x => x.Type == JTokenType.Property)
                            .Cast<JProperty>().Where(x => x.Name == "MonitorId").ToList();
                        foreach (var oldMonitorId in oldMonitorIds)
                        {
                            oldMonitorId.Remove();
                        }

                        var updatedJson = telemetryObj.ToString(Newtonsoft.Json.Formatting.None);

                        log?.Info($"InjectUniqueMonitorId: Returning modified telemetry JSON.");
                        return updatedJson;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Error($"InjectUniqueMonitorId: Failed to inject the monitor unique id Ex: " + ex.Message);
                log?.Trace("InjectUniqueMonitorId: Stack Trace: " + ex.StackTrace);
            }

            log?.Trace($"InjectUniqueMonitorId: Returning unmodified telemetry JSON.");
            return telemetryJson;
        }

        /// <summary>
        /// Parses through telemetry data and adds listed metadata to drive objects and physical disk objects
        /// </summary>
        /// <param name="telemetryJson"></param>
        /// <returns></returns>
        private string InjectDriveRelationshipData(string telemetryJson)
        {
            // Each sample is handled in two independent sections, drives and then physical disks,
            // and each section has its own try, so a failure in one does not stop the other. Named
            // entries that cannot be matched to _driveRelationships are removed rather than sent
            // without metadata. The JSON is re-serialized once any named entry was checked;
            // otherwise, or after a parse error, the input comes back unchanged.
            bool processedTelemetry = false;

            try
            {
                log?.Trace($"{nameof(InjectDriveRelationshipData)}: Begin...");

                var telemetryObj = JObject.Parse(telemetryJson);

                log?.Debug($"{nameof(InjectDriveRelationshipData)}: Enable Disk: {currentConfig.EnableDisk}, Enable Drives: {currentConfig.EnableDrive}");

                bool telemetryObjIsNotNull = telemetryObj != null;
                bool containsSamplesNode = telemetryObj.TryGetValue("Samples", out var samples);
                bool samplesNodeIsNotNull = samples != null;
                bool samplesNodeIsNotEmpty = samples is JArray jArray && jArray.HasValues;

                log?.Debug($"{nameof(InjectDriveRelationshipData)}: " +
                    $"Telemetry object is not null? {telemetryObjIsNotNull}. " +
                    $"Telemetry object contains samples node? {containsSamplesNode}. " +
                    $"Samples object is not null? {samplesNodeIsNotNull}. " +
                    $"Samples is non-empty JArray? {samplesNodeIsNotEmpty}.");

                if (telemetryObjIsNotNull &&
                    containsSamplesNode &&
                    samplesNodeIsNotNull &&
                    samplesNodeIsNotEmpty)
                {
                    foreach (JToken sample in samples as JArray)
                    {
                        log?.Trace("InjectDriveRelationshipData: Parsing a sample...");
                        log?.Debug($"{nameof(InjectDriveRelationshipData)}: Sample is not null? {sample != null}");

                        if (sample != null)
                        {
                            // Drive Data
                            try
                            {
                                if (currentConfig.EnableDrive)
                                {
                                    bool sampleIsJObject = sample is JObject;
                                    bool containsDrivesNode = ((JObject)sample).TryGetValue("Drives", out var _drives);
                                    bool drivesNodeIsNotNull = _drives != null;
                                    bool drivesNodeIsNotEmpty = _drives is JArray jArray2 && jArray2.HasValues;
                                    log?.Debug($"{nameof(InjectDriveRelationshipData)}: " +
                                        $"Enable Drive? {currentConfig.EnableDrive}. " +
                                        $"Sample is JObject? {sampleIsJObject}. " +
                                        $"Sample contains Drives node? {containsDrivesNode}. " +
                                        $"Drives is non-empty JArray? {drivesNodeIsNotEmpty}.");

                                    if (sampleIsJObject &&
                                        containsDrivesNode &&
                                        drivesNodeIsNotEmpty)
                                    {
                                        List<JToken> drivesToRemove = new List<JToken>();

                                        log?.Trace($"InjectDriveRelationshipData: Parsing drive data...");
                                        foreach (JToken _drive in _drives as JArray)
                                        {
                                            var driveIsObject = _drive != null && _drive is JObject;
                                            // Entries without a name field are left alone, neither
                                            // enriched nor removed.
                                            bool driveContainsNameField = (_drive is JObject) && ((JObject)_drive).TryGetValue("name", out var driveLetter) && driveLetter != null;
                                            log?.Debug($"{nameof(InjectDriveRelationshipData)}: " +
                                                $"Drive is JObject? {driveIsObject}. " +
                                                $"Drive contains non-empty name field? {driveContainsNameField}.");

                                            if (driveIsObject &&
                                                driveContainsNameField)
                                            {
                                                string driveLetterString = _drive.Value<string>("name");
                                                bool driveAdded = false;
                                                if (_driveRelationships != null)
                                                {
                                                    // Every relationship is checked, not only the first
                                                    // one that matches.
                                                    _driveRelationships.ForEach(delegate (IWMIDriveRelationship relationship)
                                                   {
                                                       // An exact, case-sensitive match: name "C:" with
                                                       // DriveLetter "C:" adds sizeGb from LogicalDiskSize
                                                       // and diskUniqueId from UniqueID.
                                                       if (string.Equals(relationship.DriveLetter, driveLetterString))
                                                       {
                                                           try
                                                           {
                                                               log?.Trace($"InjectDriveRelationshipData: Adding data to drive '" + driveLetterString + "'...");
                                                               ((JObject)_drive).Add("sizeGb", relationship.LogicalDiskSize);
                                                               ((JObject)_drive).Add("diskUniqueId", relationship.UniqueID);
                                                               driveAdded = true;
                                                           }
                                                           catch (Exception)
                                                           {
                                                               log?.Error("InjectDriveRelationshipData: Error adding data to drive: '" + driveLetterString);
                                                           }
                                                       }
                                                       else if (relationship.MountedFolders != null && relationship.MountedFolders.Count > 0)
                                                       {
                                                           // Fallback for mounted folders: a drive whose name
                                                           // contains a volume's non-empty label takes sizeGb
                                                           // from that volume's Capacity. For example, name
                                                           // "D:\Data" contains label "Data". Find returns the
                                                           // first such volume.
                                                           Predicate<IVolume> volumeFilter = v => !string.IsNullOrEmpty(v?.Label) && driveLetterString.Contains(v.Label);
                                                           if (relationship.MountedFolders.Exists(volumeFilter))
                                                           {

                                                               IVolume matchedVolume = relationship.MountedFolders.Find(volumeFilter);

                                                               try
                                                               {
                                                                   ((JObject)_drive).Add("sizeGb", matchedVolume.Capacity);
                                                                   ((JObject)_drive).Add("diskUniqueId", relationship.UniqueID);
                                                                   driveAdded = true;
                                                               }
                                                               catch (Exception)
                                                               {
                                                                   log?.Error("InjectDriveRelationshipData: Error adding data to drive: '" + driveLetterString);
                                                               }
                                                           }
                                                       }

                                                   });

                                                    // Unmatched drives are only marked here and are
                                                    // removed after the loop.
                                                    if (!driveAdded)
                                                    {
                                                        log?.Trace($"InjectDriveRelationshipData: Marking drive '" + driveLetterString + "' for removal.");
                                                        drivesToRemove.Add(_drive);
                                                    }

                                                    // Set for any named drive that was checked, matched
                                                    // or not, so a removal alone still produces modified
                                                    // JSON.
                                                    processedTelemetry = true;
                                                }
                                                else
                                                {
                                                    log?.Trace("InjectDriveRelationshipData: Disk/Drive relationship mapping is null. Breaking out...");
                                                    break;
                                                }
                                            }
                                        }

                                        // Remove drives outside of foreach loop, otherwise, get InvalidOperationException: Out of index
                                        if (drivesToRemove.Any())
                                        {
                                            log?.Trace($"InjectDriveRelationshipData: Removing marked data...");
                                            foreach (var drive in drivesToRemove)
                                            {
                                                drive.Remove();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        log?.Debug($"InjectDriveRelationshipData: Can't continue with sample while processing drive data. Object: " + sample.ToString(Newtonsoft.Json.Formatting.Indented));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log?.Error($"InjectDriveRelationshipData: Failed to inject drive data. " + ex.Message);
                                log?.Trace($"InjectDriveRelationshipData: Stack Trace:" + ex.StackTrace);
                            }


                            // Physical Disk
                            try
                            {
                                if (currentConfig.EnableDisk)
                                {
                                    bool sampleIsJObject = sample is JObject;
                                    bool containsPhysicalDisksNode = ((JObject)sample).TryGetValue("PhysicalDisks", out var disks);
                                    bool disksNodeIsNotNull = disks != null;
                                    bool disksNodeIsNotEmpty = disks is JArray jArray2 && jArray2.HasValues;
                                    log?.Debug($"{nameof(InjectDriveRelationshipData)}: " +
                                        $"Enable Disks? {currentConfig.EnableDisk}. " +
                                        $"Sample is JObject? {sampleIsJObject}. " +
                                        $"Sample contains PhysicalDisks node? {containsPhysicalDisksNode}. " +
                                        $"Disks is non-empty JArray? {disksNodeIsNotEmpty}.");

                                    if (sampleIsJObject &&
                                        containsPhysicalDisksNode &&
                                        disksNodeIsNotEmpty)
                                    {
                                        List<JToken> disksToRemove = new List<JToken>();

                                        log?.Trace($"InjectDriveRelationshipData: Parsing disk data...");
                                        foreach (JToken _disk in disks as JArray)
                                        {
                                            bool diskIsObject = _disk != null && _disk is JObject;
                                            bool diskContainsNameField = (_disk is JObject) && ((JObject)_disk).TryGetValue("name", out var diskNameToken) && diskNameToken != null;
                                            log?.Debug($"{nameof(InjectDriveRelationshipData)}: " +
                                                $"Disk is JObject? {diskIsObject}. " +
                                                $"Disk contains non-empty name field? {diskContainsNameField}.");

                                            if (diskIsObject &&
                                                diskContainsNameField)
                                            {
                                                string diskName = _disk.Value<string>("name");
                                                if (_driveRelationships != null)
                                                {
                                                    // A disk matches when its name contains both its
                                                    // relationship's DiskIndex as text and its
                                                    // DriveLetter. With DiskIndex 0 and DriveLetter
                                                    // "C:", any name containing "0" and "C:" matches.
                                                    // Find returns the first hit.
                                                    var relationship = _driveRelationships.Find(new Predicate<IWMIDriveRelationship>(delegate (IWMIDriveRelationship d)
                                                   {
                                                       return diskName.Contains(d?.DiskIndex.ToString()) && diskName.Contains(d?.DriveLetter);
                                                   }));
                                                    if (relationship != null)
                                                    {
                                                        // Adds the physical size, the type and the unique
                                                        // id. The matching drive receives the same UniqueID,
                                                        // which ties disk and drive together in the output.
                                                        log?.Trace($"{nameof(InjectDriveRelationshipData)}: Adding data to disk at index '{relationship.DiskIndex}'...");
                                                        ((JObject)_disk).Add("sizeGb", relationship.PhysicalDiskSize);
                                                        ((JObject)_disk).Add("type", relationship.PhysicalDiskType);
                                                        ((JObject)_disk).Add("diskUniqueId", relationship.UniqueID);
                                                    }
                                                    else
                                                    {
                                                        log?.Trace($"InjectDriveRelationshipData: Marking disk '" + diskName + "' for removal.");
                                                        // Marked disks are removed after the loop, so
                                                        // unmatched physical disks are dropped from the
                                                        // sample.
                                                        disksToRemove.Add(_disk);
                                                    }

                                                    processedTelemetry = true;
                                                }
                                                else
                                                {
                                                    log?.Trace($"InjectDriveRelationshipData: Disk/Drive relationship mapping is null. Breaking out...");
                                                    break;
                                                }
                                            }
                                        }

                                        // Remove disks outside of foreach loop, otherwise, get InvalidOperationException: Out of index
                                        if (disksToRemove.Any())
                                        {
                                            log?.Trace($"InjectDriveRelationshipData: Removing marked data...");
                                            foreach (var disk in disksToRemove)
                                            {
                                                disk.Remove();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        log?.Debug($"InjectDriveRelationshipData: Can't continue with sample while processing disk data. Object: " + sample.ToString(Newtonsoft.Json.Formatting.Indented));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log?.Error($"InjectDriveRelationshipData: Failed to inject physical disk data. Ex: " + ex.Message);
                                log?.Trace($"InjectDriveRelationshipData: Stack Trace: " + ex.StackTrace);
                            }

                            // continue skips the log below, so that log is reached only for null
                            // samples.
                            continue;
                        }

                        log?.Debug($"InjectDriveRelationshipData: Can't continue with sample. Object: " + sample.ToString(Newtonsoft.Json.Formatting.Indented));
                    }
                }

                if (processedTelemetry)
                {
                    // The whole document is re-serialized compactly, with both sections' additions
                    // and removals included.
                    var updatedJson = telemetryObj.ToString(Newtonsoft.Json.Formatting.None);

                    log?.Info($"InjectDriveRelationshipData: Returning modified telemetry JSON.");
                    return updatedJson;
                }
            }
            catch (Exception ex)
            {
                log?.Error($"InjectDriveRelationshipData: Failed to inject the physical / logical drive relationship. Ex: " + ex.Message);
                log?.Trace($"InjectDriveRelationshipData: Stack Trace: " + ex.StackTrace);
            }

            log?.Trace($"InjectDriveRelationshipData: Returning unmodified telemetry JSON.");
            return telemetryJson;
        }

        #endregion

        #region IDisposable Pattern

        // To detect redundant calls
        private bool disposed = false;

        /// <summary>
        /// Called by consuming processes to indicate instance is no longer required.
        /// </summary>
        public void Dispose()
        {
            // CleanUp runs at most once, because the disposed flag makes repeat calls do nothing.
            Dispose(true);

            // Tells the runtime not to run a finalizer for this instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the capture interface and native resources when disposing.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the disposing path releases anything; with disposing false, just the flag
                // is set.
                if (disposing)
                {
                    // Call Release() on the capture interface and release our native resources
                    CleanUp();
                }

                disposed = true;
            }
        }

        #endregion

        #region BaseLifecycleManagement Methods

        /// <summary>
        /// Only changes the lifecycle state. Capture begins when ReceiveConfig arrives.
        /// </summary>
        public override void OnStart()
        {
            // Set state to starting
            LifecycleManagementState = LifecycleManagementState.Starting;

            log?.Info("OnStart - Plugin starting");

            // Set state to started
            LifecycleManagementState = LifecycleManagementState.Started;
        }

        /// <summary>
        /// Stopping first writes unsent telemetry and display info to storage. Cancelling
        /// afterwards ends any connect, send or 60-second wait still in progress. Nothing here
        /// recreates the cancellation source.
        /// </summary>
        public override void OnStop()
        {
            // Stop monitoring if in progress
            StopCapture();

            _clientRPCCancellationSource.Cancel();

            // Set state to stopped
            LifecycleManagementState = LifecycleManagementState.Stopped;
        }

        #endregion
    }
}
