/*
 * Payload carried by each telemetry RPC call. Clear sets all three fields to empty strings, not
 * null.
 */
namespace Torritix.Genoa.Agent.Plugin.Performance
{
    public class TelemetryMessage
    {
        
        public string PayloadId;
        public string PayloadHash;
        public string PayloadMessage;

        public void Clear()
        {
            this.PayloadId = "";
            this.PayloadHash = "";
            this.PayloadMessage = "";
        }
    }
}
