/*
 * Byte-sized switch where Off is 0 and On is 1.
 */
namespace QuickControls.Entity
{
    public enum TouchControlType : byte
    {
        Off,
        On
    }
}
