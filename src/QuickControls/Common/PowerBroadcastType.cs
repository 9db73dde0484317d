/*
 * Three power broadcast codes as int; the values match the Win32 PBT_ constants of the same names.
 */
namespace QuickControls.Common
{
    public enum PowerBroadcastType : int
    {
        PBT_APMSUSPEND = 4,
        PBT_APMRESUMESUSPEND = 7,
        PBT_APMRESUMEAUTOMATIC = 18
    }
}
