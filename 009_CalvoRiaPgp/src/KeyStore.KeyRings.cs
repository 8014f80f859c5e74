/*
 * Builds new OpenPGP key rings and keeps the store's public and secret ring bundles up to date.
 * GenerateKeyRing turns comma-separated preference strings into signature subpackets. It then
 * creates a master signing key and an encryption subkey for the DSA/ElGamal, RSA or EC family, and
 * returns the PgpKeyRingGenerator from which the rings are taken. The update and import methods
 * replace rings in publicKeyBundle and secretKeyBundle, refresh KeyPairs and raise a change event.
 * The lookup methods search the public bundle and then the secret bundle, building public rings
 * from secret ones where needed, and fall back to a hex key id. On a miss they call
 * keyNotFoundHandler once and search again before throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {
        /// <summary>
        /// Generates a key ring with a master key and a subkey.
        /// </summary>
        /// <param name="asymetricAlgorithm"></param>
        /// <param name="passPhrase"></param>
        /// <returns></returns>
        internal static PgpKeyRingGenerator GenerateKeyRing(
            bool isMaster,
            int numBits,
            string identityName,
            string asymetricAlgorithm,
            string passPhrase,
            string compressionAlgorithms,
            string hashAlgorithms,
            string symmetricAlgorithms,
            bool userOSUtcTime,
            long expireInDays,
            CypherAlgorithm symmetricAlgorithm,
            bool useDSA)
        {
            // Each of the three algorithm branches assigns this. For an unmatched name the final
            // else calls ThrowArgumentError, and null is what reaches the return if that call
            // comes back.
            PgpKeyRingGenerator pgpKeyRing = null;

            //symmetric algorithms:
            IList uaList;
            uaList = PgpConversionHelper.CreateList();
            // Splitting an empty string gives one empty element, which the break below treats as
            // no symmetric preferences, so the list stays empty. Entries are trimmed, so spaces
            // around the commas are ignored.
            string[] arr = symmetricAlgorithms.Split(new char[] { ',' });

            for (int i = 0; i < arr.Length; i++)
            {
                // Only an input that is wholly empty is skipped this way. An empty entry among
                // others, such as the middle of "a,,b", is trimmed to "" and falls through to
                // ThrowArgumentError.
                if (arr.Length == 1 && "".Equals(arr[0])) break;

                string algorithm = arr[i].Trim();

                // Matching is case-insensitive under the current culture. Each recognised name
                // adds one SymmetricKeyAlgorithmTag in input order, and that order becomes the
                // advertised preference order.
                if (Constants.SKA_DES.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                    uaList.Add(SymmetricKeyAlgorithmTag.Des);
                else
                    if (Constants.SKA_AES_128.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                        uaList.Add(SymmetricKeyAlgorithmTag.Aes128);
                    else
                        if (Constants.SKA_AES_192.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                            uaList.Add(SymmetricKeyAlgorithmTag.Aes192);
                        else
                            if (Constants.SKA_AES_256.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                uaList.Add(SymmetricKeyAlgorithmTag.Aes256);
                            else
                                if (Constants.SKA_BLOWFISH.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                    uaList.Add(SymmetricKeyAlgorithmTag.Blowfish);
                                else
                                    if (Constants.SKA_CAST5.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                        uaList.Add(SymmetricKeyAlgorithmTag.Cast5);
                                    else
                                        if (Constants.SKA_IDEA.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                            uaList.Add(SymmetricKeyAlgorithmTag.Idea);
                                        else
                                            if (Constants.SKA_TWOFISH.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                                uaList.Add(SymmetricKeyAlgorithmTag.Twofish);
                                            else
                                                if (Constants.SKA_3DES.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                                    uaList.Add(SymmetricKeyAlgorithmTag.TripleDes);
                                                else
                                                    if (Constants.SKA_SAFER.Equals(algorithm, StringComparison.CurrentCultureIgnoreCase))
                                                        uaList.Add(SymmetricKeyAlgorithmTag.Safer);
                                                    else
                                                        ThrowArgumentError(Strings.UnknownKeyAlgorithm, algorithm, Strings.KeyAlgorithmNotSupported);
            }
            //symmetric-algorithm-preferences:
            int[] symAlgorithmPref = new int[uaList.Count];
            // uaList holds boxed enum tags, and the cast turns them into their OpenPGP algorithm
            // numbers, the int form the preference subpacket setters take.
            for (int i = 0; i < symAlgorithmPref.Length; i++) symAlgorithmPref[i] = (int)uaList[i];


            //hashing algorithm:
            IList haList;
            haList = PgpConversionHelper.CreateList();
            // Unlike the symmetric string, the hash and compression strings are compared with
            // string.Empty before splitting, so an empty string gives an empty preference array.
            // Name parsing and its failures are handled by PgpConversionHelper.
            if (!string.Empty.Equals(hashAlgorithms))
            {
                string[] hashAlgorithmNames = hashAlgorithms.Split(new char[] { ',' });
                for (int i = 0; i < hashAlgorithmNames.Length; i++)
                {
                    string algorithm = hashAlgorithmNames[i].Trim();
                    haList.Add(PgpConversionHelper.ParseHashAlgorithm(algorithm));
                }
            }

            int[] hashAlgPref = new int[(haList).Count];
            for (int i = 0; i < hashAlgPref.Length; i++) hashAlgPref[i] = (int)haList[i];

            //compression algorithm:
            IList caList;
            caList = PgpConversionHelper.CreateList();
            if (!string.Empty.Equals(compressionAlgorithms))
            {
                string[] compressionAlgorithmNames = compressionAlgorithms.Split(new char[] { ',' });
                for (int i = 0; i < compressionAlgorithmNames.Length; i++)
                {
                    string algorithm = compressionAlgorithmNames[i].Trim();
                    caList.Add(PgpConversionHelper.ParseCompressionAlgorithm(algorithm));
                }
            }

            int[] compAlgPref = new int[(caList).Count];
            for (int i = 0; i < compAlgPref.Length; i++) compAlgPref[i] = (int)caList[i];

            // This creation time is stamped on both key pairs. It is the UTC clock when
            // userOSUtcTime is set and local time otherwise.
            DateTime dateTime = DateTime.UtcNow;
            if (!userOSUtcTime) dateTime = DateTime.Now;

            // This branch creates a DSA master key for signing and an ElGamal subkey for
            // encryption. The AA_DSA_ELGAMAL and AA_DSA names both take this path, so AA_DSA also
            // gets an ElGamal subkey.
            if (Constants.AA_DSA_ELGAMAL.Equals(asymetricAlgorithm, StringComparison.CurrentCultureIgnoreCase) ||
                Constants.AA_DSA.Equals(asymetricAlgorithm, StringComparison.CurrentCultureIgnoreCase))
            {
                DsaParametersGenerator pGen;
                // useDSA selects the DSA domain size. With it the generator uses L=2048 and N=256
                // bits with SHA-512 and certainty 80; without it, 1024-bit parameters with
                // certainty 25. numBits has no effect on the DSA key.
                if (useDSA)
                {
                    pGen = new DsaParametersGenerator(new Sha512Digest());
                    var prms = new DsaParameterGenerationParameters(2048, 256, 80, new SecureRandom());
                    pGen.Init(prms);
                }
                else
                {
                    pGen = new DsaParametersGenerator();
                    pGen.Init(1024, 25, new SecureRandom());
                }

                // Domain parameters are generated fresh on every call, and a single DSA key pair
                // is then drawn from them.
                DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(), pGen.GenerateParameters());
                DsaKeyPairGenerator dsaKpg = new DsaKeyPairGenerator();
                dsaKpg.Init(dsaParams);
                AsymmetricCipherKeyPair dsaKeyPair = dsaKpg.GenerateKeyPair();

                ElGamalKeyGenerationParameters elparam = null;

                ElGamalParameterGenerator elParams = new ElGamalParameterGenerator();
                // numBits is used only here, for the ElGamal group. The first row of the returned
                // table supplies the modulus ([0][0]) and the second ElGamalParameters argument
                // ([0][1]). Both go through a hex string round trip into new BigInteger values.
                var masterKeys = elParams.GetMasterKeys(numBits);

                String Y = masterKeys[0][1].ToRadixString(16u);
                String p = masterKeys[0][0].ToRadixString(16u);

                var key = new BigInteger(Y, 16);
                var parameter = new BigInteger(p, 16);

                var elParams2 = new ElGamalParameters(parameter, key);
                elparam = new ElGamalKeyGenerationParameters(new SecureRandom(), elParams2);

                ElGamalKeyPairGenerator elGamalKpg = new ElGamalKeyPairGenerator();
                elGamalKpg.Init(elparam);
                AsymmetricCipherKeyPair elGamalKeyPair = elGamalKpg.GenerateKeyPair();

                // Both pairs share dateTime, so the master key and the subkey carry the same
                // creation time.
                PgpKeyPair pgpSecKey1 = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKeyPair, dateTime);
                PgpKeyPair pgpSecKey2 = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elGamalKeyPair, dateTime);

                PgpSignatureSubpacketGenerator hashedGenerator = new PgpSignatureSubpacketGenerator();
                // Expiration is counted in seconds from creation, so 30 days gives 30*24*60*60 =
                // 2,592,000. Zero or a negative value writes no expiration subpacket. The product
                // is computed in long because expireInDays is long.
                if (expireInDays > 0)
                {
                    hashedGenerator.SetKeyExpirationTime(false /* is critical */, expireInDays * 24 * 60 * 60); //(d*24*60*60)
                }
                // In this branch the master's signing and certifying key flags are written only
                // when isMaster is false. With isMaster true, the self-signature carries no
                // key-flags subpacket.
                if (!isMaster)
                {
                    hashedGenerator.SetKeyFlags(false, KeyFlags.SignData | KeyFlags.CertifyOther);
                }
                // A symmetric preference is written only for two or more algorithms. The hash and
                // compression preferences below need just one entry in this branch.
                if (symAlgorithmPref.Length > 1)
                {
                    hashedGenerator.SetPreferredSymmetricAlgorithms(false, symAlgorithmPref);
                }

                if (hashAlgPref.Length > 0)
                {
                    hashedGenerator.SetPreferredHashAlgorithms(false, hashAlgPref);
                }
                if (compAlgPref.Length > 0)
                {
                    hashedGenerator.SetPreferredCompressionAlgorithms(false, compAlgPref);
                }
                // The user id is marked primary and given a trust subpacket with depth 1 and
                // amount 255. All of these subpackets go into the hashed area of the user-id
                // self-signature.
                hashedGenerator.SetPrimaryUserId(false, true);
                hashedGenerator.SetTrust(false, 1, 255);

                // This flag is passed to PgpKeyRingGenerator as its useSha1 argument, which picks
                // SHA-1 instead of a simple checksum for the protected secret key data. isMaster
                // true therefore turns SHA-1 off.
                bool isMasterKeyEncrypted = true;
                if (isMaster)
                {
                    isMasterKeyEncrypted = false;
                }

                // The enum's name is converted back to a library tag. That cipher, keyed from
                // passPhrase, encrypts the secret key material in the generated ring.
                SymmetricKeyAlgorithmTag symmetricSecretKeyEnc = PgpConversionHelper.ParseSymmetricKeyAlgorithm(symmetricAlgorithm.ToString());

                // The generator self-signs identityName with a positive certification over the
                // hashed subpackets built above. It has no unhashed subpackets.
                pgpKeyRing = new PgpKeyRingGenerator
                (
                    PgpSignature.PositiveCertification,
                    pgpSecKey1,
                    identityName,
                    symmetricSecretKeyEnc,
                    passPhrase.ToCharArray(),
                    isMasterKeyEncrypted,
                    hashedGenerator.Generate(),
                    null,
                    new SecureRandom()
                );

                // AddSubKey's second argument is the hashed subpacket vector, so these flags are
                // signed into the subkey binding despite the variable name, and the third argument
                // leaves the unhashed area empty. Here the encryption flags are critical and are
                // set only when isMaster is false.
                PgpSignatureSubpacketGenerator unhashedGenerator = new PgpSignatureSubpacketGenerator();
                if (!isMaster)
                {
                    unhashedGenerator.SetKeyFlags(true /** is critical*/, KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);
                }

                pgpKeyRing.AddSubKey(
                    pgpSecKey2,
                    unhashedGenerator.Generate(),
                    null
                );

            } else if (Constants.AA_RSA.Equals(asymetricAlgorithm, StringComparison.CurrentCultureIgnoreCase))
            {
                // This branch draws two independent RsaGeneral pairs from one generator. The first
                // becomes the signing and certifying master, and the second becomes the encryption
                // subkey.
                IAsymmetricCipherKeyPairGenerator pGen = GeneratorUtilities.GetKeyPairGenerator(Constants.AA_RSA);
                SecureRandom rand = new SecureRandom();

                // The public exponent is 65537 (0x10001), the modulus size is numBits, and the
                // prime certainty is 25.
                pGen.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), numBits, 25));
                PgpSignatureSubpacketGenerator hashedGenerator = new PgpSignatureSubpacketGenerator();
                if (expireInDays > 0)
                {
                    hashedGenerator.SetKeyExpirationTime(false, expireInDays * 24 * 60 * 60); //(d*24*60*60) 
                }
                // Here the signing and certifying flags are always set; isMaster plays no part in
                // the RSA and EC branches.
                hashedGenerator.SetKeyFlags(false, KeyFlags.SignData | KeyFlags.CertifyOther);

                // In this branch all three preference lists need at least two entries, so a single
                // hash or compression algorithm is not advertised.
                if (symAlgorithmPref.Length > 1)
                {
                    hashedGenerator.SetPreferredSymmetricAlgorithms(false, symAlgorithmPref);
                }
                if (hashAlgPref.Length > 1)
                {
                    hashedGenerator.SetPreferredHashAlgorithms(false, hashAlgPref);
                }
                if (compAlgPref.Length > 1)
                {
                    hashedGenerator.SetPreferredCompressionAlgorithms(false, compAlgPref);
                }
                hashedGenerator.SetPrimaryUserId(false, true);
                hashedGenerator.SetTrust(false, 1, 255);

                //hashed signatures   - metainformation about the key owner (not to mix with the password)
                PgpSignatureSubpacketVector vectors = hashedGenerator.Generate();

                AsymmetricCipherKeyPair rsaKeyPair1 = pGen.GenerateKeyPair();
                AsymmetricCipherKeyPair rsaKeyPair2 = pGen.GenerateKeyPair();

                PgpKeyPair pgpSecKey1 = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKeyPair1, dateTime);
                PgpKeyPair pgpSecKey2 = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKeyPair2, dateTime);


                SymmetricKeyAlgorithmTag symmetricSecretKeyEnc = PgpConversionHelper.ParseSymmetricKeyAlgorithm(symmetricAlgorithm.ToString());

                // useSha1 is always true here, and the secret keys are encrypted with the cipher
                // chosen by symmetricAlgorithm.
                pgpKeyRing = new PgpKeyRingGenerator
                (
                    PgpSignature.PositiveCertification,
                    pgpSecKey1,
                    identityName,
                    symmetricSecretKeyEnc,
                    passPhrase.ToCharArray(),
                    true,
                    vectors,
                    null,
                    rand
                );

                PgpSignatureSubpacketGenerator unhashedGenerator = new PgpSignatureSubpacketGenerator();
                // These encryption flags are not critical. They are passed to AddSubKey as the
                // subkey binding's hashed subpackets.
                unhashedGenerator.SetKeyFlags(false, KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);

                pgpKeyRing.AddSubKey(
                    pgpSecKey2,
                    unhashedGenerator.Generate(),
                    null
                );
            }
            else if (Constants.AA_EC.Equals(asymetricAlgorithm, StringComparison.CurrentCultureIgnoreCase))
            {
                // This branch creates an ECDSA master key for signing and an ECDH subkey for
                // encryption, both on the same NIST curve.
                IAsymmetricCipherKeyPairGenerator pGen = GeneratorUtilities.GetKeyPairGenerator(Constants.AA_EC);
                SecureRandom rand = new SecureRandom();

                // numBits picks the curve: up to 256 gives P256, 257 to 520 gives P384, and 521 or
                // more gives P521. For example, 300 and 384 both give P384.
                DerObjectIdentifier ecOid = NistNamedCurves.GetOid(Constants.P256);

                if (numBits > 256 && numBits < 521)
                {
                    ecOid = NistNamedCurves.GetOid(Constants.P384);
                }
                else if (numBits >= 521)
                {
                    ecOid = NistNamedCurves.GetOid(Constants.P521);
                }

                pGen.Init(new ECKeyGenerationParameters(ecOid, rand));
                PgpSignatureSubpacketGenerator hashedGenerator = new PgpSignatureSubpacketGenerator();
                if (expireInDays > 0)
                {
                    hashedGenerator.SetKeyExpirationTime(false, expireInDays * 24 * 60 * 60); //(d*24*60*60) 
                }
                hashedGenerator.SetKeyFlags(false, KeyFlags.SignData | KeyFlags.CertifyOther);

                if (symAlgorithmPref.Length > 1)
                {
                    hashedGenerator.SetPreferredSymmetricAlgorithms(false, symAlgorithmPref);
                }
                if (hashAlgPref.Length > 1)
                {
                    hashedGenerator.SetPreferredHashAlgorithms(false, hashAlgPref);
                }
                if (compAlgPref.Length > 1)
                {
                    hashedGenerator.SetPreferredCompressionAlgorithms(false, compAlgPref);
                }
                hashedGenerator.SetPrimaryUserId(false, true);
                hashedGenerator.SetTrust(false, 1, 255);

                //hashed signatures   - metainformation about the key owner (not to mix with the password)
                PgpSignatureSubpacketVector vectors = hashedGenerator.Generate();

                // Both pairs come from the same initialised generator, so they share the curve
                // chosen above.
                AsymmetricCipherKeyPair key1 = pGen.GenerateKeyPair(); // signing key
                AsymmetricCipherKeyPair key2 = pGen.GenerateKeyPair(); // encrypt key

                Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters key1priv =
                    (Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)key1.Private;

                Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters key2priv =
                    (Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)key2.Private;

                // A new pair is built from key2's public half and its private half cast to
                // ECPrivateKeyParameters. This pair is the one wrapped as the ECDH subkey.
                AsymmetricCipherKeyPair reverse2key = new AsymmetricCipherKeyPair(
                    key2.Public, key2priv);

                PgpKeyPair pgpSecKey1 = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, key1, dateTime);
                PgpKeyPair pgpSecKey2 = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, reverse2key, dateTime);

                // In this branch the secret keys are always encrypted with AES-256, and the
                // symmetricAlgorithm argument is not used.
                pgpKeyRing = new PgpKeyRingGenerator
                (
                    PgpSignature.PositiveCertification,
                    pgpSecKey1,
                    identityName,
                    SymmetricKeyAlgorithmTag.Aes256,
                    passPhrase.ToCharArray(),
                    true,
                    vectors,
                    null,
                    rand
                );

                PgpSignatureSubpacketGenerator unhashedGenerator = new PgpSignatureSubpacketGenerator();
                unhashedGenerator.SetKeyFlags(false, KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);

                pgpKeyRing.AddSubKey(
                    pgpSecKey2,
                    unhashedGenerator.Generate(),
                    null
                );
            }
            else
            {
                // Reached for any name other than the DSA/ElGamal, RSA and EC constants.
                ThrowArgumentError(Strings.UnknownKeyAlgorithm, asymetricAlgorithm, Strings.KeyAlgorithmNotSupported);
            }

            return pgpKeyRing;
        }

        /// <summary>
        /// Copies the bytes of sourceFile into destinationFile, which File.Create creates or
        /// truncates. Despite the names, outStream is the source and inStream the target. Both
        /// streams are disposed even if the copy throws.
        /// </summary>
        private void CopyFile(FileInfo sourceFile, FileInfo destinationFile)
        {
            using (Stream outStream = sourceFile.OpenRead())
            {
                using (Stream inStream = File.Create(destinationFile.FullName))
                {
                    PgpConversionHelper.CopyStream(outStream, inStream);
                }
            }
        }


        /// <summary>
        /// Replaces the stored ring that shares key's master key id, in every bundle that holds
        /// that id. If neither bundle holds it, the method throws PgpException and changes nothing.
        /// </summary>
        internal void UpdatePublicKeyRing(PgpPublicKeyRing key)
        {
            bool wasAdded = false;
            long keyId = key.GetPublicKey().KeyId;
            KeyPairInformation keyInfo = new KeyPairInformation(DefaultKeyStoreName);

            // A bundle is immutable and rejects a ring whose id it already contains. So the old
            // ring is removed and the new one added, and each call returns a new bundle that is
            // stored back in the field.
            if (publicKeyBundle.Contains(keyId))
            {
                wasAdded = true;
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, key);
                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, key);
                keyInfo.PublicRing = key;
                KeyPairs[key.GetPublicKey().KeyId] = keyInfo;
            }
            // For a stored secret ring, ReplacePublicKeys swaps in only the public parts and keeps
            // the private keys, and the same remove-then-add step stores the result. If both
            // bundles hold the id, this KeyPairs assignment overwrites the earlier one with an
            // entry that holds both rings.
            if (secretKeyBundle.Contains(keyId))
            {
                wasAdded = true;
                PgpSecretKeyRing spk = secretKeyBundle.GetSecretKeyRing(keyId);
                spk = PgpSecretKeyRing.ReplacePublicKeys(spk, key);

                //replace only the public bypassing the private
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, spk);
                secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, spk);
                keyInfo.PublicRing = key;
                keyInfo.PrivateRing = spk;
                KeyPairs[key.GetPublicKey().KeyId] = keyInfo;
            }

            if (!wasAdded)
            {
                throw new PgpException(Strings.AddPublicKeyRingFail);
            }

            // Indexing and the change event run only after at least one bundle was updated,
            // because the throw above exits first.
            IndexPublicRing(key);

            RaiseChanged(false);
        }

        /// <summary>
        /// Replaces a stored secret ring that has key's master key id, and throws PgpException when
        /// neither bundle knows the id. The secret bundle and KeyPairs change only in the second
        /// branch. When only the public bundle has the id, the change event is raised without
        /// either of them being modified.
        /// </summary>
        internal void ImportSecretKeyRing(PgpSecretKeyRing key)
        {
            bool wasAdded = false;
            long keyId = key.GetPublicKey().KeyId;

            KeyPairInformation keyInfo = new KeyPairInformation(DefaultKeyStoreName);
            // The new entry takes the store's current ASCII comment header, which
            // UpdatePublicKeyRing does not set.
            keyInfo.AsciiCommentHeader = this.AsciiCommentHeader;

            if (publicKeyBundle.Contains(keyId))
            {
                wasAdded = true;
                PgpPublicKeyRing ring = publicKeyBundle.GetPublicKeyRing(keyId);
                keyInfo.PublicRing = ring;
            }
            if (secretKeyBundle.Contains(keyId))
            {
                wasAdded = true;
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, key);
                secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, key);
                keyInfo.PrivateRing = key;
                KeyPairs[keyId] = keyInfo;
            }

            if (!wasAdded)
            {
                throw new PgpException(Strings.AddPublicKeyRingFail);
            }

            RaiseChanged(false);
        }

        /// <summary>
        /// Maps an algorithm tag to a display name. The three RSA tags give RsaAlgorithm; the
        /// ElGamal, DSA and Diffie-Hellman tags give ELGAMAL; the two EC tags give
        /// EllipticCurveAlgorithm. Any other tag returns the string "UNKNOWN" instead of throwing.
        /// </summary>
        internal static string GetAlgorithmName(PublicKeyAlgorithmTag keyAlgorithm)
        {
            PublicKeyAlgorithmTag algorithm = keyAlgorithm;
            switch (algorithm)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.RsaSign:
                    {
                        return KeyStore.RsaAlgorithm;
                    }

                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.Dsa:
                    {
                        return KeyStore.ELGAMAL;
                    }

                case PublicKeyAlgorithmTag.ECDH:
                case PublicKeyAlgorithmTag.ECDsa:
                    {
                        return KeyStore.EllipticCurveAlgorithm;
                    }

                case PublicKeyAlgorithmTag.ElGamalGeneral:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    {
                        return KeyStore.ELGAMAL;
                    }

                default:
                    {
                        return "UNKNOWN";
                    }
            }
        }

        /// <summary>
        /// Converts PGP public key algorithm tag to application's KeyAlgorithm enum.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        internal static KeyAlgorithm GetKeyAlgorithm(PublicKeyAlgorithmTag algorithm)
        {
            // Uses the same grouping as GetAlgorithmName, but a tag it does not list throws
            // ArgumentException naming that tag.
            switch (algorithm)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.RsaSign:
                    {
                        return KeyAlgorithm.RSA;
                    }
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.Dsa:
                    {
                        return KeyAlgorithm.ELGAMAL;
                    }
                case PublicKeyAlgorithmTag.ECDH:
                case PublicKeyAlgorithmTag.ECDsa:
                    {
                        return KeyAlgorithm.EC;
                    }
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    {
                        return KeyAlgorithm.ELGAMAL;
                    }
                default:
                    {
                        throw(new ArgumentException("This algorithm is not supported:" + algorithm));
                    }
            }
        }

        /// <summary>
        /// Joins the enum names with commas and no spaces, so names A and B give "A,B" and an empty
        /// array gives "". This is the comma-separated shape GenerateKeyRing splits.
        /// </summary>
        internal static string CompressionAlgorithmsToString(CompressionAlgorithm[] compressionAlgorithms)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < compressionAlgorithms.Length; i++)
            {
                sb.Append(compressionAlgorithms[i].ToString());
                if (i < (compressionAlgorithms.Length - 1)) sb.Append(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same joining as CompressionAlgorithmsToString, applied to hash algorithm names.
        /// </summary>
        internal static string HashAlgorithmsToString(HashAlgorithm[] hash_algorithms)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash_algorithms.Length; i++)
            {
                sb.Append(hash_algorithms[i].ToString());
                if (i < (hash_algorithms.Length - 1)) sb.Append(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same joining again, applied to symmetric cipher names.
        /// </summary>
        internal static string CypherAlgorithmsToString(CypherAlgorithm[] symmetric_algorithms)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < symmetric_algorithms.Length; i++)
            {
                sb.Append(symmetric_algorithms[i].ToString());
                if (i < (symmetric_algorithms.Length - 1)) sb.Append(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds skr straight to the secret bundle without removing a ring with the same id first.
        /// Unlike ImportSecretKeyRing, it leaves KeyPairs and the change event alone.
        /// </summary>
        internal void AddSecretKeyRing(PgpSecretKeyRing skr)
        {
            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, skr);
        }

        /// <summary>
        /// Returns the first public ring that matches userId. If nothing matches and a
        /// keyNotFoundHandler is attached, the handler is raised once so it can supply the key, and
        /// the search runs again. If there is still no match, WrongPublicKeyException is thrown.
        /// </summary>
        internal PgpPublicKeyRing GetPublicKeyRing(string userId)
        {
            ICollection pkl = FindPublicKeyRings(userId);
            if (pkl.Count == 0 && keyNotFoundHandler != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(true);
                // Text matching either fingerprint pattern is passed to the handler as a hex key
                // value and anything else as a user id, so the handler knows which kind of lookup
                // failed.
                if (fingerprintPattern.IsMatch(userId) || fingerprintPattern2.IsMatch(userId))
                {
                    e.KeyHexValue = userId;
                }
                else
                {
                    e.UserIdValue = userId;
                }
                keyNotFoundHandler(this, e);

                pkl = FindPublicKeyRings(userId);
            }
            // Several rings may match, and only the first in enumeration order is returned.
            // Matches from the public bundle come before rings built from the secret bundle.
            if (pkl.Count >= 1)
            {
                IEnumerator enumerator = ((IEnumerable)pkl).GetEnumerator();
                enumerator.MoveNext();
                return (PgpPublicKeyRing)enumerator.Current;
            }
            else
                throw new Pgp.Exceptions.WrongPublicKeyException("Could not find reference to public key by userId:" + userId);
        }

        /// <summary>
        /// Raises keyNotFoundHandler with the event flag false when no private key exists for the
        /// id. Unlike the Get methods, it never searches again or throws.
        /// </summary>
        internal void NotifyIfPrivateKeyMissing(long userId)
        {
            if (ContainsPrivateKey(userId)) return;

            if (keyNotFoundHandler != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(false);
                e.KeyId = userId;
                keyNotFoundHandler(this, e);
            }
        }

        /// <summary>
        /// Key-id counterpart of GetPublicKeyRing. It makes the same single handler call and retry,
        /// then throws WrongPublicKeyException if the ring is still missing.
        /// </summary>
        internal PgpPublicKeyRing GetPublicKeyRingByKeyId(long keyId)
        {
            PgpPublicKeyRing pkeyRing = FindPublicKeyRingByKeyId(keyId);
            if (pkeyRing == null && keyNotFoundHandler != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(true);
                e.KeyId = keyId;
                keyNotFoundHandler(this, e);

                pkeyRing = FindPublicKeyRingByKeyId(keyId);
            }
            if (pkeyRing == null)
                throw new Pgp.Exceptions.WrongPublicKeyException("Could not find reference to secret key by keyId:" + keyId);

            return pkeyRing;
        }

        /// <summary>
        /// Collects public rings whose user ids match uidIn, honouring matchPartial and ignoring
        /// case unless caseSensitive is set. Secret rings that match are turned into public rings
        /// too, so a key held only as a secret ring is still found.
        /// </summary>
        internal ICollection FindPublicKeyRings(string uidIn)
        {
            try
            {
                IList baseKL = PgpConversionHelper.CreateList();
                IList foundKIds = PgpConversionHelper.CreateList();

                //first find in public key ring
                foreach (PgpPublicKeyRing ring in publicKeyBundle.GetKeyRings(uidIn, matchPartial, !caseSensitive))
                {
                    foundKIds.Add(ring.GetPublicKey().KeyId);
                    baseKL.Add(ring);
                }

                //then find in private key ring
                foreach (PgpSecretKeyRing ring in secretKeyBundle.GetKeyRings(uidIn, matchPartial, !caseSensitive))
                {
                    // foundKIds holds the master key ids already taken from the public bundle, so
                    // a key stored in both bundles appears only once, as its public ring.
                    if (!foundKIds.Contains(ring.GetPublicKey().KeyId))
                    {
                        // The public ring is rebuilt by writing the encoded public key of each
                        // secret key in the ring one after another, then parsing those bytes as a
                        // single public ring.
                        MemoryStream pubIn = new MemoryStream();
                        foreach (PgpSecretKey secret in ring.GetSecretKeys())
                        {
                            pubIn.Write(secret.PublicKey.GetEncoded(), 0, secret.PublicKey.GetEncoded().Length);
                        }

                        baseKL.Add(new PgpPublicKeyRing(pubIn.ToArray()));
                    }
                }

                // uidIn is tried as a hex key id only when no user id matched, and only if it fits
                // one of the fingerprint patterns.
                if (baseKL.Count == 0)
                {
                    //return the key matched by its hex key id
                    if (fingerprintPattern.IsMatch(uidIn) || fingerprintPattern2.IsMatch(uidIn))
                    {
                        PgpPublicKeyRing key = FindPublicKeyRingByKeyId(GetKeyIdForKeyIdHex(uidIn));

                        if (key != null)
                        {
                            baseKL.Add(key);
                        }
                    }
                }

                return baseKL;
            } catch (IOException e)
            {
                throw new InvalidOperationException("Exception while processing the key data:" + e);
            } catch (PgpException e)
            {
                throw new InvalidOperationException("Exception while processing the key data:" + e);
            }
        }

        /// <summary>
        /// Resolves a key id to a public ring, checking the public bundle first and then a secret
        /// ring converted the same way as in FindPublicKeyRings. It returns null when neither
        /// bundle holds the id, leaving callers to decide whether a miss is an error.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRingByKeyId(long uidIn)
        {
            //try get public key
            try
            {
                // GetPublicKey searches every key in every ring, so the id may belong to a master
                // key or a subkey. GetPublicKeyRing then returns the ring that contains it.
                if (publicKeyBundle.GetPublicKey(uidIn) != null)
                    return publicKeyBundle.GetPublicKeyRing(uidIn);
                else
                {
                    if (secretKeyBundle.GetSecretKey(uidIn) != null)
                    {
                        MemoryStream pubIn = new MemoryStream();
                        foreach (PgpSecretKey secret in secretKeyBundle.GetSecretKeyRing(uidIn).GetSecretKeys())
                        {
                            pubIn.Write(secret.PublicKey.GetEncoded(), 0, secret.PublicKey.GetEncoded().Length);
                        }
                        return new PgpPublicKeyRing(pubIn.ToArray());
                    }

                    return null;
                }
            } catch (IOException e)
            {
                throw new InvalidOperationException("Exception while processing the key data:" + e);
            } catch (PgpException e)
            {
                throw new InvalidOperationException("Exception while processing the key data:" + e);
            }
        }

        /// <summary>
        /// Returns the binary encoding of the first secret ring that matches userId. Handler calls
        /// and the WrongPrivateKeyException follow GetSecretKeyRingByUserId.
        /// </summary>
        public byte[] GetSecretKeysWithUserId(string userId)
        {
            PgpSecretKeyRing sk = GetSecretKeyRingByUserId(userId);

            return sk.GetEncoded();
        }

        /// <summary>
        /// Secret-key mirror of GetPublicKeyRing. The event flag is false, the search is repeated
        /// once after the handler, the first match is returned, and WrongPrivateKeyException is
        /// thrown otherwise.
        /// </summary>
        internal PgpSecretKeyRing GetSecretKeyRingByUserId(string userId)
        {
            ICollection skl = FindSecretKeyRings(userId);
            if (skl.Count == 0 && keyNotFoundHandler != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(false);
                if (fingerprintPattern.IsMatch(userId) || fingerprintPattern2.IsMatch(userId))
                {
                    e.KeyHexValue = userId;
                }
                else
                {
                    e.UserIdValue = userId;
                }
                keyNotFoundHandler(this, e);

                skl = FindSecretKeyRings(userId);
            }
            if (skl.Count >= 1)
            {
                IEnumerator enumerator = ((IEnumerable)skl).GetEnumerator();
                enumerator.MoveNext();
                return (PgpSecretKeyRing)enumerator.Current;
            }
            else
                throw new Pgp.Exceptions.WrongPrivateKeyException("Could not find reference to secret key by userId: " + userId);
        }

        /// <summary>
        /// Returns the binary encoding of the secret ring found by key id, with the handler and
        /// exception behaviour of GetSecretKeyRingByKeyId.
        /// </summary>
        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            PgpSecretKeyRing sk = GetSecretKeyRingByKeyId(keyId);
            return sk.GetEncoded();
        }

        /// <summary>
        /// If FindSecretKeyRing finds nothing and a handler is attached, the handler is raised once
        /// with the key id and the lookup is repeated. If the ring is still missing,
        /// WrongPrivateKeyException is thrown.
        /// </summary>
        internal PgpSecretKeyRing GetSecretKeyRingByKeyId(long keyId)
        {
            PgpSecretKeyRing skey = FindSecretKeyRing(keyId);
            if (skey == null && keyNotFoundHandler != null)
            {
                KeyNotFoundEventArgs e = new KeyNotFoundEventArgs(false);
                e.KeyId = keyId;
                keyNotFoundHandler(this, e);

                skey = FindSecretKeyRing(keyId);
            }
            if (skey == null)
                throw new Pgp.Exceptions.WrongPrivateKeyException("Could not find reference to secret key by keyFieldId:" + keyId);

            return skey;
        }

        /// <summary>
        /// Searches only the secret bundle, with the same matchPartial and case settings as the
        /// public search, and falls back to a hex key id lookup when no user id matches. Unlike
        /// FindPublicKeyRings, it lets exceptions pass through unwrapped.
        /// </summary>
        private ICollection FindSecretKeyRings(string uidIn)
        {
            IList baseKL = PgpConversionHelper.CreateList();
            foreach (PgpSecretKeyRing ring in secretKeyBundle.GetKeyRings(uidIn, matchPartial, !caseSensitive))
            {
                baseKL.Add(ring);
            }

            if (baseKL.Count == 0)
            {
                //return the key matched by its hex key id
                if (fingerprintPattern.IsMatch(uidIn) || fingerprintPattern2.IsMatch(uidIn))
                {
                    PgpSecretKeyRing key = FindSecretKeyRing(GetKeyIdForKeyIdHex(uidIn));

                    if (key != null)
                    {
                        baseKL.Add(key);
                    }
                }
            }

            return baseKL;
        }
    }
}
