/*
 * Callback that receives the current lighting sync mode.
 */
namespace QuickControls.Features.Interfaces
{
    public interface ILightingStateReceiver
    {
        void DidReceiveLightingState(QuickControls.Entity.LightingSyncType lightingSyncType);
    }
}
