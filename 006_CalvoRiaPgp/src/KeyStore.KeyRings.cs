/*
 * Builds OpenPGP key ring generators and keeps the store's public bundle (pubCollection), secret
 * bundle (secCollection) and the keys map in step. CreateKeyRingGenerator turns comma-separated
 * cipher, hash and compression lists into preference subpackets and pairs a signing master key
 * with an encryption subkey for the DSA/ElGamal, RSA or EC family. Lookups by user id or key id
 * search the public bundle first and build a public ring from a secret ring when no public one
 * exists. When nothing matches and an OnKeyNotFound handler is attached, the find methods raise
 * it, search once more, and throw if still empty. The replace methods swap rings inside the
 * immutable bundles, rewrite the keys entry and then call Save(false).
 */
using System;
using System.Collections;
using System.Text;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Keystore. 
    /// </summary>
    public partial class KeyStore
    {
        /// <summary>
        /// Parses the three preference lists into int arrays of tag codes and takes one creation
        /// time for both keys. It then branches on keyAlgorithm to build a master key and an
        /// encryption subkey, and returns a generator holding both. Algorithm names are compared
        /// ignoring case. For an unknown keyAlgorithm it calls GenerateKeyPairException with the
        /// accepted names, and keyRingGen is not assigned on that path.
        /// </summary>
        internal static Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator CreateKeyRingGenerator(bool pgp6Compatible, int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, bool useUtcDate, long expirationAfterDays, CypherAlgorithm kekCypher, bool make2048bitDSA)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator keyRingGen = null;
            // Splitting an empty string gives one empty element, not an empty array, so the loop
            // below checks for that case itself.
            string[] cipher_types = cipherTypes.Split(new char[] { ','});
            IList cipher_codes = CalvoRia.BC.BaseLib.CreateArrayList();
            for (int k = 0; k < cipher_types.Length; k++)
            {
                // Handles an empty cipherTypes: "" splits to [""], the loop breaks at once,
                // cipher_codes stays empty and no symmetric preference subpacket is written later.
                if (cipher_types.Length == 1 && String.Empty.Equals(cipher_types[0]))
                {
                    break;
                }
                // Trimming lets callers write "AES_128, CAST5". List order is kept, so the first
                // name becomes the most preferred cipher.
                string type = cipher_types[k].Trim();
                if ("TRIPLE_DES".Equals(type, StringComparison.OrdinalIgnoreCase))
                {
                    cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.TripleDes);
                }
                else
                {
                    if ("CAST5".Equals(type, StringComparison.OrdinalIgnoreCase))
                    {
                        cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Cast5);
                    }
                    else
                    {
                        if ("BLOWFISH".Equals(type, StringComparison.OrdinalIgnoreCase))
                        {
                            cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Blowfish);
                        }
                        else
                        {
                            if ("AES_128".Equals(type, StringComparison.OrdinalIgnoreCase))
                            {
                                cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes128);
                            }
                            else
                            {
                                if ("AES_192".Equals(type, StringComparison.OrdinalIgnoreCase))
                                {
                                    cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes192);
                                }
                                else
                                {
                                    if ("AES_256".Equals(type, StringComparison.OrdinalIgnoreCase))
                                    {
                                        cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes256);
                                    }
                                    else
                                    {
                                        if ("TWOFISH".Equals(type, StringComparison.OrdinalIgnoreCase))
                                        {
                                            cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Twofish);
                                        }
                                        else
                                        {
                                            if ("DES".Equals(type, StringComparison.OrdinalIgnoreCase))
                                            {
                                                cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Des);
                                            }
                                            else
                                            {
                                                if ("SAFER".Equals(type, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Safer);
                                                }
                                                else
                                                {
                                                    if ("IDEA".Equals(type, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        cipher_codes.Add(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Idea);
                                                    }
                                                    else
                                                    {
                                                        // Any name outside the chain is passed to
                                                        // GenerateKeyPairException along with the parameter
                                                        // name and the accepted names.
                                                        GenerateKeyPairException("cipherTypes", type, "TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The subpacket setters take int[], so the boxed tag values are copied out in list
            // order.
            int[] preferredSymmetricAlgorithms = new int[cipher_codes.Count];
            for (int i = 0; i != preferredSymmetricAlgorithms.Length; i++)
            {
                preferredSymmetricAlgorithms[i] = (int)cipher_codes[i];
            }
            string[] hashing_types = hashingAlgorithmTypes.Split(new char[] { ',' });
            IList hashing_codes = CalvoRia.BC.BaseLib.CreateArrayList();
            // Here emptiness is tested on the whole string rather than inside the loop; a
            // non-empty string such as "SHA256,,SHA1" still sends its empty middle element to
            // ParseHashAlgorithm.
            if (!String.Empty.Equals(hashingAlgorithmTypes))
            {
                for (int i = 0; i < hashing_types.Length; i++)
                {
                    string type = hashing_types[i].Trim();
                    hashing_codes.Add(CalvoRia.BC.BaseLib.ParseHashAlgorithm(type));
                }
            }
            // Same copy into int[] as the cipher list, keeping the caller's order of preference.
            int[] preferredHashingAlgorithms = new int[hashing_codes.Count];
            for (int i = 0; i != preferredHashingAlgorithms.Length; i++)
            {
                preferredHashingAlgorithms[i] = (int)hashing_codes[i];
            }
            string[] compression_types = compressionTypes.Split(new char[] { ',' });
            IList compression_codes = CalvoRia.BC.BaseLib.CreateArrayList();
            // Compression names follow the same rule as hashes: "" gives no entries, and each
            // trimmed name goes to ParseCompressionAlgorithm.
            if (!String.Empty.Equals(compressionTypes))
            {
                for (int i = 0; i < compression_types.Length; i++)
                {

                    string type = compression_types[i].Trim();
                    compression_codes.Add(CalvoRia.BC.BaseLib.ParseCompressionAlgorithm(type));
                }
            }
            int[] preferredCompressionAlgorithms = new int[compression_codes.Count];
            for (int i = 0; i < preferredCompressionAlgorithms.Length; i++)
            {
                preferredCompressionAlgorithms[i] = (int)compression_codes[i];
            }
            // One timestamp is stamped on both the master key and the subkey. It is UTC by default
            // and local time only when useUtcDate is false.
            DateTime currentTime = DateTime.UtcNow;
            if (!useUtcDate)
                currentTime = DateTime.Now;
            // Both the ELGAMAL and DSA names produce a DSA master key with an ElGamal encryption
            // subkey. In this branch keySize sizes only the ElGamal group.
            if (ELGAMAL.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase) || DSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                Org.BouncyCastle.Crypto.Generators.DsaParametersGenerator pGen;
                // With the flag set, DSA domain parameters are L=2048 and N=256 bits, built with a
                // SHA-512 digest and prime certainty 80. Otherwise the 1024-bit generator runs
                // with certainty 25.
                if (make2048bitDSA)
                { 
                     pGen= new Org.BouncyCastle.Crypto.Generators.DsaParametersGenerator(new Org.BouncyCastle.Crypto.Digests.Sha512Digest());
                     Org.BouncyCastle.Crypto.Parameters.DsaParameterGenerationParameters parameters = new Org.BouncyCastle.Crypto.Parameters.DsaParameterGenerationParameters(2048, 256, 80, new Org.BouncyCastle.Security.SecureRandom());
                     pGen.Init(parameters);
                }
                else
                {
                     pGen = new Org.BouncyCastle.Crypto.Generators.DsaParametersGenerator();
                    pGen.Init(1024, 25, new Org.BouncyCastle.Security.SecureRandom());
                }
                // Domain parameters are generated fresh on every call before the key pair is drawn
                // from them. The prime search makes this the slow step.
                Org.BouncyCastle.Crypto.Parameters.DsaKeyGenerationParameters kgp = new Org.BouncyCastle.Crypto.Parameters.DsaKeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), pGen.GenerateParameters());
                Org.BouncyCastle.Crypto.Generators.DsaKeyPairGenerator dkpg = new Org.BouncyCastle.Crypto.Generators.DsaKeyPairGenerator();
                dkpg.Init(kgp);
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair dsaKeyPair = dkpg.GenerateKeyPair();
                Org.BouncyCastle.Crypto.Parameters.ElGamalKeyGenerationParameters keyGenParameters = null;
                // The ElGamal group comes from CalvoRia.BC.Cipher.ElGamal: btest[0][0] is used as
                // the modulus and btest[0][1] as the generator. Each is copied through a hex
                // string because the two BigInteger types differ.
                CalvoRia.BC.Cipher.ElGamal ecalg = new CalvoRia.BC.Cipher.ElGamal();
                CalvoRia.BC.Cipher.Math.BigInteger[][] btest = ecalg.Generate(keySize);
                Org.BouncyCastle.Math.BigInteger g = new Org.BouncyCastle.Math.BigInteger(btest[0][1].ToString(16), 16);
                Org.BouncyCastle.Crypto.Parameters.ElGamalParameters elParams = new Org.BouncyCastle.Crypto.Parameters.ElGamalParameters(new Org.BouncyCastle.Math.BigInteger(btest[0][0].ToString(16), 16), g);
                keyGenParameters = new Org.BouncyCastle.Crypto.Parameters.ElGamalKeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), elParams);
                Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator kpgelGamal = new Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator();
                kpgelGamal.Init(keyGenParameters);
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair elGamalKeyPair = kpgelGamal.GenerateKeyPair();
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair dsaKeyPairOpenPgp = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa, dsaKeyPair, currentTime);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair elGamalKeyPairOpenPgp = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt, elGamalKeyPair, currentTime);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator signhashgen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                // Expiration is given in seconds from creation: 365 days gives 365*86400 =
                // 31,536,000. A value of zero or less writes no expiration, so the key never
                // expires.
                if (expirationAfterDays > 0)
                {
                    signhashgen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                // In PGP 6 compatible mode the master key carries no key flags subpacket.
                if (!pgp6Compatible)
                {
                    signhashgen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.CertifyOther | Org.BouncyCastle.Bcpg.Sig.KeyFlags.SignData);
                }
                // The symmetric preference needs at least two ciphers to be written. In this
                // branch a single hash or compression entry is enough.
                if (preferredSymmetricAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredSymmetricAlgorithms(false, preferredSymmetricAlgorithms);
                }
                if (preferredHashingAlgorithms.Length > 0)
                {
                    signhashgen.SetPreferredHashAlgorithms(false, preferredHashingAlgorithms);
                }
                if (preferredCompressionAlgorithms.Length > 0)
                {
                    signhashgen.SetPreferredCompressionAlgorithms(false, preferredCompressionAlgorithms);
                }
                // Marks the user id as primary and adds a trust subpacket with level 1 and amount
                // 255. The false arguments leave these subpackets non-critical.
                signhashgen.SetPrimaryUserId(false, true);
                signhashgen.SetTrust(false, 1, 255);
                // usesha1 selects how the encrypted secret key's integrity is checked: a SHA-1
                // hash when true, the older checksum in PGP 6 compatible mode.
                bool usesha1 = true;
                if (pgp6Compatible)
                {
                    usesha1 = false;
                }
                // kekCypher is matched to a library tag through its enum name. That cipher, keyed
                // from the password, encrypts the secret keys in the ring.
                Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag kekCypherCode = CalvoRia.BC.BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
                // The master key self-certifies userId with a positive certification that carries
                // the hashed subpackets built above. There are no unhashed subpackets.
                keyRingGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.PositiveCertification, dsaKeyPairOpenPgp, userId, kekCypherCode, password.ToCharArray(), usesha1, signhashgen.Generate(), null, new Org.BouncyCastle.Security.SecureRandom());
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator sgen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                // The subkey's encryption flags are marked critical here, unlike the master's
                // flags. In PGP 6 mode the binding carries no flags at all.
                if (!pgp6Compatible)
                {
                    sgen.SetKeyFlags(true, Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptComms | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptStorage);
                }
                keyRingGen.AddSubKey(elGamalKeyPairOpenPgp, sgen.Generate(), null);
            }
            else if (RSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                // RSA keys use public exponent 65537, keySize bits and prime certainty 25. The
                // same generator produces both the master key and the subkey.
                Org.BouncyCastle.Crypto.IAsymmetricCipherKeyPairGenerator kpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator(RSA);
                Org.BouncyCastle.Security.SecureRandom rnd = new Org.BouncyCastle.Security.SecureRandom();
                kpg.Init(new Org.BouncyCastle.Crypto.Parameters.RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf((long)65537), new Org.BouncyCastle.Security.SecureRandom(), keySize, 25));
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator signhashgen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                {
                    signhashgen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                // RSA always writes key flags, whatever pgp6Compatible says.
                signhashgen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.CertifyOther | Org.BouncyCastle.Bcpg.Sig.KeyFlags.SignData);
                if (preferredSymmetricAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredSymmetricAlgorithms(false, preferredSymmetricAlgorithms);
                }
                // In the RSA and EC branches each preference list needs at least two entries to be
                // written, so a single hash or compression name is left out.
                if (preferredHashingAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredHashAlgorithms(false, preferredHashingAlgorithms);
                }
                if (preferredCompressionAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredCompressionAlgorithms(false, preferredCompressionAlgorithms);
                }
                signhashgen.SetPrimaryUserId(false, true);
                signhashgen.SetTrust(false, 1, 255);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector signhashs = signhashgen.Generate();
                // Two independent key pairs are drawn: the first becomes the signing master and
                // the second the encryption subkey. Both are tagged RsaGeneral.
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair generatedKeyPairRsa = kpg.GenerateKeyPair();
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair generatedKeyPairRsa2 = kpg.GenerateKeyPair();
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair generatedKeyPairRsaBpc = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral, generatedKeyPairRsa, currentTime);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair generatedKeyPairRsaBpc2 = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral, generatedKeyPairRsa2, currentTime);
                Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag kekCypherCode = CalvoRia.BC.BaseLib.ParseSymmetricAlgorithm(kekCypher.ToString());
                // The RSA ring always uses SHA-1 protection for the secret keys, whatever
                // pgp6Compatible says.
                keyRingGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.PositiveCertification, generatedKeyPairRsaBpc, userId, kekCypherCode, password.ToCharArray(), true, signhashs, null, new Org.BouncyCastle.Security.SecureRandom());
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator sgen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                sgen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptComms | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptStorage);
                keyRingGen.AddSubKey(generatedKeyPairRsaBpc2, sgen.Generate(), null);
            }
            else if (EC.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                Org.BouncyCastle.Crypto.IAsymmetricCipherKeyPairGenerator kpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator(EC);
                Org.BouncyCastle.Security.SecureRandom rnd = new Org.BouncyCastle.Security.SecureRandom();
                // The curve is chosen from keySize: up to 256 gives P-256, 257 to 520 gives P-384,
                // and 521 or more gives P-521. For example, 384 selects P-384 and 200 falls back
                // to P-256.
                Org.BouncyCastle.Asn1.DerObjectIdentifier pubOid = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid("P-256");
                if (keySize > 256 && keySize < 521)
                {
                    pubOid = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid("P-384");
                }
                else if (keySize >= 521)
                {
                    pubOid = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetOid("P-521");
                }
                // One SecureRandom (rnd) seeds both EC key pairs and later the key ring generator.
                kpg.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(pubOid, rnd));
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator signhashgen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                {
                    signhashgen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                signhashgen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.CertifyOther | Org.BouncyCastle.Bcpg.Sig.KeyFlags.SignData);
                if (preferredSymmetricAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredSymmetricAlgorithms(false, preferredSymmetricAlgorithms);
                }
                if (preferredHashingAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredHashAlgorithms(false, preferredHashingAlgorithms);
                }
                if (preferredCompressionAlgorithms.Length > 1)
                {
                    signhashgen.SetPreferredCompressionAlgorithms(false, preferredCompressionAlgorithms);
                }
                signhashgen.SetPrimaryUserId(false, true);
                signhashgen.SetTrust(false, 1, 255);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector signhashs = signhashgen.Generate();
                // The first pair is tagged ECDsa as the master. The second is rebuilt from its own
                // public and private parts and tagged ECDH as the subkey.
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair generatedKeyPairRsa = kpg.GenerateKeyPair();
                Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters modifiedPrivate = (Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)generatedKeyPairRsa.Private;
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair generatedKeyPairRsa2 = kpg.GenerateKeyPair();
                Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters modifiedPrivate2 = (Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)generatedKeyPairRsa2.Private;
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair generatedKeyPairRsa3 = new Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair(generatedKeyPairRsa2.Public, modifiedPrivate2);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair generatedKeyPairRsaBpc = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa, generatedKeyPairRsa, currentTime);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair generatedKeyPairRsaBpc2 = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDH, generatedKeyPairRsa3, currentTime);
                // The EC ring ignores kekCypher: its secret keys are always protected with AES-256
                // and SHA-1.
                keyRingGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.PositiveCertification, generatedKeyPairRsaBpc, userId, Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), true, signhashs, null, rnd);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator sgen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                // The subkey binding carries non-critical encryption flags, the same as in the RSA
                // branch.
                sgen.SetKeyFlags(false, Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptComms | Org.BouncyCastle.Bcpg.Sig.KeyFlags.EncryptStorage);
                keyRingGen.AddSubKey(generatedKeyPairRsaBpc2, sgen.Generate(), null);
            }
            else
            {
                // Reached for any keyAlgorithm other than ELGAMAL, DSA, RSA or EC.
                GenerateKeyPairException("keyAlgorithm", keyAlgorithm, "RSA, ELGAMAL, EC");
            }
            return keyRingGen;
        }

        /// <summary>
        /// Replace a public key ring in a collection.
        /// </summary>
        /// <param name="pubRing">key ring with the updated key.</param>
        internal void ReplacePublicKeyRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing)
        {
            // Keyed by the master key id of pubRing. A public copy is swapped in the public
            // bundle, and a secret copy has its public keys replaced from pubRing. The keys entry
            // is rebuilt, listeners are notified and the store is saved. If neither bundle holds
            // the id, it throws before anything is changed or saved.
            bool foundray= false;
            long keyID = pubRing.GetPublicKey().KeyId;
            // A fresh entry replaces the existing keys map entry. It carries only the version
            // header and the rings set below.
            KeyPairInformation el = new KeyPairInformation(this.asciiVersionHeader);
            if (pubCollection.Contains(keyID))
            {
                foundray = true;
                // Bundles are immutable, so each call returns a new bundle. The old ring is
                // removed first because the bundle rejects a second ring with the same key id.
                pubCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                pubCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                el.PublicRing = pubRing;
                this.keys[pubRing.GetPublicKey().KeyId] = el;
            }

            if (secCollection.Contains(keyID))
            {
                foundray = true;
                // The stored secret ring keeps its private material while its public keys, for
                // example new signatures or user ids, are taken from pubRing.
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing newSecRing = secCollection.GetSecretKeyRing(keyID);
                newSecRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing.ReplacePublicKeys(newSecRing, pubRing);
                // The ring is removed by key id, so passing the merged ring removes the stored
                // one.
                secCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, newSecRing);
                secCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, newSecRing);
                el.PublicRing = pubRing;
                el.PrivateRing = newSecRing;
                // When both bundles hold the id, this second assignment leaves the entry with both
                // rings.
                this.keys[pubRing.GetPublicKey().KeyId] = el;
            }

            if (!foundray)
            {
                throw new Org.BouncyCastle.Bcpg.OpenPgp.PgpException("unknown key ring in replace");
            }
            // Listeners are told about the new public ring before the change is written to
            // storage.
            On_AddPublicKey(pubRing);
            Save(false);
        }
        /// <summary>
        /// Replace a secretkeyring in a pgpSecKeyring in a key bundle.
        /// </summary>
        /// <param name="secRing">secring containing the changed key.</param>
        internal void ReplaceSecretKeyRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing)
        {
            // Keyed by the master key id of secRing. The public ring, if present, is copied
            // unchanged into the new entry. The secret bundle and the keys map change only when a
            // secret ring with that id already exists. If only the public bundle knows the id,
            // nothing is replaced but Save still runs.
            bool foundray= false;
            long keyID = secRing.GetPublicKey().KeyId;
            KeyPairInformation el = new KeyPairInformation(this.asciiVersionHeader);
            // Unlike the version header, the comment header is not a constructor argument, so it
            // is copied over here.
            el.AsciiCommentHeader = this.AsciiCommentHeader;
            if (pubCollection.Contains(keyID)) {
				foundray = true;
				Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyID);	
				el.PublicRing = pubRing;
			}
			if (secCollection.Contains(keyID))
            {
                foundray = true;
                // Remove then add, because the immutable bundle returns a new instance and rejects
                // a duplicate key id.
                secCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                secCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
                el.PrivateRing = secRing;
                this.keys[keyID] = el;
            }
            // An id known to neither bundle throws before saving.
            if (!foundray)
            {
                throw new Org.BouncyCastle.Bcpg.OpenPgp.PgpException("unknown key ring in replace");
            }
            Save(false);
        }

        internal static string GetAlgorithm(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag algId)
        {
            // Maps a key algorithm tag to a display name: the three RSA tags give RSA, ECDsa and
            // ECDH give EC, and the DSA, ElGamal and Diffie-Hellman tags all share "DH/DSS". Any
            // other tag gives "unknown" instead of an error.
            switch (algId)
            {
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral:
                    {
                        return RSA;
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaEncrypt:
                    {
                        return RSA;
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign:
                    {
                        return RSA;
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt:
                    {
                        return "DH/DSS";
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalGeneral:
                    {
                        return "DH/DSS";
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa:
                    {
                        return EC;
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDH:
                    {
                        return EC;
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa:
                    {
                        return "DH/DSS";
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.DiffieHellman:
                    {
                        return "DH/DSS";
                    }

                default:
                    {
                        return "unknown";
                    }
            }
        }

        internal static CalvoRia.Pgp.KeyAlgorithm GetAlgorithmType(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag algId)
        {
            // Groups tags the same way as GetAlgorithm, but DSA and Diffie-Hellman are reported as
            // ELGAMAL, and an unlisted tag throws ArgumentException.
            switch (algId)
            {
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaEncrypt:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign:
                    {
                        return KeyAlgorithm.RSA;
                    }
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalGeneral:
                    {
                        return KeyAlgorithm.ELGAMAL;
                    }

                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDH:
                    {
                        return KeyAlgorithm.EC;
                    }
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa:
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.DiffieHellman:
                    {
                        return KeyAlgorithm.ELGAMAL;
                    }
                default:
                    {
                        throw new System.ArgumentException("unknown algorithm :" + algId.ToString());
                    }
            }
        }

        internal static string ToString(CompressionAlgorithm[] compressionTypes)
        {
            // Joins enum names with commas and no spaces, so two entries give "A,B" and an empty
            // array gives "". That is the list format CreateKeyRingGenerator splits, where ""
            // means no preference.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < compressionTypes.Length; i++)
            {
                sb.Append(compressionTypes[i].ToString());
                if (i < compressionTypes.Length - 1)
                {
                    sb.Append(",");
                }
            }
            return sb.ToString();
        }

        internal static string ToString(HashAlgorithm[] hashTypes)
        {
            // Same comma join as the compression overload, here for hash algorithm names.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashTypes.Length; i++)
            {
                sb.Append(hashTypes[i].ToString());
                if (i < hashTypes.Length - 1)
                {
                    sb.Append(",");
                }
            }
            return sb.ToString();
        }

        internal static string ToString(CypherAlgorithm[] types)
        {
            // Same comma join, for cipher names.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < types.Length; i++)
            {
                sb.Append(types[i].ToString());
                if (i < types.Length - 1)
                {
                    sb.Append(",");
                }
            }
            return sb.ToString();
        }

        internal void AddSecretKeyRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing)
        {
            // Adds only to the secret bundle. It does not touch the keys map or save. A ring whose
            // key id is already in the bundle is rejected by the bundle.
            secCollection = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
        }

        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing FindPublicKeyRing(string userID)
        {
            // Returns the first ring matching userID, where public-bundle matches come before
            // rings built from secret keys. If none match and a handler is attached, it raises
            // OnKeyNotFound once and searches again. A userID shaped like a short or long hex key
            // id is passed to the handler as keyHexId, anything else as userId.
            ICollection collection = GetPublicKeyRingCollection(userID);
            if (collection.Count == 0)
            {
                if (OnKeyNotFound != null)
                {
                    KeyNotFoundEventArgs knfea = new KeyNotFoundEventArgs(true);
                    if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                        knfea.keyHexId = userID;
                    else
                        knfea.userId = userID;
                    OnKeyNotFound(this, knfea);
                    collection = GetPublicKeyRingCollection(userID);
                }
            }
            // After the optional retry, an empty result throws WrongPublicKeyException.
            if (collection.Count >= 1)
            {
                IEnumerator enumerator = collection.GetEnumerator();
                enumerator.MoveNext();
                return ((Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)enumerator.Current);
            }
            else
                throw new Exceptions.WrongPublicKeyException("No key found for userID: " + userID);
        }

        internal void TriggetPrivateKeyNotFound(long keyId)
        {
            // Raises OnKeyNotFound only when the private key is absent and a handler is attached.
            // There is no retry and no result; callers must search again themselves.
            if (ContainsPrivateKey(keyId))
                return;
            if (OnKeyNotFound != null)
            {
                KeyNotFoundEventArgs knfea = new KeyNotFoundEventArgs(false);
                knfea.KeyId = keyId;
                OnKeyNotFound(this, knfea);
            }
        }

        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            // Looks up by key id through GetPublicKeyRing, which also builds a ring from a secret
            // ring. On a miss it gives the handler one chance to supply the key and then looks up
            // once more.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubKeyRing = ((Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)GetPublicKeyRing(keyId));
            if (pubKeyRing == null)
            {
                if (OnKeyNotFound != null)
                {
                    KeyNotFoundEventArgs knfea = new KeyNotFoundEventArgs(true);
                    knfea.KeyId = keyId;
                    OnKeyNotFound(this, knfea);
                    pubKeyRing = ((Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)GetPublicKeyRing(keyId));
                }
            }
            // Still missing after the handler runs, or with no handler attached, throws
            // WrongPublicKeyException with the id in decimal.
            if (pubKeyRing == null) {
				throw new Exceptions.WrongPublicKeyException(("No public key found matching keyID: " + Convert.ToString(keyId)));
			}
			return pubKeyRing;
		}

        internal ICollection GetPublicKeyRingCollection(string userID)
        {
            try
            {
                // keys collects the result rings. keysHex holds the master key ids already taken
                // from the public bundle, so a secret ring with a public counterpart is not added
                // twice. The partialMatch and caseSensitiveMatch fields control how userID is
                // matched in both bundles.
                IList keys = CalvoRia.BC.BaseLib.CreateArrayList();
                IList keysHex = CalvoRia.BC.BaseLib.CreateArrayList();
                foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing in pubCollection.GetKeyRings(userID, partialMatch, !(caseSensitiveMatch)))
                {
                    keysHex.Add(pubRing.GetPublicKey().KeyId);
                    keys.Add(pubRing);
                }
                //add all public key rings from secCollection, for those where is no publicKey
                foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing  in secCollection.GetKeyRings(userID, partialMatch, !(caseSensitiveMatch)))
                {
                    // Duplicates are detected only by master key id.
                    if (!keysHex.Contains(secRing.GetPublicKey().KeyId))
                    {
                        //public key must be extracted
                        System.IO.MemoryStream branch = new System.IO.MemoryStream();
                        // The encoded public packets of every key in the secret ring, master and
                        // subkeys, are written one after another. Parsing the bytes gives a public
                        // ring with the same keys.
                        foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey pgpSecretKey in secRing.GetSecretKeys())
                        {
                            branch.Write(pgpSecretKey.PublicKey.GetEncoded(), 0, pgpSecretKey.PublicKey.GetEncoded().Length);
                        }
                        keys.Add(((Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)new Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing(branch.ToArray())));
                    }
                }
                // Fallback when no user id matched: a userID shaped like a hex key id is resolved
                // to a numeric id and looked up directly, so "matching" also works by key id.
                if (keys.Count == 0)
                {
                    if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                    {
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pkr = GetPublicKeyRing(GetKeyIdForKeyIdHex(userID));
                        if (pkr != null) {
                            keys.Add(pkr);
                        }
                    }
                }
                return keys;

            }
            catch (System.IO.IOException e)
            {
                throw new System.InvalidOperationException("unexpected exception on extraction: " + e);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException e)
            {
                throw new System.InvalidOperationException("unexpected exception: " + e);
            }
        }

        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing GetPublicKeyRing(long keyID)
        {
            try
            {
                // The public bundle wins over the secret bundle. The library's id lookup also
                // matches subkey ids, so a subkey id returns the whole ring that contains it.
                if (pubCollection.GetPublicKey(keyID) != null)
                {
                    return pubCollection.GetPublicKeyRing(keyID);
                }
                if (secCollection.GetSecretKey(keyID) != null)
                {
                    // With no public copy, the ring is rebuilt from the public halves of every key
                    // in the secret ring, as in GetPublicKeyRingCollection.
                    System.IO.MemoryStream pubkey = new System.IO.MemoryStream();
                    foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey pgpSecretKey in secCollection.GetSecretKeyRing(keyID).GetSecretKeys())
                    {
                        pubkey.Write(pgpSecretKey.PublicKey.GetEncoded(), 0, pgpSecretKey.PublicKey.GetEncoded().Length);
                    } 
                    return new Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing(pubkey.ToArray());
                }
                // An id unknown to both bundles gives null rather than an exception;
                // FindPublicKeyRing(long) turns that into an error.
                return null;
            }
            catch (System.IO.IOException e)
            {
                throw new System.InvalidOperationException("unexpected exception on extraction: " + e);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException e)
            {
                throw new System.InvalidOperationException("unexpected exception: " + e);
            }
        }

        /// <summary>
        /// Find the secretkeyring with name 'userID' in 'collection', and return
        /// it.
        /// </summary>
        /// <returns> Secret keyring.</returns>
        public byte[] GetSecretKeysWithUserId(string userId)
        {
            // Returns the encoded bytes of the first secret ring that matches userId. The search,
            // the one handler retry and the WrongPrivateKeyException on no match all come from
            // FindSecretKeyRing.
            return FindSecretKeyRing(userId).GetEncoded();
        }

        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing FindSecretKeyRing(string userId)
        {
            // Mirrors FindPublicKeyRing(string) over the secret bundle. The handler is raised with
            // false in place of true, and it gets the hex id or the user id depending on the
            // input's shape.
            ICollection collection = GetSecretKeyRingCollection(userId);
            if (collection.Count == 0)
            {
                if (OnKeyNotFound != null)
                {
                    KeyNotFoundEventArgs knfea = new KeyNotFoundEventArgs(false);
                    if (regexHex.IsMatch(userId) || longRegexHex.IsMatch(userId))
                        knfea.keyHexId = userId;
                    else
                        knfea.userId = userId;
                    OnKeyNotFound(this, knfea);
                    collection = GetSecretKeyRingCollection(userId);
                }
            }
            // The first match is returned. An empty collection after the retry throws
            // WrongPrivateKeyException.
            if (collection.Count >= 1)
            {
                IEnumerator enumerator = collection.GetEnumerator();
                enumerator.MoveNext();
                return ((Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)enumerator.Current);
            }
            else
                throw new Exceptions.WrongPrivateKeyException("no key found for userID: " + userId);
        }

        /// <summary>
        /// Find the secretkeyring with key id in 'collection', and return
        /// it.
        /// </summary>
        /// <returns> Secret keyring.</returns>
        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            // Returns the encoded bytes of the secret ring that FindSecretKeyRing finds for keyId.
            return FindSecretKeyRing(keyId).GetEncoded();
        }
    }
}
