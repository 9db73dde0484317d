/*
 * Callback that receives one battery status value.
 */
using QuickControls.Entity;

namespace QuickControls.Features.Interfaces
{
    public interface IBatteryStatusReceiver
    {
        void DidReceiveBatteryStatus(GBBatteryStatus batteryStatus);
    }
}
