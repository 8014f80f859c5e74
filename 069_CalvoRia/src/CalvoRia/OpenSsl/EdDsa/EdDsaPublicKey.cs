/*
 * Wraps a Bouncy Castle EdDSA public key parameter and loads one from key text or encoded bytes.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.OpenSsl;

namespace CalvoRia.OpenSsl.EdDsa
{
    public class EdDsaPublicKey : PublicKey
    {
        internal AsymmetricKeyParameter keyParameters;

        internal EdDsaPublicKey(AsymmetricKeyParameter priv)
        {
            this.keyParameters = priv;
        }

        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return keyParameters;
        }

        public static EdDsaPublicKey Load(string data)
        {

            return PublicKey.FromBouncyCastleKey(OpenSslUtil.ParsePublicKeyText(data)) as EdDsaPublicKey;

        }
        public static EdDsaPublicKey Load(byte[] data)
        {

            // PublicKeyFactory.CreateKey parses DER SubjectPublicKeyInfo bytes; as yields null for
            // a key that is not EdDSA.
            return PublicKey.FromBouncyCastleKey(PublicKeyFactory.CreateKey(data)) as EdDsaPublicKey;
        }
    }
}
