namespace SPPMessageParser
{
    public interface IGBSPPMessageParser
    {
        /// <summary>
        /// Parse Data for SPP Manager
        /// </summary>
        /// <param name="data">raw frame data</param>
        /// <returns>SPP Message</returns>
        SPPMessage.GBSPPMessage ParseData(byte[] data);

        /// <summary>
        /// Build data for SPP Manager
        /// </summary>
        /// <param name="message">message to build</param>
        /// <returns>build Data</returns>
        byte[] BuildData(SPPMessage.GBSPPMessage message);
    }
}
