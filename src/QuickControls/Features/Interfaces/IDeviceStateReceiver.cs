namespace QuickControls.Features.Interfaces
{
    /// <summary>
    /// Everything the feature managers report about one device, received by its control page.
    /// </summary>
    public interface IDeviceStateReceiver : IBatteryStatusReceiver, IDeviceNoiseControlStateReceiver, ILightingStateReceiver, IPlacementStatusReceiver, ITouchControlsStateReceiver
    {
    }
}
