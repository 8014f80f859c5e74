using System;
using System.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.OpenSsl;

namespace CalvoRia.OpenSsl.Rsa
{
    /// <summary>
    /// Represents RSA private key from a X.509 certificate
    /// </summary>
    public class RsaPrivateKey : PrivateKey
    {
        /// <summary>
        /// The BouncyCastle version of the key
        /// </summary>
        private RsaPrivateCrtKeyParameters pKey;

        /// <summary>
        /// Creates a private RSA key from BouncyCastle RSA key
        /// </summary>
        /// <param name="pub"></param>
        internal RsaPrivateKey(RsaPrivateCrtKeyParameters pub)
        {
            this.pKey = pub;
        }

        /// <summary>
        /// Creates a private RSA key from the given modulus, exponent, D, P, Q, DP, DQ and InverseQ
        /// </summary>
        /// <param name="modulus">Modulus Byte Array</param>
        /// <param name="exponent">Public exponent which usually is 65537(0x10001)</param> 
        /// <param name="D">Private exponent</param>
        /// <param name="P">Prime factor of Modulus</param> 
        /// <param name="Q">M=PQ is the modulus</param> 
        /// <param name="DP">Private exponent modulo P-1</param>
        /// <param name="DQ">Private exponent modulo Q-1</param> 
        /// <param name="InverseQ">Inverse of Q muilo P</param>
        public RsaPrivateKey(Byte[] modulus, long exponent, Byte[] D, Byte[] P, Byte[] Q, Byte[] DP, Byte[] DQ, Byte[] InverseQ)
        {
            // Sign 1 reads each array as an unsigned big-endian magnitude, so a leading byte of
            // 0x80 or above does not make a value negative.
            RsaPrivateCrtKeyParameters pub = new RsaPrivateCrtKeyParameters(new BigInteger(1, modulus), BigInteger.ValueOf(exponent), new BigInteger(1, D),
                                                                            new BigInteger(1, P), new BigInteger(1, Q), new BigInteger(1, DP), new BigInteger(1, DQ), new BigInteger(1, InverseQ));
            this.pKey = pub;
        }

        /// <summary>
        /// Creates a private RSA key from the given modulus, exponent, D, P, Q, DP, DQ and InverseQ as hex strings
        /// </summary>
        /// <param name="modulus">Modulus Hex</param>
        /// <param name="exponent">Public exponent which usually is 65537(0x10001)</param> 
        /// <param name="D">Private exponent</param>
        /// <param name="P">Prime factor of Modulus</param> 
        /// <param name="Q">M=PQ is the modulus</param> 
        /// <param name="DP">Private exponent modulo P-1</param>
        /// <param name="DQ">Private exponent modulo Q-1</param> 
        /// <param name="InverseQ">Inverse of Q muilo P</param>
        public RsaPrivateKey(string modulus, long exponent, string D, string P, string Q, string DP, string DQ, string InverseQ)
        {
            // Every string is parsed as hex (radix 16), with no 0x prefix.
            BigInteger mod = new BigInteger(modulus, 16);
            BigInteger d = new BigInteger(D, 16);
            // The two swaps cancel: p holds Q and q holds P, and they are passed as (q, p), so P
            // still lands in the P slot.
            BigInteger p = new BigInteger(Q, 16);
            BigInteger q = new BigInteger(P, 16);
            RsaPrivateCrtKeyParameters priv = new RsaPrivateCrtKeyParameters(mod, BigInteger.ValueOf(exponent), d,
                                                       q, p, new BigInteger(DP, 16), new BigInteger(DQ, 16), new BigInteger(InverseQ, 16));

            this.pKey = priv;
        }

        /// <summary>
        /// Creates RsaPrivateKey from the given P, Q, modulus, exponent, DP, DQ and InverseQ
        /// </summary>
        /// <param name="modulus">Modulus private RSA key parameter.</param>
        /// <param name="publicExponent">Exponent private RSA key parameter.</param>
        /// <param name="P">Prime factor of Modulus</param> 
        /// <param name="Q">M=PQ is the modulus</param>
        /// <param name="DP">Private exponent modulo P-1</param>
        /// <param name="DQ">Private exponent modulo Q-1</param>
        /// <param name="InverseQ">Inverse of Q muilo P</param>
        public RsaPrivateKey(string modulus, long publicExponent, string P, string Q, string DP, string DQ, string InverseQ)
        {
            BigInteger mod = new BigInteger(modulus,16);
            BigInteger import_p = new BigInteger(P,16);
            BigInteger import_q = new BigInteger(Q,16);
            // Only P, Q, the modulus and the public exponent go into D; DP, DQ and InverseQ are
            // taken as given and not checked against it.
            BigInteger import_d = CalculateD(import_p, import_q, BigInteger.ValueOf(publicExponent), mod);
            RsaPrivateCrtKeyParameters priv = new RsaPrivateCrtKeyParameters(mod, BigInteger.ValueOf(publicExponent), import_d, 
                                                         new BigInteger(P,16), new BigInteger(Q,16), 
                                                         new BigInteger(DP,16), new BigInteger(DQ,16), new BigInteger(InverseQ,16));
            
            this.pKey = priv;
        }

        /// <summary>
        /// Gets the BouncyCastle version of the private key
        /// </summary>
        /// <returns>BouncyCastle RsaPrivateCrtKeyParameters</returns>
        internal override AsymmetricKeyParameter ToBouncyCastleKey()
        {
            return pKey;
        }

        /// <summary>
        /// Extract the public key from this private key (contains no secret information)
        /// </summary>
        /// <returns>The public key (Without the private key)</returns>
        public override PublicKey GetPublicKey()
        {
            // Built from the modulus and public exponent only; false marks the parameters as
            // public.
            return new RsaPublicKey(new RsaKeyParameters(false, pKey.Modulus, pKey.PublicExponent));
        }

        /// <summary>
        /// Gets modulus of the key in hex format
        /// </summary>
        public string Modulus
        {
            get
            {
                return this.pKey.Modulus.ToString(16);
            }
        }

        /// <summary>
        /// Gets the private exponent of the key in hex format
        /// </summary>
        public string PrivateExponent
        {
            get
            {
                return this.pKey.Exponent.ToString(16);
            }
        }

        /// <summary>
        /// Gets the key public exponent which for most keys is 0x10001 (65537)
        /// </summary>
        public long PublicExponent
        {
            get
            {
                // LongValueExact throws if the exponent does not fit in a long, rather than
                // truncating it.
                return this.pKey.PublicExponent.LongValueExact;
            }
        }

        /// <summary>
        /// Gets p_exp of the key in hex format
        /// </summary>
        public string DP
        {
            get
            {
                return this.pKey.DP.ToString(16);
            }
        }

        /// <summary>
        /// Gets the q_exp of the key in hex format
        /// </summary>
        public string DQ
        {
            get
            {
                return this.pKey.DQ.ToString(16);
            }
        }

        /// <summary>
        /// Gets the p prime of the key in hex format
        /// </summary>
        public string P
        {
            get
            {
                return this.pKey.P.ToString(16);
            }
        }

        /// <summary>
        /// Gets the q prime of the key in hex format
        /// </summary>
        public string Q
        {
            get
            {
                return this.pKey.Q.ToString(16);
            }
        }

        /// <summary>
        /// Gets the q_inv of the key in hex format
        /// </summary>
        public string QInverse
        {
            get
            {
                return this.pKey.QInv.ToString(16);
            }
        }

        /// <summary>
        /// Calculates the private exponent D from the RSA primes p and q, the public modulus and the public exponent.
        /// </summary>
        /// <param name="p">A RSA prime.</param>
        /// <param name="q">The other RSA prime.</param>
        /// <param name="publicExponent">The public RSA exponent.</param>
        /// <param name="modulus">The public RSA modulus.</param>
        /// <returns>The RSA private exponent.</returns>
        private static BigInteger CalculateD(BigInteger p, BigInteger q, BigInteger publicExponent, BigInteger modulus)
        {
            // (p-1)(q-1) expanded as pq - p - q + 1. Example: p=61, q=53 gives 3233 - 61 - 53 + 1
            // = 3120; with e=17, ModInverse returns d=2753, since 17*2753 = 15*3120 + 1.
            BigInteger phi_n = p.Multiply(q)
                                .Subtract(p)
                                .Subtract(q)
                                .Add(BigInteger.One);
            LeastCommonMultiple(p, q);

            return ModInverse(publicExponent, phi_n);
        }

        /// <summary>
        /// Calculates the GreatestCommonDiviser of the two given BigIntegers
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static BigInteger GreatestCommonDiviser(BigInteger a, BigInteger b)
        {
            // Euclid's algorithm: the remainder shrinks each round, and the last nonzero value is
            // the gcd.
            while (!b.Equals(BigInteger.Zero))
            {
                var temp = b;
                b = a.Mod(b);
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// Calculates the LeastCommonMultiple of the two given BigIntegers
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>The least common multiple</returns>
        private static BigInteger LeastCommonMultiple(BigInteger a, BigInteger b)
        {
            // Dividing before multiplying keeps the intermediate value no larger than the result.
            return a.Divide(GreatestCommonDiviser(a, b)).Multiply(b);
        }

        /// <summary>
        /// Calculates the modular multiplicative inverse of two BigIntegers.
        /// </summary>
        /// <param name="exponent">A BigInteger to return the inverse for.</param>
        /// <param name="n">The value to modulo.</param>
        /// <returns>Returns a BigInteger that represents the result of modular multiplicative inverse.</returns>
        /// <exception cref="System.ArgumentException">Thrown if BigInteger n is 0-1</exception>
        /// <see cref="http://en.wikipedia.org/wiki/Extended_Euclidean_algorithm"/>
        public static BigInteger ModInverse(BigInteger exponent, BigInteger n)
        {
            BigInteger i = BigInteger.Zero;
            BigInteger j = BigInteger.One;
            BigInteger split = n;
            BigInteger e = exponent;

            if (n.CompareTo(BigInteger.Zero) < 0)
            {
                // Handle the case where n is negative
                n = n.Negate();
            }

            if (exponent.CompareTo(BigInteger.Zero) < 0)
            {
                // Since exponent should be greater than zero, and n is absolute, 
                // do n - (exponent % n) which is equivalent to n + (exponent % n) when
                // exponent is a negative number and n is positive.
                exponent = n.Subtract(exponent.Negate().Mod(n));
            }

            // Extended Euclid on (split, e). i carries the coefficient of the original exponent.
            // Example: ModInverse(3, 7) leaves split=1 and i=-2, which becomes 5, and 3*5 = 15 ≡ 1
            // (mod 7).
            while (!e.Equals(BigInteger.Zero))
            {
                BigInteger quo = split.Divide(e);
                BigInteger J = j;
                j = i.Subtract(quo.Multiply(j));
                i = J;
                BigInteger E = e;
                e = split.Subtract(quo.Multiply(e));
                split = E;    
            }
            
            // split now holds gcd(exponent, n). Above 1 means no inverse exists.
            if (split.CompareTo(BigInteger.One) > 0)
            {
                throw new ArgumentException("Error: split value should not be more than 1.");
            }
            
            // Extended Euclid can leave a negative coefficient, so one n is added to bring it into
            // range.
            if (i.CompareTo(BigInteger.Zero) < 0)
            {
                i = i.Add(n);
            }

            return i;
        }

        /// <summary>
        /// Creates .NET RSA parameters from the internal key and returns RSA instance
        /// </summary>
        /// <returns>RSA </returns>
        public override AsymmetricAlgorithm ToAsymmetricAlgorithm()
        {
            RSAParameters pp = new RSAParameters();
            // ToByteArrayUnsigned drops the sign byte and any leading zero bytes, so lengths can
            // come out shorter than the key size.
            pp.Modulus = this.pKey.Modulus.ToByteArrayUnsigned();
            pp.Exponent = this.pKey.PublicExponent.ToByteArrayUnsigned();
            pp.P = this.pKey.P.ToByteArrayUnsigned();
            pp.Q = this.pKey.Q.ToByteArrayUnsigned();
            // RSA.ImportParameters expects D to be as long as Modulus, and the CRT values as long
            // as the primes. Shorter arrays are left-padded to match.
            pp.D = fixLength(this.pKey.Exponent, pp.Modulus.Length);
            pp.DP = fixLength(this.pKey.DP, pp.P.Length);
            pp.DQ = fixLength(this.pKey.DQ, pp.Q.Length);
            pp.InverseQ = fixLength(this.pKey.QInv, pp.Q.Length);

            RSA rsa = RSA.Create();
            rsa.ImportParameters(pp);
            return rsa;
        }

        /// <summary>
        /// Extends the byte array to the given length, padding it with leading zeros
        /// </summary>
        /// <param name="bi"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        private static byte[] fixLength(BigInteger bi, int len)
        {
            // Example: a value with 255 significant bytes and len 256 comes back as 0x00 followed
            // by those 255 bytes. A longer value throws instead of truncating.
            byte[] src = bi.ToByteArrayUnsigned();
            if (src.Length == len)
            {
                return src;
            }
            else if (src.Length > len)
            {
                // Should not happen
                throw new ArgumentException("byte value overflow", "bi.bitlength: " + bi.BitLength + " len:" + len);
            }

            //src.Length < len
            byte[] dst = new byte[len];
            // Right-aligns src in dst. The leading bytes stay zero, which keeps the big-endian
            // value unchanged.
            Array.Copy(src, 0, dst, len - src.Length, src.Length);
            return dst;
        }

        /// <summary>
        /// Parses file data
        /// </summary>
        /// <param name="data">file content</param>
        /// <returns>the rsa private key</returns>
        public static RsaPrivateKey Load(byte[] data)
        {
            // Loads with an empty password string.
            AsymmetricKeyParameter keyparam = OpenSslUtil.LoadPrivateKey(data, string.Empty);

            // Only CRT-form RSA keys are accepted. Any other key type from the file raises
            // WrongPrivateKeyException.
            if (keyparam is RsaPrivateCrtKeyParameters)
            {
                return new RsaPrivateKey((RsaPrivateCrtKeyParameters)keyparam);
            }
            else
            {
                throw new WrongPrivateKeyException("file is not RSA private key! file content: " + keyparam);
            }
        }

        /// <summary>
        /// Same as Load(byte[]), but with the password passed through to decrypt an encrypted key.
        /// </summary>
        public static RsaPrivateKey Load(byte[] data, string password)
        {
            AsymmetricKeyParameter keyparam = OpenSslUtil.LoadPrivateKey(data, password);

            if (keyparam is RsaPrivateCrtKeyParameters)
            {
                return new RsaPrivateKey((RsaPrivateCrtKeyParameters)keyparam);
            }
            else
            {
                throw new WrongPrivateKeyException("file is not RSA private key! file content: " + keyparam);
            }
        }
    }
}
