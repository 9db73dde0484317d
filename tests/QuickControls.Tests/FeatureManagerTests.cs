/*
 * Drives the noise control, lighting and touchpad lock managers over a Link. The tests check the
 * request frames the managers send and the receiver calls they make for device replies. Building a
 * manager on the link is enough to hook it to incoming messages, as the noise update test shows
 * without keeping the manager.
 */
using QuickControls.Entity;
using QuickControls.Features.NoiseControl;
using QuickControls.Features.TouchControl;
using SPPMessageParser.SPPMessage;
using Xunit;

namespace QuickControls.Tests
{
    public class FeatureManagerTests
    {
        /// <summary>
        /// A fresh Link for each test, since xUnit creates a new class instance per test.
        /// </summary>
        private readonly Link link = new Link();

        [Theory]
        [InlineData(GBWearableDeviceType.Zenith, GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_SET)]
        [InlineData(GBWearableDeviceType.Bean, GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_SET_BEAN)]
        public void NoiseControlIsSetWithTheDeviceTypesId(GBWearableDeviceType type, GBSPPMessage.GBSPPMessageId id)
        {
            // Adaptive goes out as its value 3, and the device type picks which of the two set ids
            // carries it.
            new NoiseControlsManager(link.Receiver, link.SppManager).SendEntity(new NoiseControls { noiseControlType = NoiseControlType.Adaptive }, type);

            GBSPPMessage sent = link.SentMessage(0);
            Assert.Equal((byte)id, sent.id);
            Assert.Equal(GBSPPMessageType.Request, sent.type);
            Assert.Equal(new byte[] { 3 }, sent.payload);
        }

        [Theory]
        [InlineData(GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_UPDATE)]
        [InlineData(GBSPPMessage.GBSPPMessageId.NOISE_CONTROL_UPDATE_BEAN)]
        public void BothNoiseControlUpdatesReachTheReceiver(GBSPPMessage.GBSPPMessageId id)
        {
            // The manager is not kept. Its construction alone routes later updates on this link to
            // the receiver.
            new NoiseControlsManager(link.Receiver, link.SppManager);

            link.Receive(id, (byte)NoiseControlType.ActiveNoiseCancelation);

            // Exactly one receiver call, so each update id reaches the receiver once.
            Assert.Equal("noise", Assert.Single(link.Receiver.Calls));
            Assert.Equal(NoiseControlType.ActiveNoiseCancelation, link.Receiver.NoiseControls.noiseControlType);
        }

        [Fact]
        public void LightingStateIsSentAndReceived()
        {
            var manager = new LightingSyncManager(link.Receiver, link.SppManager);

            manager.SendEntity(new LightingSyncEntity { lightingSyncType = LightingSyncType.On });
            // Off_SOC arrives unchanged, so values other than On and Off still reach the receiver.
            link.Receive(GBSPPMessage.GBSPPMessageId.LIGHTING_SYNC, (byte)LightingSyncType.Off_SOC);

            GBSPPMessage sent = link.SentMessage(0);
            Assert.Equal((byte)GBSPPMessage.GBSPPMessageId.LIGHTING_SYNC, sent.id);
            // LightingSyncType.On goes out as the single byte 1.
            Assert.Equal(new byte[] { 1 }, sent.payload);
            Assert.Equal(LightingSyncType.Off_SOC, link.Receiver.LightingState);
        }

        [Theory]
        [InlineData(GBWearableDeviceType.Bean, new byte[] { 1 })]
        [InlineData(GBWearableDeviceType.Attic, new byte[] { 1 })]
        [InlineData(GBWearableDeviceType.Gemstone, new byte[] { 1, 0, 1, 1, 0, 0, 1 })]
        public void TouchpadLockIsOneByteForBeanAndAtticAndSevenForOthers(GBWearableDeviceType type, byte[] payload)
        {
            // On goes out as 1 and Off as 0. The three gestures left unset carry TouchControls'
            // initial values into Gemstone's seven bytes, which follow the order: lock, tap,
            // double tap, triple tap, touch and hold, double tap for calls, touch and hold for
            // calls.
            var touchControls = new TouchControls
            {
                touchControlState = TouchControlType.On,
                TapOn = TouchControlType.Off,
                TripleTapOn = TouchControlType.On,
                DoubleTapOnForCalls = TouchControlType.Off
            };

            new LockTouchPadManager(link.Receiver, link.SppManager).SendMessage(touchControls, type);

            GBSPPMessage sent = link.SentMessage(0);
            Assert.Equal((byte)GBSPPMessage.GBSPPMessageId.TOUCHPAD_LOCK, sent.id);
            // Bean and Attic get only the lock byte, whatever the gesture fields hold.
            Assert.Equal(payload, sent.payload);
        }
    }
}
