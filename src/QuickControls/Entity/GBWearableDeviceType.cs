/*
 * Device model codes: values run from 0 to 6, then 8, 10, 11, 13, 14 and 15, leaving gaps.
 */
namespace QuickControls.Entity
{
    public enum GBWearableDeviceType
    {
        PopCorn,
        Bean,
        Attic,
        Berry,
        Zenith,
        Jelly,
        Pearl,
        Paran = 8,
        Piano = 10,
        Gemstone,
        Bach = 13,
        Handel,
        Unknown = 15
    }
}
