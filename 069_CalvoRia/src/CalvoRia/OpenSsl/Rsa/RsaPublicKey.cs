using System;
using System.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;

namespace CalvoRia.OpenSsl.Rsa
{
    /**
     * Represents RSA public key into x.509 certificate
     */

    public class RsaPublicKey : PublicKey
    {
        /// <summary>
        /// Public key in BouncyCastle format
        /// </summary>
        internal RsaKeyParameters keyParameters;

        /// <summary>
        /// Creates a public RSA key from BouncyCastle RSA key
        /// </summary>
        /// <param name="pub">BouncyCastle public</param>
        internal RsaPublicKey(RsaKeyParameters pub)
        {
            this.keyParameters = pub;
        }

        /// <summary>
        /// Creates a RSA public key from the given modulus and exponent
        /// </summary>
        /// <param name="modulus">Modulus Byte Array</param>
        /// <param name="exponent">Public exponent which usually is 65537(0x10001)</param>
        public RsaPublicKey(Byte[] modulus, long exponent)
        {
            // Sign 1 treats the modulus bytes as unsigned big-endian, so a high first byte still
            // gives a positive modulus.
            this.keyParameters = new RsaKeyParameters(false, new BigInteger(1, modulus), BigInteger.ValueOf(exponent));
        }
        
        /// <summary>
        /// Creates a RSA public key from the given hex modulus and exponent
        /// </summary>
        /// <param name="modulus">Modulus Hex</param>
        /// <param name="exponent">Public exponent which usually is 65537(0x10001)</param>
        public RsaPublicKey(string modulus, long exponent)
        {
            // The modulus string is parsed as hex, with no 0x prefix.
            this.keyParameters = new RsaKeyParameters(false, new BigInteger(modulus, 16), BigInteger.ValueOf(exponent));
        }

        /// <summary>
        /// Gets the BouncyCastle version of the public key
        /// </summary>
        /// <returns>BouncyCastle RsaKeyParameters</returns>
        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return keyParameters;
        }

        /// <summary>
        /// Gets modulus of the key
        /// </summary>
        public Byte[] Modulus
        {
            get
            {
                // Unsigned form: no leading sign byte, so the length equals the modulus size in
                // bytes.
                return this.keyParameters.Modulus.ToByteArrayUnsigned();
            }
        }

        /// <summary>
        /// Gets modulus of the key in hex format
        /// </summary>
        public string ModulusHex
        {
            get
            {
                return this.keyParameters.Modulus.ToString(16);
            }
        }

        /// <summary>
        /// Gets exponent of the key
        /// </summary>
        public long ExponentLong
        {
            get
            {
                // LongValue keeps only the low 64 bits, so an exponent wider than a long comes
                // back truncated without an error.
                return this.keyParameters.Exponent.LongValue;
            }
        }

        /// <summary>
        /// Gets exponent of the key
        /// </summary>
        public Byte[] Exponent
        {
            get
            {
                return this.keyParameters.Exponent.ToByteArrayUnsigned();
            }
        }

        /// <summary>
        /// Parses public key file data and creates a RsaPublicKey instance
        /// </summary>
        /// <param name="data">The certificate data</param>
        /// <returns>a RsaPublicKey instance</returns>
        public static RsaPublicKey Load(byte[] data)
        {
            AsymmetricKeyParameter keyparam = OpenSslUtil.ReadPublicKey(data);

            // Any non-RSA key in the data, such as an EC key, is rejected with
            // WrongPublicKeyException.
            if (keyparam is RsaKeyParameters)
            {
                return new RsaPublicKey((RsaKeyParameters)keyparam);
            }
            else
            {
                throw new WrongPublicKeyException("file is not RSA public key! file content: " + keyparam);
            }
        }

        /// <summary>
        /// Parses public key file and creates RsaPublicKey instance
        /// </summary>
        /// <param name="fileName">The certificate file path</param>
        /// <returns>a RsaPublicKey instance</returns>
        public static RsaPublicKey Load(string fileName)
        {
            // Here the argument is a file name passed to ParsePublicKeyText, not the key data.
            AsymmetricKeyParameter keyparam = OpenSslUtil.ParsePublicKeyText(fileName);

            if (keyparam is RsaKeyParameters)
            {
                return new RsaPublicKey((RsaKeyParameters)keyparam);
            }
            else
            {
                throw new WrongPublicKeyException("file is not RSA public key! file content: " + keyparam);
            }
        }
    }
}
