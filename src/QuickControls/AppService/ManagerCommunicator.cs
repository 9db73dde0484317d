/*
 * Connects this process to a packaged app's app service and relays commands both ways, using one
 * shared instance. OpenConnection builds the AppServiceConnection, and a closed service starts a
 * background loop that reopens it once a second until it succeeds. The outgoing methods run only
 * while connStatus is Success. They ask whether a device may connect, fetch paired device ids,
 * forward SPP messages, and push UI, power and list updates. Incoming requests are dispatched on
 * their COMMAND value to per-device PairedDeviceConnectionStatusWatcher objects, the GBSPPManager
 * map, or app-level watchers, and most watcher calls are marshalled onto App.instance.Dispatcher.
 * lastDeviceIdManagerAskedToRelease links the incoming RELEASE_CONNECTION and CONNECT_TO_RFCOMM
 * requests to the answers ShouldConnectToDevice gives.
 */
using QuickControls.Connection;
using QuickControls.Connection.Communication;
using QuickControls.Common;
using Serilog;
using SPPMessageParser.SPPMessage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Devices.Enumeration;
using Windows.Foundation.Collections;
using Windows.Management.Deployment;
using Windows.System;
using Windows.UI.Core;

namespace QuickControls.AppService
{
    /// <summary>
    /// Serves as the IGBSPPMessageSender through SendMessage(GBSPPMessage), which wraps each SPP
    /// message in an app service request. The same connection also carries every other command this
    /// class sends or receives.
    /// </summary>
    internal class ManagerCommunicator : IGBSPPMessageSender
    {
        /// <summary>
        /// Replaced on every OpenConnection call and set to null when the service closes, so
        /// readers may find null or a connection that is still opening.
        /// </summary>
        public AppServiceConnection appServiceConnection;
        /// <summary>
        /// Raised with null event args when a COLOR_VALUE_CHANGED request arrives. Handlers run
        /// synchronously on the thread that is handling the request.
        /// </summary>
        public event EventHandler ThemePreferenceChanged;
        /// <summary>
        /// The logger is created on first use. With PublicationOnly, threads racing on that first
        /// access may each run the factory, but all of them get the single published result.
        /// </summary>
        private static readonly Lazy<ILogger> LazyAnotarLogger =
    new Lazy<ILogger>(Log.ForContext<ManagerCommunicator>, LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Set only by RELEASE_CONNECTION for a non-empty id, and reset to empty by
        /// CONNECT_TO_RFCOMM for that same id. While it holds an id, ShouldConnectToDevice answers
        /// false for that id without asking the service.
        /// </summary>
        private string lastDeviceIdManagerAskedToRelease = "";
        /// <summary>
        /// Runs once, before SharedInstance is first read. It creates the instance that the rest of
        /// the program shares.
        /// </summary>
        static ManagerCommunicator()
        {
            sharedInstance = new ManagerCommunicator();
        }

        /// <summary>
        /// Returns the instance built by the static constructor. The public constructor can still
        /// create other instances, and those would have their own connections and maps.
        /// </summary>
        public static ManagerCommunicator SharedInstance
        {
            get
            {
                return sharedInstance;
            }
        }

        private readonly object messageReceiverUpdateLock = new object();
        /// <summary>
        /// Starts as Unknown and is set back to Unknown when the service closes. It holds the last
        /// OpenAsync result, and every outgoing send checks it first.
        /// </summary>
        private AppServiceConnectionStatus connStatus = AppServiceConnectionStatus.Unknown;
        public Dictionary<string, string> containerAndIdDict = new Dictionary<string, string>();
        public ConcurrentDictionary<string, List<string>> nameAndIdDict = new ConcurrentDictionary<string, List<string>>();

        private static readonly ManagerCommunicator sharedInstance;

        /// <summary>
        /// Holds one watcher per device id. Entries are added with TryAdd inside a
        /// Dispatcher.Invoke, so two requests for the same id never create two registered watchers.
        /// </summary>
        internal ConcurrentDictionary<string, PairedDeviceConnectionStatusWatcher> deviceConnectionWatchers;

        /// <summary>
        /// A plain Dictionary that this class only reads, when it routes incoming SPP_MESSAGE
        /// payloads to the manager for each device id.
        /// </summary>
        public Dictionary<string, GBSPPManager> sppManagerDict = new Dictionary<string, GBSPPManager>();

        /// <summary>
        /// Only the watcher map is set up here. The connection is created later by OpenConnection.
        /// </summary>
        public ManagerCommunicator()
        {
            deviceConnectionWatchers = new ConcurrentDictionary<string, PairedDeviceConnectionStatusWatcher>();
        }

        /// <summary>
        /// Marks the connection unusable before disposing it, so sends that start now are skipped.
        /// It then clears the field and starts the background retry loop.
        /// </summary>
        private void AppServiceConnection_ServiceClosed(AppServiceConnection sender,
    AppServiceClosedEventArgs args)
        {
            connStatus = AppServiceConnectionStatus.Unknown;
            appServiceConnection?.Dispose();
            appServiceConnection = null;
            ReOpenConnection();
        }

        /// <summary>
        /// Starts a task that is not awaited and retries OpenConnection with no cap on the number
        /// of attempts. The loop ends only when an attempt returns Success.
        /// </summary>
        private void ReOpenConnection()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    if (await OpenConnection())
                    {
                        break;
                    }
                    // Waits one second between attempts. The debug entry is logged after each
                    // failed attempt.
                    await Task.Delay(1000);
                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                    {
                        LazyAnotarLogger.Value.ForContext("MethodName", "Void ReOpenConnection()").ForContext("LineNumber", 63).Debug("Reconnection attempt");
                    }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the service whether this process should connect to the device. Results: the id last
        /// released gives false; no connection that can be opened gives true; a send that throws
        /// gives false; a null response gives false; a null Message gives true; a missing
        /// CAN_CONNECT_DEVICE key gives true; a boxed bool gives that bool; any other value type
        /// gives false. For example, a reply of {CAN_CONNECT_DEVICE: "yes"} is not a bool and
        /// yields false.
        /// </summary>
        internal async Task<bool> ShouldConnectToDevice(string deviceId)
        {
            // This check comes before any connection work, so a released device is refused even
            // while the service is unreachable.
            if (lastDeviceIdManagerAskedToRelease.Equals(deviceId))
            {
                return false;
            }
            // Opens the connection on demand. If opening fails, the method returns true, so the
            // device may still connect without an answer from the service.
            if (appServiceConnection == null)
            {
                if (!(await OpenConnection()))
                {
                    return true;
                }
            }

            // The request carries the command and the device id. The reply is expected under the
            // same CAN_CONNECT_DEVICE key.
            ValueSet valueSet = new ValueSet();
            valueSet.Add("COMMAND", "CAN_CONNECT_DEVICE");
            valueSet.Add("DEVICE_BLUETOOTH_ADDRESS", deviceId);

            AppServiceResponse appServiceResponse;
            try
            {
                // If the field is null, the ?. operator yields a null task and awaiting it throws.
                // The catch below turns that into false, just as it does for a failed send.
                appServiceResponse = await appServiceConnection?.SendMessageAsync(valueSet);
            }
            catch (Exception ex)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Task<Boolean> ShouldConnectToDevice(String)").ForContext("LineNumber", 88).Error("AppServiceResponse " + ex.Message);
                }
                return false;
            }

            if (appServiceResponse == null)
            {
                return false;
            }
            if (appServiceResponse.Message == null)
            {
                return true;
            }
            // The service may reply without this key, and a missing key counts as permission to
            // connect.
            if (!appServiceResponse.Message.TryGetValue("CAN_CONNECT_DEVICE", out var shouldConnect))
            {
                return true;
            }

            if (shouldConnect is bool c)
            {
                return c;
            }
            return false;
        }

        /// <summary>
        /// Each call releases the previous connection with its handlers, then builds a new one and
        /// attaches them again. connStatus records the result of OpenAsync, which SendMessage and
        /// the Send* methods check before sending.
        /// </summary>
        internal async Task<bool> OpenConnection()
        {
            // Detaches the handlers from the old connection before disposing it, so that
            // connection's events no longer reach this instance.
            if (appServiceConnection != null)
            {
                appServiceConnection.RequestReceived -= AppServiceConnection_RequestReceived;
                appServiceConnection.ServiceClosed -= AppServiceConnection_ServiceClosed;
                appServiceConnection.Dispose();
            }
            // The package family name and the service name must match what the peer app declares,
            // or OpenAsync returns a status other than Success.
            appServiceConnection = new AppServiceConnection();
            appServiceConnection.PackageFamilyName = "SAMSUNGELECTRONICSCO.LTD.GalaxyBuds_3c1yjt4zspk6g";
            appServiceConnection.AppServiceName = "com.samsung.PairedDeviceIdProvider";
            // Both handlers are attached before OpenAsync, so requests or a close that come right
            // after opening are not missed.
            appServiceConnection.RequestReceived += AppServiceConnection_RequestReceived;
            appServiceConnection.ServiceClosed += AppServiceConnection_ServiceClosed;
            // A failed open leaves connStatus at a value other than Success. SendMessage and the
            // Send* methods then log and skip their sends until a later open succeeds.
            connStatus = await appServiceConnection.OpenAsync();

            return connStatus == AppServiceConnectionStatus.Success;
        }

        /// <summary>
        /// Returns an empty list when the send is skipped or fails, when Message is null, or when
        /// PAIRED_DEVICE_LIST is missing or not a string. Otherwise the string is read as a JSON
        /// array; for example, ["id1","id2"] gives a list of two ids.
        /// </summary>
        internal async Task<List<string>> RequestPairedDeviceIds()
        {
            // SendMessage returns object. The as cast keeps a null result null and leaves
            // deviceIds empty.
            AppServiceResponse pairedDeviceIdResponse = await SendMessage("COMMAND_GET_PAIRED_DEVICE_IDS") as AppServiceResponse;
            List<string> deviceIds = new List<string>();
            if (pairedDeviceIdResponse != null && pairedDeviceIdResponse.Message != null)
            {
                object obj;
                if (pairedDeviceIdResponse.Message.TryGetValue("PAIRED_DEVICE_LIST", out obj))
                {
                    if (obj != null)
                    {
                        string data = obj as string;
                        if (data != null)
                        {
                            deviceIds = (Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(data));
                        }
                    }
                }
            }
            return deviceIds;
        }

        /// <summary>
        /// Returns null without sending while the connection status is anything other than Success,
        /// and when the send fails. Callers must handle a null result.
        /// </summary>
        private async Task<object> SendMessage(string request)
        {
            if (this.connStatus != AppServiceConnectionStatus.Success)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Task<Object> SendMessage(String)").ForContext("LineNumber", 141).Error(string.Format("Conn status is {0}", this.connStatus));
                }
                return null;
            }
            // The request string becomes the only entry, under COMMAND. The raw AppServiceResponse
            // is returned for the caller to read.
            ValueSet valueSet = new ValueSet() { { "COMMAND", request } };
            try
            {
                return await this.appServiceConnection?.SendMessageAsync(valueSet);
            }
            catch (Exception ex)
            {
                // The connection can close or be dropped after the status check.
                LazyAnotarLogger.Value.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Handles every request the peer sends. The deferral keeps the request open across the
        /// awaits, and the finally block completes it on every path, including the early return.
        /// DEVICE_BLUETOOTH_ADDRESS is read once for all commands. A message without a string
        /// COMMAND goes to the else branch, which only registers watchers. Because this handler is
        /// async void, the outer catch is the last place where an exception can be caught.
        /// </summary>
        private async void AppServiceConnection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // This is taken before any await, because the platform treats the request as finished
            // once the handler first yields, unless a deferral is held.
            AppServiceDeferral messageDeferral = args.GetDeferral();
            ValueSet serviceResponse = args.Request.Message;
            // Stays empty if the key is missing, and becomes null if the value is not a string.
            // The IsNullOrEmpty checks below treat both the same way.
            string bluetoothDeviceId = string.Empty;
            try
            {
                if (serviceResponse == null)
                {
                    // A request with no message gets no response. The deferral is still completed
                    // by the finally block.
                    return;
                }
                object obj;
                if (serviceResponse.TryGetValue("DEVICE_BLUETOOTH_ADDRESS", out obj))
                {
                    bluetoothDeviceId = obj as string;
                }
                object command;
                if (serviceResponse.TryGetValue("COMMAND", out command) && command is string)
                {
                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                    {
                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 171).Debug("Message received: " + command);
                    }
                    switch (command as string)
                    {
                        // The MESSAGE value is a JSON-serialized GBSPPMessage, the same form
                        // SendMessage(GBSPPMessage) sends. The debug line shows the id as two hex
                        // digits, then the payload bytes. For example, id 0x61 with payload {1, 2}
                        // logs as "61-01-02".
                        case "SPP_MESSAGE":
                            if (serviceResponse.TryGetValue("MESSAGE", out var sppValue))
                            {
                                string sppMessage = sppValue as string;

                                if (sppMessage != null)
                                {
                                    if (!string.IsNullOrEmpty(bluetoothDeviceId))
                                    {
                                        GBSPPMessage sppMessageEntity = Newtonsoft.Json.JsonConvert.DeserializeObject<GBSPPMessage>(sppMessage);

                                        string received = bluetoothDeviceId + " " + sppMessageEntity.id.ToString("X2") + "-" + BitConverter.ToString(sppMessageEntity.payload);
                                        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                        {
                                            LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 197).Debug(received);
                                        }

                                        // When no manager exists for the id, a watcher is created
                                        // and started on the UI thread. Its connection is
                                        // released, and only then is the message delivered. If a
                                        // watcher for the id already exists, TryAdd fails and this
                                        // message is not delivered.
                                        if (!sppManagerDict.ContainsKey(bluetoothDeviceId))
                                        {
                                            if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                            {
                                                LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 200).Debug("sppManagerDict did not find deviceConnectionWatcher key");
                                            }
                                            // Dispatcher.Invoke blocks this handler until the UI
                                            // thread has run the delegate, so the response below
                                            // is sent after the watcher work is done.
                                            App.instance.Dispatcher.Invoke(() =>
                                            {
                                                if (deviceConnectionWatchers.TryAdd(bluetoothDeviceId, new PairedDeviceConnectionStatusWatcher(bluetoothDeviceId)))
                                                {
                                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                                    {
                                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 206).Debug("Successfully added bluetooth deviceID: " + bluetoothDeviceId + " in deviceConnectionWatchers");
                                                    }
                                                    deviceConnectionWatchers[bluetoothDeviceId].Start();
                                                    deviceConnectionWatchers[bluetoothDeviceId].ReleaseConnection(true);
                                                    sppManagerDict[bluetoothDeviceId].DidReceiveMessage(sppMessageEntity);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            sppManagerDict[bluetoothDeviceId].DidReceiveMessage(sppMessageEntity);
                                        }
                                    }
                                }
                            }
                            // A response goes out for every SPP_MESSAGE, even when MESSAGE or the
                            // device id is missing or the message was not delivered.
                            await args.Request.SendResponseAsync(null);
                            break;

                        // Connecting clears the release marker for this id, so
                        // ShouldConnectToDevice stops refusing it. A device without a watcher is
                        // only logged, and a response is still sent.
                        case "CONNECT_TO_RFCOMM":
                            {
                                if (!string.IsNullOrEmpty(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 224).Debug("deviceToConnect: " + bluetoothDeviceId);
                                    }
                                    if (lastDeviceIdManagerAskedToRelease.Equals(bluetoothDeviceId))
                                    {
                                        lastDeviceIdManagerAskedToRelease = string.Empty;
                                    }
                                    if (deviceConnectionWatchers.ContainsKey(bluetoothDeviceId))
                                    {
                                        App.instance.Dispatcher.Invoke(() =>
                                        {
                                            // The RFCOMM connect runs on the UI thread, like the
                                            // other watcher calls this handler makes through the
                                            // dispatcher.
                                            deviceConnectionWatchers[bluetoothDeviceId].ConnectToRfComm();
                                        });
                                    }
                                    else
                                    {
                                        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                        {
                                            LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 236).Error("deviceConnectionWatchers does not have " + bluetoothDeviceId);
                                        }
                                    }
                                }
                                await args.Request.SendResponseAsync(null);
                                break;
                            }

                        // Touch-control toggles take priority. When TOUCH_CONTROLS_TOGGLED holds a
                        // byte array, only that update runs and the response is sent at once.
                        // Otherwise NOISE_CONTROLS_CHANGED is checked. An unknown device breaks
                        // out before any response is sent.
                        case "UI_UPDATE":
                            {
                                if (!deviceConnectionWatchers.ContainsKey(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 244).Error("deviceConnectionWatchers does not have " + bluetoothDeviceId);
                                    }
                                    break;
                                }

                                if (serviceResponse.TryGetValue("TOUCH_CONTROLS_TOGGLED", out var touchControl))
                                {
                                    byte[] _touchControlStates = touchControl as byte[];
                                    if (_touchControlStates != null)
                                    {
                                        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                        {
                                            LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 249).Debug(string.Format("deviceID: {0}, touchControlState {1}", bluetoothDeviceId, _touchControlStates));
                                        }
                                        App.instance.Dispatcher.Invoke(() =>
                                        {
                                            deviceConnectionWatchers[bluetoothDeviceId].UpdateTouchControlsTS(_touchControlStates);
                                        });
                                        await args.Request.SendResponseAsync(null);
                                        break;
                                    }
                                }

                                // The value must be a boxed byte. A boxed int with the same number
                                // fails the pattern and is skipped, and a response is still sent.
                                if (serviceResponse.TryGetValue("NOISE_CONTROLS_CHANGED", out var noiseControl) && noiseControl is byte _noiseControlState)
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 254).Debug(string.Format("deviceID: {0}, noiseControlState {1}", bluetoothDeviceId, _noiseControlState));
                                    }
                                    App.instance.Dispatcher.Invoke(() =>
                                    {
                                        deviceConnectionWatchers[bluetoothDeviceId].UpdateNoiseControls(_noiseControlState);
                                    });
                                }
                                await args.Request.SendResponseAsync(null);
                                break;
                            }

                        // Needs a non-empty device id, an existing watcher and a bool STATE. Any
                        // check that fails logs and breaks before a response is sent. This watcher
                        // call runs on the request thread, not through the dispatcher.
                        case "SINGLE_BUD_NC_STATE_UPDATE":
                            {
                                if (string.IsNullOrEmpty(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 262).Error("DEVICE_BLUETOOTH_ADDRESS is not received or not string");
                                    }
                                    break;
                                }
                                if (!deviceConnectionWatchers.ContainsKey(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 267).Error("deviceConnectionWatchers does not have " + bluetoothDeviceId);
                                    }
                                    break;
                                }

                                object singleBudNc;
                                bool singleBudNcState;
                                // Only a boxed bool is accepted. A string such as "true" goes to
                                // the error branch.
                                if (serviceResponse.TryGetValue("STATE", out singleBudNc) && singleBudNc is bool)
                                {
                                    singleBudNcState = (bool)singleBudNc;
                                }
                                else
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 272).Error("STATE is not received or not bool");
                                    }
                                    break;
                                }

                                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                {
                                    LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 276).Debug(string.Format("deviceID: {0}, singleBudNcState: {1}", bluetoothDeviceId, singleBudNcState));
                                }
                                deviceConnectionWatchers[bluetoothDeviceId].UpdateSingleBudNcState(singleBudNcState);
                                await args.Request.SendResponseAsync(null);
                                break;
                            }

                        // Only raises the event. Reading the new color is left to the event's
                        // subscribers.
                        case "COLOR_VALUE_CHANGED":
                            {
                                ThemePreferenceChanged?.Invoke(this, null);
                                await args.Request.SendResponseAsync(null);
                                break;
                            }

                        // Forwards a device watcher event to an app-level watcher. KIND is JSON
                        // for a DeviceWatcherEventKind, such as "\"Add\"" or a number. A type of
                        // "BT" goes to deviceGetter, and every other type string goes to
                        // leConnWatcher. No path in this case sends a response.
                        case "DEVICE_WATCHER_TRIGGER_DETAILS":
                            {
                                if (!(serviceResponse.TryGetValue("DEVICE_WATCHER_TYPE", out object type) && type is string watcherType))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 322).Error("Type of Watcher not found");
                                    }
                                    break;
                                }

                                if (!serviceResponse.TryGetValue("KIND", out var value))
                                {
                                    break;
                                }
                                if (!(value is string kindJson))
                                {
                                    break;
                                }
                                // If kindJson cannot be parsed, the exception reaches the outer
                                // catch, which logs it and sends an empty response.
                                var kind = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceWatcherEventKind>(kindJson);
                                if (watcherType == "BT")
                                {
                                    App.instance.deviceGetter.UpdateReceived(kind, bluetoothDeviceId);
                                }
                                else
                                {
                                    App.instance.leConnWatcher.UpdateReceived(kind, bluetoothDeviceId);
                                }
                                break;
                            }

                        // Requires a non-empty id and an existing watcher. The removal runs on the
                        // request thread, and the response is sent after it returns.
                        case "REMOVE_DEVICE_FROM_PAIRED_LIST":
                            {
                                if (string.IsNullOrEmpty(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 287).Error("DEVICE_BLUETOOTH_ADDRESS is not received or not string");
                                    }
                                    break;
                                }

                                if (!deviceConnectionWatchers.ContainsKey(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 292).Error("deviceConnectionWatchers does not have " + bluetoothDeviceId);
                                    }
                                    break;
                                }

                                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                {
                                    LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 296).Debug("deviceID to be removed: " + bluetoothDeviceId);
                                }
                                deviceConnectionWatchers[bluetoothDeviceId].RemoveDeviceFromComputer();
                                await args.Request.SendResponseAsync(null);
                                break;
                            }

                        // Awaits the BLE connect for this id and returns its bool to the peer
                        // under "result". Missing ids or watchers break before any response is
                        // sent.
                        case "CONNECT_LE":
                            {
                                if (string.IsNullOrEmpty(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 303).Error("DEVICE_BLUETOOTH_ADDRESS is not received or not string");
                                    }
                                    break;
                                }

                                if (!deviceConnectionWatchers.ContainsKey(bluetoothDeviceId))
                                {
                                    if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                    {
                                        LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 308).Error("deviceConnectionWatchers does not have " + bluetoothDeviceId);
                                    }
                                    break;
                                }

                                bool result = await deviceConnectionWatchers[bluetoothDeviceId].communicationManager.bLEConnector.ConnectBleDevicesFor(bluetoothDeviceId);
                                await args.Request.SendResponseAsync(new ValueSet()
                                {
                                    {"result", result }
                                });
                                break;
                            }

                        // Replies with the value that PauseMediaIfPlaying returned, under
                        // PAUSE_WINDOWS_MEDIA_RESULT.
                        case "PAUSE_WINDOWS_MEDIA":
                            {
                                var mediaPauseResult = MediaPausingClass.PauseMediaIfPlaying();
                                await args.Request.SendResponseAsync(new ValueSet()
                                {
                                    {"PAUSE_WINDOWS_MEDIA_RESULT", mediaPauseResult }
                                });
                                break;
                            }

                        // Records the id before looking up the watcher, so ShouldConnectToDevice
                        // refuses the device even when no watcher exists yet. An existing watcher
                        // releases its connection on the UI thread.
                        case "RELEASE_CONNECTION":
                            {
                                if (!string.IsNullOrEmpty(bluetoothDeviceId))
                                {
                                    lastDeviceIdManagerAskedToRelease = bluetoothDeviceId;
                                    if (deviceConnectionWatchers.ContainsKey(bluetoothDeviceId))
                                    {
                                        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                        {
                                            LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 181).Error("Need to release " + bluetoothDeviceId);
                                        }
                                        App.instance.Dispatcher.Invoke(() =>
                                        {
                                            deviceConnectionWatchers[bluetoothDeviceId].ReleaseConnection(true);
                                        });
                                    }
                                    else
                                    {
                                        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                                        {
                                            LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 186).Error("deviceConnectionWatchers does not have " + bluetoothDeviceId);
                                        }
                                    }
                                }
                                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                {
                                    LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 189).Debug("Release Connection Call Completed.");
                                }
                                await args.Request.SendResponseAsync(null);
                                break;
                            }

                        // Replies with whether the package looked up in GetApp is installed for
                        // the current user.
                        case "SAMSUNG_SETTINGS_EXIST":
                            {
                                bool exist = SamsungSettingsExist();
                                await args.Request.SendResponseAsync(new ValueSet()
                                {
                                    {"SAMSUNG_SETTINGS_EXIST_RESULT", exist}
                                });
                                break;
                            }
                    }
                }
                else
                {
                    // Handles requests without a string COMMAND. A string address for a device
                    // with no watcher creates one, starts it and releases its connection, then
                    // sends a response. Any other such message gets no response.
                    if (serviceResponse.TryGetValue("DEVICE_BLUETOOTH_ADDRESS", out var address) && address is string _deviceId && !deviceConnectionWatchers.ContainsKey(_deviceId))
                    {
                        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                        {
                            LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 344).Debug(string.Format("Adding {0} to watchlist", address));
                        }
                        App.instance.Dispatcher.Invoke(() =>
                        {
                            // ContainsKey was checked off the UI thread, so TryAdd rechecks. Only
                            // one request can start a watcher for a given id.
                            if (deviceConnectionWatchers.TryAdd(_deviceId, new PairedDeviceConnectionStatusWatcher(_deviceId)))
                            {
                                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                                {
                                    LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 350).Debug("Successfully added bluetooth deviceID: " + bluetoothDeviceId + " in deviceConnectionWatchers");
                                }
                                deviceConnectionWatchers[_deviceId].Start();
                                deviceConnectionWatchers[_deviceId].ReleaseConnection(true);
                            }
                        });
                        await args.Request.SendResponseAsync(null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a case, including JSON parsing or a missing dictionary entry,
                // is logged, and an empty response is sent.
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Void AppServiceConnection_RequestReceived(AppServiceConnection, AppServiceRequestReceivedEventArgs)").ForContext("LineNumber", 362).Error(ex.Message);
                }
                await args.Request.SendResponseAsync(null);
            }
            finally
            {
                // Runs on every path, so the platform can finish the request even after an early
                // return or a break that sent no response.
                messageDeferral?.Complete();
            }
        }

        /// <summary>
        /// The send is started but not awaited. Its result and any failure are not observed here.
        /// The message is JSON-serialized under MESSAGE, the same form the SPP_MESSAGE receive path
        /// parses. A status other than Success drops the message after logging it.
        /// </summary>
        public void SendMessage(GBSPPMessage message)
        {
            if (this.connStatus != AppServiceConnectionStatus.Success)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Void SendMessage(GBSPPMessage)").ForContext("LineNumber", 375).Error(string.Format("Conn status is {0}", this.connStatus));
                }
            }
            else
            {
                ValueSet valueSet = new ValueSet()
        {
          {
            "COMMAND",
            "SPP_MESSAGE"
          },
          {
            "MESSAGE",
            Newtonsoft.Json.JsonConvert.SerializeObject(message)
          }
        };
                appServiceConnection?.SendMessageAsync(valueSet);
            }
        }

        /// <summary>
        /// Reports a noise-control change to the peer using the same UI_UPDATE keys this class
        /// accepts on receive. Because this is async void, the catch below keeps a failed send from
        /// escaping.
        /// </summary>
        internal async void SendNoiseControlUIUpdateMessage(byte noiseControl, string deviceId)
        {
            if (this.connStatus != AppServiceConnectionStatus.Success)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Void SendNoiseControlUIUpdateMessage(Byte, String)").ForContext("LineNumber", 391).Error(string.Format("Conn status is {0}", this.connStatus));
                }
            }
            else
            {
                ValueSet valueSet = new ValueSet()
        {
          {
            "COMMAND",
            "UI_UPDATE"
          },
          {
            "DEVICE_BLUETOOTH_ADDRESS",
            deviceId
          },
          {
            "NOISE_CONTROLS_CHANGED",
            noiseControl
          }
        };
                // The connection can close or be dropped after the status check; the failed
                // send is logged, as an exception here would end the process.
                try
                {
                    await appServiceConnection?.SendMessageAsync(valueSet);
                }
                catch (Exception ex)
                {
                    LazyAnotarLogger.Value.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// The broadcast type is sent as its int value under UPDATE. For example, an enum member
        /// with value 2 is sent as 2.
        /// </summary>
        internal async void SendModernStandbyUpdate(PowerBroadcastType broadcastType)
        {
            if (connStatus != AppServiceConnectionStatus.Success)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Void SendModernStandbyUpdate(PowerBroadcastType)").ForContext("LineNumber", 407).Error(string.Format("Conn status is {0}", this.connStatus));
                }
            }
            else
            {
                ValueSet valueSet = new ValueSet()
        {
          {
            "COMMAND",
            "MODERN_STANDBY_UPDATE"
          },
          {
            "UPDATE",
            (int) broadcastType
          }
        };
                try
                {
                    await appServiceConnection?.SendMessageAsync(valueSet);
                }
                catch (Exception ex)
                {
                    LazyAnotarLogger.Value.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends only the command, with no payload. Like the other Send* methods, it logs and skips
        /// the send when connStatus is not Success.
        /// </summary>
        internal async void SendSettingsConnectedBudsListCompleted()
        {
            if (connStatus != AppServiceConnectionStatus.Success)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Void SendSettingsConnectedBudsListCompleted()").ForContext("LineNumber", 421).Error(string.Format("Conn status is {0}", this.connStatus));
                }
            }
            else
            {
                ValueSet valueSet = new ValueSet()
        {
          {
            "COMMAND",
            "SETTINGS_CONNECTED_BUDS_LIST_COMPLETED"
          }
        };
                try
                {
                    await appServiceConnection?.SendMessageAsync(valueSet);
                }
                catch (Exception ex)
                {
                    LazyAnotarLogger.Value.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the first installed package that matches the string, or null when none matches
        /// or the lookup throws. With this two-argument overload, the string is read as a package
        /// family name, and the empty user id means the current user.
        /// </summary>
        public Package GetApp()
        {
            Package package = null;
            try
            {
                string packageFullName = "SAMSUNGELECTRONICSCO.LTD.SamsungSettings1.5_3c1yjt4zspk6g";
                PackageManager packageManager = new PackageManager();
                package = packageManager.FindPackagesForUser(string.Empty, packageFullName).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Package GetApp()").ForContext("LineNumber", 443).Error(ex.Message);
                }
            }
            return package;
        }

        /// <summary>
        /// True only when GetApp found a package. A failed lookup counts as not installed.
        /// </summary>
        public bool SamsungSettingsExist()
        {
            Package package = GetApp();
            return package != null;
        }
    }
}
