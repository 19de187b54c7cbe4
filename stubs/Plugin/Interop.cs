// Stand-in for the agent plug-in common library's native calls (Torritix.Genoa.Agent.Plugin.Common.Interop):
// suspend/resume registration, whose events the host delivers, and the user of the active session.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.Common.Interop
{
    public delegate int DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);

    public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
    {
        public DeviceNotifyCallbackRoutine Callback;
        public IntPtr Context;
    }

    public sealed class GenoaNativeMethods
    {
        private readonly Dictionary<IntPtr, DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS> registrations = new Dictionary<IntPtr, DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS>();
        private int lastHandle;

        public static GenoaNativeMethods Instance { get; } = new GenoaNativeMethods();

        /// <summary>
        /// Keeps the callback until it is unregistered; returns its non-zero handle.
        /// </summary>
        public IntPtr RegisterForSuspendResumeNotification(Func<ILog> log, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS parameters)
        {
            lock (registrations)
            {
                var handle = new IntPtr(++lastHandle);
                registrations[handle] = parameters;
                log()?.Trace($"GenoaNativeMethods: registered power callback {handle}");
                return handle;
            }
        }

        public bool UnregisterForSuspendResumeNotifications(Func<ILog> log, IntPtr handle)
        {
            lock (registrations)
            {
                log()?.Trace($"GenoaNativeMethods: unregistering power callback {handle}");
                return registrations.Remove(handle);
            }
        }

        /// <summary>
        /// Delivers a power event (4 suspend, 18 resume) to the registered callbacks, as the system does.
        /// </summary>
        public void DeliverPowerEvent(int type)
        {
            List<DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS> callbacks;
            lock (registrations)
            {
                callbacks = registrations.Values.ToList();
            }
            callbacks.ForEach(p => p.Callback(p.Context, type, IntPtr.Zero));
        }

        /// <summary>
        /// This machine's current user.
        /// </summary>
        public bool GetUsernameBySessionId(Func<ILog> log, int sessionId, ref string domain, ref string userName)
        {
            domain = Environment.UserDomainName;
            userName = Environment.UserName;
            return !string.IsNullOrEmpty(userName);
        }
    }
}
