/*
 * Holds an OpenPGP public key ring and a secret key ring, filled either by reading key data or by
 * generating a new pair. Reading goes from the constructors through importKeyFile, which strips
 * ASCII armor when present, into parseKeyStream. parseKeyStream assigns each key ring it finds to
 * PublicRing or PrivateRing, and builds a public ring from a secret ring when no public ring has
 * been read yet. Generation picks a key size and preference lists, asks KeyStore for a key ring
 * generator and stores both rings it produces. ChangePrivateKeyPassword re-encrypts the stored
 * secret ring and replaces it only when that succeeds.
 */
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.IO;

namespace CalvoRia.Pgp
{
    public class PGPKeyPair : KeyPairInformation
    {

        /// <summary>
        /// This static flag is passed to KeyStore.CreateKeyRingGenerator by every generation
        /// method, so all generated pairs share the same setting.
        /// </summary>
        private static Boolean useUtcDate = true;
        /// <summary>
        /// Creates an empty pair for the static generators, which assign both rings right after
        /// construction.
        /// </summary>
        private PGPKeyPair()
        : base()
        {
        }

        /// <summary>
        /// Wraps the bytes in a MemoryStream, so byte input is parsed exactly like stream input.
        /// </summary>
        public PGPKeyPair(Byte[] keyBytes)
            : this(new MemoryStream(keyBytes))
        {
        }

        public PGPKeyPair(Stream keyStream)
            : base()
        {
            // Only PgpException is turned into NonPGPDataException here; any other exception
            // raised while reading reaches the caller unchanged.
            try
            {
                importKeyFile(keyStream);
            }
            catch (PgpException exc)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", exc);
            }
        }

        public PGPKeyPair(String fileName)
            : base()
        {
            try
            {
                // The using block disposes the stream once import ends, whether parsing succeeded
                // or threw.
                using (Stream inStream = BaseLib.ReadFileOrAsciiString(fileName, "fileName"))
                {

                    importKeyFile(inStream);

                }
            }
            catch (PgpException exc)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", exc);
            }
            catch (IOException exc)
            {
                // Any IOException from opening or reading is reported as the same
                // NonPGPDataException as malformed key data, with the original exception kept as
                // the inner exception.
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", exc);
            }
        }



        /// <summary>
        /// The secret file is imported first so a public ring present in the public file is the
        /// one kept; the secret file sets the private ring.
        /// </summary>
        public PGPKeyPair(String publicKeyFileName, String privateKeyFileName)
            : base()
        {
            try
            {
                using (Stream input = File.OpenRead(publicKeyFileName))
                {
                    using (Stream input2 = File.OpenRead(privateKeyFileName))
                    {
                        // Reading the secret file first lets parseKeyStream derive a public ring
                        // from it, which the public file then overwrites. In the reverse order
                        // PublicRing would already be set, and nothing would be derived.
                        importKeyFile(input2);
                        importKeyFile(input);

                    }
                }

                // Compares the key IDs of the first key in each ring, so a secret file holding a
                // different key pair is rejected even though both files parsed.
                if (PrivateRing.GetPublicKey().KeyId != PublicRing.GetPublicKey().KeyId)
                {

                    throw new WrongPrivateKeyException("The specified private key does not belong to the public key");
                }
            }
            catch (PgpException exc)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", exc);
            }
            catch (IOException exc)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", exc);
            }
        }


        /// <summary>
        /// Supplies fixed compression, hash and cipher preference lists and delegates to the
        /// overload that takes no expiration date.
        /// </summary>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {

            CompressionAlgorithm[] compressionTypes = new CompressionAlgorithm[] {
				    CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, default(CompressionAlgorithm), CompressionAlgorithm.UNCOMPRESSED
			    };

            HashAlgorithm[] hashAlgorithms = new HashAlgorithm[] {
				    HashAlgorithm.SHA256, default(HashAlgorithm), HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224
			    };

            CypherAlgorithm[] cipherTypes = new CypherAlgorithm[] {
				    CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, default(CypherAlgorithm)
			    };

            return GenerateEccKeyPair(curve, userId, password, compressionTypes, hashAlgorithms, cipherTypes);
        }


        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 and P521 is generated with 256 bits; for example,
            // EcCurve.P521 maps to 521.
            Int32 curveBits = 256;
            if (EcCurve.P384.Equals(curve))
            {
                curveBits = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                curveBits = 521;
            }

            PGPKeyPair kp = new PGPKeyPair();
            // Compared with GenerateKeyPair, the ECC path passes AES_256 instead of CAST5 and
            // false instead of true as the last two arguments. Here 0 sits where the expiring
            // overload passes a day count.
            PgpKeyRingGenerator keyRingGen = KeyStore.CreateKeyRingGenerator(false, curveBits, userId, KeyAlgorithm.EC.ToString(),
                        password, KeyStore.ToString(compressionTypes),
                        KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes), useUtcDate, 0, CypherAlgorithm.AES_256, false);


            // Both rings come from the same generator, so they describe the same keys.
            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();
            kp.PublicRing = publicKeyRing;
            kp.PrivateRing = secretKeyRing;
            return kp;
        }

        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            Int32 curveBits = 256;
            if (EcCurve.P384.Equals(curve))
            {
                curveBits = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                curveBits = 521;
            }

            PGPKeyPair kp = new PGPKeyPair();

            // TimeSpan.Days truncates toward zero. An expiration 10 days and 20 hours away passes
            // 10, a date less than a day away passes 0 (the value the non-expiring overload uses),
            // and a past date gives a negative count.
            TimeSpan expireIn = expirationDate.Subtract(DateTime.Now);

            PgpKeyRingGenerator keyRingGen = KeyStore.CreateKeyRingGenerator(false, curveBits, userId, KeyAlgorithm.EC.ToString(),
                        password, KeyStore.ToString(compressionTypes),
                        KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes), useUtcDate, expireIn.Days, CypherAlgorithm.AES_256, false);


            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();
            kp.PublicRing = publicKeyRing;
            kp.PrivateRing = secretKeyRing;
            return kp;
        }

        /// <summary>
        /// ElGamal and RSA use identical default preference lists and differ only in the
        /// KeyAlgorithm handed to GenerateKeyPair.
        /// </summary>
        public static PGPKeyPair GenerateElgamalKeyPair(Int32 keySize, String userId, String password)
        {
            CompressionAlgorithm[] compressionTypes = new CompressionAlgorithm[] {
				    CompressionAlgorithm.ZIP, CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, default(CompressionAlgorithm)
			    };

            HashAlgorithm[] hashAlgorithms = new HashAlgorithm[] {
				    HashAlgorithm.SHA256, default(HashAlgorithm), HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.RIPEMD160, HashAlgorithm.MD5
			    };

            CypherAlgorithm[] cipherTypes = new CypherAlgorithm[] {
				    CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, default(CypherAlgorithm), CypherAlgorithm.TWOFISH
			    };

            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ELGAMAL, password, compressionTypes, hashAlgorithms, cipherTypes);
        }


        public static PGPKeyPair GenerateRsaKeyPair(Int32 keySize, String userId, String password)
        {
            CompressionAlgorithm[] compressionTypes = new CompressionAlgorithm[] {
				    CompressionAlgorithm.ZIP, CompressionAlgorithm.UNCOMPRESSED, CompressionAlgorithm.BZIP2, default(CompressionAlgorithm)
			    };

            HashAlgorithm[] hashAlgorithms = new HashAlgorithm[] {
				    HashAlgorithm.SHA256, default(HashAlgorithm), HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.RIPEMD160, HashAlgorithm.MD5
			    };

            CypherAlgorithm[] cipherTypes = new CypherAlgorithm[] {
				    CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128, CypherAlgorithm.CAST5, default(CypherAlgorithm), CypherAlgorithm.TWOFISH
			    };

            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA, password, compressionTypes, hashAlgorithms, cipherTypes);

        }

        /// <summary>
        /// keyAlgorithm is passed as its enum name string, the same form the ECC path produces with
        /// KeyAlgorithm.EC.ToString().
        /// </summary>
        public static PGPKeyPair GenerateKeyPair(Int32 keySize, String userId, KeyAlgorithm keyAlgorithm, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            PGPKeyPair kp = new PGPKeyPair();
            PgpKeyRingGenerator keyRingGen = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(),
                        password, KeyStore.ToString(compressionTypes),
                        KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes), useUtcDate, 0, CypherAlgorithm.CAST5, true);


            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();
            kp.PublicRing = publicKeyRing;
            kp.PrivateRing = secretKeyRing;
            return kp;
        }

        public static PGPKeyPair GenerateKeyPair(Int32 keySize, String userId, KeyAlgorithm keyAlgorithm, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            PGPKeyPair kp = new PGPKeyPair();
            // The day count is truncated to whole days, as in the expiring ECC overload.
            TimeSpan expireIn = expirationDate.Subtract(DateTime.Now);
            PgpKeyRingGenerator keyRingGen = KeyStore.CreateKeyRingGenerator(false, keySize, userId, keyAlgorithm.ToString(),
                        password, KeyStore.ToString(compressionTypes),
                        KeyStore.ToString(hashingAlgorithmTypes), KeyStore.ToString(cipherTypes), useUtcDate, expireIn.Days, CypherAlgorithm.CAST5, true);


            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();
            kp.PublicRing = publicKeyRing;
            kp.PrivateRing = secretKeyRing;
            return kp;
        }


        public void ChangePrivateKeyPassword(String oldPassword, String newPassword)
        {
            // Works on a local variable, so PrivateRing is replaced only after re-encryption
            // succeeds; a wrong password leaves the stored ring untouched.
            PgpSecretKeyRing secRing = PrivateRing;
            if (secRing == null)
            {
                throw new WrongPrivateKeyException("This key pair has no private key component.");
            }

            // The master secret key's current encryption algorithm is reused for the new ring, so
            // only the password changes.
            SymmetricKeyAlgorithmTag a = secRing.GetSecretKey().KeyEncryptionAlgorithm;
            try
            {
                // CopyWithNewPassword builds a new ring with every secret key re-encrypted. A null
                // oldPassword or newPassword throws NullReferenceException at ToCharArray before
                // the copy starts.
                secRing = PgpSecretKeyRing.CopyWithNewPassword(secRing, oldPassword.ToCharArray(), newPassword.ToCharArray(), a,
                                               new Org.BouncyCastle.Security.SecureRandom());
            }
            catch (PgpException exc)
            {
                // A wrong old password is recognised only by this message prefix, compared in
                // lower case; any other PgpException is rethrown.
                if (exc.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException(exc.Message, exc.InnerException);
                }
                throw exc;
            }

            PrivateRing = secRing;
        }

        internal void importKeyFile(Stream keyStream)
        {
            // GetDecoderStream returns an ArmoredInputStream for ASCII-armored data and a plain
            // binary stream otherwise, which decides the branch below.
            using (Stream inStream = PgpUtilities.GetDecoderStream(keyStream))
            {
                if (inStream is ArmoredInputStream)
                {
                    ArmoredInputStream armoredInput = (ArmoredInputStream)inStream;

                    // Parsing repeats until the armored stream reports its end, so later armored
                    // blocks in the same text, such as a secret key block after a public one, are
                    // also imported.
                    while (!armoredInput.IsEndOfStream())
                    {
                        if (!parseKeyStream(armoredInput))
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (!parseKeyStream(inStream))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads objects until the factory returns null. A later ring of the same kind replaces an
        /// earlier one, so with two public rings only the last is kept. It returns true whenever it
        /// returns at all.
        /// </summary>
        protected Boolean parseKeyStream(Stream inStream)
        {
            PgpObjectFactory pgpFact = new PgpObjectFactory(inStream);
            Object obj = pgpFact.NextPgpObject();
            while (obj != null)
            {
                if (obj is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing pub = (PgpPublicKeyRing)obj;
                    PublicRing = pub;
                }
                else if (obj is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing pri = (PgpSecretKeyRing)obj;
                    PrivateRing = pri;

                    // A secret ring read without a public ring gets a public ring built from all of
                    // its public keys.
                    if (PublicRing == null)
                    {
                        // The encoded public keys are concatenated in ring order, master key
                        // first, and parsed back as one public ring. Each key's encoding carries
                        // the signatures attached to it.
                        MemoryStream pubBytes = new MemoryStream();
                        foreach (PgpSecretKey sk in pri.GetSecretKeys())
                        {
                            Byte[] enc = sk.PublicKey.GetEncoded();
                            pubBytes.Write(enc, 0, enc.Length);
                        }
                        PublicRing = new PgpPublicKeyRing(pubBytes.ToArray());
                    }
                }
                else
                {
                    // Anything other than a key ring stops parsing with a PGPException, but rings
                    // already assigned before that object stay set.
                    throw new PGPException("Unexpected object found: " + obj.GetType());
                }
                obj = pgpFact.NextPgpObject();
            }
            return true;
        }

    }
}
