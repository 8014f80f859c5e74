using System;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.IO;
using Org.BouncyCastle.Utilities.Encoders;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Security;
using System.Windows.Forms;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Class representing a PGP key stored in one or both PGP keyrings.
    /// This class also provides a set of static methods for key generation
    /// </summary>
    public class PGPKeyPair : KeyPairInformation
    {

        /// <summary>
        /// This is shared by every generation method, so changing it affects all key types
        /// generated afterwards.
        /// </summary>
        static bool useFastParameterGeneration = true;

        /// <summary>
        /// Generates a PGP (ECC) key pair which can be used for digital signatures and encryption. The hashing algorithm is selected depending on the curve.
        /// </summary>
        /// <param name="curve">the curve used for generating the PGP key. It depends on the recipient which keys are acceptable</param>
        /// <param name="userId">user ID which will be embedded inside the certificate</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <returns>the generated key</returns>
        /// <exception cref="PGPException">If there is a problem generating the key</exception>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {            
             // The order of each array is the order of preference written into the key. Changing
             // the order changes which algorithm a sender picks first.
             return GenerateEccKeyPair(curve, userId, password, new CompressionAlgorithm[] { CompressionAlgorithm.ZIP , CompressionAlgorithm.BZIP2 , CompressionAlgorithm.ZLIB , CompressionAlgorithm.UNCOMPRESSED}, 
            new HashAlgorithm[] { HashAlgorithm.SHA256 , HashAlgorithm.SHA1 , HashAlgorithm.SHA384 , HashAlgorithm.SHA512 , HashAlgorithm.SHA224},
            new CypherAlgorithm[] { CypherAlgorithm.AES_256 , CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES}
            );            
        }

        /// <summary>
        /// Generates a PGP (ECC) key pair which can be used for digital signatures and encryption
        /// </summary>
        /// <param name="curve">the curve used for generating the key.</param>
        /// <param name="userId">user ID which will be embedded inside the certificate</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <param name="compressionTypes">The compression algorithms which can be used for compressing encrypted data</param>
        /// <param name="hashingAlgorithmTypes">The hashing algorithms which can be used for digital signatures</param>
        /// <param name="cipherTypes">The cipher algorithms which can be used for encryption</param>
        /// <returns>the generated key</returns>
        /// <exception cref="PGPException">If there is a problem generating the key</exception>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Only P384 and P521 change the size. Every other curve value, including any added
            // later, is generated as 256, so a new curve needs its own branch here.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            PGPKeyPair generatedKeyPair = new PGPKeyPair();          
            // Passes 0 days, the same value the expiring overload passes when the expiry is under
            // a day away.
            PgpKeyRingGenerator keyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, KeyAlgorithm.EC.ToString(), password, KeyStore.JoinCompressionAlgorithms(compressionTypes), KeyStore.JoinHashAlgorithms(hashingAlgorithmTypes), KeyStore.JoinCypherAlgorithms(cipherTypes), useFastParameterGeneration, 0, CypherAlgorithm.AES_256, false);
            PgpSecretKeyRing secretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGenerator.GeneratePublicKeyRing();            
            generatedKeyPair.PublicRing = publicKeyRing;
            generatedKeyPair.PrivateRing = secretKeyRing;
            
            return generatedKeyPair;
        }




        /// <summary>
        /// Generates a PGP (ECC) key pair which can be used for digital signatures and encryption
        /// </summary>
        /// <param name="curve">the curve used for generating the key.</param>
        /// <param name="userId">user ID which will be embedded inside the certificate</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <param name="compressionTypes">The compression algorithms which can be used for compressing encrypted data</param>
        /// <param name="hashingAlgorithmTypes">The hashing algorithms which can be used for digital signatures</param>
        /// <param name="cipherTypes">The cipher algorithms which can be used for encryption</param>
        /// <param name="expirationDate">UTC date used in specifying the expiration of generated keys. DateTime.MinValue makes the generated keys non expirable</param>
        /// <returns>the generated key</returns>
        /// <exception cref="PGPException">If there is a problem generating the key</exception>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            // Only P384 and P521 change the size. Every other curve value, including any added
            // later, is generated as 256, so a new curve needs its own branch here.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            PGPKeyPair generatedKeyPair = new PGPKeyPair();
            PgpKeyRingGenerator keyRingGenerator;
            PgpSecretKeyRing secretKeyRing;
            PgpPublicKeyRing publicKeyRing;

            // The validity period is measured from the current local clock, and TimeSpan.Days
            // drops the partial day. An expiry 10 days and 12 hours ahead passes 10; an expiry 20
            // hours ahead passes 0, the same value the overload without an expiry date passes.
            TimeSpan ts = expirationDate.Subtract(DateTime.Now);

            // Apart from the day count, these arguments must stay in step with the overload
            // without an expiry date, so both ECC paths build the same kind of key.
            keyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, KeyAlgorithm.EC.ToString(), password, KeyStore.JoinCompressionAlgorithms(compressionTypes), KeyStore.JoinHashAlgorithms(hashingAlgorithmTypes), KeyStore.JoinCypherAlgorithms(cipherTypes), useFastParameterGeneration, ts.Days, CypherAlgorithm.AES_256, false);
            secretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            publicKeyRing = keyRingGenerator.GeneratePublicKeyRing();

            generatedKeyPair.PublicRing = publicKeyRing;
            generatedKeyPair.PrivateRing = secretKeyRing;

            return generatedKeyPair;
        }


        /// <summary>
        /// Generates an ElGamal key pair
        /// </summary>
        /// <param name="keySize">the desired key-size</param>
        /// <param name="userId">User ID which will be embedded inside the certificate</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <returns>the generated key</returns>
        /// <exception cref="PGPException">If there is a problem generating the key</exception>
        public static PGPKeyPair GenerateElgamalKeyPair(int keySize, string userId, string password)        
        {
            // Same preference lists as the RSA overload. Keep the two in step unless the key types
            // are meant to differ.
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ElGamal, password,
                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP , CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB },
                new HashAlgorithm[] { HashAlgorithm.SHA256 , HashAlgorithm.SHA1 , HashAlgorithm.SHA384 , HashAlgorithm.SHA512,
                        HashAlgorithm.RIPEMD160, HashAlgorithm.MD5
                },
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES, CypherAlgorithm.TWOFISH}
                            );
        }


        /// <summary>
        /// Generates a RSA key pair.
        /// </summary>
        /// <param name="keySize">the desired key-size</param>
        /// <param name="userId">User ID which will be embedded inside the certificate</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <returns>the generated key</returns>        
        /// <exception cref="PGPException">If there is a problem generating the key</exception>
        public static PGPKeyPair GenerateRsaKeyPair(int keySize, string userId, string password)        
        {
            // Same preference lists as the ElGamal overload. Keep the two in step unless the key
            // types are meant to differ.
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA, password,
                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP , CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB },
                new HashAlgorithm[] { HashAlgorithm.SHA256 , HashAlgorithm.SHA1 , HashAlgorithm.SHA384 , HashAlgorithm.SHA512 , HashAlgorithm.RIPEMD160, HashAlgorithm.MD5                        
                },
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, CypherAlgorithm.TRIPLE_DES, CypherAlgorithm.TWOFISH}
            );
        }

        /// <summary>
        /// Generates a key
        /// </summary>
        /// <param name="keySize">desired key size for the signing key</param>
        /// <param name="userId">user ID which will be embedded inside the certificate</param>
        /// <param name="keyAlgorithm">the type of key to be generated</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <param name="compressionTypes">The compression algorithms which can be used for compressing encrypted data</param>
        /// <param name="hashingAlgorithmTypes">The hashing algorithms which can be used for digital signatures</param>
        /// <param name="cipherTypes">The cipher algorithms which can be used for encryption</param>
        /// <returns>the generated key</returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes,HashAlgorithm[] hashingAlgorithmTypes,CypherAlgorithm[] cipherTypes) 
        {
            PGPKeyPair generatedKeyPair = new PGPKeyPair();
            // Unlike the ECC paths, which pass AES_256 and false, this passes CAST5 and true. Keep
            // the two paths distinct when changing either one.
            PgpKeyRingGenerator keyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(), password, KeyStore.JoinCompressionAlgorithms(compressionTypes),KeyStore.JoinHashAlgorithms(hashingAlgorithmTypes), KeyStore.JoinCypherAlgorithms(cipherTypes), useFastParameterGeneration, 0, CypherAlgorithm.CAST5, true);            
            PgpSecretKeyRing secretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGenerator.GeneratePublicKeyRing();            
            generatedKeyPair.PublicRing = publicKeyRing;
            generatedKeyPair.PrivateRing = secretKeyRing;

            return generatedKeyPair;
        }

        /// <summary>
        /// Generates a key
        /// </summary>
        /// <param name="keySize">desired key size for the signing key</param>
        /// <param name="userId">user ID which will be embedded inside the certificate</param>
        /// <param name="keyAlgorithm">the type of key to be generated</param>
        /// <param name="password">password that will protect the secret key</param>
        /// <param name="compressionTypes">The compression algorithms which can be used for compressing encrypted data</param>
        /// <param name="hashingAlgorithmTypes">The hashing algorithms which can be used for digital signatures</param>
        /// <param name="cipherTypes">The cipher algorithms which can be used for encryption</param>
        /// <param name="expirationDate">UTC date used in specifying the expiration of generated keys. DateTime.MinValue makes the generated keys non expirable</param>
        /// <returns>the generated key</returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            PGPKeyPair generatedKeyPair = new PGPKeyPair();
            PgpKeyRingGenerator keyRingGenerator;
            PgpSecretKeyRing secretKeyRing;
            PgpPublicKeyRing publicKeyRing;

            // The validity period is measured from the current local clock, and TimeSpan.Days
            // drops the partial day. An expiry 10 days and 12 hours ahead passes 10; an expiry 20
            // hours ahead passes 0, the same value the overload without an expiry date passes.
            TimeSpan ts = expirationDate.Subtract(DateTime.Now);

            // Apart from the day count, these arguments must stay in step with the overload
            // without an expiry date, so RSA and ElGamal keys come out alike with or without an
            // expiry.
            keyRingGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(), password, KeyStore.JoinCompressionAlgorithms(compressionTypes), KeyStore.JoinHashAlgorithms(hashingAlgorithmTypes), KeyStore.JoinCypherAlgorithms(cipherTypes), useFastParameterGeneration, ts.Days, CypherAlgorithm.CAST5, true);
            secretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            publicKeyRing = keyRingGenerator.GeneratePublicKeyRing();
                        
            generatedKeyPair.PublicRing = publicKeyRing;
            generatedKeyPair.PrivateRing = secretKeyRing;

            return generatedKeyPair;
        }


        /// <summary>
        /// constructor with no arguments. Can be used in cases when the key is programatically generated and loaded in the PublicRing/PrivateRing yourself         
        /// </summary>
        private PGPKeyPair()
        {
            
        }

        /// <summary>
        /// Instantiate the object with the specified PGP key data
        /// </summary>
        /// <param name="keyBytes">the byte contents of the PGP key</param>
        /// <exception cref="NonPGPDataException">If the specified data is not PGP compliant</exception>
        public PGPKeyPair(byte[] keyBytes)
            : this(new MemoryStream(keyBytes))
        {
        }
                

        /// <summary>
        /// Instantiates the object with the PGP key data read from the specified stream
        /// </summary>
        /// <exception cref="NonPGPDataException">If the stream does not contain a PGP key</exception>
        /// <param name="keyStream">the stream to read keys from</param>
        public PGPKeyPair(Stream keyStream)
        {
            try
            {
                ReadKeyStream(keyStream);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ge)
            {
                // Library parse errors are rewrapped so callers deal with one exception type for
                // bad key data. The original error is kept as the inner exception.
                throw new NonPGPDataException("The provided key is not in the correct format", ge);
            }
        }

        /// <summary>
        /// Constructor taking a file with a public key or a public and private key. 
        /// </summary>
        /// <exception cref="NonPGPDataException">If the provided file does not contains a PGP key</exception>
        /// <param name="fileName">the file with the key to read from</param>
        public PGPKeyPair(String fileName)            
        {            
            try
            {                
                // The using block disposes the file stream even if parsing fails. Format and I/O
                // errors are both reported as NonPGPDataException.
                using (Stream keyStream = PgpHelper.OpenFileStream(fileName, "Failed to open the specified key file"))
                {
                    ReadKeyStream(keyStream);             
                }
            }           
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ge)
            {
                throw new NonPGPDataException("The provided key is not in the correct format", ge);
            }
            catch (System.IO.IOException ioe)
            {
                throw new NonPGPDataException("The provided key is not in the correct format", ioe);
            }
        }

        /// <summary>
        /// Reads secret key - Including Private key if present
        /// </summary>
        /// <param name="privateKeyFileName">The key file name</param>
        /// <exception cref="NonPGPDataException">If the file does not contain PGP key</exception>        
        /// <param name="publicKeyFileName">The public key file name</param>
        public PGPKeyPair(String publicKeyFileName, String privateKeyFileName)
        {
            try
            {
                using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
                {
                    // Both files are opened before either is parsed, so a missing private key file
                    // fails before any ring is assigned.
                    using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                    {
                        // Public first: when the secret ring is read afterwards, PublicRing is
                        // already set and is not replaced by one derived from the secret key.
                        ReadKeyStream(publicKeyStream);
                        ReadKeyStream(privateKeyStream);
                    }
                }
                // Both rings must carry the same primary key ID. A private file that belongs to
                // another key is rejected even though each file parsed on its own.
                if (PrivateRing.GetPublicKey().KeyId!= PublicRing.GetPublicKey().KeyId)
                {
                    throw new WrongPrivateKeyException("Private key is associated with different public key. Please use matching keys.");
                }
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ge)
            {
                throw new NonPGPDataException("The provided key is not in the correct format", ge);
            }
            catch (System.IO.IOException ioe)
            {
                throw new NonPGPDataException("The provided key is not in the correct format", ioe);
            }
        }

        /// <summary>
        /// Changes the password protecting the private key. 
        /// </summary>
        /// <exception cref="PGPException">If this key does not contain a private key</exception>
        /// <exception cref="WrongPasswordException">If the oldPassword does not matches the current key password.</exception>
        /// <param name="oldPassword">the current password</param>
        /// <param name="newPassword">the new password</param>
        public void ChangePrivateKeyPassword(string oldPassword, string newPassword)
        {
            PgpSecretKeyRing keyRing = PrivateRing;

            // A key pair loaded from a public key alone has no PrivateRing, so the password change
            // is refused before any crypto work starts.
            if (keyRing == null) {
                throw new WrongPrivateKeyException("This keypair does not contain a private key. EncryptionKeys object with a loaded private key is required for this operation");
            }

            // The secret key is re-protected with the cipher it already uses, so changing the
            // password never changes the protection algorithm.
            SymmetricKeyAlgorithmTag symmetricAlgorithm = keyRing.GetSecretKey().KeyEncryptionAlgorithm;
            try {
                // CopyWithNewPassword returns a new ring and leaves the old one intact. If the old
                // password is wrong, PrivateRing keeps the old protection.
                keyRing = PgpSecretKeyRing.CopyWithNewPassword(keyRing,
                    oldPassword.ToCharArray(), newPassword.ToCharArray(), symmetricAlgorithm, new SecureRandom());
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException pgpe)
            {
                // A wrong old password is recognised only by this lowercased message prefix. If
                // the library wording changes, a wrong password surfaces as a plain PgpException
                // instead of WrongPasswordException.
                if (pgpe.Message.ToLower().StartsWith("checksum mismatch at 0 exp "))
                {
                    throw new Exceptions.WrongPasswordException(pgpe.Message, pgpe.InnerException);
                }
                else {
                    throw pgpe;
                }
            }

            // The new ring must be stored back, or the password change is lost when the method
            // returns.
            PrivateRing = keyRing; // reassign
        }                       

        /// <summary>
        /// Abstracts reading stream from different formats -armored, gzipped, compressed etc
        /// </summary>      
        /// <param name="encKey">public PGP stream</param>
        /// <exception cref="PGPException">if anything wrong happened</exception>
        internal void ReadKeyStream(Stream encKey)
        {
            Stream keyIn = PgpUtilities.GetDecoderStream(encKey);
            try
            {
                if (keyIn is ArmoredInputStream)
                {
                    ArmoredInputStream ais = (ArmoredInputStream)keyIn;
                    // An armored stream can hold several armored blocks, for example a public and
                    // a secret block pasted together. Parsing repeats until the armor reports the
                    // end.
                    while (!ais.IsEndOfStream())
                    {
                        bool result = parseKeyStream(ais);
                        if (!result)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // A binary stream is parsed in one pass, since the object factory walks every
                    // packet until it returns null.
                    bool result = parseKeyStream(keyIn);
                    if (!result)
                    {
                        return;
                    }
                }
            }
            finally
            {
                // The decoder stream is closed even when parsing throws.
                keyIn.Close();
            }
        }


        /// <summary>
        /// Continue reading the stream from a point
        /// </summary>       
        /// <param name="inStream">partially read key stream</param>
        protected bool parseKeyStream(Stream inStream)
        {
            PgpObjectFactory objectFactory = new PgpObjectFactory(inStream);
            PgpObject obj;

            obj = objectFactory.NextPgpObject();

            // An empty stream returns no object, so nothing is assigned and the method still
            // returns true.
            while (obj != null)
            {
                if (obj is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing pgpPub = (PgpPublicKeyRing)obj;
                    // Each ring found overwrites the previous one, so with several rings in one
                    // stream the last of each kind wins.
                    PublicRing = pgpPub;
                }
                else if (obj is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing pgpPriv = (PgpSecretKeyRing)obj;
                    PrivateRing = pgpPriv;
                    // A stream holding only a secret ring still yields a usable PublicRing,
                    // rebuilt from the secret key's public key. An existing PublicRing is kept as
                    // it is.
                    if (PublicRing == null)
                    {
                        PublicRing = new PgpPublicKeyRing(pgpPriv.GetPublicKey().GetEncoded());
                    }
                }
                else
                {
                    // Only key rings are accepted. Any other PGP object, such as a signature or
                    // encrypted data, aborts the whole read, and rings assigned earlier stay as
                    // they are.
                    throw new PGPException("Unexpected object in PGP stream " + obj.GetType());
                }
                 obj = objectFactory.NextPgpObject();
            }            
            return true;
        }



    }
}
