/*
 * Converts lighting sync settings in both directions. An entity becomes a one-byte LIGHTING_SYNC
 * request, and a received message yields its first payload byte as the sync type. Each constructor
 * fills only one side, so each instance serves one direction.
 */
using QuickControls.Entity;
using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.LightingSync
{
    public class LightingSyncConverter
    {
        private GBSPPMessage message;
        private LightingSyncEntity entity;

        public LightingSyncConverter(GBSPPMessage message)
        {
            this.message = message;
        }

        public LightingSyncConverter(LightingSyncEntity entity)
        {
            this.entity = entity;
        }

        /// <summary>
        /// Returns null whenever no entity was supplied, which includes every instance built from a
        /// message.
        /// </summary>
        private GBSPPMessage ToMessage()
        {
            GBSPPMessage gBSPPMessage = new GBSPPMessage();

            if (entity == null)
            {
                return null;
            }
            gBSPPMessage.payload = new byte[]
            {   (byte)entity.lightingSyncType
            };

            return gBSPPMessage;
        }

        public GBSPPMessage ToRequestMessage()
        {
            GBSPPMessage gBSPPMessage = ToMessage();
            if (gBSPPMessage == null)
                return null;

            // The id and request type are set only after the payload exists.
            gBSPPMessage.id = (byte)GBSPPMessage.GBSPPMessageId.LIGHTING_SYNC;
            gBSPPMessage.type = GBSPPMessageType.Request;
            return gBSPPMessage;
        }

        /// <summary>
        /// Needs the message constructor and a payload of at least one byte. The byte is cast
        /// without a range check.
        /// </summary>
        public LightingSyncType GetLightingSyncValue()
        {
            return (LightingSyncType)this.message.payload[0];
        }
    }
}
