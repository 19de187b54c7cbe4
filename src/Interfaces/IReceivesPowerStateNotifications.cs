/*
 * Power events a component can be told about, and the one callback that delivers them.
 */
namespace Torritix.Genoa.Agent.Plugin.Performance.Interfaces
{
    public enum PowerStateNotificationType
    {
        // from the Windows SDK
        Suspended = 4,
        Resumed = 18
    }

    public interface IReceivesPowerStateNotifications
    {
        
        void ReceivePowerStateNotification(PowerStateNotificationType type);
    }
}
