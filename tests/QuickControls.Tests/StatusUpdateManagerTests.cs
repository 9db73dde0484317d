/*
 * Checks how StatusUpdateManager turns STATUS_UPDATE replies into receiver calls. The constructor
 * builds the manager on a fresh Link only for its subscription. Each test then feeds raw payloads
 * and reads what RecordingReceiver kept.
 */
using QuickControls.Entity;
using QuickControls.Features.StatusChanges;
using SPPMessageParser.SPPMessage;
using Xunit;

namespace QuickControls.Tests
{
    public class StatusUpdateManagerTests
    {
        private readonly Link link = new Link();

        public StatusUpdateManagerTests()
        {
            new StatusUpdateManager(link.Receiver, link.SppManager);
        }

        [Fact]
        public void StatusUpdateGivesPlacementThenBattery()
        {
            // A LIGHTING_SYNC reply comes first. Only two calls are recorded, so this manager
            // ignores other ids.
            link.Receive(GBSPPMessage.GBSPPMessageId.LIGHTING_SYNC, 1);
            // Bytes 1 and 2 are the bud charges 80 and 70, and byte 6 is the case charge 50. Byte
            // 5, 0x13, yields left IN_EAR and right IN_OPEN_CASE. The trailing 0x11 yields left
            // and case charging, with right off.
            link.Receive(GBSPPMessage.GBSPPMessageId.STATUS_UPDATE, 0, 80, 70, 0, 0, 0x13, 50, 0x11);

            Assert.Equal(new[] { "placement", "battery" }, link.Receiver.Calls);
            Assert.Equal(GBPlacementStatus.IN_EAR, link.Receiver.Left);
            Assert.Equal(GBPlacementStatus.IN_OPEN_CASE, link.Receiver.Right);
            GBBatteryStatus battery = link.Receiver.Battery;
            Assert.Equal((80, 70, 50), (battery.leftBudCharge, battery.rightBudCharge, battery.cradleCharge));
            Assert.Equal((true, false, true), (battery.isLeftCharging, battery.isRightCharging, battery.isCradleCharging));
        }

        [Fact]
        public void StatusUpdateWithoutChargingByteLeavesChargingOff()
        {
            // The payload ends at the case charge, so all three charging flags stay false.
            link.Receive(GBSPPMessage.GBSPPMessageId.STATUS_UPDATE, 0, 80, 70, 0, 0, 0x11, 50);

            GBBatteryStatus battery = link.Receiver.Battery;
            Assert.Equal(50, battery.cradleCharge);
            Assert.False(battery.isLeftCharging || battery.isRightCharging || battery.isCradleCharging);
        }
    }
}
