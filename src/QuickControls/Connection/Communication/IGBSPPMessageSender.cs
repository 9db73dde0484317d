/*
 * Takes outgoing messages before they are turned into frame bytes.
 */
using SPPMessageParser.SPPMessage;

namespace QuickControls.Connection.Communication
{
    public interface IGBSPPMessageSender
    {
        void SendMessage(GBSPPMessage message);
    }
}
