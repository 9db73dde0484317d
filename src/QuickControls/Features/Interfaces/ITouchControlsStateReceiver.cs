/*
 * Callback that receives the current touch control settings.
 */
using QuickControls.Entity;

namespace QuickControls.Features.Interfaces
{
    public interface ITouchControlsStateReceiver
    {
        void DidReceiveTouchControls(TouchControls touchControls);
    }
}
