/*
 * Builds and manages the OpenPGP key rings held by the key store. CreateKeyRingGenerator turns
 * comma-separated preference strings into algorithm id arrays and generates a primary key and
 * subkey (DSA with ElGamal, RSA with RSA, or ECDSA with ECDH), returning a ring generator signed
 * with those preferences. The replace and add methods swap rings inside the immutable BouncyCastle
 * bundles `pubCollection` and `secCollection` and refresh the `keys` map. The lookup methods
 * search public rings first, then rebuild public rings from secret rings. When nothing is found,
 * they raise `OnKeyNotFound` so a handler can load the key, then search once more.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

using CalvoRia.BC;
using CalvoRia.BC.Cipher;

using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
   /**
    *	Representation of read/write PGP key store - an abstraction
    *	over a file, containing multiple private and public key rings.
    */
   public partial class KeyStore
   {

      #region Method
            
      /// <summary>
      /// Returns a generator that is ready to produce the public and secret rings; nothing is saved
      /// to the store. Each preference string is split on commas and trimmed, so " AES_256, cast5"
      /// gives [Aes256, Cast5], and matching ignores case. An unrecognised cipher name is passed to
      /// GenerateKeyPairException with the parameter name and the accepted list. The primary key
      /// gets the certify and sign flags and a positive self-certification, and the subkey gets the
      /// encrypt flags.
      /// </summary>
      internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool pgp6Compatible, int keySize, String userId, string keyAlgorithm, string password,
         string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, bool useUtcDate, long expirationAfterDays, CypherAlgorithm kekCypher, bool make2048bitDSA)
      {
            PgpKeyRingGenerator keyRingGen = null;

            // Splitting an empty string yields one empty token, and the check inside the loop
            // turns that into an empty cipher list.
            string[] tokens = cipherTypes.Split(new char[] { ',' });
            
            IList values = BaseLib.CreateArrayList();
            for (int i = 0; i < tokens.Length; i++)
            {
                // This only catches the whole string being empty. An empty token inside a longer
                // list, as in "AES_256,,CAST5", reaches the else branch below instead.
                if (tokens.Length == 1 && String.Empty.Equals(tokens[0]))
                {
                    break;
                }
                String type = tokens[i].Trim();
                if ("TRIPLE_DES".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.TripleDes);
                }
                else if ("CAST5".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Cast5);
                }
                else if ("BLOWFISH".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Blowfish);
                }
                else if ("AES_128".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Aes128);
                }
                else if ("AES_192".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Aes192);
                }
                else if ("AES_256".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Aes256);
                }
                else if ("TWOFISH".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Twofish);
                }
                else if ("DES".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Des);
                }
                else if ("SAFER".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Safer);
                }
                else if ("IDEA".Equals(type, StringComparison.InvariantCultureIgnoreCase))
                {
                    values.Add(SymmetricKeyAlgorithmTag.Idea);
                }
                else
                {
                    GenerateKeyPairException("cipherTypes", type, "TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER");                    
                }
            }
            // The ArrayList holds boxed enum values, and each cast unboxes one back to the numeric
            // algorithm id that the signature subpacket setters take.
            int[] cipherVals = new int[values.Count];
            for (int i = 0; i < cipherVals.Length; i++)
            {
                cipherVals[i] = (int)values[i];
            }


            // The hash and compression lists check for an empty input string before the loop,
            // because an empty string splits into one empty token that the parsers would otherwise
            // receive.
            String[] algorithmTokens = hashingAlgorithmTypes.Split(new char[] { ',' });
            IList algorithmValues = BaseLib.CreateArrayList();

            if (!String.Empty.Equals(hashingAlgorithmTypes))
            {
                for (int i = 0; i < algorithmTokens.Length; i++)
                {
                    String algorithmType = algorithmTokens[i].Trim();
                    algorithmValues.Add(BaseLib.ParseHashAlgorithm(algorithmType));
                }
            }
            int[] algorithmVals = new int[algorithmValues.Count];
            for (int i = 0; i < algorithmVals.Length; i++)
            {
                algorithmVals[i] = (int)algorithmValues[i];
            }

            String[] compressionTokens = compressionTypes.Split(new char[] { ',' });
            IList compressionValues = BaseLib.CreateArrayList();

            if (!String.Empty.Equals(compressionTypes))
            {
                for (int i = 0; i < compressionTokens.Length; i++)
                {
                    String compressionType = compressionTokens[i].Trim();
                    compressionValues.Add(BaseLib.ParseCompressionAlgorithm(compressionType));
                }
            }
            int[] compressionVals = new int[compressionValues.Count];
            for (int i = 0; i < compressionVals.Length; i++)
            {
                compressionVals[i] = (int)compressionValues[i];
            }



            // The same creation time is stamped on both key pairs, either in UTC or in local time,
            // so the primary key and the subkey share one timestamp.
            DateTime creationTime = DateTime.UtcNow;
            if (!useUtcDate) {
            creationTime = DateTime.Now;
            }

            // Both ELGAMAL and DSA select the same layout, a DSA signing primary key with an
            // ElGamal encryption subkey.
            if (ELGAMAL.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase) || DSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                DsaParametersGenerator pGen;
                if (make2048bitDSA) {
                    pGen = new DsaParametersGenerator(new Org.BouncyCastle.Crypto.Digests.Sha512Digest());
                    // In BouncyCastle this asks for FIPS 186-3 style domain parameters: a 2048-bit
                    // p, a 256-bit q, and 80 rounds of prime certainty, with SHA-512 as the
                    // generation digest.
                    DsaParameterGenerationParameters dsaParams = new DsaParameterGenerationParameters(2048, 256, 80, new Org.BouncyCastle.Security.SecureRandom());
                    pGen.Init(dsaParams);
                } else {
                    pGen = new DsaParametersGenerator();
                    // This is the older FIPS 186-2 path: a 1024-bit p with prime certainty 25. The
                    // DSA size does not depend on keySize, which only sizes the ElGamal subkey.
                    pGen.Init(1024, 25, new Org.BouncyCastle.Security.SecureRandom());
                }

                DsaKeyGenerationParameters dsaGenParams = new DsaKeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), pGen.GenerateParameters());
                DsaKeyPairGenerator dsaKeyPairGenerator = new DsaKeyPairGenerator();

                dsaKeyPairGenerator.Init(dsaGenParams);
                AsymmetricCipherKeyPair dsaKeyPair = dsaKeyPairGenerator.GenerateKeyPair();


                ElGamalKeyGenerationParameters elGamalGenParams = null;
                ElGamal elGamalCipher = new ElGamal();
                
                // The ElGamal group comes from the project's own ElGamal class and is sized by
                // keySize. Its numbers are converted to BouncyCastle BigIntegers by round-tripping
                // through base-16 strings.
                CalvoRia.BC.Cipher.Math.BigInteger[][] elGmalParams = elGamalCipher.Generate(keySize);

                // Entry [0][1] is used as the second ElGamalParameters argument (the generator)
                // and entry [0][0] as the modulus p. The key pair generator below then picks a
                // fresh private value within that group.
                Org.BouncyCastle.Math.BigInteger y = new Org.BouncyCastle.Math.BigInteger(elGmalParams[0][1].ToString(16), 16);
                Org.BouncyCastle.Math.BigInteger p = new Org.BouncyCastle.Math.BigInteger(elGmalParams[0][0].ToString(16), 16);
                Org.BouncyCastle.Crypto.Parameters.ElGamalParameters elParams = new Org.BouncyCastle.Crypto.Parameters.ElGamalParameters(p, y);

                elGamalGenParams = new ElGamalKeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), elParams);
                Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator elGamalKeyPairGenerator = new Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator();
                elGamalKeyPairGenerator.Init(elGamalGenParams);
                AsymmetricCipherKeyPair elGamalKeyPair = elGamalKeyPairGenerator.GenerateKeyPair();
                
                PgpKeyPair dsaKeyPairPgp = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKeyPair, creationTime);
                PgpKeyPair elGamalKeyPairPgp = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elGamalKeyPair, creationTime);

                PgpSignatureSubpacketGenerator dsaSignatureGenerator = new PgpSignatureSubpacketGenerator();
               

                if (expirationAfterDays > 0)
                {
                    // The expiration subpacket is stored in seconds after key creation, so 365
                    // days gives 365 × 86,400 = 31,536,000. Zero or a negative value leaves the
                    // key without an expiration time.
                    dsaSignatureGenerator.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60); 
                }

                // In PGP 6 compatible mode the key flags subpacket is left out of the primary
                // self-signature.
                if (!pgp6Compatible)
                {
                    dsaSignatureGenerator.SetKeyFlags(false, PgpKeyFlags.CanCertify | PgpKeyFlags.CanSign);
                }
                
                // The cipher preference list is written only when it has at least two entries, so
                // a single cipher name is not recorded. The hash and compression lists in this
                // branch are written when they have at least one entry.
                if (cipherVals.Length > 1)
                {
                    dsaSignatureGenerator.SetPreferredSymmetricAlgorithms(false, cipherVals);
                }

                if (algorithmVals.Length > 0)
                {
                    dsaSignatureGenerator.SetPreferredHashAlgorithms(false, algorithmVals);
                }

                if (compressionVals.Length > 0)
                {
                    dsaSignatureGenerator.SetPreferredCompressionAlgorithms(false, compressionVals);
                }

                dsaSignatureGenerator.SetPrimaryUserId(false, true);
                // The trust subpacket is written with depth 1 and amount 255.
                dsaSignatureGenerator.SetTrust(false, 1, 255);
                

                // This value becomes the sixth PgpKeyRingGenerator argument, which BouncyCastle
                // uses to choose a SHA-1 check over the older checksum on the encrypted secret
                // keys. It is false only in PGP 6 compatible mode.
                bool addUserAttributes = true;
                if (pgp6Compatible) {
                    addUserAttributes = false;
                }

                // The key-encryption cipher enum is converted to its name and parsed back into a
                // BouncyCastle tag. That tag and the password protect both the primary and subkey
                // secret material.
                SymmetricKeyAlgorithmTag symmetricEncAlgorithm = BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());

                keyRingGen = new PgpKeyRingGenerator((int)PgpSignature.PositiveCertification, dsaKeyPairPgp, userId,
                      symmetricEncAlgorithm, password.ToCharArray(), addUserAttributes, dsaSignatureGenerator.Generate(),
                      null, new Org.BouncyCastle.Security.SecureRandom());

                PgpSignatureSubpacketGenerator elGamalSignatureGenerator = new PgpSignatureSubpacketGenerator();

                if (!pgp6Compatible)
                {
                    // Unlike the primary key's flags, this subkey's flags are marked critical.
                    // They are also omitted in PGP 6 compatible mode.
                    elGamalSignatureGenerator.SetKeyFlags(true, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);     
                }

                // AddSubKey signs a binding for the ElGamal subkey with the DSA primary key. No
                // unhashed subpackets are attached.
                keyRingGen.AddSubKey(elGamalKeyPairPgp, elGamalSignatureGenerator.Generate(), null);
                return keyRingGen;
            }
            else if (RSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator kpGen = GeneratorUtilities.GetKeyPairGenerator(KeyStore.RSA);
                SecureRandom random = new Org.BouncyCastle.Security.SecureRandom();
                // The public exponent is 0x10001 (65537), the modulus length is keySize bits, and
                // 25 is the prime certainty. The same settings are used for both the primary key
                // and the subkey.
                RsaKeyGenerationParameters paramz = new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(0x10001), new Org.BouncyCastle.Security.SecureRandom(), keySize, 25);
                kpGen.Init(paramz);

                PgpSignatureSubpacketGenerator rsaSignatureGenerator = new PgpSignatureSubpacketGenerator();

                if (expirationAfterDays > 0) {
                rsaSignatureGenerator.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                rsaSignatureGenerator.SetKeyFlags(false, PgpKeyFlags.CanCertify | PgpKeyFlags.CanSign);
                
                if (cipherVals.Length > 1) {
                    rsaSignatureGenerator.SetPreferredSymmetricAlgorithms(false, cipherVals);
                }
                // In the RSA and EC branches all three preference lists need at least two entries
                // before they are written, so a single hash or compression choice is left out
                // here.
                if (algorithmVals.Length > 1) {
                    rsaSignatureGenerator.SetPreferredHashAlgorithms(false, algorithmVals);
                }
                if (compressionVals.Length > 1) {
                    rsaSignatureGenerator.SetPreferredCompressionAlgorithms(false, compressionVals);
                }

                rsaSignatureGenerator.SetPrimaryUserId(false, true);
                rsaSignatureGenerator.SetTrust(false, 1, 255);

                PgpSignatureSubpacketVector signatureHashedSubPackets = rsaSignatureGenerator.Generate();

                // Two independent RSA pairs come from the same generator. The first becomes the
                // certify and sign primary key, and the second the encryption subkey. Both are
                // tagged RsaGeneral.
                AsymmetricCipherKeyPair pair1 = kpGen.GenerateKeyPair();
                AsymmetricCipherKeyPair pair2 = kpGen.GenerateKeyPair();

                PgpKeyPair keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, pair1, creationTime);
                
                PgpKeyPair subKey = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, pair2, creationTime);

                SymmetricKeyAlgorithmTag symmetricEncAlgorithm = BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());

                keyRingGen = new PgpKeyRingGenerator((int)PgpSignature.PositiveCertification, keyPair, userId,
                    symmetricEncAlgorithm, password.ToCharArray(), true, signatureHashedSubPackets, null, new Org.BouncyCastle.Security.SecureRandom());

             
                PgpSignatureSubpacketGenerator rsaSignatureGenerator1 = new PgpSignatureSubpacketGenerator();
                rsaSignatureGenerator1.SetKeyFlags(false, PgpKeyFlags.CanEncryptStorage | PgpKeyFlags.CanEncryptCommunications);
                
                keyRingGen.AddSubKey(subKey, rsaSignatureGenerator1.Generate(), null);

                return keyRingGen;

            }
            else if (EC.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator kpGen = GeneratorUtilities.GetKeyPairGenerator(KeyStore.EC);
                SecureRandom random = new Org.BouncyCastle.Security.SecureRandom();
                
                DerObjectIdentifier curveOid = NistNamedCurves.GetOid("P-256");
                // The curve is chosen from keySize as follows. Up to 256 selects P-256, 257
                // through 520 selects P-384, and 521 or more selects P-521. For example, 384 gives
                // P-384 and 300 also gives P-384. Both the primary and subkey use the chosen
                // curve.
                if (keySize > 256 && keySize < 521) {
                    curveOid = NistNamedCurves.GetOid("P-384");
                }
                else if (keySize >= 521) {
                    curveOid = NistNamedCurves.GetOid("P-521");
                }
                kpGen.Init(new ECKeyGenerationParameters(curveOid, random));

                PgpSignatureSubpacketGenerator rsaSignatureGenerator = new PgpSignatureSubpacketGenerator();

                if (expirationAfterDays > 0)
                {
                    rsaSignatureGenerator.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                rsaSignatureGenerator.SetKeyFlags(false, PgpKeyFlags.CanCertify | PgpKeyFlags.CanSign);

                if (cipherVals.Length > 1)
                {
                    rsaSignatureGenerator.SetPreferredSymmetricAlgorithms(false, cipherVals);
                }
                if (algorithmVals.Length > 1)
                {
                    rsaSignatureGenerator.SetPreferredHashAlgorithms(false, algorithmVals);
                }
                if (compressionVals.Length > 1)
                {
                    rsaSignatureGenerator.SetPreferredCompressionAlgorithms(false, compressionVals);
                }

                rsaSignatureGenerator.SetPrimaryUserId(false, true);
                rsaSignatureGenerator.SetTrust(false, 1, 255);

                PgpSignatureSubpacketVector signatureHashedSubPackets = rsaSignatureGenerator.Generate();

                AsymmetricCipherKeyPair primaryKeyPair = kpGen.GenerateKeyPair();
                AsymmetricCipherKeyPair subKeyPair = kpGen.GenerateKeyPair();
                
                ECPrivateKeyParameters primaryKeyPrivateKeyParameters = (ECPrivateKeyParameters)primaryKeyPair.Private;
                ECPrivateKeyParameters subkeyPrivateKeyParameters = (ECPrivateKeyParameters)subKeyPair.Private;
                // This pair is built entirely from the second generated pair, both its public and
                // private halves. It is the pair that is wrapped as the ECDH subkey below.
                AsymmetricCipherKeyPair nonCanonicalPrimaryKeyPair = new AsymmetricCipherKeyPair(subKeyPair.Public, subkeyPrivateKeyParameters);

                PgpKeyPair keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, primaryKeyPair, creationTime);
                PgpKeyPair subKey = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, nonCanonicalPrimaryKeyPair, creationTime);
                

                // The EC branch always protects its secret keys with AES-256 and ignores
                // kekCypher. It also always passes true for the SHA-1 check argument, whatever
                // pgp6Compatible says.
                keyRingGen = new PgpKeyRingGenerator((int)PgpSignature.PositiveCertification, keyPair, userId,
                    SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), true, signatureHashedSubPackets, null, random);

                PgpSignatureSubpacketGenerator rsaSignatureGenerator1 = new PgpSignatureSubpacketGenerator();
                rsaSignatureGenerator1.SetKeyFlags(false, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);

                keyRingGen.AddSubKey(subKey, rsaSignatureGenerator1.Generate(), null);

                return keyRingGen;

            }
            else
            {
                // An unsupported algorithm name is passed to GenerateKeyPairException. If that
                // call returns, the method returns keyRingGen, which is still null on this path.
                GenerateKeyPairException("keyAlgorithm", keyAlgorithm, "RSA, ELGAMAL, EC");
            }
            return keyRingGen; 
        }

        /// <summary>
        /// Returns the binary (non-armored) encoding of the secret ring that FindSecretKeyRing
        /// resolves for the given user id.
        /// </summary>
        public byte[] GetSecretKeysWithUserId(string userId)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);
            return keyRing.GetEncoded();
        }

        /// <summary>
        /// File.Create truncates or creates the target, so any existing file at `to` is
        /// overwritten. Both streams are disposed even if the copy fails part way.
        /// </summary>
        private void Copy(FileInfo from, FileInfo to)
        {
            using (Stream fileIn = from.OpenRead())
            {
                using (Stream fileOut = File.Create(to.FullName))
                {

                    BaseLib.PipeAll(fileIn, fileOut);
                }
            }
        }

        /// <summary>
        /// Swaps in an updated public ring under the same primary key id, in whichever bundles
        /// already hold that id. It throws PgpException if neither bundle does, then notifies
        /// through On_AddPublicKey and saves.
        /// </summary>
        internal void ReplacePublicKeyRing(PgpPublicKeyRing pubRing)
      {
         bool found = false;
         long keyId = pubRing.GetPublicKey().KeyId;

         KeyPairInformation info = new KeyPairInformation(asciiVersionHeader);
            if (pubCollection.Contains(keyId) == true)
         {
            found = true;
            // BouncyCastle bundles are immutable and AddPublicKeyRing rejects a key id that is
            // already present. The old ring therefore has to be removed first, and each call
            // returns a new bundle that replaces the field.
            pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);

                info.PublicRing = pubRing;
                // The `keys` entry for this id is overwritten with a new KeyPairInformation object
                // rather than updated in place. When only a public ring exists, the new entry
                // carries just the public ring.
                keys[pubRing.GetPublicKey().KeyId] = info;

         }
            if (secCollection.Contains(keyId) == true)
         {
            found = true;
            PgpSecretKeyRing secRing = secCollection.GetSecretKeyRing(keyId);
            // The secret ring is rebuilt so that it carries the new public keys, such as updated
            // signatures or user ids. Its secret material stays the same. The rebuilt ring then
            // replaces the stored one under the same id.
            secRing = PgpSecretKeyRing.ReplacePublicKeys(secRing, pubRing);

            secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

                info.PublicRing = pubRing;
                info.PrivateRing = secRing;
                keys[pubRing.GetPublicKey().KeyId] = info;
         }

         if (found == false)
         {
            throw new PgpException("unknown key ring in replace");
         }

            On_AddPublicKey(pubRing);
            Save(false);
      }

      /// <summary>
      /// Swaps in an updated secret ring, for example after its passphrase changed, and saves the
      /// store. The matching public ring is only read from the bundle to fill in the new
      /// KeyPairInformation and is not changed.
      /// </summary>
      internal void ReplaceSecretKeyRing(PgpSecretKeyRing secRing)
      {
         bool found = false;
         long keyId = secRing.GetPublicKey().KeyId;

         KeyPairInformation info = new KeyPairInformation(asciiVersionHeader);
         // The new entry takes the store's current ASCII comment header along with the version
         // header.
         info.AsciiCommentHeader = this.AsciiCommentHeader;

            if (pubCollection.Contains(keyId) == true)
         {
            found = true;
            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);            
            info.PublicRing = pubRing;
         }

            if (secCollection.Contains(keyId) == true)
         {
            found = true;
            secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

            info.PrivateRing = secRing;
            // The `keys` map is written only in this branch. When the id is found in the public
            // bundle alone, the call still succeeds and saves, but `keys` and `secCollection` are
            // left unchanged.
            keys[keyId] = info;
         }

         if (found == false)
         {
            throw new PgpException("unknown key ring in replace");
         }

            Save(false);
      }

      /// <summary>
      /// Returns a display label for the algorithm family. All of ElGamal, DSA and Diffie-Hellman
      /// share the label "DH/DSS", and any other tag gives "unknown" rather than an exception.
      /// </summary>
      internal static string GetAlgorithm(PublicKeyAlgorithmTag algId)
      {
         switch (algId)
         {

            case PublicKeyAlgorithmTag.RsaGeneral:
               return KeyStore.RSA;

            case PublicKeyAlgorithmTag.RsaEncrypt:
               return KeyStore.RSA;

            case PublicKeyAlgorithmTag.RsaSign:
               return KeyStore.RSA;

            case PublicKeyAlgorithmTag.ElGamalGeneral:
               return "DH/DSS";

            case PublicKeyAlgorithmTag.ElGamalEncrypt:
               return "DH/DSS";

            case PublicKeyAlgorithmTag.ECDH:
               return EC;

            case PublicKeyAlgorithmTag.ECDsa:
               return EC;

            case PublicKeyAlgorithmTag.Dsa:
               return "DH/DSS";

            case PublicKeyAlgorithmTag.DiffieHellman:
               return "DH/DSS";

            default:
               return "unknown";
         }
      }

      /// <summary>
      /// Maps a key's algorithm tag onto the library's three-way KeyAlgorithm enum. DSA and
      /// Diffie-Hellman are grouped with ELGAMAL, matching the key pairs that
      /// CreateKeyRingGenerator builds for that family. Any other tag throws ArgumentException.
      /// </summary>
      internal static KeyAlgorithm GetAlgorithmType(PublicKeyAlgorithmTag algId)
      {
         switch (algId)
         {
            case PublicKeyAlgorithmTag.RsaGeneral:
            case PublicKeyAlgorithmTag.RsaEncrypt:
            case PublicKeyAlgorithmTag.RsaSign:
               return KeyAlgorithm.RSA;
            case PublicKeyAlgorithmTag.ElGamalGeneral:
            case PublicKeyAlgorithmTag.ElGamalEncrypt:
               return KeyAlgorithm.ELGAMAL;
            case PublicKeyAlgorithmTag.ECDH:
            case PublicKeyAlgorithmTag.ECDsa:
               return KeyAlgorithm.EC;
            case PublicKeyAlgorithmTag.Dsa:
            case PublicKeyAlgorithmTag.DiffieHellman:
                return KeyAlgorithm.ELGAMAL;
            default:
                throw new ArgumentException("unknown algorithm :" + algId);
         }
      }
            
      /// <summary>
      /// Joins the enum names with commas and no spaces, so {A, B} gives "A,B" and an empty array
      /// gives an empty string. The two overloads below work the same way.
      /// </summary>
      internal static string ToString(CompressionAlgorithm[] compressionTypes)
      {
         StringBuilder builder = new StringBuilder();
         for (int i = 0; i < compressionTypes.Length; i++)
         {
            builder.Append(compressionTypes[i].ToString());
            if (i < compressionTypes.Length - 1)
            {
               builder.Append(",");
            }
         }
         return builder.ToString();
      }

      internal static string ToString(HashAlgorithm[] hashTypes)
      {
         StringBuilder builder = new StringBuilder();
         for (int i = 0; i < hashTypes.Length; i++)
         {
            builder.Append(hashTypes[i].ToString());
            if (i < hashTypes.Length - 1)
            {
               builder.Append(",");
            }
         }
         return builder.ToString();
      }

      internal static string ToString(CypherAlgorithm[] types)
      {
         StringBuilder builder = new StringBuilder();
         for (int i = 0; i < types.Length; i++)
         {
            builder.Append(types[i].ToString());
            if (i < types.Length - 1)
            {
               builder.Append(",");
            }
         }
         return builder.ToString();
      }

      /// <summary>
      /// Only the in-memory bundle is updated here. The `keys` map is not touched and no save
      /// happens, and BouncyCastle throws if a ring with the same master key id is already in the
      /// bundle.
      /// </summary>
      internal void AddSecretKeyRing(PgpSecretKeyRing secRing)
      {
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
      }

        /// <summary>
        /// Resolves a user id, or a hex key id, to a single public ring and returns the first
        /// match. When nothing matches and a handler is attached, OnKeyNotFound is raised once so
        /// the handler can import the key, and the search is repeated. If the search still finds
        /// nothing, WrongPublicKeyException is thrown.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRing(String userID)
        {
            ICollection col = GetPublicKeyRingCollection(userID);
            if (col.Count == 0 && this.OnKeyNotFound != null)
            {
                var args = new KeyNotFoundEventArgs(true);
                // Input that matches either the short or the long hex pattern is reported to the
                // handler as a key id; anything else is reported as a user id.
                if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                {
                    args.keyHexId = userID;
                }
                else
                {
                    args.userId = userID;
                }
                this.OnKeyNotFound(this, args);
                col = GetPublicKeyRingCollection(userID);
            }

            if (col.Count >= 1)
            {
                IEnumerator pubCol = col.GetEnumerator();
                pubCol.MoveNext();
                return (PgpPublicKeyRing)pubCol.Current;
            }

            throw new WrongPublicKeyException("No key found for userID: " + userID);
        }

        /// <summary>
        /// Triggers event for specific key id if such event is registered
        /// and no matching key is found in the store.
        /// We use this for private key not found because when we try to
        /// decrypt message with such missing private key it is first
        /// triggered the PublicKeyDecryptorFinder before PrivateKeyDecryptorFinder
        /// thus missing the trigger event for private key not found.
        /// If the private key is not found we simulate the events in that same order.
        /// </summary>
        /// <param name="keyId">The unique key id </param>
        internal void TriggetPrivateKeyNotFound( long keyId )
        {
            // No event is raised when the private key is already present.
            if (ContainsPrivateKey(keyId) == true)
            {
                return;
            }

            if (this.OnKeyNotFound != null)
            {
                // The false argument distinguishes this secret-key notification from the
                // public-key lookups, which pass true.
                KeyNotFoundEventArgs args = new KeyNotFoundEventArgs(false);
                args.KeyId = keyId;
                this.OnKeyNotFound(this, args);
            }
        }

        /// <summary>
        /// Find public key ring by key id. If not found triggers key not found
        /// event before throwing up exception
        /// </summary>
        /// <param name="keyId">The unique key id</param>
        /// <returns>Matching pgp public key </returns>
        internal PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            // GetPublicKeyRing also searches secret rings, so the event fires only when neither
            // bundle knows the id.
            PgpPublicKeyRing pubRing = this.GetPublicKeyRing(keyId);

            if (pubRing == null && this.OnKeyNotFound != null)
            {
                KeyNotFoundEventArgs args = new KeyNotFoundEventArgs(true);
                args.KeyId = keyId;
                this.OnKeyNotFound(this, args);

                pubRing = this.GetPublicKeyRing(keyId);
            }

            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No public key found matching keyID: " + keyId);
            }

            return pubRing;
        }

        /// <summary>
        /// Returns the public rings whose user ids match, honouring the store's `partialMatch` and
        /// `caseSensitiveMatch` settings. Public rings come first. A secret ring is included only
        /// when no public ring with the same master key id was found, and in that case a public
        /// ring is rebuilt from it. The result may be empty. IOException and PgpException are
        /// wrapped in InvalidOperationException.
        /// </summary>
        internal ICollection GetPublicKeyRingCollection(String userID)
        {
            try
            {
                IList rings = BaseLib.CreateArrayList();
                IList ids = BaseLib.CreateArrayList();

                IEnumerator rIt = pubCollection.GetKeyRings(userID, partialMatch, !caseSensitiveMatch).GetEnumerator();

                while (rIt.MoveNext())
                {
                    PgpPublicKeyRing key = (PgpPublicKeyRing)rIt.Current;
                    ids.Add(key.GetPublicKey().KeyId);
                    rings.Add(key);
                }

                IEnumerator rIt1 = secCollection.GetKeyRings(userID, partialMatch, !caseSensitiveMatch).GetEnumerator();

                while (rIt1.MoveNext())
                {
                    PgpSecretKeyRing key = (PgpSecretKeyRing)rIt1.Current;
                    // The ids list holds master key ids only, so duplicates are detected by
                    // primary key.
                    if (ids.Contains(key.GetPublicKey().KeyId) == false)
                    {
                        using (MemoryStream pubStream = new MemoryStream())
                        {
                            IEnumerator keyRlt = key.GetSecretKeys().GetEnumerator();
                            while (keyRlt.MoveNext())
                            {
                                PgpSecretKey k = (PgpSecretKey)keyRlt.Current;

                                // Concatenating the encoded public key packet of every secret key
                                // in the ring (primary key first, then subkeys) produces a byte
                                // stream that parses as the equivalent public ring.
                                pubStream.Write(k.PublicKey.GetEncoded(), 0, k.PublicKey.GetEncoded().Length);
                            }
                            rings.Add(new PgpPublicKeyRing(pubStream.ToArray()));
                        }
                    }
                }

                // The hex fallback runs only when the user id search found nothing. The hex text
                // is turned into a key id by GetKeyIdForKeyIdHex and then looked up through
                // GetPublicKeyRing.
                if (rings.Count == 0)
                {
                    if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                    {
                        PgpPublicKeyRing pgpPubRing = this.GetPublicKeyRing(GetKeyIdForKeyIdHex(userID));
                        if (pgpPubRing != null)
                        {
                            rings.Add(pgpPubRing);
                        }
                    }
                }

               return rings;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + ex);
            }
            catch (PgpException ex1)
            {
                throw new InvalidOperationException("unexpected exception: " + ex1);
            }
        }

        /// <summary>
        /// Returns the public ring that contains the given key id, or null if neither bundle knows
        /// it. Because the bundle lookups also match subkeys, a subkey id returns the whole ring of
        /// its primary key. When only a secret ring holds the id, a public ring is rebuilt from it
        /// in the same way as in GetPublicKeyRingCollection.
        /// </summary>
        internal PgpPublicKeyRing GetPublicKeyRing(long keyID)
        {
            try
            {
                if (pubCollection.GetPublicKey(keyID) != null)
                {
                    return pubCollection.GetPublicKeyRing(keyID);
                }
                else if (secCollection.GetSecretKey(keyID) != null)
                {
                    using (MemoryStream pubStream = new MemoryStream())
                    {
                        IEnumerator rlt = secCollection.GetSecretKeyRing(keyID).GetSecretKeys().GetEnumerator();
                        while (rlt.MoveNext())
                        {
                            PgpSecretKey k = (PgpSecretKey)rlt.Current;

                            pubStream.Write(k.PublicKey.GetEncoded(), 0, k.PublicKey.GetEncoded().Length);
                        }
                        return new PgpPublicKeyRing(pubStream.ToArray());
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (IOException ex)
            {
                // IOException and PgpException from decoding or rebuilding a ring are rethrown as
                // InvalidOperationException, with the original exception text in the message.
                throw new InvalidOperationException("unexpected exception on extraction: " + ex);
            }
            catch (PgpException ex1)
            {
                throw new InvalidOperationException("unexpected exception: " + ex1);
            }
        }

      #endregion
        }
    }
