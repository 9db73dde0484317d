/*
 * Checks GBSPPMessageParserManager's frame format in both directions: the bytes of a built frame,
 * its sequence numbers, rejection of bad frames, and acceptance of a known acknowledgement. The
 * sequence counter is shared, so tests that build frames mask it or compare neighbours instead of
 * expecting a fixed value.
 */
using SPPMessageParser;
using SPPMessageParser.SPPMessage;
using Xunit;

namespace QuickControls.Tests
{
    public class FrameCodecTests
    {
        private readonly GBSPPMessageParserManager parser = new GBSPPMessageParserManager();

        [Fact]
        public void BuiltFrameHasItsLayoutAndParsesBack()
        {
            byte[] frame = parser.BuildData(new GBSPPMessage { id = 0x78, type = GBSPPMessageType.Response, payload = new byte[] { 1, 2, 3 } });

            // Parsing runs before the mask, so it sees the real sequence bits.
            GBSPPMessage parsed = parser.ParseData(frame);
            // SOM, header 0x1006 little-endian (length 1 + 3 + 2, Response bit) with the sequence
            // number in its top two bits, id, payload, CRC-16/XMODEM of id and payload low byte
            // first, EOM.
            frame[2] &= 0x3F;
            Assert.Equal(new byte[] { 0xFD, 0x06, 0x10, 0x78, 1, 2, 3, 0x87, 0xA6, 0xDD }, frame);
            Assert.Equal(0x78, parsed.id);
            Assert.Equal(GBSPPMessageType.Response, parsed.type);
            Assert.Equal(GBSPPMessageFragmentType.NonFragmented, parsed.fragmentType);
            Assert.Equal(new byte[] { 1, 2, 3 }, parsed.payload);
        }

        [Fact]
        public void FramesBuiltInTurnCarryConsecutiveSequenceNumbers()
        {
            byte[] first = parser.BuildData(new GBSPPMessage { id = 0x60, type = GBSPPMessageType.Request });
            byte[] second = parser.BuildData(new GBSPPMessage { id = 0x60, type = GBSPPMessageType.Request });

            // The sequence has two bits and wraps modulo 4, so 3 is followed by 0.
            Assert.Equal((Link.Sequence(first) + 1) % 4, Link.Sequence(second));
            // Request leaves header bit 0x1000 clear, which is 0x10 in byte 2.
            Assert.Equal(0, second[2] & 0x10);
            Assert.Equal(GBSPPMessageType.Request, parser.ParseData(second).type);
        }

        [Theory]
        [InlineData(new byte[] { 0xFD, 0x04, 0x10, 0x61, 0x00, 0x1B, 0x39, 0xDD })]
        [InlineData(new byte[] { 0xFD, 0x04, 0x10, 0x61, 0xDD })]
        public void CorruptOrShortFrameParsesToNull(byte[] frame)
        {
            // The first frame differs from the accepted acknowledgement only in its last CRC byte.
            // The second ends right after the id, with no CRC.
            Assert.Null(parser.ParseData(frame));
        }

        [Fact]
        public void AcknowledgementFramePassesTheCrcCheck()
        {
            // Header 0x1004 gives length 4 (id, one payload byte and two CRC bytes) with the
            // Response bit set, and id 0x61 is 97.
            GBSPPMessage parsed = parser.ParseData(new byte[] { 0xFD, 0x04, 0x10, 0x61, 0x00, 0x1B, 0x38, 0xDD });

            Assert.Equal(97, parsed.id);
            Assert.Equal(GBSPPMessageType.Response, parsed.type);
            Assert.Equal(new byte[] { 0 }, parsed.payload);
        }
    }
}
