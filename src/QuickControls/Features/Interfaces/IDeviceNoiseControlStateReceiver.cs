/*
 * Callback that receives the current noise control settings.
 */
using QuickControls.Entity;

namespace QuickControls.Features.Interfaces
{
    public interface IDeviceNoiseControlStateReceiver
    {
        void DidReceiveNoiseControlState(NoiseControls noiseControls);
    }
}
