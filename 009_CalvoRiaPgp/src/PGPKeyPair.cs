using System;
using System.Linq;
using CalvoRia.Pgp.Helper;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.IO;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// This class represents a Private/Public key pair in PGP cryptography
    /// </summary>
    public class PGPKeyPair : KeyPairInformation
    {
        /// <summary>
        /// Empty instance for the static generators, which fill both rings themselves. Callers
        /// outside the class cannot get a pair with no rings through this constructor.
        /// </summary>
        private PGPKeyPair()
        {
        }

        /// <summary>
        /// Key pair from byte data, the key pair CAN BE encrypted by PGP ASCII armo,
        /// the library will decrypt the armor   
        /// </summary>
        /// <param name="keyBytes">The key pair, can be binary/armored</param>
        public PGPKeyPair(byte[] keyBytes)
            : this(new MemoryStream(keyBytes))
        {
        }

        /// <summary>
        /// Key pair from stream (file opened for example), the key pair CAN BE encrypted by PGP ASCII armo,
        /// the library will decrypt the armor   
        /// </summary>
        /// <param name="keyStream">The input stream where the key is stored</param>
        public PGPKeyPair(Stream keyStream)
        {
            // Only PgpException is turned into NonPGPDataException here. Other exceptions from the
            // stream reach the caller unchanged.
            try
            {
                this.LoadKeyStream(keyStream);
            }
            catch (PgpException exc)
            {
                throw new NonPGPDataException(ErrorText.NonPGPDataException, exc);
            }
        }
        
        /// <summary>
        /// Will construct a key pair from its file, the key pair CAN BE encrypted by PGP ASCII armo,
        /// the library will decrypt the armor
        /// </summary>
        /// <param name="fileName">The file where key pair is stored</param>
        public PGPKeyPair(string fileName)
        {
            // Both PgpException and IOException become NonPGPDataException, so a missing or
            // unreadable file looks the same to the caller as bad key data.
            try
            {
                // The using block disposes the opened source once the rings have been parsed. The
                // parsed rings do not depend on the stream after that.
                using (Stream inStream = PgpConversionHelper.OpenKeySource(fileName, ErrorText.ContentNotFound))
                {
                    this.LoadKeyStream(inStream);
                }
            }
            catch (PgpException exc)
            {
                throw new NonPGPDataException(ErrorText.NonPGPDataException, exc);
            }
            catch (IOException exc)
            {
                throw new NonPGPDataException(ErrorText.NonPGPDataException, exc);
            }
        }

        /// <summary>
        /// Builds a pair from two separate files. The public key of the secret ring must have the
        /// same key id as the public ring, or WrongPrivateKeyException is thrown.
        /// </summary>
        public PGPKeyPair(string publicKeyFileName, string privateKeyFileName)
        {            
            try
            {
                using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
                {
                    using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                    {
                        // The public file must be loaded first. When the secret ring is parsed, a
                        // public ring is derived from it only if none is set yet. With this order,
                        // the public file's ring is kept and the check below compares two
                        // independent sources.
                        this.LoadKeyStream(publicKeyStream);
                        this.LoadKeyStream(privateKeyStream);
                    }
                }

                // This compares key ids only, the 64-bit identifiers, and not the full key
                // material.
                if (this.PrivateRing.GetPublicKey().KeyId != this.PublicRing.GetPublicKey().KeyId)
                {
                    throw new WrongPrivateKeyException(ErrorText.PGPKeyPairWrongKeyPair);
                }
            }
            catch (PgpException exc)
            {
                throw new NonPGPDataException(ErrorText.NonPGPDataException, exc);
            }
            catch (IOException exc)
            {
                throw new NonPGPDataException(ErrorText.NonPGPDataException, exc);
            }
        }

        /// <summary>
        /// Static, so one value is shared by every generator call in the process and passed
        /// unchanged to KeyStore.GenerateKeyRing.
        /// </summary>
        private static bool allowMD5 = true;

        /// <summary>
        /// Will generate ECC PGP key pair
        /// </summary>
        /// <param name="curve">The curve we want to use</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            // Default preference lists for ECC. Unlike the RSA and ElGamal defaults, they contain
            // no RIPEMD160, MD5 or TWOFISH and do include SHA224.
            return PGPKeyPair.GenerateEccKeyPair(
                    curve,
                    userId,
                    password,
                    new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },
                    new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA1, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },
                    new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES }
                );
        }

        /// <summary>
        /// Will generate ECC PGP key pair
        /// </summary>
        /// <param name="curve">The curve we want to use</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <param name="compressionTypes">Array with Compression to use in the created keys</param>
        /// <param name="hashingAlgorithmTypes">Array with Hashing Algorithms to use in the created keys</param>
        /// <param name="cipherTypes">Array with Ciphers to use in the created keys</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // The bit size comes from the curve. P384 gives 384 and P521 gives 521, and any other
            // curve falls back to 256.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            PGPKeyPair returnVal = new PGPKeyPair();            

            // The ECC path passes AES_256 and false as the last two arguments, while the RSA and
            // ElGamal path passes CAST5 and true. An expiry of 0L is used here where the dated
            // overloads pass a day count.
            PgpKeyRingGenerator keyRingGen = KeyStore.GenerateKeyRing(
                false,
                keySize,
                userId,
                KeyAlgorithm.EC.ToString(),
                password,
                KeyStore.CompressionAlgorithmsToString(compressionTypes),
                KeyStore.HashAlgorithmsToString(hashingAlgorithmTypes),
                KeyStore.CypherAlgorithmsToString(cipherTypes),
                PGPKeyPair.allowMD5,
                0L,
                CypherAlgorithm.AES_256,
                false
            );

            // Both rings come from the same generator, so they describe the same master key.
            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();

            returnVal.PublicRing = publicKeyRing;
            returnVal.PrivateRing = secretKeyRing;

            return returnVal;
        }

        /// <summary>
        /// Generate ECC key pair with expiration date
        /// </summary>
        /// <param name="curve">The curve we want to use</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <param name="compressionTypes">Array with Compression to use in the created keys</param>
        /// <param name="hashingAlgorithmTypes">Array with Hashing Algorithms to use in the created keys</param>
        /// <param name="cipherTypes">Array with Ciphers to use in the created keys</param>
        /// <param name="expirationDate">The date when the key will expire</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            PGPKeyPair returnVal = new PGPKeyPair();            

            PgpKeyRingGenerator keyRingGen;
            PgpSecretKeyRing secretKeyRing;
            PgpPublicKeyRing publicKeyRing;

            // The expiry is measured from the local clock at call time. Only whole days are passed
            // on, and TimeSpan.Days truncates toward zero. For example, 10 days and 18 hours ahead
            // gives 10.
            TimeSpan timeSpan = expirationDate.Subtract(DateTime.Now);
            keyRingGen = KeyStore.GenerateKeyRing(
                false,
                keySize,
                userId,
                KeyAlgorithm.EC.ToString(),
                password,
                KeyStore.CompressionAlgorithmsToString(compressionTypes),
                KeyStore.HashAlgorithmsToString(hashingAlgorithmTypes),
                KeyStore.CypherAlgorithmsToString(cipherTypes),
                PGPKeyPair.allowMD5,
                timeSpan.Days,
                CypherAlgorithm.AES_256,
                false
            );

            secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            publicKeyRing = keyRingGen.GeneratePublicKeyRing();

            returnVal.PublicRing = publicKeyRing;
            returnVal.PrivateRing = secretKeyRing;            

            return returnVal;
        }

        /// <summary>
        /// Will generate ELGamal PGP key pair
        /// </summary>
        /// <param name="keySize">The size of the private key, 1024/2048/4096 are preferred</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateElgamalKeyPair(int keySize, string userId, string password)
        {
            // ElGamal and RSA share the same default lists. Each list is passed in the order
            // written to KeyStore's string converters.
            return PGPKeyPair.GenerateKeyPair(
                    keySize,
                    userId,
                    KeyAlgorithm.ELGAMAL,
                    password,
                    new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB },
                    new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA1, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.RIPEMD160, HashAlgorithm.MD5 },
                    new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES, CypherAlgorithm.TWOFISH }
                );
        }

        /// <summary>
        /// Will generate RSA PGP key pair
        /// </summary>
        /// <param name="keySize">The size of the private key, 1024/2048/4096 are preferred</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateRsaKeyPair(int keySize, string userId, string password)
        {
            return PGPKeyPair.GenerateKeyPair(
                    keySize,
                    userId,
                    KeyAlgorithm.RSA,
                    password,
                    new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB },
                    new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA1, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.RIPEMD160, HashAlgorithm.MD5 },
                    new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES, CypherAlgorithm.TWOFISH }
                );
        }

        /// <summary>
        /// Will generate PGP key pair using all available algorithms and compression
        /// </summary>
        /// <param name="keySize">The size of the private key, 1024/2048/4096 are preferred</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <param name="keyAlgorithm">The Key Generation Algorithm</param>
        /// <param name="compressionTypes">Array with Compression to use in the created keys</param>
        /// <param name="hashingAlgorithmTypes">Array with Hashing Algorithms to use in the created keys</param>
        /// <param name="cipherTypes">Array with Ciphers to use in the created keys</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // General generator for the algorithms named by KeyAlgorithm. The algorithm is passed
            // to KeyStore by its enum name.
            PGPKeyPair returnVal = new PGPKeyPair();            

            PgpKeyRingGenerator keyRingGen = KeyStore.GenerateKeyRing(
                false,
                keySize,
                userId,
                keyAlgorithm.ToString(),
                password,
                KeyStore.CompressionAlgorithmsToString(compressionTypes),
                KeyStore.HashAlgorithmsToString(hashingAlgorithmTypes),
                KeyStore.CypherAlgorithmsToString(cipherTypes),
                PGPKeyPair.allowMD5,
                0L,
                CypherAlgorithm.CAST5,
                true
            );

            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();

            returnVal.PublicRing = publicKeyRing;
            returnVal.PrivateRing = secretKeyRing;

            return returnVal;
        }

        /// <summary>
        /// Generate PGP key pair with expiration date
        /// </summary>
        /// <param name="keySize">The size of the private key, 1024/2048/4096 are preferred</param>
        /// <param name="userId">The name of the owner of the key</param>
        /// <param name="password">The password that will protect the private key</param>
        /// <param name="keyAlgorithm">The Key Generation Algorithm</param>
        /// <param name="compressionTypes">Array with Compression to use in the created keys</param>
        /// <param name="hashingAlgorithmTypes">Array with Hashing Algorithms to use in the created keys</param>
        /// <param name="cipherTypes">Array with Ciphers to use in the created keys</param>
        /// <param name="expirationDate">The date when the key will expire</param>
        /// <returns>Key pair that can be used in different PGP operations</returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            PGPKeyPair returnVal = new PGPKeyPair();            

            PgpKeyRingGenerator keyRingGen;
            PgpSecretKeyRing secretKeyRing;
            PgpPublicKeyRing publicKeyRing;

            // Same whole-day truncation as the ECC overload. A date less than one day ahead yields
            // 0 days.
            TimeSpan timeSpan = expirationDate.Subtract(DateTime.Now);
            keyRingGen = KeyStore.GenerateKeyRing(
                false,
                keySize,
                userId,
                keyAlgorithm.ToString(),
                password,
                KeyStore.CompressionAlgorithmsToString(compressionTypes),
                KeyStore.HashAlgorithmsToString(hashingAlgorithmTypes),
                KeyStore.CypherAlgorithmsToString(cipherTypes),
                PGPKeyPair.allowMD5,
                timeSpan.Days,
                CypherAlgorithm.CAST5,
                true
            );

            secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            publicKeyRing = keyRingGen.GeneratePublicKeyRing();

            returnVal.PublicRing = publicKeyRing;
            returnVal.PrivateRing = secretKeyRing;            

            return returnVal;
        }

        /// <summary>
        /// Change the password used to protected the private key
        /// </summary>
        public void ChangePrivateKeyPassword(string oldPassword, string newPassword)
        {
            // PrivateRing is null when the loaded data held only a public ring, so the password
            // cannot be changed in that case.
            PgpSecretKeyRing pgpSecretKeyRing = this.PrivateRing;

            if (pgpSecretKeyRing == null)
            {
                throw new WrongPrivateKeyException(ErrorText.ChangePasswordNoSecretRing);
            }

            // The secret key is re-encrypted with the cipher it already uses, so only the password
            // changes.
            SymmetricKeyAlgorithmTag encAlgorithm = pgpSecretKeyRing.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // CopyWithNewPassword returns a new ring and leaves the current one untouched. A
                // null oldPassword or newPassword fails on ToCharArray before Bouncy Castle is
                // called.
                pgpSecretKeyRing = PgpSecretKeyRing.CopyWithNewPassword(pgpSecretKeyRing, oldPassword.ToCharArray(), newPassword.ToCharArray(), encAlgorithm, new Org.BouncyCastle.Security.SecureRandom());
            }
            catch (PgpException exc)
            {
                // A wrong old password is recognised only by the lowercased message starting with
                // ErrorText.ChangePasswordWrongException. Any other PgpException is rethrown as
                // is.
                if (exc.Message.ToLower().StartsWith(ErrorText.ChangePasswordWrongException))
                {
                    throw new WrongPasswordException(exc.Message, exc.InnerException);
                }
                else
                {
                    throw exc;
                }
            }

            // The new ring is stored only after a successful copy, so a failed change leaves the
            // pair with its old password.
            this.PrivateRing = pgpSecretKeyRing;
        }

        /// <summary>
        /// Accepts binary or ASCII-armored input. Rings found later in the stream overwrite those
        /// found earlier.
        /// </summary>
        internal void LoadKeyStream(Stream keyStream)
        {
            // GetDecoderStream decides between armored and binary input. Disposing it also
            // disposes the stream it wraps.
            using (Stream inStream = PgpUtilities.GetDecoderStream(keyStream))
            {
                if (inStream is ArmoredInputStream)
                {
                    ArmoredInputStream armored = (ArmoredInputStream)inStream;

                    // Armored input can hold several armor blocks one after another, so parsing
                    // repeats until the armored stream reports its end.
                    while (!armored.IsEndOfStream())
                    {
                        if (!this.parseKeyStream(armored))
                            break;
                    }
                }
                else
                {
                    if (!this.parseKeyStream(inStream))
                        return;
                }
            }
        }

        /// <summary>
        /// Reads every PGP object in the stream. Public rings set PublicRing and secret rings set
        /// PrivateRing, and any other object type stops loading with an exception.
        /// </summary>
        protected bool parseKeyStream(Stream inStream)
        {
            PgpObjectFactory factory = new PgpObjectFactory(inStream);

            // NextPgpObject returns null at the end of the data, so an empty stream leaves both
            // rings as they were.
            PgpObject nextObject = factory.NextPgpObject();

            while (nextObject != null)
            {
                if (nextObject is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)nextObject;
                    this.PublicRing = publicKeyRing;
                }
                else if (nextObject is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing secretKeyRing = (PgpSecretKeyRing)nextObject;
                    this.PrivateRing = secretKeyRing;

                    // A public ring is derived from the secret ring's master public key only when
                    // no public ring has been seen yet. A public ring appearing later in the
                    // stream still overwrites it.
                    if (this.PublicRing == null)
                    {
                        this.PublicRing = new PgpPublicKeyRing(secretKeyRing.GetPublicKey().GetEncoded());
                    }
                }
                else
                {
                    // Objects that are not key rings, such as signatures or literal data, are
                    // rejected rather than skipped. The message names the object type found.
                    throw new PGPException(ErrorText.PGPKeyPairParseError + nextObject.GetType());
                }

                nextObject = factory.NextPgpObject();
            }            

            return true;
        }
    }
}
