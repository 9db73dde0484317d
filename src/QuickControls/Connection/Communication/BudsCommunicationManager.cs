/*
 * Opens and runs a serial byte link to a Bluetooth device over RFCOMM, and reports every failure
 * through events. DidConnect resolves the device from its id and queries its RFCOMM services
 * without the cache. It picks a service by matching names against deviceUUID in order, connects a
 * StreamSocket, wraps it in a DataWriter and DataReader, and starts ReceivedDataStringLoop. That
 * loop parses 0xFD…0xDD frames and hands them to frameReceiver, while SendMessage writes raw bytes
 * through the same writer. The socket, reader, writer and device fields are shared by all these
 * methods and are cleared together by DisposeSocketAndDevices, so SendMessage only works after
 * DidConnect has connected and before a disconnect or read error.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace QuickControls.Connection.Communication
{
    public class BudsCommunicationManager : IGBFrameSender
    {
        /// <summary>
        /// Raised with a readable reason on discovery, connection, read and write failures, and
        /// when the stream reports that the device disconnected.
        /// </summary>
        public event EventHandler<string> ConnectionFailed;

        /// <summary>
        /// Static, so it reaches every subscriber across instances; raised with a null sender and
        /// the id passed to DidConnect when discovery fails or throws, but not when the device
        /// cannot be created or the socket is null.
        /// </summary>
        public static event EventHandler<string> DeviceConnectionProcessCompletedEvent;

        BluetoothDevice budsDevice;
        private BLEConnectorManager _bLEConnector;

        /// <summary>
        /// The logger is built on first use; with PublicationOnly, concurrent first calls may each
        /// build one, but only one value is kept.
        /// </summary>
        private readonly static Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Log.ForContext<BudsCommunicationManager>, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Index order sets priority: DidConnect looks for entry 0 first, then 1, then 2.
        /// </summary>
        internal string[] deviceUUID = new string[] { "2E73A4AD-332D-41FC-90E2-16BEF06523F2", "00001101-0000-1000-8000-00805F9B34FB", "00001102-0000-1000-8000-00805F9B34FD" };

        /// <summary>
        /// Each helper is a case-insensitive substring test of the service's connection name
        /// against one deviceUUID entry, the same test DidConnect applies inline.
        /// </summary>
        private bool isSPPServiceFound(RfcommDeviceService item) => item.ConnectionServiceName.ToUpperInvariant().Contains(deviceUUID[0].ToUpperInvariant());

        private bool isSPWServiceFound(RfcommDeviceService item) => item.ConnectionServiceName.ToUpperInvariant().Contains(deviceUUID[1].ToUpperInvariant());

        private bool isSPPLEServiceFound(RfcommDeviceService item) => item.ConnectionServiceName.ToUpperInvariant().Contains(deviceUUID[2].ToUpperInvariant());

        StreamSocket commSocket;
        DataWriter dataWriter;
        DataReader dataReader;

        /// <summary>
        /// Gate for DidConnect: it is cleared when an attempt starts and set again only by
        /// DisconnectSocket, so it stays false after a successful connect as well.
        /// </summary>
        public bool shouldAllowAnotherRequest = true;


        public BudsCommunicationManager()
        {
        }

        /// <summary>
        /// Retries service discovery for up to 60 seconds or ten failed passes, then either starts
        /// the receive loop or reports failure and disconnects.
        /// </summary>
        public async Task DidConnect(string deviceToConnectId)
        {
            LazyAnotarLogger.Value.Debug($"{deviceToConnectId}, Should Allow Another Request {shouldAllowAnotherRequest}");

            if (!shouldAllowAnotherRequest)
            {
                return;
            }

            // Cleared before the first await, so a second call made while this one is suspended
            // returns at once.
            shouldAllowAnotherRequest = false;

            bool serviceFound = false;

            int serviceFoundRetryCount = 0;
            int serviceFoundMaxRetries = 10;
            DateTime startTime = DateTime.Now;


            RfcommDeviceService service = null;
            


            try
            {
                budsDevice = await BluetoothDevice.FromIdAsync(deviceToConnectId);

                if (budsDevice != null)
                {

                    // The counter is post-incremented, so the test compares the value from before
                    // this pass; the 60-second limit counts from the start of the call, not from
                    // each pass.
                    while (!serviceFound && serviceFoundRetryCount++ <= serviceFoundMaxRetries && DateTime.Now.Subtract(startTime).TotalSeconds < 60)
                    {
                        try
                        {
                            // A failed pass disposes and nulls budsDevice, so it is created again
                            // here before the next query.
                            if (budsDevice == null)
                            {
                                budsDevice = await BluetoothDevice.FromIdAsync(deviceToConnectId);
                            }

                            // Uncached asks the device itself rather than using stored service
                            // records, so services that appeared after pairing are found.
                            RfcommDeviceServicesResult result = await budsDevice?.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);

                            LazyAnotarLogger.Value.Debug($"{result?.Services?.Count}, {result?.Error}");


                            // When no services come back, the pass waits one second and retries
                            // without disposing the device.
                            if (result?.Services != null && result.Services.Count > 0)
                            {
                                foreach (var item in result.Services)
                                {
                                    LazyAnotarLogger.Value.Debug($"Connection Service Name : {item.ConnectionServiceName} Service Id : {item.ServiceId}");
                                }
                            }
                            else
                            {
                                LazyAnotarLogger.Value.Debug($"Retry# {serviceFoundRetryCount}");
                                await Task.Delay(1000);
                                continue;
                            }


                            // The first service whose name contains entry 0 wins; entries 1 and 2
                            // are only tried when no earlier entry matched.
                            service = result?.Services?.FirstOrDefault((item) => item.ConnectionServiceName.ToUpperInvariant().Contains(deviceUUID[0].ToUpperInvariant()));
                            if (service == null)
                            {
                                service = result?.Services?.FirstOrDefault((item) => item.ConnectionServiceName.ToUpperInvariant().Contains(deviceUUID[1].ToUpperInvariant()));
                            }

                            if (service == null)
                            {
                                service = result?.Services?.FirstOrDefault((item) => item.ConnectionServiceName.ToUpperInvariant().Contains(deviceUUID[2].ToUpperInvariant()));
                            }

                            if (service != null)
                            {
                                LazyAnotarLogger.Value.Debug($"Spp service found");

                                // A new socket is made on each attempt; if ConnectAsync throws,
                                // the catch below disposes it before the next pass.
                                commSocket = new StreamSocket();
                                await commSocket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName);

                                LazyAnotarLogger.Value.Debug($"{service.ServiceId}, RemotePort: {commSocket.Information.RemotePort}");


                                serviceFound = true;
                            }

                            // Services were listed but none matched, so everything is released and
                            // the next pass starts with a fresh device.
                            if (!serviceFound)
                            {
                                DisposeSocketAndDevices();
                                await Task.Delay(1000);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception inside one pass counts as a failed attempt: it is
                            // logged, resources are freed and the loop goes on.
                            LazyAnotarLogger.Value.Error(ex.Message);
                            DisposeSocketAndDevices();
                            await Task.Delay(1000);
                        }

                        // Because the counter was incremented in the loop test, it reads 10 after
                        // the tenth pass, so this branch ends the attempt there.
                        if (!serviceFound && serviceFoundRetryCount == serviceFoundMaxRetries)
                        {
                            // budsDevice is often null here after a failed pass disposed it, hence
                            // the fallback text.
                            string deviceID = budsDevice?.DeviceId ?? "Unknown Device ID";
                            ConnectionFailed?.Invoke(this, $"Service not discovered. Id {deviceID}. Retry count {serviceFoundRetryCount}");
                            DeviceConnectionProcessCompletedEvent?.Invoke(null, deviceToConnectId);
                            DisconnectSocket();
                            return;
                        }
                    }

                    // The loop can also end on the 60-second limit with serviceFound false, which
                    // leads to the else branch below.
                    if (serviceFound)
                    {
                        if (commSocket != null)
                        {
                            // SendMessage depends on dataWriter being set here; it stays null on
                            // every failure path.
                            dataWriter = new DataWriter(commSocket.OutputStream);
                            dataReader = new DataReader(commSocket.InputStream);

                            // The loop is not awaited. ReceivedDataStringLoop is async void, so
                            // this task finishes at its first await and DidConnect returns without
                            // waiting for data.
                            _ = Task.Factory.StartNew(() =>
                            {
                                ReceivedDataStringLoop(dataReader);
                            });
                        }
                        else
                        {
                            ConnectionFailed?.Invoke(this, "Communication socket is null after service was found.");
                            DisconnectSocket();
                            return;
                        }
                    }
                    else
                    {
                        string deviceID = budsDevice?.DeviceId ?? "Unknown Device ID";
                        ConnectionFailed?.Invoke(this, "Service not discovered. Id " + deviceID + ".");
                        DeviceConnectionProcessCompletedEvent?.Invoke(null, deviceToConnectId);
                        DisconnectSocket();
                        return;
                    }
                }
                else
                {
                    // FromIdAsync returned null, so there is no device id to report.
                    ConnectionFailed?.Invoke(this, "Failed to create Bluetooth device from device id");
                    DisconnectSocket();
                    return;
                }



            }
            catch (Exception ex)
            {
                // Catches FromIdAsync throwing and any failure after the retry loop.
                LazyAnotarLogger.Value.Error(ex.Message);
                string deviceID = budsDevice?.DeviceId ?? "Unknown Device ID";
                ConnectionFailed?.Invoke(this, "Id " + deviceID);
                DeviceConnectionProcessCompletedEvent?.Invoke(null, deviceToConnectId);
                DisconnectSocket();
            }



        }

        /// <summary>
        /// Receives each complete frame; when it is null, frames are only logged.
        /// </summary>
        internal IGBFrameReceiver frameReceiver;

        /// <summary>
        /// Reads one frame per call and then calls itself to read the next. The loop ends only when
        /// an exception occurs or the stream reports zero bytes, and either way the socket is
        /// released. A frame is 0xFD, a little-endian ushort, payload bytes and 0xDD. The low 10
        /// bits of the ushort give the payload length: 0x1105 means 261 bytes. The whole frame,
        /// with header and tail, is passed to frameReceiver only when the tail byte is 0xDD.
        /// </summary>
        private async void ReceivedDataStringLoop(DataReader QCDataReader)
        {
            try
            {
                QCDataReader.ByteOrder = ByteOrder.LittleEndian;

                // LoadAsync waits for at least one byte; zero bytes loaded means the remote side
                // closed the stream.
                await QCDataReader.LoadAsync(1);

                if (QCDataReader.UnconsumedBufferLength < 1)
                {
                    LazyAnotarLogger.Value.Debug("Device disconnected");
                    ConnectionFailed?.Invoke(this, "Device disconnected");
                    DisposeSocketAndDevices();
                    return;
                }

                var headerByte = QCDataReader.ReadByte();

                List<byte> rawData = new List<byte>();

                // Any byte other than 0xFD is dropped and the next call reads the following byte,
                // so the reader resynchronises on the next header.
                if (headerByte == 0xFD)
                {
                    rawData.Add(headerByte);

                    await QCDataReader.LoadAsync(2);

                    var length = QCDataReader.ReadUInt16();

                    // Example: a header value of 0x0403 gives 0x0403 & 0x3ff = 3 payload bytes.
                    ushort dataLength = (ushort)(length & 0x3ff);

                    // The full two header bytes are kept in the frame, flag bits included, even
                    // though only the low 10 bits set the payload size.
                    rawData.AddRange(BitConverter.GetBytes(length));

                    // For a zero length, no tail is read; if the device sends 0xDD next, the
                    // following call reads it as a header and drops it.
                    if (dataLength != 0)
                    {
                        await QCDataReader.LoadAsync(dataLength);

                        var data = new byte[dataLength];

                        QCDataReader.ReadBytes(data);

                        rawData.AddRange(data);

                        await QCDataReader.LoadAsync(1);

                        var tailByte = QCDataReader.ReadByte();

                        LazyAnotarLogger.Value.Debug("[Rx]" + BitConverter.ToString(rawData.ToArray()));

                        // A frame with a wrong tail is dropped after being logged; the byte read
                        // as the tail is already consumed.
                        if (tailByte != 0xDD)
                        {
                            LazyAnotarLogger.Value.Debug("[Rx] " + BitConverter.ToString(rawData.ToArray()));
                            LazyAnotarLogger.Value.Debug("Expected value not found");
                        }
                        else
                        {
                            rawData.Add(tailByte);
                            LazyAnotarLogger.Value.Debug("[Rx] " + BitConverter.ToString(rawData.ToArray()));


                            frameReceiver?.DidReceiveMessage(rawData.ToArray());
                        }
                    }
                    else
                    {
                        LazyAnotarLogger.Value.Debug("[Rx-partial] " + BitConverter.ToString(rawData.ToArray()));
                    }
                }

                // This call is not awaited: the new call runs until its first await and then
                // returns here, so this method completes.
                ReceivedDataStringLoop(QCDataReader);
            }
            catch (Exception ex)
            {
                // Error reporting and disposal run under a lock on this instance.
                lock (this)
                {
                    // A null socket means the resources were already disposed, and the HResult is
                    // then mapped to a named reason.
                    if (commSocket == null)
                    {
                        const uint FACILITY_WIN32 = 0x7;

                        switch ((uint)ex.HResult)
                        {

                            // Worked value: (1 << 31) | (7 << 16) | 0x490 = 0x80070490; the next
                            // two cases give 0x80072740 and 0x80072745.
                            case (((uint)1 << 31) | (FACILITY_WIN32 << 16) | 0x490):
                                ConnectionFailed?.Invoke(this, $"Element not found. {ex.Message}");
                                break;
                            case (((uint)1 << 31) | (FACILITY_WIN32 << 16) | 0x2740):
                                ConnectionFailed?.Invoke(this, $"Already in use. {ex.Message}");
                                break;
                            case ((uint)1 << 31) | (FACILITY_WIN32 << 16) | 0x2745:
                                ConnectionFailed?.Invoke(this, $"Remote device triggered disconnection. {ex.Message}");
                                break;
                            default:
                                // HResult is an int, so unmapped codes are printed as negative
                                // decimals.
                                ConnectionFailed?.Invoke(this, $"{ex.HResult} {ex.Message}");
                                break;
                        }
                    }
                    else
                    {
                        ConnectionFailed?.Invoke(this, $"{ex.Message}");
                    }

                    DisposeSocketAndDevices();
                }
            }

        }


        /// <summary>
        /// Async void, so callers cannot await completion or catch errors; write failures come back
        /// only through ConnectionFailed.
        /// </summary>
        public async void SendMessage(byte[] data)
        {
            if (this.dataWriter == null)
            {
                LazyAnotarLogger.Value.Error("Data writer is null");
                return;
            }

            try
            {
                if (this.dataWriter == null)
                {
                    LazyAnotarLogger.Value.Error("Data writer is null");
                    return;
                }
                this.dataWriter.WriteBytes(data);
                // StoreAsync pushes the buffered bytes to the socket's output stream; the log
                // entry is written only after it succeeds.
                await this.dataWriter.StoreAsync();

                LazyAnotarLogger.Value.Debug("[Tx]" + BitConverter.ToString(data));
            }
            catch (Exception ex)
            {
                ConnectionFailed?.Invoke(this, $"{ex.HResult} {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the frame loop on the current dataReader on the calling thread, up to its first
        /// await.
        /// </summary>
        private void StartReceiveLoop()
        {
            ReceivedDataStringLoop(dataReader);
        }

        /// <summary>
        /// Creates the BLEConnectorManager on first access and returns the same instance
        /// afterwards.
        /// </summary>
        public BLEConnectorManager bLEConnector
        {
            get
            {
                if (_bLEConnector == null)
                {
                    _bLEConnector = new BLEConnectorManager();
                }
                return _bLEConnector;
            }
        }

        /// <summary>
        /// Closes the RFCOMM link first, then passes the address to NativeAPI as a long.
        /// </summary>
        public void Disconnect(ulong BluetoothAddress)
        {
            DisconnectSocket();
            NativeAPI.DisconnectBTNative((long)BluetoothAddress);
        }

        /// <summary>
        /// Reopens the DidConnect gate before tearing down, so a new connection can be requested
        /// right after.
        /// </summary>
        public void DisconnectSocket()
        {
            LazyAnotarLogger.Value.Debug("[+]");

            shouldAllowAnotherRequest = true;

            if (bLEConnector != null && bLEConnector.isLeAudioSupported)
            {
                // The BLE disconnect runs in the background and is not awaited, so it may finish
                // after this method returns.
                _ = System.Threading.Tasks.Task.Factory.StartNew(async () =>
                {
                    await bLEConnector.DisconnectBLEDevicesAsync();
                });
            }

            DisposeSocketAndDevices();

            LazyAnotarLogger.Value.Debug("[-]");


        }

        /// <summary>
        /// Reader and writer are disposed before the socket they wrap; nulling the fields makes a
        /// second call do nothing and makes SendMessage refuse to write.
        /// </summary>
        private void DisposeSocketAndDevices()
        {
            LazyAnotarLogger.Value.Debug("[+]");
            dataReader?.Dispose();
            dataWriter?.Dispose();
            commSocket?.Dispose();
            budsDevice?.Dispose();

            dataReader = null;
            dataWriter = null;
            commSocket = null;
            budsDevice = null;

            LazyAnotarLogger.Value.Debug("[-]");
        }
    }
}
