/*
 * Holds compile-time string constants shared by other code. Each value equals its own constant
 * name except the package family name and the service name. Being const, the values are copied
 * into callers at build time, so changing one means rebuilding its users.
 */
namespace BudsManager.Common
{
    public class GBCommonConstants
    {
        public const string BUDS_FAMILY_NAME = "SAMSUNGELECTRONICSCO.LTD.GalaxyBuds_3c1yjt4zspk6g";
        public const string BUDS_DEVICE_CONNECTION_STATUS_WATCHER_SERVICE_NAME = "com.samsung.ConnectionStatusWatcher";
        public const string DEVICE_WATCHER_COMMAND = "DEVICE_WATCHER_COMMAND";
        public const string DEVICE_BLUETOOTH_ADDRESS = "DEVICE_BLUETOOTH_ADDRESS";
        public const string COMMAND = "COMMAND";
        public const string COMMAND_ADD_NEW_DEVICE = "COMMAND_ADD_NEW_DEVICE";
        public const string COMMAND_START_WATCHERS = "COMMAND_START_WATCHERS";
    }
}
