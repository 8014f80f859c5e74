// DSA CLASSES
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;
using CalvoRia.OpenSsl;
using Org.BouncyCastle.Crypto;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Security;

namespace CalvoRia.OpenSsl.Dsa
{
    public class DsaPrivateKey : PrivateKey
    {
        internal DsaPrivateKey(DsaPrivateKeyParameters keyParams)
           : base()
        {
			this.dsaPrivateKeyParams = keyParams;
        }

        private DsaPrivateKeyParameters dsaPrivateKeyParams;

		internal override AsymmetricKeyParameter ToBouncyCastleKey()
		{
			return this.dsaPrivateKeyParams;
		}

        /// <summary>
        /// Builds a new .NET DSA object and imports the converted parameters into it, so the result
        /// carries the private value X.
        /// </summary>
        public override AsymmetricAlgorithm ToAsymmetricAlgorithm()
        {
            DSAParameters dsaParams = ConvertToDsaParameters(this.dsaPrivateKeyParams);
            DSA dsa = DSA.Create();
            dsa.ImportParameters(dsaParams);
            return dsa;
        }

        /// <summary>
        /// Y is recomputed here as G^X mod P rather than taken from a stored public key.
        /// </summary>
        private static DSAParameters ConvertToDsaParameters(DsaPrivateKeyParameters param)
        {
            DsaValidationParameters validationParams = param.Parameters.ValidationParameters;
            byte[] p = param.Parameters.P.ToByteArrayUnsigned();
            byte[] q = param.Parameters.Q.ToByteArrayUnsigned();
            // Only Counter is taken from the validation parameters, falling back to 0 when there
            // are none.
            return new DSAParameters()
            {
                X = PadTo(param.X.ToByteArrayUnsigned(), q.Length),
                Y = PadTo(param.Parameters.G.ModPow(param.X, param.Parameters.P).ToByteArrayUnsigned(), p.Length),
                Q = q,
                P = p,
                G = PadTo(param.Parameters.G.ToByteArrayUnsigned(), p.Length),
                Counter = validationParams != null ? validationParams.Counter : 0
            };
        }

        /// <summary>
        /// Left-pads with zero bytes, since ToByteArrayUnsigned drops leading zeros while .NET
        /// DSAParameters expect X sized like Q and G, Y sized like P; a 19-byte X with a 20-byte Q
        /// gains one leading zero, and values already long enough are returned as they are.
        /// </summary>
        private static byte[] PadTo(byte[] value, int length)
        {
            if (value.Length >= length)
            {
                return value;
            }
            byte[] padded = new byte[length];
            // Copies into the tail so the numeric value is unchanged.
            System.Array.Copy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }

        public override PublicKey GetPublicKey()
        {
            // Only P, Q and G are copied; validation parameters are not carried to the public key.
            DsaParameters dsaParams = new DsaParameters(dsaPrivateKeyParams.Parameters.P, dsaPrivateKeyParams.Parameters.Q, dsaPrivateKeyParams.Parameters.G);

            //code based on http://www.bouncycastle.org/wiki/display/JA1/JCA%2BJCE+Examples#JCAJCEExamples-CreatinganEphemeralAlgorithmParameterSpecandKeyPair

            return new DsaPublicKey(new DsaPublicKeyParameters(dsaPrivateKeyParams.Parameters.G.ModPow(dsaPrivateKeyParams.X, dsaPrivateKeyParams.Parameters.P), dsaParams));
        }

        /// <summary>
        /// Parses encoded private key bytes with PrivateKeyFactory and wraps the result only when
        /// it is a DSA key.
        /// </summary>
        public static DsaPrivateKey Load(byte[] data)
        {
            AsymmetricKeyParameter key = PrivateKeyFactory.CreateKey(data);

            if (key is DsaPrivateKeyParameters)
            {
                return new DsaPrivateKey((DsaPrivateKeyParameters)key);
            }
            else
            {
                // Any other key type is rejected, with the parsed key's text appended to the
                // message.
                throw new WrongPrivateKeyException(StringResolver.ya(-523463995) + key);
            }
        }

    }
}
