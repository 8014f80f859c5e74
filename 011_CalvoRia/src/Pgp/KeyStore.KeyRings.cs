/*
 * Builds new OpenPGP key ring generators and keeps the store's public and secret key ring bundles,
 * its keys map and its lookup indexes in step when rings are replaced or looked up.
 * CreateKeyRingGenerator parses comma separated preference strings into algorithm id arrays,
 * generates a signing master key and an encryption subkey for the chosen algorithm family, and
 * hands both to a PgpKeyRingGenerator. The replace methods swap a ring inside the immutable
 * bundles by removing and re-adding it, update keys, and finish with Save(false). Lookups try the
 * public bundle first, then rebuild public rings from secret rings. When the store's OnKeyNotFound
 * handler is set, lookups raise it and retry once, so the handler can load the missing key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using CalvoRia.BC;
using CalvoRia.BC.Cipher;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {
        /// <summary>
        /// Returns a generator whose master key certifies and signs and whose single subkey
        /// encrypts; the caller still has to produce the rings from it. An empty string for any of
        /// the three preference lists yields an empty array, and then no preference subpacket of
        /// that kind is written. keySize sets the ElGamal or RSA modulus size or picks the EC
        /// curve, and it plays no part in the DSA master key.
        /// </summary>
        internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool pgp6Compatible, int keySize, String userId,
            String keyAlgorithm, String password, String compressionTypes, String hashingAlgorithmTypes,
            String cipherTypes, bool useUtcDate, long expirationAfterDays, CypherAlgorithm kekCypher,
            bool make2048bitDSA = false)
        {
            PgpKeyRingGenerator keyRingGen = null;
            // Cipher names are matched case-insensitively after trimming, so "aes_256, cast5"
            // gives Aes256 then Cast5 in that order.
            String[] types1 = cipherTypes.Split(new char[] {','});
            IList cipherTypesList = BaseLib.CreateArrayList();
            for (int i = 0; i < types1.Length; i++)
            {
                // "".Split yields one empty element, so an empty cipherTypes string stops here
                // with an empty list; a string of blanks is trimmed to "" and goes to
                // GenerateKeyPairException.
                if (types1.Length == 1 && string.Empty.Equals(types1[0]))
                    break;
                String name = types1[i].Trim();
                if ("TRIPLE_DES".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.TripleDes);
                else if ("CAST5".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Cast5);
                else if ("BLOWFISH".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Blowfish);
                else if ("AES_128".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Aes128);
                else if ("AES_192".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Aes192);
                else if ("AES_256".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Aes256);
                else if ("TWOFISH".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Twofish);
                else if ("DES".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Des);
                else if ("SAFER".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Safer);
                else if ("IDEA".Equals(name, StringComparison.OrdinalIgnoreCase))
                    cipherTypesList.Add(SymmetricKeyAlgorithmTag.Idea);
                else
                    GenerateKeyPairException("cipherTypes", name,
                        "TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER");
            }
            // The lists hold boxed SymmetricKeyAlgorithmTag values; the unboxing cast to int works
            // because each value is added as that enum and the enum's underlying type is int.
            int[] cipherAlgs = new int[cipherTypesList.Count];
            for (int i = 0; i < cipherAlgs.Length; ++i)
                cipherAlgs[i] = (int) cipherTypesList[i];
            String[] types = hashingAlgorithmTypes.Split(new char[] {','});
            IList hashTypesList = BaseLib.CreateArrayList();
            // Unlike the cipher loop, the empty check here is on the whole input string, so a
            // trailing comma such as "SHA256," still passes an empty name to
            // BaseLib.ParseHashAlgorithm.
            if (!string.Empty.Equals(hashingAlgorithmTypes))
                for (int i = 0; i < types.Length; i++)
                {
                    String name = types[i].Trim();
                    hashTypesList.Add(BaseLib.ParseHashAlgorithm(name));
                }
            int[] hashAlgs = new int[hashTypesList.Count];
            for (int i = 0; i < hashAlgs.Length; ++i)
                hashAlgs[i] = (int) hashTypesList[i];
            String[] types2 = compressionTypes.Split(new char[] {','});
            IList compressionTypesList = BaseLib.CreateArrayList();
            if (!string.Empty.Equals(compressionTypes))
                for (int i = 0; i < types2.Length; i++)
                {
                    String name = types2[i].Trim();
                    compressionTypesList.Add(BaseLib.ParseCompressionAlgorithm(name));
                }
            int[] compressionAlgs = new int[compressionTypesList.Count];
            for (int i = 0; i < compressionAlgs.Length; ++i)
                compressionAlgs[i] = (int) compressionTypesList[i];
            // Every key pair and its self-signature in this call share this one timestamp, taken
            // either as UTC or as local time.
            DateTime creationTime =  (useUtcDate) ? DateTime.UtcNow : DateTime.Now;
            // ELGAMAL and DSA take the same path: a DSA master key for signing plus an ElGamal
            // subkey for encryption.
            if (ELGAMAL.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase)
                || DSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                DsaParametersGenerator dpg;
                // The 2048-bit variant asks for a 256-bit q, primality certainty 80 and SHA-512
                // for parameter generation; otherwise the older 1024-bit generator runs with
                // certainty 25.
                if (make2048bitDSA)
                {
                    dpg = new DsaParametersGenerator(new Org.BouncyCastle.Crypto.Digests.Sha512Digest());
                    DsaParameterGenerationParameters parameterGenerationParameters = new DsaParameterGenerationParameters(
                        2048, 256, 80, new SecureRandom());
                    dpg.Init(parameterGenerationParameters);
                }
                else
                {
                    dpg = new DsaParametersGenerator();
                    dpg.Init(1024, 25, new SecureRandom());
                }

                DsaKeyGenerationParameters dsaKeyGenerationParameters = new DsaKeyGenerationParameters(new SecureRandom(), dpg.GenerateParameters());
                DsaKeyPairGenerator dkpg = new DsaKeyPairGenerator();
                dkpg.Init(dsaKeyGenerationParameters);
                AsymmetricCipherKeyPair dsaKeyPair = dkpg.GenerateKeyPair();
                ElGamalKeyGenerationParameters elGamalKeyGenerationParameters = null;
                ElGamal elgen = new ElGamal();
                // The ElGamal group comes from the project's ElGamal helper, which receives
                // keySize; g and p are copied into BouncyCastle BigIntegers through hex strings
                // taken from the first entry of the result.
                var y = elgen.Generate(keySize);
                BigInteger p = new BigInteger(y[0][1].ToString(16), 16);
                BigInteger g = new BigInteger(y[0][0].ToString(16), 16);
                ElGamalParameters elGamalParameters = new ElGamalParameters(g, p);
                elGamalKeyGenerationParameters = new ElGamalKeyGenerationParameters(new SecureRandom(), elGamalParameters);
                ElGamalKeyPairGenerator kpg = new ElGamalKeyPairGenerator();
                kpg.Init(elGamalKeyGenerationParameters);
                AsymmetricCipherKeyPair elgKeyPair = kpg.GenerateKeyPair();
                PgpKeyPair dsaKeyPairPgp = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKeyPair, creationTime);
                PgpKeyPair elgKeyPairPgp = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elgKeyPair,
                    creationTime);
                PgpSignatureSubpacketGenerator subPacketsGenerator = new PgpSignatureSubpacketGenerator();
                // The expiry is stored in seconds after key creation: 30 days gives 30*86400 =
                // 2,592,000. Zero or a negative number writes no expiry, so the key does not
                // expire.
                if (expirationAfterDays > 0)
                    subPacketsGenerator.SetKeyExpirationTime(false, expirationAfterDays*24L*60L*60L);
                // In PGP 6 compatible mode the key flags subpacket is left out for both the master
                // key and the subkey.
                if (!pgp6Compatible)
                    subPacketsGenerator.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                // A preferred cipher list is written only with two or more entries, so "AES_256"
                // alone gives no symmetric preference subpacket; the hash and compression lists in
                // this branch need just one entry.
                if (cipherAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredSymmetricAlgorithms(false, cipherAlgs);
                if (hashAlgs.Length > 0)
                    subPacketsGenerator.SetPreferredHashAlgorithms(false, hashAlgs);
                if (compressionAlgs.Length > 0)
                    subPacketsGenerator.SetPreferredCompressionAlgorithms(false, compressionAlgs);
                subPacketsGenerator.SetPrimaryUserId(false, true);
                // Trust subpacket with depth 1 and amount 255.
                subPacketsGenerator.SetTrust(false, 1, 255);
                // This flag is passed to PgpKeyRingGenerator in the position of BouncyCastle's
                // useSha1 argument, so in PGP 6 mode the secret keys get the simple checksum
                // instead of a SHA-1 hash.
                bool isMasterKeyEncryptionMethodCleartext = true;
                if (pgp6Compatible)
                    isMasterKeyEncryptionMethodCleartext = false;
                // kekCypher is mapped by its enum name onto the cipher that encrypts the secret
                // key material with the password.
                SymmetricKeyAlgorithmTag kek = BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
                keyRingGen = new PgpKeyRingGenerator(
                    PgpSignature.PositiveCertification,
                    dsaKeyPairPgp, userId, kek, password.ToCharArray(),
                    isMasterKeyEncryptionMethodCleartext, subPacketsGenerator.Generate(), null, new SecureRandom());
                PgpSignatureSubpacketGenerator subPacketsGenerator2 = new PgpSignatureSubpacketGenerator();
                // Here the encryption flags are set with the critical bit on, unlike the RSA and
                // EC subkeys.
                if (!pgp6Compatible)
                    subPacketsGenerator2.SetKeyFlags(true, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
                keyRingGen.AddSubKey(elgKeyPairPgp, subPacketsGenerator2.Generate(), null);
            }
            else if (RSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                // Both RSA key pairs come from this one generator: public exponent 65537, keySize
                // bits and primality certainty 25.
                IAsymmetricCipherKeyPairGenerator rsaKpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator("RSA");
                new SecureRandom();
                rsaKpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537L), new SecureRandom(), keySize, 25));
                PgpSignatureSubpacketGenerator subPacketsGenerator = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                    subPacketsGenerator.SetKeyExpirationTime(false, expirationAfterDays * 24L * 60L * 60L);
                subPacketsGenerator.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                // In the RSA and EC branches each preference list is written only with at least
                // two entries.
                if (cipherAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredSymmetricAlgorithms(false, cipherAlgs);
                if (hashAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredHashAlgorithms(false, hashAlgs);
                if (compressionAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredCompressionAlgorithms(false, compressionAlgs);
                subPacketsGenerator.SetPrimaryUserId(false, true);
                subPacketsGenerator.SetTrust(false, 1, 255);
                PgpSignatureSubpacketVector subPacketsVector = subPacketsGenerator.Generate();
                AsymmetricCipherKeyPair masterKp = rsaKpg.GenerateKeyPair();
                AsymmetricCipherKeyPair subKp = rsaKpg.GenerateKeyPair();
                // Master key and subkey are both tagged RsaGeneral; only the key flags set below
                // separate signing from encryption.
                PgpKeyPair masterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, masterKp, creationTime);
                PgpKeyPair subKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, subKp, creationTime);
                SymmetricKeyAlgorithmTag kek = BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
                keyRingGen = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masterKeyPair, userId,
                    kek, password.ToCharArray(), true, subPacketsVector, null, new SecureRandom());
                PgpSignatureSubpacketGenerator subPacketsGenerator2 = new PgpSignatureSubpacketGenerator();
                subPacketsGenerator2.SetKeyFlags(false, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
                keyRingGen.AddSubKey(subKeyPair, subPacketsGenerator2.Generate(), null);

            }
            else if(EC.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator ecKpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator("EC");
                var random = new SecureRandom();
                // The curve is chosen from keySize: up to 256 gives P-256, 257 to 520 gives P-384
                // (so 384 or 512 both land here), and 521 or more gives P-521.
                DerObjectIdentifier curve = NistNamedCurves.GetOid("P-256");

                if (keySize > 256 && keySize < 521)
                {
                    curve = NistNamedCurves.GetOid("P-384");
                    
                }else if (keySize >= 521)
                {
                    curve = NistNamedCurves.GetOid("P-521");
                }
                

                ecKpg.Init(new ECKeyGenerationParameters(curve, random));
                
                PgpSignatureSubpacketGenerator subPacketsGenerator = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                    subPacketsGenerator.SetKeyExpirationTime(false, expirationAfterDays * 24L * 60L * 60L);
                subPacketsGenerator.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                if (cipherAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredSymmetricAlgorithms(false, cipherAlgs);
                if (hashAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredHashAlgorithms(false, hashAlgs);
                if (compressionAlgs.Length > 1)
                    subPacketsGenerator.SetPreferredCompressionAlgorithms(false, compressionAlgs);
                subPacketsGenerator.SetPrimaryUserId(false, true);
                subPacketsGenerator.SetTrust(false, 1, 255);
                PgpSignatureSubpacketVector subPacketsVector = subPacketsGenerator.Generate();
                // Both keys are drawn from the same curve; the master key is used as ECDsa and the
                // subkey as ECDH.
                AsymmetricCipherKeyPair masterKp = ecKpg.GenerateKeyPair();
                AsymmetricCipherKeyPair subKp= ecKpg.GenerateKeyPair();

                ECPrivateKeyParameters privAEcc = (ECPrivateKeyParameters)masterKp.Private;
                ECPrivateKeyParameters privBEcc = (ECPrivateKeyParameters)subKp.Private;
                // The subkey pair is rebuilt from its own public and private parameters before it
                // is wrapped as ECDH; privAEcc is not used afterwards.
                AsymmetricCipherKeyPair eccKeyPair = new AsymmetricCipherKeyPair(subKp.Public, privBEcc);
                PgpKeyPair masterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, masterKp, creationTime);
                PgpKeyPair subKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, eccKeyPair, creationTime);
                // In this branch kekCypher is not used: the secret keys are always protected with
                // AES-256, and the same SecureRandom instance is shared with the key generator.
                keyRingGen = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masterKeyPair, userId,
                    SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), true, subPacketsVector, null, random);
                PgpSignatureSubpacketGenerator subPacketsGenerator2 = new PgpSignatureSubpacketGenerator();
                subPacketsGenerator2.SetKeyFlags(false, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
                keyRingGen.AddSubKey(subKeyPair, subPacketsGenerator2.Generate(), null);

            }
            else
            {
                GenerateKeyPairException("keyAlgorithm", keyAlgorithm, "RSA, ELGAMAL, EC");
            }

            // Stays null only if GenerateKeyPairException returns instead of throwing.
            return keyRingGen;
        }

        /// <summary>
        /// Copies a file's entire contents; File.Create creates the target or truncates an existing
        /// one before writing.
        /// </summary>
        private void Copy(FileInfo from, FileInfo to)
        {
            using (Stream input = from.OpenRead())
            {
                using (Stream output = File.Create(to.FullName))
                {
                    BaseLib.PipeAll(input, output);
                }
            }
        }

        /// <summary>
        /// Replaces a ring, found by its master key id, in whichever bundles already hold it; a
        /// secret ring also gets its public parts replaced. keys is rebuilt for that id, the
        /// indexes are refreshed and the store is saved.
        /// </summary>
        internal void ReplacePublicKeyRing(PgpPublicKeyRing pubRing)
        {
            bool ok = false;
            long keyID = pubRing.GetPublicKey().KeyId;
            // The old ring's user IDs, fingerprints and hex IDs leave the indexes; On_AddPublicKey
            // below enters those of the new ring.
            PgpPublicKeyRing oldRing = GetPublicKeyRing(keyID);
            if (oldRing != null)
                On_RemovePublicRing(oldRing);
            KeyPairInformation pair = new KeyPairInformation(asciiVersionHeader);
            // Bundles are immutable, so a ring is swapped by removing and re-adding it, and the
            // field is reassigned each time; the Contains check comes first because removing an
            // absent ring is not allowed.
            if (pubCollection.Contains(keyID))
            {
                ok = true;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                pair.PublicRing = pubRing;
                keys[pubRing.GetPublicKey().KeyId] = pair;
            }
            if (secCollection.Contains(keyID))
            {
                ok = true;
                PgpSecretKeyRing secRing = secCollection.GetSecretKeyRing(keyID);
                // The secret ring takes over the public keys of pubRing, carrying over any new
                // user IDs or signatures, while its secret material stays the same.
                secRing = PgpSecretKeyRing.ReplacePublicKeys(secRing, pubRing);
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
                pair.PublicRing = pubRing;
                pair.PrivateRing = secRing;
                keys[pubRing.GetPublicKey().KeyId] = pair;
            }
            // Reached when neither bundle holds the key id; by then the old ring's index entries
            // have already been removed.
            if (!ok)
            {
                throw new PgpException("unknown key ring in replace");
            }
            On_AddPublicKey(pubRing);
            this.Save(false);
        }


        /// <summary>
        /// Swaps in a secret ring that must already be known by its master key id in at least one
        /// bundle, then saves. The keys entry is written only when the secret bundle already held
        /// that id; pairing with a public ring is limited to what the public bundle holds.
        /// </summary>
        internal void ReplaceSecretKeyRing(PgpSecretKeyRing secRing)
        {
            bool ok = false;
            long keyID = secRing.GetPublicKey().KeyId;
            KeyPairInformation pair = new KeyPairInformation(asciiVersionHeader);
            pair.AsciiCommentHeader = AsciiCommentHeader;

            if (pubCollection.Contains(keyID))
            {
                ok = true;
                PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyID);
                pair.PublicRing = pubRing;
            }
            if (secCollection.Contains(keyID))
            {
                ok = true;
                // RemoveSecretKeyRing is given the incoming ring, which is matched by its key id,
                // so the stored ring with that id is taken out before the new one is added.
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
                pair.PrivateRing = secRing;
                keys[keyID] = pair;
            }
            if (!ok)
            {
                throw new PgpException("unknown key ring in replace");
            }
            Save(false);
        }

        /// <summary>
        /// Maps a public key algorithm tag to a display name: the RSA tags to RSA, the ECDsa and
        /// ECDH tags to EC, the ElGamal, DSA and Diffie-Hellman tags to "DH/DSS", and any other tag
        /// to "unknown".
        /// </summary>
        internal static string GetAlgorithm(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag algId)
        {
            switch (algId)
            {
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral:
                    return RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign:
                    return RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaEncrypt:
                    return RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt:
                    return "DH/DSS";
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalGeneral:
                    return "DH/DSS";
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa:
                    return EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDH:
                    return EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa:
                    return "DH/DSS";
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.DiffieHellman:
                    return "DH/DSS";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Same grouping as GetAlgorithm, but it returns the KeyAlgorithm enum, folds DSA and
        /// Diffie-Hellman into ELGAMAL, and throws ArgumentException for any other tag instead of
        /// returning a placeholder.
        /// </summary>
        internal static KeyAlgorithm GetAlgorithmType(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag algId)
        {
            switch (algId)
            {
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaEncrypt:
                    return KeyAlgorithm.RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa:
                    return KeyAlgorithm.ELGAMAL;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDH:
                    return KeyAlgorithm.EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalGeneral:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.DiffieHellman:
                    return KeyAlgorithm.ELGAMAL;
                default:
                    throw new ArgumentException("unknown algorithm :" + algId);
            }
        }

        /// <summary>
        /// Joins the enum names with commas and no spaces, e.g. two entries give "A,B" and an empty
        /// array gives "". This is the comma separated shape CreateKeyRingGenerator splits.
        /// </summary>
        internal static string ToString(CompressionAlgorithm[] compressionTypes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < compressionTypes.Length; i++)
            {
                sb.Append(compressionTypes[i]);
                if (i < compressionTypes.Length - 1)
                    sb.Append(",");
            }
            return sb.ToString();
        }

        internal static string ToString(HashAlgorithm[] hashTypes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashTypes.Length; i++)
            {
                sb.Append(hashTypes[i]);
                if (i < hashTypes.Length - 1)
                    sb.Append(",");
            }
            return sb.ToString();
        }

        internal static string ToString(CypherAlgorithm[] types)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < types.Length; i++)
            {
                sb.Append(types[i]);
                if (i < types.Length - 1)
                    sb.Append(",");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the secret bundle changes: keys, the indexes and the saved file are not touched
        /// here.
        /// </summary>
        internal void AddSecretKeyRing(PgpSecretKeyRing secRing)
        {
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
        }

        /// <summary>
        /// Returns the first ring matching userID, from GetPublicKeyRingCollection's order. If
        /// nothing matches and a handler is attached, the handler gets the value as a hex key id
        /// when it looks like one, else as a user id, and the lookup runs once more.
        /// WrongPublicKeyException is thrown if it still finds nothing.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRing(String userID)
        {
            var list = GetPublicKeyRingCollection(userID);
            if (list.Count == 0 && OnKeyNotFound != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(true);
                if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                {
                    e.keyHexId = userID;
                }
                else
                {
                    e.userId = userID;
                }
                OnKeyNotFound(this, e);
                list = GetPublicKeyRingCollection(userID);
            }
            if (list.Count >= 1)
            {
                IEnumerator enumerator =((IEnumerable)list).GetEnumerator();
                enumerator.MoveNext();
                return ((PgpPublicKeyRing) enumerator.Current);
            }
            throw new WrongPublicKeyException("No key found for userID: " + userID);
        }

        /// <summary>
        /// Does nothing when the private key is already present; otherwise it only notifies the
        /// handler, and neither retries nor reports whether the key was loaded.
        /// </summary>
        internal void TriggetPrivateKeyNotFound(long keyId)
        {
            if (ContainsPrivateKey(keyId)) { return; }
            if (OnKeyNotFound != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(false);
                e.KeyId = keyId;
                OnKeyNotFound(this, e);
            }
        }

        /// <summary>
        /// Same notify-and-retry-once pattern as the user-id overload, keyed by id; it throws
        /// rather than returning null.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing == null && OnKeyNotFound != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(true);
                e.KeyId = keyId;
                OnKeyNotFound(this, e);
                pubRing = GetPublicKeyRing(keyId);
            }
            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No public key found matching keyID: " + keyId);
            }
            return pubRing;
        }

        /// <summary>
        /// Collects public rings whose user IDs match, using the store's partial and
        /// case-sensitivity settings (case is ignored unless caseSensitiveMatch is set). Public
        /// bundle matches come first; a secret ring is added after them only if no public ring with
        /// its master key id was already taken.
        /// </summary>
        internal ICollection GetPublicKeyRingCollection(String userID)
        {
            try
            {
                IList collection = BaseLib.CreateArrayList();
                IList accounted = BaseLib.CreateArrayList();
                foreach (PgpPublicKeyRing r in
                    pubCollection.GetKeyRings(userID, partialMatch, !caseSensitiveMatch))
                {
                    accounted.Add(r.GetPublicKey().KeyId);
                    collection.Add(r);
                }
                foreach (PgpSecretKeyRing r in
                    secCollection.GetKeyRings(userID, partialMatch, !caseSensitiveMatch))
                {
                    if (!accounted.Contains(r.GetPublicKey().KeyId))
                    {
                        // A public ring is rebuilt from a secret ring by writing the public key
                        // packet encoding of each of its keys, in ring order, into one buffer and
                        // parsing that.
                        MemoryStream output = new MemoryStream();
                        foreach (PgpSecretKey k in r.GetSecretKeys())
                        {
                            output.Write(k.PublicKey.GetEncoded(), 0, k.PublicKey.GetEncoded().Length);
                        }
                        collection.Add(new PgpPublicKeyRing(output.ToArray()));
                    }
                }
                // With no user-id match, a value that looks like a short or long hex key id is
                // tried as a key id, so "0x..."-style input can still find a ring.
                if (collection.Count == 0)
                {
                    if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                    {
                        PgpPublicKeyRing r = GetPublicKeyRing(GetKeyIdForKeyIdHex(userID));
                        if (r != null)
                        {
                            collection.Add(r);
                        }
                    }
                }
                return collection;
            }
            catch (IOException e)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + e);
            }
            catch (PgpException e)
            {
                throw new InvalidOperationException("unexpected exception: " + e);
            }
        }

        /// <summary>
        /// The key id may belong to a master key or a subkey. A ring in the public bundle wins;
        /// otherwise a public ring is rebuilt from the secret ring holding the id, and null means
        /// neither bundle has it.
        /// </summary>
        internal PgpPublicKeyRing GetPublicKeyRing(long keyID)
        {
            try
            {
                if (pubCollection.GetPublicKey(keyID) != null)
                {
                    return pubCollection.GetPublicKeyRing(keyID);
                }
                if (secCollection.GetSecretKey(keyID) != null)
                {
                    MemoryStream output = new MemoryStream();
                    foreach (PgpSecretKey k in secCollection.GetSecretKeyRing(keyID).GetSecretKeys())
                    {
                        output.Write(k.PublicKey.GetEncoded(), 0, k.PublicKey.GetEncoded().Length);
                    }
                    return new PgpPublicKeyRing(output.ToArray());
                }
                return null;
            }
            catch (IOException e)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + e);
            }
            catch (PgpException e)
            {
                throw new InvalidOperationException("unexpected exception: " + e);
            }
        }

        /// <summary>
        /// Returns the binary encoding of the secret ring FindSecretKeyRing returns for userId,
        /// including its secret key packets.
        /// </summary>
        public byte[] GetSecretKeysWithUserId(string userId)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);

            return keyRing.GetEncoded();
        }
    }
}
