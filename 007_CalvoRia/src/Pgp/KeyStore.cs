/*
 * Edits OpenPGP keys already held in the store and writes the changed key rings back through
 * ReplacePublicKeyRing, plus ReplaceSecretKeyRing for new subkeys. The edits are adding ADK
 * entries, photo IDs, encryption subkeys and user IDs, removing or renaming user IDs, and changing
 * expiration. Most public methods come in pairs: an overload taking a user ID resolves it with
 * FindPublicKeyRing or FindSecretKeyRing to the primary key ID, then calls the key-ID form. Each
 * edit follows the same order: look up the ring, build a signature generator from the signing
 * key's algorithm, unlock the private key with the password, certify the change, and swap the
 * rebuilt primary key into the ring. ADK entries are 22-byte placeholder subpackets (two marker
 * bytes and a 20-byte fingerprint) that InternalAddAdkKey writes and GetAdkKeyFingerprint reads
 * back.
 */
using System;
using System.Collections;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Attr;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using AsymmetricCipherKeyPair = Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using HashAlgorithmTag = Org.BouncyCastle.Bcpg.HashAlgorithmTag;
using PublicKeyAlgorithmTag = Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag;
using SecureRandom = Org.BouncyCastle.Security.SecureRandom;
using SymmetricKeyAlgorithmTag = Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag;

namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {
        /// <summary>
        /// Resolves the user ID to its ring's primary key ID and defers to the key-ID overload, so
        /// the index counts the same way in both forms.
        /// </summary>
        public string GetAdkKeyFingerprint(string keyUserId, int adkIndex)
        {
            PgpPublicKeyRing pgpPublicKeyRing = FindPublicKeyRing(keyUserId);
            return GetAdkKeyFingerprint(pgpPublicKeyRing.GetPublicKey().KeyId, adkIndex);
        }

        /// <summary>
        /// Counts matching placeholder subpackets in ring order: every key in the ring, then each
        /// of its signatures, then each subpacket. For example, with two ADK entries, index 0
        /// returns the first one met, index 1 the second, and index 2 reaches the exception at the
        /// end.
        /// </summary>
        public string GetAdkKeyFingerprint(long keyId, int adkIndex)
        {
            PgpPublicKeyRing pgpPublicKeyRing = GetPublicKeyRing(keyId);
            if(pgpPublicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey mainKey = pgpPublicKeyRing.GetPublicKey();

            // Running count of matching ADK subpackets seen so far; compared against adkIndex
            // before it is incremented.
            int current=0;
            foreach(PgpPublicKey key in pgpPublicKeyRing.GetPublicKeys())
            {
                foreach(PgpSignature signature in key.GetSignatures())
                {
                    // Signatures without a hashed area are skipped, because ADK entries are only
                    // ever written into the hashed subpackets.
                    if(signature.GetHashedSubPackets() != null)
                    {
                        IEnumerator subPacketsEnum = signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder).GetEnumerator();
                        while(subPacketsEnum.MoveNext())
                        {
                            SignatureSubpacket signatureSubpacket = (SignatureSubpacket)subPacketsEnum.Current;
                            byte[] data = signatureSubpacket.GetData();
                            // Only signatures issued by the primary key qualify, and only when the
                            // payload starts with the same two marker bytes that InternalAddAdkKey
                            // writes; the payload must have at least two bytes for these index
                            // checks.
                            if (signature.KeyId == mainKey.KeyId && data[0] == (byte)128 && data[1] == 17)
                            {
                                if(current == adkIndex)
                                {
                                    // Drops the two marker bytes; a 22-byte payload leaves the
                                    // 20-byte fingerprint, which hex-encodes to a 40-character
                                    // string.
                                    byte[] fingerPrintBytes = new byte[data.Length-2];
                                    Array.Copy(data, 2, fingerPrintBytes, 0, data.Length-2);
                                    return BaseLib.UTF8GetString(Hex.Encode(fingerPrintBytes));
                                }
                                else
                                {
                                    current++;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when the ring holds no more than adkIndex matching entries, including the
            // case of none at all.
            throw new System.IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount-1)");
        }

        /// <param name="userId">the key user Id , associated with selected key</param>
        /// <param name="privateKeyPassword">the private key password used to add the image as self verified</param>
        /// <param name="jpegImageData">the image as array of bytes</param>
        /// <throws>throws PGPException general PGP Exceptions exception</throws>
        /// <throws>throws WrongPublicKeyException no key with specified Id exists in the Key Ring</throws>
        public void AddJpegImage(string userId, string privateKeyPassword, byte[] jpegImageData)
        {
            // The key is signed by its own secret key, because the key-ID overload passes the same
            // ID as both target and signer.
            PgpPublicKeyRing toBeSigned = FindPublicKeyRing(userId);
            AddJpegImage(toBeSigned.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// The photo is added to userId's key, but the certification is made with the secret key
        /// found for signingUserId, so privateKeyPassword must be that signer's password.
        /// </summary>
        public void AddJpegImage(string userId, string signingUserId, string privateKeyPassword, byte[] jpegImageData)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);            
            PgpSecretKeyRing signingKey = FindSecretKeyRing(signingUserId);
            AddJpegImage(publicKeyRing.GetPublicKey().KeyId, signingKey.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
        }


        /// <summary>
        /// The two IDs may differ; the target ring and the signing secret ring are looked up
        /// separately in InternalAddJpegImage.
        /// </summary>
        public void AddJpegImage(long keyId, long signingSecretKeyId, string  privateKeyPassword, byte[] jpegImageData)
        {
            InternalAddJpegImage(keyId, signingSecretKeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// Self-signed form: keyId is used both as the target and as the signing secret key.
        /// </summary>
        public void AddJpegImage(long keyId, string privateKeyPassword, byte[] jpegImageData)
        {
            InternalAddJpegImage(keyId, keyId, privateKeyPassword, jpegImageData);
        }

        public KeyPairInformation AddEncryptionSubKey(string userId, string privateKeyPassword, EcCurve curve)
        {
            PgpPublicKeyRing key = FindPublicKeyRing(userId);
            return AddEncryptionSubKey(key.GetPublicKey().KeyId, privateKeyPassword, curve);
        }

        /// <summary>
        /// Maps the curve to a bit size that the EC branch of the general overload maps back to a
        /// NIST curve: P384 gives 384 and then P-384, P521 gives 521 and then P-521, and any other
        /// curve gives 256 and then P-256.
        /// </summary>
        public KeyPairInformation AddEncryptionSubKey(long keyId, string privateKeyPassword, EcCurve curve)
        {
            int keyBitSize = 256;
            if (curve.Equals(EcCurve.P384)) {
                keyBitSize = 384;
            } else if (curve.Equals(EcCurve.P521)) {
                keyBitSize = 521;
            }
            return AddEncryptionSubKey(keyId, privateKeyPassword, KeyAlgorithm.EC, keyBitSize);
        }

        public KeyPairInformation AddEncryptionSubKey(string userId, string privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {
            PgpPublicKeyRing key = FindPublicKeyRing(userId);
            return AddEncryptionSubKey(key.GetPublicKey().KeyId, privateKeyPassword, keyAlgorithm, keySize);
        }
	

        /// <summary>
        /// Generates a new encryption key pair, binds it to the master key with a subkey-binding
        /// signature, adds it to both the secret and public rings, saves the store, and returns the
        /// master key's information. The master's password both unlocks the signing key and
        /// protects the new subkey's secret part.
        /// </summary>
        public KeyPairInformation AddEncryptionSubKey(long keyId, string privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(keyId);
            PgpSecretKey masterSecretKey = keyRing.GetSecretKey();

            // Creation time stamped into the new subkey; it is UTC or local time depending on the
            // store's useUtcDate setting.
            DateTime dt = DateTime.UtcNow;
            if (!useUtcDate)
            {
                dt = DateTime.Now;
            }
            PgpKeyPair kp = null;
            // RSA uses public exponent 65537 and a prime certainty of 25, with keySize as the
            // modulus length in bits.
            if (keyAlgorithm.Equals(KeyAlgorithm.RSA))
            {
                IAsymmetricCipherKeyPairGenerator rsakpg = GeneratorUtilities.GetKeyPairGenerator(KeyStore.RSA);
                SecureRandom random = new SecureRandom();
                rsakpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), keySize, 25));

                AsymmetricCipherKeyPair rsakp = rsakpg.GenerateKeyPair();

                kp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsakp, dt);
            }
            else if (keyAlgorithm.Equals(KeyAlgorithm.ELGAMAL))
            {
                BigInteger val_g = new BigInteger("1");

                BigInteger val_p = new BigInteger("1");
                // The sizes 1024, 2048, 3072 and 4096 reuse the stored group values for p and g;
                // any other size falls through to generating a fresh group.
                if (keySize == 1024)
                {
                    val_g = new BigInteger(g1024, 16);
                    val_p = new BigInteger(p1024, 16);
                }
                else if (keySize == 2048)
                {
                    val_g = new BigInteger(g2048, 16);
                    val_p = new BigInteger(p2048, 16);
                }
                else if (keySize == 3072)
                {
                    val_g = new BigInteger(g3072, 16);
                    val_p = new BigInteger(p3072, 16);
                }
                else if (keySize == 4096)
                {
                    val_g = new BigInteger(g4096, 16);
                    val_p = new BigInteger(p4096, 16);
                }
                else
                {
                    CalvoRia.BC.Cipher.ElGamal eg = new CalvoRia.BC.Cipher.ElGamal();
                    // Generate returns a jagged array whose first row holds p at index 0 and g at
                    // index 1; each value is converted to this code's BigInteger type through a
                    // hex string.
                    CalvoRia.BC.Cipher.Math.BigInteger[][] abc = eg.Generate(keySize);
                    val_g = new BigInteger(abc[0][1].ToString(16), 16);
                    val_p = new BigInteger(abc[0][0].ToString(16), 16);
                }

                // The same p and g feed ElGamalParameters, and only the private exponent and
                // public value are random per call.
                ElGamalParameters dhParams = new ElGamalParameters(val_p, val_g);

                ElGamalKeyGenerationParameters pp = new ElGamalKeyGenerationParameters(new SecureRandom(), dhParams);

                ElGamalKeyPairGenerator dhkpg = new ElGamalKeyPairGenerator();

                dhkpg.Init(pp);

                AsymmetricCipherKeyPair dhkp = dhkpg.GenerateKeyPair();

                kp = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, dhkp, dt);
            }
            else
            {
                // Any algorithm other than RSA or ELGAMAL ends up here and produces an ECDH
                // subkey.
                IAsymmetricCipherKeyPairGenerator ecKeyGen = GeneratorUtilities.GetKeyPairGenerator(EC);

                SecureRandom random = new SecureRandom();
                DerObjectIdentifier curveOid = NistNamedCurves.GetOid("P-256");
                // Picks the curve from keySize: up to 256 gives P-256, 257 through 520 gives
                // P-384, and 521 or more gives P-521. For example, 384 gives P-384.
                if(keySize > 256 && keySize < 521)
                {
                    curveOid = NistNamedCurves.GetOid("P-384");
                }
                else if(keySize >= 521)
                {
                    curveOid = NistNamedCurves.GetOid("P-521");
                }

                ecKeyGen.Init(new ECKeyGenerationParameters(curveOid, random));

                AsymmetricCipherKeyPair v = ecKeyGen.GenerateKeyPair();
                var convertedKeyPair = new AsymmetricCipherKeyPair(v.Public, v.Private);
                                
                kp = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, convertedKeyPair, dt);
            }

            // The binding signature uses the master key's algorithm and SHA-1, or SHA-512 when the
            // master is ECDsa or ECDH, which replaces the SHA-1 generator.
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(masterSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

            if (masterSecretKey.PublicKey.Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa) || masterSecretKey.PublicKey.Algorithm.Equals(PublicKeyAlgorithmTag.ECDH)) {
                sGen = new PgpSignatureGenerator(masterSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha512);
            }

            // A wrong master password fails here, inside ExtractPrivateKey, before the keys or
            // store are touched.
            sGen.InitSign(PgpSignature.SubkeyBinding, BaseLib.ExtractPrivateKey(masterSecretKey, privateKeyPassword));

            PgpSignatureSubpacketGenerator unhashedPcGen = new PgpSignatureSubpacketGenerator();
            // In pgp6Compatible mode no key-flags subpacket is written, so the binding carries no
            // usage flags.
            if (!pgp6Compatible) {
                unhashedPcGen.SetKeyFlags(true, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
            }
            // The generated vector, including the encrypt-storage and encrypt-communications flags
            // when present, goes into the hashed area, so the flags are covered by the signature.
            sGen.SetHashedSubpackets(unhashedPcGen.Generate());

            sGen.SetUnhashedSubpackets(null);

            IList keyList = BaseLib.CreateArrayList();
            // Signs the new subkey's public key with the master key; this binding is the only
            // signature attached to the subkey.
            keyList.Add(sGen.GenerateCertification(masterSecretKey.PublicKey, kp.PublicKey));
            // The symmetric cipher that protects the subkey's secret part comes from the store's
            // kekCypher setting, parsed from its string name.
            SymmetricKeyAlgorithmTag kekCypher = BaseLib.ParseSymmetricAlgorithm(this.kekCypher.ToString());

            // Tells PgpSecretKey to protect the secret key material with a SHA-1 integrity check.
            bool useSHA1 = true;

            // Wraps the new public key with the binding signature and no user IDs.
            PgpPublicKey encPubKey = new PgpPublicKey(kp.PublicKey, null, keyList);
            // Rebuilds the packet as a public subkey packet with the same algorithm, time and key
            // material, so the key is encoded as a subkey and not as a second primary key.
            encPubKey.publicPk = new PublicSubkeyPacket(encPubKey.publicPk.Algorithm , encPubKey.publicPk.GetTime(), encPubKey.publicPk.Key); // use subkey type
        
            bool trimSymmetricPartPassword = true;

            // The final false argument marks the key as a subkey; the passphrase bytes are taken
            // from the master's password.
            PgpSecretKey encKey = new PgpSecretKey(kp.PrivateKey, encPubKey, kekCypher, 
                PgpUtilities.EncodePassPhrase(privateKeyPassword.ToCharArray(), trimSymmetricPartPassword),
                false, useSHA1, new SecureRandom(), false);

            // Ring operations return new rings, so both the secret and the public ring are rebuilt
            // and then stored.
            keyRing = PgpSecretKeyRing.InsertSecretKey(keyRing, encKey);

            // The public ring is looked up by the master key ID and the new subkey's public half
            // is added to it, keeping both rings in step.
            PgpPublicKeyRing pgpPubRing = FindPublicKeyRing(keyId);
            pgpPubRing = PgpPublicKeyRing.InsertPublicKey(pgpPubRing, encKey.PublicKey);

            ReplacePublicKeyRing(pgpPubRing);
            ReplaceSecretKeyRing(keyRing);

            // Unlike the other edits in this file, this method saves the store right away.
            Save(false);

            // Returns the master key's information; it is looked up by keyId, not by the new
            // subkey's ID.
            return GetKey(keyId);
        }


        /// <summary>
        /// Both user IDs are resolved to primary key IDs: the first names the key to receive the
        /// ADK entry, the second the key to be named as ADK.
        /// </summary>
        public KeyPairInformation AddAdkKey(string userId, string privateKeyPassword, string adkUserId)
        {
            PgpPublicKeyRing pair = FindPublicKeyRing(userId);
            PgpPublicKeyRing adkPair = FindPublicKeyRing(adkUserId);
            return InternalAddAdkKey(pair.GetPublicKey().KeyId, privateKeyPassword, adkPair.GetPublicKey().KeyId);
        }

        public KeyPairInformation AddAdkKey(long keyId, string privateKeyPassword, long adkKeyId)
        {
            return InternalAddAdkKey(keyId, privateKeyPassword, adkKeyId);
        }

        /// <summary>
        /// Rewrites the first self-signature on the primary key whose hashed area has a key-flags
        /// subpacket, adding an ADK placeholder that holds the ADK key's fingerprint. The old
        /// signature is removed and the re-signed one put back, and only the public ring changes.
        /// Returns null when no such signature exists.
        /// </summary>
        private KeyPairInformation InternalAddAdkKey(long keyId, string privateKeyPassword, long adkKeyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if(publicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey mainKey = publicKeyRing.GetPublicKey();

            PgpPublicKeyRing adkPublicKeyRing = GetPublicKeyRing(adkKeyId);
            if (adkPublicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + adkKeyId);
            }
            // adkKeyId is looked up inside its own ring, so it may name a subkey as well as a
            // primary key; its 20-byte fingerprint is what gets embedded.
            PgpPublicKey adkPublicKey = adkPublicKeyRing.GetPublicKey(adkKeyId);

            // The signing secret ring is looked up by the primary key's ID, so the password must
            // be for that key.
            PgpSecretKeyRing ringSecForSigning = GetSecretKeyRing(mainKey.KeyId);
            if (ringSecForSigning == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }

            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                // SHA-1 by default, or SHA-512 when the primary key is ECDsa or ECDH.
                HashAlgorithmTag digestAlgorithm = HashAlgorithmTag.Sha1;
                if (publicKeyRing.GetPublicKey().Algorithm == PublicKeyAlgorithmTag.ECDsa || publicKeyRing.GetPublicKey().Algorithm == PublicKeyAlgorithmTag.ECDH)
                {
                    digestAlgorithm = HashAlgorithmTag.Sha512;
                }
                
                signatureGenerator = new PgpSignatureGenerator(publicKeyRing.GetPublicKey().Algorithm, digestAlgorithm);
              
            }
            catch (Exception e)
            {
                throw new PGPException("creating signature generator: " + e, e);
            }

            // Walks the primary key's signatures in order and stops at the first one with a hashed
            // key-flags subpacket.
            IEnumerator e1 = mainKey.GetSignatures().GetEnumerator();
            while(e1.MoveNext())
            {
                PgpSignature certification = (PgpSignature)e1.Current;
                
                if (certification.HasSubpackets)
                {
                    PgpSignatureSubpacketVector hashed = certification.GetHashedSubPackets();
                    PgpSignatureSubpacketVector unhashed = certification.GetUnhashedSubPackets();
                
                    PgpSignatureSubpacketVector adkSignatureInfo = hashed;                    
                    if (hashed!=null && hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {

                        // Copies every existing hashed subpacket so that key flags, preferences
                        // and the rest carry over into the new signature.
                        PgpSignatureSubpacketGeneratorExtended vectorGenerator = CopySignatureFully(hashed);
                        
                        // 0x80 = ADK
                        byte[] fingerPrint = new byte[22];
                        fingerPrint[0] = (byte)0x80;
                        fingerPrint[1] = 0x11;
                        // Layout of the entry: two marker bytes and then the 20-byte fingerprint,
                        // so the array is exactly 22 bytes; GetAdkKeyFingerprint strips the same
                        // two bytes.
                        Array.Copy(adkPublicKey.GetFingerprint(), 0, fingerPrint, 2, 20);
                        
                        
                        //add ADK
                        vectorGenerator.SetPlaceholder(false, fingerPrint);
                       
                        // The copied subpackets plus the new ADK entry form the hashed area of the
                        // re-issued signature.
                        adkSignatureInfo = vectorGenerator.Generate();
                        
                        signatureGenerator.SetHashedSubpackets(adkSignatureInfo);
                        if (unhashed != null)
                        {
                            signatureGenerator.SetUnhashedSubpackets(unhashed);
                        }

                        // Works on a copy of the primary key without the old signature, so that
                        // only the re-issued one remains afterwards.
                        PgpPublicKey key = PgpPublicKey.RemoveCertification(mainKey, certification);

                        // Keeps the original signature's type, so a user ID certification stays
                        // one.
                        signatureGenerator.InitSign(certification.SignatureType, BaseLib.ExtractPrivateKey(ringSecForSigning.GetSecretKey(), privateKeyPassword)); 
                        
                        // The hashed area and the original unhashed subpackets are applied again
                        // after InitSign, just before the signature is generated.
                        signatureGenerator.SetHashedSubpackets(adkSignatureInfo);
                        signatureGenerator.SetUnhashedSubpackets(certification.GetUnhashedSubPackets());
                                                
                        PgpSignature adkSignature = null;
                        // A user ID certification, or a signature marked primary user ID, is
                        // re-issued over the user ID it certified (or the first user ID of the
                        // key). Otherwise it is issued as a certification over the primary key
                        // itself.
                        if (adkSignatureInfo.IsPrimaryUserId() || certification.IsCertification())
                        {                            
                            // Starts from the first user ID; the loop below replaces it with the
                            // ID whose signature list holds this exact signature object. If the
                            // key has no user IDs, userId stays null.
                            string userId = null;
                            IEnumerator users = mainKey.GetUserIds().GetEnumerator();
                            if (users.MoveNext()) {
                                userId = (string)users.Current;
                            }
                            // Compares by reference; if more than one ID matched, the last match
                            // would win.
                            foreach (string id in mainKey.GetUserIds()) {
                                foreach (PgpSignature idSig in mainKey.GetSignaturesForId(id)) {
                                    if (idSig == certification) userId = id;
                                }
                            }
                            // The new certification binds the same user ID and is attached to that
                            // ID on the stripped key.
                            adkSignature = signatureGenerator.GenerateCertification(userId, key);
                            key = PgpPublicKey.AddCertification(key, userId, adkSignature);
                            
                        }
                        else
                        {
                            // Direct-key form: the primary key certifies itself, and the signature
                            // is attached to the key without a user ID.
                            adkSignature = signatureGenerator.GenerateCertification(publicKeyRing.GetPublicKey(), key);
                            key = PgpPublicKey.AddCertification(key, adkSignature);
                        }

                        // Removing and inserting replaces the primary key in the ring with the
                        // re-signed copy.
                        publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, mainKey);
                        publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, key);


                        // Only the in-memory public ring is replaced; there is no Save call here,
                        // unlike AddEncryptionSubKey.
                        ReplacePublicKeyRing(publicKeyRing);

                        // Reads the key information from the store's keys collection by primary
                        // key ID and casts it.
                        return (KeyPairInformation)keys[publicKeyRing.GetPublicKey().KeyId];
                    }

                }
            }
            // Reached when no signature on the primary key has a hashed key-flags subpacket;
            // nothing is changed then.
            return null;
        }

        /// <summary>
        /// Adds a JPEG photo user attribute to keyId's primary key, certified by secretKeyId's
        /// secret key. The target and signer may be different keys.
        /// </summary>
        private void InternalAddJpegImage(long keyId, long secretKeyId, string privateKeyPassword, byte[] jpegImageData)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey mainKey = publicKeyRing.GetPublicKey();

            // Checked before any signing, so a missing signer fails with WrongPrivateKeyException
            // rather than a wrapped PGPException.
            PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(secretKeyId);
            if (secretKeyRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + secretKeyId);
            }

            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                HashAlgorithmTag digestAlgorithm = HashAlgorithmTag.Sha1;
                // The digest depends on the signer's algorithm, not the target's: SHA-512 for
                // ECDsa or ECDH signers, SHA-1 otherwise.
                if (secretKeyRing.GetPublicKey().Algorithm == PublicKeyAlgorithmTag.ECDsa || secretKeyRing.GetPublicKey().Algorithm == PublicKeyAlgorithmTag.ECDH)
                {
                    digestAlgorithm = HashAlgorithmTag.Sha512;
                }
                signatureGenerator = new PgpSignatureGenerator(secretKeyRing.GetPublicKey().Algorithm, digestAlgorithm);
            }
            catch (Exception e)
            {
                throw new PGPException("creating signature generator: " + e, e);
            }

            try
            {
                // Any failure from here on, including a wrong password during key extraction, is
                // wrapped into a PGPException that names keyId.
                signatureGenerator.InitSign(PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

                PgpUserAttributeSubpacketVectorGenerator userAttributeSubpacketVectorGenerator = new PgpUserAttributeSubpacketVectorGenerator();
                // The JPEG bytes are stored as given, as an image attribute marked as JPEG.
                userAttributeSubpacketVectorGenerator.SetImageAttribute(ImageAttrib.Format.Jpeg, jpegImageData);
                PgpUserAttributeSubpacketVector photoPgpUserAttribute = userAttributeSubpacketVectorGenerator.Generate();

                // Certifies the attribute over the target's primary key, which binds the photo to
                // that key.
                PgpSignature signature = signatureGenerator.GenerateCertification(photoPgpUserAttribute, mainKey);

                PgpPublicKey pgpValidPair = PgpPublicKey.AddCertification(mainKey, photoPgpUserAttribute, signature);

                // The public ring is rebuilt with the certified primary key; it is stored only
                // after the try block succeeds.
                publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, mainKey);
                publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, pgpValidPair);
            }
            catch (Exception e)
            {
                throw new PGPException("adding image for keyId : "+ keyId, e);
            }

            ReplacePublicKeyRing(publicKeyRing);
        }

        /// <param name="keyId">the keyId of the key to be changed</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="newUserId">the new User Id</param>
        public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            // Certifies a new user ID with the primary key's own secret key, keeping the key's
            // trust level as it was before the change.
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if(publicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey mainKey = publicKeyRing.GetPublicKey();

            // The trust level is read before the ring is replaced and set again afterwards.
            TrustLevel currentTrust = GetTrust(mainKey.KeyId);

            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                // Always SHA-1 here, whatever the key's algorithm, unlike the ADK and photo paths.
                signatureGenerator = new PgpSignatureGenerator(mainKey.Algorithm, HashAlgorithmTag.Sha1);
            }
            catch (Exception e)
            {
                throw new PGPException("creating signature generator: " + e, e);
            }

            PgpSecretKeyRing ringSecForSigning = GetSecretKeyRing(mainKey.KeyId);
            
            if (ringSecForSigning == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }

            try
            {
                // Uses a default certification type; failures here, including in key extraction,
                // are rethrown through BaseLib.newPGPException.
                signatureGenerator.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(ringSecForSigning.GetSecretKey(), privateKeyPassword));
                PgpSignature signature = signatureGenerator.GenerateCertification(newUserId, mainKey);
                PgpPublicKey pgpValidPair = PgpPublicKey.AddCertification(mainKey, newUserId, signature); 

                publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, mainKey);
                publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, pgpValidPair);
            }
            catch (Exception e)
            {
                throw BaseLib.newPGPException("creating signature for userId : "+ newUserId, e);
            }

            ReplacePublicKeyRing(publicKeyRing);
            // Reapplies the trust level captured above to the primary key after the ring swap.
            SetTrust(mainKey.KeyId, currentTrust);
        }

        /// <summary>
        /// Removes upon signature the provided user ID
        /// </summary>
        ///  <param name="keyId">the target keyId</param>
        ///  <param name="userId">the user ID to be deleted</param>
        public bool DeleteUserId(long keyId, string userId)
        {
            // Needs no password: the user ID and its signatures are only removed, and nothing is
            // signed.
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);

            if(publicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            PgpPublicKey mainKey = publicKeyRing.GetPublicKey();
            // Library call that removes the user ID together with its certifications; a null
            // result is treated here as the ID not being present.
            PgpPublicKey newPublicKey = PgpPublicKey.RemoveCertification(mainKey, userId);

            if (newPublicKey != null)
            {
                publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, mainKey);
                publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, newPublicKey);
                ReplacePublicKeyRing(publicKeyRing);
                return true;
            }

            // The ring is left unchanged when the user ID was not found.
            return false;
        }

        /// <summary>
        /// Replace the id providing just the oldUserId
        /// </summary>
        ///  <param name="keyId">the target keyId</param>
        ///  <param name="privateKeyPassword">the private key password to sign the new UserId</param>
        ///  <param name="oldUserId">the user ID to be replaced</param>
        ///  <param name="newUserId">the new user ID</param>
        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);

            if (publicKeyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            PgpPublicKey mainKey = publicKeyRing.GetPublicKey();
            PgpSignatureSubpacketVector hashed = null;
            PgpSignatureSubpacketVector unhashed = null;

            // A null signature list means the old user ID is not on the key, so nothing is
            // changed.
            if (mainKey.GetSignaturesForId(oldUserId) == null)
            {
                return false;
            }
            // Keeps the subpackets of the first certification whose hashed area has key flags. If
            // none has them, hashed and unhashed keep the values from the last certification that
            // had subpackets, or stay null.
            IEnumerator e1 = mainKey.GetSignaturesForId(oldUserId).GetEnumerator();
            while(e1.MoveNext())
            {
                PgpSignature certification = (PgpSignature)e1.Current;                
                
                if (certification.HasSubpackets )
                {
                    hashed = certification.GetHashedSubPackets();
                    unhashed = certification.GetUnhashedSubPackets();
                
                    if(hashed!=null && hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {
                        // create the new vector generator substituting the hashed part
                        PgpSignatureSubpacketGeneratorExtended vectorGenerator = CopySignatureFully(hashed);
                        // The copy becomes the hashed area of the new certification, so key flags
                        // and preferences move to the new user ID.
                        hashed = vectorGenerator.Generate();
                        break;
                    }
                
                }
            }

            // The old user ID and its certifications are dropped from the primary key before the
            // new ID is signed.
            PgpPublicKey newPublicKey = PgpPublicKey.RemoveCertification(mainKey, oldUserId);

            if (newPublicKey != null)
            {
                PgpSignatureGenerator signatureGenerator = null;
                try
                {
                    // Always SHA-1; the preserved subpacket vectors are applied only when they
                    // were found.
                    signatureGenerator = new PgpSignatureGenerator(newPublicKey.Algorithm, HashAlgorithmTag.Sha1);                    
                    if(hashed!=null)
                        signatureGenerator.SetHashedSubpackets(hashed);
                    if(unhashed!=null)
                        signatureGenerator.SetUnhashedSubpackets(unhashed);
                }
                catch (Exception e)
                {
                    throw new PGPException("creating signature generator: " + e , e);
                }


                // Looked up after the old ID is removed, so a missing secret key throws with the
                // ring still unchanged in the store.
                PgpSecretKeyRing ringSecForSigning = GetSecretKeyRing(newPublicKey.KeyId);

                if (ringSecForSigning == null)
                {
                    throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
                }

                try
                {
                    // The new user ID gets a positive certification by the primary key over the
                    // key without the old ID.
                    signatureGenerator.InitSign(PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(ringSecForSigning.GetSecretKey(), privateKeyPassword));
                    PgpSignature signature = signatureGenerator.GenerateCertification(newUserId, newPublicKey);
                    PgpPublicKey pgpValidPair = PgpPublicKey.AddCertification(newPublicKey, newUserId, signature);

                    // Replaces the primary key in the ring with the copy that has the new ID.
                    publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, newPublicKey);
                    publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, pgpValidPair);
                }
                catch (CalvoRia.Pgp.Exceptions.WrongPasswordException wpe)
                {
                    // A wrong password is rethrown as is, so callers can tell it apart from the
                    // wrapped PGPException below.
                    throw wpe;
                }
                catch (Exception e)
                {
                    throw BaseLib.newPGPException("creating signature for userId : " + newUserId, e);
                }

                // Only the public ring is replaced, so the old ID stays absent and the new one is
                // present.
                ReplacePublicKeyRing(publicKeyRing);
                return true;
            }

            return false;
        }

        /// <summary>
        ///                 Specifies the validity period of the signingKeyPair.
        ///
        /// 
        /// Sets an absolute validity period for the signingKeyPair, so it will
        ///  expire (validDays) after the given creation time
        ///
        /// A validDays value of zero cancels any previous expiry time and sets
        ///  the validity time to unlimited.
        /// </summary>
        /// <param name="keyId">the id of the target key</param>
        /// <param name="privateKeyPassword">the private key password, used to sign the modified key</param>
        /// <param name="validDays">the key validity in days</param>
        public KeyPairInformation SetKeyExpirationTime(long keyId, string  privateKeyPassword, int validDays)
        {
            // Converts days to seconds and passes them as a period; for example, 30 days gives 30
            // × 86400 = 2,592,000 seconds.
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            long seconds = validDays * 60 * 60 * 24;
            return ChangeKeyExpirationTime(publicKeyRing, keyId, privateKeyPassword, seconds);
        }

        /// <summary>
        /// Specifies the validity period of the signingKeyPair.
        /// Sets an absolute validity period for the signingKeyPair, so it will
        /// expire at the given date
        /// </summary>
        /// <param name="keyId">the id of the target key</param>
        /// <param name="privateKeyPassword">the private key password, used to sign the modified key</param>
        /// <param name="validToDate">the date from which the key could not be used anymore</param>
        public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, DateTime validToDate)
        {
            // The period is measured from the current local time to validToDate, in fractional
            // seconds; a date in the past gives a negative value.
            TimeSpan diff = validToDate.Subtract(DateTime.Now);
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            return ChangeKeyExpirationTime(publicKeyRing, keyId, privateKeyPassword, diff.TotalSeconds);
        }

        /// <summary>
        /// Specifies the validity period of the signingKeyPair.
        /// </summary>
        /// <param name="keyUserId">the user ID of the target key</param>
        /// <param name="privateKeyPassword">the private key password, used to sign the modified key</param>
        /// <param name="validToDate">the date from which the key could not be used anymore</param>
        public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, DateTime validToDate)
        {
            // Same computation as the key-ID overload, but the key ID passed on is the ring's
            // primary key.
            TimeSpan diff = validToDate.Subtract(DateTime.Now);
            // getting the public key ring
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyUserId);

            return ChangeKeyExpirationTime(publicKeyRing, publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, diff.TotalSeconds);
        }

        /// <summary>
        ///  Specifies the validity period of the signingKeyPair.
        /// </summary>
        /// <param name="keyUserId">the user ID of the target key</param>
        /// <param name="privateKeyPassword">the private key password, used to sign the modified key</param>
        /// <param name="validDays">the key validity in days</param>
        public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, int validDays)
        {
            // getting the public key ring
            long seconds = validDays * 60 * 60 * 24;
            // The ring is found by user ID, and its primary key's ID is the target passed to
            // ChangeKeyExpirationTime.
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyUserId);

            return ChangeKeyExpirationTime(publicKeyRing, publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, seconds);
        }

        /// <summary>
        /// clear Expiration Time
        /// Clears the eventual expiration date for specified keyId
        /// </summary>
        /// <param name="keyId">the target key id</param>
        /// <param name="privateKeyPassword">the private key password used to sign the resulted key</param>
        public KeyPairInformation ClearKeyExpirationTime(long keyId, String privateKeyPassword)
        {
            // Passes a period of zero seconds to ChangeKeyExpirationTime.
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            return ChangeKeyExpirationTime(publicKeyRing, keyId, privateKeyPassword, 0);
        }
        
        /// <summary>
        /// Clears the eventual expiration date for specified keyId
        /// </summary>
        /// <param name="keyUserId">the target user id</param>
        /// <param name="privateKeyPassword">the private key password used to sign the resulted key</param>
        public KeyPairInformation ClearKeyExpirationTime(string keyUserId, string privateKeyPassword)
        {
            // getting the public key ring
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyUserId);
            // Same as the key-ID form, using the primary key of the ring found by user ID.
            return ChangeKeyExpirationTime(publicKeyRing, publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, 0);
        }
    }
}
