/*
 * Callback that receives the left placement, then the right one.
 */
namespace QuickControls.Features.Interfaces
{
    public interface IPlacementStatusReceiver
    {
        void DidReceivePlacementStatus(Entity.GBPlacementStatus placementStatusLeft, Entity.GBPlacementStatus placementStatusRight);
    }
}
