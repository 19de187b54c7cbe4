// Stand-in for the agent framework's interfaces (Torritix.Client.Framework.Interfaces and its user-process
// side): what the agent service and the user process offer a plug-in, written from what the plug-ins call.
using System;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;

namespace Torritix.Client.Framework.Interfaces
{
    public enum AgentState
    {
        Starting,
        Running,
        Stopping,
        Stopped
    }

    public enum UserProcessRequest
    {
        RequestApi
    }

    public sealed class UserProcessRequestData
    {
        public UserProcessRequestData(Guid userPlugin, int command, object param1, object param2, string senderPluginGuid)
        {
            UserPlugin = userPlugin;
            Command = command;
            Param1 = param1;
            Param2 = param2;
            SenderPluginGuid = senderPluginGuid;
        }

        public Guid UserPlugin { get; }
        public int Command { get; }
        public object Param1 { get; }
        public object Param2 { get; }
        public string SenderPluginGuid { get; }
    }

    /// <summary>
    /// The agent service as a plug-in sees it.
    /// </summary>
    public interface IAgent
    {
        string AgentDataDirectory { get; }
        AgentState State { get; }
        string ServerUrl { get; }
        ILog CreateLog(string name);
        void RegisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler);
        void UnregisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler);
        void NotifyPluginStateChanged();
        void NotifyInventory(string pluginName, string type, string payloadJson);

        /// <summary>
        /// Runs the request on the user plug-in off the caller's thread and hands its result to the sending
        /// plug-in's OnUserProcessRequestComplete; the task gives that result too.
        /// </summary>
        Task<object> SendUserProcessRequest(UserProcessRequest request, UserProcessRequestData data);

        /// <summary>
        /// Ends the user process; the host starts a new one.
        /// </summary>
        void ForceTerminatingUserProcess();
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public class EventManagerArgs : EventArgs
    {
    }

    public enum PowerBroadcastStatusChange
    {
        PBT_APMSUSPEND = 4,
        PBT_APMRESUMESUSPEND = 7
    }

    public sealed class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastStatusChange Status { get; set; }
    }

    public enum SessionChangeEventType
    {
        DisconnectConsole = 2,
        ConnectRemote = 3,
        DisconnectRemote = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8
    }

    public sealed class SessionChangeDescription
    {
        public SessionChangeEventType Reason { get; set; }
    }

    public sealed class SessionChangeEventArgs : EventManagerArgs
    {
        public SessionChangeDescription Description { get; set; } = new SessionChangeDescription();
    }
}

namespace Torritix.Client.Framework.UserProcess.Interfaces
{
    /// <summary>
    /// The user process as a user plug-in sees it.
    /// </summary>
    public interface IUserProcess
    {
        string CompanyName { get; }
        string ProductName { get; }
        string ProductVersion { get; }
        ILog CreateLog(string name);

        /// <summary>
        /// A loaded plug-in assignable to the type, or null.
        /// </summary>
        object FindPluginByType(Type type);
    }

    public interface IUserProcessPlugin : IDisposable
    {
        object OnAgentRequestReceived(int command, object param1, object param2);
        void SecureDataDelete(ILog pluginLog, string identifier);
        object SecureDataLoad(ILog pluginLog, Type t, string identifier);
        object SecureDataLoad(ILog pluginLog, Type t, string identifier, bool throwExceptions);
        bool SecureDataSave(ILog pluginLog, object o, string identifier);
        bool SecureDataSave(ILog pluginLog, object o, string identifier, bool throwExceptions);
        object SecureFileLoad(ILog pluginLog, Type t, string fileName);
        bool SecureFileSave(ILog pluginLog, object o, string fileName);
    }
}
