/*
 * Takes an already built frame as bytes and sends it on.
 */
namespace QuickControls.Connection.Communication
{
    public interface IGBFrameSender
    {
        void SendMessage(byte[] data);
    }
}
