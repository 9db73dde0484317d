using System;
using System.Runtime.InteropServices;

namespace QuickControls.Common
{
    /// <summary>
    /// Registers once for the system's suspend and resume notifications and raises
    /// PowerModeChanged with the PBT_ value of each one.
    /// </summary>
    public static class ModernStandbyDetector
    {
        private const uint DEVICE_NOTIFY_CALLBACK = 2;

        public static event SystemPowerNotificationEventHandler PowerModeChanged;

        /// <summary>
        /// Held for the life of the process, so the garbage collector never frees the callback
        /// that the system keeps calling.
        /// </summary>
        private static readonly PowerSettingNotificationEventHandler callback = OnPowerNotification;

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public PowerSettingNotificationEventHandler Callback;
            public IntPtr Context;
        }

        [DllImport("powrprof.dll")]
        private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, out IntPtr registrationHandle);

        static ModernStandbyDetector()
        {
            var parameters = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS { Callback = callback, Context = IntPtr.Zero };
            PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref parameters, out _);
        }

        /// <summary>
        /// The system passes the PBT_ value as the event type.
        /// </summary>
        private static uint OnPowerNotification(uint dwControl, uint dwEventType, IntPtr lpEventData, IntPtr lpContext)
        {
            PowerModeChanged?.Invoke(null, new PowerNotificationArgs { Mode = (PowerBroadcastType)dwEventType });
            return 0;
        }
    }
}
