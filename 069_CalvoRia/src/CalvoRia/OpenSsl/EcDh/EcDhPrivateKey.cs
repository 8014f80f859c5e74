/*
 * Wraps BouncyCastle EC private key parameters so they can be parsed from encoded bytes, handed
 * back to BouncyCastle, and used to derive the matching public key. Load accepts only EC keys
 * whose algorithm name is exactly "EC". GetPublicKey recomputes the public point from the private
 * scalar rather than reading a stored one.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Multiplier;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using System;
using CalvoRia.OpenSsl.Exceptions;
namespace CalvoRia.OpenSsl.EcDh
{
	public class EcDhPrivateKey : PrivateKey
	{
		private ECPrivateKeyParameters key;

		internal EcDhPrivateKey(ECPrivateKeyParameters keyParameters)
		{
			this.key = keyParameters;
		}

		internal override AsymmetricKeyParameter ToBouncyCastleKey()
		{
			return this.key;
		}

		public override PublicKey GetPublicKey()
		{
			ECDomainParameters parameters = this.key.Parameters;
			// The public point is the private scalar D times the curve's base point G; the comb
			// multiplier works from that fixed base.
			ECPoint p = new FixedPointCombMultiplier().Multiply(parameters.G, this.key.D);
			ECPublicKeyParameters x;
			// When the private key names a standard curve, that identifier is kept so the public
			// key refers to the same named curve; otherwise the explicit domain parameters are
			// copied over.
			if (this.key.PublicKeyParamSet != null)
			{
				x = new ECPublicKeyParameters(this.key.AlgorithmName, p, this.key.PublicKeyParamSet);
			}
			else
			{
				x = new ECPublicKeyParameters(this.key.AlgorithmName, p, parameters);
			}
			return new EcDhPublicKey(x);
		}

		public static EcDhPrivateKey Load(byte[] data)
		{
			AsymmetricKeyParameter asymmetricKeyParameter = PrivateKeyFactory.CreateKey(data);
			if (asymmetricKeyParameter is ECPrivateKeyParameters)
			{
				// EC keys carrying any other algorithm name are rejected here.
				if ("EC".Equals(((asymmetricKeyParameter as ECPrivateKeyParameters)).AlgorithmName))
				{
					return new EcDhPrivateKey((ECPrivateKeyParameters)asymmetricKeyParameter);
				}
				throw new WrongPublicKeyException("key is not EcDh, but " + (asymmetricKeyParameter as ECPrivateKeyParameters).AlgorithmName);
			}
			else
			{
				string str = "key is not EcDh, but ";
				AsymmetricKeyParameter asymmetricKeyParameter2 = asymmetricKeyParameter;
				// The message names the parsed key's type, or ends after "but " when the factory
				// returned null.
				throw new WrongPublicKeyException(str + ((asymmetricKeyParameter2 != null) ? asymmetricKeyParameter2.ToString() : null));
			}
		}
	}
}
