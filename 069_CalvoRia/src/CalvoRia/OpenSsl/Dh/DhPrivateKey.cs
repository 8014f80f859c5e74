/*
 * Wraps a BouncyCastle Diffie–Hellman private key in the library's PrivateKey type, built either
 * internally from parameters or by Load, which parses encoded private key bytes with
 * PrivateKeyFactory and accepts only a DH result. The matching public key is derived on demand
 * from the private value, and ToBouncyCastleKey hands the raw parameters back for agreement.
 */
using Org.BouncyCastle.Crypto.Parameters;
using CalvoRia.OpenSsl;
using Org.BouncyCastle.Crypto;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security.Certificates;


namespace CalvoRia.OpenSsl.Dh
{
    public class DhPrivateKey : PrivateKey
    {
	    private DHPrivateKeyParameters dhPrivateParameters;
	    internal DhPrivateKey(DHPrivateKeyParameters keyParams)
	    {
		    this.dhPrivateParameters = keyParams;
	    }
		internal override AsymmetricKeyParameter ToBouncyCastleKey()
	    {
		    return this.dhPrivateParameters;
	    }
	    public override PublicKey GetPublicKey()
	    {
		    // Only P, G and Q are copied into fresh domain parameters for the public key.
		    DHParameters dHParameters = new DHParameters(this.dhPrivateParameters.Parameters.P, this.dhPrivateParameters.Parameters.G, this.dhPrivateParameters.Parameters.Q);
		    // Public value is G^X mod P; for example P=23, G=5, X=6 gives 5^6 mod 23 = 8.
		    return new DhPublicKey(new DHPublicKeyParameters(this.dhPrivateParameters.Parameters.G.ModPow(this.dhPrivateParameters.X, this.dhPrivateParameters.Parameters.P), dHParameters));
	    }

        public static DhPrivateKey Load(byte[] data)
        {
            AsymmetricKeyParameter key = PrivateKeyFactory.CreateKey(data);

            if (key is DHPrivateKeyParameters)
            {
                return new DhPrivateKey((DHPrivateKeyParameters)key);
            }
            else
            {
                // Any non-DH key parsed from the bytes is rejected, with the key object's text
                // appended to the message.
                throw new WrongPrivateKeyException(StringResolver.ya(-523463995) + key);
            }
        }

    }
}
