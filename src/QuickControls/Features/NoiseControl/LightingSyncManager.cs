/*
 * Carries lighting sync between the SPP manager and the state receiver. Incoming LIGHTING_SYNC
 * messages are decoded to a sync type and forwarded. Outgoing entities are encoded into request
 * messages and sent. The constructor subscribes to every received message, so the handler filters
 * by id.
 */
using Serilog;

using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Features.ExtendedStatus;
using QuickControls.Features.Interfaces;
using QuickControls.Features.LightingSync;

using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.NoiseControl
{
    public class LightingSyncManager
    {
        private IDeviceStateReceiver deviceStateReceiver;
        internal IDataParsingFinished dataParsingFinished;
        private GBSPPManager sppManager;


        public LightingSyncManager(IDeviceStateReceiver deviceStateReceiver, GBSPPManager sppManager)
        {
            this.deviceStateReceiver = deviceStateReceiver;
            this.sppManager = sppManager;

            this.sppManager.ReceivedMessage += DidReceiveMessage;
        }

        public void DidReceiveMessage(GBSPPMessage message)
        {
            if (message.id == (byte)GBSPPMessage.GBSPPMessageId.LIGHTING_SYNC)
            {
                LightingSyncConverter lightingSyncUpdatedConvertor = new LightingSyncConverter(message);
                // The receiver gets payload byte 0 cast to the enum, with no range check.
                LightingSyncType syncType = lightingSyncUpdatedConvertor.GetLightingSyncValue();
                deviceStateReceiver?.DidReceiveLightingState(syncType);
            }
        }

        public void SendEntity(LightingSyncEntity entity)
        {
            var convertor = new LightingSyncConverter(entity);
            GBSPPMessage gBSPPMessage = convertor.ToRequestMessage();
            // A null entity yields no message, so nothing is sent.
            if (gBSPPMessage != null)
            {
                sppManager.SendMessage(gBSPPMessage);
            }
        }

    }
}
