/*
 * Listens for extended status messages from the SPP manager, decodes them, and sorts the device
 * into an ignore list or a supported list by its model byte. For a supported model it raises the
 * completion event, passes the model to the parsing listener, and then hands placement, battery,
 * noise and touch state to the state receiver in that order. For any other model it raises the
 * same event, logs, and drops the socket. deviceId, commManager and dataParsingFinished are fields
 * read on each message, so they must be assigned before the first extended status arrives.
 */
using System;
using System.Threading;

using Serilog;

using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Common;
using QuickControls.Features.Interfaces;
using QuickControls.Features.TouchControl;
using QuickControls.Features.LightingSync;
using QuickControls.Features.StatusUpdate;
using SPPMessageParser.SPPMessage;


namespace QuickControls.Features.ExtendedStatus
{
    public class ExtendedStatusUpdateManager
    {
        /// <summary>
        /// Static, so one subscription hears completions from every manager instance; the sender is
        /// always null and the argument is the device id.
        /// </summary>
        public static event EventHandler<string> DeviceConnectionProcessCompletedEvent;

        /// <summary>
        /// PublicationOnly lets racing threads each build a logger, but only the first one finished
        /// is kept and returned.
        /// </summary>
        private static System.Lazy<Serilog.ILogger> LazyAnotarLogger = new System.Lazy<Serilog.ILogger>(() => Serilog.Log.ForContext<ExtendedStatusUpdateManager>(), LazyThreadSafetyMode.PublicationOnly);

        private IDeviceStateReceiver deviceStateReceiver;
        internal IDataParsingFinished dataParsingFinished;
        private GBSPPManager sppManager;
        /// <summary>
        /// Overwritten on every extended status message, and set to null when the payload is
        /// missing.
        /// </summary>
        internal ExtendedStatusUpdateEntity extendedStatus;
        public BudsCommunicationManager commManager = null;
        public string deviceId = string.Empty;

        public ExtendedStatusUpdateManager(IDeviceStateReceiver deviceStateReceiver, GBSPPManager sppManager)
        {
            this.deviceStateReceiver = deviceStateReceiver;
            this.sppManager = sppManager;

            // The subscription delivers every received message to this handler, so the handler
            // filters by id first.
            this.sppManager.ReceivedMessage += ExtendedStatusUpdateManager_messageReceived;
        }

        public void ExtendedStatusUpdateManager_messageReceived(GBSPPMessage message)
        {
            if (message.id != (byte)GBSPPMessage.GBSPPMessageId.EXTENDED_STATUS)
            {
                return;
            }

            // A new converter per message carries no decoded state between messages.
            ExtendedStatusUpdatedConverter extendedStatusUpdateConvertor = new ExtendedStatusUpdatedConverter(message);
            extendedStatus = extendedStatusUpdateConvertor.ToEntity();

            if (extendedStatus == null)
            {
                return;
            }

            // Eleven models pass. Any other model byte, including one with no named enum member,
            // takes the ignore path.
            if (extendedStatus.earbudType != GBWearableDeviceType.Bean
                && extendedStatus.earbudType != GBWearableDeviceType.Attic
                && extendedStatus.earbudType != GBWearableDeviceType.Berry
                && extendedStatus.earbudType != GBWearableDeviceType.Zenith
                && extendedStatus.earbudType != GBWearableDeviceType.Pearl
                && extendedStatus.earbudType != GBWearableDeviceType.Jelly
                && extendedStatus.earbudType != GBWearableDeviceType.Paran
                && extendedStatus.earbudType != GBWearableDeviceType.Piano
                && extendedStatus.earbudType != GBWearableDeviceType.Gemstone
                && extendedStatus.earbudType != GBWearableDeviceType.Handel
                && extendedStatus.earbudType != GBWearableDeviceType.Bach
                )
            {
                Storage.AddToIgnoreList(deviceId, extendedStatus.earbudType);
                DeviceConnectionProcessCompletedEvent?.Invoke(null, deviceId);
                LazyAnotarLogger.Value.ForContext(propertyName: "MethodName", value: "Void ExtendedStatusUpdateManager_messageReceived(GBSPPMessage)", destructureObjects: false).ForContext(propertyName: "LineNumber", value: 51, destructureObjects: false).Debug("Adding " + deviceId + " to ignore list");
                // The socket is disconnected only when a communication manager was assigned.
                if (commManager != null)
                {
                    commManager.DisconnectSocket();
                }
                return;
            }

            Storage.AddToSupportedDeviceList(deviceId, extendedStatus.earbudType);
            DeviceConnectionProcessCompletedEvent?.Invoke(null, deviceId);
            // The parsing listener gets the model before the state receiver gets any values.
            dataParsingFinished?.DidFinishParsingData(extendedStatus.earbudType);

            deviceStateReceiver?.DidReceivePlacementStatus(extendedStatus.placementStatusLeft, extendedStatus.placementStatusRight);

            deviceStateReceiver?.DidReceiveBatteryStatus(extendedStatus.batteryStatus);
            deviceStateReceiver?.DidReceiveNoiseControlState(extendedStatus.noiseControls);
            deviceStateReceiver?.DidReceiveTouchControls(extendedStatus.touchControls);
        }
    }
}
