/*
 * Wraps a BouncyCastle DSA public key in the library's PublicKey type, built either internally
 * from parameters or by Load, which parses encoded public key bytes with PublicKeyFactory.
 * ToBouncyCastleKey returns the stored parameters unchanged for use by BouncyCastle operations.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalvoRia.OpenSsl.Dsa
{
    public class DsaPublicKey : PublicKey
    {
		internal DsaPublicKeyParameters dsaPublicParameters;

        internal DsaPublicKey(DsaPublicKeyParameters keyParams)
            : base()
        {
			this.dsaPublicParameters = keyParams;
        }


		internal override AsymmetricKeyParameter ToBouncyCastleKey()
		{
            return dsaPublicParameters;
		}


        public static DsaPublicKey Load(byte[] data)
        {
            AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(data);

            if (key is DsaPublicKeyParameters)
            {
                return new DsaPublicKey((DsaPublicKeyParameters)key);
            }
            else
            {
                // Non-DSA keys are rejected, the key's text ending the message.
                throw new WrongPublicKeyException(StringResolver.ya(-523466512) + key);
            }
        }

    }
}
