/*
 * Takes noise control settings to be sent.
 */
using QuickControls.Entity;

namespace QuickControls.Features.NoiseControl
{
    public interface GBNoiseControlsSetInterface
    {
        void SendEntity(NoiseControls entity);
    }
}
