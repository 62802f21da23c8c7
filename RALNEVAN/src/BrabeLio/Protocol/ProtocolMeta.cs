/*
 * Reads the major and minor version from the Meta section; a missing or unparsable value falls
 * back to 1 and 0 respectively.
 */
namespace BrabeLio.Protocol
{
    public struct ProtocolMeta
    {
        public ProtocolMeta(ProtocolReader reader)
        {
            string s = "Meta";
            Version_Major = reader.GetInteger(s, "Version_Major", 1);
            Version_Minor = reader.GetInteger(s, "Version_Minor", 0);
        }

        public int Version_Major, Version_Minor;

    }
}
