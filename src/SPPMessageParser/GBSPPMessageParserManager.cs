/*
 * Puts the internal parser behind IGBSPPMessageParser. Incoming data is parsed only after its CRC
 * check passes; otherwise null comes back. Outgoing messages get a sequence number that cycles 0,
 * 1, 2, 3, 0. The counter is static, so all instances share one sequence.
 */
using SPPMessageParser.SPPMessage;

namespace SPPMessageParser
{
    public class GBSPPMessageParserManager : IGBSPPMessageParser
    {
        // static variable
        private static ushort sequenceNumber = 0;
        // instance variable
        private GBSPPMessageParser msgParser;

        public GBSPPMessageParserManager()
        {
            msgParser = new GBSPPMessageParser();
        }

        public byte[] BuildData(GBSPPMessage message)
        {
            return msgParser.BuildData(message, getSequenceNumber());
        }

        public GBSPPMessage ParseData(byte[] data)
        {
            if (!msgParser.CheckCRC(data))
            {
                return null;
            }

            return msgParser.ParseData(data);
        }

        private ushort getSequenceNumber()
        {
            // The current value is returned before the increment, so after 3 is handed out the
            // counter holds 4 and resets on the next call.
            if (sequenceNumber > 3)
            {
                sequenceNumber = 0;
            }

            ushort seqNum = sequenceNumber;

            sequenceNumber++;

            return seqNum;
        }
    }
}
