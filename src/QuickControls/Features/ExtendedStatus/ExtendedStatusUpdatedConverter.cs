/*
 * Decodes the payload of an extended status message into an ExtendedStatusUpdateEntity by reading
 * fixed byte offsets. Model, battery levels, noise mode and placement each come from single bytes.
 * The touchpad byte yields both a lock state and six gesture flags. A single-bud noise control
 * flag is read at a model-dependent offset, and for Attic and Berry only above a set revision. An
 * instance wraps one message and builds a fresh entity on each ToEntity call.
 */
using QuickControls.Entity;
using QuickControls.Connection.Communication;

using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.ExtendedStatus
{
    public class ExtendedStatusUpdatedConverter
    {
        /// <summary>
        /// Please refer to the extended status update packet spec 
        /// </summary>

        private GBSPPMessage message;
        private ExtendedStatusUpdateEntity entity;
        public ExtendedStatusUpdatedConverter(GBSPPMessage _message)
        {
            this.message = _message;
        }

        /// <summary>
        /// These are all byte offsets into the payload. ATTIC_SINGLE_BUD_NC and
        /// BERRY_OR_ZENITH_SINGLE_BUD_NC are offsets as well, 32 and 28, not bit masks.
        /// </summary>
        const byte MSG_REV = 0;
        const byte BUD_TYPE_INDEX = 1;
        const byte LEFT_BUD_CHARGE_INDEX = 2;
        const byte RIGHT_BUD_CHARGE_INDEX = 3;
        const byte WEARING_DETECTION_INDEX = 6;
        const byte CRADLE_BUD_CHARGE_INDEX = 7;
        const byte NOISE_CONTROLS_INDEX = 12;
        const byte TOUCHPAD_LOCK_STATUS_INDEX = 10;
        const byte ATTIC_SINGLE_BUD_NC = 0x20;
        const byte BERRY_OR_ZENITH_SINGLE_BUD_NC = 0x1C;

        public ExtendedStatusUpdateEntity ToEntity()
        {
            // A null payload yields null, which the manager treats as nothing to report. A
            // non-null payload must reach offset 12, and offset 28 or 32 where the single-bud flag
            // is read; otherwise indexing throws IndexOutOfRangeException.
            if (message.payload == null)
            {
                return null;
            }

            entity = new ExtendedStatusUpdateEntity();

            // The model byte is cast without a range check, so unknown values pass on to the
            // manager's ignore path.
            this.entity.earbudType = (GBWearableDeviceType)message.payload[BUD_TYPE_INDEX];
            this.entity.batteryStatus.leftBudCharge = message.payload[LEFT_BUD_CHARGE_INDEX];
            this.entity.batteryStatus.rightBudCharge = message.payload[RIGHT_BUD_CHARGE_INDEX];
            this.entity.batteryStatus.cradleCharge = message.payload[CRADLE_BUD_CHARGE_INDEX];
            this.entity.noiseControls.noiseControlType = (NoiseControlType)message.payload[NOISE_CONTROLS_INDEX];

            if (entity.earbudType != GBWearableDeviceType.Bean &&
                entity.earbudType != GBWearableDeviceType.Attic
            )
            {
                // On types with gesture flags bit 7 alone is the lock flag. For example, 0x8C
                // gives locked, with the double- and single-tap flags set.
                this.entity.touchControls.touchControlState = (message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x80) == 0x80 ? TouchControlType.On : TouchControlType.Off;
            }
            else
            {
                // Bean and Attic carry the lock state alone, as LockTouchpadConverter sends it.
                this.entity.touchControls.touchControlState = (TouchControlType)message.payload[TOUCHPAD_LOCK_STATUS_INDEX];
            }

            // These six tests run for every model, Bean and Attic included. For example, a byte of
            // 0x35 turns DoubleTapOn, TouchAndHoldOn, DoubleTapOnForCalls and
            // TouchAndHoldOnForCalls On, and leaves TapOn and TripleTapOn Off.
            this.entity.touchControls.TapOn = ((message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x08) == 0x08 ? (TouchControlType.On) : (TouchControlType.Off));
            this.entity.touchControls.DoubleTapOn = ((message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x04) == 0x04 ? (TouchControlType.On) : (TouchControlType.Off));
            this.entity.touchControls.TripleTapOn = ((message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x02) == 0x02 ? (TouchControlType.On) : (TouchControlType.Off));
            this.entity.touchControls.TouchAndHoldOn = ((message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x01) == 0x01 ? (TouchControlType.On) : (TouchControlType.Off));

            this.entity.touchControls.DoubleTapOnForCalls = ((message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x10) == 0x10 ? (TouchControlType.On) : (TouchControlType.Off));
            this.entity.touchControls.TouchAndHoldOnForCalls = ((message.payload[TOUCHPAD_LOCK_STATUS_INDEX] & 0x20) == 0x20 ? (TouchControlType.On) : (TouchControlType.Off));

            // The high nibble is the left bud and the low nibble the right; a byte of 0x12 gives
            // left 1 and right 2.
            this.entity.placementStatusLeft = (GBPlacementStatus)((message.payload[WEARING_DETECTION_INDEX] >> 4) & 0x0F);
            this.entity.placementStatusRight = (GBPlacementStatus)(message.payload[WEARING_DETECTION_INDEX] & 0x0F);

            // ncWithOneBud stays false for Bean and for any model not listed.
            switch (entity.earbudType)
            {
                case GBWearableDeviceType.Attic:
                    // Attic revisions of 7 and below leave the flag false.
                    if ((message.payload[MSG_REV]) > 7)
                    {
                        this.entity.ncWithOneBud = (message.payload[ATTIC_SINGLE_BUD_NC] == 1);
                    }
                    break;
                case GBWearableDeviceType.Bean:
                    break;
                case GBWearableDeviceType.Zenith:
                case GBWearableDeviceType.Jelly:
                case GBWearableDeviceType.Pearl:
                case GBWearableDeviceType.Paran:
                case GBWearableDeviceType.Piano:
                case GBWearableDeviceType.Gemstone:
                case GBWearableDeviceType.Bach:
                case GBWearableDeviceType.Handel:
                    // Only a byte of exactly 1 counts as true; 2 or 0xFF read as false.
                    this.entity.ncWithOneBud = (message.payload[BERRY_OR_ZENITH_SINGLE_BUD_NC] == 1);
                    break;
                case GBWearableDeviceType.Berry:
                    // Berry reads the same offset as the later models, but only from revision 5
                    // up.
                    if ((message.payload[MSG_REV]) > 4)
                    {
                        this.entity.ncWithOneBud = (message.payload[BERRY_OR_ZENITH_SINGLE_BUD_NC] == 1);
                    }
                    break;
            }


            return entity;
        }
    }
}
