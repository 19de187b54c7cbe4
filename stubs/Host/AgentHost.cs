// Stand-in for the agent host, which cannot be had here: the agent service (IAgent) and the user process
// (IUserProcess) in one object. It runs the agent plug-ins' loops, routes user-process requests to the user
// plug-in and their results back to the sending plug-in, raises the agent events and relaunches the user
// process when it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.UserProcess.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;

namespace Torritix.Client.Framework.Host
{
    public sealed class AgentHost : IAgent, IUserProcess, IDisposable
    {
        public const string PowerBroadcastEvent = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";
        public const string SessionChangeEvent = "{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}";

        private readonly TextWriter logWriter;
        private readonly ILog log;
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> events = new Dictionary<string, EventHandler<EventManagerArgs>>();
        private readonly List<BaseAgentPlugin> agentPlugins = new List<BaseAgentPlugin>();
        private readonly object userProcessLock = new object();
        private readonly object requestLock = new object();
        private Guid userPluginId;
        private Func<IUserProcess, IUserProcessPlugin> userPluginFactory;
        private IUserProcessPlugin userPlugin;
        private Task<object> lastRequest = Task.FromResult<object>(null);

        /// <summary>
        /// The agent data directory is CompanyName\ProductName in the data root (setting AGENT_DATA_ROOT).
        /// </summary>
        public AgentHost(string serverUrl, TextWriter logWriter = null)
        {
            ServerUrl = serverUrl;
            this.logWriter = logWriter ?? Console.Out;
            log = CreateLog("Host");
            AgentDataDirectory = Directory.CreateDirectory(Path.Combine(Platform.Instance.CommonAppDataFolder, CompanyName, ProductName)).FullName;
        }

        public string CompanyName => "Torritix";
        public string ProductName => "Torritix Insights";
        public string ProductVersion => "1.0";
        public string AgentDataDirectory { get; }
        public string ServerUrl { get; }
        public AgentState State { get; private set; } = AgentState.Stopped;

        public ILog CreateLog(string name) => new ConsoleLog(name, logWriter);

        public void AddAgentPlugin(BaseAgentPlugin plugin) => agentPlugins.Add(plugin);

        public void SetUserPlugin(Guid pluginId, Func<IUserProcess, IUserProcessPlugin> factory)
        {
            userPluginId = pluginId;
            userPluginFactory = factory;
        }

        /// <summary>
        /// Starts the user process, then each agent plug-in.
        /// </summary>
        public void Start()
        {
            State = AgentState.Starting;
            lock (userProcessLock)
            {
                StartUserProcess();
            }
            agentPlugins.ForEach(p => p.Start());
            State = AgentState.Running;
        }

        public void Stop()
        {
            State = AgentState.Stopping;
            agentPlugins.ForEach(p => p.Stop());
            lock (userProcessLock)
            {
                EndUserProcess();
            }
            State = AgentState.Stopped;
        }

        public void Dispose()
        {
            if (State == AgentState.Running)
            {
                Stop();
            }
        }

        private void StartUserProcess()
        {
            userPlugin = userPluginFactory(this);
            (userPlugin as BaseLifecycleManagement)?.OnStart();
        }

        private void EndUserProcess()
        {
            (userPlugin as BaseLifecycleManagement)?.OnStop();
            userPlugin?.Dispose();
            userPlugin = null;
        }

        /// <summary>
        /// No separate process ends in this stub. The user plug-in is stopped, disposed and
        /// replaced by a new one from the factory, all inside this process, and under the same lock
        /// that running requests hold.
        /// </summary>
        public void ForceTerminatingUserProcess()
        {
            lock (userProcessLock)
            {
                log.Info("Ending the user process; starting a new one");
                EndUserProcess();
                StartUserProcess();
            }
        }

        public object FindPluginByType(Type type) => agentPlugins.Cast<object>().Append(userPlugin).FirstOrDefault(type.IsInstanceOfType);

        public void RegisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler)
        {
            lock (events)
            {
                events[eventGuid] = events.GetValueOrDefault(eventGuid) + handler;
            }
        }

        public void UnregisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler)
        {
            lock (events)
            {
                events[eventGuid] = events.GetValueOrDefault(eventGuid) - handler;
            }
        }

        public void RaiseEvent(string eventGuid, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs> handlers;
            lock (events)
            {
                handlers = events.GetValueOrDefault(eventGuid);
            }
            handlers?.Invoke(this, args);
        }

        public void NotifyPluginStateChanged() => agentPlugins.ForEach(p => log.Debug($"{p.GetType().Name} state: {p.State}"));

        public void NotifyInventory(string pluginName, string type, string payloadJson) => log.Info($"Inventory {type} from {pluginName}: {payloadJson}");

        /// <summary>
        /// Requests run one after another, in the order sent, as they would through the user process.
        /// </summary>
        public Task<object> SendUserProcessRequest(UserProcessRequest request, UserProcessRequestData data)
        {
            lock (requestLock)
            {
                return lastRequest = lastRequest.ContinueWith(_ => RunRequest(data), TaskScheduler.Default);
            }
        }

        private object RunRequest(UserProcessRequestData data)
        {
            object result = null;
            try
            {
                lock (userProcessLock)
                {
                    if (userPlugin == null || data.UserPlugin != userPluginId)
                    {
                        log.Error($"No user plug-in {data.UserPlugin} for command {data.Command}");
                    }
                    else
                    {
                        result = userPlugin.OnAgentRequestReceived(data.Command, data.Param1, data.Param2);
                    }
                }
                var sender = agentPlugins.FirstOrDefault(p => p.GetType().GetCustomAttribute<PluginAttribute>()?.Id == data.SenderPluginGuid);
                (sender as IReceivesUserProcessRequests)?.OnUserProcessRequestComplete(data.Command, result);
            }
            catch (Exception ex)
            {
                log.Error(ex, $"User process request {data.Command} failed");
            }
            return result;
        }
    }
}
