using System.Collections.Generic;
using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Features.Interfaces;
using SPPMessageParser;
using SPPMessageParser.SPPMessage;
using Xunit;

// The frame builder's sequence counter is static and shared, so tests that compare neighbouring
// frames must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickControls.Tests
{
    /// <summary>
    /// Records each receiver call in order, with the values it carried.
    /// </summary>
    internal class RecordingReceiver : IDeviceStateReceiver
    {
        public readonly List<string> Calls = new List<string>();
        public GBBatteryStatus Battery;
        public GBPlacementStatus Left, Right;
        public NoiseControls NoiseControls;
        public LightingSyncType LightingState;

        public void DidReceiveBatteryStatus(GBBatteryStatus batteryStatus) { Calls.Add("battery"); Battery = batteryStatus; }
        public void DidReceiveNoiseControlState(NoiseControls noiseControls) { Calls.Add("noise"); NoiseControls = noiseControls; }
        public void DidReceiveLightingState(LightingSyncType lightingSyncType) { Calls.Add("lighting"); LightingState = lightingSyncType; }
        public void DidReceivePlacementStatus(GBPlacementStatus placementStatusLeft, GBPlacementStatus placementStatusRight) { Calls.Add("placement"); Left = placementStatusLeft; Right = placementStatusRight; }
        public void DidReceiveTouchControls(TouchControls touchControls) { Calls.Add("touch"); }
    }

    internal class FrameRecorder : IGBFrameSender
    {
        public readonly List<byte[]> Frames = new List<byte[]>();
        public void SendMessage(byte[] data) => Frames.Add(data);
    }

    internal class MessageRecorder : IGBSPPMessageSender
    {
        public readonly List<GBSPPMessage> Messages = new List<GBSPPMessage>();
        public void SendMessage(GBSPPMessage message) => Messages.Add(message);
    }

    /// <summary>
    /// A GBSPPManager joined to a frame recorder, as the watcher joins it to the socket.
    /// </summary>
    internal class Link
    {
        public readonly GBSPPMessageParserManager Parser = new GBSPPMessageParserManager();
        public readonly FrameRecorder Sent = new FrameRecorder();
        public readonly RecordingReceiver Receiver = new RecordingReceiver();
        public readonly GBSPPManager SppManager;

        public Link()
        {
            SppManager = new GBSPPManager(new GBSPPMessageParserManager()) { frameSender = Sent };
        }

        public void Receive(GBSPPMessage.GBSPPMessageId id, params byte[] payload)
        {
            SppManager.DidReceiveMessage(Parser.BuildData(new GBSPPMessage { id = (byte)id, type = GBSPPMessageType.Response, payload = payload }));
        }

        public GBSPPMessage SentMessage(int index) => Parser.ParseData(Sent.Frames[index]);

        /// <summary>
        /// The sequence number in the header's top two bits.
        /// </summary>
        public static int Sequence(byte[] frame) => frame[2] >> 6;
    }
}
