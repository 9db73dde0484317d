/*
 * Constants for the frame layout: start and end marker bytes, field lengths and start offsets. A
 * frame is SOM, two header bytes, message id, payload, two CRC bytes and EOM. The smallest frame
 * is therefore 1 + 2 + 1 + 2 + 1 = 7 bytes.
 */
namespace SPPMessageParser.Common
{
    internal readonly struct FrameBuildItem
    {
        public const byte SOM = 0xFD;
        public const byte EOM = 0xDD;
    }

    internal readonly struct FrameDataLength
    {
        public const int SOM = 1;
        public const int Header = 2;
        public const int MsgId = 1;
        public const int CRC = 2;
        public const int EOM = 1;

        public const int CRCPlusEOM = FrameDataLength.CRC + FrameDataLength.EOM;
        public const int SOMPlusHeaderPlusMessageId = FrameDataLength.SOM + FrameDataLength.Header + FrameDataLength.MsgId;
    }

    internal readonly struct FrameStartIndex
    {
        public const int SOM = 0;
        public const int Header = 1;
        public const int MessageId = 3;
        public const int Payload = 4;
        public const int Fragment = 4;
        public const int FragmentPayload = 8;
    }
}
