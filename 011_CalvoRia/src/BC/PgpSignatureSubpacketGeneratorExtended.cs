using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.BC
{
    /// <summary>
    /// Subpacket generator that can also write the placeholder subpacket (tag 10), where the
    /// additional decryption key (ADK) of a key is kept.
    /// </summary>
    internal class PgpSignatureSubpacketGeneratorExtended : PgpSignatureSubpacketGenerator
    {
        public void SetPlaceholder(bool isCritical, byte[] data)
        {
            AddCustomSubpacket(new PlaceholderSubpacket(isCritical, data));
        }

        private class PlaceholderSubpacket : SignatureSubpacket
        {
            public PlaceholderSubpacket(bool isCritical, byte[] data) : base(SignatureSubpacketTag.Placeholder, isCritical, false, data) { }
        }
    }
}
