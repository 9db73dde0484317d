/*
 * Placement codes 0 to 4 for each earbud; 0 is UNKNOWN, so a default value reads UNKNOWN.
 */
namespace QuickControls.Entity
{
    public enum GBPlacementStatus
    {
        UNKNOWN = 0,
        IN_EAR = 1,
        OUTSIDE = 2,
        IN_OPEN_CASE = 3,
        IN_CLOSE_CASE = 4,
    };
}
