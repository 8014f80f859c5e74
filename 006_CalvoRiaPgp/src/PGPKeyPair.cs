using System;
using System.IO;

using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1;
using System.Linq;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Extension of the class <see cref="KeyPairInformation"/>, that allow it to manage PGP Keys through utilising the BouncyCastle library.
    /// </summary>
    public class PGPKeyPair: KeyPairInformation
    {
        #region Key Generation
        /// <summary>
        /// Private so the generators below are the only way to build a pair without input; they
        /// fill PublicRing and PrivateRing themselves.
        /// </summary>
        private PGPKeyPair()
        {
        }

        /// <summary>
        /// Generates a key pair, that uses one of the Eliptic Curves. The default parameters here ares:
        /// 
        /// <ul>
        /// <li>compressionTypes = {PGPCompressionAlgorithm.PGP_ZIP, PGPCompressionAlgorithm.PGP_BZIP2, PGPCompressionAlgorithm.PGP_ZLIB, PGPCompressionAlgorithm.PGP_UNCOMPRESSED   }</li>
        /// <li>hashingAlgorithmTypes at place { PGPHashingAlgorithm.PGP_SHA256, PGPHashingAlgorithm.PGP_SHA1, PGPHashingAlgorithm.PGP_SHA384, PGPHashingAlgorithm.PGP_SHA512, PGPHashingAlgorithm.PGP_SHA224 }</li>
        /// <li>cipherTypes at place { PGPCyphers.PGP_AES_256, PGPCyphers.PGP_AES_192, PGPCyphers.PGP_AES_128, PGPCyphers.PGP_CAST5, PGPCyphers.PGP_3DES }</li>
        /// </ul>
        /// </summary>
        /// <param name="curve">Eliptic Curves are with a FIXED SIZE, that is why you don't need to specify a size. Please use PGPKeyPair#GenerateEccKeyPair(curve, userId, password, compressionTypes, hashingAlgorithmTypes, cipherTypes) for customised compression Type,
        /// hashingAlgorithmTypes and cipherTypes</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            // The order of each array is the preference order passed on to the key ring generator,
            // so the first entry in each list is the most preferred.
            return GenerateEccKeyPair(curve, userId, password, new CompressionAlgorithm[] {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB,
                CompressionAlgorithm.UNCOMPRESSED
            }, new HashAlgorithm[]{
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA1,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.SHA224
            }, new CypherAlgorithm[]{
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
                CypherAlgorithm.CAST5,
                CypherAlgorithm.TRIPLE_DES
            });
        }

        /// <summary>
        /// Generates a key pair, that uses one of the Eliptic Curves.
        /// </summary>
        /// <param name="curve">Eliptic Curves are with a FIXED SIZE, that is why you don't need to specify a size. Please use PGPKeyPair#GenerateEccKeyPair(curve, userId, password) for using the default compression Type,
        /// hashingAlgorithmTypes and cipherTypes</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <param name="compressionTypes">Compression algorithms that are used to compress any data that is encrypted with the key pair.</param>
        /// <param name="hashingAlgorithmTypes">Hashing algorithms with which the key pair can sign messages.</param>
        /// <param name="cipherTypes">Symmetric ciphers with which the key pair can encrypt messages.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 or P521 falls through to 256, so an unlisted curve value
            // silently becomes a 256-bit key.
            int keySize = 256; //P256 is the default one

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            PGPKeyPair result = new PGPKeyPair();

            // The zero passed for the expiry days produces a key with no expiration; ECC keys pass
            // AES_256 as the private key protection cipher and false as the last flag, unlike the
            // RSA and ElGamal path.
            var senderKeyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, KeyAlgorithm.EC.ToString(), password, KeyStore.ToString(compressionTypes), KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes), useUtcDate, 0, CypherAlgorithm.AES_256, false);

            // Both rings come from the same generator, so the public ring matches the secret
            // ring's key ids.
            PgpSecretKeyRing pkr = senderKeyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing pubkr = senderKeyRingGenerator.GeneratePublicKeyRing();

            result.PublicRing = pubkr;
            result.PrivateRing = pkr;

            return result;
        }

        /// <summary>
        /// Generates a key pair, that uses one of the Eliptic Curves.
        /// </summary>
        /// <param name="curve">Eliptic Curves are with a FIXED SIZE, that is why you don't need to specify a size. Please use PGPKeyPair#GenerateEccKeyPair(curve, userId, password) for using the default compression Type,
        /// hashingAlgorithmTypes and cipherTypes</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <param name="compressionTypes">Compression algorithms that are used to compress any data that is encrypted with the key pair.</param>
        /// <param name="hashingAlgorithmTypes">Hashing algorithms with which the key pair can sign messages.</param>
        /// <param name="cipherTypes">Symmetric ciphers with which the key pair can encrypt messages.</param>
        /// <param name="expirationDate">Expiration date of the key. After this expiration date, if you try to use the key to encrypt or decrypt/verify messages you will get a {PGPException.KeyIsExpiredException} exception.  </param>
        /// <returns></returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            // Same curve-to-size mapping as the overload without an expiry date; keep the two in
            // step.
            int keySize = 256; //P256 is the default one

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            PGPKeyPair result = new PGPKeyPair();

            // Measures against local time, not UTC, even when useUtcDate is set.
            TimeSpan ts = expirationDate.Subtract(DateTime.Now);

            // Only whole days are passed: ts.Days truncates, so an expiry 36 hours away gives 1,
            // and a date less than a day away gives 0, which is the same value the no-expiry
            // overload passes.
            var senderKeyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, KeyAlgorithm.EC.ToString(), password,
                KeyStore.ToString(compressionTypes), KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes),
                useUtcDate, ts.Days, CypherAlgorithm.AES_256, false);

            PgpSecretKeyRing pkr = senderKeyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing pubkr = senderKeyRingGenerator.GeneratePublicKeyRing();

            result.PublicRing = pubkr;
            result.PrivateRing = pkr;

            return result;
        }

        /// <summary>
        /// Generates a key pair, that uses Elgamal assymetric encryption accompanied by DSS signing.
        /// 
        /// <ul>
        /// <li>compressionTypes = {PGPCompressionAlgorithm.PGP_ZIP, PGPCompressionAlgorithm.PGP_UNCOMPRESSED, PGPCompressionAlgorithm.PGP_BZIP2, PGPCompressionAlgorithm.PGP_ZLIB   }</li>
        /// <li>hashingAlgorithmTypes at place { PGPHashingAlgorithm.PGP_SHA256, PGPHashingAlgorithm.PGP_SHA1, PGPHashingAlgorithm.PGP_SHA384, PGPHashingAlgorithm.PGP_SHA512, PGPHashingAlgorithm.PGP_RIPEMD160 , PGPHashingAlgorithm.PGP_MD5}</li>
        /// <li>cipherTypes at place { PGPCyphers.PGP_AES_256, PGPCyphers.PGP_AES_192, PGPCyphers.PGP_AES_128, PGPCyphers.PGP_CAST5, PGPCyphers.PGP_3DES, PGPCyphers.PGP_TWOFISH }</li>
        /// </ul>
        /// </summary>
        /// <param name="keySize">Size of the key in bits. Please use PGPKeyPair#GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes) for customised compression Type,
        /// hashingAlgorithmTypes and cipherTypes</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateElgamalKeyPair(int keySize, string userId, string password)
        {
            // Expiry is not set on this path, and the hash list includes RIPEMD160 and MD5, which
            // the ECC defaults omit.
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ELGAMAL, password, new CompressionAlgorithm[] {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.UNCOMPRESSED,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB
            }, new HashAlgorithm[]{
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA1,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.RIPEMD160,
                HashAlgorithm.MD5
            }, new CypherAlgorithm[]{
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
                CypherAlgorithm.CAST5,
                CypherAlgorithm.TRIPLE_DES,
                CypherAlgorithm.TWOFISH
            });
        }

        /// <summary>
        /// Generates a key pair, that uses RSA to both sign and ecrypt messages.
        /// 
        /// <ul>
        /// <li>compressionTypes = {PGPCompressionAlgorithm.PGP_ZIP, PGPCompressionAlgorithm.PGP_UNCOMPRESSED, PGPCompressionAlgorithm.PGP_BZIP2, PGPCompressionAlgorithm.PGP_ZLIB   }</li>
        /// <li>hashingAlgorithmTypes at place { PGPHashingAlgorithm.PGP_SHA256, PGPHashingAlgorithm.PGP_SHA1, PGPHashingAlgorithm.PGP_SHA384, PGPHashingAlgorithm.PGP_SHA512, PGPHashingAlgorithm.PGP_RIPEMD160 , PGPHashingAlgorithm.PGP_MD5}</li>
        /// <li>cipherTypes at place { PGPCyphers.PGP_AES_256, PGPCyphers.PGP_AES_192, PGPCyphers.PGP_AES_128, PGPCyphers.PGP_CAST5, PGPCyphers.PGP_3DES, PGPCyphers.PGP_TWOFISH }</li>
        /// </ul> 
        /// </summary>
        /// <param name="keySize">Possible key sizes are 384, 512, 1024, 1536. It is recommended to only use the 2048, 3072 or 4096 values, as the smaller key sizes are considered vulnerable.</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateRsaKeyPair(int keySize, string userId, string password)
        {
            // Same defaults as the ElGamal generator; only the key algorithm differs.
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA, password, new CompressionAlgorithm[] {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.UNCOMPRESSED,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB
            }, new HashAlgorithm[]{
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA1,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.RIPEMD160,
                HashAlgorithm.MD5
            }, new CypherAlgorithm[]{
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
                CypherAlgorithm.CAST5,
                CypherAlgorithm.TRIPLE_DES,
                CypherAlgorithm.TWOFISH
            });
        }

        /// <summary>
        /// Generates a RSA or elGamal key pair.
        /// </summary>
        /// <param name="keySize">Possible key sizes are 384, 512, 1024, 1536. It is recommended to only use the 2048, 3072 or 4096 values, as the smaller key sizes are considered vulnerable.</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <param name="keyAlgorithm">Asymmetric algorithm used to generate the key pair.</param>
        /// <param name="compressionTypes">Compression algorithms that are used to compress any data that is encrypted with the key pair.</param>
        /// <param name="hashingAlgorithmTypes">Hashing algorithms with which the key pair can sign messages.</param>
        /// <param name="cipherTypes">Symmetric ciphers with which the key pair can encrypt messages.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // keySize is passed through unchecked, so an unsupported size fails inside the key
            // ring generator rather than here.
            PGPKeyPair result = new PGPKeyPair();

            // The secret key is protected with CAST5 on this path, and the final flag is true,
            // whereas the ECC generators pass AES_256 and false.
            var senderKeyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(), password, KeyStore.ToString(compressionTypes), KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes), useUtcDate, 0, CypherAlgorithm.CAST5, true);

            PgpSecretKeyRing pkr = senderKeyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing pubkr = senderKeyRingGenerator.GeneratePublicKeyRing();

            result.PublicRing = pubkr;
            result.PrivateRing = pkr;

            return result;
        }

        /// <summary>
        /// Generates a RSA or elGamal key pair.
        /// </summary>
        /// <param name="keySize">Possible key sizes are 384, 512, 1024, 1536. It is recommended to only use the 2048, 3072 or 4096 values, as the smaller key sizes are considered vulnerable.</param>
        /// <param name="userId">A user identification for the key, it is usually in the form of an email address.</param>
        /// <param name="keyAlgorithm">Asymmetric algorithm used to generate the key pair.</param>
        /// <param name="compressionTypes">Compression algorithms that are used to compress any data that is encrypted with the key pair.</param>
        /// <param name="hashingAlgorithmTypes">Hashing algorithms with which the key pair can sign messages.</param>
        /// <param name="cipherTypes">Symmetric ciphers with which the key pair can encrypt messages.</param>
        /// <param name="expirationDate">Expiration date of the key. After this expiration date, if you try to use the key to encrypt or decrypt/verify messages you will get a {PGPException.KeyIsExpiredException} exception.  </param>
        /// <returns></returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            PGPKeyPair result = new PGPKeyPair();

            // As with the ECC overload, the difference uses local time and is cut to whole days,
            // so a past date gives zero or a negative day count.
            TimeSpan ts = expirationDate.Subtract(DateTime.Now);

            var senderKeyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId,
                keyAlgorithm.ToString(), password, KeyStore.ToString(compressionTypes),
                KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes),
                useUtcDate, ts.Days, CypherAlgorithm.CAST5, true);

            PgpSecretKeyRing pkr = senderKeyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing pubkr = senderKeyRingGenerator.GeneratePublicKeyRing();

            result.PublicRing = pubkr;
            result.PrivateRing = pkr;

            return result;
        }

        /// <summary>
        /// This static flag is used while we are generating a new PGPKey, to specify the time format 
        /// that the key will be generated.
        ///
        /// The default value of the flag is <code> true </code>
        /// </summary>
        private static bool useUtcDate = true;

        /// <summary>
        /// Re-encrypts every secret key in the ring with the new password and keeps the cipher
        /// currently protecting the master key. PrivateRing is replaced only after the copy
        /// succeeds, so a failure leaves the old ring in place.
        /// </summary>
        public void ChangePrivateKeyPassword(string oldPassword, string newPassword)
        {
            // A pair loaded from a public-only key has no private ring, which is reported as a
            // wrong private key rather than a null reference.
            PgpSecretKeyRing skr = this.PrivateRing;

            if (skr == null)
            {
                throw new WrongPrivateKeyException("This key pair has no private key component.");
            }

            // Reads the cipher from the master key only; subkeys are re-encrypted with this same
            // algorithm.
            var algo = skr.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // A null oldPassword or newPassword throws NullReferenceException here, before any
                // re-encryption is attempted.
                skr = PgpSecretKeyRing.CopyWithNewPassword(skr, oldPassword.ToCharArray(), newPassword.ToCharArray(), algo, new SecureRandom());
            }
            catch (PgpException e)
            {
                // A wrong old password shows up only as this checksum message text, so the match
                // depends on the exact wording BouncyCastle uses; any other PgpException is
                // rethrown.
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException(e.Message, e.InnerException);
                }
                else
                {
                    // Rethrowing with "throw e" resets the stack trace to this line.
                    throw e;
                }
            }

            this.PrivateRing = skr;
        }

        /// <summary>
        /// Creates a PGP Key objects from the stream. The stream MUST contain a single PGP key. In case the stream contains more than one, 
        /// an exception will be thrown
        /// </summary>
        /// <param name="keyBytes"></param>
        public PGPKeyPair(byte[] keyBytes) : this(new MemoryStream(keyBytes))
        {

        }

        /// <summary>
        /// Creates a PGP Key objects from the stream. The stream MUST contain a single PGP key. In case the stream contains more than one, 
        /// an exception will be thrown
        /// </summary>
        /// <param name="keyStream"></param>
        public PGPKeyPair(Stream keyStream)
        {
            try
            {
                // Only PgpException is converted here; IO errors from the stream reach the caller
                // unchanged.
                importKeyFile(keyStream);
            }
            catch (PgpException e)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", e);
            }

        }

        /// <summary>
        /// Creates a PGP Key from the input file. The file MUST contain a single PGP key. In case the file contains more than one, 
        /// an exception will be thrown
        /// </summary>
        /// <param name="fileName"></param>
        public PGPKeyPair(String fileName)
        {
            try
            {
                // The argument may be a file path or the key text itself, depending on what
                // ReadFileOrAsciiString accepts; the stream is disposed after parsing.
                using (Stream keyIn = BaseLib.ReadFileOrAsciiString(fileName, "fileName"))
                {
                    importKeyFile(keyIn);
                }
            }
            catch (PgpException e)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", e);
            }
            catch (IOException ioe)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", ioe);
            }
        }

        /// <summary>
        /// Creates a PGP Key from the input files. Those files MUST contain a SINGLE PGP key. In case the file contains more than one, an 
        /// exception will be thrown.
        /// 
        /// <b>Tip</b> Polymorphic constructor.
        /// </summary>
        /// <param name="publicKeyFileName"></param>
        /// <param name="privateKeyFileName"></param>
        public PGPKeyPair(String publicKeyFileName, String privateKeyFileName)
        {
            try
            {
                // Both streams are opened before either is parsed, so a missing private key file
                // fails before any ring is loaded.
                using (Stream pin = File.OpenRead(publicKeyFileName))
                using (Stream priIn = File.OpenRead(privateKeyFileName))
                {
                    // Public is read first so the private file's ring does not trigger the
                    // substitute public ring in parseKeyStream.
                    importKeyFile(pin);
                    importKeyFile(priIn);
                }

                // The master key ids must agree; a null ring from a file that held no key of the
                // expected kind throws NullReferenceException here, which is not caught below.
                if (this.PrivateRing.GetPublicKey().KeyId != this.PublicRing.GetPublicKey().KeyId)
                {
                    throw new WrongPrivateKeyException("The specified private key does not belong to the public key");
                }

            }
            catch (PgpException e)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", e);
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", e);
            }
        }
        #endregion

        #region KeyRing parsing
        internal void importKeyFile(Stream keyStream)
        {


            // GetDecoderStream accepts both ASCII-armored and binary input; disposing it also
            // disposes the caller's stream.
            using (Stream i = PgpUtilities.GetDecoderStream(keyStream))
            {
                if (i is ArmoredInputStream)
                {
                    ArmoredInputStream aIn = (ArmoredInputStream)i;

                    //
                    // read all available blocks
                    //
                    while (!aIn.IsEndOfStream())
                    {
                        if (!this.parseKeyStream(aIn))
                        {
                            // parseKeyStream as shown always returns true, so the loop ends only
                            // at the end of the stream or on an exception.
                            return;
                        }
                    }
                }
                else
                {
                    // Binary input holds one concatenated sequence of objects, parsed in a single
                    // pass.
                    this.parseKeyStream(i);
                }
            }

        }
        /// <summary>
        /// Parses the input strean and stores the public and secret key rings found in it. Any other kind of object
        /// causes a <see cref="PGPException"/>.
        /// </summary>
        /// <param name="inStream"></param>
        /// <returns></returns>
        protected bool parseKeyStream(System.IO.Stream inStream)
        {

            PgpObjectFactory factory = new PgpObjectFactory(inStream);

            Object o = factory.NextPgpObject();
            // A later ring of the same kind overwrites the earlier one, so with several keys only
            // the last of each kind is kept; no exception is thrown for extra keys.
            while (o != null)
            {
                if (o is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing pubRing = (PgpPublicKeyRing)o;

                    this.PublicRing = pubRing;

                }
                else if (o is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing privRing = (PgpSecretKeyRing)o;

                    this.PrivateRing = privRing;

                    // A public ring read earlier is kept even if it belongs to another key; the
                    // substitute ring is only built when none has been seen yet.
                    if (this.PublicRing == null)
                    {
                        // if we don't have public key ring, create "fake" one to match the private key.
                        this.PublicRing = new PgpPublicKeyRing(privRing.GetPublicKey().GetEncoded());
                    }
                }
                else
                {
                    // Any packet other than a key ring, such as encrypted or literal data, stops
                    // parsing; the constructors turn this into NonPGPDataException.
                    throw new PGPException("Unexpected object found: " + o.GetType());
                }

                o = factory.NextPgpObject();
            }

            return true;
        }

        #endregion

    }
}
