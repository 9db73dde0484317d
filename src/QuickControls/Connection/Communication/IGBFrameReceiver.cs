/*
 * Callback for one raw incoming frame given as bytes.
 */
namespace QuickControls.Connection.Communication
{
    public interface IGBFrameReceiver
    {
        void DidReceiveMessage(byte[] data);
    }
}
