// Stand-in for the agent plug-in common library (Torritix.Genoa.Agent.Plugin.Common): the agent plug-in base
// and its loop, the plug-in lookup, the inventory notifier, the trace listener and the security facts.
using System;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    /// <summary>
    /// Start runs OnPluginStarting, then a thread calls OnPluginProcess and waits ThreadSleepTime ms or
    /// WakeUpEvent; Stop ends that loop and runs OnPluginStopping.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread processThread;

        protected BaseAgentPlugin(IAgent agent, string logName)
        {
            Agent = agent;
            Log = agent.CreateLog(logName);
        }

        public IAgent Agent { get; }
        public ILog Log { get; }
        public int ThreadSleepTime { get; set; } = 60 * 1000;
        public AutoResetEvent WakeUpEvent { get; } = new AutoResetEvent(false);

        /// <summary>
        /// The host runs the user process; its control is on the agent.
        /// </summary>
        protected IAgent UserProcess => Agent;

        public abstract AgentPluginInfo GetAgentPluginInfo();
        protected abstract string GetPluginState();
        protected abstract void OnPluginStarting();
        protected abstract void OnPluginProcess();
        protected virtual void OnPluginStopping() { }
        protected abstract string PluginDescription { get; }
        protected abstract string PluginFileVersion { get; }

        public string State => GetPluginState();

        public void Start()
        {
            Log?.Info($"Starting {PluginDescription} {PluginFileVersion}");
            OnPluginStarting();
            stopEvent.Reset();
            processThread = new Thread(() =>
            {
                do
                {
                    OnPluginProcess();
                }
                while (WaitHandle.WaitAny(new WaitHandle[] { stopEvent, WakeUpEvent }, ThreadSleepTime) != 0);
            }) { IsBackground = true, Name = GetType().Name };
            processThread.Start();
        }

        public void Stop()
        {
            stopEvent.Set();
            processThread?.Join();
            OnPluginStopping();
        }
    }

    public static class PluginLookup
    {
        public static class Performance
        {
            public const string Guid = "{CD70168F-C81B-4714-9F78-A5E8D0A59D5D}";
            public const string ApiVersion = "1.0";
        }
    }

    /// <summary>
    /// Hands inventory notifications to the host.
    /// </summary>
    public sealed class InventoryNotifier
    {
        private readonly IAgent agent;
        private readonly AgentPluginInfo pluginInfo;
        private readonly string pluginGuid;
        private readonly Func<ILog> log;

        public InventoryNotifier(IAgent agent, AgentPluginInfo pluginInfo, string pluginGuid, Func<ILog> log)
        {
            this.agent = agent;
            this.pluginInfo = pluginInfo;
            this.pluginGuid = pluginGuid;
            this.log = log;
        }

        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            log()?.Trace($"InventoryNotifier: {notification.type} from {pluginGuid}");
            agent.NotifyInventory(pluginInfo.PluginName, notification.type.ToString(), JsonConvert.SerializeObject(notification.NotificationPayload));
        }
    }

    /// <summary>
    /// Writes trace output to a plug-in log.
    /// </summary>
    public sealed class CustomTraceListener : TraceListener
    {
        private readonly ILog log;

        public CustomTraceListener(ILog log)
        {
            this.log = log;
        }

        public override void Write(string message) => log?.Trace(message);
        public override void WriteLine(string message) => log?.Trace(message);
    }

    public static class SecurityInfo
    {
        /// <summary>
        /// SHA-1 thumbprints of the certificates that sign the agent's processes; nothing is signed here.
        /// </summary>
        public static readonly byte[][] ValidHashes = Array.Empty<byte[]>();
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public enum InventoryNotificationType
    {
        Policy,
        ChangeData,
        BaseData
    }

    public sealed class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }
        public object NotificationPayload { get; set; }
    }

    public sealed class ChangedInfo
    {
        public ChangedInfo(string name, object oldValue, object newValue)
        {
            Name = name;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string Name { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    public sealed class PluginPolicy
    {
        public string PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }

        /// <summary>
        /// The policy itself, as JSON.
        /// </summary>
        public string Policy { get; set; }
    }
}
