/*
 * Takes a lighting sync entity to be sent.
 */
using QuickControls.Entity;

namespace QuickControls.Features.LightingSync
{
    public interface GBLightingSyncInterface
    {
        void SendEntity(LightingSyncEntity entity);
    }
}
