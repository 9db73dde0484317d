/*
 * None is listed first, so a default-initialised value is None.
 */
namespace QuickControls.Connection.Communication
{
    public enum DisconnectionType
    {
        None,
        Comm,
        Device
    }
}
