/*
 * Enumerates message kinds with fixed numeric values: request, response, or none.
 */
namespace SPPMessageParser.SPPMessage
{
    public enum GBSPPMessageType
    {
        Request = 0,
        Response = 1,
        None = 2
    }
}
