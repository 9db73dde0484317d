/*
 * Builds outgoing frames from messages and parses incoming frames back into messages. BuildData
 * puts the message id before the payload bytes, packs the header, and computes a CRC over that id
 * and payload. It then wraps everything in start and end markers. CheckCRC and ParseData read this
 * layout back, and the CRC covers the same id and payload bytes on both paths. The class keeps no
 * state, so the sequence number comes from the caller.
 */
using SPPMessageParser.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SPPMessageParser
{
    class GBSPPMessageParser
    {
        public byte[] BuildData(SPPMessage.GBSPPMessage message, ushort sequenceNumber)
        {
            // ### 1. Build Payload
            byte[] sppPayload = BuildSingleFramePayload(message);

            // ### 2. Build Header
            int payloadLen = message.payload.Count();
            // The header length counts only message.payload, not the id; BuildFrameHeader adds the
            // id and CRC lengths itself.
            byte[] sppHeader = BuildFrameHeader(payloadLen, message.fragmentType, message.type ,sequenceNumber);

            // ### 3. Build CRC
            byte[] crcData = sppPayload.CalculateCRC16();

            // ### 4. Build Frame Data
            return BuildFrameData(sppHeader, sppPayload, crcData);
        }

        #region - Build
        private byte[] BuildSingleFramePayload(SPPMessage.GBSPPMessage message)
        {
            List<byte> sppPayload = new List<byte>();

            sppPayload.Add(message.id); 
            
            // An empty payload leaves a one-byte array holding just the id.
            if (message.payload.Count() > 0 )
                sppPayload.AddRange(message.payload);

            return sppPayload.ToArray();
        }

        private byte[] BuildFrameHeader(int messageContentLen, SPPMessage.GBSPPMessageFragmentType fragmentType, SPPMessage.GBSPPMessageType messageType, ushort sequenceNumber)
        {
            // Example: sequence 2 shifted by 14 gives 0x8000; 4 shifted by 14 is 0x10000, which
            // becomes 0 in the ushort cast.
            ushort framehdr = 0;

            // add sequece Number
            framehdr = (ushort)(framehdr | (sequenceNumber << HeaderDataBitShiftingNumber.SequenceNumber));

            // add isFragmented
            if (fragmentType == SPPMessage.GBSPPMessageFragmentType.Fragmented)
            {
                framehdr = (ushort)(framehdr | HeaderBuildMask.FragmentEnabled);
            }

            // add message tyep ( request or response )
            if (messageType == SPPMessage.GBSPPMessageType.Response)
            {
                framehdr = (ushort)(framehdr | HeaderBuildMask.MsgTypeResponse);
            }

            // add message contents Length. + MessageID length(1) + CRC FIELD LENGTH(2)
            ushort lengthOfMessage = (ushort)(messageContentLen + FrameDataLength.MsgId + FrameDataLength.CRC);
            // Example: a one-byte payload gives 1 + 1 + 2 = 4, so sequence 2 as a request gives
            // header 0x8004. Only 10 bits are kept, so a total of 1025 becomes 1.
            lengthOfMessage = (ushort)(lengthOfMessage & HeaderBuildMask.PayloadLenBits);

            framehdr = (ushort)(framehdr | lengthOfMessage);


            // BitConverter uses the machine byte order, so on little-endian Windows 0x8004 becomes
            // 04 80.
            return BitConverter.GetBytes(framehdr);
        }

        /// <summary>
        /// Yields SOM, header, id and payload, CRC, then EOM; the one-byte example above gives an
        /// 8-byte frame.
        /// </summary>
        private byte[] BuildFrameData(byte[] headerData, byte[] payloadData, byte[] crcData)
        {
            List<byte> sppData = new List<byte>();

            // Start of Frame
            sppData.Add(Common.FrameBuildItem.SOM);

            sppData.AddRange(headerData);
            sppData.AddRange(payloadData);
            sppData.AddRange(crcData);
            sppData.Add(Common.FrameBuildItem.EOM);

            return sppData.ToArray();
        }
        #endregion

        #region - Parse and Check CRC
        public SPPMessage.GBSPPMessage ParseData(byte[] data)
        {
            SPPMessage.GBSPPMessage message = new SPPMessage.GBSPPMessage();

            int dataLen = data.Count();

            // minimum length Check-
            if (dataLen < Common.FrameDataLength.SOMPlusHeaderPlusMessageId + Common.FrameDataLength.CRCPlusEOM)
            {
                // Data under 7 bytes returns a default message with id 0 and an empty payload
                // rather than null.
                return message;
            }

            // Reads bytes 1 and 2 as the header in machine byte order, as BuildFrameHeader wrote
            // them.
            ushort headerValue = System.BitConverter.ToUInt16(data.SubArray(FrameStartIndex.Header, FrameStartIndex.MessageId), 0);

            // isFragmented
            message.fragmentType = (headerValue & HeaderParseMask.Fragment) != 0 ? SPPMessage.GBSPPMessageFragmentType.Fragmented : SPPMessage.GBSPPMessageFragmentType.NonFragmented;

            // is Response
            message.type = (headerValue & HeaderParseMask.MsgType) == 0 ? SPPMessage.GBSPPMessageType.Request : SPPMessage.GBSPPMessageType.Response;

            // Content Length
            int contentLen = headerValue & HeaderParseMask.PayloadLength;

            // content Length
            if (4 + contentLen > dataLen)
            {
                // Rejects data whose declared length runs past its end; the payload below is still
                // cut by the frame size, not by this length.
                return message;
            }

            // message ID
            message.id = data[FrameStartIndex.MessageId];

            // payload
            message.payload = data.SubArray<byte>(FrameStartIndex.Payload, dataLen - FrameDataLength.CRCPlusEOM);

            // The payload runs from index 4 up to but not including the CRC, so an 8-byte frame
            // gives the single byte at index 4.
            return message;
        }

        public bool CheckCRC(byte[] data)
        {
            int dataLen = data.Count();

            // Empty data fails here; the next check rejects anything under 6 bytes, since dataLen
            // - 3 < 3.
            if (dataLen <= 0)
            {
                return false;
            }

            // minimum length Check- (Header(2) + MessageId(1) + CRC(2) )
            if ( (dataLen - 3) < 3)
            {
                return false;
            }

            // CRC 계산 대상 계산
            byte[] targetDataToCheckCRC = data.SubArray<byte>(FrameStartIndex.MessageId, dataLen - FrameDataLength.CRCPlusEOM);

            // The CRC is computed from index 3 up to the CRC field, which is the id and payload
            // that BuildData hashed. It is compared with the two bytes before EOM, low byte first.
            byte[] crcFrameInData = data.SubArray<byte>(dataLen - FrameDataLength.CRCPlusEOM, dataLen - FrameDataLength.EOM);


            // The start and end marker bytes and the header are not part of this comparison.
            if (!targetDataToCheckCRC.CalculateCRC16().SequenceEqual(crcFrameInData))
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
