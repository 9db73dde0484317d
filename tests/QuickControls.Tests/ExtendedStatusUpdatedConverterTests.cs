/*
 * Checks how ExtendedStatusUpdatedConverter decodes an extended status payload into an entity.
 * Each test builds a 33-byte payload through Decode and reads back one part of the result. Decode
 * sets fixed battery, placement and noise bytes, and lets the test vary the device type, revision,
 * touch byte and one extra flag byte. The cases pin down which fields depend on device type and
 * revision.
 */
using QuickControls.Entity;
using QuickControls.Features.ExtendedStatus;
using SPPMessageParser.SPPMessage;
using Xunit;

namespace QuickControls.Tests
{
    public class ExtendedStatusUpdatedConverterTests
    {
        /// <summary>
        /// Byte 0 holds the revision and byte 1 the device type. An oneBudFlagIndex of 0 sets no
        /// flag, since byte 0 already holds the revision.
        /// </summary>
        private static ExtendedStatusUpdateEntity Decode(GBWearableDeviceType type, byte revision = 0, byte touch = 0, int oneBudFlagIndex = 0)
        {
            var payload = new byte[33];
            payload[0] = revision;
            payload[1] = (byte)type;
            payload[2] = 90;
            payload[3] = 80;
            // This byte yields the placements asserted in the first Fact: left IN_EAR and right
            // OUTSIDE.
            payload[6] = 0x12;
            payload[7] = 40;
            payload[10] = touch;
            payload[12] = (byte)NoiseControlType.AmbientSound;
            // The single flag byte is set to 1 at whatever offset the case names, so each case
            // checks whether the converter reads that offset.
            if (oneBudFlagIndex > 0)
            {
                payload[oneBudFlagIndex] = 1;
            }
            return new ExtendedStatusUpdatedConverter(new GBSPPMessage { payload = payload }).ToEntity();
        }

        [Fact]
        public void DecodesTypeBatteryPlacementAndNoiseControl()
        {
            ExtendedStatusUpdateEntity entity = Decode(GBWearableDeviceType.Zenith);

            Assert.Equal(GBWearableDeviceType.Zenith, entity.earbudType);
            Assert.Equal((90, 80, 40), (entity.batteryStatus.leftBudCharge, entity.batteryStatus.rightBudCharge, entity.batteryStatus.cradleCharge));
            Assert.Equal((GBPlacementStatus.IN_EAR, GBPlacementStatus.OUTSIDE), (entity.placementStatusLeft, entity.placementStatusRight));
            Assert.Equal(NoiseControlType.AmbientSound, entity.noiseControls.noiseControlType);
        }

        [Fact]
        public void NullPayloadGivesNoEntity()
        {
            // A null payload makes ToEntity return null rather than throw.
            Assert.Null(new ExtendedStatusUpdatedConverter(new GBSPPMessage { payload = null }).ToEntity());
        }

        [Theory]
        [InlineData(GBWearableDeviceType.Berry, 0x80, TouchControlType.On)]
        [InlineData(GBWearableDeviceType.Pearl, 0x01, TouchControlType.Off)]
        [InlineData(GBWearableDeviceType.Jelly, 0x8C, TouchControlType.On)]
        [InlineData(GBWearableDeviceType.Attic, 0x01, TouchControlType.On)]
        public void TouchLockIsBitSevenExceptForBeanAndAtticWhereItIsTheWholeByte(GBWearableDeviceType type, byte touch, TouchControlType locked)
        {
            // Berry 0x80 and Jelly 0x8C have bit 7 set and lock, while Pearl 0x01 has it clear and
            // does not. Attic reads the whole byte, so 1 locks.
            Assert.Equal(locked, Decode(type, touch: touch).touchControls.touchControlState);
        }

        [Fact]
        public void GestureFlagsShareTheLockByte()
        {
            // 0x26 is 00100110, so bits 0 to 5 map in order to tap, double tap, triple tap, touch
            // and hold, double tap for calls, and touch and hold for calls. Bit 7, the lock, stays
            // clear.
            TouchControls touch = Decode(GBWearableDeviceType.Piano, touch: 0x26).touchControls;

            Assert.Equal(
                new[] { TouchControlType.Off, TouchControlType.On, TouchControlType.On, TouchControlType.Off, TouchControlType.Off, TouchControlType.On },
                new[] { touch.TapOn, touch.DoubleTapOn, touch.TripleTapOn, touch.TouchAndHoldOn, touch.DoubleTapOnForCalls, touch.TouchAndHoldOnForCalls });
        }

        [Theory]
        [InlineData(GBWearableDeviceType.Attic, 8, 32, true)]
        [InlineData(GBWearableDeviceType.Attic, 7, 32, false)]
        [InlineData(GBWearableDeviceType.Berry, 5, 28, true)]
        [InlineData(GBWearableDeviceType.Berry, 4, 28, false)]
        [InlineData(GBWearableDeviceType.Zenith, 0, 28, true)]
        [InlineData(GBWearableDeviceType.Bean, 9, 28, false)]
        public void OneEarbudNoiseControlFlagDependsOnTypeAndRevision(GBWearableDeviceType type, byte revision, int flagIndex, bool expected)
        {
            // Attic reports the flag at byte 32 at revision 8 but not at 7, and Berry at byte 28
            // at revision 5 but not at 4. Zenith reports it at byte 28 even at revision 0, while
            // Bean at revision 9 does not report it at byte 28.
            Assert.Equal(expected, Decode(type, revision, oneBudFlagIndex: flagIndex).ncWithOneBud);
        }
    }
}
