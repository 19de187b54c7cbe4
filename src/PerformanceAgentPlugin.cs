/*
 * Runs the agent-side half of performance telemetry. It turns performance policy into a
 * configuration for the user-process plugin, drives that plugin through user-process requests, and
 * uploads the telemetry the plugin sends back. Policy arrives through OnSetPolicies and is applied
 * on a worker task, while the base class's loop calls OnPluginProcess; a one-slot semaphore keeps
 * the two from overlapping. Each loop pass first drains queued session-change events, then may
 * resend the config, request a flush or a dependency check, or else just mark the cycle. Telemetry
 * comes in through an RPC server started in OnPluginStarting; each payload is hash-checked and
 * parsed, then joins an upload queue whose callbacks trim old records, merge matching records into
 * one size-limited JSON body and post it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Security;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Interop;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Performance;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.Performance.Implementations;
using Torritix.Genoa.Agent.Plugin.Performance.Interfaces;
using Torritix.Genoa.Agent.Plugin.Performance.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Torritix.Genoa.Agent.Plugin.Performance
{
    /// <summary>
    /// Registers the class with the agent under PluginLookup.Performance.Guid and declares a
    /// required plugin by id. Through its three interfaces it receives power-state, user-process
    /// completion and policy callbacks.
    /// </summary>
    [Plugin(PluginLookup.Performance.Guid, "Performance Agent Plugin", Version = "1.0")]
    [PluginRequires(Id = "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}", Version = "1.0")]
    public sealed class PerformanceAgentPlugin : BaseAgentPlugin, IReceivesPowerStateNotifications, IReceivesUserProcessRequests, IReceivesPolicy
    {
        /// <summary>
        /// Lifecycle as the code drives it: Starting is set at the top of OnPluginStarting and
        /// becomes NoPolicy at its end. OnPluginProcess moves to NoPolicy while no policy is held,
        /// to Disabled when the policy is off, and to Active otherwise. OnPluginStopping sets
        /// Stopping and then Stopped.
        /// </summary>
        public enum PerformanceCountersSystemState
        {
            Stopped,
            Stopping,
            Starting,
            Active,
            NoPolicy,
            Disabled,
        }

        /// <summary>
        /// Registry key that SetupUserPluginConfig reads for overrides of the four timing values.
        /// It is assigned once, in the constructor.
        /// </summary>
        readonly string regKeyPath;
        /// <summary>
        /// Registry value names under regKeyPath; each one overrides the matching timing field.
        /// </summary>
        const string RegKeyValue_SecondsBetweenSamples = "SecondsBetweenSamples";
        const string RegKeyValue_SecondsBetweenAggregations = "SecondsBetweenAggregations";
        const string RegKeyValue_SecondsBetweenFlushes = "SecondsBetweenFlushes";
        const string RegKeyValue_SecondsBetweenDepChecks = "SecondsBetweenDepChecks";
        /// <summary>
        /// Startup defaults, used until a policy or registry override replaces them: a sample every
        /// 10 seconds and an aggregation every 300 seconds, which is 5 minutes.
        /// </summary>
        uint secondsBetweenSamples = 10;
        uint secondsBetweenAggregations = 300;
        /// <summary>
        /// A flush every 3600 seconds (one hour) and a dependency check every 86400 seconds (one
        /// day). Only OnPluginProcess uses these two, for its own timing; they are not copied into
        /// userPluginConfig.
        /// </summary>
        uint secondsBetweenFlushes = 3600;
        uint secondsBetweenDepChecks = 86400;
        /// <summary>
        /// Guards the policy reference, the plugin-info snapshot, and the cache update plus save in
        /// ProcessPluginPolicy.
        /// </summary>
        private readonly object syncObject = new object();
        private readonly string pluginFileVersion = string.Empty;
        /// <summary>
        /// Last known availability of WMI and performance counters. A new reading is compared
        /// against it so that inventory is told only when a value changes.
        /// </summary>
        private readonly PerformanceDependencies perfDeps = new PerformanceDependencies();
        /// <summary>
        /// Single-slot semaphore held either by the policy worker task or by one OnPluginProcess
        /// pass, never both, so a policy is not swapped in the middle of a pass.
        /// </summary>
        private readonly SemaphoreSlim _policySem = new(1, 1);
        /// <summary>
        /// 5 * 1000 = 5000 ms. Both semaphore waiters give up after this long, and the waiting side
        /// then skips its work.
        /// </summary>
        private readonly int _policySemTimeOutInMs = 5 * 1000;
        /// <summary>
        /// Random entropy created fresh on every start. Its bytes are handed to the user plugin in
        /// Base64 form inside userPluginConfig.
        /// </summary>
        SecureByteArray telemetryEntropyBytes;
        /// <summary>
        /// The single config object that is serialized to XML and sent with
        /// ProcessUpdatedConfigAndRestart. Its LastUpdated stamp decides whether a resend is due.
        /// </summary>
        private readonly IPerformanceUserPluginConfiguration userPluginConfig = new PerformanceUserPluginConfiguration();
        /// <summary>
        /// Serializes the SendUserProcessRequest calls made from the loop, from session-event
        /// handling and from dependency checks.
        /// </summary>
        private readonly object userPluginCommLock = new object();
        /// <summary>
        /// Guards cachedEventArgs between the session-event callback that fills it and
        /// ProcessCachedEvents, which drains it.
        /// </summary>
        private readonly object eventQueueLock = new object();
        /// <summary>
        /// 16 random bytes encode to a 24-character Base64 string in TelemetryPipeEntropyBase64.
        /// </summary>
        private readonly int telemetryEntropyByteCount = 16;
        /// <summary>
        /// Converted to 5 * 1000 = 5000 ms for the Wait on the task that starts the RPC server.
        /// </summary>
        const int rpcServerStartTimeoutSeconds = 5;
        /// <summary>
        /// The token is passed to the RPC start wait. It is cancelled in OnPluginStopping, so a
        /// wait still pending at that time ends early.
        /// </summary>
        private readonly CancellationTokenSource _clientRPCCancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Passes "CTRS" to the base class as given and records the plugin's file version for
        /// GetAgentPluginInfo. Any failure here is logged and rethrown, so the plugin is never
        /// constructed half-built.
        /// </summary>
        public PerformanceAgentPlugin(IAgent agent)
            : base(agent, "CTRS")
        {
            regKeyPath = @"SOFTWARE\Torritix\Torritix Insights\Performance";

            try
            {
                // The file version is read from the executing assembly's location on disk.
                // pluginFileVersion stays string.Empty when there is no location.
                Assembly curAssembly = Assembly.GetExecutingAssembly();
                if (curAssembly.Location != null)
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(curAssembly.Location);
                    pluginFileVersion = fileVersionInfo.FileVersion;
                }
            }
            catch (Exception ex)
            {
                Log?.Error("PerformanceAgentPlugin: Exception: " + ex.Message);
                Log?.Trace("PerformanceAgentPlugin: Stack Trace: " + ex.StackTrace);
                // The rethrow makes construction fail instead of continuing without a version.
                throw;
            }

            // Power broadcast events are subscribed from construction onward, not from start;
            // OnPluginStopping unsubscribes the same handler with the same id.
            Agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        /// <summary>
        /// Created in OnPluginStarting. It holds the plugin cache whose PolicyIteration decides
        /// whether a policy is new, so ProcessPluginPolicy depends on start having run first.
        /// </summary>
        IPerformanceDataUtility _performanceDataUtility;
        /// <summary>
        /// 0 - Stopped
        /// 1 - Stopping
        /// 2 - Starting
        /// 3 - Active
        /// 4 - NoPolicy
        /// 5 - Disabled
        /// </summary>
        PerformanceCountersSystemState perfCtrsSystemState = PerformanceCountersSystemState.Stopped;

        /// <summary>
        /// Null until OnPluginStarting. Every use is null-conditional, so inventory notifications
        /// sent before start are dropped.
        /// </summary>
        InventoryNotifier _notifier;
        /// <summary>
        /// Null until the first policy validates. OnPluginProcess treats null as NoPolicy, and the
        /// Enabled flag as the switch between Disabled and Active.
        /// </summary>
        PerformancePolicy_V2 _performancePolicy;


        /// <summary>
        /// Set only when ProcessUpdatedConfigAndRestart succeeds. A userPluginConfig.LastUpdated
        /// later than this value means the user plugin has stale config.
        /// </summary>
        DateTime lastTimePluginConfigWasDelivered;
        DateTime lastTimeSamplesWereFlushed;
        DateTime lastTimeDependenciesWereChecked;
        /// <summary>
        /// True at start, after logon or unlock, and after an InvalidCaptureInterface result. Only
        /// a successful ProcessUpdatedConfigAndRestart response clears it.
        /// </summary>
        bool userPluginNeedsConfigAndRestart;
        /// <summary>
        /// Used with AddMinutes, so a config request left unanswered blocks a resend for 15
        /// minutes.
        /// </summary>
        const int MAX_TIME_TO_WAIT_START_CAPTURE_RESPONSE_BEFORE_RESEND = 15;
        /// <summary>
        /// Set when a config request is sent. The completion handler clears it on a successful
        /// config result or on any StartCapture completion.
        /// </summary>
        bool isUserPluginStartCaptureOngoing;
        DateTime lastTimePluginStartCaptureRequested;
        /// <summary>
        /// Overrides the resend wait for the next pass. It is set by a new policy, by logon or
        /// unlock, and by InvalidCaptureInterface, and cleared when a config request goes out.
        /// </summary>
        bool forceStartCatpure;
        /// <summary>
        /// Session events waiting for the next OnPluginProcess pass. It is created in
        /// OnPluginStarting, so session events before start have no queue.
        /// </summary>
        Queue<EventManagerArgs> cachedEventArgs;
        private RPCServerReceiver telemetryRPCServer;
        /// <summary>
        /// Per-message buffer. HandleTelemetryDeliveryRPCMessage fills it and
        /// DeliverTelemetryToAgentDataHandlers empties it and sets it back to null.
        /// </summary>
        StringBuilder telemetryDataBuilder;

        /// <summary>
        /// Persistent upload queue of telemetry records. Its worker thread is started or stopped by
        /// ConfigureAndStartGenoaQueue and stopped for good on plugin stop.
        /// </summary>
        IGenoaQueue _rawDataList = null;
        IGenoaRestProvider _restProvider = null;
        bool _isUserLoggedOn = false;
        /// <summary>
        /// Gates every loop request to the user process except the StopCapture sent on lock or
        /// logoff. It turns on at start if a user is logged on, on logon or unlock, and on power
        /// resume; it turns off on lock, logoff and suspend.
        /// </summary>
        bool _sendingUserProcessRequests = false;

        /// <summary>
        /// Builds a fresh info object under syncObject, so the state string and the version are
        /// read together. PluginEnabled and PoliciesEnforced are always reported true, whatever the
        /// policy says.
        /// </summary>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            AgentPluginInfo agentPluginInfo = new AgentPluginInfo();

            lock (syncObject)
            {
                agentPluginInfo.PluginName = "Performance Agent Plugin";
                agentPluginInfo.PluginGuid = PluginLookup.Performance.Guid;
                agentPluginInfo.PluginVersion = pluginFileVersion;
                agentPluginInfo.PluginDescription = Resources.PluginDescriptionPerformance;
                agentPluginInfo.PluginApiVersion = PluginLookup.Performance.ApiVersion;
                agentPluginInfo.PluginState = GetManagerStateString(perfCtrsSystemState);
                agentPluginInfo.PluginEnabled = true;
                agentPluginInfo.PoliciesEnforced = true;
            }

            return agentPluginInfo;
        }


        // IReceivesPolicy Implementation
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            // A null policy, or an object that is not a PluginPolicy, is ignored without waking
            // the loop. Only a real PluginPolicy is queued for processing.
            try
            {
                if (newPolicies == null)
                {
                    Log?.Info($"OnSetPolicies - newPolicies null");
                    return;
                }

                if (newPolicies is PluginPolicy policy)
                {
                    // The policy is applied on a pool thread, so the caller does not block. If a
                    // loop pass holds the semaphore for more than 5 seconds, this policy is
                    // dropped with a fatal log entry.
                    Task.Run(() =>
                    {
                        if (!_policySem.Wait(_policySemTimeOutInMs))
                        {
                            Log?.Fatal($"OnSetPolicies - Timed out after {_policySemTimeOutInMs}ms waiting to stop main processing thread.");
                            return;
                        }
                        ProcessPluginPolicy(policy, forceApply);
                        _policySem.Release();
                    });

                    // set next loop to run in 1 minute and signal child thread to wake up.
                    ThreadSleepTime = 60 * 1000;
                    // Shortens the loop interval to 60 * 1000 = 60000 ms and wakes the loop now,
                    // so the new policy takes effect within about one pass.
                    base.WakeUpEvent.Set();
                }
            }
            catch (Exception pex)
            {
                Log?.Error("OnSetPolicies: Exception " + pex.Message);
                Log?.Trace("OnSetPolicies: Stack Trace: " + pex.StackTrace);
            }
        }

        /// <summary>
        /// Runs the same validation and migration as ProcessPluginPolicy, without applying
        /// anything; a null result means the policy is invalid.
        /// </summary>
        public bool IsValid(PluginPolicy rawPolicy)
        {
            return PerformancePolicyManagement.GetInstance(Log).ValidateAndMigrate(rawPolicy) != null;
        }

        /// <summary>
        /// Process agent plugin policy
        /// </summary>
        private void ProcessPluginPolicy(PluginPolicy pluginPolicy, bool forceApply)
        {
            Log?.Debug("ProcessPluginPolicy - Begin");
            try
            {
                Log?.Info($"ProcessPluginPolicy - PolicyVersion: {pluginPolicy.PolicyVersion}, PolicyIteration: {pluginPolicy.PolicyIteration}");
                // The last applied iteration comes from the plugin cache, which is persisted by
                // SecureSavePluginCache below.
                var currentPolicyIteration = _performanceDataUtility.ReadPluginData(cache => cache.PolicyIteration);
                // Example: with a stored iteration of 5 and the state Active, a received iteration
                // of 5 or lower is skipped, while 6 is applied. In the NoPolicy state, or when
                // forceApply is set, any iteration is applied.
                if (pluginPolicy.PolicyIteration <= currentPolicyIteration
                    && perfCtrsSystemState != PerformanceCountersSystemState.NoPolicy 
                    && !forceApply)
                {
                    Log?.Info($"ProcessPluginPolicy - Skipping policy change current PolicyIteration {currentPolicyIteration} received PolicyIteration {pluginPolicy?.PolicyIteration}");
                }
                else
                {
                    // Empty policy text is logged and not applied, and the cached iteration is
                    // left unchanged. The inventory notification further down is still sent.
                    if (string.IsNullOrWhiteSpace(pluginPolicy.Policy))
                    {
                        Log?.Error("ProcessPluginPolicy - Policy is null or empty unable to process");
                    }
                    else
                    {
                        Log?.Info("ProcessPluginPolicy - Processing policy: " + pluginPolicy.Policy);

                        // A policy that fails validation or migration returns before the
                        // notification, so inventory never sees it.
                        var newPolicy = PerformancePolicyManagement.GetInstance(Log).ValidateAndMigrate(pluginPolicy);

                        if (newPolicy == null)
                        {
                            Log?.Error("ProcessPluginPolicy - Failed to validate/migrate policy, dropping policy.");
                            return;
                        }

                        // Only the reference swap is locked; the reads of the new policy that
                        // follow run without the lock.
                        lock (syncObject)
                        {
                            _performancePolicy = newPolicy;
                        }

                        // The policy's intervals act only as fallbacks: a registry value under
                        // regKeyPath still takes precedence for each one.
                        SetupUserPluginConfig(
                            _performancePolicy.SecondsPerSample,
                            _performancePolicy.SecondsPerAggregation,
                            _performancePolicy.SecondsPerFlush,
                            _performancePolicy.SecondsPerDepCheck
                            );

                        // The capture switches and thresholds are copied one by one into the
                        // config that the next loop pass serializes and sends.
                        userPluginConfig.EnableSystemInfo = _performancePolicy.EnableSystemInfo;
                        userPluginConfig.EnableOsInfo = _performancePolicy.EnableOsInfo;
                        userPluginConfig.EnableUserInfo = _performancePolicy.EnableUserInfo;
                        userPluginConfig.EnableCpu = _performancePolicy.EnableCpu;
                        userPluginConfig.EnableMemory = _performancePolicy.EnableMemory;
                        userPluginConfig.EnableBattery = _performancePolicy.EnableBattery;
                        userPluginConfig.EnableDisk = _performancePolicy.EnableDisk;
                        userPluginConfig.EnableDisplay = _performancePolicy.EnableDisplay;
                        userPluginConfig.EnableDrive = _performancePolicy.EnableDrive;
                        userPluginConfig.EnableForegroundApp = _performancePolicy.EnableForegroundApp;
                        userPluginConfig.EnableNetwork = _performancePolicy.EnableNetwork;
                        userPluginConfig.EnableProcess = _performancePolicy.EnableProcess;
                        userPluginConfig.EnableGPU = _performancePolicy.EnableGPU;

                        userPluginConfig.MinimumProcessCpuPercent = _performancePolicy.MinimumProcessCpuPercent;
                        userPluginConfig.MinimumProcessDiskBytes = _performancePolicy.MinimumProcessDiskBytes;

                        userPluginConfig.ForegroundAppOverlapSeconds = _performancePolicy.ForegroundAppOverlapSeconds;

                        // The LastUpdated stamp makes the config count as newer than the last
                        // delivery. The force flag skips the 15-minute resend wait, so the next
                        // pass sends at once.
                        UpdateLastUpdated();
                        forceStartCatpure = true;

                        // Restarts the upload queue with this policy's queue settings, or leaves
                        // it stopped when the policy is disabled.
                        ConfigureAndStartGenoaQueue();

                        // The iteration is stored only after every step above has succeeded. An
                        // exception earlier on leaves the old iteration in place, so the same
                        // policy is applied again later.
                        lock (syncObject)
                        {
                            _performanceDataUtility.UpdatePluginData(cache => cache.PolicyIteration = pluginPolicy.PolicyIteration);
                            _performanceDataUtility.SecureSavePluginCache();
                        }
                    }

                    // Inventory is told about every policy that passed the iteration check, even
                    // one whose text was empty.
                    InventoryNotification pmNotification = new() { type = InventoryNotificationType.Policy, NotificationPayload = pluginPolicy };

                    _notifier?.NotifyInventoryPlugin(pmNotification);
                }
            }
            catch (Exception ex)
            {
                Log?.Error("ProcessPluginPolicy - Error {0}", ex.Message);
                Log?.Trace(ex.ToString());
            }
            Log?.Debug("ProcessPluginPolicy - End");
        }

        /// <summary>
        /// Repeating the current state does nothing. A real change is logged, stored, and reported
        /// to the agent so that it can re-read GetPluginState.
        /// </summary>
        private void SetManagerState(PerformanceCountersSystemState state)
        {
            if (perfCtrsSystemState == state)
            {
                return;
            }
            Log?.Info(GetManagerStateString(state));
            perfCtrsSystemState = state;
            Agent.NotifyPluginStateChanged();
        }

        /// <summary>
        /// Maps each state to its resource string; any value outside the enum maps to the
        /// unknown-state string.
        /// </summary>
        private static string GetManagerStateString(PerformanceCountersSystemState state)
        {
            switch (state)
            {
                case PerformanceCountersSystemState.Active:
                    return Resources.ManagerStateActive;
                case PerformanceCountersSystemState.Stopping:
                    return Resources.ManagerStateStopping;
                case PerformanceCountersSystemState.Stopped:
                    return Resources.ManagerStateStopped;
                case PerformanceCountersSystemState.Starting:
                    return Resources.ManagerStateStarting;
                case PerformanceCountersSystemState.NoPolicy:
                    return Resources.ManagerStateNoPolicy;
                case PerformanceCountersSystemState.Disabled:
                    return Resources.ManagerStateDisabled;
                default:
                    return Resources.ManagerStateUnknown;
            }
        }

        /// <summary>
        /// Handles the user plugin's reply to a request. param1 is expected to hold a
        /// PerformanceCommandResult serialized as XML in a string, and request is the
        /// PerfCtrCommand value that was sent.
        /// </summary>
        public void OnUserProcessRequestComplete(int request, object param1)
        {
            if (param1 != null)
            {
                // The result starts as UnknownError, so a blank reply or one that fails to
                // deserialize counts as a failure.
                PerformanceCommandResult result = new PerformanceCommandResult { Result = PerformanceResult_ApiResults.UnknownError };
                if (!string.IsNullOrWhiteSpace((string)param1))
                {
                    try
                    {
                        result = (PerformanceCommandResult)XmlHelper.DeserializeObject(typeof(PerformanceCommandResult),
                            (string)param1);
                    }
                    catch (Exception ex)
                    {
                        Log?.Error("OnUserProcessRequestComplete: Deserialization of performance command result failed: " + ex.Message);
                        Log?.Trace("OnUserProcessRequestComplete: Stack Trace: " + ex.StackTrace);
                    }
                }

                // Only two commands change plugin state here: a config result and a dependency
                // status. The other commands are just logged.
                switch ((PerfCtrCommand)request)
                {
                    case PerfCtrCommand.ProcessUpdatedConfigAndRestart:
                        Log?.Trace("ProcessUpdatedConfigAndRestart processing has completed");
                        // Example: with LastUpdated at 10:00:00 and a success at 10:00:05, the
                        // delivery stamp is later than LastUpdated, so OnPluginProcess stops
                        // resending until the config is touched again.
                        if (result.Result == PerformanceResult_ApiResults.Success)
                        {
                            lastTimePluginConfigWasDelivered = DateTime.Now;
                            userPluginNeedsConfigAndRestart = false;
                            isUserPluginStartCaptureOngoing = false;
                        }
                        break;
                    case PerfCtrCommand.StartCapture:
                        Log?.Trace("StartCapture processing has completed");
                        // Any StartCapture completion clears the pending flag, whatever its
                        // result.
                        isUserPluginStartCaptureOngoing = false;
                        break;
                    case PerfCtrCommand.FlushSamples:
                        Log?.Trace("FlushSamples processing has completed");
                        break;
                    case PerfCtrCommand.StopCapture:
                        Log?.Trace("StopCapture processing has completed");
                        break;
                    case PerfCtrCommand.StartScreenLock:
                        Log?.Trace("StartScreenLock processing has completed");
                        break;
                    case PerfCtrCommand.StopScreenLock:
                        Log?.Trace("StopScreenLock processing has completed");
                        break;
                    case PerfCtrCommand.GetCaptureStatus:
                        Log?.Debug("GetCaptureStatus processing has completed");
                        break;
                    case PerfCtrCommand.GetDependencyStatus:
                        Log?.Trace("GetDependencyStatus processing has completed");

                        // The dependency status is JSON carried in result.Content, inside the XML
                        // result. A parse failure is logged here and the stored value is kept.
                        try
                        {
                            UserPluginDependencyStatus plugCaptureStatus = null;
                            if (result?.Content != null)
                            {
                                plugCaptureStatus = (UserPluginDependencyStatus)JsonConvert.DeserializeObject(result.Content, typeof(UserPluginDependencyStatus));
                            }
                            // Inventory hears about performance counters only when the reported
                            // value differs from the stored one, and the change record carries
                            // both the old and the new value.
                            if (plugCaptureStatus != null && plugCaptureStatus.PerformanceCounters != perfDeps.PerformanceCounters)
                            {
                                //Notify Inventory with updated perf counter value
                                InventoryNotification inNotification = new()
                                {
                                    type = InventoryNotificationType.ChangeData,
                                    NotificationPayload = new ChangedInfo("Performance Counters", perfDeps.PerformanceCounters, plugCaptureStatus.PerformanceCounters)
                                };
                                _notifier?.NotifyInventoryPlugin(inNotification);
                                perfDeps.PerformanceCounters = plugCaptureStatus.PerformanceCounters;
                            }

                            if (perfDeps.PerformanceCounters)
                            {
                                Log?.Trace("GetDependencyStatus: Performance counters are available");
                            }
                            else
                            {
                                Log?.Warning("GetDependencyStatus: Performance counters are unavailable");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log?.Error("OnUserProcessRequestComplete: GetDependencyStatus: Deserialization of user plugin dependency status failed: " + ex.Message);
                            Log?.Trace("OnUserProcessRequestComplete: GetDependencyStatus: Stack Trace: " + ex.StackTrace);
                        }
                        break;
                    // An unrecognized command is marked UnknownCommand, and the failure check
                    // below then logs it.
                    default:
                        Log?.Error("PerfCtrCommand {0}: unknown PerfCtrCommand received", request);
                        result.Result = PerformanceResult_ApiResults.UnknownCommand;
                        break;
                }

                // Checked after the switch, so an invalid capture interface reported for any
                // command sets up a full reconfiguration. Because of the force flag, the next pass
                // sends it without the 15-minute wait.
                if (result?.Result == PerformanceResult_ApiResults.InvalidCaptureInterface)
                {
                    Log?.Warning("Capture interface is invalid! Scheduling re-initialization...");
                    userPluginNeedsConfigAndRestart = true;
                    forceStartCatpure = true;
                    return;
                }
                // Any result other than Success is logged here; the state changes made in the
                // switch above are not undone.
                if (!(result?.Result == PerformanceResult_ApiResults.Success))
                {
                    Log?.Error("PerfCtrCommand {0}: User process returned failed with error {1}", request, result?.Result);
                    return;
                }
            }
            else
            {
                // A null reply has no command handling at all, so pending flags stay as they were.
                Log?.Error("Invalid serialized PerformanceCommandResult object", request);
            }
        }

        /// <summary>
        /// Gives the base class the same state string that GetAgentPluginInfo reports.
        /// </summary>
        protected override string GetPluginState()
        {
            return GetManagerStateString(perfCtrsSystemState);
        }

        /// <summary>
        /// Sets up everything the loop needs, in order: the queue, the REST provider and the
        /// notifier, startup config, session events, the cache utility, timers, and then the
        /// telemetry RPC server. Any exception is logged, and start then goes on with whatever was
        /// set up before the failure.
        /// </summary>
        protected override void OnPluginStarting()
        {
            SetManagerState(PerformanceCountersSystemState.Starting);

            try
            {
                // The queue is created here but not started; its thread starts only when a policy
                // is applied.
                _rawDataList = new GenoaQueue(Agent, Log, "TelemetryUploadQueue");
                _restProvider = new GenoaRestProvider(Agent, Log);
                _notifier = new InventoryNotifier(Agent, GetAgentPluginInfo(), PluginLookup.Performance.Guid,
                    () => Log);
                cachedEventArgs = new Queue<EventManagerArgs>();

                // Startup config comes from the built-in defaults, each of which a registry value
                // can override.
                SetupUserPluginConfig(secondsBetweenSamples, secondsBetweenAggregations, secondsBetweenFlushes, secondsBetweenDepChecks);

                // Session-change events only go into cachedEventArgs; OnPluginProcess acts on them
                // later.
                Agent.RegisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);

                _performanceDataUtility = new PerformanceDataUtility(Agent, Log);

                // DateTime.MinValue makes the first config send and the first dependency check due
                // at once. The flush timer starts from now, so the first flush waits a full
                // interval.
                lastTimePluginConfigWasDelivered = DateTime.MinValue;
                userPluginNeedsConfigAndRestart = true;
                isUserPluginStartCaptureOngoing = false;
                lastTimePluginStartCaptureRequested = DateTime.MinValue;
                lastTimeSamplesWereFlushed = DateTime.Now;
                _logNextFlushTime = true;
                lastTimeDependenciesWereChecked = DateTime.MinValue;

                // The state moves to NoPolicy only if nothing changed it during start;
                // OnPluginProcess later moves it on to Active or Disabled.
                if (perfCtrsSystemState == PerformanceCountersSystemState.Starting)
                {
                    SetManagerState(PerformanceCountersSystemState.NoPolicy);
                }

                // A server left over from an earlier start is stopped before a new pipe name is
                // generated, so the old name stops being served.
                if (telemetryRPCServer != null)
                {
                    telemetryRPCServer.Stop();
                    telemetryRPCServer.Dispose();
                    telemetryRPCServer = null;
                }

                // A new GUID name and new entropy are made on every start. They reach the user
                // plugin inside the serialized userPluginConfig, which OnPluginProcess sends after
                // start.
                telemetryEntropyBytes = new SecureByteArray(CryptoHelper.GenerateRandomBytes(telemetryEntropyByteCount));
                userPluginConfig.TelemetryPipeName = Guid.NewGuid().ToString();
                userPluginConfig.TelemetryPipeEntropyBase64 = Convert.ToBase64String(telemetryEntropyBytes.ToDecryptedBytes(DataProtectionScope.LocalMachine).Data);

                try
                {
                    // The server is built and started on a separate task. Its own failures are
                    // logged inside the task and never reach the wait below.
                    Task p_rpcOperationTask = new Task(() =>
                    {

                        try
                        {
                            telemetryRPCServer = new RPCServerReceiver(Log, userPluginConfig.TelemetryPipeName);
                            telemetryRPCServer.RecieveMessage += HandleTelemetryDeliveryRPCMessage;
                            telemetryRPCServer.Start();
                            Log.Info("Successfully started telemetry rpc server");
                        }
                        catch (Exception ex)
                        {
                            Log.Error("RPC Server Start Exception: " + ex.Message);
                            Log.Error(ex.StackTrace);
                        }
                    });

                    Log.Trace("Start telemetry rpc server: Begin");
                    p_rpcOperationTask.Start();

                    // If the 5 second wait runs out, only a timeout is logged; the task keeps
                    // running and may still set telemetryRPCServer afterwards.
                    if (p_rpcOperationTask.Wait(rpcServerStartTimeoutSeconds * 1000,
                                                _clientRPCCancellationSource.Token))
                    {
                        Log.Trace("Start telemetry rpc server: End: Successs");
                    }
                    else
                    {
                        Log.Error($"Start telemetry rpc server: End: Time out ({rpcServerStartTimeoutSeconds} seconds)");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Start telemetry rpc server: End: failed RPC Server Exception: " + ex.Message);
                    Log.Error(ex.StackTrace);
                }

                // Publishes the NoPolicy state to inventory right away instead of waiting for the
                // first pass.
                NotifyInventory();

                // Sending starts only if a user already has an active session; otherwise it waits
                // for a logon or unlock event.
                if (IsUserLoggedOn(true))
                {
                    _sendingUserProcessRequests = true;
                }
            }
            catch (Exception pex)
            {
                Log?.Error("OnPluginStarting: Exception: " + pex.Message);
                Log?.Trace("OnPluginStarting: Stack Trace: " + pex.StackTrace);
            }
        }

        /// <summary>
        /// One loop pass. Under the policy semaphore it settles the plugin state from the policy
        /// and the lifecycle state, applies queued session events, and then, when a user is logged
        /// on and sending is on, sends at least one request to the user process.
        /// </summary>
        protected override void OnPluginProcess()
        {
            try
            {
                // When the wait times out, the pass is skipped without a release, because the
                // semaphore was never acquired.
                if (!_policySem.Wait(_policySemTimeOutInMs))
                {
                    Log?.Warning($"OnPluginProcess - Timed out after {_policySemTimeOutInMs}ms waiting on policy processing.");
                    return;
                }

                // Each early return releases the semaphore itself, because the release at the end
                // of the method is reached only through normal completion or the catch.
                if (_performancePolicy == null)
                {
                    Log?.Debug("Haven't received policies yet.");
                    SetManagerState(PerformanceCountersSystemState.NoPolicy);
                    NotifyInventory();
                    _policySem.Release();
                    return;
                }

                // A disabled policy reports Disabled and sends nothing to the user process; the
                // upload queue is already stopped by ConfigureAndStartGenoaQueue.
                if (!_performancePolicy.Enabled)
                {
                    Log?.Debug("Performance Plugin policy is not enabled.");
                    SetManagerState(PerformanceCountersSystemState.Disabled);
                    NotifyInventory();
                    _policySem.Release();
                    return;
                }

                // Once stopping has begun, the pass only refreshes inventory, so no requests go
                // out during shutdown.
                if (perfCtrsSystemState == PerformanceCountersSystemState.Stopping
                    || perfCtrsSystemState== PerformanceCountersSystemState.Stopped)
                {
                    Log?.Trace("Plugin is stopping or has been stopped...");
                    NotifyInventory();
                    _policySem.Release();
                    return;
                }
                else if (perfCtrsSystemState != PerformanceCountersSystemState.Active)
                {
                    // Starting, NoPolicy or Disabled move to Active here once an enabled policy is
                    // present.
                    SetManagerState(PerformanceCountersSystemState.Active);
                    NotifyInventory();
                }

                // Session events are applied before the gate below, so a lock or logoff in the
                // queue pauses requests on this same pass.
                ProcessCachedEvents();

                // IsUserLoggedOn(false) logs only when logon status changes, so this check stays
                // quiet pass after pass.
                if (IsUserLoggedOn(false) && _sendingUserProcessRequests)
                {
                    // Records whether a config, flush or dependency request went out this pass. If
                    // none did, MarkCycle is sent instead, so the user process gets at least one
                    // request on every active pass.
                    bool needsMark = false;

                    // A resend is due when a reset asked for one or when the config was changed
                    // after its last successful delivery.
                    if (userPluginNeedsConfigAndRestart
                        || userPluginConfig.LastUpdated > lastTimePluginConfigWasDelivered)
                    {
                        // The config is re-sent when forced, or when no request is pending and
                        // 15 minutes have passed since the last one. DateTime.MinValue on start
                        // makes the first cycle send at once.
                        if ( forceStartCatpure || 
                            (!isUserPluginStartCaptureOngoing && DateTime.Now >= lastTimePluginStartCaptureRequested.AddMinutes(MAX_TIME_TO_WAIT_START_CAPTURE_RESPONSE_BEFORE_RESEND )))
                        {
                            Log?.Trace($"Re-configuring capture interface... userPluginNeedsConfigAndRestart:{userPluginNeedsConfigAndRestart} " +
                                $"userPluginConfig.LastUpdated: {userPluginConfig.LastUpdated} lastTimePluginConfigWasDelivered:{lastTimePluginConfigWasDelivered} forceStartCatpure:{forceStartCatpure}" );

                            string xmlSerializedConfig = null;

                            if (userPluginConfig != null)
                            {
                                try
                                {
                                    // If serialization fails, xmlSerializedConfig stays null and
                                    // the request is still sent with a null payload.
                                    xmlSerializedConfig = XmlHelper.SerializeObject(userPluginConfig);
                                }
                                catch (Exception ex)
                                {
                                    Log?.Error("OnPluginProcess: Serialization of user plugin config failed: " + ex.Message);
                                    Log?.Trace("OnPluginProcess: Stack Trace: " + ex.StackTrace);
                                }
                            }

                            // The request time and flags are set before the send, inside the lock,
                            // so a reply that arrives quickly cannot be overwritten by these
                            // assignments.
                            lock (userPluginCommLock)
                            {
                                lastTimePluginStartCaptureRequested = DateTime.Now;
                                isUserPluginStartCaptureOngoing = true;
                                forceStartCatpure = false;
                                Agent.SendUserProcessRequest(UserProcessRequest.RequestApi,
                                    new UserProcessRequestData(PerformanceUserPlugin.PluginGuid, (int)PerfCtrCommand.ProcessUpdatedConfigAndRestart,
                                    xmlSerializedConfig,null, PluginLookup.Performance.Guid));
                            }

                            needsMark = true;
                        }
                        else
                        {
                            Log?.Trace($"SKIPPED Re-configuring capture interface... as recent request ongoing, last reconfigure/start request time :{lastTimePluginStartCaptureRequested}");
                        }
                    }

                    // Example: last flush at 10:00 with a 3600-second interval gives a next flush
                    // on or after 11:00. The stamp is set to now after each flush, so late passes
                    // push later flushes back.
                    DateTime nextFlushTime = lastTimeSamplesWereFlushed.AddSeconds(secondsBetweenFlushes);
                    if (DateTime.Now >= nextFlushTime)
                    {
                        Log?.Info("Flushing samples...");
                        lock (userPluginCommLock)
                        {
                            Agent.SendUserProcessRequest(UserProcessRequest.RequestApi,
                                new UserProcessRequestData(PerformanceUserPlugin.PluginGuid, (int)PerfCtrCommand.FlushSamples,
                                null, PluginLookup.Performance.Guid, PluginLookup.Performance.Guid));
                        }
                        needsMark = true;
                        lastTimeSamplesWereFlushed = DateTime.Now;
                        _logNextFlushTime = true;
                        Log?.Info("Sample flush requested.");
                    }
                    else
                    {
                        // The next flush time is logged once per interval, not on every pass.
                        if (_logNextFlushTime)
                        {
                            Log?.Info($"Next sample flush will occur on/after {nextFlushTime}.");
                            _logNextFlushTime = false;
                        }
                    }

                    // From DateTime.MinValue, the first pass runs a check at once; later checks
                    // follow every secondsBetweenDepChecks, which by default is one day apart.
                    DateTime nextDependencyCheckTime = lastTimeDependenciesWereChecked.AddSeconds(secondsBetweenDepChecks);
                    if (DateTime.Now >= nextDependencyCheckTime)
                    {
                        CheckDependencies();
                        lastTimeDependenciesWereChecked = DateTime.Now;
                        needsMark = true;
                    }
                    else
                    {
                        Log?.Trace($"Next dependency check will occur on/after {nextDependencyCheckTime}.");
                    }

                    // MarkCycle is sent only on passes that sent nothing else.
                    if (!needsMark)
                    {
                        lock (userPluginCommLock)
                        {
                            Agent.SendUserProcessRequest(UserProcessRequest.RequestApi,
                                new UserProcessRequestData(PerformanceUserPlugin.PluginGuid, (int)PerfCtrCommand.MarkCycle,
                                null, PluginLookup.Performance.Guid, PluginLookup.Performance.Guid));
                        }
                    }
                }
            }
            catch (Exception pex)
            {
                Log?.Fatal("OnPluginProcess: Exception: " + pex.Message);
                Log?.Trace("OnPluginProcess: StackTrace: " + pex.StackTrace);
            }
            // Releases the semaphore after normal completion and after a caught exception.
            _policySem.Release();
        }

        /// <summary>
        /// Checks WMI here in the agent process, and asks the user process for its own dependency
        /// status. That answer is handled later, in the GetDependencyStatus case of
        /// OnUserProcessRequestComplete.
        /// </summary>
        private void CheckDependencies()
        {
            Log?.Debug("CheckDependencies (begin)");

            // WMI
            bool prevWMI = perfDeps.WMI;
            // Inventory is notified only when WMI availability flips, with the old and new values,
            // and the stored value is then updated.
            bool currWMI = new WMI(() => Log).IsAvailable();
            if (currWMI != prevWMI)
            {
                //Notify Inventory with updated WMI value
                InventoryNotification inNotification = new InventoryNotification { type = InventoryNotificationType.ChangeData, NotificationPayload = new ChangedInfo("WMI", perfDeps.WMI, currWMI) };
                _notifier?.NotifyInventoryPlugin(inNotification);
                perfDeps.WMI = currWMI;
            }

            if (perfDeps.WMI)
            {
                Log?.Trace("CheckDependencies: WMI is available");
            }
            else
            {
                Log?.Warning("CheckDependencies: WMI is unavailable");
            }

            // Request updated user plugin statuses
            Log?.Trace("CheckDependencies: Requesting update for user-process dependencies...");
            // The request is sent without waiting; the performance counter reading changes only
            // when the reply arrives.
            lock (userPluginCommLock)
            {
                Agent.SendUserProcessRequest(UserProcessRequest.RequestApi,
                    new UserProcessRequestData(PerformanceUserPlugin.PluginGuid, (int)PerfCtrCommand.GetDependencyStatus,
                    null,PluginLookup.Performance.Guid, PluginLookup.Performance.Guid));
            }

            Log?.Debug("CheckDependencies (end)");
        }


        /// <summary>
        /// Sends the current plugin info as base data; nothing is sent before _notifier exists.
        /// </summary>
        public void NotifyInventory()
        {
            AgentPluginInfo agentPluginInfo = GetAgentPluginInfo();
            InventoryNotification inNotification = new InventoryNotification { type = InventoryNotificationType.BaseData, NotificationPayload = agentPluginInfo };
            _notifier?.NotifyInventoryPlugin(inNotification);
        }

        /// <summary>
        /// Shutdown order: stop power events and report Stopping, stop the upload queue thread,
        /// cancel and dispose the RPC server, run base shutdown, then report Stopped.
        /// </summary>
        protected override void OnPluginStopping()
        {
            Log?.Trace("OnPluginStopping: Stopping plugin.");
            Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);

            SetManagerState(PerformanceCountersSystemState.Stopping);

            // The queue is created in OnPluginStarting, so stopping assumes start has run.
            _rawDataList.StopThread(true);

            // Cancelling the token first makes an RPC start wait that is still pending end early.
            if (telemetryRPCServer != null)
            {
                _clientRPCCancellationSource.Cancel();
                telemetryRPCServer.Stop();
                telemetryRPCServer.Dispose();
                telemetryRPCServer = null;
            }

            // Base shutdown runs before the Stopped state is set.
            base.OnPluginStopping();

            SetManagerState(PerformanceCountersSystemState.Stopped);

            // Inventory gets the final state only when the whole agent is stopping, not when just
            // this plugin is.
            if (Agent.State == AgentState.Stopping)
            {
                NotifyInventory();
            }
        }

        protected override string PluginDescription { get { return Resources.PluginDescriptionPerformance; } }

        protected override string PluginFileVersion { get { return pluginFileVersion; } }

        /// <summary>
        /// Ignores events that are not PowerBroadcastEventArgs. Only suspend and resume act; other
        /// statuses are just logged.
        /// </summary>
        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            if (!(e is PowerBroadcastEventArgs args))
            {
                Log?.Error("OnPowerBroadcastEvent: args is not valid.");
                return;
            }
            Log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {args.Status}");

            switch (args.Status)
            {
                // Before suspend, the user process is forcibly ended and queued telemetry is
                // written to disk, so nothing held only in memory is lost.
                case PowerBroadcastStatusChange.PBT_APMSUSPEND:
                    Log?.Trace("OnPowerBroadcastEvent: Plugin is entering into suspension.");
                    try
                    {
                        Log?.Trace("OnPowerBroadcastEvent: Terminating user process before suspension.");
                        UserProcess.ForceTerminatingUserProcess();
                        _rawDataList.SaveDataToDisk();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error("OnPowerBroadcastEvent: Error terminating user process before suspension. Exception: " + ex.Message);
                        Log?.Trace("OnPowerBroadcastEvent: Stack Trace: " + ex.StackTrace);
                    }
                    break;
                // On resume, the queue reloads what was saved at suspend and deletes the file. A
                // load failure is logged and the queue continues with its current contents.
                case PowerBroadcastStatusChange.PBT_APMRESUMESUSPEND:
                    Log.Trace("OnPowerBroadcastEvent: Plugin is Resuming. Loading Cache.");
                    try
                    {
                        _rawDataList.LoadDataAndDeleteFromDisk();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error("OnPowerBroadcastEvent: Failed load plugin cache on resume. Exception: " + ex.Message);
                        Log?.Trace("OnPowerBroadcastEvent: Stack Trace: " + ex.StackTrace);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the three upload-queue callbacks (trim, merge and post) and restarts the queue
        /// thread with the current policy's queue settings.
        /// </summary>
        private void ConfigureAndStartGenoaQueue()
        {
            // The thread is always stopped first, so a disabled policy leaves the queue stopped,
            // and an enabled one restarts it with fresh callbacks.
            _rawDataList.StopThread(false);

            if (_performancePolicy.Enabled)
            {
                // Trim callback: keeps the newest LowWatermark records and disposes the rest.
                TrimDataCallback cleanCallback =
                    (List<GenoaRecord> rawDataList, Watermark queueSize) =>
                {
                    //Sort by timestamp. Newest @ position that that HighWatermark is pointing to             
                    rawDataList.Sort((x, y) => y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp));

                    // Example: 120 records with a LowWatermark of 100 gives GetRange(100, 20), so
                    // the 20 oldest records are removed and disposed.
                    List<GenoaRecord> recordsToPrune = rawDataList.GetRange(queueSize.LowWatermark, rawDataList.Count - queueSize.LowWatermark);
                    rawDataList.RemoveRange(queueSize.LowWatermark, rawDataList.Count - queueSize.LowWatermark); //Still contains a copy in recordsToPrune

                    // Clean up any copies
                    recordsToPrune.ForEach(r => r?.Dispose());

                    // Clean up local record copies
                    recordsToPrune.Clear();
                    // Returns true to tell the queue the trim ran.
                    rawDataList.TrimExcess();

                    return true;
                };

                // Merge callback: picks the newest valid record as the root, appends the Samples
                // of older records whose Endpoint and User match, and stops once the size limit
                // would be passed.
                GeneratePayloadCallback generatePayloadCallback =
                    (List<GenoaRecord> rawDataList, int memoryThresholdInBytes) =>
                    {
                        GenoaAggregatedPayload aggregatedPayload = new();

                        //Sort by timestamp
                        List<GenoaRecord> cacheRecords = new(rawDataList);

                        // A copy is sorted newest first, so the queue's own list keeps its order.
                        cacheRecords.Sort((x, y) => y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp));

                        // Assign the root json object and samples list
                        JObject rootObject = null;
                        JArray combinedSamples = null;

                        // Counter for the memory threshold
                        int payloadLength = 0;

                        // Records are visited newest to oldest, so the newest usable record
                        // becomes the root.
                        foreach (var cacheRecord in cacheRecords)
                        {

                            string rawPayload = null;
                            JObject jPayloadObject = null;
                            JArray jSamples = null;

                            try
                            {
                                rawPayload = (string)cacheRecord.Payload;
                                jPayloadObject = JObject.Parse(rawPayload);
                                jSamples = jPayloadObject["Samples"] as JArray;
                            }
                            catch (Exception ex)
                            {
                                Log?.Error($"{nameof(ConfigureAndStartGenoaQueue)}: {cacheRecord.Guid} has corrupted data, dropping record. Exception: {ex.Message}");
                                Log?.Trace("ConfigureAndStartGenoaQueue: Stack Trace: " + ex.StackTrace);
                                // A record that is not JSON or has no Samples array is reported as
                                // bad and its raw text is dumped to the agent data directory.
                                aggregatedPayload.BadRecords.Add(cacheRecord);
                                //Note: This dumps the cache record data to a file on disk.
                                DumpTelemetryDataUtility.DumpTelemetryData(Log, rawPayload, Agent.AgentDataDirectory);
                                continue;
                            }

                            // Verify Samples
                            if (jSamples == null)
                            {
                                // A record without a Samples array is reported as bad but not
                                // dumped.
                                Log?.Error($"{cacheRecord.Guid} has no samples, dropping record.");
                                aggregatedPayload.BadRecords.Add(cacheRecord);
                                continue;
                            }

                            // The root is taken whatever its size; its full raw length starts the
                            // size count.
                            if (rootObject == null)
                            {
                                Log?.Trace($"Setting {cacheRecord.Guid} as root object. Created: {cacheRecord.CreatedTimeStamp}");

                                // combinedSamples is the root's own Samples array, so merging into
                                // it changes rootObject, which becomes the final payload.
                                rootObject = jPayloadObject;
                                combinedSamples = jSamples;

                                aggregatedPayload.AggregatedRecords.Add(cacheRecord);
                                payloadLength = rawPayload.Length;
                            }
                            else
                            {
                                // Check headers match lazily assuming all chunks will have all three.
                                if (!JToken.DeepEquals(rootObject["Endpoint"], jPayloadObject["Endpoint"]) ||
                                    !JToken.DeepEquals(rootObject["User"], jPayloadObject["User"]))
                                {
                                    // A record with a different Endpoint or User is skipped but
                                    // not reported as bad, so it stays in the queue for a later
                                    // payload.
                                    Log?.Trace($"{cacheRecord.Guid} header info doesn't match root");
                                    continue;
                                }

                                // Calculate the amount of memory we're attempting to append
                                int currentBytesToPayload = 0;
                                try
                                {
                                    // Only the compact JSON length of the appended samples is
                                    // counted, not the record's full size.
                                    currentBytesToPayload = jSamples.ToString(Formatting.None).Length;
                                }
                                catch (Exception ex)
                                {
                                    Log?.Error($"{nameof(ConfigureAndStartGenoaQueue)}: {cacheRecord.Guid} has corrupted data (failed to calculate length), dropping record. Exception: {ex.Message}");
                                    Log?.Trace("ConfigureAndStartGenoaQueue: Stack Trace: " + ex.StackTrace);
                                    aggregatedPayload.BadRecords.Add(cacheRecord);
                                    //Note: This dumps the cache record data to a file on disk.
                                    DumpTelemetryDataUtility.DumpTelemetryData(Log, rawPayload, Agent.AgentDataDirectory);
                                    continue;
                                }

                                // Verify we've haven't reached out maximum number bytes we can send          
                                if (payloadLength + currentBytesToPayload > memoryThresholdInBytes)
                                {
                                    // Example: with a limit of 1000, a root of 600 and a next
                                    // record of 300, the total is 900 and it is added; a further
                                    // 200 would make 1100, so the loop stops and older records
                                    // wait for a later payload.
                                    Log?.Trace($"Hit memory threshold at {payloadLength}. Attempted to append {currentBytesToPayload}. MemoryThreshold: {memoryThresholdInBytes}");
                                    break;
                                }

                                Log?.Trace($"Adding {cacheRecord.Guid} samples to payload. Created: {cacheRecord.CreatedTimeStamp}");

                                try
                                {
                                    Log?.Trace($"Current number of samples {combinedSamples?.Count}. Adding {jSamples?.Count} samples.");
                                    // JArray.Merge appends the new samples to the root's array.
                                    combinedSamples.Merge(jSamples);
                                }
                                catch (Exception ex)
                                {
                                    Log?.Error($"{nameof(ConfigureAndStartGenoaQueue)}:{cacheRecord.Guid} has corrupted data (failed to merge samples), dropping record. Exception: {ex.Message}");
                                    Log?.Trace("ConfigureAndStartGenoaQueue: Stack Trace: " + ex.StackTrace);
                                    aggregatedPayload.BadRecords.Add(cacheRecord);
                                    //Note: This dumps the cache record data to a file on disk.
                                    DumpTelemetryDataUtility.DumpTelemetryData(Log, rawPayload, Agent.AgentDataDirectory);
                                    continue;
                                }

                                // Records that were merged are listed as aggregated, together with
                                // the root.
                                aggregatedPayload.AggregatedRecords.Add(cacheRecord);
                                payloadLength += currentBytesToPayload;
                            }
                        }

                        // Immediately clean up local copies if we Copied them which we did during the sort a
                        cacheRecords.Clear();
                        cacheRecords.TrimExcess();

                        // If no valid root was found, the payload is returned with only bad
                        // records and no Payload text.
                        if (rootObject != null)
                        {
                            // Generate the final payload string
                            try
                            {
                                Log?.Trace($"Final payload contains {combinedSamples?.Count} samples.");
                                if (combinedSamples != null)
                                {
                                    foreach (var sample in combinedSamples)
                                    {
                                        Log?.Trace("Payload Sample Id: " + sample.Value<string>("SampleId"));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log?.Error("ConfigureAndStartGenoaQueue: Error attempting to log sample data. Exception: " + ex.Message);
                                Log?.Trace("ConfigureAndStartGenoaQueue: Stack Trace: " + ex.StackTrace);
                            }

                            // The root JSON object, with every merged sample, is written out as
                            // one compact JSON string.
                            try
                            {
                                // We pass the payload to EventData out of convention.  This field is better named AggregatedTelemetryData. We also ignore
                                // AggregatedTelemetryMap from it.  Agent doesn't parse either one
                                aggregatedPayload.Payload = rootObject.ToString(Formatting.None);

                            }
                            catch (Exception ex)
                            {
                                Log?.Error("ConfigureAndStartGenoaQueue: Error attempting to generate payload. Exception: " + ex.Message);
                                Log?.Trace("ConfigureAndStartGenoaQueue: Stack Trace: " + ex.StackTrace);
                            }
                        }

                        // The queue uses AggregatedRecords and BadRecords to decide what to remove
                        // after sending.
                        return aggregatedPayload;
                    };

                // Post callback: wraps the merged JSON in a single AgentData item and sends it as
                // a POST through the REST provider.
                HandlePayloadCallback sendPayloadCallback = ((api, aggregatedPayload) =>
                {
                    // The payload string goes into EventData; the data type, the event id and the
                    // plugin id are fixed values.
                    AgentDataPost data = new()
                    {
                        DataList =
                    [
                        new AgentData()
                            {
                                DataType = AgentDataType.HardwareInventory,
                                EventData = (string)aggregatedPayload.Payload,
                                EventId = 1000000,
                                PluginId = "8799",
                                EventTime = DateTime.Now
                            }
                    ]
                    };

                    //Log last record that is being processed
                    Log?.Trace(aggregatedPayload.GenerateDescription(
                        $"{nameof(HandlePayloadCallback)}:"));

                    string jsonBody = JsonConvert.SerializeObject(data);
                    // jsonBody is passed by reference, so the provider can change or clear it.
                    IRestResponse response = _restProvider.ExecuteRequest<string>(api, null, Method.POST, null, ref jsonBody);

                    // A 413 response is logged and then counted as sent, so an oversized payload
                    // is not retried forever.
                    if (response != null && response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                    {
                        Log?.Error("Received RequestEntityTooLarge from Server, " +
                             "returning a successful send (although it failed to send) to prevent retry and remove it from queue.");
                    }

                    // Immediately clean up data copies
                    data.DataList.ForEach((agentdata1) => { agentdata1.EventData = null; });
                    data.DataList.Clear();
                    data.DataList.TrimExcess();
                    data.DataList = null;
                    data = null;

                    // True only for 200 or 413; a null response or any other status returns false,
                    // leaving the records queued.
                    return response is { StatusCode: HttpStatusCode.OK or HttpStatusCode.RequestEntityTooLarge };
                });

                // The policy's SamplesUploadQueue settings, together with the three callbacks,
                // drive the thread until the next restart or stop.
                _rawDataList.StartThread(_performancePolicy.SamplesUploadQueue, cleanCallback, generatePayloadCallback, sendPayloadCallback);
            }
        }

        /// <summary>
        /// Called at start with built-in defaults and on each policy with the policy's intervals.
        /// The passed values are only fallbacks for the registry reads.
        /// </summary>
        private void SetupUserPluginConfig(
            uint secondsBetweenSamplesDefault, uint secondsBetweenAggregationsDefault, uint secondsBetweenFlushDefault, uint secondsBetweenDepChecksDefault)
        {
            // Each value is read through RegistryHelper with the passed value as its default
            // argument. It is cast to int for the call and back to uint for the field.
            secondsBetweenSamples = (uint)RegistryHelper.GetRegKeyInt(regKeyPath, RegKeyValue_SecondsBetweenSamples, (int)secondsBetweenSamplesDefault);
            secondsBetweenAggregations = (uint)RegistryHelper.GetRegKeyInt(regKeyPath, RegKeyValue_SecondsBetweenAggregations, (int)secondsBetweenAggregationsDefault);
            secondsBetweenFlushes = (uint)RegistryHelper.GetRegKeyInt(regKeyPath, RegKeyValue_SecondsBetweenFlushes, (int)secondsBetweenFlushDefault);
            secondsBetweenDepChecks = (uint)RegistryHelper.GetRegKeyInt(regKeyPath, RegKeyValue_SecondsBetweenDepChecks, (int)secondsBetweenDepChecksDefault);

            // Only the sample and aggregation intervals go to the user plugin; the flush and
            // dependency-check intervals stay here for OnPluginProcess.
            userPluginConfig.SecondsBetweenSamples = secondsBetweenSamples;
            userPluginConfig.SecondsBetweenAggregations = secondsBetweenAggregations;

            UpdateLastUpdated();
        }

        /// <summary>
        /// Stamping now makes the config newer than its last delivery, so OnPluginProcess resends
        /// it.
        /// </summary>
        private void UpdateLastUpdated()
        {
            userPluginConfig.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Runs on the agent's event thread. It only queues the event and wakes the loop; all
        /// interpretation happens later, in ProcessCachedEvents.
        /// </summary>
        private void OnSessionChangeEvent(object sender, EventManagerArgs eventManagerArgs)
        {
            // Can get multiple events when win+L is pressed: LOGOFF and CONSOLE_DISCONNECT,
            // followed by UNLOCK and CONSOLE_CONNECT. Must cache all of these and sort them
            // out before deciding what to do.
            if (!(eventManagerArgs is SessionChangeEventArgs eventArgs))
            {
                Log?.Warning("OnSessionChangeEvent: args is null");
                return;
            }

            // Queued under eventQueueLock, since ProcessCachedEvents drains the same queue from
            // the loop thread.
            lock (eventQueueLock)
            {
                cachedEventArgs.Enqueue(eventManagerArgs);

                Log?.Debug("OnSessionChangeEvent: Enqueued event: " + JsonConvert.SerializeObject(eventArgs, Formatting.Indented));
            }

            // Wakes the loop so the queued events are handled without waiting out the sleep
            // interval.
            WakeUpEvent.Set();
        }

        /// <summary>
        /// Applies every queued session event in arrival order and then empties the queue, all
        /// under eventQueueLock.
        /// </summary>
        private void ProcessCachedEvents()
        {
            lock (eventQueueLock)
            {
                // It is possible that a pair of cached session change events offset one another.
                // For example, switch user event cascade is 2 LOGOFFs followed by 1 LOGON,
                // resulting in no change in user mode.
                // Process events in order received.
                foreach (EventManagerArgs eventManagerArgs in cachedEventArgs)
                {
                    // Any item that is not a SessionChangeEventArgs is skipped.
                    if (eventManagerArgs != null && eventManagerArgs is SessionChangeEventArgs)
                    {
                        var eventArgs = eventManagerArgs as SessionChangeEventArgs;

                        Log?.Trace($"ProcessCachedEvents: reason={eventArgs.Description.Reason}");

                        Log?.Trace(_sendingUserProcessRequests
                                       ? "Plugin communication with the User Process was previously marked as ACTIVE. Interpreting session change event..."
                                       : "Plugin communication with the User Process was previously marked as PAUSED. Interpreting session change event...");

                        // Example: a lock followed by an unlock in one batch first sends
                        // StopCapture and pauses, then resumes with a forced reconfiguration.
                        // Disconnect and remote events, and any unlisted reason, change nothing.
                        switch (eventArgs.Description.Reason)
                        {
                            case SessionChangeEventType.DisconnectConsole:
                                continue;
                            case SessionChangeEventType.ConnectRemote:
                                continue;
                            case SessionChangeEventType.DisconnectRemote:
                                continue;
                            case SessionChangeEventType.SessionLogon:
                            case SessionChangeEventType.SessionUnlock:
                                Log?.Trace("ProcessCachedEvents: User is logging in/unlocking machine");
                                // Logon and unlock turn sending back on and force a full config
                                // send on this same pass.
                                _sendingUserProcessRequests = true;
                                userPluginNeedsConfigAndRestart = true;
                                forceStartCatpure = true;
                                Log?.Trace("Plugin has RESUMED sending User Process requests.");
                                // Restarting the flush timer means the first flush after logon
                                // waits a full interval. With 3600 seconds, an unlock at 14:20
                                // gives a flush on or after 15:20.
                                lastTimeSamplesWereFlushed = DateTime.Now;
                                _logNextFlushTime = true;
                                continue;
                            case SessionChangeEventType.SessionLogoff:
                            case SessionChangeEventType.SessionLock:
                                break;
                            default:
                                continue;
                        }
                        // This is common for lock/logoff
                        Log?.Trace("ProcessCachedEvents: User is logging off/locking machine.");

                        // StopCapture is sent even when sending was already paused, for example
                        // for each of the two logoffs in a user switch.
                        lock (userPluginCommLock)
                        {
                            Agent.SendUserProcessRequest(UserProcessRequest.RequestApi,
                                new UserProcessRequestData(PerformanceUserPlugin.PluginGuid, (int)PerfCtrCommand.StopCapture,
                                    null, PluginLookup.Performance.Guid, PluginLookup.Performance.Guid));
                        }
                        // Stays paused until a logon or unlock event or a Resumed power
                        // notification.
                        _sendingUserProcessRequests = false;
                        Log?.Trace("Plugin has PAUSED sending User Process requests.");
                    }
                }
                // cached events have all been processed - empty the queue to handle other requests
                cachedEventArgs.Clear();
            }
        }

        /// <summary>
        /// RPC server callback for one telemetry message. It copies the text into the shared buffer
        /// and hands it to DeliverTelemetryToAgentDataHandlers with the message's id and hash;
        /// exceptions are logged and not rethrown.
        /// </summary>
        private void HandleTelemetryDeliveryRPCMessage(object sender, TelemetryMessage tMsg)
        {
            try
            {
                string payloadID = string.Empty;
                // A new buffer for every message; the delivery step empties it and sets it back to
                // null.
                telemetryDataBuilder = new StringBuilder();

                if (string.IsNullOrWhiteSpace(tMsg.PayloadId))
                {
                    Log?.Trace("HandleTelemetryDeliveryRPCMessage: Empty payload ID...");
                }

                // A blank id or hash is only logged; the message is still processed with the
                // values as received.
                payloadID = tMsg.PayloadId;

                if (string.IsNullOrWhiteSpace(tMsg.PayloadHash))
                {
                    Log?.Warning("HandleTelemetryDeliveryRPCMessage: Empty payload hash.");
                }

                string payloadHash = tMsg.PayloadHash;

                Log?.Trace($"Performance Agent Plugin - Received {payloadID}. Length: {tMsg.PayloadMessage.Length}");

                if (string.IsNullOrWhiteSpace(tMsg.PayloadMessage))
                {
                    Log?.Warning("Performance Agent Plugin - HandleTelemetryDeliveryRPCMessage: Empty payload data.");
                }
                else
                {
                    telemetryDataBuilder.Append(tMsg.PayloadMessage);
                    // The message is cleared once its text has been copied into the buffer.
                    tMsg.Clear();
                }

                // Delivery runs even when the payload was empty; it then only logs that the data
                // was empty.
                DeliverTelemetryToAgentDataHandlers(payloadID, payloadHash);

                Log?.Trace("Performance Agent Plugin - HandleTelemetryDeliveryRPCMessage: Finished processing payload.");
            }
            catch (Exception ex)
            {
                Log?.Error("HandleTelemetryDeliveryRPCMessage: Exception: " + ex.Message);
                Log?.Trace("HandleTelemetryDeliveryRPCMessage: StackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Checks one received payload and queues it for upload. It needs the buffer that
        /// HandleTelemetryDeliveryRPCMessage has just filled, and it releases that buffer.
        /// </summary>
        private void DeliverTelemetryToAgentDataHandlers(string payloadID, string payloadHash)
        {
            // The text is taken out and the buffer released before any check, so a rejected
            // payload leaves nothing behind.
            var rawData = telemetryDataBuilder.ToString();
            telemetryDataBuilder.Clear();
            telemetryDataBuilder = null;

            if (!string.IsNullOrWhiteSpace(rawData))
            {
                byte[] computedBytes;

                // SHA-256 of the payload's UTF-8 bytes gives 32 bytes, which matches the
                // 44-character Base64 hash that is expected.
                using (SHA256 bodySHA256 = SHA256.Create())
                {
                    computedBytes = bodySHA256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                }

                // On a mismatch, the raw text is dumped to the agent data directory and nothing is
                // queued.
                if (!computedBytes.SequenceEqual(Convert.FromBase64String(payloadHash)))
                {
                    Log?.Error($"{nameof(DeliverTelemetryToAgentDataHandlers)}: Payload hashes do not" +
                                   $" match for {payloadID}. Length: {rawData.Length}");

                    //NOTE: This dumps the raw data to tmp file stored on the agent's agentdata directory.
                    DumpTelemetryDataUtility.DumpTelemetryData(Log, rawData, Agent.AgentDataDirectory);
                    return;
                }

                try
                {
                    // Parsed only to prove the text is valid JSON; the raw string, not the parsed
                    // object, is what gets queued.
                    JObject.Parse(rawData);
                }
                catch (Exception ex)
                {
                    Log?.Error($"{nameof(DeliverTelemetryToAgentDataHandlers)}: Failed to parse telemetry data. Payload ID: {payloadID}, Exception: {ex.Message}");
                    Log?.Trace("DeliverTelemetryToAgentDataHandlers: Stack Trace: " + ex.StackTrace);
                    //Note: writes raw data to file in the agent's agentdata directory
                    DumpTelemetryDataUtility.DumpTelemetryData(Log, rawData, Agent.AgentDataDirectory);
                    return;
                }

                // Queued as a single record; the merge callback later joins it with others that
                // share its Endpoint and User.
                _rawDataList.Enqueue(new GenoaRecord { Payload = rawData }, false);
                rawData = null;
            }
            else
            {
                Log?.Trace("DeliverTelemetryToAgentDataHandlers: Received telemetry data " + payloadID + " was empty!");
            }

        }

        /// <summary>
        /// Looks up the user name of the active session; a blank name means no one is logged on.
        /// The result is cached, and logged only when it changes or when forceLog is true.
        /// </summary>
        private bool IsUserLoggedOn(bool forceLog)
        {
            string domain = string.Empty;
            string userName = string.Empty;
            // Only userName is used; the domain is filled in but ignored.
            GenoaNativeMethods.Instance.GetUsernameBySessionId(() => Log, Platform.Instance.GetActiveUserSessionId(), ref domain, ref userName);

            var isUserLoggedOn = !string.IsNullOrWhiteSpace(userName);
            // forceLog is true only at start, so later passes log only real changes.
            if (isUserLoggedOn != _isUserLoggedOn || forceLog)
            {
                _isUserLoggedOn = isUserLoggedOn;
                Log?.Info(_isUserLoggedOn ? "User is logged on." : "No user logged on.");
            }
            return _isUserLoggedOn;
        }

        /// <summary>
        /// Suspended pauses requests and Resumed restarts them; other notification types change
        /// nothing. Capture config is not forced here, unlike on a session unlock.
        /// </summary>
        public void ReceivePowerStateNotification(PowerStateNotificationType type)
        {
            Log?.Trace("Receiving power state change notifiation. Power state: " + Enum.GetName(typeof(PowerStateNotificationType), type));

            switch (type)
            {
                case PowerStateNotificationType.Suspended:
                    _sendingUserProcessRequests = false;
                    break;
                case PowerStateNotificationType.Resumed:
                    _sendingUserProcessRequests = true;
                    break;
            }
        }

        /// <summary>
        /// Starts true and is set again after each flush and on logon, so OnPluginProcess logs the
        /// next flush time once per interval.
        /// </summary>
        bool _logNextFlushTime = true;
    }
}
