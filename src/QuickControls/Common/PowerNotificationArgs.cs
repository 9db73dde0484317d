/*
 * Carries the PBT_ value that ModernStandbyDetector raises PowerModeChanged with.
 */
using System;

namespace QuickControls.Common
{
    public class PowerNotificationArgs : EventArgs
    {
        public PowerBroadcastType Mode { get; set; }
    }
}
