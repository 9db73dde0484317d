/*
 * Checks GBSPPManager on a Link: how it answers and forwards incoming frames, and how it sends
 * outgoing messages. Outgoing messages go out as frames through frameSender or, when messageSender
 * is set, pass to it unframed.
 */
using SPPMessageParser.SPPMessage;
using Xunit;

namespace QuickControls.Tests
{
    public class GBSPPManagerTests
    {
        private readonly Link link = new Link();

        [Fact]
        public void ExtendedStatusIsAnsweredWithTheAcknowledgementFrame()
        {
            GBSPPMessage heard = null;
            link.SppManager.ReceivedMessage += message => heard = message;

            // An EXTENDED_STATUS reply makes the manager send one fixed acknowledgement frame, the
            // one FrameCodecTests parses as id 97. The payload is still forwarded to listeners.
            link.Receive(GBSPPMessage.GBSPPMessageId.EXTENDED_STATUS, 1, 2);

            Assert.Equal(new byte[] { 0xFD, 0x04, 0x10, 0x61, 0x00, 0x1B, 0x38, 0xDD }, Assert.Single(link.Sent.Frames));
            Assert.Equal(new byte[] { 1, 2 }, heard.payload);
        }

        [Fact]
        public void CorruptFrameReachesNoListener()
        {
            bool heard = false;
            link.SppManager.ReceivedMessage += message => heard = true;

            // The CRC byte is one off from the acknowledgement's, so the frame fails to parse, and
            // nothing is forwarded or answered.
            link.SppManager.DidReceiveMessage(new byte[] { 0xFD, 0x04, 0x10, 0x61, 0x00, 0x1B, 0x39, 0xDD });

            Assert.False(heard);
            Assert.Empty(link.Sent.Frames);
        }

        [Fact]
        public void SentMessagesGoOutAsFramesWithConsecutiveSequenceNumbers()
        {
            link.SppManager.SendMessage(new GBSPPMessage { id = 0x90, payload = new byte[] { 1 } });
            link.SppManager.SendMessage(new GBSPPMessage { id = 0x90, payload = new byte[] { 0 } });

            Assert.Equal(2, link.Sent.Frames.Count);
            Assert.Equal((Link.Sequence(link.Sent.Frames[0]) + 1) % 4, Link.Sequence(link.Sent.Frames[1]));
            Assert.Equal(new byte[] { 1 }, link.SentMessage(0).payload);
        }

        [Fact]
        public void MessageSenderTakesMessagesWhenSet()
        {
            var managerApp = new MessageRecorder();
            // With messageSender set, the message object itself goes there, and no frame is built
            // or sent.
            link.SppManager.messageSender = managerApp;
            var message = new GBSPPMessage { id = 0x90 };

            link.SppManager.SendMessage(message);

            Assert.Same(message, Assert.Single(managerApp.Messages));
            Assert.Empty(link.Sent.Frames);
        }
    }
}
