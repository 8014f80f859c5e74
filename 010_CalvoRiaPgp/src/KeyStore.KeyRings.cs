/*
 * Builds new OpenPGP key rings and keeps the store's public and secret key ring bundles, and the
 * per-key information table, in step when rings are replaced or looked up. CreateKeyRingGenerator
 * turns comma-separated preference lists into algorithm ids, then generates a master key plus one
 * encryption subkey (DSA with ElGamal, RSA with RSA, or ECDSA with ECDH). The replace methods swap
 * a ring in the immutable Bouncy Castle bundles, which return new bundles, so the fields are
 * reassigned and then persisted with Save(false). The lookup methods search the public bundle,
 * fall back to public rings rebuilt from secret rings, and may raise OnKeyNotFound once so a
 * handler can supply the key before a single retry.
 */
using System;
using System.Collections;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Text;
using Windows.Storage;
using CalvoRia.BC;

namespace CalvoRia.Pgp {
    /// <summary>
    /// This class represents a storage for all user keys. (Public and Private)
    /// </summary>	
    public partial class KeyStore
    {

        /// <summary>
        /// Create a new PgpKeyRingGenerator used to create several key rings
        /// </summary>
        /// <param name="pgp6Compatible"></param>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <param name="useUtcDate"></param>
        /// <param name="expirationAfterDays"></param>
        /// <param name="kekCypher"></param>
        /// <param name="make2048bitDSA"></param>
        /// <returns></returns>
        internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool pgp6Compatible, int keySize, string userId, string keyAlgorithm,
                                                                    string password,
                                                                    String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, bool useUtcDate,
                                                                    long expirationAfterDays, CypherAlgorithm kekCypher, bool make2048bitDSA) {
            // Stays null only if keyAlgorithm matches none of the branches below; each branch
            // assigns it.
            PgpKeyRingGenerator generator = null;

            // An empty cipherTypes still splits into one empty element, so the loop below checks
            // for that case and leaves the list empty.
            String[] inputSymetricCyphers = cipherTypes.Split(new char[] { ',' });
            IList inputSymetricCyphersSupport = BaseLib.CreateArrayList();
            for (int currentCypher = 0; currentCypher < inputSymetricCyphers.Length; currentCypher++) {
                // Only the single-empty-element case is skipped; an empty entry inside a longer
                // list, such as "AES_256,,CAST5", falls through to the unknown-name branch.
                if (inputSymetricCyphers.Length == 1 && string.Empty.Equals(inputSymetricCyphers[0])) {
                    break;
                }
                // Names are trimmed and compared case-insensitively, so " aes_256" and "AES_256"
                // both map to SymmetricKeyAlgorithmTag.Aes256; list order is kept as the
                // preference order.
                String currentCypherType = inputSymetricCyphers[currentCypher].Trim();
                if ("TRIPLE_DES".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.TripleDes);
                } else if ("CAST5".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Cast5);
                } else if ("BLOWFISH".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Blowfish);
                } else if ("AES_128".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Aes128);
                } else if ("AES_192".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Aes192);
                } else if ("AES_256".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Aes256);
                } else if ("TWOFISH".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Twofish);
                } else if ("DES".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Des);
                } else if ("SAFER".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Safer);
                } else if ("IDEA".Equals(currentCypherType, StringComparison.OrdinalIgnoreCase)) {
                    inputSymetricCyphersSupport.Add(SymmetricKeyAlgorithmTag.Idea);
                } else {
                    // Any name not matched above is reported through GenerateKeyPairException with
                    // the parameter name and the rejected value.
                    GenerateKeyPairException("cipherTypes", currentCypherType, "TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER");
                }
            }
            // The boxed enum values are copied into a plain int array because the signature
            // subpacket setters take int[].
            int[] symetricCyphersSupported = new int[inputSymetricCyphersSupport.Count];
            for (int currentCypher = 0; currentCypher < symetricCyphersSupported.Length; currentCypher++) {
                symetricCyphersSupported[currentCypher] = (int)inputSymetricCyphersSupport[currentCypher];
            }

            //Hashing supported Algorithms
            String[] inputHashAlgorithms = hashingAlgorithmTypes.Split(new char[] { ',' });
            IList inputHashAlgorithmsSupport = BaseLib.CreateArrayList();
            // The emptiness test is on the whole string, unlike the cipher loop; an empty string
            // yields a zero-length array and no hash preference subpacket.
            if (!string.Empty.Equals(hashingAlgorithmTypes)) {
                for (int currenthashCount = 0; currenthashCount < inputHashAlgorithms.Length; currenthashCount++) {
                    String currentHashType = inputHashAlgorithms[currenthashCount].Trim();
                    // Parsing of each name, and what happens on an unknown name, is left to
                    // BaseLib.ParseHashAlgorithm.
                    inputHashAlgorithmsSupport.Add(BaseLib.ParseHashAlgorithm(currentHashType));
                }
            }
            int[] hashingAlgorithmsSupported = new int[inputHashAlgorithmsSupport.Count];
            for (int currenthashCount = 0; currenthashCount < hashingAlgorithmsSupported.Length; currenthashCount++) {
                hashingAlgorithmsSupported[currenthashCount] = (int)inputHashAlgorithmsSupport[currenthashCount];
            }
            //Compression algorithms
            String[] inputCompressionTypes = compressionTypes.Split(new char[] { ',' });
            IList inputCompressionTypesSupport = BaseLib.CreateArrayList();
            // Same handling as the hash list: an empty string gives no compression preferences,
            // and each trimmed name goes through BaseLib.ParseCompressionAlgorithm.
            if (!string.Empty.Equals(compressionTypes)) {
                for (int currentCompCount = 0; currentCompCount < inputCompressionTypes.Length; currentCompCount++) {
                    String currentCopmType = inputCompressionTypes[currentCompCount].Trim();
                    inputCompressionTypesSupport.Add(BaseLib.ParseCompressionAlgorithm(currentCopmType));
                }
            }
            int[] compressionTypesSuppored = new int[inputCompressionTypesSupport.Count];
            for (int currentCompCount = 0; currentCompCount < compressionTypesSuppored.Length; currentCompCount++) {
                compressionTypesSuppored[currentCompCount] = (int)inputCompressionTypesSupport[currentCompCount];
            }
            // This timestamp becomes the creation time of every key pair built below, so
            // useUtcDate=false stamps the keys with local wall-clock time instead of UTC.
            DateTime now = DateTime.UtcNow;
            if (!useUtcDate) {
                now = DateTime.Now;
            }
            // ELGAMAL and DSA select the same branch: a DSA master key for signing and an ElGamal
            // subkey for encryption.
            if (ELGAMAL.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase) || DSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase)) {
                DsaParametersGenerator dsaGenerator;
                //use bigger DSA key size if necessary
                if (make2048bitDSA) {
                    // The larger parameter set uses L=2048, N=256 with certainty 80 and SHA-512
                    // for parameter generation; the default path uses 1024-bit parameters with
                    // certainty 25.
                    dsaGenerator = new DsaParametersGenerator(new Sha512Digest());
                    dsaGenerator.Init(new DsaParameterGenerationParameters(2048, 256, 80, new SecureRandom()));
                } else {
                    dsaGenerator = new DsaParametersGenerator();
                    dsaGenerator.Init(1024, 25, new SecureRandom());
                }
                // Domain parameters are generated first and then wrapped with a fresh SecureRandom
                // to produce the DSA key pair; keySize does not affect the DSA key.
                DsaKeyGenerationParameters keysGenParamDSA = new DsaKeyGenerationParameters(new SecureRandom(), dsaGenerator.GenerateParameters());
                DsaKeyPairGenerator dsaKeyGenerator = new DsaKeyPairGenerator();
                dsaKeyGenerator.Init(keysGenParamDSA);
                AsymmetricCipherKeyPair dsaPair = dsaKeyGenerator.GenerateKeyPair();
                ElGamalKeyGenerationParameters elgamalParam = null;
                CalvoRia.BC.Cipher.ElGamal eg = new CalvoRia.BC.Cipher.ElGamal();
                // The ElGamal prime and generator come from CalvoRia.BC and are carried over to
                // Bouncy Castle through a base-16 string, so both libraries see the same values.
                CalvoRia.BC.Cipher.Math.BigInteger[][] keyInformation = eg.Generate(keySize);
                // keyInformation[0][1] is passed as the generator and keyInformation[0][0] as the
                // prime to ElGamalParameters, whose constructor takes the prime first; the ElGamal
                // size comes from keySize.
                Org.BouncyCastle.Math.BigInteger elgamalGenerator = new Org.BouncyCastle.Math.BigInteger(keyInformation[0][1].ToString(16), 16);
                ElGamalParameters elgp = new ElGamalParameters(new Org.BouncyCastle.Math.BigInteger(keyInformation[0][0].ToString(16), 16), elgamalGenerator);
                elgamalParam = new ElGamalKeyGenerationParameters(new SecureRandom(), elgp);
                ElGamalKeyPairGenerator elgamalKeyGenerator = new ElGamalKeyPairGenerator();
                elgamalKeyGenerator.Init(elgamalParam);
                AsymmetricCipherKeyPair elgamalPair = elgamalKeyGenerator.GenerateKeyPair();
                // Both pairs share the same creation time now, so the master key and subkey carry
                // identical timestamps.
                PgpKeyPair dsaKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaPair, now);
                PgpKeyPair elgKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elgamalPair, now);
                PgpSignatureSubpacketGenerator subGenP = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0) {
                    // The subpacket takes seconds, so days are multiplied by 86400; for example 30
                    // days becomes 2,592,000 seconds. Zero or negative values leave the key
                    // without an expiration.
                    subGenP.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                // In the pgp6Compatible mode no key flags subpacket is written for the master key.
                if (!pgp6Compatible) {//RFC 2440 type.
                    subGenP.SetKeyFlags(false, 0x03);
                }
                // A preference subpacket is written only when at least two ciphers were listed; a
                // single cipher produces no symmetric preference.
                if (symetricCyphersSupported.Length > 1) {
                    //Add symmetric Cypher suppoirt!
                    subGenP.SetPreferredSymmetricAlgorithms(false, symetricCyphersSupported);
                }
                // In this branch one hash or compression algorithm is enough to write the
                // preference, whereas the RSA and EC branches require at least two.
                if (hashingAlgorithmsSupported.Length != 0) {
                    subGenP.SetPreferredHashAlgorithms(false, hashingAlgorithmsSupported);
                }
                if (compressionTypesSuppored.Length != 0) {
                    subGenP.SetPreferredCompressionAlgorithms(false, compressionTypesSuppored);
                }
                subGenP.SetPrimaryUserId(false, true);
                // SetTrust is given depth 1 and trust amount 0xFF; like the other subpackets here
                // it is marked non-critical.
                subGenP.SetTrust(false, 1, (byte)(0xFF));

                // Passed as the useSha1 argument of PgpKeyRingGenerator, which chooses how the
                // protected secret key is checksummed; pgp6Compatible turns it off.
                bool isMasterKeyCheckSummed = true;
                //RFC 1991 Type
                if (pgp6Compatible) {
                    isMasterKeyCheckSummed = false;
                }
                // The enum name of kekCypher is parsed back into a Bouncy Castle tag; this
                // algorithm, with the password, protects the secret keys in the generated ring.
                SymmetricKeyAlgorithmTag symmetricKey =
                    BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
                // The master key is self-certified with a positive certification over userId,
                // carrying the hashed subpackets built above and no unhashed ones.
                generator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, dsaKeyPair,
                        userId, symmetricKey, password.ToCharArray(),
                         isMasterKeyCheckSummed, subGenP.Generate(), null, new SecureRandom());
                PgpSignatureSubpacketGenerator subGenElg = new PgpSignatureSubpacketGenerator();
                //RFC 2440 type
                if (!pgp6Compatible) {
                    // The ElGamal subkey's encryption flags are marked critical here, while the
                    // RSA and EC subkeys set the same flags as non-critical.
                    subGenElg.SetKeyFlags(true, (int)(KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage));
                }
                // The subkey is bound to the master key by a signature carrying subGenElg's
                // subpackets; in pgp6Compatible mode that set is empty.
                generator.AddSubKey(elgKeyPair, subGenElg.Generate(), null);
            } else if (RSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase)) {
                // The generator is looked up by the RSA algorithm name and cast, so it must come
                // back as an RsaKeyPairGenerator or the cast throws.
                RsaKeyPairGenerator kpg = (RsaKeyPairGenerator)GeneratorUtilities.GetKeyPairGenerator(RSA);
                // Public exponent 0x10001 (65537), modulus size keySize bits and prime certainty
                // 25; both RSA keys below use these settings.
                kpg.Init(new RsaKeyGenerationParameters(
                    Org.BouncyCastle.Math.BigInteger.ValueOf(0x10001), new SecureRandom(), keySize, 25));
                PgpSignatureSubpacketGenerator subGenP = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0) {
                    subGenP.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                // Unlike the DSA branch, key flags are always set here, whatever pgp6Compatible
                // says.
                subGenP.SetKeyFlags(false, 0x03);
                if (symetricCyphersSupported.Length > 1) {
                    //Add symmetric Cypher suppoirt!
                    subGenP.SetPreferredSymmetricAlgorithms(false, symetricCyphersSupported);
                }
                // Hash and compression preferences need at least two entries in this branch; a
                // single entry is dropped.
                if (hashingAlgorithmsSupported.Length > 1) {
                    subGenP.SetPreferredHashAlgorithms(false, hashingAlgorithmsSupported);
                }
                if (compressionTypesSuppored.Length > 1) {
                    subGenP.SetPreferredCompressionAlgorithms(false, compressionTypesSuppored);
                }
                subGenP.SetPrimaryUserId(false, true);
                subGenP.SetTrust(false, 1, (byte)(0xFF));
                PgpSignatureSubpacketVector subP = subGenP.Generate();
                // Two independent RSA pairs are drawn from the same initialized generator: the
                // first becomes the master key, the second the encryption subkey.
                AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();		// get first key first
                AsymmetricCipherKeyPair kp2 = kpg.GenerateKeyPair();		// get another key for encryption
                PgpKeyPair rsakp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, kp, now);		// create a key pair
                PgpKeyPair rsakp2 = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, kp2, now);	// shove another key pair in
                SymmetricKeyAlgorithmTag symmetricKey =
                    BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
                // The checksum argument is fixed to true for RSA, so pgp6Compatible has no effect
                // on how the RSA secret keys are protected.
                generator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, rsakp, userId, symmetricKey, password.ToCharArray(), true, subP, null, new SecureRandom());
                PgpSignatureSubpacketGenerator subGenEncrypt = new PgpSignatureSubpacketGenerator();
                subGenEncrypt.SetKeyFlags(false, (int)(KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage));
                generator.AddSubKey(rsakp2, subGenEncrypt.Generate(), null);
            } else if (EC.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase)) {
                // keySize selects the NIST curve instead of a bit length: 256 or less gives P-256,
                // 257 to 520 gives P-384, and 521 or more gives P-521; for example 384 selects
                // P-384.
                IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator(EC);

                SecureRandom random = new SecureRandom();

                //set P-256 by default
                Org.BouncyCastle.Asn1.DerObjectIdentifier ellipticCurveOID = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid("P-256");
                // check key size to determine the curve to use. 
                if (keySize > 256 && keySize < 521) {
                    ellipticCurveOID = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid("P-384");
                } else if (keySize >= 521) {
                    ellipticCurveOID = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid("P-521");
                }

                // The single SecureRandom created above is shared by key generation and by the key
                // ring generator below.
                kpg.Init(new ECKeyGenerationParameters(ellipticCurveOID, random));

                PgpSignatureSubpacketGenerator subGenP = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0) {
                    subGenP.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                subGenP.SetKeyFlags(false, 0x03);
                if (symetricCyphersSupported.Length > 1) {
                    //Add symmetric Cypher suport!
                    subGenP.SetPreferredSymmetricAlgorithms(false, symetricCyphersSupported);
                }
                if (hashingAlgorithmsSupported.Length > 1) {
                    subGenP.SetPreferredHashAlgorithms(false, hashingAlgorithmsSupported);
                }
                if (compressionTypesSuppored.Length > 1) {
                    subGenP.SetPreferredCompressionAlgorithms(false, compressionTypesSuppored);
                }
                subGenP.SetPrimaryUserId(false, true);
                subGenP.SetTrust(false, 1, (byte)(0xFF));
                PgpSignatureSubpacketVector subP = subGenP.Generate();

                //master key
                AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();

                //subkey
                AsymmetricCipherKeyPair kp2 = kpg.GenerateKeyPair();
                // The second pair is rebuilt with its private part cast to ECPrivateKeyParameters,
                // so a non-EC private key from the generator would throw InvalidCastException
                // here.
                var subkeyPair = new AsymmetricCipherKeyPair(kp2.Public, (ECPrivateKeyParameters)kp2.Private);

                //generate keypair
                PgpKeyPair masatKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, kp, now);
                // The master key is tagged ECDsa for signing and the subkey ECDH for encryption;
                // both lie on the same curve.
                PgpKeyPair subKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, subkeyPair, now);

                // The EC branch always protects its secret keys with AES-256; kekCypher is not
                // consulted here.
                SymmetricKeyAlgorithmTag symmetricKey = SymmetricKeyAlgorithmTag.Aes256;

                generator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masatKeyPair, userId, symmetricKey, password.ToCharArray(), true, subP, null, random);

                PgpSignatureSubpacketGenerator subGenEncrypt = new PgpSignatureSubpacketGenerator();
                subGenEncrypt.SetKeyFlags(false, (int)(KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage));
                // The encryption flags go on the subkey binding signature, leaving the master key
                // with the flags set in subGenP.
                generator.AddSubKey(subKeyPair, subGenEncrypt.Generate(), null);
            } else {
                // keyAlgorithm must be RSA, ELGAMAL, DSA or EC, compared case-insensitively;
                // anything else is reported through GenerateKeyPairException.
                GenerateKeyPairException("keyAlgorithm", keyAlgorithm, "RSA, ELGAMAL, EC");
            }
            return generator;
        }

        /// <summary>
        /// Replaces the stored public ring that has the same master key id as pubRing, in the
        /// public bundle, the secret bundle or both, and throws PgpException if neither bundle
        /// holds it.
        /// </summary>
        internal void ReplacePublicKeyRing(PgpPublicKeyRing pubRing) {
            bool found = false;
            long replaceKeyId = pubRing.GetPublicKey().KeyId;
            // One KeyPairInformation is filled by both blocks below, so when both bundles contain
            // the key the last write to keys holds the public and secret rings together.
            KeyPairInformation keyInf = new KeyPairInformation(asciiVersionHeader);
            if (pubCollection.Contains(replaceKeyId)) {
                found = true;
                // Bundles are immutable: remove returns a new bundle without the old ring, and add
                // returns another with pubRing, so pubCollection must be reassigned each time.
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                keyInf.PublicRing = pubRing;
                keys[pubRing.GetPublicKey().KeyId] = keyInf;
            }
            if (secCollection.Contains(replaceKeyId)) {
                found = true;
                PgpSecretKeyRing ring = secCollection.GetSecretKeyRing(replaceKeyId);
                // The secret ring keeps its secret material, but its public keys are swapped for
                // those in pubRing before the ring is put back into the bundle.
                ring = PgpSecretKeyRing.ReplacePublicKeys(ring, pubRing);
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, ring);
                keyInf.PublicRing = pubRing;
                keyInf.PrivateRing = ring;
                keys[pubRing.GetPublicKey().KeyId] = keyInf;
            }
            if (!found) {
                throw new PgpException("unknown key ring in replace");
            }
            // Listeners are notified and the store is saved only after both bundles have been
            // updated.
            On_AddPublicKey(pubRing);
            Save(false);
        }

        /// <summary>
        /// Replaces the stored secret ring with secRing, matched by master key id; the public
        /// bundle is only read here, to attach the existing public ring to the new key information.
        /// </summary>
        internal void ReplaceSecretKeyRing(PgpSecretKeyRing secRing) {
            bool found = false;
            long replaceKeyId = secRing.GetPublicKey().KeyId;
            KeyPairInformation keyInf = new KeyPairInformation(asciiVersionHeader);
            // Unlike ReplacePublicKeyRing, the new entry also copies the store's ASCII comment
            // header.
            keyInf.AsciiCommentHeader = this.AsciiCommentHeader;
            if (pubCollection.Contains(replaceKeyId)) {
                found = true;
                PgpPublicKeyRing ring = pubCollection.GetPublicKeyRing(replaceKeyId);
                keyInf.PublicRing = ring;
            }
            if (secCollection.Contains(replaceKeyId)) {
                found = true;
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
                keyInf.PrivateRing = secRing;
                // The keys table is written only when the secret bundle contains the key; a match
                // in the public bundle alone sets found but leaves the table unchanged before
                // saving.
                keys[replaceKeyId] = keyInf;
            }
            if (!found) {
                throw new PgpException("unknown key ring in replace");
            }
            Save(false);
        }

        /// <summary>
        /// Maps a public key algorithm tag to a display name: all RSA tags to RSA, both EC tags to
        /// EC, and ElGamal, DSA and Diffie-Hellman to "DH/DSS". Any other tag gives "unknown"
        /// rather than an exception.
        /// </summary>
        internal static string GetAlgorithm(PublicKeyAlgorithmTag algId) {
            switch (algId) {
                case PublicKeyAlgorithmTag.RsaEncrypt:
                    return RSA;
                case PublicKeyAlgorithmTag.RsaSign:
                    return RSA;
                case PublicKeyAlgorithmTag.RsaGeneral:
                    return RSA;
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                    return "DH/DSS";
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                    return "DH/DSS";
                case PublicKeyAlgorithmTag.ECDH:
                    return EC;
                case PublicKeyAlgorithmTag.ECDsa:
                    return EC;
                case PublicKeyAlgorithmTag.Dsa:
                    return "DH/DSS";
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return "DH/DSS";
            }
            return "unknown";
        }

        /// <summary>
        /// Groups algorithm tags into the KeyAlgorithm enum; DSA and Diffie-Hellman are reported as
        /// ELGAMAL, and unlisted tags throw ArgumentException instead of returning a default.
        /// </summary>
        internal static KeyAlgorithm GetAlgorithmType(PublicKeyAlgorithmTag algId) {
            switch (algId) {
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.RsaSign:
                case PublicKeyAlgorithmTag.RsaGeneral:
                    return KeyAlgorithm.RSA;
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                    return KeyAlgorithm.ELGAMAL;
                case PublicKeyAlgorithmTag.ECDH:
                case PublicKeyAlgorithmTag.ECDsa:
                    return KeyAlgorithm.EC;
                case PublicKeyAlgorithmTag.Dsa:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return KeyAlgorithm.ELGAMAL;
                default:
                    throw new ArgumentException("unknown algorithm :" + algId.ToString());
            }
        }
        #region Algorithms Mappers
        /// <summary>
        /// Joins the enum names with commas and no spaces, for example [ZIP, ZLIB] gives
        /// "ZIP,ZLIB"; an empty array gives an empty string. The two overloads below follow the
        /// same pattern.
        /// </summary>
        internal static String ToString(CompressionAlgorithm[] compressionTypes) {
            StringBuilder strBuilder = new StringBuilder();
            for (int count = 0; count < compressionTypes.Length; count++) {
                strBuilder.Append(compressionTypes[count].ToString());
                if (count < (compressionTypes.Length - 1)) {
                    strBuilder.Append(",");
                }
            }
            return strBuilder.ToString();
        }

        internal static String ToString(HashAlgorithm[] hashTypes) {
            StringBuilder strBuilder = new StringBuilder();
            for (int count = 0; count < hashTypes.Length; count++) {
                strBuilder.Append(hashTypes[count].ToString());
                if (count < (hashTypes.Length - 1)) {
                    strBuilder.Append(",");
                }
            }
            return strBuilder.ToString();
        }

        internal static String ToString(CypherAlgorithm[] types) {
            StringBuilder strBuilder = new StringBuilder();
            for (int count = 0; count < types.Length; count++) {
                strBuilder.Append(types[count].ToString());
                if (count < (types.Length - 1)) {
                    strBuilder.Append(",");
                }
            }
            return strBuilder.ToString();
        }
        #endregion

        /// <summary>
        /// Only the secret bundle is updated; the keys table is not touched and nothing is saved.
        /// </summary>
        internal void AddSecretKeyRing(PgpSecretKeyRing secRing) {
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
        }

        /// <summary>
        /// Returns the first public ring matching userID in collection order; when nothing matches
        /// and a handler is attached, OnKeyNotFound is raised once and the search retried before
        /// WrongPublicKeyException is thrown.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRing(String userID) {
            ICollection keyRings = GetPublicKeyRingCollection(userID);
            if (keyRings.Count == 0) {
                if (OnKeyNotFound != null) {
                    KeyStore.KeyNotFoundEventArgs args = new KeyStore.KeyNotFoundEventArgs(true);
                    // A userID that matches either hex-id pattern is passed to the handler as a
                    // hex key id; any other value is passed as a user id.
                    if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID)) {
                        args.keyHexId = userID;
                    } else {
                        args.userId = userID;
                    }
                    OnKeyNotFound(this, args);
                    keyRings = GetPublicKeyRingCollection(userID);
                }
            }
            if (keyRings.Count >= 1) {
                IEnumerator keyE = keyRings.GetEnumerator();
                keyE.MoveNext();
                return (PgpPublicKeyRing)keyE.Current;
            }
            throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No key found for userID: " + userID);
        }

        /// <summary>
        /// Raises OnKeyNotFound for keyId only when the secret bundle lacks that key and a handler
        /// is attached; it neither retries nor reports whether the handler supplied the key.
        /// </summary>
        internal void TriggetPrivateKeyNotFound(long keyId) {
            if (ContainsPrivateKey(keyId)) {
                return;
            }
            if (OnKeyNotFound != null) {
                KeyStore.KeyNotFoundEventArgs args = new KeyStore.KeyNotFoundEventArgs(false);
                args.KeyId = keyId;
                OnKeyNotFound(this, args);
            }
        }


        /// <summary>
        /// Looks up by key id, raising OnKeyNotFound once for a missing ring and retrying; a ring
        /// rebuilt from a secret key counts as found, and a miss after the retry throws
        /// WrongPublicKeyException.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRing(long keyId) {
            PgpPublicKeyRing ring = GetPublicKeyRing(keyId);
            if (ring == null && OnKeyNotFound != null) {
                KeyStore.KeyNotFoundEventArgs args = new KeyStore.KeyNotFoundEventArgs(true);
                args.KeyId = keyId;
                OnKeyNotFound(this, args);
                ring = GetPublicKeyRing(keyId);
            }
            if (ring == null) {
                throw new CalvoRia.Pgp.Exceptions.WrongPublicKeyException("No public key found matching keyID: " + keyId);
            }
            return ring;
        }


        /// <summary>
        /// Collects public rings whose user ids match userID under the store's partialMatch and
        /// caseSensitiveMatch settings, then adds public rings rebuilt from matching secret rings,
        /// and finally tries userID as a hex key id if nothing matched.
        /// </summary>
        internal ICollection GetPublicKeyRingCollection(String userID) {
            try {
                IList keyRings = BaseLib.CreateArrayList();
                IList keyRingsIds = BaseLib.CreateArrayList();
                IEnumerator pubKeys = pubCollection.GetKeyRings(userID, partialMatch, !caseSensitiveMatch).GetEnumerator();
                while (pubKeys.MoveNext()) {
                    PgpPublicKeyRing k = (PgpPublicKeyRing)pubKeys.Current;
                    // Master key ids of rings already added are remembered so a secret ring with a
                    // public counterpart in the bundle is not added twice.
                    keyRingsIds.Add(k.GetPublicKey().KeyId);
                    keyRings.Add(k);
                }

                //add the secret key rings that have no public key ring
                IEnumerator secKeys = secCollection.GetKeyRings(userID, partialMatch, !caseSensitiveMatch).GetEnumerator();
                while (secKeys.MoveNext()) {
                    PgpSecretKeyRing k = (PgpSecretKeyRing)secKeys.Current;
                    if (!keyRingsIds.Contains(k.GetPublicKey().KeyId)) {
                        //if it is not contained add it
                        MemoryStream pubE = new MemoryStream();
                        // The encoded public part of each secret key, master first and then
                        // subkeys in ring order, is concatenated into one stream that parses as a
                        // public key ring.
                        foreach (PgpSecretKey sk in k.GetSecretKeys()) {
                            pubE.Write(sk.PublicKey.GetEncoded(), 0, sk.PublicKey.GetEncoded().Length);
                        }
                        //to ensure that the key is OK!
                        keyRings.Add(new PgpPublicKeyRing(pubE.ToArray()));
                    }
                }
                // The hex-id fallback runs only when neither bundle matched userID as a user id.
                if (keyRings.Count == 0) {
                    if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID)) {
                        PgpPublicKeyRing ring = GetPublicKeyRing(GetKeyIdForKeyIdHex(userID));
                        if (ring != null) {
                            keyRings.Add(ring);
                        }
                    }
                }
                return keyRings;
            } catch (IOException e) {
                // IO and PGP failures are rethrown as InvalidOperationException, with the original
                // exception's text in the message.
                throw new InvalidOperationException("unexpected exception on extraction: " + e);
            } catch (PgpException e) {
                throw new InvalidOperationException("unexpected exception: " + e);
            }
        }
        /// <summary>
        /// Returns the public ring holding keyID, falling back to a public ring rebuilt from the
        /// secret ring holding it, or null when neither bundle has the key; the bundle lookups find
        /// subkey ids as well as master key ids.
        /// </summary>
        internal PgpPublicKeyRing GetPublicKeyRing(long keyID) {
            try {

                if (pubCollection.GetPublicKey(keyID) != null) {
                    return pubCollection.GetPublicKeyRing(keyID);
                }
                //generate the Dummy key ring if it is not contained
                if (secCollection.GetSecretKey(keyID) != null) {
                    MemoryStream pubE = new MemoryStream();
                    foreach (PgpSecretKey sk in secCollection.GetSecretKeyRing(keyID).GetSecretKeys()) {
                        pubE.Write(sk.PublicKey.GetEncoded(), 0, sk.PublicKey.GetEncoded().Length);
                    }
                    //to ensure that the key is OK!
                    return new PgpPublicKeyRing(pubE.ToArray());
                }
                return null;
            } catch (IOException e) {
                throw new InvalidOperationException("unexpected exception on extraction: " + e);
            } catch (PgpException e) {
                throw new InvalidOperationException("unexpected exception: " + e);
            }
        }

        /// <summary>
        /// This method extracts the Secret Key Ring for a user by its userId and returns it as
        /// byte[] holding the encoded key ring data. Note
        /// if there is more than one match for the userId, extra entries will
        /// be uneffected.
        /// </summary>
        /// <param name="userId">the userId to use as our key.</param>
        /// <returns>The secret key ring extracted and encoded</returns>
        public byte[] GetSecretKeysWithUserId(String userId) {
            // Throws the same way FindSecretKeyRing does when no ring matches; with several
            // matches only the first is encoded.
            return FindSecretKeyRing(userId).GetEncoded();
        }

        /// <summary>
        /// Mirrors FindPublicKeyRing(String) for secret rings: raise OnKeyNotFound once on a miss,
        /// retry, return the first match, otherwise throw WrongPrivateKeyException.
        /// </summary>
        internal PgpSecretKeyRing FindSecretKeyRing(String userId) {
            ICollection keyRings = GetSecretKeyRingCollection(userId);
            if (keyRings.Count == 0) {
                if (OnKeyNotFound != null) {
                    // The event args are built with false here, while the public-ring lookups
                    // build them with true.
                    KeyStore.KeyNotFoundEventArgs args = new KeyStore.KeyNotFoundEventArgs(false);
                    if (regexHex.IsMatch(userId) || longRegexHex.IsMatch(userId)) {
                        args.keyHexId = userId;
                    } else {
                        args.userId = userId;
                    }
                    OnKeyNotFound(this, args);
                    keyRings = GetSecretKeyRingCollection(userId);
                }
            }
            if (keyRings.Count >= 1) {
                IEnumerator keyE = keyRings.GetEnumerator();
                keyE.MoveNext();
                return (PgpSecretKeyRing)keyE.Current;
            }
            throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("no key found for userID: " + userId);
        }
        /// <summary>
        /// This method extracts the Secret Key Ring for a user by its keyId and returns it as
        /// byte[] holding the encoded key ring data.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns>The secret key ring extracted and encoded</returns>
        public byte[] GetSecretKeyWithKeyId(long keyId) {
            // Delegates to the key-id overload of FindSecretKeyRing and encodes the ring it
            // returns.
            return FindSecretKeyRing(keyId).GetEncoded();
        }


    }
}
