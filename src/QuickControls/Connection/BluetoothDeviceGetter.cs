/*
 * Keeps a caller-supplied observable list of device ids and several shared ManagerCommunicator
 * maps in step with device watcher events. UpdateReceived takes an event kind and a device id,
 * looks up the device's details for adds and updates, then hands off to one handler. Added records
 * the container-to-id and name-to-ids mappings and appends the id to the list. Updated forwards
 * the connection state to that device's existing status watcher, or treats an unknown device as
 * newly added. Removed drops every container entry that points at the id and takes the id out of
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using QuickControls.AppService;
using Serilog;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace QuickControls.Connection
{
    internal class BluetoothDeviceGetter
    {
        /// <summary>
        /// Held by reference and changed in place: Added appends ids and Removed deletes them, so
        /// anything bound to the caller's collection sees each change.
        /// </summary>
        private ObservableCollection<string> _devices;

        public BluetoothDeviceGetter(ObservableCollection<string> devices)
        {
            _devices = devices;
        }

        /// <summary>
        /// Built on first use; under PublicationOnly several threads may race to build it, but
        /// every caller ends up with the same stored logger.
        /// </summary>
        static Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Log.ForContext<BluetoothDeviceGetter>, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// async void: callers cannot await this or catch its exceptions, so a failure in
        /// CreateFromIdAsync is caught and logged here.
        /// </summary>
        public async void UpdateReceived(DeviceWatcherEventKind eventKind, string updatedDeviceId)
        {
            LazyAnotarLogger.Value.Debug("UpdateReceived");
            // The full DeviceInformation is fetched again by id so the handlers can read its
            // properties; the switch runs only after this lookup completes. Removal needs only the
            // id, and a removed device often can no longer be looked up, so it skips the lookup.
            DeviceInformation deviceInfo = null;
            try
            {
                if (eventKind != DeviceWatcherEventKind.Remove)
                {
                    deviceInfo = await DeviceInformation.CreateFromIdAsync(updatedDeviceId);
                }
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e.Message);
                // Returning here means no handler runs for an add or update whose lookup failed.
                return;
            }
            switch (eventKind)
            {
                case DeviceWatcherEventKind.Add:
                    DeviceWatcher_Added(deviceInfo);
                    break;

                case DeviceWatcherEventKind.Update:
                    DeviceWatcher_Updated(deviceInfo);
                    break;
                case DeviceWatcherEventKind.Remove:
                    DeviceWatcher_Removed(updatedDeviceId);
                    break;

                // Any other event kind is ignored.
                default:
                    break;
            }
        }

        public void DeviceWatcher_Updated(DeviceInformation deviceInfo)
        {
            // When the property is missing, value stays null, so the bool test below is false and
            // no status change is sent.
            deviceInfo.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var value);
            LazyAnotarLogger.Value.Debug(string.Format("QC BT watcher updated: {0} {1}", deviceInfo.Id, value));
            try
            {
                // A device with no status watcher yet goes through the add path. A known device
                // gets its new state only when the property holds a bool, e.g. true leads to
                // ConnectionStatusChanged(true).
                if (!ManagerCommunicator.SharedInstance.deviceConnectionWatchers.ContainsKey(deviceInfo.Id))
                {
                    DeviceWatcher_Added(deviceInfo);
                }
                else if (value is bool)
                {
                    var b = (bool)value;
                    LazyAnotarLogger.Value.Debug(deviceInfo.Id + " is available in watcher list.");
                    ManagerCommunicator.SharedInstance.deviceConnectionWatchers[deviceInfo.Id].ConnectionStatusChanged(b);
                }
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e.Message);
            }
        }

        public void DeviceWatcher_Removed(string deviceId)
        {
            try
            {
                LazyAnotarLogger.Value.Debug(string.Format("QC BT watcher removed: {0}", deviceId));
                // ToList copies the matches before any Remove, because removing entries while
                // enumerating the dictionary would throw. Every container id that maps to this
                // device is removed, not just the first.
                foreach (var item in ManagerCommunicator.SharedInstance.containerAndIdDict.Where(item => item.Value == deviceId).ToList())
                    ManagerCommunicator.SharedInstance.containerAndIdDict.Remove(item.Key);
                _devices.Remove(deviceId);
            }
            catch (Exception ex)
            {
                // Failures here are logged at Debug level, unlike the other handlers, which log at
                // Error.
                LazyAnotarLogger.Value.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Also async void, so the exception from the awaited FromIdAsync has to be caught inside
        /// this method.
        /// </summary>
        public async void DeviceWatcher_Added(DeviceInformation deviceInfo)
        {
            deviceInfo.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var value);
            LazyAnotarLogger.Value.Debug(string.Format("QC BT watcher added: {0} {1}", deviceInfo.Id, value));
            try
            {
                var containerId = LEDeviceConnectionStatusWatcher.GetContainerID(deviceInfo);
                // An empty container id skips only this map; the device still goes into the name
                // map and the list.
                if (String.IsNullOrEmpty(containerId)) LazyAnotarLogger.Value.Debug("Container id is empty");
                else if (ManagerCommunicator.SharedInstance.containerAndIdDict.ContainsKey(containerId))
                {
                    // The first device id stored for a container is kept, and later ids for it are
                    // not recorded here.
                    LazyAnotarLogger.Value.Debug(containerId + " already exists in dict for value " + ManagerCommunicator.SharedInstance.containerAndIdDict[containerId]);
                }
                else
                {
                    LazyAnotarLogger.Value.Debug("Adding " + containerId + " and " + deviceInfo.Id);
                    ManagerCommunicator.SharedInstance.containerAndIdDict.Add(containerId, deviceInfo.Id);
                }

                BluetoothDevice bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInfo.Id);
                
                // TryAdd both checks and adds, so a concurrent Added for the same name falls to
                // the else branch, where the list is locked while the id is added.
                if (ManagerCommunicator.SharedInstance.nameAndIdDict.TryAdd(bluetoothDevice.Name, new List<string> { bluetoothDevice.DeviceId }))
                {
                    LazyAnotarLogger.Value.Debug("Adding " + bluetoothDevice.Name + " " + bluetoothDevice.DeviceId);
                }
                else
                {
                    LazyAnotarLogger.Value.Debug("Adding " + bluetoothDevice.Name + " " + bluetoothDevice.DeviceId);

                    var ids = ManagerCommunicator.SharedInstance.nameAndIdDict[bluetoothDevice.Name];
                    lock (ids)
                    {
                        ids.Add(bluetoothDevice.DeviceId);
                    }
                }
                // Reached only after both lookups succeed; any earlier exception leaves the id out
                // of the list.
                _devices.Add(deviceInfo.Id);
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e.Message);
            }
        }
    }
}
