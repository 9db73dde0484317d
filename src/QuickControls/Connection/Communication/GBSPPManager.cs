/*
 * Sits between raw frames and parsed messages. Incoming byte frames go through the injected parser
 * and reach subscribers of ReceivedMessage. Outgoing messages go to messageSender when it is set;
 * otherwise they are built into frames by the parser and handed to frameSender. The owner must
 * assign frameSender and messageSender. An extended-status message also sends a fixed frame back
 * out before subscribers run.
 */
using SPPMessageParser.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickControls.Connection.Communication
{
    public class GBSPPManager : IGBFrameReceiver, IGBSPPMessageSender, IGBSPPMessageReceiver
    {
        public delegate void MessageDelegate(SPPMessageParser.SPPMessage.GBSPPMessage message);
        public event MessageDelegate ReceivedMessage;

        public void AddMessageReceiver(MessageDelegate messageDelegate)
        {
            ReceivedMessage += messageDelegate;
        }

        public IGBFrameSender frameSender;
        private Queue<SPPMessageParser.SPPMessage.GBSPPMessage> messageQueue;
        private SPPMessageParser.IGBSPPMessageParser parser;
        internal IGBSPPMessageSender messageSender;

        public GBSPPManager(SPPMessageParser.IGBSPPMessageParser messageParser)
        {
            messageQueue = new Queue<SPPMessageParser.SPPMessage.GBSPPMessage>();
            parser = messageParser;
        }

        public void DidReceiveMessage(byte[] data)
        {
            // Any parse result that is not a message, including null, drops the frame without
            // raising ReceivedMessage.
            if (!(parser.ParseData(data) is SPPMessageParser.SPPMessage.GBSPPMessage message))
            {
                return;
            }
            
            if (message.id == (byte)SPPMessageParser.SPPMessage.GBSPPMessage.GBSPPMessageId.EXTENDED_STATUS)   // 0x61
            {
                // The fixed frame goes out before subscribers are notified, and is skipped when
                // frameSender is null.
                frameSender?.SendMessage(new byte[8] { 253, 4, 16, 97, 0, 27, 56, 221 });   // FD 04 10 61 00 1B 38 DD
            }
            
            ReceivedMessage?.Invoke(message);
        }

        public virtual void SendMessage(SPPMessageParser.SPPMessage.GBSPPMessage message)
        {
            IGBSPPMessageSender sender = messageSender;
            if (sender == null)
            {
                // With no message sender, the message is queued and one queued message is built
                // and sent right away.
                messageQueue.Enqueue(message);
                sendMessageFromQueue();
                return;
            }
            sender.SendMessage(message);
        }

        private void sendMessageFromQueue()
        {
            if (messageQueue.Count < 1)
            {
                return;
            }
            
            SPPMessageParser.SPPMessage.GBSPPMessage message = messageQueue.Dequeue();
            byte[] sppData = parser.BuildData(message);
            
            IGBFrameSender frameSender = this.frameSender;
            if (frameSender == null)
            {
                return;
            }
            
            frameSender.SendMessage(sppData);
        }

        /// <summary>
        /// Takes messages that are already parsed, so there is no parsing and no extended-status
        /// frame; it only raises ReceivedMessage.
        /// </summary>
        public void DidReceiveMessage(SPPMessageParser.SPPMessage.GBSPPMessage message)
        {
            ReceivedMessage?.Invoke(message);
        }
    }
}
