namespace SPPMessageParser.SPPMessage
{
    public class GBSPPMessage
    {
        public byte id;
        public string name = "";
        public GBSPPMessageType type = SPPMessageParser.SPPMessage.GBSPPMessageType.None;
        public GBSPPMessageFragmentType fragmentType = GBSPPMessageFragmentType.NonFragmented;
        public byte[] payload = new byte[0];
    }
}
