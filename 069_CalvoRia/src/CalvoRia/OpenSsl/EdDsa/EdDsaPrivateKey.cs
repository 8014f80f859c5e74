/*
 * Wraps a Bouncy Castle EdDSA private key parameter, loads one from key text or encoded bytes, and
 * derives the matching public key from it.
 */
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;

namespace CalvoRia.OpenSsl.EdDsa
{
    public class EdDsaPrivateKey : PrivateKey
    {
        private AsymmetricKeyParameter classField;
        internal EdDsaPrivateKey(AsymmetricKeyParameter priv)
        {
            this.classField = priv;
        }

        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return classField;
        }

        public PublicKey GetPublicKeyEdDsa()
        {
            return this.GetPublicKey() as EdDsaPublicKey;
        }
        /// <summary>
        /// Only Ed25519 and Ed448 parameters are recognised, and each derives its public key with
        /// GeneratePublicKey. Any other parameter type, or null, reaches the NotSupportedException.
        /// </summary>
        public override PublicKey GetPublicKey()
        {
            if (classField is Ed25519PrivateKeyParameters)
            {
                return new EdDsaPublicKey(((Ed25519PrivateKeyParameters)classField).GeneratePublicKey());
            } else if (classField is Ed448PrivateKeyParameters)
            {
                return new EdDsaPublicKey(((Ed448PrivateKeyParameters)classField).GeneratePublicKey());
            }

            throw new NotSupportedException("Not a valid EdDSA private key: " + classField);
        }
        public static EdDsaPrivateKey Load(string data)
        {

            // Passes null as the password. as yields null if the parsed key is not an EdDSA key.
            return PrivateKey.FromBouncyCastleKey(OpenSslUtil.CreatePrivateKey(data, null)) as EdDsaPrivateKey;
        }
        public static EdDsaPrivateKey Load(byte[] data)
        {

            // PrivateKeyFactory.CreateKey parses DER-encoded PKCS#8 PrivateKeyInfo bytes; as
            // yields null for a key that is not EdDSA.
            return PrivateKey.FromBouncyCastleKey(PrivateKeyFactory.CreateKey(data)) as EdDsaPrivateKey;

        }
    }
}
