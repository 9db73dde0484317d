/*
 * Fragmented is 0, so a default value means Fragmented; GBSPPMessage sets NonFragmented
 * explicitly.
 */
namespace SPPMessageParser.SPPMessage
{
    public enum GBSPPMessageFragmentType
    {
        Fragmented,
        NonFragmented
    }
}
