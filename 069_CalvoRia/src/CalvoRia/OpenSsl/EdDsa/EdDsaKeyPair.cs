/*
 * Pairs an EdDSA public key with its private key and creates new pairs through one shared
 * OpenSslEdDsa instance. The typed properties read and write the base KeyPair's Public and Private
 * slots, so both views always show the same keys.
 */
using CalvoRia.Base64;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Operators;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Cms;

namespace CalvoRia.OpenSsl.EdDsa
{
    public class EdDsaKeyPair : KeyPair
    {
        /// <summary>
        /// Created once when the class is first used, then shared by every GenerateKeyPair call.
        /// </summary>
        private static OpenSslEdDsa os = new OpenSslEdDsa();

        public EdDsaKeyPair(EdDsaPublicKey pub, EdDsaPrivateKey priv) : base(pub, priv)
        {
            Public = pub;
            Private = priv;
        }

        public EdDsaPublicKey PublicEdDsa
        {
            get
            {
                // as yields null if the slot holds a key that is not an EdDSA key.
                return Public as EdDsaPublicKey;
            }
            set
            {
                Public = value;
            }
        }

        public EdDsaPrivateKey PrivateEdDsa
        {
            get
            {
                return Private as EdDsaPrivateKey;
            }
            set
            {
                Private = value;
            }
        }

        /// <summary>
        /// Curve handling is left to OpenSslEdDsa.GenerateEdDsaKeyPair.
        /// </summary>
        public static EdDsaKeyPair GenerateKeyPair(EdCurve curve)
        {
            return os.GenerateEdDsaKeyPair(curve);
        }
    }
}
