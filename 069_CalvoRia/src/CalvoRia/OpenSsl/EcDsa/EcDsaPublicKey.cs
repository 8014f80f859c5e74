/*
 * Wraps BouncyCastle elliptic-curve public key parameters, parsed from text via OpenSslUtil or
 * from encoded bytes via PublicKeyFactory. FromKeyParameter accepts any ECPublicKeyParameters,
 * with no algorithm-name check, and throws WrongPublicKeyException for other key types.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace CalvoRia.OpenSsl.EcDsa {
    public class EcDsaPublicKey : PublicKey
    {
        /// <summary>
        /// Set only by the constructor and returned as-is by ToBouncyCastleKey; the constructor
        /// does no null check.
        /// </summary>
        internal ECPublicKeyParameters publicKeyParameters;
        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return publicKeyParameters;
        }
        internal EcDsaPublicKey(ECPublicKeyParameters keyParameters)
        {
            publicKeyParameters = keyParameters;
        }
        private static EcDsaPublicKey FromKeyParameter(AsymmetricKeyParameter keyParameter)
        {
            if (keyParameter is ECPublicKeyParameters)
            {
                return new EcDsaPublicKey((ECPublicKeyParameters)keyParameter);
            }
            throw new WrongPublicKeyException("Not an RSA public key object: " + keyParameter);
        }
        public static EcDsaPublicKey Load(string data)
        {
            return FromKeyParameter(OpenSslUtil.ParsePublicKeyText(data));
        }
        public static EcDsaPublicKey Load(byte[] data)
        {
            // BouncyCastle's PublicKeyFactory expects DER-encoded SubjectPublicKeyInfo bytes.
            return FromKeyParameter(PublicKeyFactory.CreateKey(data));
        }
    }
}
