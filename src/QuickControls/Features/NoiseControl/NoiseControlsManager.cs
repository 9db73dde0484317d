/*
 * Carries noise control mode between the SPP manager and the state receiver. Updates arriving
 * under either the regular or the Bean message id are decoded the same way. Outgoing modes are
 * sent under an id chosen from the device type. When the receiver is null, the null-conditional
 * call skips the decoding as well.
 */
using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Features.Interfaces;
using QuickControls.Features.ExtendedStatus;
using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.NoiseControl
{
    public class NoiseControlsManager
    {
        private IDeviceStateReceiver deviceStateReceiver;
        internal IDataParsingFinished dataParsingFinished;
        private GBSPPManager sppManager;

        public NoiseControlsManager(IDeviceStateReceiver deviceStateReceiver, GBSPPManager sppManager)
        {
            this.deviceStateReceiver = deviceStateReceiver;
            this.sppManager = sppManager;

            this.sppManager.ReceivedMessage += DidReceiveMessage;
        }

        public void DidReceiveMessage(GBSPPMessage message)
        {
            // Both ids go through the same decoder, which reads only the first payload byte.
            if (message.id == (byte)GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_UPDATE
                    || message.id == (byte)GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_UPDATE_BEAN)
            {
                GBNoiseControlsUpdateMessageConverter noise = new GBNoiseControlsUpdateMessageConverter(message);
                deviceStateReceiver?.DidReceiveNoiseControlState(noise.ToEntity());
            }
        }

        public void SendEntity(NoiseControls entity, GBWearableDeviceType deviceType)
        {
            var convertor = new NoiseControlsSetMessageConverter(entity);
            // The device type selects only the message id; the payload is the same single byte.
            GBSPPMessage gBSPPMessage = convertor.ToRequestMessage(deviceType);
            if (gBSPPMessage != null)
            {
                sppManager.SendMessage(gBSPPMessage);
            }
        }
    }
}
