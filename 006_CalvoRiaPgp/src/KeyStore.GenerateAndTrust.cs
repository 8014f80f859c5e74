using System;
using Org.BouncyCastle.Utilities.IO;
using System.Collections;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    using CalvoRia.BC;

    public partial class KeyStore
    {
        /// <summary>
        /// Builds a fresh subpacket generator holding a signature's hashed subpackets, except the
        /// tag in toExclude. Only the kinds handled below are carried over; any other hashed
        /// subpacket is dropped. Every copy is written non-critical except two: the issuer key id
        /// is written critical, and notations keep their own critical flag.
        /// </summary>
        private PgpSignatureSubpacketGeneratorExtended CopySignatureExcluding(
            PgpSignatureSubpacketVector hashed, SignatureSubpacketTag toExclude)
        {
            
            PgpSignatureSubpacketGeneratorExtended gen = new PgpSignatureSubpacketGeneratorExtended();

            if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder) && 
                 SignatureSubpacketTag.Placeholder != toExclude)
            {
                foreach (SignatureSubpacket packet in hashed.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    gen.SetPlaceholder(false, packet.GetData());
                }
            }

            // An issuer key id of zero is treated as absent.
            if (hashed.GetIssuerKeyId() != 0 && SignatureSubpacketTag.IssuerKeyId != toExclude)
            {
                gen.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
            }

            // Key flags of zero are treated as absent and not copied.
            if (hashed.GetKeyFlags() > 0 && SignatureSubpacketTag.KeyFlags != toExclude)
            {
                gen.SetKeyFlags(false, hashed.GetKeyFlags());
            }

            // Each notation is copied with its name, value, critical flag and human-readable flag.
            if (hashed.GetNotationDataOccurences().Length != 0 && SignatureSubpacketTag.NotationData != toExclude)
            {
                for (int i = 0; i < hashed.GetNotationDataOccurences().Length; i++)
                {
                    NotationData notation = hashed.GetNotationDataOccurences()[i];
    				gen.SetNotationData(notation.IsCritical(), notation.IsHumanReadable, notation.GetNotationName(), notation.GetNotationValue());
			    }
            }

            if (hashed.GetPreferredCompressionAlgorithms() != null && SignatureSubpacketTag.PreferredCompressionAlgorithms != toExclude)
            {
                gen.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
            }

            if (hashed.GetPreferredHashAlgorithms() != null && SignatureSubpacketTag.PreferredHashAlgorithms != toExclude)
            {
                gen.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
            }

            if (hashed.GetPreferredSymmetricAlgorithms() != null && SignatureSubpacketTag.PreferredSymmetricAlgorithms != toExclude)
            {
                gen.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
            }

            hashed.GetSignatureCreationTime();
            // Creation time is always copied unless it is the excluded tag.
            if (SignatureSubpacketTag.CreationTime != toExclude)
            {
                gen.SetSignatureCreationTime(false, hashed.GetSignatureCreationTime());
            }

            // A signature expiry of zero means it never expires, so the expiry is only copied when
            // positive.
            if (hashed.GetSignatureExpirationTime() > 0 && SignatureSubpacketTag.ExpireTime != toExclude)
            {
                gen.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
            }

            

            if (hashed.GetSignerUserId() != null && SignatureSubpacketTag.SignerUserId != toExclude)
            {
                gen.SetSignerUserId(false, hashed.GetSignerUserId());
            }

            // Only a true primary flag is written. A false one is dropped, which reads the same.
            if (hashed.IsPrimaryUserId() && SignatureSubpacketTag.PrimaryUserId != toExclude)
            {
                gen.SetPrimaryUserId(false, true);
            }
            
            // A key expiry of zero means no expiry and is left out for the same reason.
            if (hashed.GetKeyExpirationTime() > 0  && SignatureSubpacketTag.KeyExpireTime != toExclude)
            {
                gen.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
            }           

            return gen;
        }

        


        private static string FindCertifiedUserId(PgpPublicKey key, PgpSignature sig)
        {
            foreach (string id in key.GetUserIds())
            {
                IEnumerable idSigs = key.GetSignaturesForId(id);
                if (idSigs == null)
                {
                    continue;
                }
                foreach (PgpSignature s in idSigs)
                {
                    if (ReferenceEquals(s, sig))
                    {
                        return id;
                    }
                }
            }
            return null;
        }

        private KeyPairInformation ChangeKeyExpirationTime(PgpPublicKeyRing pubRing, long keyId, string privateKeyPassword, double validSeconds)
        {

            PgpPublicKey key = null;
            key = pubRing.GetPublicKey(keyId);

            // Without a matching secret ring nothing can be re-signed, so the call fails before
            // any signature is touched.
            PgpSecretKeyRing secRing = GetSecretKeyRing(key.KeyId);
            if (secRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }


            // Only the first signature on the key that carries key flags is replaced. The method
            // returns right after re-signing it, and it returns null when no signature on the key
            // has key flags.
            foreach (PgpSignature sig in key.GetSignatures())
            {

                if (sig.HasSubpackets)
                {

                    PgpSignatureSubpacketVector hashed = sig.GetHashedSubPackets();
                    if (hashed != null && hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                    {
                        // copy the existing pkts
                        PgpSignatureSubpacketGeneratorExtended pkts = CopySignatureExcluding(hashed, SignatureSubpacketTag.KeyExpireTime);
                        // When validSeconds is zero or negative no expiry is written. The copy
                        // above has already left out the old expiry, so the re-signed key then has
                        // no expiry at all.
                        if (validSeconds > 0)
                        {                            
                            // The key expiry subpacket counts seconds from the key's creation, not
                            // from now, so the time already elapsed is added to the requested
                            // span. Example: a key created 10 days ago (864000 s) with
                            // validSeconds 86400 gives 950400, which ends one day from now. The
                            // sum is cast to int, so it must stay under int.MaxValue seconds,
                            // about 68 years after creation.
                            TimeSpan keyCreated = DateTime.Now.Subtract(key.CreationTime);
                            pkts.SetKeyExpirationTime(false, (int)(keyCreated.TotalSeconds + validSeconds));
                        }                        

                        // key is being updated
                        PgpSignatureSubpacketVector newPkts = pkts.Generate();
                        PgpSignatureGenerator sGen = new PgpSignatureGenerator(sig.KeyAlgorithm, sig.HashAlgorithm);

                        // The old certification is taken off before the new one is added, so the
                        // key never carries both the old and the new expiry.
                        PgpPublicKey k = PgpPublicKey.RemoveCertification(key, sig);

                        // Signing always uses the ring's master secret key, whichever key keyId
                        // names, unlocked with the given password.
                        sGen.InitSign(sig.SignatureType, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));
                        sGen.SetHashedSubpackets(newPkts);
                        sGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());

                        PgpSignature certification = null;

                        // A signature flagged as primary is redone over the first user id the key
                        // lists, which is taken to be the primary one. A signature on another
                        // user id of the master key is redone over that user id. Any other
                        // signature is redone over the ring's master key and this key. All keep
                        // the original signature type and algorithms.
                        if (hashed.IsPrimaryUserId())
                        {
                            // this is the primary key, the used id that we have to use in order 
                            // to resign is a primary one (should be only one)
                            string pid = null;
                            foreach (string tid in key.GetUserIds())
                            {
                                pid = tid;
                                                                
                                break;
                            }
                            certification = sGen.GenerateCertification(pid, k);
                            k = PgpPublicKey.AddCertification(k, pid, certification);
                        }
                        else
                        {
                            string uid = key.IsMasterKey ? FindCertifiedUserId(key, sig) : null;
                            if (uid != null)
                            {
                                certification = sGen.GenerateCertification(uid, k);
                                k = PgpPublicKey.AddCertification(k, uid, certification);
                            }
                            else
                            {
                                certification = sGen.GenerateCertification(pubRing.GetPublicKey(), k);
                                k = PgpPublicKey.AddCertification(k, certification);
                            }
                        }
                        
                        
                        // Key rings are rebuilt rather than changed in place. Remove and insert
                        // give a new ring, and ReplacePublicKeyRing must store it or the change is
                        // lost.
                        pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, key);
                        pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, k);

                        ReplacePublicKeyRing(pubRing);

                        // The result is the entry registered under the ring's master key id, even
                        // when keyId named a subkey.
                        return (KeyPairInformation)this.keys[pubRing.GetPublicKey().KeyId];
                    }
                }
            }


            return null;

        }

		/**
		 * Changes the encryption algorithm for the KeyEncryptionKey (KEK) of 
		 * the secret keydring that owns that email-address/user-id.
		 * 
		 * */
        public void ChangeKeyKEKCypher(string userId, string privateKeyPassword, CypherAlgorithm newKEKCypher)     
        {            
            // userId only selects the ring. The change then applies to the whole ring, looked up
            // again by its master key id.
            PgpSecretKeyRing secKeyRing = FindSecretKeyRing(userId);
            ChangeKeyKEKCypher(secKeyRing.GetSecretKey().KeyId, privateKeyPassword, newKEKCypher);
        }

        public void ChangeKeyKEKCypher(long keyId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing secKeyRing = FindSecretKeyRing(keyId);
            

            SymmetricKeyAlgorithmTag oldKEKCypher = secKeyRing.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // The old password is reused as the new one, so only the cipher protecting the
                // secret keys changes. A null password is used as the empty string for both.
                secKeyRing = PgpSecretKeyRing.CopyWithNewPassword(secKeyRing
                                        , privateKeyPassword == null ? "".ToCharArray() : privateKeyPassword.ToCharArray()
                                        , privateKeyPassword == null ? "".ToCharArray() : privateKeyPassword.ToCharArray()
                                        , BaseLib.ParseSymmetricAlgorithm(newKEKCypher.ToString())
                                        , new SecureRandom()); //need the random number generator			
                ReplaceSecretKeyRing(secKeyRing);
            }
            catch(PgpException e)
            {
                // This message text is taken as the sign of a wrong password. Because the match is
                // on wording, any other message surfaces as the original PgpException.
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException("The provided old password is incorrect.",e);
                }
                else
                    throw e;
            }
        }

        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }


            // "Primary" here is simply the first user id the master key lists. It is replaced when
            // present; otherwise the new id is added.
            IEnumerator _enum = pubRing.GetPublicKey().GetUserIds().GetEnumerator();            
            string oldUserId = null;
            if (_enum.MoveNext())
            {
                oldUserId = (string)_enum.Current;
            }


            // depends of the system to decide which user Id is primary :)
            if (oldUserId != null)
            {
                ChangeUserId(keyId, privateKeyPassword, oldUserId, newUserId);
            }
            else
            {
                AddUserId(keyId, privateKeyPassword, newUserId);
            }

        }

	    /// <summary>
	    /// Permanently removes the collection of secret key rings that are associated 
	    /// with the user Id.
	    /// 
	    /// Use with EXTREME caution as the removed Key-Ring will be irretrivable.
	    /// </summary>
	    /// <param name="userId">The user Id</param>
		///<returns>True if a secret key association existed for the user Id</returns>
	    public bool DeletePrivateKey(string userId)
	    {
	        ICollection toRemoveECCollection = GetSecretKeyRingCollection(userId);
	        bool wasContained = false;

	        // Only the first ring matching the user id is removed, even if several match. The
	        // store is saved whether or not anything was removed.
	        foreach (PgpSecretKeyRing secRing in toRemoveECCollection)
	        {
	            secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);

                On_RemoveSecretRing(secRing);
                
                Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(secRing.GetPublicKey().KeyId));

	            wasContained = true;

                break; // remove the first one
	        }

	        Save(false);

	        return wasContained;
	    }

        /// <summary>
        /// Permanently removes the collection of public key rings that are associated 
        /// with the user Id.
        /// 
        /// Use with EXTREME caution as the removed Key-Ring will be irretrivable.
        /// </summary>
        /// <param name="userId">The user Id</param>
        ///<returns>True if a key association existed for the user Id</returns>
        public bool DeletePublicKey(string userId)
        {
            ICollection toRemoveECCollection = GetPublicKeyRingCollection(userId);
            bool wasContained = false;

            // Same first-match rule as DeletePrivateKey. The key's entry in keys is dropped
            // together with the ring, so trust lookups no longer find it.
            foreach (PgpPublicKeyRing pubRing in toRemoveECCollection)
            {
                if (!pubCollection.Contains(pubRing.GetPublicKey().KeyId))
                    continue;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                keys.Remove(pubRing.GetPublicKey().KeyId);
             
                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));

                wasContained = true;


                break;
            }

            Save(false);

            return wasContained;
        }


        /// <summary>
        /// Permanently removes the secret key rings associated with the KeyId 
        /// 
        /// Use with EXTREME caution as the removed Key-Ring will be irretrivable.
        /// </summary>
        /// <param name="keyId">The key Id</param>
        ///<returns>True if a secret key association existed for the key Id</returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool found = false;


            PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);
            if (secRing != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                On_RemoveSecretRing(secRing);

                Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(secRing.GetPublicKey().KeyId));
                found = true;
            }
            

            // Saved even when no ring was found.
            Save(false);

            return found;
        }

        /// <summary>
        /// Permanently removes the public key rings associated with the KeyId 
        /// 
        /// Use with EXTREME caution as the removed Key-Ring will be irretrivable.
        /// </summary>
        /// <param name="keyId">The key Id</param>
        ///<returns>True if a key association existed for the key Id</returns>
        public bool DeletePublicKey(long keyId)
        {
            bool found = false;

            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);
            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                keys.Remove(pubRing.GetPublicKey().KeyId);

                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));
                found = true;
            }

            
            Save(false);

            return found;
        }

        /// <summary>
        /// Remove both private and public parts of KeyPair
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool DeleteKeyPair(long keyId)
        {
            // Each half is removed on its own, so a store holding only one half still has it
            // removed. The result is true if either half was found.
            bool found = false;

            PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);
            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                keys.Remove(pubRing.GetPublicKey().KeyId);

                found = true;
            }

            if (secRing != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
             
                found = true;
            }

            Save(false);

            return found;            
        }


        /// <summary>
        /// Generates Elliptic Curve key pair using recommended settings. 
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            return GenerateEccKeyPair(curve, userId, password,

                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },

                new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },

                //256 length decryption is recommended and is the highest security level so the rest are listed in a descending order of security level
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128 }
        );
        }

        /// <summary>
        /// Generates Elliptic Curve key pair using recommended settings. 
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, DateTime validToDate)
        {
            return GenerateEccKeyPair(curve, userId, password,

                new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },

                new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },

                //256 length decryption is recommended and is the highest security level so the rest are listed in a descending order of security level
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128 },

                validToDate
                
        );
        }

        /// <summary>
        /// Generates Elliptic Curve key pair using the supplied settings. 
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <returns></returns>               
        public KeyPairInformation GenerateEccKeyPair(
            EcCurve curve, string userId, string password
            , CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {

            // Any curve other than P384 and P521 falls back to 256. The trailing 0 means the pair
            // never expires.
            int keySize = 256;
            if (EcCurve.P384.Equals(curve))
            {
                
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            
            return GenerateKeyPair(
                keySize, userId, EC, password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), 0);
        }


        /// <summary>
        /// Generates Elliptic Curve key pair using the supplied settings. 
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <param name="validToDate"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(
            EcCurve curve, string userId, string password
            , CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes
            , DateTime validToDate)
        {
            // Unlike the overload without a date, an unrecognised curve is rejected here.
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
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "curve");
            }

            // TimeSpan.Days truncates toward zero. A date 36 hours ahead gives 1 day, and one less
            // than 24 hours ahead gives 0, which the final GenerateKeyPair overload documents as
            // never expiring.
            TimeSpan validDate = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(
                keySize, userId, EC, password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes),
                validDate.Days);
        }

        public KeyPairInformation GenerateRsaKeyPair(int keySize, string userId, string password, DateTime validToDate)
        {
            // Same day truncation as in GenerateEccKeyPair: less than a full day ahead gives 0.
            TimeSpan validDate = validToDate.Subtract(DateTime.Now);
            // The strings list algorithm names in preference order, most preferred first.
            return GenerateKeyPair(
                keySize, userId, KeyStore.RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH",
                validDate.Days);
        }

        public KeyPairInformation GenerateRsaKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(
                keySize, userId, KeyStore.RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH");
        }
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(
                keySize, userId, KeyStore.ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH");
        }

        public KeyPairInformation GenerateElgamalKeyPair(int keySize, string userId, string password, DateTime validToDate)
        {
            TimeSpan validDate = validToDate.Subtract(DateTime.Now); 
            return GenerateKeyPair(
                keySize, userId, KeyStore.ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB", "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH",
                validDate.Days);
        }


        /// <summary>
        /// Generates a keyPair with the following default specifications:
        /// Key Encryption - RSA
        /// Compression - BZIP2, ZLIB, ZIP, UNCOMPRESSED
        /// Signing/Message Digest - SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5
        /// Cypher - AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string password)
        {
            // The order here differs from GenerateRsaKeyPair: BZIP2 and AES_256 come first.
            return GenerateKeyPair(keySize, userId, KeyStore.RSA, password, "BZIP2, ZLIB, ZIP, UNCOMPRESSED", "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH");
        }
        
        /// <summary>
        /// Generates a keyPair with the specified specifications:
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), 0);
        }

        /// <summary>
        /// Generates a keyPair with the specified specifications:
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0);
        }

        /// <summary>
        /// Generates a keyPair with the specified specifications:
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            TimeSpan validDate = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), (long)validDate.Days);
        }

        /// <summary>
        /// Generates a keyPair with the specified specifications:
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes"></param>
        /// <param name="hashingAlgorithmTypes"></param>
        /// <param name="cipherTypes"></param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, DateTime validToDate)
        {
            TimeSpan validDate = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, (long)validDate.Days);
        }


        /// <summary>
        /// Generates a keyPair with the specified specifications:
        /// </summary>
        /// <param name="keySize"></param>
        /// <param name="userId"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="password"></param>
        /// <param name="compressionTypes">Preference order of compression(s). Delimited with commas e.g "ZLIB,ZIP"</param>
        /// <param name="hashingAlgorithmTypes">Preference order of hashing algorithm(s). Delimited with commas e.g "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5"</param>
        /// <param name="cipherTypes">Preference order of cipher(s). Delimited with commas e.g "AES_256, AES_192, AES_128"</param>
        /// <param name="expirationAfterDays">Key expiration in days after creation. 0 means never expires</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, long expirationAfterDays)
        {
            Debug("Generating {0} OpenPGP key pair.", keyAlgorithm);
            Debug("Primary User Id is {0}", userId);
            Debug("Key size is {0} bits", keySize);
            Debug("Preferred cipher algorithms are {0}", cipherTypes);
            Debug("Preferred hash algorithms are {0}", hashingAlgorithmTypes);
            Debug("Preferred compression algorithms are {0}", compressionTypes);

            // Store-wide settings (pgp6Compatible, useUtcDate, kekCypher, force2048bitDSA) shape
            // every generated pair, not only the arguments passed in.
            PgpKeyRingGenerator pgpKeyRingGenerator = CreateKeyRingGenerator(pgp6Compatible, keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, useUtcDate, expirationAfterDays, kekCypher, force2048bitDSA);
            PgpSecretKeyRing pgpSecretKeyRing = pgpKeyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing pgpPublicKeyRing = pgpKeyRingGenerator.GeneratePublicKeyRing();
            
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, pgpSecretKeyRing);

            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pgpPublicKeyRing);
            // The lookup right after this call reads the keys entry for the new public ring and
            // fills in both rings on it.
            On_AddPublicKey(pgpPublicKeyRing);

            KeyPairInformation info = (KeyPairInformation)keys[pgpPublicKeyRing.GetPublicKey().KeyId];
                        
            info.PublicRing = pgpPublicKeyRing;                        
            info.PrivateRing = pgpSecretKeyRing;
            this.keys[pgpSecretKeyRing.GetPublicKey().KeyId] = info;

            // A newly generated pair gets ultimate ownertrust. The save comes after, so the stored
            // state includes that trust.
            SetTrust(pgpSecretKeyRing.GetPublicKey().KeyId, TrustLevel.Ultimate);

            Save(false);
            return info;
        }
#region Trust Calculation

        /// <summary>
        /// 	Set the ownertrust for a key
        /// </summary>
        /// <param name="keyId">The key Id</param>
        /// <param name="trustValue">the trust level</param>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            // A trust value of 0 removes the trust packet instead of writing a zero.
            if ((int)trustValue == 0)
            {
                pubKey.trustPk = null;
            }
            else
            {
                TrustPacket newTrustPacket = new TrustPacket((int)trustValue);
                pubKey.trustPk = newTrustPacket;
            }


            // The key object is changed in place, but the ring is rebuilt with remove and insert
            // so that the new ring is the one stored.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// 	Set the ownertrust for a key
        /// </summary>
        /// <param name="userId">The userId</param>
        /// <param name="trustValue">the trust level</param>
        public void SetTrust(string userId, TrustLevel trustValue)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            // Unlike the keyId overload, a packet is always written here, even for a value of 0.
            TrustPacket newTrustPacket = new TrustPacket((int)trustValue);
            pubKey.trustPk = newTrustPacket;

            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            ReplacePublicKeyRing(pubRing);
        }

		/// <summary>
		/// 	Returns true if the key has been verified to belong to the user according
		/// 	to our definition, as follows:
		/// 		1.	We can prove it was signed with one of the keys with the secret key
		/// 			collections, or
		/// 		2.	We can trust it was signed by a key we have been introduced to.
		/// 		3.	It has been signed by three marginal trust paths (configurable)
		/// </summary>
		/// <param name="keyId">The Id of the key</param>
		/// <returns>True if the key is considered trusted</returns>
		[Obsolete("User IsVerified(keyId) instead")]
		public bool IsTrusted(long keyId)
		{
            return IsVerified(keyId);
		}

        /// <summary>
        /// 	Returns true if the key has been verified to belong to the user according
        /// 	to our definition, as follows:
        /// 		1.	We can prove it was signed with one of the keys with the secret key
        /// 			collections, or
        /// 		2.	We can trust it was signed by a key we have been introduced to.
        /// 		3.	It has been signed by three marginal trust paths (configurable)
        /// </summary>
        /// <param name="keyId">The Id of the key</param>
        /// <returns>True if the key is considered trusted</returns>
        public bool IsVerified(long keyId)
        {
            // Starts at depth 0, while GetTrust starts at depth 1.
            return IsVerified(keyId, 0);
        }




        /// <summary>
        /// 	Get the generic trust for a key
        /// </summary>
        /// 
        /// <param name="userId">
        /// The userId
        /// </param>
        /// 
        /// <returns>
        /// The trust level.
        /// </returns>
        public TrustLevel GetTrust(string userId)
        {
            PgpPublicKey pubKey = FindPublicKeyRing(userId).GetPublicKey();
            return GetTrust(pubKey, 1);
        }

        /// <summary>
        /// 	Get the generic trust for a key
        /// </summary>
        /// <param name="keyId">
        /// The key Id
        /// </param>
        /// <returns>
        /// The trust level.
        /// </returns>
        public TrustLevel GetTrust(long keyId)
        {
            PgpPublicKey pubKey = FindPublicKeyRing(keyId).GetPublicKey(keyId);
            return GetTrust(pubKey, 1);
        }



        /// <summary>
        /// 	Get the ownertrust of a key
        /// </summary>
        /// <param name="userId">
        /// The userId
        /// </param>
        /// <returns>
        /// The trust level.
        /// </returns>
        public TrustLevel GetOwnerTrust(string userId)
        {
            // Returns only the stored value, like the keyId overload below.
            PgpPublicKey pubKey = FindPublicKeyRing(userId).GetPublicKey();
            return GetOwnerTrust(pubKey);
        }

        /// <summary>
        /// 	Get the ownertrust of a key
        /// </summary>
        /// <param name="keyId">
        /// The id of the key to get ownertrust for
        /// </param>
        /// <returns>
        /// The trust level.
        /// </returns>
        public TrustLevel GetOwnerTrust(long keyId)
        {
            PgpPublicKeyRing pubKeyRing = FindPublicKeyRing(keyId);
            return GetOwnerTrust(pubKeyRing.GetPublicKey());
        }


        /// <summary>
        /// 	Gets the trust set on the key with the ownertrust flag in the trust packet.
        /// </summary>
        /// <param name="pubKey">The Bouncycastle Key to get ownertrust for</param>
        /// <returns>The trust level</returns>
        private TrustLevel GetOwnerTrust(PgpPublicKey pubKey)
        {
            // Stored value only, with no signature walk. The key must have an entry in keys.
            return ((KeyPairInformation)(keys[pubKey.KeyId])).Trust;
        }

        /// <summary>
        /// Gets the generic trust for this key.
        /// 
        /// The trust stored for the key is returned if it has been set. Otherwise,
        /// when private keys are treated as trusted and the key has a private part,
        /// it is ultimately trusted. Otherwise the trust signatures of the
        /// certifications made by other keys are followed recursively and the
        /// highest trust found is returned.
        /// 
        /// No check is made for validity dates or whether the key has been revoked.
        /// </summary>
        /// <param name="pubKey">The key to recursively get trust for</param>
        /// <param name="depth">The depth at which we are recursing</param>
        /// <returns>The Trust level of the key</returns>
        private TrustLevel GetTrust(PgpPublicKey pubKey, int depth)
        {

            // abort at this depth.
            if (depth > maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }

            // Every key reached must have an entry in keys. A stored trust above zero wins over
            // anything signatures could give.
            KeyPairInformation info = (KeyPairInformation)keys[pubKey.KeyId];

            if ((int)info.Trust > 0)
            {
                return info.Trust;
            }

            // if this flag is set to true and it is has private key then is ultimate
            if (info.HasPrivateKey && treatPrivateKeysAsTrusted)
            {
                return TrustLevel.Ultimate;
            }


            // maximal trust established this chain of signatures
            TrustLevel returnLevel = TrustLevel.Unknown;

            TrustLevel trustAmount = TrustLevel.Unknown;

            // For all signatures on this key of the user Id certification type
            foreach (PgpSignature pgpSig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {

                // Self certification doesn't normally prove the acceptance of the data contained in the certification
                if (pgpSig.KeyId != pubKey.KeyId && IsCertificationValid(pgpSig, pubKey))
                {
                    PgpSignatureSubpacketVector hashedSubPackets = pgpSig.GetHashedSubPackets();

                    // Non existing trust packets for whatever reason should be ignored
                    if (hashedSubPackets != null && hashedSubPackets.HasSubpacket(SignatureSubpacketTag.TrustSig))
                    {                        
                        // If we have made this signature ourselves, check that
                        // we have set the trust on our *our* keyring
                        if (secCollection.Contains(pgpSig.KeyId))
                        {
                            TrustSignature trustSignature = (TrustSignature)hashedSubPackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
                            return TrustFromByte((byte)(trustSignature.TrustAmount));
                        }

                        // if not we check that we found the signature through keys already checked
                        trustAmount = GetTrustedIntroducerTrust(pgpSig.KeyId, depth + 1);
                        if (returnLevel < trustAmount)
                        {
                            returnLevel = trustAmount;
                        }
                    }
                }
            }
            return returnLevel;
        }

        /// <summary>
        /// Get the trust amount for this key in the capacity of being a TrustedIntroducer.
        /// TrustedIntroducer keys are keys that have signed other keys and are trusted.
        /// </summary>
        /// <param name="keyId">A key that is listed to be a trusted introducer</param>
        /// <param name="depth">how "far removed" this key is from the top. 1 denotes top.</param>
        /// <returns></returns>
        private TrustLevel GetTrustedIntroducerTrust(long keyId, int depth)
        {
            // abort at this depth
            if (depth > maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }

            // if the key is of no interest i.e. we have no reference to it return zero as trust
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);

            if (pubRing == null)
            {
                return TrustLevel.Unknown;
            }

            PgpPublicKey key = pubRing.GetPublicKey();


            // The stored-trust shortcut applies only at depth 1. Deeper introducers count only
            // through trust signatures.
            if (depth == 1)
            {
                KeyPairInformation info = (KeyPairInformation)keys[key.KeyId];
                // if the introducer is trusted by 120 or more return that level.
                if ((int)info.Trust >= 120)
                {
                    return info.Trust;
                }
            }
            TrustLevel trustedIntroducerTrust = TrustLevel.Unknown;


            // Maximum trust indication starting at this point.
            TrustLevel localTrust = TrustLevel.Unknown;

            // for all certifications of the key
            foreach (PgpSignature pgpSig in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {

                // Self certification doesn't normally prove the trust in the Introduce Key.
                if (pgpSig.KeyId != key.KeyId && IsCertificationValid(pgpSig, key))
                {

                    PgpSignatureSubpacketVector hashedSubPackets = pgpSig.GetHashedSubPackets();
                    TrustSignature trustSignature = hashedSubPackets == null ? null : (TrustSignature)hashedSubPackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
                    // A trust signature of depth n lets its signer vouch up to n levels away.
                    // Signatures whose depth is below the current level are skipped.
                    if (trustSignature != null && trustSignature.Depth >= depth)
                    {

                        // if we find the signature of the key in our private keystore chain we use that
                        if (secCollection.Contains(pgpSig.KeyId))
                        {
                            if (trustSignature.Depth >= depth)
                            {
                                // when we are looking at the direct key return the trust amount in the signature
                                localTrust = TrustFromByte((byte)trustSignature.TrustAmount);
                            }

                        }
                        // if not continue to look to the next level
                        else
                        {
                            localTrust = GetTrustedIntroducerTrust(pgpSig.KeyId, depth + 1);


                        }

                        if (localTrust < trustedIntroducerTrust)
                        {
                            localTrust = trustedIntroducerTrust;
                        }
                        trustedIntroducerTrust = localTrust;


                    }


                }
            }

            // localTrust holds the highest trust of the qualifying signatures, or Unknown if no
            // signature qualified.
            return localTrust;
        }

        /// <summary>
        /// Maps a trust amount to a level: 0–59 Unknown, 60–119 Marginal, 120–254 Trusted, and only
        /// 255 Ultimate. Example: 120 gives Trusted, and 254 is still Trusted.
        /// </summary>
        private static TrustLevel TrustFromByte(byte trust)
        {
            if (trust < 60)
            {
                return TrustLevel.Unknown;
            }

            if (trust < 120)
            {
                return TrustLevel.Marginal;
            }
            if (trust < 255)
            {
                return TrustLevel.Trusted;
            }

            return TrustLevel.Ultimate;

        }

        private bool IsCertificationValid(PgpSignature sig, PgpPublicKey key)
        {
            // The signer is looked up among the public rings first, then among the secret keys. An
            // unknown signer yields false without any verification.
            PgpPublicKeyRing signerRing = GetPublicKeyRing(sig.KeyId);
            PgpPublicKey signer = signerRing == null ? null : signerRing.GetPublicKey(sig.KeyId);
            if (signer == null && secCollection.Contains(sig.KeyId))
            {
                signer = secCollection.GetSecretKey(sig.KeyId).PublicKey;
            }
            if (signer == null)
            {
                return false;
            }

            try
            {
                foreach (string id in key.GetUserIds())
                {
                    IEnumerable idSigs = key.GetSignaturesForId(id);
                    if (idSigs == null)
                    {
                        continue;
                    }
                    foreach (PgpSignature s in idSigs)
                    {
                        // Matching is by reference, so sig must be an object taken from key
                        // itself; an equal signature from elsewhere is not found. Only
                        // certifications on user ids are checked, so a signature not tied to a
                        // user id yields false.
                        if (ReferenceEquals(s, sig))
                        {
                            sig.InitVerify(signer);
                            return sig.VerifyCertification(id, key);
                        }
                    }
                }
            }
            catch (PgpException)
            {
                // A Bouncy Castle error during verification counts as an invalid certification
                // instead of being thrown.
                return false;
            }

            return false;
        }




        private bool IsVerified(long keyId, int depth)
        {
            // The ring lookup runs before the depth check, and the key must have an entry in keys.
            PgpPublicKey key = FindPublicKeyRing(keyId).GetPublicKey(keyId);

            // If the depth is deeper than the maximum then return not trusted
            if (depth > maxTrustDepthCheck)
            {
                return false;
            }

            // if key is trusted. Do not need any further checks
        	if ((int)((KeyPairInformation)(keys[key.KeyId])).Trust >= 120)
            {
                return true;
            }

            if (IsTrustedByUs(key))
            {
                return true;
            }
			
			
            // marginals is shared by all three loops below, so default, casual and positive
            // certifications add up. Example: with marginalsNeeded at 3, one marginal default
            // certification plus two marginal positive ones verify the key. Each marginal
            // introducer counts once, however many of its certifications the key carries. If
            // marginalsNeeded is zero or less, the first valid certification from another key is
            // enough.
            int marginals = 0;
            System.Collections.Generic.HashSet<long> countedMarginals = new System.Collections.Generic.HashSet<long>();

	        // for all certifications of the key
            foreach (PgpSignature pgpSig in key.GetSignaturesOfType(PgpSignature.DefaultCertification)) 
            {
		
                // and self cert doesnt count
		        if (pgpSig.KeyId != key.KeyId && IsCertificationValid(pgpSig, key)) 
                {
	
			        // if it is an introducer and it's trusted
			        if (IsTrustedIntroducer (pgpSig.KeyId, 1)) 
                    {
			            return true;
                    }
			
			        // otherwise check if the introducer is a marginal introducer and if we
			        // have seen enough marginals against to trust this key.
			        if (IsMarginalIntroducer (pgpSig.KeyId) && countedMarginals.Add(pgpSig.KeyId))
                    {
			            marginals++;
                        }

				    if (marginals >= marginalsNeeded) 
                    {
    				    return true;
                    }
                }
            }

	    // for all casual certifications of the key
        foreach (PgpSignature pgpSig in key.GetSignaturesOfType(PgpSignature.CasualCertification)) 
        {
            // and self cert doesnt count
			if (pgpSig.KeyId != key.KeyId && IsCertificationValid(pgpSig, key))
            {

			    // if it is an introducer and this introducer is trusted
				if (IsTrustedIntroducer (pgpSig.KeyId, 1)) 
                {
			        return true;
                }
			
			    // otherwise check if the introducer is a marginal introducer and if we
			    // have seen enough marginals against to trust this key.
			    if (IsMarginalIntroducer (pgpSig.KeyId) && countedMarginals.Add(pgpSig.KeyId))
                {
			        marginals++;
                }
				
				if (marginals >= marginalsNeeded) 
                {
				    return true;
                }
            }
        }

	    // for all positive certifications of the key
        foreach (PgpSignature pgpSig in key.GetSignaturesOfType(PgpSignature.PositiveCertification)) 
        {
            // and self cert doesnt count
			if (pgpSig.KeyId != key.KeyId && IsCertificationValid(pgpSig, key))
            {

			    // if it is an introducer and this introducer is trusted
				if (IsTrustedIntroducer (pgpSig.KeyId, 1)) 
                {
			        return true;
                }
			
			    // otherwise check if the introducer is a marginal introducer and if we
			    // have seen enough marginals against to trust this key.
			    if (IsMarginalIntroducer (pgpSig.KeyId) && countedMarginals.Add(pgpSig.KeyId))
                {
			        marginals++;
                }
				
				if (marginals >= marginalsNeeded) 
                {
				    return true;
                }
            }
        }
	
            // Reached when no path hit the needed count, including for a key with no
            // certifications from other keys.
            return false;
        }

        /// <summary>
        /// Uses only the introducer's stored trust, without following its signatures. An introducer
        /// with no public ring is never marginal. Any stored value of 60 or more counts, higher
        /// levels included.
        /// </summary>
        private bool IsMarginalIntroducer(long keyId)
        {
			
			// if the key is of no interest i.e. we have no reference to it return zero as trust
	    	PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);

            if (pubRing == null)
            {
                return false;
            }

            PgpPublicKey key = pubRing.GetPublicKey();
			
            KeyPairInformation info = (KeyPairInformation)keys[key.KeyId];
            // if the introducer is trusted by 60 or more it is a marginal introducer.
            if ((int)info.Trust >= 60)
            {
                return true;
            }


            return false;
        }


#endregion Trust calculation
    }
}
