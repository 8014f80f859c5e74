using System.Linq;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Generators;

namespace CalvoRia.OpenSsl.Rsa
{
    /// <summary>
    /// Keeps the typed RSA halves next to the base-class copies, so callers get RsaPublicKey and
    /// RsaPrivateKey without casting.
    /// </summary>
    public class RsaKeyPair : KeyPair
    {
        /// <summary>
        /// The public part of the key pair 
        /// </summary>
        private RsaPublicKey pub;

        /// <summary>
        /// The private part of the key pair
        /// </summary>
        private RsaPrivateKey priv;

        /// <summary>
        /// Creates a RsaKeyPair from public and private key
        /// </summary>
        /// <param name="pub">The public key</param>
        /// <param name="priv">The private key</param>
        public RsaKeyPair(RsaPublicKey pub, RsaPrivateKey priv)
            : base(pub, priv)
        {
            this.pub = pub;
            this.priv = priv;
        }

        /// <summary>
        /// Gets the public key from the pair
        /// </summary>
        /// <returns>The public key</returns>
        public RsaPublicKey GetPublicKey()
        {
            return pub;
        }

        /// <summary>
        /// Gets the private key from the pair
        /// </summary>
        /// <returns>The private key</returns>
        public RsaPrivateKey GetPrivateKey()
        {
            return priv;
        }

        /// <summary>
        /// Generates RSA key pair with the given length
        /// </summary>
        /// <param name="keyLength">length of the key (1024, 2048, etc.)</param>
        /// <returns>the generated KeyPair</returns>
        public static RsaKeyPair GenerateKeyPair(KeyLength keyLength)
        {
            // The casts below assume FromBouncyCastleKey returns the RSA wrappers for RSA
            // parameters; any other type throws InvalidCastException.
            AsymmetricCipherKeyPair pair = GenerateBouncyKeyPair(keyLength);
            return new RsaKeyPair((RsaPublicKey)PublicKey.FromBouncyCastleKey(pair.Public), (RsaPrivateKey)PrivateKey.FromBouncyCastleKey(pair.Private));
        }

        /// <summary>
        /// Generates the BouncyCastle key pair
        /// </summary>
        /// <param name="keyLength">the RSA key length</param>
        /// <returns>BouncyCastle AsymmetricCipherKeyPair</returns>
        internal static AsymmetricCipherKeyPair GenerateBouncyKeyPair(KeyLength keyLength)
        {
            RsaKeyPairGenerator pGen = new RsaKeyPairGenerator();
            // The public exponent is 65537. A certainty of 128 lets the prime test pass a
            // composite with probability at most 2^-128.
            RsaKeyGenerationParameters pGenP = new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), (int)keyLength, 128);
            pGen.Init(pGenP);
            return pGen.GenerateKeyPair();
        }
    }
}
