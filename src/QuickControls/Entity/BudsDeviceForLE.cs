/*
 * Holds one classic and two low-energy addresses, plus a container identifier.
 */
namespace QuickControls.Entity
{
    internal class BudsDeviceForLE
    {
        public ulong bluetoothAddress;
        public ulong bleAddressBudsOne;
        public ulong bleAddressBudsTwo;
        public string containerID = string.Empty;

    }
}
