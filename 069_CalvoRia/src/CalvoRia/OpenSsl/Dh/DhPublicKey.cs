/*
 * Wraps a BouncyCastle Diffie–Hellman public key in the library's PublicKey type, built either
 * internally from parameters or by Load, which parses encoded public key bytes with
 * PublicKeyFactory and accepts only a DH result. ToBouncyCastleKey returns the stored parameters
 * unchanged.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security.Certificates;

namespace CalvoRia.OpenSsl.Dh
{
    public class DhPublicKey : PublicKey
    {
        /// <summary>
        /// Internal, so other classes in the assembly can read the parameters directly.
        /// </summary>
        internal DHPublicKeyParameters dhPublicParameters;

        internal DhPublicKey(DHPublicKeyParameters keyParams)
        {
            this.dhPublicParameters = keyParams;
        }

        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return dhPublicParameters;
        }

        public static DhPublicKey Load(byte[] data)
        {
            AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(data);

            if (key is DHPublicKeyParameters)
            {
                return new DhPublicKey((DHPublicKeyParameters)key);
            }
            else
            {
                // Any non-DH key is rejected; the parsed key's text ends the message.
                throw new WrongPublicKeyException(StringResolver.ya(-523463939) + key);
            }
        }

    }
}
