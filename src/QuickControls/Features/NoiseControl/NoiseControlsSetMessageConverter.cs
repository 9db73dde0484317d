/*
 * Encodes a NoiseControls entity as a one-byte set request. It picks the Bean-specific id for Bean
 * and the regular id for every other model.
 */
using SPPMessageParser.SPPMessage;
using QuickControls.Entity;
using QuickControls.Common;


namespace QuickControls.Features.NoiseControl
{
    public class NoiseControlsSetMessageConverter
    {
        private NoiseControls entity;
        public NoiseControlsSetMessageConverter(NoiseControls entity)
        {
            this.entity = entity;
        }

        private GBSPPMessage ToMessage()
        {
            GBSPPMessage gBSPPMessage = new GBSPPMessage();

            // A null entity produces no message, and ToRequestMessage passes that null on to the
            // caller.
            if (entity == null)
            {
                return null;
            }

            gBSPPMessage.payload = new byte[]
                {
                    (byte)entity.noiseControlType
                };
            return gBSPPMessage;
        }

        public GBSPPMessage ToRequestMessage(GBWearableDeviceType deviceType)
        {

            GBSPPMessage gBSPPMessage = ToMessage();
            if (gBSPPMessage == null)
            {
                return null;
            }

            // For example, Bean gives NOISE_CONTROL_SET_BEAN, while Berry or Zenith gives
            // NOISE_CONTROL_SET.
            gBSPPMessage.id = (byte)(deviceType == GBWearableDeviceType.Bean ? GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_SET_BEAN : GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_SET);
            gBSPPMessage.type = GBSPPMessageType.Request;

            return gBSPPMessage;
        }
    }
}
