using System.Linq;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Agreement;
using CalvoRia.OpenSsl.Exceptions;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Math;
namespace CalvoRia.OpenSsl.Dh
{
    /// <summary>
    /// Generates DH key pairs from fixed group parameters and computes shared secrets between a
    /// local private key and a remote public key.
    /// </summary>
    public class OpenSslDh
    {
		// preprepared params for key generation - 1024 bit 
		private static string p1024 = StringResolver.ya(-523464129);
		private static string g1024 = StringResolver.ya(-523464378);

		// preprepared params for key generation - 2048 bit 
		private static string p2048 = StringResolver.ya(-523462699);
		/// <summary>
		/// Every size uses the same generator value; only the prime differs.
		/// </summary>
		private static string g2048 = StringResolver.ya(-523464378);

		// preprepared params for key generation - 3072 bit 
		private static string p3072 = StringResolver.ya(-523463204);
		private static string g3072 = StringResolver.ya(-523464378);

		// preprepared params for key generation - 4096 bit 
		private static string p4096 = StringResolver.ya(-523461925);
		private static string g4096 = StringResolver.ya(-523464378);

		// preprepared params for key generation - 6144 bit 
		private static string p6144 = StringResolver.ya(-523460894);
		private static string g6144 = StringResolver.ya(-523464378);

		// preprepared params for key generation - 8192 bit 
		private static string p8192 = StringResolver.ya(-523468567);
		private static string g8192 = StringResolver.ya(-523464378);

        /// <summary>
        /// Generate Diffie–Hellman keypar
        /// </summary>
        /// <param name="dhKeyLength">Key length of the generated keypair</param>
        /// <returns>Generated DH key pair</returns>
        public KeyPair GenerateDhKeyPair(KeyLength dhKeyLength)
        {
            // Bouncy Castle keys are wrapped so callers only see this library's key types.
            AsymmetricCipherKeyPair key = this.GenerateDhKey(dhKeyLength);
            var keyPair = new KeyPair(PublicKey.FromBouncyCastleKey(key.Public), PrivateKey.FromBouncyCastleKey(key.Private));
            return keyPair;
        }

        /// <summary>
        /// generates a Diffie–Hellman keypar using the supplied key parameters
        /// </summary>
        /// <param name="dhKeyLength">DH key length used in key generation</param>
        /// <returns>Generated DH key pair</returns>
        private AsymmetricCipherKeyPair GenerateDhKey(KeyLength dhKeyLength)
        {
            // A fresh random source per call supplies the private exponent.
            SecureRandom random = new SecureRandom();
            DHParameters dhParams = null;

            //prepare params
            switch (dhKeyLength)
            {
                case KeyLength.Length1024:
                    // Parameter strings are parsed as hexadecimal.
                    dhParams = new DHParameters(new BigInteger(p1024, 16), new BigInteger(g1024, 16));
                    break;
                case KeyLength.Length2048:
                    dhParams = new DHParameters(new BigInteger(p2048, 16), new BigInteger(g2048, 16));
                    break;
                case KeyLength.Length3072:
                    dhParams = new DHParameters(new BigInteger(p3072, 16), new BigInteger(g3072, 16));
                    break;
                case KeyLength.Length4096:
                    dhParams = new DHParameters(new BigInteger(p4096, 16), new BigInteger(g4096, 16));
                    break;
                case KeyLength.Length6144:
                    dhParams = new DHParameters(new BigInteger(p6144, 16), new BigInteger(g6144, 16));
                    break;
                case KeyLength.Length8192:
                    dhParams = new DHParameters(new BigInteger(p8192, 16), new BigInteger(g8192, 16));
                    break;

                // Any unlisted length falls back to the 4096-bit group instead of failing.
                default:
                    dhParams = new DHParameters(new BigInteger(p4096, 16), new BigInteger(g4096, 16));
                    break;
            }

            //generate secondary DH params
            DHKeyGenerationParameters dhKeyGenerationParams = new DHKeyGenerationParameters(random, dhParams);
            // The generator picks a random private value within the group and derives the matching
            // public value.
            DHKeyPairGenerator dhKeyPairGenerator = new DHKeyPairGenerator();
            dhKeyPairGenerator.Init(dhKeyGenerationParams);

            //generate keyPair
            return dhKeyPairGenerator.GenerateKeyPair();
        }

        /// <summary>
        /// Computes the agreed upon DH secret
        /// </summary>
        /// <param name="remotePublicKey">The remote public key (received from opposite party as part of key exchange)</param>
        /// <param name="localPrivateKey">The local private key</param>
        /// <returns>The agreed upon DH secret</returns>
        public byte[] ComputeSharedSecret(PublicKey remotePublicKey, PrivateKey localPrivateKey)
        {
            // Basic agreement returns the raw G^(xy) mod P value with no key derivation applied.
            DHBasicAgreement agreement = new DHBasicAgreement();

            // Both keys must be DH keys on the same group for the agreement to succeed.
            agreement.Init(localPrivateKey.ToBouncyCastleKey());
            BigInteger sharedKey = agreement.CalculateAgreement(remotePublicKey.ToBouncyCastleKey());
            // Leading zero bytes are dropped, so the secret can be shorter than the prime; a peer
            // that pads to full length would get different bytes.
            return sharedKey.ToByteArrayUnsigned();
        }

    }

}
