using System;
using System.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// KeyPairInformation defines Pgp key pair generation and manipulation
    /// </summary>
    public class PGPKeyPair : KeyPairInformation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PGPKeyPair"/> class without creating the containing rings
        /// </summary>
        private PGPKeyPair()
            : base() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="PGPKeyPair"/> class and parses the provided PublicRing or secret Ring in the given file name.
        /// </summary>
        /// <param name="fileName">The file name that contains key ring (secret or public).</param>
        public PGPKeyPair(String fileName)
            : base()
        {
            try
            {
                using (Stream inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    ReadKeyStream(inputStream);
                }

            }
            catch (PgpException e)
            {
                // Any parse or read failure is reported as NonPGPDataException, so a caller cannot
                // tell a missing or locked file apart from bad content except through the inner
                // exception.
                throw new NonPGPDataException("Specified file does not contain a valid PGP Private/PublicRing", e);
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("Specified file does not contain a valid PGP Private/PublicRing", e);
            }

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PGPKeyPair"/> class and parses the the two provided rings
        /// </summary>
        /// <param name="publicKeyFileName">Name of the public key file.</param>
        /// <param name="privateKeyFileName">Name of the private key file.</param>
        public PGPKeyPair(String publicKeyFileName, String privateKeyFileName)
            : base()
        {
            try
            {
                // parse public ring
                using (Stream inputStreamPublic = new FileStream(publicKeyFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // parse private ring
                    using (Stream inputStreamPrivate = new FileStream(privateKeyFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Private is read before public so a public ring in the public file
                        // replaces any public ring the private file set or derived; the id check
                        // below then compares the two files.
                        this.ReadKeyStream(inputStreamPrivate);
                        this.ReadKeyStream(inputStreamPublic);
                    }
                }

                // Only the master key ids are compared; a mismatch means the two files hold
                // different key pairs. This throws only after both streams are closed.
                if (PrivateRing.GetPublicKey().KeyId != PublicRing.GetPublicKey().KeyId)
                    throw new WrongPrivateKeyException("The private key you have provided does not belong to the public key you provided");
            }
            catch (PgpException e)
            {
                // Catches only PgpException and IOException, so the WrongPrivateKeyException from
                // the id check, if it is not a PgpException, passes through unchanged.
                throw new NonPGPDataException("Specified file does not contain a valid PGP Private/PublicRing", e);
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("Specified file does not contain a valid PGP Private/PublicRing", e);
            }
        }

        /// <summary>
        /// Generates the new EC Key pair.
        /// </summary>
        /// <param name="curve">The curve.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {
            // Preference lists are in priority order, first entry most preferred; EC defaults
            // leave out RIPEMD160, MD5 and TWOFISH that the RSA and Elgamal defaults include.
            return GenerateEccKeyPair(curve, userId, password,
                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },
                new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA1, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES });
        }
        /// <summary>
        /// Generates the new EC Key pair.
        /// </summary>
        /// <param name="curve">The curve.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="password">The password.</param>
        /// <param name="compressionTypes">The preferred compression algorithms.</param>
        /// <param name="hashingAlgorithmTypes">The preferred hashing algorithms.</param>
        /// <param name="cipherTypes">The preferred cipher types.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password,
                           CompressionAlgorithm[] compressionTypes,
                           HashAlgorithm[] hashingAlgorithmTypes,
                           CypherAlgorithm[] cipherTypes)
        {

            // Any curve other than P384 or P521 gets 256, so an unknown curve value silently
            // becomes a 256-bit key.
            int keySize = EcCurve.P384.Equals(curve) ? 384 : (EcCurve.P521.Equals(curve) ? 521 : 256);


            // ECDSA 
            PGPKeyPair result = new PGPKeyPair();
            // The final 0 is the validity in days, used here for a key with no expiry.
            PgpKeyRingGenerator generator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, KeyAlgorithm.EC.ToString(), password,
                KeyStore.JoinCompressionNames(compressionTypes),
                KeyStore.JoinHashNames(hashingAlgorithmTypes),
                KeyStore.JoinCipherNames(cipherTypes), 0);


            // Both rings come from the same generator, so their key ids always match.
            PgpSecretKeyRing skr = generator.GenerateSecretKeyRing();
            PgpPublicKeyRing pkr = generator.GeneratePublicKeyRing();

            result.PublicRing = pkr;
            result.PrivateRing = skr;

            return result;
        }
        /// <summary>
        /// Generates the new EC Key pair.
        /// </summary>
        /// <param name="curve">The curve.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="password">The password.</param>
        /// <param name="compressionTypes">The preferred compression algorithms.</param>
        /// <param name="hashingAlgorithmTypes">The preferred hashing algorithms.</param>
        /// <param name="cipherTypes">The preferred cipher types.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password,
                           CompressionAlgorithm[] compressionTypes,
                           HashAlgorithm[] hashingAlgorithmTypes,
                           CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {

            int keySize = EcCurve.P384.Equals(curve) ? 384 : (EcCurve.P521.Equals(curve) ? 521 : 256);

            // ECDSA 
            PGPKeyPair result = new PGPKeyPair();

            // Days truncates toward zero: an expiry 36 hours ahead gives 1, one 20 hours ahead
            // gives 0, and a past date gives a negative count.
            long validDays = expirationDate.Subtract(DateTime.Now).Days;
            PgpKeyRingGenerator generator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, KeyAlgorithm.EC.ToString(), password,
                KeyStore.JoinCompressionNames(compressionTypes),
                KeyStore.JoinHashNames(hashingAlgorithmTypes),
                KeyStore.JoinCipherNames(cipherTypes), validDays);


            PgpSecretKeyRing skr = generator.GenerateSecretKeyRing();
            PgpPublicKeyRing pkr = generator.GeneratePublicKeyRing();

            result.PublicRing = pkr;
            result.PrivateRing = skr;

            return result;
        }
        /// <summary>
        /// Generates a new Elgamal key pair.
        /// </summary>
        /// <param name="keySize">Size of the key to be generated.</param>
        /// <param name="userId">The user id (e-mail).</param>
        /// <param name="password">The password.</param>
        public static PGPKeyPair GenerateElgamalKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ELGAMAL, password,
                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB },
                new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA1, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.RIPEMD160, HashAlgorithm.MD5 },
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES, CypherAlgorithm.TWOFISH });
        }
        /// <summary>
        /// Generates a new RSA key pair.
        /// </summary>
        /// <param name="keySize">Size of the key to be generated.</param>
        /// <param name="userId">The user id (e-mail).</param>
        /// <param name="password">The password.</param>
        public static PGPKeyPair GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA, password,
                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB },
                new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA1, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.RIPEMD160, HashAlgorithm.MD5 },
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES, CypherAlgorithm.TWOFISH });
        }
        /// <summary>
        /// Generates a new key pair.
        /// </summary>
        /// <param name="keySize">Size of the key to be generated.</param>
        /// <param name="userId">The user id (e-mail).</param>
        /// <param name="keyAlgorithm">The key algorithm (RSA is recommended).</param>
        /// <param name="password">The password.</param>
        /// <param name="compressionTypes">The preferred compression algorihm.</param>
        /// <param name="hashingAlgorithmTypes">The preferred hashing algorint.</param>
        /// <param name="cipherTypes">The preferred cipher types.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
                           CompressionAlgorithm[] compressionTypes,
                           HashAlgorithm[] hashingAlgorithmTypes,
                           CypherAlgorithm[] cipherTypes)
        {
            PGPKeyPair result = new PGPKeyPair();
            // The algorithm is passed by its enum name, so renaming a KeyAlgorithm member changes
            // the string the key store receives.
            PgpKeyRingGenerator generator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(), password,
                KeyStore.JoinCompressionNames(compressionTypes),
                KeyStore.JoinHashNames(hashingAlgorithmTypes),
                KeyStore.JoinCipherNames(cipherTypes), 0);


            PgpSecretKeyRing skr = generator.GenerateSecretKeyRing();
            PgpPublicKeyRing pkr = generator.GeneratePublicKeyRing();

            result.PublicRing = pkr;
            result.PrivateRing = skr;

            return result;
        }
        /// <summary>
        /// Generates a new key pair.
        /// </summary>
        /// <param name="keySize">Size of the key to be generated.</param>
        /// <param name="userId">The user id (e-mail).</param>
        /// <param name="keyAlgorithm">The key algorithm (RSA is recommended).</param>
        /// <param name="password">The password.</param>
        /// <param name="compressionTypes">The preferred compression algorihm.</param>
        /// <param name="hashingAlgorithmTypes">The preferred hashing algorint.</param>
        /// <param name="cipherTypes">The preferred cipher types.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <returns></returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
                           CompressionAlgorithm[] compressionTypes,
                           HashAlgorithm[] hashingAlgorithmTypes,
                           CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            PGPKeyPair result = new PGPKeyPair();
            // Same truncation as the EC overload: 47 hours ahead gives 1 day; anything under a day
            // gives 0.
            long validDays = expirationDate.Subtract(DateTime.Now).Days;
            PgpKeyRingGenerator generator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(), password,
                KeyStore.JoinCompressionNames(compressionTypes),
                KeyStore.JoinHashNames(hashingAlgorithmTypes),
                KeyStore.JoinCipherNames(cipherTypes), validDays);


            PgpSecretKeyRing skr = generator.GenerateSecretKeyRing();
            PgpPublicKeyRing pkr = generator.GeneratePublicKeyRing();

            result.PublicRing = pkr;
            result.PrivateRing = skr;

            return result;
        }

        /// <summary>
        /// Changes the private key password.
        /// </summary>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        public void ChangePrivateKeyPassword(String oldPassword, String newPassword)
        {
            PgpSecretKeyRing privateRing = PrivateRing;
            if (privateRing == null)
                throw new WrongPrivateKeyException("Missing private key");

            // The new password protects the key with the same symmetric algorithm the old one
            // used.
            SymmetricKeyAlgorithmTag algorithm = privateRing.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // The result is held in a local and assigned only on success, so a failed change
                // leaves PrivateRing as it was.
                privateRing = PgpSecretKeyRing.CopyWithNewPassword(privateRing, oldPassword.ToCharArray(), newPassword.ToCharArray(), algorithm, new SecureRandom());
            }
            catch (PgpException e)
            {
                // A wrong old password is recognised only by the library's message text starting
                // with "checksum mismatch"; other PGP errors are rethrown, and "throw e" resets
                // their stack trace.
                if (e.Message.ToLower().StartsWith("checksum mismatch"))
                    throw new WrongPasswordException(e.Message, e.InnerException);
                else
                    throw e;
            }
            this.PrivateRing = privateRing;
        }
        /// <summary>
        /// Reads every key block in the stream into PublicRing and PrivateRing; a later block of
        /// the same kind replaces an earlier one.
        /// </summary>
        internal void ReadKeyStream(Stream inputStream)
        {

            Stream decodedStream = PgpUtilities.GetDecoderStream(inputStream);
            try
            {
                if (decodedStream is ArmoredInputStream)
                {
                    ArmoredInputStream aiStream = (ArmoredInputStream)decodedStream;

                    // Armored input may hold several armored blocks one after another, so parsing
                    // repeats until the armored stream ends.
                    while (!aiStream.IsEndOfStream())
                    {
                        if (parseKeyStream(aiStream) == false)
                            return;
                    }
                }
                else
                {
                    if (parseKeyStream(decodedStream) == false)
                        return;
                }
            }
            finally
            {
                // Closing the decoder stream may also close the caller's stream; the callers here
                // dispose it anyway.
                decodedStream.Close();
            }
        }

        /// <summary>
        /// Parses the key stream.
        /// </summary>
        /// <param name="inStream">The in stream.</param>
        /// <returns></returns>
        protected Boolean parseKeyStream(Stream inStream)
        {
            PgpObjectFactory pgpf = new PgpObjectFactory(inStream);
            Object o = pgpf.NextPgpObject();
            while (o != null)
            {
                if (o is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing publicRing = (PgpPublicKeyRing)o;
                    this.PublicRing = publicRing;

                }
                else if (o is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing secretRing = (PgpSecretKeyRing)o;
                    this.PrivateRing = secretRing;
                    if (PublicRing == null)
                    {
                        // A secret ring read with no public ring before it gets one rebuilt from
                        // the public parts of its master key and subkeys.
                        MemoryStream publicKeyBytes = new MemoryStream();
                        foreach (PgpSecretKey secretKey in secretRing.GetSecretKeys())
                        {
                            byte[] encodedKey = secretKey.PublicKey.GetEncoded();
                            publicKeyBytes.Write(encodedKey, 0, encodedKey.Length);
                        }
                        this.PublicRing = new PgpPublicKeyRing(publicKeyBytes.ToArray());
                    }

                }
                else
                    throw new PGPException("Invalid or unrecognized PGP block of type: "+o.GetType());

                o = pgpf.NextPgpObject();
            }

            return true;
        }
    }
}
