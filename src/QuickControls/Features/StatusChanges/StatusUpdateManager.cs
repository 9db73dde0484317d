/*
 * Handles STATUS_UPDATE messages from the SPP manager. It decodes battery and placement with
 * StatusUpdateConverter and passes both to the state receiver, placement first. Unlike the
 * extended status path, it reports no noise or touch state and changes no device lists.
 */
using System;

using QuickControls.Features.Interfaces;
using QuickControls.Features.StatusUpdate;
using QuickControls.Connection.Communication;
using QuickControls.Entity;

using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.StatusChanges
{
    public class StatusUpdateManager
    {
        private IDeviceStateReceiver statusReceiver;
        private event GBSPPManager.MessageDelegate messageReceived;

        public StatusUpdateManager(IDeviceStateReceiver batteryStatusReceiver, GBSPPManager sppManager)
        {
            statusReceiver = batteryStatusReceiver;

            sppManager.ReceivedMessage += SppManager_ReceivedMessage;
        }

        public void SppManager_ReceivedMessage(GBSPPMessage message)
        {
            if (message.id != (byte)GBSPPMessage.GBSPPMessageId.STATUS_UPDATE)
            {
                return;
            }

            StatusUpdateConverter statusUpdateConverter = new StatusUpdateConverter(message);
            GBBatteryStatus battery = statusUpdateConverter.GetBatteryStatus();
            // Item1 is the left bud and Item2 the right, taken from the high and low nibbles.
            Tuple<GBPlacementStatus, GBPlacementStatus> placement = statusUpdateConverter.GetPlacementStatus();

            statusReceiver?.DidReceivePlacementStatus(placement.Item1, placement.Item2);
            statusReceiver?.DidReceiveBatteryStatus(battery);
        }
    }
}
