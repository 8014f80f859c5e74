namespace CalvoRia.Pgp
{
    using System;
    using System.Security.Cryptography;

    using CalvoRia.Pgp.Exceptions;

    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.Sig;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Utilities;

    using CalvoRia.BC;

    using KeyPairInformationCollecction = System.Collections.Generic.List<KeyPairInformation>;
    using System.Collections;

    public partial class KeyStore
    {

    #region Private methods

        /// <summary>
        /// Builds a generator from the hashed subpackets of an existing signature so that the
        /// signature can be issued again. Only the kinds listed here are copied. Issuer key id is
        /// written as critical, and the others are written as non-critical.
        /// </summary>
        private PgpSignatureSubpacketGeneratorExtended CopySignatureFully(PgpSignatureSubpacketVector hashed)
        {
            var subGen = new PgpSignatureSubpacketGeneratorExtended();

    		if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder))
    		{
                foreach (SignatureSubpacket subpacket in hashed.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    subGen.SetPlaceholder(false, subpacket.GetData());
                }
    		}
    		// A zero issuer key id counts as absent and is not copied.
    		if (hashed.GetIssuerKeyId() != 0)
    		{
                subGen.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
    		}
    		if (hashed.GetKeyFlags() > 0)
    		{
                subGen.SetKeyFlags(false, hashed.GetKeyFlags());
    		}
    		if (hashed.GetNotationDataOccurences().Length > 0)
    		{
                NotationData[] notations = hashed.GetNotationDataOccurences();
    			for (int i = 0; i < notations.Length; i++)
    			{
                    NotationData notation = notations[i];
                    subGen.SetNotationData(notation.IsCritical(), notation.IsHumanReadable, notation.GetNotationName(), notation.GetNotationValue());
    			}
    		}
    		if (hashed.GetPreferredCompressionAlgorithms() != null)
    		{
                subGen.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
    		}
    		if (hashed.GetPreferredHashAlgorithms() != null)
    		{
                subGen.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
    		}
    		if (hashed.GetPreferredSymmetricAlgorithms() != null)
    		{
                subGen.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
    		}

            // Creation time is always copied, since every signature carries one.
            subGen.SetSignatureCreationTime(false, hashed.GetSignatureCreationTime());
    		if (hashed.GetSignatureExpirationTime() > 0)
    		{
                subGen.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
    		}
    		if (hashed.GetSignerUserId() != null)
    		{
                subGen.SetSignerUserId(false, hashed.GetSignerUserId());
    		}
    		if (hashed.IsPrimaryUserId())
    		{
                subGen.SetPrimaryUserId(false, true);
    		}
    		if (hashed.GetKeyExpirationTime() > 0)
    		{
                subGen.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
    		}

            return subGen;
        }

        /// <summary>
        /// Same as CopySignatureFully, except that the subpacket kind in toExclude is left out. If
        /// toExclude is CreationTime, the result has no creation time until the caller sets one.
        /// </summary>
        private PgpSignatureSubpacketGeneratorExtended CopySignatureExcluding(PgpSignatureSubpacketVector hashed, SignatureSubpacketTag toExclude)
        {
            var subGen = new PgpSignatureSubpacketGeneratorExtended();

            if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder) && toExclude != SignatureSubpacketTag.Placeholder)
            {
                foreach (SignatureSubpacket subpacket in hashed.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    subGen.SetPlaceholder(false, subpacket.GetData());
                }
            }
            if (hashed.GetIssuerKeyId() != 0 && toExclude != SignatureSubpacketTag.IssuerKeyId)
            {
                subGen.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
            }
            if (hashed.GetKeyFlags() > 0 && toExclude != SignatureSubpacketTag.KeyFlags)
            {
                subGen.SetKeyFlags(false, hashed.GetKeyFlags());
            }
            if (hashed.GetNotationDataOccurences().Length > 0 && toExclude != SignatureSubpacketTag.NotationData)
            {
                NotationData[] notations = hashed.GetNotationDataOccurences();
                for (int i = 0; i < notations.Length; i++)
                {
                    NotationData notation = notations[i];
                    subGen.SetNotationData(notation.IsCritical(), notation.IsHumanReadable, notation.GetNotationName(), notation.GetNotationValue());
                }
            }
            if (hashed.GetPreferredCompressionAlgorithms() != null && toExclude != SignatureSubpacketTag.PreferredCompressionAlgorithms)
            {
                subGen.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
            }
            if (hashed.GetPreferredHashAlgorithms() != null && toExclude != SignatureSubpacketTag.PreferredHashAlgorithms)
            {
                subGen.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
            }
            if (hashed.GetPreferredSymmetricAlgorithms() != null && toExclude != SignatureSubpacketTag.PreferredSymmetricAlgorithms)
            {
                subGen.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
            }

            if (toExclude != SignatureSubpacketTag.CreationTime)
            {
                subGen.SetSignatureCreationTime(false, hashed.GetSignatureCreationTime());
            }
            if (hashed.GetSignatureExpirationTime() > 0 && toExclude != SignatureSubpacketTag.ExpireTime)
            {
                subGen.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
            }
            if (hashed.GetSignerUserId() != null && toExclude != SignatureSubpacketTag.SignerUserId)
            {
                subGen.SetSignerUserId(false, hashed.GetSignerUserId());
            }
            if (hashed.IsPrimaryUserId() && toExclude != SignatureSubpacketTag.PrimaryUserId)
            {
                subGen.SetPrimaryUserId(false, true);
            }
            if (hashed.GetKeyExpirationTime() > 0 && toExclude != SignatureSubpacketTag.KeyExpireTime)
            {
                subGen.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
            }

            return subGen;
        }

        /// <summary>
        /// Re-signs the key's self-signature with a new key expiration, using the matching secret
        /// key and password. The secret ring must exist, or a WrongPrivateKeyException is thrown.
        /// </summary>
        private KeyPairInformation ChangeKeyExpirationTime(PgpPublicKeyRing pubRing, long keyId, string privateKeyPassword, double validSeconds)
        {
            PgpPublicKey pubKey = null;
            pubKey = pubRing.GetPublicKey(keyId);

            // Obtains the signing key corresponding to this verifying key
            PgpSecretKeyRing secRing = GetSecretKeyRing(pubKey.KeyId);
            if (secRing == null) 
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }

            // For each associated key signature
            IEnumerator keySigEnumerator = pubKey.GetSignatures().GetEnumerator();
            while (keySigEnumerator.MoveNext()) 
            {
                PgpSignature keySig = (PgpSignature)keySigEnumerator.Current;

                // until we find a key expiration signature
                if (keySig.HasSubpackets) 
                {
                    PgpSignatureSubpacketVector hashedPcks = keySig.GetHashedSubPackets();
                    if (hashedPcks != null) 
                    {
                        // Only the first signature that carries key flags is rebuilt. The method
                        // returns from inside this block, so any later signatures are left as they
                        // were.
                        if (hashedPcks.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null) 
                        {
                            // copy all subpackets except key expiration existing one or replace it with null parameter
                            var subGen = CopySignatureExcluding(hashedPcks, SignatureSubpacketTag.KeyExpireTime);

                            // When validSeconds is zero or negative, no expiration subpacket is
                            // written, because the copy below already dropped the old one. The key
                            // then has no expiry.
                            if (validSeconds > 0) 
                            {
                                // Key expiration is stored as seconds after the key's creation,
                                // not as an absolute date, so the new value is the time already
                                // elapsed since creation plus the requested validity. For example,
                                // a key created 10 days ago (864000 s) with validSeconds 86400
                                // gets 950400, so it expires one day from now.
                                var timeDiff = DateTime.Now.Subtract(pubKey.CreationTime);
                                // The sum is cast to int, so the offset from creation has to fit
                                // in an int number of seconds.
                                subGen.SetKeyExpirationTime(false, (int)(timeDiff.TotalSeconds + validSeconds));
                            }
                            PgpSignatureSubpacketVector unhashedPckts = subGen.Generate();

                            var sGen = new PgpSignatureGenerator(keySig.KeyAlgorithm, keySig.HashAlgorithm);

                            // The old certification is taken off before the new one is added, so
                            // the key does not end up with both the old and new expiry signatures.
                            PgpPublicKey keyPublic = PgpPublicKey.RemoveCertification(pubKey, keySig);

                            sGen.InitSign(keySig.SignatureType, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));

                            // This vector is the copied hashed set, so the new expiry is covered
                            // by the signature.
                            sGen.SetHashedSubpackets(unhashedPckts);
                            // Unhashed subpackets are carried over unchanged from the old
                            // signature.
                            sGen.SetUnhashedSubpackets(keySig.GetUnhashedSubPackets());


                            PgpSignature sign = null;
                            // When the signature marks the primary user id or certifies a user
                            // id, it is re-issued over the user id it certified (else the key's
                            // first user id). If the key has no user ids, uid stays null.
                            if (hashedPcks.IsPrimaryUserId() || keySig.IsCertification())
                            { // Primary key
                                string uid = null;
                                IEnumerator uidEnumerator = pubKey.GetUserIds().GetEnumerator();
                                if (uidEnumerator.MoveNext()) 
                                {
                                    uid = (string)uidEnumerator.Current;
                                }
                                foreach (string id in pubKey.GetUserIds()) {
                                    foreach (PgpSignature idSig in pubKey.GetSignaturesForId(id)) {
                                        if (idSig == keySig) uid = id;
                                    }
                                }

                                sign = sGen.GenerateCertification(uid, keyPublic);
                                keyPublic = PgpPublicKey.AddCertification(keyPublic, uid, sign);
                            }
                            else 
                            { // Secondary key
                                // Otherwise the signature is a binding of this key to the ring's
                                // master key.
                                sign = sGen.GenerateCertification(pubRing.GetPublicKey(), keyPublic);
                                keyPublic = PgpPublicKey.AddCertification(keyPublic, sign);
                            }


                            // insert the updated public key into keyRing
			                pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
			                pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, keyPublic);
                            // and replace in the keystore
			                ReplacePublicKeyRing(pubRing);
                            // and return it as wrapper
                            return (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
                        }
                    }
                }
            }

            // A null result means no signature with key flags was found, and nothing was changed
            // or saved.
            return null;
        }

    #endregion

    #region Public properties & methods

        /// <summary>
        /// Looks up the secret ring by user id and changes the key-protection cipher of its master
        /// key.
        /// </summary>
        public void ChangeKeyKEKCypher(string userId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            var ring = FindSecretKeyRing(userId);

            ChangeKeyKEKCypher(ring.GetSecretKey().KeyId, privateKeyPassword, newKEKCypher);
        }

        public void ChangeKeyKEKCypher(long keyId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            var ring = FindSecretKeyRing(keyId);

            try
            {
                // The old and new passwords are the same, so only the cipher that protects the
                // secret keys changes. A null password is treated as an empty one.
                ring = PgpSecretKeyRing.CopyWithNewPassword(ring,
                        privateKeyPassword != null ? privateKeyPassword.ToCharArray() : string.Empty.ToCharArray(), 
                        privateKeyPassword != null ? privateKeyPassword.ToCharArray() : string.Empty.ToCharArray(),
                        BaseLib.ParseSymmetricAlgorithm(newKEKCypher.ToString()), new SecureRandom());

                ReplaceSecretKeyRing(ring);
            }
            catch (PgpException pgpEx)
            {
                // BouncyCastle reports a wrong passphrase only through this message text, so it is
                // matched here and turned into WrongPasswordException. All other PGP errors are
                // rethrown.
                if (pgpEx.Message.ToLower().StartsWith("checksum mismatch at 0 of 2")) 
                {
                    throw new WrongPasswordException("The provided old password is incorrect.", pgpEx);
                } 
                else 
                {
                    throw pgpEx;
                }
            }
        }

        /// <summary>
		/// Changes the master user Id of a key pair. The master user Id is the most important user Id associated with key
		/// therefore when displaying key being displayed you should show its primary user Id
		/// </summary>
		/// <param name="keyId">Id of the key (can be used KeyPairInformation.getKeyId()))</param>
		/// <param name="privateKeyPassword">The password of the key</param>
		/// <param name="newUserId">The new master User Id</param>
		/// <throws>IOException if reading of the key ring fails</throws>
		/// <throws>PGPException if setting master user Id fails</throws>
		/// <throws>WrongPublicKeyException if no public key exists for this keyId</throws>
		/// <throws>WrongPrivateKeyException if no private key exists for this keyId or the specififed password does not match</throws>
        public void ChangePrimaryUserId(long keyId, String privateKeyPassword, String newUserId)
        {
            // Only the public ring is checked here. The password is checked by ChangeUserId or
            // AddUserId.
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing == null) 
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            // obtain the first or null if no one is found.
            IEnumerator uids = pubKey.GetUserIds().GetEnumerator();
            string prevUserId = null;
            if (uids.MoveNext()) 
            {
                prevUserId = (string)uids.Current;
            }

            // The first user id is the one replaced. If the key has no user ids, the new one is
            // added instead.
            if (prevUserId != null) 
            {
                ChangeUserId(keyId, privateKeyPassword, prevUserId, newUserId);
            }
            else 
            {
                AddUserId(keyId, privateKeyPassword, newUserId);
            }
        }



    #region Delete key(s)

		/// <summary>
		/// Deletes the first private key found for the given userId. Note that user may have multiple associated
		/// keys (several keypairs)
		/// </summary>
		/// <param name="userId">The user Id of the key. This is the email of the user in most cases.</param>
		/// <returns>true if the key was deleted</returns>
		/// <throws>IOException if reading the key storage fails</throws>
		/// <throws>PGPException if deleting the key fails</throws>
        public bool DeletePrivateKey(String userId)
        {
            ICollection rings = GetSecretKeyRingCollection(userId);
            bool result = false;
            IEnumerator enumer = rings.GetEnumerator();
            while (enumer.MoveNext()) 
            {
                var secretRing = (PgpSecretKeyRing)enumer.Current;
                this.secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(this.secCollection, secretRing);
                On_RemoveSecretRing(secretRing);
                Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(secretRing.GetPublicKey().KeyId));
                result = true;
                // Only the first matching ring is removed, even when the user id matches several
                // key pairs.
                break;
            }

            // The store is saved even when nothing was deleted.
            Save(false);
            return result;
        }

		/// <summary>
		/// Deletes the first public key found for the given userId. Note that user may have multiple associated
		/// keys (several keypairs)
		/// </summary>
		/// <param name="userId">The user Id of the key. This is the email of the user in most cases.</param>
		/// <returns>true if the key was deleted</returns>
		/// <throws>IOException if reading the key storage fails</throws>
		/// <throws>PGPException if deleting the key fails</throws>
        public bool DeletePublicKey(String userId)
        {
            IEnumerator rings = GetPublicKeyRingCollection(userId).GetEnumerator();
            bool result = false;
            while (rings.MoveNext()) 
            {
                PgpPublicKeyRing pubRing = (PgpPublicKeyRing)rings.Current;
                if (!pubCollection.Contains(pubRing.GetPublicKey().KeyId))
                    continue;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                this.keys.Remove(pubRing.GetPublicKey().KeyId);
                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));

                result = true;
                // Only the first matching ring is removed. The wrapper in keys is also dropped, so
                // later lookups by this key id miss.
                break;
            }

            Save(false);
            return result;
        }

		/// <summary>
		/// Deletes private key identified by the given key Id.
		/// </summary>
		/// <param name="keyId">Key Id of the public key</param>
		/// <returns>true if the key was deleted</returns>
		/// <throws>IOException if reading the key storage fails</throws>
		/// <throws>PGPException if deleting the key fails</throws>
        public bool DeletePrivateKey(long keyId)
        {
            bool result = false;
            PgpSecretKeyRing secretRing = GetSecretKeyRing(keyId);
            if (secretRing != null) 
            {
                this.secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secretRing);
                On_RemoveSecretRing(secretRing);
                Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(secretRing.GetPublicKey().KeyId));
                result = true;
            }
            Save(false);
            return result;
        }

		/// <summary>
		/// Deletes public key identified by the given key Id.
		/// </summary>
		/// <param name="keyId">Key Id of the public key</param>
		/// <returns>true if the key was deleted</returns>
		/// <throws>IOException if reading the key storage fails</throws>
		/// <throws>PGPException if deleting the key fails</throws>
        public bool DeletePublicKey(long keyId)
        {
            bool result = false;
            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);
            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                this.keys.Remove(pubRing.GetPublicKey().KeyId);	// remove wrapper
                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));
                result = true;
            }

            Save(false);
            return result;
        }

		/// <summary>
		/// Deletes the key pair identified by the given key Id.
		/// </summary>
		/// <param name="keyId">Id of the key (can be used KeyPairInformation.getKeyId()))</param>
		/// <returns>true if the key was deleted, false otherwise</returns>
		/// <throws>IOException if reading the key storage fails</throws>
		/// <throws>PGPException if deleting the key fails</throws>
        public bool DeleteKeyPair(long keyId)
        {
            bool result = false;
            PgpSecretKeyRing secretRing = GetSecretKeyRing(keyId);
            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);


            // The public and secret parts are removed independently. The result is true if either
            // one was found.
            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                this.keys.Remove(pubRing.GetPublicKey().KeyId);	// remove wrapper
                result = true;
            }
            if (secretRing != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secretRing);
                result = true;
            }

            Save(false);
            return result;
        }

    #endregion

    #region Generate key pair

        // ----------------------------------------------------------------------------------
        // -------------------- GENERATE KEY PAIR ---------------------

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses Elliptic Curve cryptography.
        /// </summary>
        /// <param name="curve">The Elliptic Curve of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {
            // default values for ECC curves
            return GenerateEccKeyPair(curve, userId, password, new CompressionAlgorithm[] {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB,
                CompressionAlgorithm.UNCOMPRESSED
            }, new HashAlgorithm[] {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.SHA224
            },
            new CypherAlgorithm[] {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128
            });
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses Elliptic Curve cryptography.
        /// </summary>
        /// <param name="curve">The Elliptic Curve of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="validToDate">The date to which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, DateTime validToDate)
        {
            // default values for ECC curves
            return GenerateEccKeyPair(curve, userId, password, new CompressionAlgorithm[] {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB,
                CompressionAlgorithm.UNCOMPRESSED
            }, new HashAlgorithm[] {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.SHA224
            },
            new CypherAlgorithm[] {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128
            }, validToDate);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses Elliptic Curve cryptography.
        /// </summary>
        /// <param name="curve">The Elliptic Curve of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the preferred compression algorithms</param>
        /// <param name="hashingAlgorithmTypes">Array of the preferred hashing algorithms</param>
        /// <param name="cipherTypes">Array of the preferred encryption algorithms</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 or P521 falls back to 256 bits here, while the overload
            // that takes a date throws for an unknown curve.
            var keySize = 256;
            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            // An expiration of 0 days is passed by every overload that takes no expiry date.
            return GenerateKeyPair(keySize, userId, "EC", password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), 0);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses Elliptic Curve cryptography.
        /// </summary>
        /// <param name="curve">The Elliptic Curve of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the preferred compression algorithms</param>
        /// <param name="hashingAlgorithmTypes">Array of the preferred hashing algorithms</param>
        /// <param name="cipherTypes">Array of the preferred encryption algorithms</param>
        /// <param name="validToDate">The date to which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            var keySize = 256;
            if (EcCurve.P256.Equals(curve)) {
                keySize = 256;
            } else if (EcCurve.P384.Equals(curve)) {
                keySize = 384;
            } else if (EcCurve.P521.Equals(curve)) {
                keySize = 521;
            } else {
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "curve");
            }

            // Only whole days count. A date 36 hours ahead gives 1, and a past date gives a
            // negative number.
            var duration = validToDate.Subtract(System.DateTime.Now);

            return GenerateKeyPair(keySize, userId, "EC", password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), duration.Days);
        }

        #endregion

        #region Rsa methods

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses RSA algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="validToDate">The date to which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns>
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            // The remaining time is cut down to whole days, so a date less than 24 hours ahead
            // gives 0, the same value the undated overloads pass.
            var duration = validToDate.Subtract(System.DateTime.Now);

            return GenerateKeyPair(keySize, userId, RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", duration.Days);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses RSA algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns>
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", 0);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses ElGamal algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns>
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", 0);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses ElGamal algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="validToDate">The date to which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            var duration = validToDate.Subtract(System.DateTime.Now);

            return GenerateKeyPair(keySize, userId, ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", duration.Days);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses RSA algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="password">The private password</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns>
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String password)
        {
            // This overload uses a different preference order from GenerateRsaKeyPair, with BZIP2
            // and AES_256 listed first.
            return GenerateKeyPair(keySize, userId, RSA, password, "BZIP2, ZLIB, ZIP, UNCOMPRESSED", "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH", 0);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses the specified key algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="keyAlgorithm">The algorithm of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the preferred compression algorithms</param>
        /// <param name="hashingAlgorithmTypes">Array of the preferred hashing algorithms</param>
        /// <param name="cipherTypes">Array of the preferred encryption algorithms</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), 0);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses the specified key algorithm.
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="keyAlgorithm">The algorithm of the key</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the preferred compression algorithms</param>
        /// <param name="hashingAlgorithmTypes">Array of the preferred hashing algorithms</param>
        /// <param name="cipherTypes">Array of the preferred encryption algorithms</param>
        /// <param name="validToDate">The date to which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            var duration = validToDate.Subtract(System.DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), duration.Days);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses any algorithm. This method offers you the full flexibility in generating OpenPGP key pairs 
        /// Supported names are accessible thought PublicKeyAlgorithmTags class. Strings like "RSA_GENERAL" or "RSA_ENCRYPT" or RSA_SIGN" 
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="keyAlgorithm">The encryption algorithm of the key, popular choices are RSA and ELGAMAL</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the supported compression algorithms strings</param>
        /// <param name="hashingAlgorithmTypes">Array of the supported hashing algorithms strings</param>
        /// <param name="cipherTypes">Array of the supported encryption algorithms strings</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0);
        }

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses any algorithm. This method offers you the full flexibility in generating OpenPGP key pairs 
        /// Supported names are accessible thought PublicKeyAlgorithmTags class. Strings like "RSA_GENERAL" or "RSA_ENCRYPT" or RSA_SIGN" 
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="keyAlgorithm">The encryption algorithm of the key, popular choices are RSA and ELGAMAL</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the supported compression algorithms strings</param>
        /// <param name="hashingAlgorithmTypes">Array of the supported hashing algorithms strings</param>
        /// <param name="cipherTypes">Array of the supported encryption algorithms strings</param>
        /// <param name="validToDate">The date to which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, DateTime validToDate)
        {
            var duration = validToDate.Subtract(System.DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, duration.Days);
        }

        #endregion

        /// <summary>
        /// Automatically generates OpenPGP key pair for the private key user Id password. Uses any algorithm. This method offers you the full flexibility in generating OpenPGP key pairs 
        /// Supported names are accessible thought PublicKeyAlgorithmTags class. Strings like "RSA_GENERAL" or "RSA_ENCRYPT" or RSA_SIGN" 
        /// </summary>
        /// <param name="keySize">The size in bits of the generated key</param>
        /// <param name="userId">The Primary User Id of the key</param>
        /// <param name="keyAlgorithm">The encryption algorithm of the key, popular choices are RSA and ELGAMAL</param>
        /// <param name="password">The private password</param>
        /// <param name="compressionTypes">Array of the supported compression algorithms strings</param>
        /// <param name="hashingAlgorithmTypes">Array of the supported hashing algorithms strings</param>
        /// <param name="cipherTypes">Array of the supported encryption algorithms strings</param>
        /// <param name="expirationAfterDays">The number of days after which the key will expire</param>
        /// <returns>newly generated <a href="#currentKey">key</a></returns> 
        /// <throws>IOException thrown on reading the existing key rings.</throws>
        /// <throws>PGPException thrown key generation fails.</throws>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, long expirationAfterDays)
        {
            Debug("Generating {0} OpenPGP key pair.", keyAlgorithm);
            Debug("Primary User Id is {0}", userId);
            Debug("Key size is {0} bits", keySize);
            Debug("Preferred cipher algorithms are {0}", cipherTypes);
            Debug("Preferred hash algorithms are {0}", hashingAlgorithmTypes);
            Debug("Preferred compression algorithms are {0}", compressionTypes);

            // Generation settings that are not given as arguments come from store fields: PGP 6
            // compatibility, UTC dates, the key-protection cipher and the 2048-bit DSA switch.
            var keyRingGen = CreateKeyRingGenerator(pgp6Compatible, keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, useUtcDate, expirationAfterDays, kekCypher, force2048bitDSA);

            var secretKeyCollection = keyRingGen.GenerateSecretKeyRing();
            var pubKeyCollection = keyRingGen.GeneratePublicKeyRing();

            // Both bundles are replaced with new values that contain the new rings. The public
            // ring is added before On_AddPublicKey is called.
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secretKeyCollection);
            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubKeyCollection);
            On_AddPublicKey(pubKeyCollection);

            // This relies on On_AddPublicKey having registered a wrapper under the master key id.
            // Without it, the next line fails.
            var keyWrapper = (KeyPairInformation)keys[pubKeyCollection.GetPublicKey().KeyId];
            keyWrapper.PublicRing = pubKeyCollection;
            keyWrapper.PrivateRing = secretKeyCollection;
            // The wrapper is stored again under the same master key id, now holding both rings.
            keys[secretKeyCollection.GetPublicKey().KeyId] = keyWrapper;

            // set ultimate trust for current key

            SetTrust(secretKeyCollection.GetPublicKey().KeyId, TrustLevel.Ultimate);

            // Save runs last, so the bundles, the wrapper and the trust change are written
            // together.
            Save(false);
            return keyWrapper;
        }

        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            var keyRing = FindPublicKeyRing(keyId);
            var key = keyRing.GetPublicKey();

            // Unknown is stored by dropping the trust packet, not by writing a zero value.
            if (trustValue == TrustLevel.Unknown)
            {
                // remove the trust packet
                key.trustPk = null;
            }
            else
            {
                var trustPack = new TrustPacket((int)trustValue);
                key.trustPk = trustPack;
            }
            // The key is removed and re-inserted so that the rebuilt ring carries the changed
            // trust packet.
            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, key);

            ReplacePublicKeyRing(keyRing);
        }

        public void SetTrust(string userId, TrustLevel trustValue)
        {
            PgpPublicKeyRing keyRing = FindPublicKeyRing(userId);
            PgpPublicKey key = keyRing.GetPublicKey();

            // Unlike the key id overload, this one always writes a trust packet, even for Unknown.
            var trustPack = new TrustPacket((int)trustValue);
            key.trustPk = trustPack;

            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, key);
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, key);

            ReplacePublicKeyRing(keyRing);
        }

        [Obsolete("User IsVerified(keyId) instead")]
        public bool IsTrusted(long keyId)
        {
            return IsVerified(keyId);
        }

        public bool IsVerified(long keyId)
        {
            // Depth 0 is the starting point of the check.
            return IsVerified(keyId, 0);
        }

        public TrustLevel GetTrust(string userId)
        {
            var keyRing = FindPublicKeyRing(userId);
            var key = keyRing.GetPublicKey();
            // The computed trust starts at depth 1, so maxTrustDepthCheck bounds the chain length
            // counted from here.
            return GetTrust(key, 1);
        }

        public TrustLevel GetTrust(long keyId)
        {
            var keyRing = FindPublicKeyRing(keyId);
            // The key is taken by keyId, so a subkey id evaluates that subkey rather than the
            // master key.
            var key = keyRing.GetPublicKey(keyId);
            return GetTrust(key, 1);
        }

        public TrustLevel GetOwnerTrust(string userId)
        {
            var keyRing = FindPublicKeyRing(userId);
            var key = keyRing.GetPublicKey();

            return GetOwnerTrust(key);
        }

        public TrustLevel GetOwnerTrust(long keyId)
        {
            var keyRing = FindPublicKeyRing(keyId);

            return GetOwnerTrust(keyRing.GetPublicKey());
        }

        private TrustLevel GetOwnerTrust(PgpPublicKey pubKey)
        {
            // Returns only the trust stored on the wrapper, with no evaluation of signatures.
            var wrapper = (KeyPairInformation)keys[pubKey.KeyId];
            return wrapper.Trust;
        }

        /// <summary>
        /// Works out a key's trust. Stored trust wins first, then owned private keys when that
        /// option is set, then trust signatures from introducers, followed recursively up to
        /// maxTrustDepthCheck.
        /// </summary>
        private TrustLevel GetTrust(PgpPublicKey pubKey, int depth)
        {
            // The depth limit stops the recursion through introducers, which would otherwise loop
            // on keys that certify each other.
            if (depth > maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }
            var wrapper = (KeyPairInformation)keys[pubKey.KeyId];
            byte trustVal = (byte)wrapper.Trust;
            // Any stored value above zero is taken as final, and no signatures are checked.
            if (trustVal > 0)
            {
                return wrapper.Trust;
            }
            if (wrapper.HasPrivateKey && this.treatPrivateKeysAsTrusted)
            {
                return TrustLevel.Ultimate;
            }

            TrustLevel trust = TrustLevel.Unknown;

            TrustLevel trustTest = TrustLevel.Unknown;
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                // A key's certification of itself says nothing about trust, so it is skipped.
                if (sig.KeyId == pubKey.KeyId) // its a self-signature
                {
                    continue; // skip it
                }

                var hashedPackets = sig.GetHashedSubPackets();
                // Only certifications that carry a trust signature subpacket are counted.
                if (hashedPackets != null && hashedPackets.HasSubpacket(SignatureSubpacketTag.TrustSig))
                {
                    // check for trusted-introducer
                    if (secCollection.Contains(sig.KeyId))
                    {
                        var trustSig = (TrustSignature)hashedPackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
                        return TrustFromByte((byte)trustSig.TrustAmount);
                    }
                    else
                    {
                        // Other introducers are evaluated one level deeper. The highest trust
                        // found among them is kept.
                        trustTest = GetTrustedIntroducerTrust(sig.KeyId, depth + 1);
                        if ((byte)trust < (byte)trustTest)
                        {
                            trust = trustTest;
                        }
                    }
                }
            }
            // Unknown is returned when no certification adds trust.
            return trust;
        }
        #endregion
    }
}
