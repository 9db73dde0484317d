/*
 * Decodes a status update payload into battery levels, charging flags and per-side placement; its
 * offsets differ from the extended status layout. Each getter reads the stored message on its own,
 * so they may be called in any order.
 */
using System;

using QuickControls.Entity;
using QuickControls.Connection.Communication;

using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.StatusUpdate
{
    public class StatusUpdateConverter
    {
        private GBSPPMessage message;

        /// <summary>
        /// Offsets 1, 2, 5 and 6 must be present or indexing throws; offset 7 is optional.
        /// </summary>
        const byte INDEX_CHARGE_LEFT_BUD = 1;
        const byte INDEX_CHARGE_RIGHT_BUD = 2;
        const byte INDEX_PLACEMENT_STATUS = 5;
        const byte INDEX_CHARGE_CRADLE = 6;
        const byte INDEX_CHARGING_STATUS = 7;

        /// <summary>
        /// Bits within the charging byte: bit 0 is the cradle, bit 2 the right bud, bit 4 the left
        /// bud.
        /// </summary>
        const byte CHARGING_MASK_CRADLE = 0x01;
        const byte CHARGING_MASK_RIGHT = 0x04;
        const byte CHARGING_MASK_LEFT = 0x10;

        public StatusUpdateConverter(GBSPPMessage message)
        {
            this.message = message;
        }

        public GBBatteryStatus GetBatteryStatus()
        {
            GBBatteryStatus batteryStatus = new GBBatteryStatus();

            batteryStatus.leftBudCharge = message.payload[INDEX_CHARGE_LEFT_BUD];
            batteryStatus.rightBudCharge = message.payload[INDEX_CHARGE_RIGHT_BUD];
            batteryStatus.cradleCharge = message.payload[INDEX_CHARGE_CRADLE];

            // A payload that ends before offset 7 leaves all three charging flags false. For
            // example, a byte of 0x14 sets left and right, so areBothBudsCharging is true, and the
            // cradle flag stays false.
            if (message.payload.Length > INDEX_CHARGING_STATUS)
            {
                batteryStatus.isLeftCharging = (message.payload[INDEX_CHARGING_STATUS] & CHARGING_MASK_LEFT) == CHARGING_MASK_LEFT;
                batteryStatus.isRightCharging = (message.payload[INDEX_CHARGING_STATUS] & CHARGING_MASK_RIGHT) == CHARGING_MASK_RIGHT;
                batteryStatus.isCradleCharging = (message.payload[INDEX_CHARGING_STATUS] & CHARGING_MASK_CRADLE) == CHARGING_MASK_CRADLE;
            }
            return batteryStatus;
        }

        public Tuple<GBPlacementStatus, GBPlacementStatus> GetPlacementStatus()
        {
            // A byte of 0x21 at offset 5 gives left 2 and right 1.
            Tuple<GBPlacementStatus, GBPlacementStatus> gBPlacementStatus = new Tuple<GBPlacementStatus, GBPlacementStatus>(
            (GBPlacementStatus)((message.payload[INDEX_PLACEMENT_STATUS] >> 4) & 0x0F),
            (GBPlacementStatus)(message.payload[INDEX_PLACEMENT_STATUS] & 0x0F)
            );

            return gBPlacementStatus;
        }

    }
}
