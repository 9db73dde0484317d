/*
 * Opens a Bluetooth LE device by its ID and reads its GATT services uncached, recording the status
 * of that read. It later releases the sessions, services and device it holds. ConnectLe must run
 * before DisconnectLeAsync has a device to release. Both methods log any exception and swallow it
 * rather than passing it on.
 */
using Serilog;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace QuickControls.Connection
{
    internal class BLEConnector
    {
        private string leDeviceID { get; }

        public BluetoothLEDevice leDevice;

        public GattCommunicationStatus connStatus;

        public BLEConnector(string leDeviceId)
        {
            this.leDeviceID = leDeviceId;
        }

        public async Task ConnectLe()
        {
            Log.Debug("ConnectLe called for " + leDeviceID);
            // The post-decrement test allows at most two attempts: the values 2 and 1 pass, and 0
            // ends the loop.
            int retryCount = 2;
            // Starting from a status other than Success makes the loop run at least once.
            connStatus = GattCommunicationStatus.Unreachable;
            try
            {
                while (retryCount-- > 0 && (connStatus != GattCommunicationStatus.Success))
                {
                    // Each attempt releases the device of the previous one and reopens it.
                    this.leDevice?.Dispose();
                    this.leDevice = await BluetoothLEDevice.FromIdAsync(leDeviceID);
                    var bleServices = await this.leDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                    foreach (var service in bleServices.Services)
                    {
                        // The system is not asked to keep each service's session connection alive.
                        service.Session.MaintainConnection = false;
                    }
                    Log.Debug(string.Format("LE INFO: {0} {1} {2}", this.leDevice.Name, this.leDevice.DeviceId, bleServices.Status));
                    // A Success status here ends the retry loop after the current attempt.
                    this.connStatus = bleServices.Status;
                }
            }
            catch (Exception e) { Log.Error(e, "Connect LE Error"); }
        }

        public async Task DisconnectLeAsync()
        {
            Log.Debug("Disconnecting " + leDeviceID);
            try
            {
                // The services are read again because the ones found during connect were not kept.
                var bleServices = await this.leDevice?.GetGattServicesAsync();
                foreach (var svc in bleServices.Services)
                {
                    if (svc.Session.SessionStatus == GattSessionStatus.Active)
                    {
                        svc.Session.Dispose();
                    }
                    svc.Dispose();
                }
                this.leDevice?.Dispose();
                // Clearing the field means a later ConnectLe has no old device left to dispose.
                this.leDevice = null;
            }
            catch (Exception e) { Log.Error(e, "Disconnect LE Error"); }
        }
    }
}
