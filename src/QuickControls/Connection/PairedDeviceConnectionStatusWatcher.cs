/*
 * Tracks the connection state of one paired Bluetooth device and keeps a per-device ControlPage
 * and its message managers in step with it. The constructor links a BudsCommunicationManager and a
 * GBSPPManager as each other's frame sender and receiver, builds the page on the UI dispatcher,
 * and registers the SPP manager in a shared dictionary keyed by device id. Start resolves the
 * BluetoothDevice, derives a display name, subscribes to status changes and replays an
 * already-connected state. Each change goes through ConnectionStatusChanged, which either opens
 * this object's own connection or routes outgoing messages through
 * ManagerCommunicator.SharedInstance. ReleaseConnection and ConnectToRfComm switch between those
 * two routes, and DidFinishParsingData hands parsed status to the page once the device has
 * reported it.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using QuickControls.AppService;
using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Features.ExtendedStatus;
using QuickControls.Features.NoiseControl;
using QuickControls.Features.StatusChanges;
using QuickControls.Features.TouchControl;
using SPPMessageParser;
using System;
using System.Threading;
using Windows.Devices.Bluetooth;
using Serilog;
using System.Linq;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using System.Runtime.InteropServices;

namespace QuickControls.Connection
{
    /// <summary>
    /// Implements IDataParsingFinished so the constructor can register this object as the
    /// ExtendedStatusUpdateManager's parsing callback.
    /// </summary>
    class PairedDeviceConnectionStatusWatcher : IDataParsingFinished
    {

        private ExtendedStatusUpdateManager extendedStatusUpdateManager;
        private StatusUpdateManager statusUpdateManager;
        private ControlPage controlPage;
        /// <summary>
        /// Set by ReleaseConnection and checked by CommunicationManager_ConnectionFailed, which
        /// clears it, so it absorbs only one connection failure per release; ConnectToRfComm and
        /// RemoveDeviceFromComputer also clear it.
        /// </summary>
        internal bool isConnectedThroughManager = false;
        private string deviceId;
        /// <summary>
        /// Static, so a subscriber hears every watcher; Start raises it once per call whether the
        /// device was found, was null or threw.
        /// </summary>
        public static event EventHandler pairedDeviceStartedEvent;
        internal BudsCommunicationManager communicationManager;
        private GBSPPManager sppManager;

        private BluetoothDevice pairedDevice;

        private readonly object connectionStatusLock = new object();
        /// <summary>
        /// Last connection state applied to the page; ConnectionStatusChanged compares against it
        /// to skip repeated notifications.
        /// </summary>
        private bool isConnected;

        public PairedDeviceConnectionStatusWatcher(string _deviceId)
        {
            deviceId = _deviceId;
            log.Debug($"Setting _deviceID: {_deviceId} in PairedDeviceConnectionStatusWatcher");
            this.communicationManager = new BudsCommunicationManager();
            this.sppManager = new GBSPPManager(new GBSPPMessageParserManager());
            // Two-way link: frames received on the socket go to sppManager, and frames sppManager
            // produces are written through communicationManager.
            this.communicationManager.frameReceiver = this.sppManager;
            this.sppManager.frameSender = this.communicationManager;
            // Dispatcher.Invoke is synchronous, so controlPage is assigned before the next line
            // reads it.
            App.instance.Dispatcher.Invoke(() =>
            {
                this.controlPage = new ControlPage();
            });
            this.controlPage.commManager = this.communicationManager;
            this.extendedStatusUpdateManager = new ExtendedStatusUpdateManager(this.controlPage, this.sppManager);
            this.extendedStatusUpdateManager.deviceId = deviceId;
            this.statusUpdateManager = new StatusUpdateManager(this.controlPage, this.sppManager);
            this.extendedStatusUpdateManager.dataParsingFinished = this;
            this.extendedStatusUpdateManager.commManager = this.communicationManager;
            this.controlPage.noiseControlMessageSender = new NoiseControlsManager(this.controlPage, this.sppManager);
            this.controlPage.lightingStateSender = new LightingSyncManager(this.controlPage, this.sppManager);
            this.controlPage.touchControlsStatusSender = new LockTouchPadManager(this.controlPage, this.sppManager);
            // Indexer assignment, so a second watcher for the same id replaces the earlier entry
            // instead of throwing.
            ManagerCommunicator.SharedInstance.sppManagerDict[_deviceId] = this.sppManager;
            this.communicationManager.ConnectionFailed += CommunicationManager_ConnectionFailed;
        }

        /// <summary>
        /// Re-enables connection requests on every failure. When the connection was released
        /// through the manager the failure only consumes the flag and leaves the page alone;
        /// otherwise the device is marked disconnected and the page shows the disconnected state.
        /// </summary>
        private void CommunicationManager_ConnectionFailed(object sender, string error)
        {
            log.Error($"For error {error}, connection failed");
            this.communicationManager.shouldAllowAnotherRequest = true;
            log.Debug(this.isConnectedThroughManager.ToString());
            if (this.isConnectedThroughManager == false)
            {
                this.isConnected = false;
                App.instance.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    this.controlPage?.DidDisconnectDevice();
                }));
            } else
            {
                this.isConnectedThroughManager = false;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; every exception inside is caught and logged, and
        /// pairedDeviceStartedEvent still fires afterwards.
        /// </summary>
        internal async void Start()
        {
            try
            {
                log.Debug($"Start connection watcher for {this.deviceId}");
                this.pairedDevice = await BluetoothDevice.FromIdAsync(this.deviceId);
                if (this.pairedDevice != null)
                {
                    this.pairedDevice.ConnectionStatusChanged += PairedDevice_ConnectionStatusChanged;
                    var deviceIdLength = this.pairedDevice.DeviceId.Length;
                    // Takes the last five characters of DeviceId, strips colons and wraps them in
                    // parentheses: an id ending in "AB:CD" gives "(ABCD)".
                    string lastFiveValuesInDeviceId = "(" + this.pairedDevice.DeviceId.Substring(deviceIdLength - 5, 5).Replace(":","") + ")";
                    var pairedDeviceName = "";
                    // A name already ending in that suffix, compared case-insensitively, is used
                    // unchanged.
                    if (this.pairedDevice.Name.Trim().EndsWith(lastFiveValuesInDeviceId, StringComparison.OrdinalIgnoreCase)) {
                        pairedDeviceName = this.pairedDevice.Name;
                    } else {
                        var displayDeviceNameTimeLastFiveValues = "";
                        var nameLength = this.pairedDevice.Name.Length;
                        // Substring of 17 characters needs a name of at least 17, which is exactly
                        // what the greater-than-16 test guarantees; shorter names are kept as they
                        // are.
                        if (nameLength > 16) {
                            var seventeenValuesInName = this.pairedDevice.Name.Substring(nameLength-17, 17);
                            var seventeenValuesInDeviceId = this.pairedDevice.DeviceId.Substring(this.pairedDevice.DeviceId.Length-17, 17);
                            // When the name ends with the same 17 characters as DeviceId it is
                            // replaced by "Galaxy Buds" plus the suffix, for example "Galaxy Buds
                            // (ABCD)".
                            if (seventeenValuesInName == seventeenValuesInDeviceId) {
                                displayDeviceNameTimeLastFiveValues = "Galaxy Buds " + lastFiveValuesInDeviceId;
                            } else {
                                displayDeviceNameTimeLastFiveValues = this.pairedDevice.Name;
                            }
                        } else {
                            displayDeviceNameTimeLastFiveValues = this.pairedDevice.Name;
                        }
                        pairedDeviceName = displayDeviceNameTimeLastFiveValues;
                    }
                    // The tray tooltip only takes names shorter than 64 characters; a longer name
                    // falls back to "Galaxy Buds" plus the suffix, while the page's device name
                    // and text block keep the full name.
                    this.controlPage.notifyIcon.Text = pairedDeviceName.Length < 64 ? pairedDeviceName : "Galaxy Buds " + lastFiveValuesInDeviceId;
                    this.controlPage.device.Name = pairedDeviceName;
                    App.instance.Dispatcher.Invoke(() =>
                    {
                        this.controlPage.BudsNameTextBlock.Text = pairedDeviceName;
                    });
                    log.Debug($"Setting controlpage deviceId: {this.deviceId} for buds with name: {pairedDeviceName}");
                    this.controlPage.device.Id = this.deviceId;
                    this.controlPage.pairedDevice = this.pairedDevice;
                    // The subscription only reports later changes, so a device that is already
                    // connected is pushed through the handler once here with null args.
                    if (this.pairedDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    {
                        log.Debug($"{this.pairedDevice.DeviceId}, {this.pairedDevice.Name} is already in connected state");
                        PairedDevice_ConnectionStatusChanged(this.pairedDevice, null);

                    }
                } else {
                    log.Error("BluetoothDevice.FromIdAsync returned NULL");
                }
            } catch (Exception e) {
                log.Error(e.Message != null ? e.Message : "");
            }
            PairedDeviceConnectionStatusWatcher.pairedDeviceStartedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Undoes Start's subscription, so a later Start does not subscribe the handler twice.
        /// </summary>
        internal void Stop()
        {
            log.Debug($"Stop connection watcher for {this.deviceId}");
            if (this.pairedDevice != null)
            {
                this.pairedDevice.ConnectionStatusChanged -= PairedDevice_ConnectionStatusChanged;
            }
        }

        /// <summary>
        /// Runs its work on the UI dispatcher inside connectionStatusLock. Returns early when there
        /// is no device or the state did not change. A reported disconnect is rechecked against
        /// pairedDevice.ConnectionStatus: with isConnected true, an input of false and the device
        /// still reading Connected, isConnected ends up true again and the connect path runs.
        /// </summary>
        public void ConnectionStatusChanged(bool _isConnected)
        {
            lock (this.connectionStatusLock)
            {
                try
                {
                    App.instance.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(async () =>
                    {
                        if (this.pairedDevice == null)
                        {
                            log.Error("Paired Device is null");
                            return;
                        }

                        if (this.isConnected == _isConnected)
                        {
                            log.Debug(String.Format("Already {0}. Update not necessary. Paired Device Connection Status: {1}", this.isConnected ? "Connected" : "Disconnected", this.pairedDevice.ConnectionStatus));
                            return;
                        }

                        this.isConnected = _isConnected;

                        log.Debug($"Device conn status from deviceObj {this.pairedDevice.ConnectionStatus}");
                        if (this.isConnected == false)
                        {
                            this.isConnected = this.pairedDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
                        }

                        // When connected, ManagerCommunicator decides who owns the link: if this
                        // app may connect, DidConnect opens its own connection; otherwise outgoing
                        // SPP messages are sent through ManagerCommunicator.SharedInstance.
                        if (this.isConnected)
                        {
                            // The lambda is async and passed as a MethodInvoker, so Invoke returns
                            // at this await and the rest of the branch runs later on the
                            // dispatcher.
                            if (await ManagerCommunicator.SharedInstance.ShouldConnectToDevice(this.deviceId))
                            {
                                log.Debug("QC can connect to device");
                                this.communicationManager.DidConnect(this.deviceId);
                            }
                            else
                            {
                                this.sppManager.messageSender = ManagerCommunicator.SharedInstance;
                            }
                        }
                        else
                        {
                            App.instance.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                this.controlPage?.DidDisconnectDevice();
                            }));
                        }
                    }));
                }
                catch (Exception e)
                {
                    // Any exception thrown while dispatching falls back to showing the
                    // disconnected state.
                    log.Error(e.Message);
                    App.instance.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        this.controlPage?.DidDisconnectDevice();
                    }));
                }
            }
        }

        /// <summary>
        /// Drops the socket and clears the manager flag before unpairing. LE entries are unpaired
        /// by matching name, or, when no name match is used, by matching container id among paired
        /// LE devices; the classic device itself is unpaired last in both cases.
        /// </summary>
        public async void RemoveDeviceFromComputer()
        {
            this.isConnectedThroughManager = false;
            log.Debug($"Remove device called");
            // Reads the address from controlPage.pairedDevice, which Start set to the same device
            // as this.pairedDevice.
            this.communicationManager.Disconnect(this.controlPage.pairedDevice.BluetoothAddress);

            try {
                bool deviceFound = false;
                if (this.pairedDevice.Name != null && this.pairedDevice.Name.Length > 0) {
                    var leDevicesWithName = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromDeviceName(this.pairedDevice.Name));
                    log.Debug($"{leDevicesWithName.Count} LE devices found with  name {this.pairedDevice.Name}" );
                    // Unpairing by name is only tried when one or two LE entries match, so a
                    // name shared by more devices does not unpair unrelated hardware. With no
                    // match, the container id search below runs instead.
                    if (leDevicesWithName.Count <= 2 && leDevicesWithName.Count > 0) {
                        deviceFound = true;
                        foreach (var leDeviceInfo in leDevicesWithName) {
                            var bleDevice = await BluetoothLEDevice.FromIdAsync(leDeviceInfo.Id);
                            var unPair = await bleDevice.DeviceInformation.Pairing.UnpairAsync();
                            log.Debug($"{bleDevice.Name} {bleDevice.DeviceInformation.Id} unpair async called, {unPair.Status}");
                        }
                    }
                }
                if (deviceFound == false) {
                    string bluetoothContainerId = String.Empty;
                    // The device is fetched again by id here, replacing the stored pairedDevice
                    // before its DeviceInformation is read.
                    this.pairedDevice = await Windows.Devices.Bluetooth.BluetoothDevice.FromIdAsync(this.deviceId);
                    var deviceInfo = this.pairedDevice.DeviceInformation;
                    object value;
                    // The first property key present wins, even if its value is not a Guid; in
                    // that case bluetoothContainerId stays empty and no paired device's Guid text
                    // can match it below.
                    if (deviceInfo.Properties.TryGetValue("System.Devices.Aep.ContainerId", out value))
                    {
                        if (value is Guid)
                        {
                            var guidValue = (Guid)value;
                            log.Debug($"System.Devices.Aep.ContainerId is {guidValue} for device {deviceInfo.Id}");
                            bluetoothContainerId = guidValue.ToString();
                        }
                    }
                    else if (deviceInfo.Properties.TryGetValue("System.Devices.AepService.ContainerId", out value))
                    {
                        if (value is Guid)
                        {
                            var guidValue = (Guid)value;
                            log.Debug($"System.Devices.AepService.ContainerId is {guidValue} for device {deviceInfo.Id}");
                            bluetoothContainerId = guidValue.ToString();
                        }
                    }
                    else if (deviceInfo.Properties.TryGetValue("System.Devices.ContainerId", out value))
                    {
                        if (value is Guid)
                        {
                            var guidValue = (Guid)value;
                            log.Debug($"System.Devices.ContainerId is {guidValue} for device {deviceInfo.Id}");
                            bluetoothContainerId = guidValue.ToString();
                        }
                    }
                    else if (deviceInfo.Properties.TryGetValue("System.Devices.AepContainer.ContainerId", out value))
                    {
                        if (value is Guid)
                        {
                            var guidValue = (Guid)value;
                            log.Debug($"System.Devices.AepContainer.ContainerId is {guidValue} for device {deviceInfo.Id}");
                            bluetoothContainerId = guidValue.ToString();
                        }
                    }
                    var properties = new string[] { "System.Devices.Aep.ContainerId" };
                    // The container id is requested as an additional property so TryGetValue can
                    // find it on each returned entry.
                    var pairedDevices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), properties);
                    foreach (var bleDevice in pairedDevices)
                    {
                        if (bleDevice.Properties.TryGetValue("System.Devices.Aep.ContainerId", out value) && value is Guid) {
                            var guidValue = (Guid)value;
                            log.Debug($"Property found for {bleDevice.Id} " + guidValue.ToString());
                            if (guidValue.ToString() == bluetoothContainerId) {
                                log.Debug(bleDevice.Id + " to remove");
                                var unpairResult = await bleDevice.Pairing.UnpairAsync();
                                log.Debug($"{bleDevice.Name} {bleDevice.Id} unpair async called, {unpairResult.Status}");
                            }
                        } else {
                            log.Debug("Property not found for " + bleDevice.Id);
                        }
                    }
                }
                // Runs after either search; any exception in the sequence is logged and stops the
                // remaining unpair calls.
                var unpair = await this.pairedDevice.DeviceInformation.Pairing.UnpairAsync();
                log.Debug($"UnpairAsync called for {this.pairedDevice.DeviceId} {this.pairedDevice.Name} {unpair.Status}");
            } catch (Exception e) {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Takes the link back from the manager: clears the release flag and the manager message
        /// route that ReleaseConnection or the not-owner branch set, then opens the connection for
        /// this device id.
        /// </summary>
        internal async void ConnectToRfComm()
        {
            this.isConnectedThroughManager = false;
            this.sppManager.messageSender = null;
            this.communicationManager.DidConnect(this.deviceId);
        }

        /// <summary>
        /// Counterpart of ConnectToRfComm: closes this object's socket and sends messages through
        /// ManagerCommunicator. With the default fromManager of true, the next ConnectionFailed is
        /// absorbed instead of showing a disconnect.
        /// </summary>
        internal void ReleaseConnection(bool fromManager = true)
        {
            this.isConnectedThroughManager = fromManager;
            log.Debug($"Release connection for {this.deviceId}");
            this.communicationManager.DisconnectSocket();
            this.sppManager.messageSender = ManagerCommunicator.SharedInstance;
        }

        /// <summary>
        /// Reduces the WinRT status to a bool; Start also calls it directly with null args, which
        /// it does not read.
        /// </summary>
        private async void PairedDevice_ConnectionStatusChanged(BluetoothDevice sender, object args)
        {
            try
            {
                log.Debug($"Connection status changed for Name: {sender.Name}, DevId: {sender.DeviceId}, {sender.ConnectionStatus}");
                this.ConnectionStatusChanged(sender.ConnectionStatus == BluetoothConnectionStatus.Connected);
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        internal void UpdateTouchControlsTS(byte[] state)
        {
            // Forwards the raw touch-control state bytes to the page; a null page is ignored.
            this.controlPage?.UpdateTouchControlsTs(state);
        }

        internal void UpdateSingleBudNcState(bool state)
        {
            // Writes straight into the page's current extendedStatus object, which
            // DidFinishParsingData assigns.
            this.controlPage.extendedStatus.ncWithOneBud = state;
        }

        internal void UpdateNoiseControls(byte status)
        {
            // The status byte is cast directly to NoiseControlType and wrapped in a new
            // NoiseControls for the page.
            this.controlPage?.UpdateNoiseControlsUI(new NoiseControls() { noiseControlType = (NoiseControlType)status });
        }

        /// <summary>
        /// Called by ExtendedStatusUpdateManager through IDataParsingFinished. Device type, touch,
        /// noise and extended status are copied onto the page before DidConnectDevice runs on the
        /// dispatcher, so the connected view is built from the parsed values.
        /// </summary>
        public void DidFinishParsingData(GBWearableDeviceType deviceType)
        {
            log.Debug($"Data parsing finished for {this.deviceId}");
            this.controlPage.device.DeviceType = deviceType;
            this.controlPage.touchControls = this.extendedStatusUpdateManager.extendedStatus.touchControls;
            this.controlPage.noiseControls = this.extendedStatusUpdateManager.extendedStatus.noiseControls;
            this.controlPage.extendedStatus = this.extendedStatusUpdateManager.extendedStatus;
            App.instance.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                this.controlPage?.DidConnectDevice();
            }));
        }

        static ILogger log => LazyAnotarLogger.Value;
        /// <summary>
        /// Created on first use; PublicationOnly lets concurrent first calls each build a logger,
        /// but all of them get the single published instance.
        /// </summary>
        static Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Log.ForContext<PairedDeviceConnectionStatusWatcher>, System.Threading.LazyThreadSafetyMode.PublicationOnly);
    }
}
