/*
 * Holds BouncyCastle EC public key parameters, which come from either a private key's derived
 * point or encoded bytes parsed by Load. Unlike the private key loader, Load does not check the
 * algorithm name.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using CalvoRia.OpenSsl.Exceptions;
namespace CalvoRia.OpenSsl.EcDh
{
	public class EcDhPublicKey : PublicKey
	{
		internal ECPublicKeyParameters dcf;

		internal EcDhPublicKey(ECPublicKeyParameters keyParameters)
		{
			this.dcf = keyParameters;
		}

		internal override AsymmetricKeyParameter ToBouncyCastleKey()
		{
			return this.dcf;
		}

		public static EcDhPublicKey Load(byte[] data)
		{
			AsymmetricKeyParameter asymmetricKeyParameter = PublicKeyFactory.CreateKey(data);
			// Any EC public key is accepted; every other key type raises the exception naming its
			// type.
			if (asymmetricKeyParameter is ECPublicKeyParameters)
			{
				return new EcDhPublicKey((ECPublicKeyParameters)asymmetricKeyParameter);
			}
			string str = "key is not EcDsa, but ";
			AsymmetricKeyParameter asymmetricKeyParameter2 = asymmetricKeyParameter;
			throw new WrongPublicKeyException(str + ((asymmetricKeyParameter2 != null) ? asymmetricKeyParameter2.ToString() : null));
		}
	}
}
