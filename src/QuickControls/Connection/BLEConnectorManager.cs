/*
 * Finds the paired Bluetooth LE endpoints that share a device container with a given Bluetooth
 * device. It connects to each of them concurrently through BLEConnector and reports whether all of
 * them ended up connected. Each connect call first disconnects and drops the connectors of the
 * previous call, and DisconnectBLEDevicesAsync releases whichever connectors are current. Errors
 * are logged and turned into a false result instead of being thrown.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace QuickControls.Connection
{
    public class BLEConnectorManager
    {
        /// <summary>
        /// The connectors of the latest connect call; each call releases and drops the earlier
        /// ones, so the status check covers only the endpoints it connected.
        /// </summary>
        private List<BLEConnector> leConnectors = new List<BLEConnector>();

        internal bool isLeAudioSupported;
        /// <summary>
        /// The result rests on each device's live ConnectionStatus, not on the GATT status
        /// ConnectLe stores. With two endpoints where one reports Connected and the other
        /// Disconnected, the result is false.
        /// </summary>
        public async Task<bool> ConnectBleDevicesFor(string bluetoothAddress)
        {
            try
            {
                // Set to true at the start of each call; nothing in this method sets it back to
                // false.
                isLeAudioSupported = true;

                Log.Debug("Getting LE addresses for " + bluetoothAddress);
                var leAddresses = await GetLeAddresses(bluetoothAddress);
                Log.Debug("LE addresses for BT " + bluetoothAddress + " are: " + Newtonsoft.Json.JsonConvert.SerializeObject(leAddresses, Newtonsoft.Json.Formatting.Indented));
                // Earlier connectors are released before the list is reset, so their devices are
                // not left open.
                await DisconnectBLEDevicesAsync();
                leConnectors.Clear();

                List<Task> tasks = new List<Task>();
                for (int i = 0; i < leAddresses.Length; i++)
                {
                    Log.Debug("Adding task for " + leAddresses[i]);
                    var leConnector = new BLEConnector(leAddresses[i]);
                    leConnectors.Add(leConnector);
                    // ConnectLe is started without being awaited, so all endpoints connect
                    // concurrently until the WhenAll below.
                    tasks.Add(leConnector.ConnectLe());
                }
                // An empty address list, such as when the device lookup finds nothing, yields
                // false here.
                if (tasks.Count < 1)
                {
                    Log.Error("Task list is empty");
                    return false;
                }

                await Task.WhenAll(tasks);

                bool connected = true;
                foreach (BLEConnector leConnector in leConnectors)
                {
                    var dev = leConnector.leDevice;
                    // A connector whose device never opened holds null, which counts as not
                    // connected.
                    connected &= dev != null && dev.ConnectionStatus == BluetoothConnectionStatus.Connected;
                    Log.Debug(string.Format("Connection status for LE: {0} ConnectionStatus: {1} {2}", dev?.Name, dev?.ConnectionStatus, dev?.DeviceId));
                }
                return connected;
            }
            catch (Exception e)
            {
                Log.Error(e, "[BLE Connector Exception] Connect BLE failed for: " + bluetoothAddress);
            }
            return false;
        }

        /// <summary>
        /// Returns the IDs of paired LE endpoints whose container ID equals the given device's, or
        /// an empty array when that device is not found.
        /// </summary>
        private async Task<string[]> GetLeAddresses(string bluetoothAddress)
        {
            var requestedProperties = new string[] { "System.Devices.Aep.ContainerId" };

            DeviceInformation btDevice = await DeviceInformation.CreateFromIdAsync(bluetoothAddress, requestedProperties);
            List<string> ids = new List<string>();
            if (btDevice == null)
            {
                Log.Error("Device is null for " + bluetoothAddress);
            }
            else
            {
                var ContainerId = new Guid();

                if (btDevice.Properties.TryGetValue("System.Devices.Aep.ContainerId", out var containerIdProperty) &&
    containerIdProperty is Guid containerId)
                {
                    
                    Log.Debug($"System.Devices.Aep.ContainerId is {containerId} for device {btDevice.Id}");
                    ContainerId = containerId;
                }

                // The selector limits the search to paired LE devices, and the container property
                // is requested so each result can be matched.
                var foundBleDevices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
                    requestedProperties);

                foreach(var foundDevice in foundBleDevices)
                {
                    if (foundDevice.Properties.TryGetValue("System.Devices.Aep.ContainerId", out var foundContainerIdProperty) &&
foundContainerIdProperty is Guid foundContainerId)
                    {
                        if (ContainerId == foundContainerId) {
                            Log.Debug("Found device is " + foundDevice.Id + " " + foundDevice.Name + " for bluetooth " + bluetoothAddress);
                            ids.Add(foundDevice.Id);
                        }
                    }
                }
            }
            return ids.ToArray();
        }

        public async Task DisconnectBLEDevicesAsync()
        {
            // Connectors are released one after another, and each DisconnectLeAsync catches its
            // own errors, so one failure does not stop the rest.
            foreach (BLEConnector leConnector in leConnectors)
            {
                await leConnector.DisconnectLeAsync();
            }
        }

    }
}
