// Stand-in for the agent's plug-in interfaces and data models (Torritix.Genoa.Agent.Interfaces), written
// from what the plug-ins call.
using System;
using System.Collections.Generic;
using Torritix.Genoa.Agent.Plugin.Common.Policy;

namespace Torritix.Genoa.Agent.Interfaces
{
    public interface IReceivesUserProcessRequests
    {
        void OnUserProcessRequestComplete(int request, object param1);
    }

    public interface IReceivesPolicy
    {
        void OnSetPolicies(object newPolicies, bool forceApply);
        bool IsValid(PluginPolicy rawPolicy);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    public sealed class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }

    public enum AgentDataType
    {
        HardwareInventory
    }

    public sealed class AgentData
    {
        public AgentDataType DataType { get; set; }
        public string EventData { get; set; }
        public int EventId { get; set; }
        public string PluginId { get; set; }
        public DateTime EventTime { get; set; }
    }

    public sealed class AgentDataPost
    {
        public List<AgentData> DataList { get; set; }
    }
}
