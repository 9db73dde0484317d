/*
 * Tracks Bluetooth LE devices reported by a device watcher and forwards their connection state to
 * the per-device watchers held by ManagerCommunicator.SharedInstance. UpdateReceived resolves each
 * event's id to a DeviceInformation and routes it. Added records the device's container id and
 * subscribes to its ConnectionStatusChanged event, Updated reads the IsConnected property and
 * matches devices by container id or by name, and Removed only logs.
 * Device_ConnectionStatusChanged maps an LE id to a target device id, first through
 * containerIdDict and containerAndIdDict and otherwise through nameAndIdDict by device name. The
 * two static dictionaries are read and written inside App.instance.Dispatcher.Invoke, so those
 * accesses run on the dispatcher thread.
 */
using QuickControls.AppService;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace QuickControls.Connection
{
    /// <summary>
    /// All state is static, so every instance shares the same container map and subscriptions. The
    /// event handlers are instance methods, so the unsubscribe in LEWatcher_Added matches only a
    /// handler added through the same instance.
    /// </summary>
    class LEDeviceConnectionStatusWatcher
    {
        /// <summary>
        /// Maps an LE device id to its container id as a Guid string. LEWatcher_Added adds an entry
        /// only when GetContainerID returns a non-empty value. An id missing here makes
        /// Device_ConnectionStatusChanged use the name lookup instead.
        /// </summary>
        public static Dictionary<string, string> containerIdDict = new Dictionary<string, string>();
        /// <summary>
        /// The device object subscribed for each LE id, kept on the dispatcher thread like
        /// containerIdDict, so a repeated Added event can release the earlier one.
        /// </summary>
        static Dictionary<string, BluetoothLEDevice> subscribedDevices = new Dictionary<string, BluetoothLEDevice>();
        /// <summary>
        /// PublicationOnly lets racing threads each build a logger, but only one is published, and
        /// no lock is taken.
        /// </summary>
        static readonly Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Log.ForContext<LEDeviceConnectionStatusWatcher>, LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Entry point for watcher events. The kind decides the handler, and an unknown kind is
        /// fetched and then ignored. As async void, an exception from CreateFromIdAsync could not
        /// reach the caller, so it is logged here and the event is dropped.
        /// </summary>
        public async void UpdateReceived(DeviceWatcherEventKind eventKind, string updatedDeviceId)
        {
            LazyAnotarLogger.Value.Debug("UpdateReceived");
            DeviceInformation updatedDeviceInformation;
            try
            {
                updatedDeviceInformation = await DeviceInformation.CreateFromIdAsync(updatedDeviceId);
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e.Message);
                return;
            }

            switch (eventKind)
            {
                case DeviceWatcherEventKind.Add:
                    LEWatcher_Added(updatedDeviceInformation);
                    break;
                case DeviceWatcherEventKind.Update:
                    LEWatcher_Updated(updatedDeviceInformation);
                    break;
                case DeviceWatcherEventKind.Remove:
                    LEWatcher_Removed(updatedDeviceInformation);
                    break;
            }
        }
        void LEWatcher_Removed(DeviceInformation deviceInfo)
        {
            {
                // IsConnected may be absent, leaving isConnected null, which prints as nothing in
                // the log. Removal changes no state: the subscription and the containerIdDict
                // entry for this id both stay.
                deviceInfo.Properties.TryGetValue("System.Devices.Aep.IsConnected", out object isConnected);
                LazyAnotarLogger.Value.Debug("QC LE watcher removed: " + deviceInfo.Id + " " + isConnected);
            }
        }
        void LEWatcher_Updated(DeviceInformation deviceInfo)
        {
            // The work runs on a thread-pool task that is not awaited, so this method returns at
            // once. Exceptions thrown in the lambda are caught and logged inside the task.
            Task.Run(async () =>
            {
                try
                {
                    deviceInfo.Properties.TryGetValue("System.Devices.Aep.IsConnected", out object isConnected);
                    LazyAnotarLogger.Value.Debug("QC LE watcher updated: " + deviceInfo.Id + " " + isConnected);
                    // Nothing is notified unless IsConnected is a boxed bool; a missing or null
                    // value ends the task here.
                    if (isConnected is bool)
                    {
                        bool isConnectedBool = (bool)isConnected;
                        if (deviceInfo.Properties.ContainsKey("System.Devices.AepService.ContainerId") && deviceInfo.Properties["System.Devices.AepService.ContainerId"] != null)
                        {
                            object container;
                            container = deviceInfo.Properties["System.Devices.AepService.ContainerId"];

                            if (container is Guid)
                            {
                                Guid actualContainer = (Guid)container;
                                // A non-Guid or empty-Guid container is treated like a missing one
                                // and falls through to the name lookup below.
                                if (actualContainer != Guid.Empty)
                                {
                                    LazyAnotarLogger.Value.Debug("Container ID is " + actualContainer + " for " + deviceInfo.Id);
                                    // Enumerates classic Bluetooth devices with their AepService
                                    // container id requested, so the loop can compare each one
                                    // against this LE device's container.
                                    var allDevices = await DeviceInformation.FindAllAsync(
                            BluetoothDevice.GetDeviceSelector(),
                            new[] { "System.Devices.AepService.ContainerId" }); // Need to pass some parameter to get it to work correctly https://social.msdn.microsoft.com/Forums/windowsapps/en-US/ac7aa0ed-f6f1-4ae8-ae6d-ad2035e746cd/bug-deviceinformationfindallasyncdevicesinterfaceclassguidtypebluetooth?forum=wpdevelop

                                    foreach (var device in allDevices)
                                    {
                                        if (device.Properties.ContainsKey("System.Devices.AepService.ContainerId") && device.Properties["System.Devices.AepService.ContainerId"] != null)
                                        {
                                            object deviceActualContainer;
                                            deviceActualContainer = device.Properties["System.Devices.AepService.ContainerId"];

                                            if (deviceActualContainer is Guid)
                                            {
                                                Guid actualDeviceContainer = (Guid)deviceActualContainer;
                                                // Every classic device sharing the container is
                                                // notified. For example, if two devices share
                                                // container C, both get
                                                // ConnectionStatusChanged(true) when the LE device
                                                // reports connected. A match missing from
                                                // deviceConnectionWatchers is only logged.
                                                if (actualDeviceContainer != Guid.Empty && actualContainer == actualDeviceContainer)
                                                {
                                                    if (ManagerCommunicator.SharedInstance.deviceConnectionWatchers.ContainsKey(device.Id))
                                                    {
                                                        LazyAnotarLogger.Value.Debug("Update " + device.Id + " that conn status changed");
                                                        ManagerCommunicator.SharedInstance.deviceConnectionWatchers[device.Id].ConnectionStatusChanged(isConnectedBool);
                                                    }
                                                    else
                                                    {
                                                        LazyAnotarLogger.Value.Debug("Not present in dictionary " + device.Id);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Returns even when no device matched, so an LE device with a
                                    // valid container never reaches the name lookup.
                                    return;
                                }
                            }

                        }

                        // Name fallback: the LE device object is opened only to read its Name, and
                        // using releases it when the lambda ends.
                        using var bluetooth = await BluetoothLEDevice.FromIdAsync(deviceInfo.Id);

                        var allDevices2 = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromDeviceName(bluetooth.Name));

                        // Only an unambiguous name match is used; zero or several devices with
                        // that name notify nobody.
                        if (allDevices2 != null && allDevices2.Count() == 1)
                        {
                            if (ManagerCommunicator.SharedInstance.deviceConnectionWatchers.ContainsKey(allDevices2.First().Id))
                            {
                                LazyAnotarLogger.Value.Debug("Update " + allDevices2.First().Id + " that conn status changed");
                                ManagerCommunicator.SharedInstance.deviceConnectionWatchers[allDevices2.First().Id].ConnectionStatusChanged(isConnectedBool);
                            }
                            else
                            {
                                LazyAnotarLogger.Value.Debug("Not present in dictionary " + allDevices2.First().Id);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LazyAnotarLogger.Value.Debug(e.Message);
                }
            }).ConfigureAwait(false);
        }
        /// <summary>
        /// Called for each Added event and possibly again for the same id. It records the container
        /// id, then keeps exactly one subscribed BluetoothLEDevice per id in subscribedDevices.
        /// </summary>
        public void LEWatcher_Added(DeviceInformation deviceInfo)
        {
            deviceInfo.Properties.TryGetValue("System.Devices.Aep.IsConnected", out object isConnected);
            LazyAnotarLogger.Value.Debug("QC LE watcher added: " + deviceInfo.Id + " " + isConnected);

            Task.Run(() =>
            {
                // The async lambda becomes an async void delegate, so Invoke returns at its first
                // await. The awaits capture the dispatcher's context, so the dictionary updates
                // after FromIdAsync resume on the dispatcher thread.
                App.instance.Dispatcher.Invoke((MethodInvoker)(async () =>
                {
                    BluetoothLEDevice bluetooth = null;
                    try
                    {
                        // An empty result adds no entry to containerIdDict, which routes later
                        // status changes for this id to the name lookup.
                        var containerIdI = GetContainerID(deviceInfo);
                        bluetooth = await BluetoothLEDevice.FromIdAsync(deviceInfo.Id);
                        if (String.IsNullOrEmpty(containerIdI))
                        {
                            LazyAnotarLogger.Value.Debug("Container id is empty, name based lookup will be done on conn status change.");
                        }
                        else if (containerIdDict.ContainsKey(deviceInfo.Id))
                        {
                            LazyAnotarLogger.Value.Debug(deviceInfo.Id + " already exists in dict for value " + containerIdDict[deviceInfo.Id]);
                            // A changed container replaces the stored one; the same value leaves
                            // the entry untouched.
                            if (!containerIdI.Equals(containerIdDict[deviceInfo.Id]))
                            {
                                LazyAnotarLogger.Value.Debug("Updating " + deviceInfo.Id + ", newvalue: "+ containerIdI);
                                containerIdDict[deviceInfo.Id] = containerIdI;
                            }
                        }
                        else
                        {
                            LazyAnotarLogger.Value.Debug("Adding " + deviceInfo.Id +" and "+ containerIdI);
                            containerIdDict.Add(deviceInfo.Id, containerIdI);
                        }
                        LazyAnotarLogger.Value.Debug("QC LE watcher added: " + bluetooth.DeviceId + ", " + bluetooth.Name);
                        // Each Added event subscribes on a new BluetoothLEDevice object. The event
                        // is raised per object, so the object from an earlier Added for this id is
                        // unsubscribed and released, leaving one handler per device.
                        if (subscribedDevices.TryGetValue(deviceInfo.Id, out BluetoothLEDevice earlier))
                        {
                            earlier.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                            earlier.Dispose();
                        }
                        subscribedDevices[deviceInfo.Id] = bluetooth;
                        bluetooth.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                        // A device that is already connected when subscribed raises no change
                        // event. The handler is therefore called once by hand, with null args it
                        // never reads, to push the current state.
                        if (bluetooth.ConnectionStatus == BluetoothConnectionStatus.Connected)
                        {
                            Device_ConnectionStatusChanged(bluetooth, null);
                        }

                    }
                    catch (Exception e)
                    {
                        LazyAnotarLogger.Value.Error(e.Message);
                    }
                }));
            }).ConfigureAwait(false);

        }
        /// <summary>
        /// Tries four container-id properties in a fixed order, and the first key present decides
        /// the result. If that key's value is not a Guid, the method returns an empty string
        /// without trying the later keys. For example, Aep.ContainerId present with a null value
        /// gives "", even when ContainerId holds a Guid.
        /// </summary>
        public static string GetContainerID(DeviceInformation deviceInfo)
        {
            Guid actualContainer;
            string containerIdI = string.Empty;

            if (deviceInfo.Properties.TryGetValue("System.Devices.Aep.ContainerId", out object containerI))
            {
                if (containerI is Guid)
                {
                    actualContainer = (Guid)containerI;
                    LazyAnotarLogger.Value.Debug("System.Devices.Aep.ContainerId is " + actualContainer + " for device " + deviceInfo.Id);
                    containerIdI = actualContainer.ToString();
                }
            }
            else if (deviceInfo.Properties.TryGetValue("System.Devices.AepService.ContainerId", out object containerI2))
            {
                if (containerI2 is Guid)
                {
                    Guid actualContainer2 = (Guid)containerI2;
                    LazyAnotarLogger.Value.Debug("System.Devices.AepService.ContainerId is " + actualContainer2 + " for device " + deviceInfo.Id);
                    containerIdI = actualContainer2.ToString();
                }
            }
            else if (deviceInfo.Properties.TryGetValue("System.Devices.ContainerId", out object containerI3))
            {
                if (containerI3 is Guid)
                {
                    Guid actualContainer3 = (Guid)containerI3;
                    LazyAnotarLogger.Value.Debug("System.Devices.ContainerId is " + actualContainer3 + " for device " + deviceInfo.Id);
                    containerIdI = actualContainer3.ToString();
                }
            }
            else if (deviceInfo.Properties.TryGetValue("System.Devices.AepContainer.ContainerId", out object containerI4))
            {
                if (containerI4 is Guid)
                {
                    Guid actualContainer4 = (Guid)containerI4;
                    LazyAnotarLogger.Value.Debug("System.Devices.AepContainer.ContainerId is " + actualContainer4 + " for device " + deviceInfo.Id);
                    containerIdI = actualContainer4.ToString();
                }
            }
            return containerIdI;
        }
        /// <summary>
        /// Receives events from each subscribed BluetoothLEDevice and one manual call from
        /// LEWatcher_Added. It moves to a thread-pool task, then uses Invoke to reach the
        /// dispatcher, so the dictionary reads run on the dispatcher thread.
        /// </summary>
        void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            LazyAnotarLogger.Value.Debug("LE Connection status changed for " + sender.Name + " " + sender.DeviceId + " " + sender.ConnectionStatus);
            Task.Run(() =>
            {
                try
                {
                    App.instance.Dispatcher.Invoke(() =>
                    {
                        // Container path: containerIdDict gives the container string and
                        // containerAndIdDict maps it to one device id. For example, LE id L maps
                        // to container "c", which maps to device D, so D's watcher gets true when
                        // L is Connected.
                        if (containerIdDict.ContainsKey(sender.DeviceId))
                        {
                            LazyAnotarLogger.Value.Debug("Found " + containerIdDict[sender.DeviceId] + " with " + sender.DeviceId);
                            if (ManagerCommunicator.SharedInstance.containerAndIdDict.ContainsKey(containerIdDict[sender.DeviceId]))
                            {
                                string deviceId2 = ManagerCommunicator.SharedInstance.containerAndIdDict[containerIdDict[sender.DeviceId]];
                                if (ManagerCommunicator.SharedInstance.deviceConnectionWatchers.ContainsKey(deviceId2))
                                {
                                    LazyAnotarLogger.Value.Debug("Update " + deviceId2 + " that conn status changed");
                                    ManagerCommunicator.SharedInstance.deviceConnectionWatchers[deviceId2].ConnectionStatusChanged(sender.ConnectionStatus == BluetoothConnectionStatus.Connected);
                                }
                                else
                                {
                                    LazyAnotarLogger.Value.Debug("Not found " + deviceId2 + " in watcher list");
                                }
                                // Returns once the container mapping is found. If containerIdDict
                                // has the id but containerAndIdDict lacks its container, the name
                                // lookup in the else branch is not tried and nobody is notified.
                                return;
                            }
                        }
                        else
                        {
                            // Name path: every device id listed under this name is notified, and a
                            // name absent from nameAndIdDict notifies nobody.
                            if (ManagerCommunicator.SharedInstance.nameAndIdDict.ContainsKey(sender.Name))
                            {
                                LazyAnotarLogger.Value.Debug("Found key " + sender.Name);
                                foreach (var deviceId2 in ManagerCommunicator.SharedInstance.nameAndIdDict[sender.Name])
                                {
                                    if (ManagerCommunicator.SharedInstance.deviceConnectionWatchers.ContainsKey(deviceId2))
                                    {
                                        ManagerCommunicator.SharedInstance.deviceConnectionWatchers[deviceId2].ConnectionStatusChanged(sender.ConnectionStatus == BluetoothConnectionStatus.Connected);
                                    }
                                    else
                                    {
                                        LazyAnotarLogger.Value.Debug("Not found " + deviceId2 + " in watcher list");
                                    }
                                }

                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    // An exception thrown inside the dispatcher delegate comes back out of Invoke
                    // and is logged here at debug level.
                    LazyAnotarLogger.Value.Debug(e.Message);
                }
            }).ConfigureAwait(false);
        }

    }
}
