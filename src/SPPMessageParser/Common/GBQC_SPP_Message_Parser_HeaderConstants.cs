/*
 * Bit layout of the 16-bit header. Bits 14–15 hold the sequence number, bit 13 the fragment flag,
 * and bit 12 request (0) or response (1). Bits 0–9 hold the length. Building ORs shifted values
 * in, and parsing masks them out. Neither mask covers bits 10–11.
 */
namespace SPPMessageParser.Common
{
    /// <summary>
    /// Header bit data constants for Build
    /// </summary>
    internal readonly struct HeaderBuildMask
    {
        public const ushort SequenceNumber = 0x0000;
        public const ushort FragmentEnabled = 0x2000;
        public const ushort MsgTypeRequest = 0x0000;
        public const ushort MsgTypeResponse = 0x1000;
        public const ushort PayloadLenBits = 0x03ff;
    }

    internal readonly struct HeaderDataBitShiftingNumber
    {
        public const int SequenceNumber = 14;
        public const int Fragment = 13;
        public const int MsgType = 12;
    }

    /// <summary>
    /// Header bit data constants for Parse
    /// </summary>
    internal readonly struct HeaderParseMask
    {
        public const ushort SequenceNumber = 0xC000;
        public const ushort Fragment = 0x2000;
        public const ushort MsgType = 0x1000;
        public const ushort PayloadLength = 0x03ff;
    }
}
