using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Implements keyring for OpenPGP keys.
    /// This class is used from <see cref="PGPLib"/> to manage the keys used for encryption/decryption. Implementing the <i>generate</i>, 
    /// <i>import</i>, <i>export</i> and <i>delete</i> methods of the keystore. You can also use it as standalone class, or outside of the
    /// <i>PGPLib</i> if the key management is executed in different layer of the application.
    /// </summary>
    public partial class KeyStore
    {

        private bool skipKeyFlags = false;
        private bool useDefaultKeyFlags = false;

        private bool trustOwnKeys = false;

        /// <summary>
        /// The public key ring bundle used by the different methods to manage the keys.
        /// </summary>
        internal PgpPublicKeyRingBundle publicKeyBundle;

        /// <summary>
        /// The private key ring bundle used by the different methods to manage the keys.
        /// </summary>
        internal PgpSecretKeyRingBundle secretKeyBundle;

        /// <summary>
        /// The trust value. This is the maximum depth of trust value. This value is used when searching & filling up the keystore for trusted chains of keys.
        /// </summary>
        private byte maxTrustDepth = 0;

        private bool allowExpiration = false;

        /// <summary>
        /// This stores the <i>Key Encryption Key</i> if set. This key allows you to specify the exact algorithm to use to perform the encryption of the generated keys.
        /// </summary>
        private CypherAlgorithm cipherAlgorithm;

        /// <summary>
        /// Internal map for storing the key information. 
        /// The key map is indexed by key ids, and enables quick loading of keys without iterating
        /// through all the keys in the key store.
        /// </summary>
        internal IDictionary KeyPairs;

        /// <summary>
        /// Builds a new hashed-subpacket set from an existing signature so that it can be
        /// re-signed. Only the subpacket kinds tested below are carried over; any others are
        /// dropped.
        /// </summary>
        private SubpacketBuilder CopySubpackets(PgpSignatureSubpacketVector signature)
        {
            SubpacketBuilder authflds = new SubpacketBuilder();

            // Subpackets under the Placeholder tag are copied as raw data, non-critical.
            if (signature.HasSubpacket(SignatureSubpacketTag.Placeholder))
            {
                foreach (SignatureSubpacket attribute in signature.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    authflds.AddSubpacketData(false, attribute.GetData());
                }
            }
            // The issuer key id is kept critical. An id of 0 is treated as absent.
            if (signature.GetIssuerKeyId() != 0)
            {
                authflds.SetIssuerKeyId(true, signature.GetIssuerKeyId());
            }

            // Key flags are copied only when at least one flag bit is set.
            if (signature.GetKeyFlags() > 0)
            {
                authflds.SetKeyFlags(false, signature.GetKeyFlags());
            }
            if (signature.GetNotationDataOccurences().Length > 0)
            {
                for (int j = 0; j < signature.GetNotationDataOccurences().Length; j++)
                {
                    NotationData notationData = signature.GetNotationDataOccurences()[j];
                    authflds.AddNotationData(notationData.IsCritical(), notationData.IsHumanReadable, notationData.GetNotationName(), notationData.GetNotationValue());
                }
            }
            if (signature.GetPreferredCompressionAlgorithms() != null)
            {
                authflds.SetPreferredCompressionAlgorithms(false, signature.GetPreferredCompressionAlgorithms());
            }
            if (signature.GetPreferredHashAlgorithms() != null)
            {
                authflds.SetPreferredHashAlgorithms(false, signature.GetPreferredHashAlgorithms());
            }
            if (signature.GetPreferredSymmetricAlgorithms() != null)
            {
                authflds.SetPreferredSymmetricAlgorithms(false, signature.GetPreferredSymmetricAlgorithms());
            }

            signature.GetSignatureCreationTime();

            // The creation time is always copied, so the regenerated signature keeps the old
            // timestamp rather than the signing time.
            authflds.SetSignatureCreationTime(false, signature.GetSignatureCreationTime());

            // Expiration values of 0 mean "never expires" and are not written.
            if (signature.GetSignatureExpirationTime() > 0)
            {
                authflds.SetSignatureExpirationTime(false, signature.GetSignatureExpirationTime());
            }
            if (signature.GetSignerUserId() != null)
            {
                authflds.SetSignerUserId(false, signature.GetSignerUserId());
            }
            if (signature.IsPrimaryUserId())
            {
                authflds.SetPrimaryUserId(false, true);
            }
            if (signature.GetKeyExpirationTime() > 0)
            {
                authflds.SetKeyExpirationTime(false, signature.GetKeyExpirationTime());
            }
            return authflds;
        }

        /// <summary>
        /// Same copy as CopySubpackets, but the subpacket kind given in subpacketTag is left out.
        /// This lets the caller replace that one field, such as the key expiration time.
        /// </summary>
        private SubpacketBuilder CopySubpacketsExcept(PgpSignatureSubpacketVector signature, SignatureSubpacketTag subpacketTag)
        {
            SubpacketBuilder authflds = new SubpacketBuilder();

            if (signature.HasSubpacket(SignatureSubpacketTag.Placeholder) && SignatureSubpacketTag.Placeholder != subpacketTag)
            {
                foreach (SignatureSubpacket attribute in signature.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    authflds.AddSubpacketData(false, attribute.GetData());
                }
            }
            if (signature.GetIssuerKeyId() != 0 && SignatureSubpacketTag.IssuerKeyId != subpacketTag)
            {
                authflds.SetIssuerKeyId(true, signature.GetIssuerKeyId());
            }

            if (signature.GetKeyFlags() > 0 && SignatureSubpacketTag.KeyFlags != subpacketTag)
            {
                authflds.SetKeyFlags(false, signature.GetKeyFlags());
            }
            if (signature.GetNotationDataOccurences().Length > 0 && SignatureSubpacketTag.NotationData != subpacketTag)
            {
                for (int j = 0; j < signature.GetNotationDataOccurences().Length; j++)
                {
                    NotationData notationData = signature.GetNotationDataOccurences()[j];
                    authflds.AddNotationData(notationData.IsCritical(), notationData.IsHumanReadable, notationData.GetNotationName(), notationData.GetNotationValue());
                }
            }
            if (signature.GetPreferredCompressionAlgorithms() != null && SignatureSubpacketTag.PreferredCompressionAlgorithms != subpacketTag)
            {
                authflds.SetPreferredCompressionAlgorithms(false, signature.GetPreferredCompressionAlgorithms());
            }
            if (signature.GetPreferredHashAlgorithms() != null && SignatureSubpacketTag.PreferredHashAlgorithms != subpacketTag)
            {
                authflds.SetPreferredHashAlgorithms(false, signature.GetPreferredHashAlgorithms());
            }
            if (signature.GetPreferredSymmetricAlgorithms() != null && SignatureSubpacketTag.PreferredSymmetricAlgorithms != subpacketTag)
            {
                authflds.SetPreferredSymmetricAlgorithms(false, signature.GetPreferredSymmetricAlgorithms());
            }

            signature.GetSignatureCreationTime();
            // Creation time is the only field copied without a presence check, apart from the
            // exclusion test.
            if (SignatureSubpacketTag.CreationTime != subpacketTag)
            {
                authflds.SetSignatureCreationTime(false, signature.GetSignatureCreationTime());
            }
            if (signature.GetSignatureExpirationTime() > 0 && SignatureSubpacketTag.ExpireTime != subpacketTag)
            {
                authflds.SetSignatureExpirationTime(false, signature.GetSignatureExpirationTime());
            }
            if (signature.GetSignerUserId() != null && SignatureSubpacketTag.SignerUserId != subpacketTag)
            {
                authflds.SetSignerUserId(false, signature.GetSignerUserId());
            }
            if (signature.IsPrimaryUserId() && SignatureSubpacketTag.PrimaryUserId != subpacketTag)
            {
                authflds.SetPrimaryUserId(false, true);
            }
            if (signature.GetKeyExpirationTime() > 0 && SignatureSubpacketTag.KeyExpireTime != subpacketTag)
            {
                authflds.SetKeyExpirationTime(false, signature.GetKeyExpirationTime());
            }
            return authflds;
        }

        /// <summary>
        /// Re-signs the first signature on the key that carries key flags, with a fresh
        /// key-expiration time. It then stores the changed ring and returns its key-map entry. It
        /// returns null when no signature has key flags.
        /// </summary>
        private KeyPairInformation RefreshCertifications(PgpPublicKeyRing pgpPubRing, long keyId, String privateKeyPwd, double secondsOffset)
        {
            PgpPublicKey key = null;

            // The key is looked up by keyId in the given ring, and a missing key is not checked
            // before key.KeyId is used.
            key = pgpPubRing.GetPublicKey(keyId);


            // Re-signing needs the matching secret key. Without it the certification cannot be
            // rebuilt.
            PgpSecretKeyRing privateRing = FindSecretKeyRing(key.KeyId);

            if (privateRing == null)
            {
                throw new WrongPrivateKeyException("Unable to found private key for the public key with id : " + keyId);
            }


            foreach (PgpSignature sig in key.GetSignatures())
            {
                if (sig.HasSubpackets)
                {

                    PgpSignatureSubpacketVector attributes = sig.GetHashedSubPackets();
                    if (attributes != null)
                    {
                        if (attributes.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                        {
                            // The old key-expiration subpacket is left out so that it can be
                            // replaced, or removed when secondsOffset is 0 or less.
                            SubpacketBuilder authflds = CopySubpacketsExcept(attributes, SignatureSubpacketTag.KeyExpireTime);

                            if (secondsOffset > 0)
                            {
                                // Key expiration in OpenPGP is counted in seconds from key
                                // creation. The elapsed time since creation is therefore added to
                                // the offset. For example, a key created 100 days ago with a
                                // 30-day offset gets 130 days' worth of seconds.
                                TimeSpan t = DateTime.Now.Subtract(key.CreationTime);
                                // The cast truncates to int, so offsets that push the total past
                                // about 68 years overflow.
                                authflds.SetKeyExpirationTime(false, (int)(t.TotalSeconds + secondsOffset));
                            }
                            PgpSignatureSubpacketVector vec = authflds.GetPacket();

                            PgpSignatureGenerator sigGen = new PgpSignatureGenerator(sig.KeyAlgorithm, sig.HashAlgorithm);

                            // The old certification is removed before the new one is generated and
                            // added, so the key does not keep both.
                            PgpPublicKey updatedKey = PgpPublicKey.RemoveCertification(key, sig);
                            // The signature is made with the primary secret key of the ring. A
                            // wrong password fails here before anything is stored.
                            sigGen.InitSign(sig.SignatureType, PgpConversionHelper.ExtractPrivateKey(privateRing.GetSecretKey(), privateKeyPwd));
                            sigGen.SetHashedSubpackets(vec);
                            sigGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());
                            PgpSignature newSig = null;
                            if (attributes.IsPrimaryUserId() || sig.IsCertification())
                            {
                                // The user id the signature certified is re-certified, else the
                                // first user id.
                                string userId = null;
                                IEnumerator/*<string>*/ enumerator = key.GetUserIds().GetEnumerator();
                                if (enumerator.MoveNext())
                                {
                                    userId = (string)enumerator.Current;
                                }
                                foreach (string id in key.GetUserIds())
                                {
                                    foreach (PgpSignature idSig in key.GetSignaturesForId(id))
                                    {
                                        if (idSig == sig) userId = id;
                                    }
                                }

                                newSig = sigGen.GenerateCertification(userId, updatedKey);
                                updatedKey = PgpPublicKey.AddCertification(updatedKey, userId, newSig);
                            }
                            else
                            {
                                // Non-user-id certifications are regenerated over the ring's
                                // primary key and this key, in the manner of a subkey binding.
                                newSig = sigGen.GenerateCertification(pgpPubRing.GetPublicKey(), updatedKey);
                                updatedKey = PgpPublicKey.AddCertification(updatedKey, newSig);
                            }
                            // Rings cannot be changed in place, so the key is removed and the
                            // updated copy inserted to build a new ring.
                            pgpPubRing = PgpPublicKeyRing.RemovePublicKey(pgpPubRing, key);
                            pgpPubRing = PgpPublicKeyRing.InsertPublicKey(pgpPubRing, updatedKey);

                            UpdatePublicKeyRing(pgpPubRing);
                            // The loop ends after the first matching signature, so at most one
                            // certification is refreshed per call.
                            return (KeyPairInformation)KeyPairs[pgpPubRing.GetPublicKey().KeyId];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Changes the KeyEncryptionKey algorithm used to encrypt subkeys
        /// </summary>
        /// <param name="userId">The userId of the key to change</param>
        /// <param name="privateKeyPassword">The passphrase of the subkeys to change</param>
        /// <param name="newKEKCypher">The new KeyEncryptionKey cypher</param>
        public void ChangeKeyKEKCypher(String userId, String privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
            // Delegates using the primary secret key's id. A null ring from the lookup would fail
            // here.
            ChangeKeyKEKCypher(secRing.GetSecretKey().KeyId, privateKeyPassword, newKEKCypher);
        }

        /// <summary>
        /// Changes the KeyEncryptionKey algorithm used to encrypt subkeys
        /// </summary>
        /// <param name="keyId">The keyId of the key to change</param>
        /// <param name="privateKeyPassword">Passphrase of the subkeys to change</param>
        /// <param name="newKEKCypher">The new KeyEncryptionKey cypher</param>
        public void ChangeKeyKEKCypher(long keyId, String privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByKeyId(keyId);
            // This value is read but not used afterwards.
            var oldAlgotithmId = secRing.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // The same password is used to decrypt and re-encrypt, so only the key-encryption
                // cipher changes. A null password is treated as an empty one.
                PgpSecretKeyRing newSecRing = PgpSecretKeyRing.CopyWithNewPassword(secRing,
                        privateKeyPassword != null ? privateKeyPassword.ToCharArray() : "".ToCharArray(),
                        privateKeyPassword != null ? privateKeyPassword.ToCharArray() : "".ToCharArray(),
                        PgpConversionHelper.ParseSymmetricKeyAlgorithm(newKEKCypher.ToString()),
                        new SecureRandom());

                // Importing the re-encrypted ring takes the place of the old one in the store.
                ImportSecretKeyRing(newSecRing);
            }
            catch (PgpException e)
            {
                // The library reports a bad passphrase only through its message text, so it is
                // matched as a lowercase prefix to raise a specific exception.
                if (e.Message.ToLower().StartsWith("checksum mismatch at"))
                {
                    throw new WrongPasswordException("Wrong password for decrypting the private key", e);
                }
                else
                {
                    // `throw e` resets the stack trace of the original exception.
                    throw e;
                }
            }
        }

        /// <summary>
        /// This method changes the prinicipal userId to newUserId of the key referenced from it's keyId
        /// </summary>
        /// <param name="keyId">The keyId of the public key to change</param>
        /// <param name="privateKeyPassword">The passphrase of the private key used to modify the public key</param>
        /// <param name="newUserId">The new primary userId</param>
        public void ChangePrimaryUserId(long keyId, String privateKeyPassword, String newUserId)
        {
            PgpPublicKeyRing pgpPubRing = FindPublicKeyRingByKeyId(keyId);
            if (pgpPubRing == null)
            {
                throw new WrongPublicKeyException("Unable to find the public keyring with id : " + keyId);
            }
            PgpPublicKey key = pgpPubRing.GetPublicKey();


            // The first user id returned by the key is taken as the current primary and replaced.
            // A key with no user ids gets the new id added instead.
            IEnumerator/*<string>*/ enumerator = key.GetUserIds().GetEnumerator();
            string firstUserId = null;
            if (enumerator.MoveNext())
            {
                firstUserId = (string)enumerator.Current;
            }

            if (firstUserId != null)
            {
                ChangeUserId(keyId, privateKeyPassword, firstUserId, newUserId);

            }
            else
            {
                AddUserId(keyId, privateKeyPassword, newUserId);
            }

        }

        /// <summary>
        /// This method deletes the private key represented by the userId
        /// </summary>
        /// <param name="userId">The userId of the private key</param>
        /// <returns><i>true</i>, or <i>false</i> if the operation was successfull</returns>
        public bool DeletePrivateKey(String userId)
        {

            ICollection /* <PgpSecretKeyRing> */ keys = FindSecretKeyRings(userId);
            bool success = false;

            // Only the first matching ring is removed, because of the break below, even when
            // several rings share the user id.
            foreach (PgpSecretKeyRing key in keys)
            {
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, key);
                // Besides the bundle, the ring must be detached from the key-map entry so that the
                // entry no longer reports a private key.
                DetachPrivateRing(key);
                this.RaiseLogFormatted("DELETE [private]", KeyPairInformation.KeyIdToHex(key.GetPublicKey().KeyId));
                success = true;
                break;
            }

            // The change event fires even when nothing was deleted.
            this.RaiseChanged(false);
            return success;
        }

        /// <summary>
        /// This method deletes the public key of the keypair
        /// </summary>
        /// <param name="userId">The userId to delete</param>
        /// <returns><i>true</i>, or <i>false</i> if the operation was successfull</returns>
        public bool DeletePublicKey(String userId)
        {
            ICollection/*<PgpPublicKeyRing>*/ keys = FindPublicKeyRings(userId);
            bool success = false;
            foreach (PgpPublicKeyRing key in keys)
            {
                if (!publicKeyBundle.Contains(key.GetPublicKey().KeyId))
                    continue;
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, key);
                RemovePublicRing(key);
                // The key-map entry is removed along with the ring, so trust and metadata for this
                // key are lost.
                KeyPairs.Remove(key.GetPublicKey().KeyId);

                
                this.RaiseLogFormatted("DELETE [public]", KeyPairInformation.KeyIdToHex(key.GetPublicKey().KeyId));
                long kids = key.GetPublicKey().KeyId;
                success = true;
                break;
            }

            this.RaiseChanged(false);

            return success;
        }

        /// <summary>
        /// This method deletes the private key of the keypair
        /// </summary>
        /// <param name="keyId">The id of the key</param>
        /// <returns><i>true</i>, or <i>false</i> if the operation was successfull</returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool success = false;

            PgpSecretKeyRing privRing = FindSecretKeyRing(keyId);

            if (privRing != null)
            {
                // As in the userId overload, the ring is also detached from the key-map entry.
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, privRing);
                DetachPrivateRing(privRing);
                this.RaiseLogFormatted("DELETE [private]", KeyPairInformation.KeyIdToHex(privRing.GetPublicKey().KeyId));
                success = true;
            }

            this.RaiseChanged(false);

            return success;
        }

        /// <summary>
        /// This method deletes the public key of the keypair
        /// </summary>
        /// <param name="keyId">The id of the key</param>
        /// <returns><i>true</i>, or <i>false</i> if the operation was successfull</returns>
        public bool DeletePublicKey(long keyId)
        {
            bool success = false;

            PgpPublicKeyRing pubRing = publicKeyBundle.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                RemovePublicRing(pubRing);
                KeyPairs.Remove(pubRing.GetPublicKey().KeyId);

                this.RaiseLogFormatted("DELETE [public]", KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));
                success = true;
            }

            this.RaiseChanged(false);

            return success;
        }

        /// <summary>
        /// This method deletes a <b>public/private</b> keypair
        /// </summary>
        /// <param name="keyId">The id of the keypair to delete</param>
        /// <returns><i>true</i>, or <i>false</i> if the operation was successfull</returns>
        public bool DeleteKeyPair(long keyId)
        {
            bool success = false;

            // The secret ring is looked up before the public ring is removed, so both lookups see
            // the original state.
            PgpSecretKeyRing privRing = FindSecretKeyRing(keyId);
            PgpPublicKeyRing pubRing = publicKeyBundle.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                RemovePublicRing(pubRing);
                KeyPairs.Remove(pubRing.GetPublicKey().KeyId);

                success = true;
            }
            if (privRing != null)
            {
                // The secret ring is removed from the bundle only, and its key-map entry was
                // already dropped with the public ring, if there was one.
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, privRing);
                success = true;
            }

            this.RaiseChanged(false);

            return success;
        }

        /// <summary>
        /// This method generates a new ECC-Key pair on the specified curve. If you do not specify
        /// a compression, hash and symmetric algorithm. Please make sure to use algorithms supported by
        /// your peers.
        /// Other parties may not be able to encrypt messages for this key pair if your insecure
        /// Algorithm selection causes the peers not to accept the public key.
        /// </summary>
        /// <param name="curve">The curve the key pair should be created on</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <returns>The id of the newly generated pair</returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {
            KeyPairInformation keyId = GenerateEccKeyPair(curve, userId, password,
                   new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },
                   new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },
                   new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128 });

            return keyId;
        }

        /// <summary>
        /// This method generates a new ECC-Key pair on the specified curve. If you do not specify
        /// a compression, hash and symmetric algorithm. Please make sure to use algorithms supported by
        /// your peers.
        /// Other parties may not be able to encrypt messages for this key pair if your insecure
        /// Algorithm selection causes the peers not to accept the public key.
        /// </summary>
        /// <param name="curve">The curve the key pair should be created on</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="validToDate">The date until which the key is valid</param>
        /// <returns>The id of the newly generated pair</returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, DateTime validToDate)
        {
            KeyPairInformation keyId = GenerateEccKeyPair(curve, userId, password,
                   new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },
                   new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },
                   new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128 }, validToDate);

            return keyId;
        }

        /// <summary>
        /// This method generates a new ECC-Key pair with the specified curve.
        /// It gives you the fine detail to specify <i>key size</i>, <i>authored domain(can be null)</i>,
        /// <i>key algorithm</i>, a <i>passphrase</i> and the <i>compression</i> and <i>hash algorithms</i>, as well as the 
        /// <i>cipher algorithms (adding support for them to your keys)</i>.
        /// </summary>
        /// <param name="curve">The curve the key pair should be generated on</param>
        /// <param name="userId">The primary userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Curves other than P384 and P521 fall back to 256 bits, without the check made in the
            // dated overload.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            // The key size alone selects the curve further down, so 256, 384 and 521 must match
            // P256, P384 and P521.
            KeyPairInformation keyId = GenerateKeyPair(keySize, userId, "ECDSA", password, CompressionAlgorithmsToString(compressionTypes), HashAlgorithmsToString(hashingAlgorithmTypes), CypherAlgorithmsToString(cipherTypes), 0);

            return keyId;
        }

        /// <summary>
        /// This method generates a new Key pair with the specified curve.
        /// It gives you the fine detail to specify <i>key type</i>, <i>key size</i>, <i>authored domain(can be null)</i>,
        /// <i>key algorithm</i>, a <i>passphrase</i> and the <i>compression</i> and <i>hash algorithms</i>, as well as the 
        /// <i>cipher algorithms (adding support for them to your keys)</i>.
        /// </summary>
        /// <param name="curve">The curve the key pair should be generated on</param>
        /// <param name="userId">The primary userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <param name="validToDate">The date until which the key is valid</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {


            int keySize = 256;

            if (EcCurve.P256.Equals(curve))
            {
                keySize = 256;
            }
            else if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            else
            {
                // Unlike the undated overload, an unknown curve is rejected here.
                throw new ArgumentException("Invalid curver type.", "sPcRvS");
            }
            // Expiration is rounded down to whole days. A date less than one day ahead gives 0,
            // which means the key never expires.
            TimeSpan expiration = validToDate.Subtract(DateTime.Now);
            KeyPairInformation keyId = GenerateKeyPair(keySize, userId, "ECDSA",
                    password, CompressionAlgorithmsToString(compressionTypes),
                    HashAlgorithmsToString(hashingAlgorithmTypes),
                    CypherAlgorithmsToString(cipherTypes), expiration.Days);

            return keyId;
        }

        /// <summary>
        /// This is a short <i>generate(using RSA algorithm)</i> method call, where you specify:
        /// the <i>key size</i>, the <i>userId</i> and the <i>password</i>
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (1024-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="validToDate">The date until which the key is valid</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            // A past date gives a negative day count, and how that is handled is left to
            // GenerateKeyPair's callees.
            TimeSpan expiration = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA.ToString(), password,
                    PgpConversionHelper.All_COMPRESSION, PgpConversionHelper.HASH_ALGORITHMS,
                    PgpConversionHelper.ALLOWED_SYMMETRIC_ALGORITHMS, expiration.Days);
        }

        /// <summary>
        /// Generates a new same key RSA pair
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (1024-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, "RSA", password,
                    PgpConversionHelper.All_COMPRESSION, PgpConversionHelper.HASH_ALGORITHMS,
                    PgpConversionHelper.ALLOWED_SYMMETRIC_ALGORITHMS, 0);
        }

        /// <summary>
        /// Generates a key pair using Elgamal algortihm for encryption and DSA for signing purposes
        /// </summary>
        /// <param name="keySize">The size of the key to generate. (1024-2048-4096)Elgamal requires that the strength of the elgamal encryption key is at least twice the strength of the signing key</param>
        /// <param name="userId">The userId to attach to the key</param>
        /// <param name="password">The password to protect the private key</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, "DSA/ELGAMAL", password,
                    PgpConversionHelper.All_COMPRESSION, PgpConversionHelper.HASH_ALGORITHMS,
                    PgpConversionHelper.ALLOWED_SYMMETRIC_ALGORITHMS, 0);
        }

        /// <summary>
        /// Generates a key pair using Elgamal algortihm for encryption and DSA for signing purposes
        /// </summary>
        /// <param name="keySize">The size of the key to generate. (1024-2048-4096)Elgamal requires that the strength of the elgamal encryption key is at least twice the strength of the signing key</param>
        /// <param name="userId">The userId to attach to the key</param>
        /// <param name="password">The password to protect the private key</param>
        /// <param name="validToDate">The date until which the key is valid</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            TimeSpan expiration = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, "DSA/ELGAMAL", password,
                    PgpConversionHelper.All_COMPRESSION, PgpConversionHelper.HASH_ALGORITHMS,
                    PgpConversionHelper.ALLOWED_SYMMETRIC_ALGORITHMS, expiration.Days);
        }

        /// <summary>
        /// This is a short <i>generateKeyPair</i> method call, where you specify:
        /// the <i>key size</i>, the <i>userId</i> and the <i>password</i>
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (1024-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, "RSA", password,
                    PgpConversionHelper.All_COMPRESSION, PgpConversionHelper.HASH_ALGORITHMS,
                    PgpConversionHelper.ALLOWED_SYMMETRIC_ALGORITHMS, 0);
        }

        /// <summary>
        /// This method generates a key pair for the given <i>userId</i>. It uses the given
        /// <i>pass phrase</i> to encrypt and secure the private key.
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (512-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="keyAlgorithm">The type of the algorithms to generate the keys</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes
            )
        {
            KeyPairInformation key = GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password,
                    CompressionAlgorithmsToString(compressionTypes), HashAlgorithmsToString(hashingAlgorithmTypes),
                    CypherAlgorithmsToString(cipherTypes), 0);
            return key;
        }

        /// <summary>
        /// This method generates a key pair for the given <i>userId</i>. It uses the given
        /// <i>pass phrase</i> to encrypt and secure the private key. 
        /// Please make sure to use algorithms supported by your peers, otherwhise other parties might not be 
        /// able to encrypt to your key this includes the compression used the algorithms used and the keyAlgorithm.
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (512-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="keyAlgorithm">The type of the algorithms to generate the keys</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <param name="validToDate">The date until which the key is valid</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes,
            DateTime validToDate)
        {
            TimeSpan expiration = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password,
                    CompressionAlgorithmsToString(compressionTypes), HashAlgorithmsToString(hashingAlgorithmTypes),
                    CypherAlgorithmsToString(cipherTypes), expiration.Days);
        }

        /// <summary>
        /// This is an advanced method for generating public/private keypair.
        /// It gives you the fine detail to specify <i>key size</i>, <i>authored domain(can be null)</i>,
        /// <i>key algorithm</i>, a <i>passphrase</i> and the <i>compression</i> and <i>hash algorithms</i>, as well as the 
        /// <i>cipher algorithms (adding support for them to your keys)</i>.
        ///  
        /// Please make sure to use algorithms supported by your peers, otherwhise other parties might not be 
        /// able to encrypt to your key this includes the compression/hash used and the symetric cipher.
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (512-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="keyAlgorithm">The type of the algorithms to generate the keys</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password,
            String compressionTypes, String hashingAlgorithmTypes, String cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0);
        }


        /// <summary>
        /// This is an advanced method for generating public/private keypair.
        /// It gives you the fine detail to specify <i>key size</i>, <i>key algorithm</i>, 
        /// a <i>passphrase</i> and the <i>compression</i> and <i>hash algorithms</i>, as well as the 
        /// - <i>cipher algorithms (adding support for them to your keys)</i>.
        /// 
        /// Please make sure to use algorithms supported by your peers, otherwhise other parties might not be 
        /// able to encrypt to your key this includes the compression/hash used and symmetric cipher.
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (512-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="keyAlgorithm">The type of the algorithms to generate the keys</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <param name="validToDate">The date until which the key is valid</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password,
            String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, DateTime validToDate)
        {
            TimeSpan expiration = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm, password,
                    compressionTypes, hashingAlgorithmTypes,
                    cipherTypes, expiration.Days);

        }

        /// <summary>
        /// This is an advanced method for generating public/private keypair.
        /// It gives you the fine detail to specify <i>key size</i>, <i>key algorithm</i>, 
        /// a <i>passphrase</i> and the <i>compression</i> and <i>hash algorithms</i>, as well as the 
        /// <i>cipher algorithms (adding support for them to your keys)</i>.
        /// 
        /// Please make sure to use algorithms supported by your peers, otherwhise other parties might not be 
        /// able to encrypt to your key this includes the compression/hash used and symmetric cipher.
        /// </summary>
        /// <param name="keySize">The size of the key to be used, assumed the default key algorithm RSA (1024-2048-4096) valid range is  512 .. 4096</param>
        /// <param name="userId">The userId to attach to it, identifying the key uniquelly.</param>
        /// <param name="keyAlgorithm">The type of the algorithms to generate the keys</param>
        /// <param name="password">The passphrase used to encrypt the private key. This should not be null.</param>
        /// <param name="compressionTypes">This is the configuration for the algorithm used to compress the message before applying any encryption algorithm.</param>
        /// <param name="hashingAlgorithmTypes">You can specify the <i>hashing algorithms</i> supported by your key. 
        /// This algorithms are used when verifying the authenticity of the messages</param>
        /// <param name="cipherTypes">You can specify the cipher(symetric encryption) algorithms supported by your key</param>
        /// <param name="expirationAfterDays">Number of days after which the key will be invalid. If not set or set to 0 the key will be valid until deleted</param>
        /// <returns>The generated key pair information</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password,
            String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, long expirationAfterDays)
        {
            this.RaiseLogFormatted("GENERATE", keyAlgorithm);
            this.RaiseLogFormatted("GENERATE", userId);
            this.RaiseLogKeyId("GENERATE", keySize);
            this.RaiseLogFormatted("GENERATE", cipherTypes);
            this.RaiseLogFormatted("GENERATE", hashingAlgorithmTypes);
            this.RaiseLogFormatted("GENERATE", compressionTypes);

            // allowExpiration, the key-encryption cipher and the key-flag options are instance
            // settings, so they apply to every key generated by this store.
            PgpKeyRingGenerator krgen = GenerateKeyRing(skipKeyFlags, keySize, userId, keyAlgorithm,
                    password, compressionTypes, hashingAlgorithmTypes, cipherTypes, allowExpiration, expirationAfterDays,
                    this.cipherAlgorithm, this.useDefaultKeyFlags);


            PgpSecretKeyRing secretKeys = krgen.GenerateSecretKeyRing();
            PgpPublicKeyRing pubKeys = krgen.GeneratePublicKeyRing();


            // Both bundles are immutable and are replaced by new instances that hold the rings.
            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, secretKeys);
            publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pubKeys);

            // Indexing creates the key-map entry that is read on the next line, so it must run
            // before the lookup.
            this.IndexPublicRing(pubKeys);

            KeyPairInformation info = (KeyPairInformation)KeyPairs[pubKeys.GetPublicKey().KeyId];
            info.PublicRing = pubKeys;
            info.PrivateRing = secretKeys;

            // The entry is stored again under the secret ring's primary key id, which is the same
            // id as the public ring's primary key.
            KeyPairs[secretKeys.GetPublicKey().KeyId] = info;

            //Setting the ownertrust always to ULTIMATE, because it is the user's own keyring
            SetTrust(secretKeys.GetPublicKey().KeyId, TrustLevel.Ultimate);

            this.RaiseChanged(false);

            return info;
        }

        /// <summary>
        /// Sets the trust value for the given keyId.
        /// </summary>
        /// <param name="keyId">The id of the key.</param>
        /// <param name="trustValue">The trust value to set.</param>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingByKeyId(keyId);
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            // TrustLevel 0 removes the trust packet instead of storing a zero value.
            if ((int)trustValue == 0)
            {
                publicKey.trustPk = null;
            }
            else
            {
                TrustPacket p = new TrustPacket((int)trustValue);
                publicKey.trustPk = p;
            }
            // The ring is rebuilt with remove and insert so that the changed trust packet reaches
            // a ring instance that UpdatePublicKeyRing can store.
            publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
            publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, publicKey);

            UpdatePublicKeyRing(publicKeyRing);
        }

        /// <summary>
        /// Sets the trust value for the given userId.
        /// </summary>
        /// <param name="userId">The userid of the key.</param>
        /// <param name="trustValue">The trust value to set.</param>
        public void SetTrust(String userId, TrustLevel trustValue)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(userId);
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            // Unlike the keyId overload, a zero level still writes a trust packet.
            TrustPacket p = new TrustPacket((int)trustValue);
            publicKey.trustPk = p;
            publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
            publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, publicKey);

            UpdatePublicKeyRing(publicKeyRing);
        }

        /// <summary>
        /// Indicates whether the given key has been trusted.
        /// Keys are trusted if their master public key or any
        /// subordinated public key has been trusted.
        /// </summary>
        /// <param name="keyId">The id of the public key to check for.</param>
        /// <returns>True, if the key has been trusted.</returns>
        [Obsolete("User IsVerified(keyId) instead", false)]
        public bool IsTrusted(long keyId)
        {
            return IsVerified(keyId);
        }


        /// <summary>
        /// Indicates whether the given key has been trusted.
        /// Keys are trusted if their master public key or any
        /// subordinated public key has been trusted.
        /// </summary>
        /// <param name="keyId">The id of the public key to check for.</param>
        /// <returns>True, if the key has been trusted.</returns>
        public bool IsVerified(long keyId)
        {
            // A depth of 0 is passed as the starting level of the check.
            return CheckTrusted(keyId, 0);
        }

        /// <summary>
        /// Gets the trust value of the given Userid.
        /// </summary>
        /// <param name="userId">the userId.</param>
        /// <returns>the trust value.</returns>
        public TrustLevel GetTrust(String userId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(userId);
            PgpPublicKey key = publicKeyRing.GetPublicKey();

            // Derived trust is returned whenever no owner trust is stored.
            return ComputeKeyTrust(key, 1);
        }

        /// <summary>
        /// Gets the trust value of the given keyId.
        /// </summary>
        /// <param name="keyId">the keyId.</param>
        /// <returns>the trust value.</returns>
        public TrustLevel GetTrust(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingByKeyId(keyId);
            // The key is looked up by id in the ring, so a subkey id gives that subkey's trust.
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey(keyId);

            return ComputeKeyTrust(publicKey, 1);
        }

        /// <summary>
        /// Gets the OWNER trust (as set in the keystore) of the given Userid.
        /// </summary>
        /// <param name="userId">the userId.</param>
        /// <returns>the trust value</returns>
        public TrustLevel GetOwnerTrust(String userId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(userId);
            PgpPublicKey key = publicKeyRing.GetPublicKey();

            return GetKeyTrust(key);
        }

        /// <summary>
        /// Gets the OWNER trust (as set in the keystore) of the given keyId.
        /// </summary>
        /// <param name="keyId">the keyId.</param>
        /// <returns>the trust value</returns>
        public TrustLevel GetOwnerTrust(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingByKeyId(keyId);

            return GetKeyTrust(publicKeyRing.GetPublicKey());
        }

        /// <summary>
        /// Gets the locally stored trust value of the given public key.
        /// The key is for internal use only.
        /// </summary>
        /// <param name="key">the pgp public key.</param>
        /// <returns>the locally stored trust value.</returns>
        private TrustLevel GetKeyTrust(PgpPublicKey key)
        {
            // This assumes every key has a key-map entry. A missing entry gives a null and throws.
            KeyPairInformation value = (KeyPairInformation)KeyPairs[key.KeyId];

            return value.Trust;
        }

        /// <summary>
        /// Gets the trust value of the given key.
        /// </summary>
        /// <param name="key">the pgp key.</param>
        /// <param name="depth">the current trust depth.</param>
        /// <returns>the trust value.</returns>
        private TrustLevel ComputeKeyTrust(PgpPublicKey key, int depth)
        {
            // Recursion guard: with maxTrustDepth at its default of 0, even the first call (depth
            // 1) returns Unknown, so no trust is computed until the depth is raised.
            if (depth > maxTrustDepth) return TrustLevel.Unknown;

            KeyPairInformation keyMeta = ((KeyPairInformation)KeyPairs[key.KeyId]);
            byte trustMetaDataValue = (byte)keyMeta.Trust;



            // An owner trust stored in the key map wins over anything derived from signatures. A
            // value of 0 means none was set, so the signature chain is walked instead.
            if (trustMetaDataValue > 0) return keyMeta.Trust;

            // Own keys count as Ultimate only when trustOwnKeys is on. Otherwise they are scored
            // through their certifications like any other key.
            if (keyMeta.HasPrivateKey && trustOwnKeys)
            {
                return TrustLevel.Ultimate;
            }

            TrustLevel trust = TrustLevel.Unknown;
            TrustLevel newTrust = TrustLevel.Unknown;

            foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                // Self-signatures are skipped: a key may not vouch for itself.
                if (signature.KeyId != key.KeyId)
                {
                    PgpSignatureSubpacketVector v = signature.GetHashedSubPackets();
                    if (v != null && v.HasSubpacket(SignatureSubpacketTag.TrustSig))
                    {
                        // A trust signature made by one of our own secret keys is decisive. Its
                        // amount is returned at once, and the remaining signatures are not
                        // checked.
                        if (secretKeyBundle.Contains(signature.KeyId))
                        {
                            Org.BouncyCastle.Bcpg.Sig.TrustSignature signeeTrust = (Org.BouncyCastle.Bcpg.Sig.TrustSignature)v.GetSubpacket(SignatureSubpacketTag.TrustSig);
                            return TrustFromAmount((byte)signeeTrust.TrustAmount);
                        }
                        else
                        {
                            // For a foreign signer, the signer's trust is resolved one level
                            // deeper, and the highest level seen so far is kept.
                            newTrust = ComputeKeyIdTrust(signature.KeyId, depth + 1);
                            //take the "best" TrustLevel
                            if ((byte)trust < (byte)newTrust) trust = newTrust;
                        }
                    }
                }
            }
            return trust;
        }

        /// <summary>
        /// Gets the trust value depending on the current depth and public key id.
        /// </summary>
        /// <param name="keyId">the id of the key.</param>
        /// <param name="depth">the current trust depth.</param>
        /// <returns>the trust value.</returns>
        private TrustLevel ComputeKeyIdTrust(long keyId, int depth)
        {
            // Same depth cap as in ComputeKeyTrust. Each hop adds one to depth, so a chain stops
            // after maxTrustDepth signers.
            if (depth > maxTrustDepth) return TrustLevel.Unknown;
            PgpPublicKeyRing ring = FindPublicKeyRingByKeyId(keyId);
            // A signer whose key is not in the store cannot add trust.
            if (ring == null) return TrustLevel.Unknown;


            PgpPublicKey key = ring.GetPublicKey();

            //Since the keyId belongs to the point of inquiry, we do not need to search the public keyring again
            //but can directly use the OWNERTRUST value set for this keyId
            if (depth == 1)
            {
                KeyPairInformation keyMeta = ((KeyPairInformation)KeyPairs[key.KeyId]);
                byte ownerTrustMetaDataValue = (byte)keyMeta.Trust;


                // At the first hop, a stored owner trust of 120 or more (Trusted or Ultimate in
                // the amount scale of TrustFromAmount) is used directly instead of walking
                // further.
                if (ownerTrustMetaDataValue >= 120) return keyMeta.Trust;
            }
            TrustLevel trust = TrustLevel.Unknown;
            TrustLevel newTrust = TrustLevel.Unknown;

            foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (signature.KeyId != key.KeyId)
                {
                    PgpSignatureSubpacketVector v = signature.GetHashedSubPackets();
                    // Signatures without hashed subpackets or without a trust-signature subpacket
                    // give a null here and are skipped below.
                    Org.BouncyCastle.Bcpg.SignatureSubpacket r = v != null ? v.GetSubpacket(SignatureSubpacketTag.TrustSig) : null;
                    Org.BouncyCastle.Bcpg.Sig.TrustSignature signeeTrust = (Org.BouncyCastle.Bcpg.Sig.TrustSignature)r;

                    // The trust signature's depth must reach the current hop. For example, a
                    // signature with depth 1 only counts when its issuer is one step from the
                    // queried key.
                    if (signeeTrust != null && signeeTrust.Depth >= depth)
                    {
                        if (secretKeyBundle.Contains(signature.KeyId))
                        {
                            if (signeeTrust.Depth >= depth)
                            {
                                newTrust = TrustFromAmount((byte)signeeTrust.TrustAmount);
                            }
                        }
                        else
                        {
                            // The deeper result for this signer is compared below, so the value
                            // returned is a running maximum over qualifying signatures.
                            newTrust = ComputeKeyIdTrust(signature.KeyId, depth + 1);
                        }
                        //Take the "best" TrustLevel
                        if ((byte)trust < (byte)newTrust) trust = newTrust;
                    }
                }
            }
            return trust;
        }

        /// <summary>
        /// Calculates the <i>TrustLevel</i> for a given byte-value.
        /// If the trust amount is 255, <code>Ultimate</code> is returned.
        /// If the trust amount is between 120 and 255, <code>Trusted</code> is returned.
        /// If the trust amount is between 60 and 120, <code>Marginal</code> is returned.
        /// Below 60, <code>Unknown</code> is returned.
        /// </summary>
        /// <param name="trustAmount">the value.</param>
        /// <returns>the trust level.</returns>
        private static TrustLevel TrustFromAmount(byte trustAmount)
        {
            // Amount bands: 0–59 Unknown, 60–119 Marginal, 120–254 Trusted, only 255 Ultimate. For
            // example, 120 gives Trusted and 254 still gives Trusted.
            if (trustAmount < 60) return TrustLevel.Unknown;
            if (trustAmount < 120) return TrustLevel.Marginal;
            if (trustAmount < 255) return TrustLevel.Trusted;
            return TrustLevel.Ultimate;
        }
    }
}
