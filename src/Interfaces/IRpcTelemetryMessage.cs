/*
 * The single RPC contract that RPCServerReceiver implements and RPCSenderClient calls.
 */
using System.Threading.Tasks;

namespace Torritix.Genoa.Agent.Plugin.Performance.Interfaces
{
    public interface IRpcTelemetryMessage
    {
        ValueTask RPCProcessTelemetryMessage(TelemetryMessage message);
    }
}
