/*
 * Declares two callback signatures: a raw power-setting callback with native pointers, and a
 * managed power event handler.
 */
using System;

namespace QuickControls.Common
{
    public delegate uint PowerSettingNotificationEventHandler(uint dwControl, uint dwEventType, IntPtr lpEventData, IntPtr lpContext);

    public delegate void SystemPowerNotificationEventHandler(object sender, PowerNotificationArgs args);
}
