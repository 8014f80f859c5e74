using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.Collections.Generic;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg.Sig;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Represents a OpenPGP standard KeyRing.
    /// </summary>
    public partial class KeyStore
    {
        /// <summary>
        /// Copies the signature while excluding one of its subpackets
        /// </summary>
        /// <param name="hashed"></param>
        /// <param name="toExclude"></param>
        /// <returns></returns>
        private PgpSignatureSubpacketGeneratorExtended CopySignatureExcluding(PgpSignatureSubpacketVector hashed, int toExclude)
        {
            PgpSignatureSubpacketGeneratorExtended procedureVariable0_ = new PgpSignatureSubpacketGeneratorExtended();
            // Each block copies one subpacket only if it is present and is not the excluded tag.
            // Empty, zero or null values count as absent and are not copied.
            if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder))
            {
                if (((int)SignatureSubpacketTag.Placeholder) != toExclude)
                {
                    System.Collections.IEnumerator enumerator = hashed.GetSubpackets(SignatureSubpacketTag.Placeholder).GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        SignatureSubpacket subpacket = (SignatureSubpacket)enumerator.Current;
                        procedureVariable0_.SetPlaceholder(false, subpacket.GetData());
                    }
                }
            }
            if (hashed.GetIssuerKeyId() != 0)
            {
                if (((int)SignatureSubpacketTag.IssuerKeyId) != toExclude)
                {
                    // The issuer key id is copied as critical, while every other copied subpacket
                    // is written as non-critical.
                    procedureVariable0_.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
                }
            }
            if (hashed.GetKeyFlags() > 0)
            {
                if (((int)SignatureSubpacketTag.KeyFlags) != toExclude)
                {
                    procedureVariable0_.SetKeyFlags(false, hashed.GetKeyFlags());
                }
            }
            if (hashed.GetNotationDataOccurences().Length != 0)
            {
                if (((int)SignatureSubpacketTag.NotationData) != toExclude)
                {
                    // Every occurrence is kept, because notation data may appear more than once
                    // and each one keeps its own critical and human-readable flags.
                    for (int i = 0; i < hashed.GetNotationDataOccurences().Length; i++)
                    {
                        NotationData data = hashed.GetNotationDataOccurences()[i];
                        procedureVariable0_.SetNotationData(data.IsCritical(), data.IsHumanReadable, data.GetNotationName(), data.GetNotationValue());
                    }
                }
            }
            if (hashed.GetPreferredCompressionAlgorithms() != null)
            {
                if (((int)SignatureSubpacketTag.PreferredCompressionAlgorithms) != toExclude)
                {
                    procedureVariable0_.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
                }
            }
            if (hashed.GetPreferredHashAlgorithms() != null)
            {
                if (((int)SignatureSubpacketTag.PreferredHashAlgorithms) != toExclude)
                {
                    procedureVariable0_.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
                }
            }
            if (hashed.GetPreferredSymmetricAlgorithms() != null)
            {
                if (((int)SignatureSubpacketTag.PreferredSymmetricAlgorithms) != toExclude)
                {
                    procedureVariable0_.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
                }
            }
            // The creation time has no presence check and is always copied unless it is the
            // excluded tag, because a signature needs one.
            if (((int)SignatureSubpacketTag.CreationTime) != toExclude)
            {
                procedureVariable0_.SetSignatureCreationTime(false, hashed.GetSignatureCreationTime());
            }
            if (hashed.GetSignatureExpirationTime() > 0)
            {
                if (((int)SignatureSubpacketTag.ExpireTime) != toExclude)
                {
                    procedureVariable0_.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
                }
            }
            if (hashed.GetSignerUserId() != null)
            {
                if (((int)SignatureSubpacketTag.SignerUserId) != toExclude)
                {
                    procedureVariable0_.SetSignerUserId(false, hashed.GetSignerUserId());
                }
            }
            if (hashed.IsPrimaryUserId())
            {
                if (((int)SignatureSubpacketTag.PrimaryUserId) != toExclude)
                {
                    // The flag is written as true only when the source was true; a false primary
                    // flag is not copied.
                    procedureVariable0_.SetPrimaryUserId(false, true);
                }
            }
            if (hashed.GetKeyExpirationTime() > 0)
            {
                if (((int)SignatureSubpacketTag.KeyExpireTime) != toExclude)
                {
                    procedureVariable0_.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
                }
            }
            return procedureVariable0_;
        }


        /// <summary>
        /// Generates Direct Key Signature to set the expiration time.
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="password"></param>
        /// <param name="validSeconds">The number of seconds that the key is valid. 
        /// Please use '-1' for valid forever</param>
        /// <returns></returns>
        private KeyPairInformation ChangeKeyExpirationTime(PgpPublicKeyRing pubRing, long keyId, string privateKeyPassword,
            double validSeconds /* seconds from now */)
        {
            PgpPublicKey primaryKey = null;
            primaryKey = pubRing.GetPublicKey(keyId);

            // The secret ring is looked up by the primary key's id, so a subkey id passed in still
            // resolves to its owning ring.
            PgpSecretKeyRing singValuesRing = GetSecretKeyRing(primaryKey.KeyId);
            if (singValuesRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }

            System.Collections.IEnumerator signatures = primaryKey.GetSignatures().GetEnumerator();
            while (signatures.MoveNext())
            {
                PgpSignature signature = (PgpSignature)signatures.Current;
                if (signature.HasSubpackets)
                {
                    PgpSignatureSubpacketVector hashedSubPackets = signature.GetHashedSubPackets();
                    // Only a signature carrying key flags is treated as the self-signature to
                    // rewrite. The first such signature is replaced and the method returns; if
                    // none is found it returns null.
                    if (hashedSubPackets != null && hashedSubPackets.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {

                        // Every hashed subpacket the copy understands is kept except the key
                        // expiration, so the new self-signature carries the old preferences and
                        // flags. Subpackets the copy does not handle are dropped.
                        PgpSignatureSubpacketGeneratorExtended includeSubpacketGenerator =
                            CopySignatureExcluding(hashedSubPackets, (int)SignatureSubpacketTag.KeyExpireTime);

                        // When validSeconds is zero or negative no expiration subpacket is
                        // written, and because the old one was excluded from the copy, the key no
                        // longer expires.
                        if (validSeconds > 0)
                        {
                            // An - 1 value means packet is not set, and this means the key will never expire
                            // The time from the key's creation can be set for the key's expiration time
                            TimeSpan diff = (DateTime.Now.Subtract(primaryKey.CreationTime));
                            // The expiration subpacket counts seconds from key creation, not from
                            // now, so the key's age is added. Example: a key created 100 days ago
                            // that should last 30 more days gets 130 days, which is 11,232,000
                            // seconds. The cast to int overflows beyond about 68 years.
                            includeSubpacketGenerator.SetKeyExpirationTime(false, (int)(diff.TotalSeconds + validSeconds));
                        }

                        PgpSignatureSubpacketVector newSignatureVector = includeSubpacketGenerator.Generate();
                        PgpSignatureGenerator generator = new PgpSignatureGenerator(signature.KeyAlgorithm, signature.HashAlgorithm);

                        // The old certification must come off before the new one is added,
                        // otherwise both would stay on the key with different expiry times.
                        PgpPublicKey modifiedKey = PgpPublicKey.RemoveCertification(primaryKey, signature);

                        generator.InitSign(signature.SignatureType, BaseLib.ExtractPrivateKey(singValuesRing.GetSecretKey(), privateKeyPassword));
                        generator.SetHashedSubpackets(newSignatureVector);
                        generator.SetUnhashedSubpackets(signature.GetUnhashedSubPackets());

                        PgpSignature updatedSignature = null; // the direct key signature
                        // A signature marked as primary user ID, or a user ID certification, is
                        // rebuilt as a certification over the user ID it certified (else the first
                        // user ID). Any other signature is rebuilt as a certification over the key
                        // itself.
                        if (hashedSubPackets.IsPrimaryUserId() || signature.IsCertification())
                        {
                            string uid = null;
                            System.Collections.IEnumerator enume = primaryKey.GetUserIds().GetEnumerator();
                            if (enume.MoveNext())
                            {
                                uid = (string)enume.Current;
                            }
                            foreach (string id in primaryKey.GetUserIds())
                            {
                                foreach (PgpSignature idSig in primaryKey.GetSignaturesForId(id))
                                {
                                    if (idSig == signature) uid = id;
                                }
                            }
                            updatedSignature = generator.GenerateCertification(uid, modifiedKey);
                            modifiedKey = PgpPublicKey.AddCertification(modifiedKey, uid, updatedSignature);
                        }
                        else
                        {
                            updatedSignature = generator.GenerateCertification(pubRing.GetPublicKey(), modifiedKey);
                            modifiedKey = PgpPublicKey.AddCertification(modifiedKey, updatedSignature);
                        }

                        // The ring is rebuilt by removing the old primary key and inserting the
                        // changed one, because the ring objects are immutable and Remove/Insert
                        // return new rings.
                        pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, primaryKey);
                        pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, modifiedKey);
                        ReplacePublicKeyRing(pubRing);//public ring
                        // Assumes ReplacePublicKeyRing has refreshed the keys table for this key
                        // id; the cast fails if there is no entry.
                        return (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
                    }
                }
            }


            return null;
        }

        public void ChangeKeyKEKCypher(string userId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing signValuesRing = FindSecretKeyRing(userId);
            ChangeKeyKEKCypher(signValuesRing.GetSecretKey().KeyId, privateKeyPassword, newKEKCypher);
        }

        /// <summary>
        /// Changes the KEK Cyphering algorithm used to protect the private key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="newKEKCypher"></param>
        public void ChangeKeyKEKCypher(long keyId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing signValuesRing = FindSecretKeyRing(keyId);

            try
            {
                // The same password is passed as both old and new, so the passphrase stays as it
                // is and only the symmetric algorithm protecting the private keys is replaced. A
                // null password is treated as an empty one on both sides.
                signValuesRing = PgpSecretKeyRing.CopyWithNewPassword(signValuesRing, privateKeyPassword != null ? privateKeyPassword.ToCharArray() : "".ToCharArray(), privateKeyPassword != null ? privateKeyPassword.ToCharArray() : "".ToCharArray(), BaseLib.ParseSymmetricAlgorithm(newKEKCypher.ToString()), new SecureRandom());

                ReplaceSecretKeyRing(signValuesRing);
            }
            catch (PgpException e)
            {
                // BouncyCastle signals a wrong passphrase only through the exception text, so a
                // bad old password is recognised by this message prefix; any other PgpException is
                // rethrown unchanged.
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException("The provided old password is incorrect.", e);
                }
                throw e;
            }
        }

        /// <summary>
        /// Changes the primary UserId on the key pair
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="newUserId"></param>
        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            // The first user id on the primary key is treated as the current primary. A key with
            // no user ids gets the new one added instead of replaced.
            System.Collections.IEnumerator userIds = pubRing.GetPublicKey().GetUserIds().GetEnumerator();
            string primaryUserId = null;
            if (userIds.MoveNext())
            {
                primaryUserId = (string)userIds.Current;
            }
            if (primaryUserId != null)
            {
                ChangeUserId(keyId, privateKeyPassword, primaryUserId, newUserId);
            }
            else
            {
                AddUserId(keyId, privateKeyPassword, newUserId);
            }
        }

        /// <summary>
        /// Deletes a Secret Key Ring. Please use this method with extra care cause this will
        /// erase every subkey. As a result you may have a public subkeys without a private key.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload()]
        public bool DeletePrivateKey(string userId)
        {
            System.Collections.ICollection entries = GetSecretKeyRingCollection(userId);
            bool success = false;

            // Only the first matching ring is removed, even if the user id matches more than one.
            System.Collections.IEnumerator it = ((System.Collections.IEnumerable)entries).GetEnumerator();
            while (it.MoveNext())
            {
                PgpSecretKeyRing srk = (PgpSecretKeyRing)it.Current;
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, srk);
                On_RemoveSecretRing(srk);
                Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(srk.GetPublicKey().KeyId));
                success = true;
                break;  // should be single Ring in collection
            }

            // The store is saved even when nothing was deleted, so the return value is the only
            // signal of a match.
            Save(false);
            return success;
        }

        /// <summary>
        /// Deletes a Public Key Ring. Please use this method with extra care. This method may
        /// create RAW key pairs (where the public key is there, but there is private key counterpart)
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload()]
        public bool DeletePublicKey(string userId)
        {
            System.Collections.IEnumerator it = GetPublicKeyRingCollection(userId).GetEnumerator();
            bool success = false;

            while (it.MoveNext())
            {
                PgpPublicKeyRing pkr = (PgpPublicKeyRing)it.Current;
                if (!pubCollection.Contains(pkr.GetPublicKey().KeyId))
                    continue;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pkr);
                On_RemovePublicRing(pkr);

                // The cached key information is dropped together with the public ring. Without
                // this, lookups by key id would still find the deleted key.
                keys.Remove(pkr.GetPublicKey().KeyId);
                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(pkr.GetPublicKey().KeyId));
                success = true;
                break;
            }
            Save(false);
            return success;
        }

        public bool DeletePrivateKey(long keyId)
        {
            bool success = false;
            PgpSecretKeyRing skr = GetSecretKeyRing(keyId);
            if (skr != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, skr);
                On_RemoveSecretRing(skr);
                Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(skr.GetPublicKey().KeyId));
                success = true;
            }
            Save(false);
            return success;
        }

        public bool DeletePublicKey(long keyId)
        {
            bool success = false;
            PgpPublicKeyRing skr = pubCollection.GetPublicKeyRing(keyId);
            if (skr != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, skr);
                On_RemovePublicRing(skr);

                keys.Remove(skr.GetPublicKey().KeyId);
                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(skr.GetPublicKey().KeyId));
                success = true;
            }
            Save(false);
            return success;
        }

        public Boolean DeleteKeyPair(long keyId)
        {
            Boolean ret = false;

            PgpSecretKeyRing skr = GetSecretKeyRing(keyId);

            // Both rings are looked up before either is removed, so the pair is deleted even
            // though the public ring goes first. The method returns true if either ring existed.
            PgpPublicKeyRing pkr = pubCollection.GetPublicKeyRing(keyId);
            if (pkr != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pkr);
                On_RemovePublicRing(pkr);

                keys.Remove(pkr.GetPublicKey().KeyId);
                ret = true;
            }

            if (skr != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, skr);
                ret = true;
            }
            Save(false);
            return ret;
        }

        /// <summary>
        /// Generates ECC key pair. Usually should be used in combination with EcCurve.P256
        /// as it's the default (and the most common) for OpenPGP.
        /// </summary>
        /// <param name="curve">Please use EcCurve.P256, EcCurve.P384 or EcCurve.P521</param>
        /// <param name="userId">The first, primary User ID</param>
        /// <param name="password">The password of the new key pair. It will be used to protect the private key</param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {
            return GenerateEccKeyPair(curve, userId, password,
                 new CompressionAlgorithm[]{
                     CompressionAlgorithm.ZIP,
                     CompressionAlgorithm.BZIP2,
                     CompressionAlgorithm.ZLIB,
                     CompressionAlgorithm.UNCOMPRESSED,
                 },
                    new HashAlgorithm[]{
                        HashAlgorithm.SHA256, 
                        HashAlgorithm.SHA384, 
                        HashAlgorithm.SHA512, 
                        HashAlgorithm.SHA224,
                    },
                     new CypherAlgorithm[]{
                         CypherAlgorithm.AES_256,
                         CypherAlgorithm.AES_192,
                         CypherAlgorithm.AES_128,
                     }
                );
        }

        /// <summary>
        /// Generates ECC key pair.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, DateTime validToDate)
        {
            return GenerateEccKeyPair(curve, userId, password,
                 new CompressionAlgorithm[]{
                     CompressionAlgorithm.ZIP,
                     CompressionAlgorithm.BZIP2,
                     CompressionAlgorithm.ZLIB,
                     CompressionAlgorithm.UNCOMPRESSED,
                 },
                    new HashAlgorithm[]{
                        HashAlgorithm.SHA256, 
                        HashAlgorithm.SHA384, 
                        HashAlgorithm.SHA512, 
                        HashAlgorithm.SHA224,
                    },
                     new CypherAlgorithm[]{
                         CypherAlgorithm.AES_256,
                         CypherAlgorithm.AES_192,
                         CypherAlgorithm.AES_128,
                     },
                     validToDate
                );
        }

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
                                           CompressionAlgorithm[] compressionTypes,
                                           HashAlgorithm[] hashingAlgorithmTypes,
                                           CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 or P521 falls back to 256 bits. The overload that takes a
            // date rejects unknown curves instead.
            int curveSize = 256;
            if (EcCurve.P384.Equals(curve))
            {
                curveSize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                curveSize = 521;
            }
            return GenerateKeyPair(curveSize, userId, EC, password, ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                      ToString(cipherTypes), /* expirationAfterDays */ 0);
        }

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
                                           CompressionAlgorithm[] compressionTypes,
                                           HashAlgorithm[] hashingAlgorithmTypes,
                                           CypherAlgorithm[] cipherTypes,
                                           DateTime validToDate)
        {
            int curveSize = 256;
            if (EcCurve.P256.Equals(curve))
            {
                curveSize = 256;
            }
            else if (EcCurve.P384.Equals(curve))
            {
                curveSize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                curveSize = 521;
            }
            else
            {
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "curve");
            }

            // Only whole days are kept, so a date less than 24 hours ahead gives 0. Zero later
            // means the key never expires, and a past date gives a negative count.
            TimeSpan time = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(curveSize, userId, EC, password, ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                   ToString(cipherTypes), time.Days);

        }



        /// <summary>
        /// Generates RSA key pair valid to given date
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            TimeSpan time = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                    "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", time.Days);
        }


        /// <summary>
        /// Generates RSA key pair
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                    "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH",
                    0 /* expire after days*/);
        }

        /// <summary>
        /// Generates ELGAMAL key pair.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH",
                0 /* expire after days*/);
        }

        /// <summary>
        /// Generates ELGAMAL key pair valid to given date.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            TimeSpan time = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH",
                time.Days /* expire after days*/);
        }






        /// <summary>
        /// Generates key pair
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, RSA, password, "BZIP2, ZLIB, ZIP, UNCOMPRESSED",
                    "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH",
                    0 /* expireAfterDays */);
        }

        public KeyPairInformation GenerateKeyPair(int keySize, String userId,
                                           KeyAlgorithm keyAlgorithm,
                                           String password, CompressionAlgorithm[] compressionTypes,
                                           HashAlgorithm[] hashingAlgorithmTypes,
                                           CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                    ToString(cipherTypes), 0 /* expireAfterDays */);
        }


        /// <summary>
        /// Generates key pair 
        /// </summary>
        /// <param name="keySize">key size in bits</param>
        /// <param name="userId">user ID with the form Full Name <sample@example.com> </param>
        /// <param name="keyAlgorithm">Use ELGAMAL or RSA</param>
        /// <param name="password">password used to protect the private key</param>
        /// <param name="compressionTypes">preferred compression algorithm(s)</param>
        /// <param name="hashingAlgorithmTypes">preferred hash algorithm(s)</param>
        /// <param name="cipherTypes">preferred cipher algorithm(s)</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId,
                                           String keyAlgorithm,
                                           String password, String compressionTypes,
                                           String hashingAlgorithmTypes,
                                           String cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0 /* expireAfterDays */);
        }

        /// <summary>
        /// Generates key pair 
        /// </summary>
        /// <param name="keySize">key size in bits</param>
        /// <param name="userId">user ID with the form Full Name <sample@example.com> </param>
        /// <param name="keyAlgorithm">Use ELGAMAL or RSA</param>
        /// <param name="password">password used to protect the private key</param>
        /// <param name="compressionTypes">preferred compression algorithm(s)</param>
        /// <param name="hashingAlgorithmTypes">preferred hash algorithm(s)</param>
        /// <param name="cipherTypes">preferred cipher algorithm(s)</param>
        /// <param name="validToDate">The valid day after creation</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId,
                                           KeyAlgorithm keyAlgorithm,
                                           String password, CompressionAlgorithm[] compressionTypes,
                                           HashAlgorithm[] hashingAlgorithmTypes,
                                           CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            TimeSpan time = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                    ToString(cipherTypes), time.Days);
        }

        /// <summary>
        /// Generates key pair 
        /// </summary>
        /// <param name="keySize">key size in bits</param>
        /// <param name="userId">user ID with the form Full Name <sample@example.com> </param>
        /// <param name="keyAlgorithm">Use ELGAMAL or RSA</param>
        /// <param name="password">password used to protect the private key</param>
        /// <param name="compressionTypes">preferred compression algorithm(s)</param>
        /// <param name="hashingAlgorithmTypes">preferred hash algorithm(s)</param>
        /// <param name="cipherTypes">preferred cipher algorithm(s)</param>
        /// <param name="expirationAfterDays">expiration of the key pair.Zero - never expires.</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId,
                                           String keyAlgorithm,
                                           String password, String compressionTypes,
                                           String hashingAlgorithmTypes,
                                           String cipherTypes, long expirationAfterDays)
        {

            Debug("Generating {0} OpenPGP key pair.", keyAlgorithm);
            Debug("Primary User Id is {0}", userId);
            Debug("Key size is {0} bits", keySize);
            Debug("Preferred cipher algorithms are {0}", cipherTypes);
            Debug("Preferred hash algorithms are {0}", hashingAlgorithmTypes);
            Debug("Preferred compression algorithms are {0}", compressionTypes);

            PgpKeyRingGenerator keyRingGen =
                    CreateKeyRingGenerator(
                            pgp6Compatible,
                            keySize, userId,
                            keyAlgorithm, password,
                            compressionTypes,
                            hashingAlgorithmTypes,
                            cipherTypes,
                            useUtcDate,
                            expirationAfterDays,
                            kekCypher,
                            force2048bitDSA
                            );

            // The secret ring is created first, and the public ring comes from the same generator,
            // so both describe the same key material.
            PgpSecretKeyRing secretKeyRing = keyRingGen.GenerateSecretKeyRing();

            PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();

            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secretKeyRing);
            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, publicKeyRing);
            // This is expected to create the keys entry for the new key; the lookup just below
            // casts it without a null check.
            On_AddPublicKey(publicKeyRing);

            KeyPairInformation pairInfo = (KeyPairInformation)keys[publicKeyRing.GetPublicKey().KeyId];
            pairInfo.PublicRing = publicKeyRing;
            pairInfo.PrivateRing = secretKeyRing;
            // The pair information is written back under the key id so later lookups see both
            // rings.
            keys[secretKeyRing.GetPublicKey().KeyId] = pairInfo;

            // A freshly generated key is given ultimate owner trust before the store is saved, so
            // the saved state already has that trust.
            SetTrust(secretKeyRing.GetPublicKey().KeyId, TrustLevel.Ultimate);

            Save(false);

            return pairInfo;
        }

        ///<summary>
        ///Sets the owner trust as defined in the Trust... constants.
        ///</summary>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {

            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            // A trust value of zero removes the trust packet instead of storing a zero. The user
            // id overload below always writes a packet, even for zero.
            if (((int)trustValue) == 0)
            {
                // Remove trust.
                pubKey.trustPk = null;
            }
            else
            {
                TrustPacket trustPk = new TrustPacket((int)trustValue);
                pubKey.trustPk = trustPk;
            }
            // Remove and reinsert are needed because the ring is immutable and must be rebuilt
            // with the changed key.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            ReplacePublicKeyRing(pubRing);


        }


        /// <summary>
        /// Sets the owner trust as defined in the Trust... constants.
        /// </summary>
        /// <param name="userId">Exact match for a user id</param>
        /// <param name="trustValue"></param>
        [Windows.Foundation.Metadata.DefaultOverload()]
        public void SetTrust(String userId, TrustLevel trustValue)
        {

            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            TrustPacket trustPk = new TrustPacket((int)trustValue);
            pubKey.trustPk = trustPk;
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            ReplacePublicKeyRing(pubRing);
        }


        [Obsolete("User IsVerified(keyId) instead")]
        public bool IsTrusted(long keyId)
        {
            return IsVerified(keyId);
        }

        public bool IsVerified(long keyId)
        {
            return IsVerified(keyId, 0);
        }

        /// <summary>
        /// Gets the User's owner Trust
        /// </summary>
        /// <param name="userId">Exact match for a user id</param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload()]
        public TrustLevel GetTrust(String userId)
        {
            PgpPublicKey pubKey = FindPublicKeyRing(userId).GetPublicKey();
            return GetTrust(pubKey, 1);
        }

        /// <summary>
        /// Gets the User's owner Trust
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public TrustLevel GetTrust(long keyId)
        {
            PgpPublicKey pubKey = FindPublicKeyRing(keyId).GetPublicKey(keyId);
            return GetTrust(pubKey, 1);
        }

        [Windows.Foundation.Metadata.DefaultOverload()]
        public TrustLevel GetOwnerTrust(String userId)
        {
            PgpPublicKey pubKey = FindPublicKeyRing(userId).GetPublicKey();
            return GetOwnerTrust(pubKey);
        }

        public TrustLevel GetOwnerTrust(long keyId)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            return GetOwnerTrust(pubRing.GetPublicKey());
        }

        private TrustLevel GetOwnerTrust(PgpPublicKey pubKey)
        {
            return ((KeyPairInformation)keys[pubKey.KeyId]).Trust;
        }

        /// <summary>
        /// This returns the owner trust of a key, using the first trust source it finds in order:
        /// an explicitly set trust, then a private key held in this store if that setting is on,
        /// then trust signatures from other keys. Depth stops recursion through introducer chains
        /// at maxTrustDepthCheck.
        /// </summary>
        private TrustLevel GetTrust(PgpPublicKey pubKey, int depth)
        {
            // if the depth is greater than we accept then exit.
            // this has to do with infinit recursion
            if (depth > maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }

            KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
            if (((int)info.Trust) > 0)
                return info.Trust; /* explicetley set trust */


            // check if the private key is for the current key .. then that's the max trust.
            if (info.HasPrivateKey && treatPrivateKeysAsTrusted)
                return TrustLevel.Ultimate;

            TrustLevel maxTrust = TrustLevel.Unknown;
            TrustLevel currentTrust = TrustLevel.Unknown;
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                // Self-signatures are skipped, and a certification counts only if its signer is
                // known and it verifies.
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(pubKey, sig))
                {
                    PgpSignatureSubpacketVector signatureSubpacketVector = sig.GetHashedSubPackets();
                    if (signatureSubpacketVector != null &&
                            signatureSubpacketVector.HasSubpacket(SignatureSubpacketTag.TrustSig))
                    {
                        // A trust signature made by one of our own secret keys decides the result
                        // at once, using its trust amount. A trust signature from someone else
                        // only adds trust through that signer's own introducer chain.
                        if (secCollection.Contains(sig.KeyId))
                        {
                            TrustSignature ts = (TrustSignature)signatureSubpacketVector.
                                    GetSubpacket(SignatureSubpacketTag.TrustSig);
                            return TrustFromByte((byte)ts.TrustAmount);
                        }

                        currentTrust = GetTrustedIntroducerTrust(sig.KeyId, depth + 1);
                        if (maxTrust < currentTrust)
                            maxTrust = currentTrust;
                    }
                }
            }

            return maxTrust;

        }

        /// <summary>
        /// This method is used to locate introducers. This is a recursive method so
        /// be carefull as to not get into infinit loops.
        /// 
        /// Check if the title is present.. if it is, and the depth is with in bounds,
        /// we then see if it is signed by the key of the keyid passed. If it is we
        /// then check the next level of trust to see if the key ID signing the key
        /// in question is trusted. If it isn't trusted we try and see the next
        /// title sig depth we are allowed (one step closer to the root)
        /// we keep moving the depth back until either it's trusted or we have
        /// hit the end of the chain. .. if we reach the end of the chain then it
        /// isn't trusted.
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        private TrustLevel GetTrustedIntroducerTrust(long keyId, int depth)
        {
            // test for the bounds of the recursive function
            if (depth > maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }

            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing == null)
                return TrustLevel.Unknown;

            PgpPublicKey pubKey = pubRing.GetPublicKey();
            // Only at depth 1 does an explicitly set trust of Trusted or higher end the chain.
            // Deeper levels must be reached through trust signatures.
            if (depth == 1)
            {
                // The root of the chain will be always us (the key store owner)
                KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];
                if (((long)info.Trust) >= ((long)TrustLevel.Trusted))
                    return info.Trust; /* explicetley set trust */
            }

            TrustLevel maxTrust = TrustLevel.Unknown;
            TrustLevel currentTrust = TrustLevel.Unknown;

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(pubKey, sig))
                {

                    TrustSignature ts = (TrustSignature)sig.GetHashedSubPackets().
                            GetSubpacket(SignatureSubpacketTag.TrustSig);

                    // A trust signature counts only if its depth reaches the current chain level.
                    // Example: a signature with depth 1 vouches at level 1 but not at level 2.
                    if (ts != null && ts.Depth >= depth)
                    {
                        if (secCollection.Contains(sig.KeyId))
                        {
                            //We're done,
                            if (ts.Depth >= depth)
                                currentTrust = TrustFromByte((byte)ts.TrustAmount);
                        }
                        else
                        {
                            currentTrust = GetTrustedIntroducerTrust(sig.KeyId, depth + 1);
                        }

                        if (maxTrust < currentTrust)
                            maxTrust = currentTrust;
                    }
                }
            }

            // sums up the highest trust that is at the line(s) wich sign this key

            return maxTrust;

        }




        /// <summary>
        /// Converts a trust signature amount into a trust level. Example: 60 to 119 is Marginal,
        /// 120 to 254 is Trusted, and only 255 is Ultimate.
        /// </summary>
        private static TrustLevel TrustFromByte(byte trust)
        {
            // if the amount is less then TrustPartial then it
            // isn't enough to be the title for another key
            if (trust < 60)
                return TrustLevel.Unknown;

            // if the amount is more than TrustPartial but less that TrustComplete
            // then the keys machine trust relationships. (uses partial trust)
            if (trust < 120)
                return TrustLevel.Marginal;

            // if the trust level is greater than TrustComplete then there is a
            // complete trust relationship between the keys.
            if (trust < 255)
                return TrustLevel.Trusted;

            // if they are at 255 then we have an ultimate trust level.
            return TrustLevel.Ultimate; /* internal only */
        }

        /// <summary>
        /// A key is valid if its owner trust is high enough, if it is signed by us, if it has one
        /// certification from a trusted introducer, or if it has enough certifications from
        /// marginal introducers. The marginal count is shared across all three certification types.
        /// </summary>
        private bool IsVerified(long keyId, int depth)
        {
            // The lookup runs before the depth check, so a key id that is not in the store fails
            // here even when the depth limit would have returned false.
            PgpPublicKey pubKey = FindPublicKeyRing(keyId).GetPublicKey(keyId);

            if (depth > maxTrustDepthCheck)
            {
                return false;
            }

            KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];

            if (((int)info.Trust) >= ((int)TrustLevel.Trusted))
                return true; /* explicetley set trust */

            if (IsTrustedByUs(pubKey))
                return true;

            int marginal = 0;
            HashSet<long> countedMarginals = new HashSet<long>();

            // check the default certifications
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(pubKey, sig))
                {
                    if (IsTrustedIntroducer(sig.KeyId, 1))
                    {
                        return true;	// yes we know the fingerprint directly
                    }
                    if (IsMarginalIntroducer(sig.KeyId) && countedMarginals.Add(sig.KeyId))
                    {
                        marginal++;	// someone who needs 3 sigs for validation
                    }
                    // This is checked after every certification, so validity returns as soon as
                    // the threshold is reached without scanning the rest.
                    if (marginal >= marginalsNeeded)
                    {
                        return true;
                    }
                }
            }



            // check the casual certifications
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.CasualCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(pubKey, sig))
                {
                    if (IsTrustedIntroducer(sig.KeyId, 1))
                    {
                        return true;	// yes we know the fingerprint directly
                    }
                    if (IsMarginalIntroducer(sig.KeyId) && countedMarginals.Add(sig.KeyId))
                    {
                        marginal++;	// someone who needs 3 sigs for validation
                    }
                    if (marginal >= marginalsNeeded)
                    {
                        return true;
                    }
                }
            }

            // check the positive certifications
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.PositiveCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(pubKey, sig))
                {
                    if (IsTrustedIntroducer(sig.KeyId, 1))
                    {
                        return true;	// yes we know the fingerprint directly
                    }
                    if (IsMarginalIntroducer(sig.KeyId) && countedMarginals.Add(sig.KeyId))
                    {
                        marginal++;	// someone who needs 3 sigs for validation
                    }
                    if (marginal >= marginalsNeeded)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A certification is checked against the user id it is attached to, found by identity,
        /// because VerifyCertification needs that user id. The signer may come from the public or
        /// the secret bundle.
        /// </summary>
        private bool IsValidCertification(PgpPublicKey pubKey, PgpSignature sig)
        {
            try
            {
                PgpPublicKey signer = pubCollection.GetPublicKey(sig.KeyId);
                if (signer == null)
                {
                    PgpSecretKey secretKey = secCollection.GetSecretKey(sig.KeyId);
                    if (secretKey != null)
                        signer = secretKey.PublicKey;
                }
                if (signer == null)
                    return false;

                foreach (string uid in pubKey.GetUserIds())
                {
                    foreach (PgpSignature s in pubKey.GetSignaturesForId(uid))
                    {
                        if (ReferenceEquals(s, sig))
                        {
                            sig.InitVerify(signer);
                            return sig.VerifyCertification(uid, pubKey);
                        }
                    }
                }
            }
            catch (PgpException)
            {
                // Verification errors count as an invalid certification instead of stopping the
                // trust walk.
                return false;
            }
            // A signature that is not attached to any user id, such as a direct key signature,
            // never counts as valid here.
            return false;
        }

        private Boolean IsMarginalIntroducer(long keyId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);

            if (pubRing == null)
                return false;

            PgpPublicKey pubKey = pubRing.GetPublicKey();
            // Marginal status comes only from explicitly set owner trust at Marginal or higher,
            // not from trust signatures.
            if (((int)((KeyPairInformation)keys[pubKey.KeyId]).Trust) >= ((int)TrustLevel.Marginal))
                return true; /* explicetley set trust */
            return false;
        }



    }

}
