/*
 * Groups an identifier, display name, model type and the last decoded extended status for one
 * device.
 */
namespace QuickControls.Entity
{
    internal class GalaxyBudsDevice
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal GBWearableDeviceType DeviceType { get; set; }
        internal ExtendedStatusUpdateEntity ExtendedStatus { get; set; }

    }
}
