using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// OpenPGP KeyStore.
    /// </summary>
    public partial class KeyStore
    {
        #region External Functions and methods

        #region Private methods
        /// <summary>
        /// Copies the hashed subpackets of a signature, leaving out the subpacket with the given tag.
        /// </summary>
        /// <param name="certification"></param>
        /// <param name="except"></param>
        /// <returns></returns>
        private SubpacketBuilder ExtractSubpackets(PgpSignatureSubpacketVector certification, SignatureSubpacketTag except)
        {
            SubpacketBuilder signature_packets = new SubpacketBuilder();

            // The subpacket named by except is left out so the caller can supply a fresh value for
            // it without producing two of the same kind.
            if (certification.HasSubpacket(SignatureSubpacketTag.Placeholder) && SignatureSubpacketTag.Placeholder != except)
            {
                foreach (Org.BouncyCastle.Bcpg.SignatureSubpacket s in certification.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    signature_packets.AddDate(false, s.GetData());
                }
            }

            // An issuer key id of zero is treated as absent and not copied.
            if (certification.GetIssuerKeyId() != 0 && SignatureSubpacketTag.IssuerKeyId != except)
            {
                signature_packets.AddKey(true, certification.GetIssuerKeyId());
            }

            if (certification.GetKeyFlags() > 0 && SignatureSubpacketTag.KeyFlags != except)
            {
                signature_packets.AddTrust(false, certification.GetKeyFlags());
            }

            // Every notation occurrence is copied with its own critical and human-readable flags,
            // so duplicates survive.
            if (certification.GetNotationDataOccurences().Length > 0 && SignatureSubpacketTag.NotationData != except)
            {
                for (int j = 0; j < certification.GetNotationDataOccurences().Length; j++)
                {
                    Org.BouncyCastle.Bcpg.Sig.NotationData nd = certification.GetNotationDataOccurences()[j];
                    signature_packets.AddNotation(nd.IsCritical(), nd.IsHumanReadable, nd.GetNotationName(), nd.GetNotationValue());
                }
            }

            if ((certification.GetPreferredCompressionAlgorithms() != null) && (SignatureSubpacketTag.PreferredCompressionAlgorithms != except))
            {
                signature_packets.AddKey(false, certification.GetPreferredCompressionAlgorithms());
            }

            if ((certification.GetPreferredHashAlgorithms() != null) && (SignatureSubpacketTag.PreferredHashAlgorithms != except))
            {
                signature_packets.AddTrust(false, certification.GetPreferredHashAlgorithms());
            }
            if ((certification.GetPreferredSymmetricAlgorithms() != null) && (SignatureSubpacketTag.PreferredSymmetricAlgorithms != except))
            {
                signature_packets.AddTrust2(false, certification.GetPreferredSymmetricAlgorithms());
            }

            // This call's result is discarded; the creation time is read again below when it is
            // copied.
            certification.GetSignatureCreationTime();
            if (SignatureSubpacketTag.CreationTime != except)
            {
                signature_packets.AddTrust(false, certification.GetSignatureCreationTime());
            }

            if (certification.GetSignatureExpirationTime() > 0 && SignatureSubpacketTag.ExpireTime != except)
            {
                signature_packets.AddTrust2(false, certification.GetSignatureExpirationTime());
            }
            if (certification.GetSignerUserId() != null && SignatureSubpacketTag.SignerUserId != except)
            {
                signature_packets.AddTrust(false, certification.GetSignerUserId());
            }
            if (certification.IsPrimaryUserId() && SignatureSubpacketTag.PrimaryUserId != except)
            {
                signature_packets.AddKey(false, true);
            }
            if (certification.GetKeyExpirationTime() > 0 && SignatureSubpacketTag.KeyExpireTime != except)
            {
                signature_packets.AddTrust(false, certification.GetKeyExpirationTime());
            }
            return signature_packets;
        }

        /// <summary>
        /// Refreshing first self signature carrying key flags with updated expiration date in hashed packets. Removing old signature.
        /// </summary>
        /// <param name="path">the public keyring</param>
        /// <param name="keyId"></param>
        /// <param name="password"></param>
        /// <param name="timeInSeconds"></param>
        private KeyPairInformation RenewCertifications(PgpPublicKeyRing path, long keyId, string password, double timeInSeconds)
        {
            PgpSignature sig;
            PgpPublicKey key = null;
            key = path.GetPublicKey(keyId);

            PgpSecretKeyRing privateKey = FindSecretKeyRing(key.KeyId);
            if (privateKey == null)
                throw new WrongPrivateKeyException("Master secret key not found in keystore. No corresponding signing actions are possible for " + keyId);

            // Signatures are enumerated from the original key while key is reassigned inside the
            // loop; the return after the first match keeps the enumeration from continuing over a
            // changed key.
            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature _sig in key.GetSignatures())
            {
                sig = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)_sig;
                if (sig.HasSubpackets)
                {

                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector hashed = sig.GetHashedSubPackets();

                    if ((hashed != null) && (hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null))
                    {
                        // copy everything except the key expiration time, which is set anew below
                        SubpacketBuilder md = this.ExtractSubpackets(hashed, SignatureSubpacketTag.KeyExpireTime);


                        // if new date is set
                        if (timeInSeconds > 0)
                        {
                            System.TimeSpan ts = System.DateTime.Now.Subtract(key.CreationTime);

                            // The new key expiration is measured from this key's creation time,
                            // not from now, so elapsed age is added to the requested span.
                            // Example: key created 100 days ago, timeInSeconds 86400 gives
                            // 8,726,400 seconds. The Int32 cast wraps once the sum passes about 68
                            // years.
                            md.AddTrust(false, (long)(Int32)(ts.TotalSeconds + timeInSeconds));
                        }


                        Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector new_hashed = md.ToPgpSignatureSubpacketVector();


                        PgpSignatureGenerator sGen = new PgpSignatureGenerator(sig.KeyAlgorithm, sig.HashAlgorithm);
                        // The old self-signature is removed before the new one is added, so the
                        // key never carries both; the generator was built from the old signature's
                        // algorithms before removal.
                        key = PgpPublicKey.RemoveCertification(key, sig);

                        sGen.InitSign(sig.SignatureType, PgpHelper.getKey(privateKey.GetSecretKey(), password));

                        sGen.SetHashedSubpackets(new_hashed);
                        sGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());
                        PgpSignature certification = null;
                        // re-selfsign like primary or generic; a user id certification is
                        // redone over the user id it certified
                        if (hashed.IsPrimaryUserId() || sig.IsCertification())
                        {
                            String userId = null;
                            foreach (String _userId in key.GetUserIds())
                            {
                                userId = _userId;
                                break;
                            }
                            foreach (String _userId in key.GetUserIds())
                            {
                                foreach (PgpSignature idSig in path.GetPublicKey(keyId).GetSignaturesForId(_userId))
                                {
                                    if (idSig == sig) userId = _userId;
                                }
                            }
                            // The primary user id is taken as the first user id the key
                            // enumerates; a key with no user ids reaches GenerateCertification
                            // with null.
                            certification = sGen.GenerateCertification(userId, key);
                            key = PgpPublicKey.AddCertification(key, userId, certification);
                        }
                        else
                        {
                            certification = sGen.GenerateCertification(path.GetPublicKey(), key);
                            key = PgpPublicKey.AddCertification(key, certification);
                        }

                        // re-sign the key
                        path = PgpPublicKeyRing.RemovePublicKey(path, key);
                        path = PgpPublicKeyRing.InsertPublicKey(path, key);



                        ReplacePublicKeyRing(path);
                        // Only the first self-signature carrying key flags is renewed; the method
                        // returns right after it. Null is returned when no such signature exists.
                        return keyPairInfos[path.GetPublicKey().KeyId] as KeyPairInformation;
                    }

                }
            }
            return null;

        }

        #endregion

        #region Public methods
        /// <summary>
        /// Change the symmetric algorithm (key-encryption-key cypher) used to secure the private key.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="newKEKCypher"></param>
        public void ChangeKeyKEKCypher(string userId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);
            // Throws if no secret ring matches userId, since keyRing is used without a null check.
            ChangeKeyKEKCypher(keyRing.GetSecretKey().KeyId, privateKeyPassword, newKEKCypher);
        }

        /// <summary>
        /// Change the symmetric algorithm (key-encryption-key cypher) used to secure the private key.
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="newKEKCypher"></param>
        public void ChangeKeyKEKCypher(long keyId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing keyRing = this.GetSecretKeyRingById(keyId);
            try
            {
                // The same password is passed as old and new, so only the protecting cipher
                // changes; a null password is treated as an empty one on both sides.
                keyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing.CopyWithNewPassword(keyRing, (privateKeyPassword == null) ? string.Empty.ToCharArray() : privateKeyPassword.ToCharArray(), (privateKeyPassword == null) ? string.Empty.ToCharArray() : privateKeyPassword.ToCharArray(), PgpHelper.getEncryptor(newKEKCypher.ToString()), new SecureRandom());
                this.UpdateSecretKeyRing(keyRing);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                // A checksum mismatch while decrypting the secret key means the password does not
                // fit the key, so it is reported as WrongPasswordException; other PGP errors are
                // rethrown.
                if (ex.Message.ToLower().StartsWith("checksum mismatch "))
                    throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("There is a wrong combination of private key and password", ex);
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Replaces the primary (first) user id of the key with a new one.
        /// If the key has no user id, the new user id is added.
        /// </summary>
        /// <param name="keyId">key-id of the key</param>
        /// <param name="privateKeyPassword">password for the private key (to sign the user id)</param>
        /// <param name="newUserId">the new user id</param>
        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            // get public key
            PgpPublicKeyRing path = GetPublicKeyRingByKeyId(keyId);
            if (path == null)
            {
                throw new WrongPublicKeyException("Public key not found in keystore. keyId : " + keyId);
            }
            PgpPublicKey key = path.GetPublicKey();
            // find primary uid
            IEnumerator enumer = key.GetUserIds().GetEnumerator();
            String primaryUserId = null;
            // Only the first user id is considered primary; with none, the new id is added instead
            // of replacing one.
            if (enumer.MoveNext())
            {
                primaryUserId = (String)enumer.Current;
            }

            if (primaryUserId != null)
            {
                this.ChangeUserId(keyId, privateKeyPassword, primaryUserId, newUserId);
            }
            else
            {
                this.AddUserId(keyId, privateKeyPassword, newUserId);
            }

        }

        /// <summary>
        /// Removes the first secret/private keyring found for this userId ( if it exists )
        /// </summary>
        /// <param name="userId">the email/userId of the identity for whom the keyring will be deleted</param>
        public bool DeletePrivateKey(String userId)
        {

            ICollection privates = FindSecretKeyRings(userId);

            bool removed = false;

            System.Collections.IEnumerator enumerator = privates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                PgpSecretKeyRing key = (PgpSecretKeyRing)enumerator.Current;

                // The ring is removed both from the bundle and from the store's own index so the
                // two stay in step.
                SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(SecretKeyBundle, key);
                RemoveSecretKeyRing(key);
                this.RaiseLogFormat("DeleteSecretKeyRing", KeyPairInformation.KeyIdToHex(key.GetPublicKey().KeyId));
                removed = true;
                // Only the first matching ring is removed even if several carry this user id.
                break;
            }
            SaveIfChanged(false);
            return removed;
        }

        /// <summary>
        /// Removes the first public/primary keyring found for this userId ( if it exists )
        /// </summary>
        /// <param name="userId">the email/userId of the identity for whom the keyring will be deleted</param>
        public bool DeletePublicKey(String userId)
        {
            System.Collections.IEnumerator enumerator = FindPublicKeyRings(userId).GetEnumerator();

            bool removed = false;
            while (enumerator.MoveNext())
            {
                PgpPublicKeyRing key = (PgpPublicKeyRing) enumerator.Current;

                if (!PublicKeyBundle.Contains(key.GetPublicKey().KeyId))
                    continue;
                PublicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(PublicKeyBundle, key);
                RemovePublicKeyRing(key);
                // The cached key pair information is dropped together with the ring so later
                // lookups by key id do not find a stale entry.
                keyPairInfos.Remove(key.GetPublicKey().KeyId);
                RaiseLogFormat("DeletePublicKeyRing", KeyPairInformation.KeyIdToHex(key.GetPublicKey().KeyId));

                removed = true;
                break;
            }
            SaveIfChanged(false);
            return removed;
        }

        /// <summary>
        /// Removes the secret/private keyring for this key ID 
        /// </summary>
        /// <param name="keyId">the key ID for which the secret key must be removed/deleted. For a subkey ID Argument the master private key will be removed.</param>
        public bool DeletePrivateKey(long keyId)
        {
            bool keyringDeleted = false;

            PgpSecretKeyRing skr = this.FindSecretKeyRing(keyId);
            if (skr != null)
            {
                // As in the user-id overload, the ring is also detached through
                // RemoveSecretKeyRing.
                SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(SecretKeyBundle, skr);
                RemoveSecretKeyRing(skr);
                RaiseLogFormat("DeleteSecretKeyRing", KeyPairInformation.KeyIdToHex(skr.GetPublicKey().KeyId));
                keyringDeleted = true;
            }
            SaveIfChanged(false);
            return keyringDeleted;
        }

        /// <summary>
        /// Removes the public keyring for this key ID 
        /// </summary>
        /// <param name="keyId">the key ID for which the public key must be removed/deleted</param>
        public bool DeletePublicKey(long keyId)
        {
            bool keyringDeleted = false;

            PgpPublicKeyRing keyRing = PublicKeyBundle.GetPublicKeyRing(keyId);
            if (keyRing != null)
            {
                PublicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(PublicKeyBundle, keyRing);
                RemovePublicKeyRing(keyRing);
                keyPairInfos.Remove(keyRing.GetPublicKey().KeyId);
                RaiseLogFormat("DeletePublicKeyRing", KeyPairInformation.KeyIdToHex(keyRing.GetPublicKey().KeyId));

                keyringDeleted = true;
            }
            SaveIfChanged(false);
            return keyringDeleted;
        }

        /// <summary>
        /// Removes both secret and public keyring for this key ID 
        /// </summary>
        /// <param name="keyId">the key ID for which the keyring must be removed/deleted</param>
        public bool DeleteKeyPair(long keyId)
        {
            bool keyringDeleted = false;

            // Both rings are looked up before either is removed, so removing the public ring
            // cannot affect finding the secret one.
            PgpSecretKeyRing skr = this.FindSecretKeyRing(keyId);
            PgpPublicKeyRing keyRing = PublicKeyBundle.GetPublicKeyRing(keyId);
            if (keyRing != null)
            {
                PublicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(PublicKeyBundle, keyRing);
                RemovePublicKeyRing(keyRing);
                // remove key information
                keyPairInfos.Remove(keyRing.GetPublicKey().KeyId);
                keyringDeleted = true;
            }

            if (skr != null)
            {
                SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(SecretKeyBundle, skr);
                keyringDeleted = true;
            }
            // Saved even when nothing was removed; SaveIfChanged decides whether writing is
            // needed.
            SaveIfChanged(false);
            return keyringDeleted;
        }

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            EcCurve curveType = curve;
            String email = userId;
            String privateKeyPassword = password;
            CompressionAlgorithm[] compressionTypes = new CompressionAlgorithm[]
            {
                CompressionAlgorithm.ZIP, 
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB,
                CompressionAlgorithm.UNCOMPRESSED
            };

            HashAlgorithm[] hashingAlgorithmTypes = new HashAlgorithm[]
            {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.SHA224
            };

            CypherAlgorithm[] cipherTypes = new CypherAlgorithm[]
            {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
            };

            return GenerateEccKeyPair(curveType, email, privateKeyPassword, compressionTypes, hashingAlgorithmTypes, cipherTypes);
        }

        /// <summary>
        /// The key will expire after the specified date in validToDate
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, DateTime validToDate)
        {
            EcCurve curveType = curve;
            String email = userId;
            String privateKeyPassword = password;
            CompressionAlgorithm[] compressionTypes = new CompressionAlgorithm[]
            {
                CompressionAlgorithm.ZIP, 
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB,
                CompressionAlgorithm.UNCOMPRESSED
            };

            HashAlgorithm[] hashingAlgorithmTypes = new HashAlgorithm[]
            {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.SHA224
            };

            CypherAlgorithm[] cipherTypes = new CypherAlgorithm[]
            {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
            };

            return GenerateEccKeyPair(curveType, email, privateKeyPassword, compressionTypes, hashingAlgorithmTypes, cipherTypes, validToDate);
        }

        /// <summary>
        /// Generate a alphanumeric key pair with ECC algorithm. 
        /// Each of the arrays compressionTypes, hashingAlgorithmTypes, cipherTypes must have a least one value which
        /// will be used to establish the order in which OpenPGP will choose the algorithm when en/decrypting or signing a message.
        /// </summary>
        /// <param name="curve">the elliptic curve</param>
        /// <param name="userId">the email of the user</param>
        /// <param name="password">the password which will be used to ecrypt the secret key</param>
        /// <param name="compressionTypes">array of compression types which will be used</param>
        /// <param name="hashingAlgorithmTypes">array of hashing types which will be used</param>
        /// <param name="cipherTypes">array of cypher types which will be used</param>
        /// <returns>the generated and inserted into the internal keystore key pair</returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            int keySize = 256;
            
            // Any curve other than P384 and P521 falls back to 256 bits here, while the overload
            // with an expiry date rejects unknown curves.
            if (curve.Equals(Pgp.EcCurve.P384)) { keySize = 384; }
            else if(curve.Equals(Pgp.EcCurve.P521)) { keySize = 521; }


            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ECC.ToString(), password, JoinCompressionAlgorithms(compressionTypes), JoinHashAlgorithms(hashingAlgorithmTypes), JoinCypherAlgorithms(cipherTypes));
        }

        /// <summary>
        /// Generate a alphanumeric key pair with ECC algorithm. 
        /// Each of the arrays compressionTypes, hashingAlgorithmTypes, cipherTypes must have a least one value which
        /// will be used to establish the order in which OpenPGP will choose the algorithm when en/decrypting or signing a message.
        /// </summary>
        /// <param name="curve">the elliptic curve</param>
        /// <param name="userId">the email of the user</param>
        /// <param name="password">the password which will be used to ecrypt the secret key</param>
        /// <param name="compressionTypes">array of compression types which will be used</param>
        /// <param name="hashingAlgorithmTypes">array of hashing types which will be used</param>
        /// <param name="cipherTypes">array of cypher types which will be used</param>
        /// <param name="validToDate">The key will expire after the specified date in validToDate</param>
        /// <returns>the generated and inserted into the internal keystore key pair</returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            int keySize = 256;

            if (curve.Equals(EcCurve.P256)) { keySize = 256; }
            else if (curve.Equals(Pgp.EcCurve.P384)) { keySize = 384; }
            else if (curve.Equals(Pgp.EcCurve.P521)) { keySize = 521; }
            else { throw new ArgumentException("Unsupported curve type", "curve"); }

            // Only whole days count and fractions are dropped. Example: a date 36 hours ahead
            // gives 1 day. A date less than one day ahead gives 0, which means no expiration.
            TimeSpan ts = validToDate.Subtract(System.DateTime.Now);
            
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ECC.ToString(), password, JoinCompressionAlgorithms(compressionTypes), JoinHashAlgorithms(hashingAlgorithmTypes), JoinCypherAlgorithms(cipherTypes), ts.Days);
        }

        /// <summary>
        /// Generate a alphanumeric key pair with RSA algorithm. 
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// In current implementations we're sure that at least CAST5, ZLIB, SHA1 are mandatory.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate">The key will expire after the specified date in validToDate</param>
        public KeyPairInformation GenerateRsaKeyPair(Int32 keySize, string userId, string password, DateTime validToDate)
        {
            // A past validToDate gives a negative day count passed on unchanged.
            TimeSpan ts = validToDate.Subtract(System.DateTime.Now);
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA.ToString(), password, CompressionAlgorithm.ZLIB.ToString(), HashAlgorithm.SHA1.ToString(), CypherAlgorithm.CAST5.ToString(), ts.Days);
        }

        /// <summary>
        /// Generate a alphanumeric key pair with RSA algorithm. 
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// In current implementations we're sure that at least CAST5, ZLIB, SHA1 are mandatory.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        public KeyPairInformation GenerateRsaKeyPair(Int32 keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA.ToString(), password, CompressionAlgorithm.ZLIB.ToString(), HashAlgorithm.SHA1.ToString(), CypherAlgorithm.CAST5.ToString());
        }

        /// <summary>
        /// Generate a alphanumeric key pair with ELGAMAL algorithm. 
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// In current implementations we're sure that at least CAST5, ZLIB, SHA1 are mandatory.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        public KeyPairInformation GenerateElgamalKeyPair(Int32 keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ELGAMAL.ToString(), password, CompressionAlgorithm.ZLIB.ToString(), HashAlgorithm.SHA1.ToString(), CypherAlgorithm.CAST5.ToString());
        }

        /// <summary>
        /// Generate a alphanumeric key pair with ELGAMAL algorithm. 
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// In current implementations we're sure that at least CAST5, ZLIB, SHA1 are mandatory.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate">The key will expire after the specified date in validToDate</param>
        public KeyPairInformation GenerateElgamalKeyPair(Int32 keySize, string userId, string password, DateTime validToDate)
        {
            TimeSpan ts = validToDate.Subtract(System.DateTime.Now);
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ELGAMAL.ToString(), password, CompressionAlgorithm.ZLIB.ToString(), HashAlgorithm.SHA1.ToString(), CypherAlgorithm.CAST5.ToString(), ts.Days);
        }

        /// <summary>
        /// Generate a alphanumeric key pair. 
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// In current implementations we're sure that at least CAST5, ZLIB, SHA1 are mandatory.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        public KeyPairInformation GenerateKeyPair(Int32 keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA.ToString(), password, CompressionAlgorithm.ZLIB.ToString(), HashAlgorithm.SHA1.ToString(), CypherAlgorithm.AES_256.ToString());

        }

        /// <summary>
        /// Generate a alphanumeric key pair. 
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// In current implementations we're sure that at least CAST5, ZLIB, SHA1 are mandatory.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(Int32 keySize, String userId, KeyAlgorithm keyAlgorithm, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, JoinCompressionAlgorithms(compressionTypes), JoinHashAlgorithms(hashingAlgorithmTypes), JoinCypherAlgorithms(cipherTypes));
        }

        /// <summary>
        /// The key will expire after the specified date in validToDate
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <param name="validToDate">The key will expire after the specified date in validToDate</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(Int32 keySize, String userId, KeyAlgorithm keyAlgorithm, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            TimeSpan ts = validToDate.Subtract(System.DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, JoinCompressionAlgorithms(compressionTypes), JoinHashAlgorithms(hashingAlgorithmTypes), JoinCypherAlgorithms(cipherTypes), ts.Days);
        }

        /// <summary>
        /// Generate a alphanumeric key pair. 
        /// The lists in the optional parameters must include the fallback algoriths
        /// The lists in the optional parameters start up with the 
        /// the most preferred algorithm and end up with the least - used as a fallback.
        /// The list will be used as an preferences indicator to all software that is able to read OpenPGP keys. 
        /// The most compatible keys are generated with "ZLIB, SHA1, SYMMETRIC_KEY_ALGORITHM_CAST5.
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        public KeyPairInformation GenerateKeyPair(Int32 keySize, String userId, string keyAlgorithm, String password, String compressionTypes, String hashingAlgorithmTypes, String cipherTypes)
        {
            // Zero days means the key pair never expires.
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0);
        }

        /// <summary>
        /// The key will expire after the specified date in validToDate
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <param name="validToDate">The key will expire after the specified date in validToDate</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(Int32 keySize, String userId, string keyAlgorithm, String password, String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, DateTime validToDate)
        {
            TimeSpan ts = validToDate.Subtract(System.DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, ts.Days);
        }

        /// <summary>
        /// The key will expire after expirationAfterDays. Zero means no expiration ( eternal key pair )
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <param name="expirationAfterDays">The number of days the key pair will be valid for. Zero means no expiration ( eternal key pair )</param>
        public KeyPairInformation GenerateKeyPair(Int32 keySize, String userId, string keyAlgorithm, String password, String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, long expirationAfterDays)
        {

            // dump for debugging
            this.RaiseLogFormat("keyAlgorithm", keyAlgorithm);
            this.RaiseLogFormat("userId", userId);
            this.RaiseLogKeyId("keySize", keySize);
            this.RaiseLogFormat("cipherTypes", cipherTypes);
            this.RaiseLogFormat("hashingAlgorithmTypes", hashingAlgorithmTypes);
            this.RaiseLogFormat("compressionTypes", compressionTypes);

            // Store-wide settings (secret-key encryption, subkey creation, KEK cipher, SHA-1
            // checksum) are applied to every generated key.
            PgpKeyRingGenerator generator = CreateKeyRingGenerator(EncryptSecretKeys, keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, IsSubkeyEnabled, expirationAfterDays, KekCypher, UseSha1Checksum);

            PgpSecretKeyRing secKeyRing = generator.GenerateSecretKeyRing();
            PgpPublicKeyRing pubKeyRing = generator.GeneratePublicKeyRing();

            // add new key to our keyring            
            SecretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(SecretKeyBundle, secKeyRing);
            // Both bundles are updated before indexing so the key pair information built by
            // IndexPublicKeyRing can see the new rings.
            PublicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(PublicKeyBundle, pubKeyRing);

            //add it to our certs
            IndexPublicKeyRing(pubKeyRing);
            KeyPairInformation ki = keyPairInfos[pubKeyRing.GetPublicKey().KeyId] as KeyPairInformation;
            ki.PublicRing = pubKeyRing;
            ki.PrivateRing = secKeyRing;
            // The information is stored again under the secret ring's primary key id, which
            // matches the public ring's, so both rings hang off one entry.
            keyPairInfos[secKeyRing.GetPublicKey().KeyId] = ki;

            // since this is the key we have generated we assume it's always trusted
            SetTrust(secKeyRing.GetPublicKey().KeyId, TrustLevel.Ultimate);

            this.SaveIfChanged(false);
            return ki;

        }

        /// <summary>
        /// Sets the trust level of the indicated key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="trustValue"></param>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            PgpPublicKeyRing ring = GetPublicKeyRingById(keyId);
            PgpPublicKey publicKey = ring.GetPublicKey();


            // Unknown trust removes any trust packet instead of writing one with value zero.
            if (trustValue == TrustLevel.Unknown)
                ArmorHeaders.RemovePacketOfType(publicKey, "Trust", null);
            else
            {
                TrustPacket newTrait = new TrustPacket((int)trustValue);
                ArmorHeaders.RemovePacketOfType(publicKey, "Trust", newTrait);
            }
            // Removing and reinserting the key is needed to put the changed key back into the
            // immutable ring.
            ring = PgpPublicKeyRing.RemovePublicKey(ring, publicKey);
            ring = PgpPublicKeyRing.InsertPublicKey(ring, publicKey);
            ReplacePublicKeyRing(ring);
        }

        /// <summary>
        /// Sets the trust level of the indicated key
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="trustValue"></param>
        public void SetTrust(string userId, TrustLevel trustValue)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(userId);
            PgpPublicKey publicKey = ring.GetPublicKey();

            // Unlike the key-id overload, Unknown is written as a trust packet here rather than
            // removed.
            TrustPacket newTrait = new TrustPacket((int)trustValue);
            ArmorHeaders.RemovePacketOfType(publicKey, "Trust", newTrait);

            ring = PgpPublicKeyRing.RemovePublicKey(ring, publicKey);
            ring = PgpPublicKeyRing.InsertPublicKey(ring, publicKey);
            ReplacePublicKeyRing(ring);
        }

        /// <summary>
        /// Returns true if the indcated key is trusted
        /// </summary>
        /// <param name="keyId"></param>
        [Obsolete("User IsVerified(keyId) instead")]
        public bool IsTrusted(long keyId)
        {
            return this.IsVerified(keyId);
        }

        /// <summary>
        /// Returns 
        ///  true if the indicated key is verified (see https://en.wikipedia.org/wiki/Web_of_trust)
        /// false otherwise
        /// </summary>
        /// <param name="keyId"></param>
        public bool IsVerified(long keyId)
        {
            return IsVerifiedAtDepth(keyId, 0);
        }

        /// <summary>
        /// Get the trust value for the key with the specified userId.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public TrustLevel GetTrust(String userId)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(userId);

            PgpPublicKey publicKey = ring.GetPublicKey();
            // Evaluation starts at depth 1, so MaxTrustDepth limits how many introducer hops are
            // followed.
            return GetTrustAtDepth(publicKey, 1);

        }

        /// <summary>
        /// Get the trust value for the key with the specified keyID.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public TrustLevel GetTrust(long keyId)
        {
            PgpPublicKeyRing ring = GetPublicKeyRingById(keyId);
            PgpPublicKey publicKey = ring.GetPublicKey(keyId);
            return GetTrustAtDepth(publicKey, 1);
        }

        /// <summary>
        /// Get the ownr trust value for the primary key with the specified userId
        /// </summary>
        /// <param name="userId">the userId of the primary key</param>
        public TrustLevel GetOwnerTrust(String userId)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(userId);
            PgpPublicKey publicKey = ring.GetPublicKey();
            return GetKeyTrust(publicKey);

        }

        /// <summary>
        /// Get the ownr trust value for the primary key with the specified keyID.
        /// </summary>
        /// <param name="keyId"></param>
        public TrustLevel GetOwnerTrust(long keyId)
        {
            PgpPublicKeyRing ring = GetPublicKeyRingById(keyId);
            return GetKeyTrust(ring.GetPublicKey());
        }

        private TrustLevel GetKeyTrust(PgpPublicKey publicKey)
        {
            KeyPairInformation md = (KeyPairInformation)keyPairInfos[publicKey.KeyId];
            return md.Trust;
        }

        private TrustLevel GetTrustAtDepth(PgpPublicKey publicKey, int level)
        {
            // Depth limit stops the walk on long or cyclic signature chains.
            if (level > this.MaxTrustDepth)
                return TrustLevel.Unknown;

            // check if the user explicitly set the trust level

            KeyPairInformation md = (KeyPairInformation)keyPairInfos[publicKey.KeyId];
            byte trustValue1 = (byte)md.Trust;


            // An explicitly set owner trust overrides anything derived from signatures.
            if (trustValue1 > 0)
            {
                return md.Trust;
            }

            // if we have the private key return ultimate trust
            if (md.HasPrivateKey && treatPrivateKeysAsTrusted)
                return TrustLevel.Ultimate;

            TrustLevel iTrust = TrustLevel.Unknown;


            TrustLevel lTryTrust = TrustLevel.Unknown;

            IEnumerator signs = publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            // go through all the certification signatures
            while (signs.MoveNext())
            {
                PgpSignature signature = (PgpSignature)signs.Current;

                // ignore if sigature by same key
                if (signature.KeyId == publicKey.KeyId)
                    continue;

                if (!this.IsValidCertification(publicKey, signature))
                    continue;

                PgpSignatureSubpacketVector subPacks = signature.GetHashedSubPackets();
                // if subpacks != null then there might be some marginial/full trust parameters
                if (subPacks != null)
                {
                    if (subPacks.HasSubpacket(SignatureSubpacketTag.TrustSig))
                    {
                        // if user is trusted then the key is trusted.
                        if (SecretKeyBundle.Contains(signature.KeyId))
                        {
                            TrustSignature ts = (TrustSignature)subPacks.GetSubpacket(SignatureSubpacketTag.TrustSig);
                            // A trust signature made by one of our own keys decides the result at
                            // once, using its trust amount.
                            return TrustFromLevel((byte)ts.TrustAmount);
                        }
                        else
                        {
                            lTryTrust = GetTrustByKeyId(signature.KeyId, level + 1);
                            // Among signatures by foreign keys the highest trust found is kept.
                            if ((byte)iTrust < (byte)lTryTrust)
                                iTrust = lTryTrust;

                        }
                    }
                }
            }
            return iTrust;
        }

        /// <summary>
        /// Get the trust level for the key by walking the Web of Trust
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        private TrustLevel GetTrustByKeyId(long keyId, int level)
        {
            if (level > this.MaxTrustDepth)
                return TrustLevel.Unknown;


            // call this function recusrively parsing merged web of trust
            TrustLevel iTrust = TrustLevel.Unknown;
            TrustLevel lTryTrust = TrustLevel.Unknown;


            PgpPublicKeyRing keyring = GetPublicKeyRingByKeyId(keyId);
            if (keyring == null)
                return TrustLevel.Unknown;
            PgpPublicKey publicKey = keyring.GetPublicKey();

            // check if the user explicitly set the trust level
            if (level == 1)
            {
                KeyPairInformation md = (KeyPairInformation)keyPairInfos[publicKey.KeyId];
                byte trustValue = (byte)md.Trust;

                // At the first level only an explicit trust of 120 or more ends the walk; lower
                // values fall through to the signatures.
                if (trustValue >= 120)
                    return md.Trust;
            }

            IEnumerator signs = publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            // go through all the certification signatures
            while (signs.MoveNext())
            {
                PgpSignature signature = (PgpSignature)signs.Current;

                // ignore if sigature by same key
                if (signature.KeyId == publicKey.KeyId)
                    continue;

                if (!this.IsValidCertification(publicKey, signature))
                    continue;

                PgpSignatureSubpacketVector subPacks = signature.GetHashedSubPackets();
                // if subpacks != null then there might be some marginial/full trust parameters
                SignatureSubpacket ss2 = subPacks == null ? null : subPacks.GetSubpacket(SignatureSubpacketTag.TrustSig);
                TrustSignature ts = (TrustSignature)ss2;
                // A trust signature counts only when its depth allows delegation to reach this
                // level.
                if (ts != null && ts.Depth >= level)
                {
                    // if user is trusted then the key is trusted. Signatures can be made only with user's (on the last level) or trusted introducer's key
                    if (SecretKeyBundle.Contains(signature.KeyId))
                    {
                        if (ts.Depth >= level)
                        {
                            lTryTrust = TrustFromLevel((byte)ts.TrustAmount);
                        }
                    }
                    else
                    {
                        lTryTrust = GetTrustByKeyId(signature.KeyId, level + 1);
                    }
                    // The highest trust found among qualifying signatures is kept.
                    if (iTrust < lTryTrust)
                        iTrust = lTryTrust;

                }
            }


            return iTrust;
        }

        /// <summary>
        /// Maps a trust-signature amount to a level: below 60 Unknown, 60 to 119 Marginal, 120 to
        /// 254 Trusted, 255 Ultimate. Example: 100 gives Marginal.
        /// </summary>
        private static TrustLevel TrustFromLevel(byte value)
        {
            if (value < 60)
                return TrustLevel.Unknown;
            if (value < 120)
                return TrustLevel.Marginal;
            if (value < 255)
                return TrustLevel.Trusted;
            return TrustLevel.Ultimate;
        }


        /// <summary>
        /// Return true if the KEY is sufficiently signed by introducer.
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="level"></param>
        private bool IsVerifiedAtDepth(long keyId, int level)
        {
            // default search should not go deeper
            if (level > this.MaxTrustDepth)
                return false;


            PgpPublicKeyRing keyRing = this.GetPublicKeyRingById(keyId);
            PgpPublicKey publicKey = keyRing.GetPublicKey(keyId);

            // is key trusted
            KeyPairInformation md = (KeyPairInformation)keyPairInfos[publicKey.KeyId];
            byte trustValue = (byte)md.Trust;
            // 120 is the threshold for full trust used throughout this class.
            if (trustValue >= 120 /* fully trusted */ ) return true;

            // is certified by one of our own keys
            if (this.HasOwnKeyCertification(publicKey)) return true;


            // run through key signatures and on sigature by key which is truested - return 
            int countTrustedIntroducers = 0;
            System.Collections.Generic.HashSet<long> countedIntroducers = new System.Collections.Generic.HashSet<long>();

            // generic certification signatures
            foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (signature.KeyId == publicKey.KeyId)
                    continue; // avoiding self signatures

                if (!this.IsValidCertification(publicKey, signature))
                    continue;

                // One introducer trusted at depth alone verifies the key; otherwise
                // MarginalsNeeded introducers with at least marginal trust are required.
                if (this.IsTrustedAtDepth(signature.KeyId, 1))
                    return true;
                if (IsKeyTrusted(signature.KeyId) && countedIntroducers.Add(signature.KeyId))
                    countTrustedIntroducers++;
                if (countTrustedIntroducers >= MarginalsNeeded)
                    return true;

            }


            // casual certification signatures
            foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.CasualCertification))
            {
                if (signature.KeyId == publicKey.KeyId)
                    continue; // avoiding self signatures

                if (!this.IsValidCertification(publicKey, signature))
                    continue;

                if (this.IsTrustedAtDepth(signature.KeyId, 1))
                    return true;
                if (this.IsKeyTrusted(signature.KeyId) && countedIntroducers.Add(signature.KeyId))
                    countTrustedIntroducers++;
                if (countTrustedIntroducers >= MarginalsNeeded)
                    return true;

            }

            // positive certification signatures
            foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.PositiveCertification))
            {
                if (signature.KeyId == publicKey.KeyId)
                    continue; // avoiding self signatures

                if (!this.IsValidCertification(publicKey, signature))
                    continue;

                if (this.IsTrustedAtDepth(signature.KeyId, 1))
                    return true;
                if (IsKeyTrusted(signature.KeyId) && countedIntroducers.Add(signature.KeyId))
                    countTrustedIntroducers++;
                if (countTrustedIntroducers >= MarginalsNeeded)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Return true if the owner trust of the public key is defined as at least marginal
        /// </summary>
        /// <param name="keyId"></param>
        private bool IsKeyTrusted(long keyId)
        {
            PgpPublicKeyRing ring = GetPublicKeyRingByKeyId(keyId);
            if (ring == null)
                return false;

            PgpPublicKey pk = ring.GetPublicKey();

            KeyPairInformation md = (KeyPairInformation)keyPairInfos[pk.KeyId];
            byte trustValue = (byte)md.Trust;
            // 60 is the lower bound of marginal trust, matching TrustFromLevel.
            if (trustValue >= 60) return true;

            return false;
        }

        /// <summary>
        /// Returns true if the certification signature on one of the user ids of the public key
        /// verifies against the issuer's public key from the keystore.
        /// </summary>
        /// <param name="publicKey"></param>
        /// <param name="signature"></param>
        private bool IsValidCertification(PgpPublicKey publicKey, PgpSignature signature)
        {
            PgpPublicKeyRing signerRing = GetPublicKeyRingByKeyId(signature.KeyId);
            if (signerRing == null)
                return false;
            PgpPublicKey signerKey = signerRing.GetPublicKey(signature.KeyId);
            if (signerKey == null)
                return false;

            // The signature is tried against every user id because it names no user id itself; any
            // one that verifies is enough.
            foreach (String userId in publicKey.GetUserIds())
            {
                try
                {
                    // InitVerify is repeated for every user id because each verification consumes
                    // the signature's hashing state.
                    signature.InitVerify(signerKey);
                    if (signature.VerifyCertification(userId, publicKey))
                        return true;
                }
                catch (PgpException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the first certification made by a key whose private key is in the keystore
        /// makes the public key trusted.
        /// Assumes the owner's trust has been checked.
        /// </summary>
        /// <param name="publicKey"></param>
        private Boolean HasOwnKeyCertification(PgpPublicKey publicKey)
        {
            foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                // Only the first valid certification by a key we hold a secret for decides the
                // result; later ones are not consulted.
                if (SecretKeyBundle.Contains(signature.KeyId) && this.IsValidCertification(publicKey, signature))
                {
                    if (treatPrivateKeysAsTrusted)
                        return true;

                    // The owner trust is read from the signer's raw trust packet, where the first
                    // byte holds the level; missing trust data means not trusted.
                    byte[] ownerTrust = GetPublicKeyRingByKeyId(signature.KeyId).GetPublicKey().GetTrustData();
                    if ((ownerTrust != null) && (ownerTrust.Length > 0))
                        return ownerTrust[0] >= 120; /* ultimate trust */
                    else
                        return false;
                }
            }
            return false;
        }
        #endregion

        #endregion
    }
}
