/*
 * Byte-sized lighting modes numbered 0 to 3, with Off as 0.
 */
namespace QuickControls.Entity
{
    public enum LightingSyncType : byte
    {
        Off,
        On,
        Off_SOC,
        Off_SOC_Condition
    }
}
