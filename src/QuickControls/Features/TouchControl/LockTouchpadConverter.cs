/*
 * Builds a TOUCHPAD_LOCK message from TouchControls for a given model. Bean and Attic get only the
 * lock state as a single byte. Every other model gets seven bytes, one per setting, rather than
 * the bitmask that the extended status message reports. No message is built without an entity.
 */
using QuickControls.Entity;
using QuickControls.Connection.Communication;

using SPPMessageParser.SPPMessage;
using QuickControls.Features.ExtendedStatus;

namespace QuickControls.Features.TouchControl
{
    public class LockTouchpadConverter
    {
        public SPPMessageParser.SPPMessage.GBSPPMessage message;
        public Entity.TouchControls entity;

        public LockTouchpadConverter(Entity.TouchControls _entity)
        {
            entity = _entity;
        }

        private LockTouchpadConverter(SPPMessageParser.SPPMessage.GBSPPMessage _message)
        {
            message = _message;
        }

        public LockTouchpadConverter()
        {
            entity = null;
            message = null;
        }
        /// <summary>
        /// The id is set before the entity check, but a null entity still returns null rather than
        /// this partly built message.
        /// </summary>
        public GBSPPMessage ToMessage(GBWearableDeviceType gBWearableDeviceType)
        {
            GBSPPMessage gBSPPMessage = new GBSPPMessage();

            gBSPPMessage.id = (byte)GBSPPMessage.GBSPPMessageId.TOUCHPAD_LOCK;

            if (entity != null)
            {
                switch (gBWearableDeviceType)
                {
                    case GBWearableDeviceType.Bean:
                    case GBWearableDeviceType.Attic:
                        gBSPPMessage.payload = new byte[] { (byte)entity.touchControlState };
                        break;
                    default:
                        {
                            // The byte order is fixed: lock state, tap, double tap, triple tap,
                            // touch and hold, then the two call gestures. Each is the setting's
                            // enum value cast to a byte.
                            byte[] data =
                            {
                            (byte)entity.touchControlState,
                            (byte)entity.TapOn,
                            (byte)entity.DoubleTapOn,
                            (byte)entity.TripleTapOn,
                            (byte)entity.TouchAndHoldOn,
                            (byte)entity.DoubleTapOnForCalls,
                            (byte)entity.TouchAndHoldOnForCalls
                        };
                            gBSPPMessage.payload = data;
                        }
                        break;
                }
                return gBSPPMessage;
            }

            return null;
        }
    }
}
