/*
 * Callback for a message already parsed out of a frame.
 */
using SPPMessageParser.SPPMessage;

namespace QuickControls.Connection.Communication
{
    public interface IGBSPPMessageReceiver
    {
        void DidReceiveMessage(GBSPPMessage message);
    }
}
