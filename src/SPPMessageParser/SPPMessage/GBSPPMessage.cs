/*
 * Mutable message record holding an id, a type, a fragment flag and a payload that excludes the
 * id. The defaults are type None, NonFragmented and an empty payload, and a parse of too-short
 * data returns exactly that.
 */
namespace SPPMessageParser.SPPMessage
{
    public class GBSPPMessage
    {
        public byte id;
        public string name = "";
        public GBSPPMessageType type = SPPMessageParser.SPPMessage.GBSPPMessageType.None;
        public GBSPPMessageFragmentType fragmentType = GBSPPMessageFragmentType.NonFragmented;
        public byte[] payload = new byte[0];

        public enum GBSPPMessageId : byte
        {
            STATUS_UPDATE = 96,
            EXTENDED_STATUS = 97,
            NOISE_CONTROL_UPDATE = 119,
            NOISE_CONTROL_SET = 120,
            LIGHTING_SYNC = 142,
            TOUCHPAD_LOCK = 144,
            NOISE_CONTROL_SET_BEAN = 152,
            NOISE_CONTROL_UPDATE_BEAN = 155
        }
    }
}
