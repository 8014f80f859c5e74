using System;
using System.Collections;
using System.Security.Cryptography;

using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;

using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp {
    public partial class KeyStore
    {
        /// <summary>
        /// Generate a new keypair and add them to the keystore.
        /// </summary>
        /// <param name ="keySize">The size of the key pair (in bits).</param>
        /// <param name ="userId">The primary user id of the key (in email form).</param>
        /// <param name ="keyAlgorithm">The algorithm to use to generate the key.</param>
        /// <param name ="password">The password used to encrypt the secret key.</param>
        /// <param name ="compressionTypes">The comma seperated list of the compression algorithms.</param>
        /// <param name ="hashingAlgorithmTypes">The comma seperated list of the hashing algorithms.</param>
        /// <param name ="cipherTypes">The comma seperated list of the cipher algorithms.</param>
        /// <param name ="expirationAfterDays">Key expiration - days - after key creation date</param>
        /// <returns>information about the generated KeyPair.</returns>
        public KeyPairInformation GenerateKeyPair(
            int keySize,
            string userId,
            string keyAlgorithm,
            string password, string compressionTypes,
            string hashingAlgorithmTypes,
            string cipherTypes
            , long expirationAfterDays
            )

        {
            Debug("Generating {0} OpenPGP key pair.", keyAlgorithm);
            Debug("Primary User Id is {0}", userId);
            Debug("Key size is {0} bits", keySize);
            Debug("Preferred cipher algorithms are {0}", cipherTypes);
            Debug("Preferred hash algorithms are {0}", hashingAlgorithmTypes);
            Debug("Preferred compression algorithms are {0}", compressionTypes);

            PgpKeyRingGenerator keyRingGenerator = CreateKeyRingGenerator(
                                                        pgp6Compatible,
                                                        keySize,
                                                        userId,
                                                        keyAlgorithm,
                                                        password,
                                                        compressionTypes,
                                                        hashingAlgorithmTypes,
                                                        cipherTypes,
                                                        useUtcDate,
                                                        expirationAfterDays,
                                                        kekCypher,
                                                        force2048bitDSA
                                                    );

            // Generate the Key
            PgpSecretKeyRing secKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            PgpPublicKeyRing pgpKeyRing = keyRingGenerator.GeneratePublicKeyRing();

            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secKeyRing);
            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pgpKeyRing);

            // save the new info to the internal keystore
            this.On_AddPublicKey(pgpKeyRing);

            KeyPairInformation info = (KeyPairInformation)keys[pgpKeyRing.GetPublicKey().KeyId];
            // Store the ring's for quick reference
            info.PublicRing = pgpKeyRing;
            info.PrivateRing = secKeyRing;

            this.keys[secKeyRing.GetPublicKey().KeyId] = info;

            // set the Keys to ultimate trust
            SetTrust(secKeyRing.GetPublicKey().KeyId, TrustLevel.Ultimate);

            Save(false);

            return info;
        }


        /// <summary>
        /// Set the trust for a single key having a given key id.
        /// </summary>
        /// <param name="keyId">The id of the key to set the trust on</param>
        /// <param name="trustValue">The trust level</param>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            PgpPublicKeyRing keyRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = keyRing.GetPublicKey();
            if (trustValue == TrustLevel.Unknown)
            {
                CalvoRia.UtilX.ReflectionUtils.SetPrivateField(pubKey, "trustPk", null);
            }
            else
            {
                TrustPacket packet = new TrustPacket((int)trustValue);
                CalvoRia.UtilX.ReflectionUtils.SetPrivateField(pubKey, "trustPk", packet);
            }
            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, pubKey);
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, pubKey);
            this.ReplacePublicKeyRing(keyRing);
        }

        /// <summary>
        /// Set the trust for all keys matching the given user ID.
        /// </summary>
        /// <param name="userId">The user ID to get the trust for.</param>
        /// <param name="trustValue">The trust level</param>
        public void SetTrust(String userId, TrustLevel trustValue) {
            PgpPublicKeyRing keyRing = this.FindPublicKeyRing(userId);
            PgpPublicKey pubKey = keyRing.GetPublicKey();
            TrustPacket packet = new TrustPacket((int)trustValue);
            CalvoRia.UtilX.ReflectionUtils.SetPrivateField(pubKey, "trustPk", packet);
            keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, pubKey);
            keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, pubKey);
            this.ReplacePublicKeyRing(keyRing);
        }

        /// <summary>
        /// Returns true if a Key is trusted.
        /// A Key is trusted if it is marked as Ultimately or Fully trusted - OR
        /// it is validated by marginalsNeeded independent introducers as defined in the KeyStore.
        /// </summary>
        /// <param name="keyId"></param>
        [Obsolete("User IsVerified(keyId) instead")]
        public bool IsTrusted(long keyId)
        {
            return IsVerified(keyId);
        }


        /// <summary>
        /// Returns true if a Key is trusted.
        /// A Key is trusted if it is marked as Ultimately or Fully trusted - OR
        /// it is validated by marginalsNeeded independent introducers as defined in the KeyStore.
        /// </summary>
        /// <param name="keyId"></param>
        public bool IsVerified(long keyId) {
            return IsVerified(keyId, 0);
        }

        /// <summary>
        /// Get the trust level for a given userId
        /// </summary>
        /// <param name="userId">The userId to get the trust for</param>
        /// <returns>Trust Level</returns>
        public TrustLevel GetTrust(String userId)
        {
            PgpPublicKeyRing keyRing = this.FindPublicKeyRing(userId);
            PgpPublicKey pubKey = keyRing.GetPublicKey();
            return GetTrust(pubKey, 1);
        }

        /// <summary>
        /// A system where a key can be trusted without being electronically signed eg self signed key in the keystore is
        /// denoted trusted=true; usually in private key holders that someone has a level of trust in/
        /// </summary>
        /// <param name="keyId">The key's ID</param>
        public TrustLevel GetTrust(long keyId)
        {
            PgpPublicKeyRing keyRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = keyRing.GetPublicKey(keyId);
            return GetTrust(pubKey, 1);
        }

        /// <summary>
        /// Get the trust level for the owner
        /// </summary>
        /// <param name="userId">The userId to get the trust for</param>
        /// <returns>Trust Level</returns>
        public TrustLevel GetOwnerTrust(String userId)
        {
            PgpPublicKeyRing keyRing = this.FindPublicKeyRing(userId);
            PgpPublicKey pubKey = keyRing.GetPublicKey();
            return GetOwnerTrust(pubKey);
        }

        /// <summary>
        /// A system where a key can be trusted without being electronically signed eg self signed key in the keystore is
        /// denoted trusted=true; usually in private key holders that someone has a level of trust in/
        /// </summary>
        /// <param name="keyId">The key's ID</param>
        public TrustLevel GetOwnerTrust(long keyId)
        {
            PgpPublicKeyRing keyRing = this.FindPublicKeyRing(keyId);
            return GetOwnerTrust(keyRing.GetPublicKey());
        }

        private TrustLevel GetOwnerTrust(PgpPublicKey pubKey)
        {
            KeyPairInformation keyInfo = (KeyPairInformation)keys[pubKey.KeyId];
            return keyInfo.Trust;
        }

        private TrustLevel GetTrust(PgpPublicKey pubKey, int depth)
        {
            if (depth > this.maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }

            KeyPairInformation keyInfo = (KeyPairInformation)keys[pubKey.KeyId];
            byte trustLevel = (byte)keyInfo.Trust;

            if (trustLevel > (byte)TrustLevel.Unknown)
            {
                return keyInfo.Trust;
            }

            // if it has a private key it is obviously trusted - i could check the password or actually test the stored private key.
            // but this call is more about the key's publicly held attributes!  ie them being authenticated and associated with a user.
            if (keyInfo.HasPrivateKey && this.treatPrivateKeysAsTrusted)
            {
                return TrustLevel.Ultimate;
            }

            TrustLevel maxTrust = TrustLevel.Unknown;
            TrustLevel trust = TrustLevel.Unknown;

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    PgpSignatureSubpacketVector subpackets = sig.GetHashedSubPackets();
                    if (subpackets != null)
                    {
                        if (subpackets.HasSubpacket(SignatureSubpacketTag.TrustSig))
                        {
                            if (this.secCollection.Contains(sig.KeyId))
                            {
                                // someone in our keystore has trusted this key...
                                TrustSignature trustSignature = (TrustSignature)subpackets.GetSubpacket(SignatureSubpacketTag.TrustSig); // there will only be 1 instance of this packet.
                                return TrustFromByte((byte)trustSignature.TrustAmount);
                            }
                            else
                            {
                                trust = GetTrustedIntroducerTrust(sig.KeyId, depth + 1);

                                if ((byte)maxTrust < (byte)trust)
                                {
                                    maxTrust = trust;
                                }
                            }
                        }
                    }
                }
            }

            return maxTrust;
        }

        private TrustLevel GetTrustedIntroducerTrust(long keyId, int depth)
        {
            if (depth > this.maxTrustDepthCheck)
            {
                return TrustLevel.Unknown;
            }

            PgpPublicKeyRing pubRing = this.GetPublicKeyRing(keyId);
            if (pubRing == null)
                return TrustLevel.Unknown; //wasn't in key store

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            if (depth == 1)
            {
                KeyPairInformation keyInfo = (KeyPairInformation)keys[pubKey.KeyId];
                byte trustLevel = (byte)keyInfo.Trust;

                if (trustLevel >= (byte)TrustLevel.Trusted)
                {
                    return keyInfo.Trust;
                }
            }

            TrustLevel maxTrust = TrustLevel.Unknown;
            TrustLevel trust = TrustLevel.Unknown;

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && sig.HasSubpackets && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    PgpSignatureSubpacketVector subpackets = sig.GetHashedSubPackets();
                    SignatureSubpacket subpacket = subpackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
                    TrustSignature trustSignature = (TrustSignature)subpacket; // there will only be 1 instance of this packet.
                    if (trustSignature != null && trustSignature.Depth >= depth)
                    {

                        if (this.secCollection.Contains(sig.KeyId))
                        {

                            // someone in our keystore has trusted this key...
                            if (trustSignature.Depth >= depth)
                            {
                                // the signature has a depth that goes deep enough...
                                trust = TrustFromByte((byte)trustSignature.TrustAmount);
                            }
                        }
                        else
                        {
                            trust = GetTrustedIntroducerTrust(sig.KeyId, depth + 1);
                        }

                        if ((byte)maxTrust < (byte)trust)
                        {
                            maxTrust = trust;
                        }
                    }
                }
            }

            return maxTrust;
        }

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
            else if (trust < 255)
            {
                return TrustLevel.Trusted;
            }
            else
            {
                return TrustLevel.Ultimate;
            }
        }

        private bool IsVerified(long keyId, int depth)
        {
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey(keyId);

            if (depth > this.maxTrustDepthCheck)
            {
                return false;
            }

            KeyPairInformation keyInfo = (KeyPairInformation)keys[pubKey.KeyId];
            byte trustLevel = (byte)keyInfo.Trust;

            if (trustLevel >= (byte)TrustLevel.Trusted)
            {
                return true;
            }

            if (IsTrustedByUs(pubKey))
            {
                return true;
            }

            int marginalsCount = 0;
            ArrayList marginalSigners = new ArrayList();

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    if (IsTrustedIntroducer(sig.KeyId, 1))
                    {
                        return true;
                    }

                    if (!marginalSigners.Contains(sig.KeyId) && IsMarginalIntroducer(sig.KeyId))
                    {
                        marginalSigners.Add(sig.KeyId);
                        marginalsCount++;
                    }

                    if (marginalsCount >= this.marginalsNeeded)
                    {
                        return true;
                    }
                }
            }

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.CasualCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    if (IsTrustedIntroducer(sig.KeyId, 1))
                    {
                        return true;
                    }

                    if (!marginalSigners.Contains(sig.KeyId) && IsMarginalIntroducer(sig.KeyId))
                    {
                        marginalSigners.Add(sig.KeyId);
                        marginalsCount++;
                    }

                    if (marginalsCount >= this.marginalsNeeded)
                    {
                        return true;
                    }
                }
            }

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.PositiveCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    if (IsTrustedIntroducer(sig.KeyId, 1))
                    {
                        return true;
                    }

                    if (!marginalSigners.Contains(sig.KeyId) && IsMarginalIntroducer(sig.KeyId))
                    {
                        marginalSigners.Add(sig.KeyId);
                        marginalsCount++;
                    }

                    if (marginalsCount >= this.marginalsNeeded)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsMarginalIntroducer(long keyId)
        {
            PgpPublicKeyRing pubRing = this.GetPublicKeyRing(keyId);
            if (pubRing == null)
                return false; // wasn't in key store

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            KeyPairInformation keyInfo = (KeyPairInformation)keys[pubKey.KeyId];
            byte trustLevel = (byte)keyInfo.Trust;

            if (trustLevel >= (byte)TrustLevel.Marginal)
            {
                return true;
            }

            return false;
        }

        private bool IsTrustedByUs(PgpPublicKey pubKey)
        {
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (this.secCollection.Contains(sig.KeyId) && IsValidCertification(sig, pubKey))
                {
                    if (this.treatPrivateKeysAsTrusted)
                        return true;

                    byte[] trust = GetPublicKeyRing(sig.KeyId).GetPublicKey().GetTrustData();
                    if (trust != null && trust.Length > 0)
                    {
                        return trust[0] >= (byte)TrustLevel.Trusted;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        private bool IsValidCertification(PgpSignature sig, PgpPublicKey pubKey)
        {
            PgpPublicKeyRing signerRing = this.GetPublicKeyRing(sig.KeyId);
            if (signerRing == null)
                return false;

            PgpPublicKey signerKey = signerRing.GetPublicKey(sig.KeyId);
            if (signerKey == null)
                return false;

            try
            {
                foreach (object id in pubKey.GetUserIds())
                {
                    string certifiedUserId = id as string;
                    if (certifiedUserId == null)
                        continue;
                    sig.InitVerify(signerKey);
                    if (sig.VerifyCertification(certifiedUserId, pubKey))
                        return true;
                }

                foreach (PgpUserAttributeSubpacketVector attributes in pubKey.GetUserAttributes())
                {
                    sig.InitVerify(signerKey);
                    if (sig.VerifyCertification(attributes, pubKey))
                        return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        private bool IsTrustedInKeyStore(long keyId, int depth)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            KeyPairInformation keyInfo = (KeyPairInformation)this.keys[pubKey.KeyId];
            byte trustLevel = (byte)keyInfo.Trust;

            if (trustLevel >= (byte)TrustLevel.Trusted)
            {
                return true;
            }

            foreach (PgpSignature sig in pubRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    if (IsVerified(sig.KeyId, depth + 1))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if a Key is trusted.
        /// A Key is trusted if it is marked as Ultimately or Fully trusted - OR
        /// it is validated by marginalsNeeded independent introducers as defined in the KeyStore.
        /// </summary>
        /// <param name="userId"></param>
        [Obsolete("Please use IsVerified(userId) instead")]
        public bool IsTrusted(string userId)
        {
            return IsVerified(userId);
        }

        /// <summary>
        /// Returns true if a Key is trusted.
        /// A Key is trusted if it is marked as Ultimately or Fully trusted - OR
        /// it is validated by marginalsNeeded independent introducers as defined in the KeyStore.
        /// </summary>
        /// <param name="userId"></param>
        public bool IsVerified(string userId)
        {
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            return IsVerified(pubKey.KeyId, 0);
        }


        /// <summary>
        /// Sign (Certify) the public key with given keyId by the key with specified signing key Id using
        /// the <b>CalvoRia PGP KeyStore</b> and store the signature packet inside the given key.
        /// The signing key must be found inside the keystore (secKeyStore) thru it's Key Id.
        /// </summary>
        /// <param name="signingKeyId">The id of the key to certify the pub key with</param>
        /// <param name="keyId">The id of a public key that is inside the pubKeyStore</param>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword) {
            SignPublicKey(keyId, signingKeyId, signingPassword, true);
        }

        /// <summary>
        /// Sign (Certify) the public key with given keyId by the key with specified signing key Id using
        /// the <b>CalvoRia PGP KeyStore</b> and store the signature packet inside the given key.
        /// The signing key must be found inside the keystore (secKeyStore) thru it's Key Id.
        /// </summary>
        /// <param name="signingKeyId">The id of the key to certify the pub key with</param>
        /// <param name="keyId">The id of a public key that is inside the pubKeyStore</param>
        /// <param name="exportable">Make this signature exportable ?</param>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword, bool exportable) {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey signingKey = null;
            try {
                signingKey = this.secCollection.GetSecretKey(signingKeyId);
            } catch (PgpException pex) {
                
                throw BC.BaseLib.newPGPException(pex);
            }
            if (signingKey == null) {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }
            string userId = "";
            IEnumerator userIds = pubKey.GetUserIds().GetEnumerator();
            while (userIds.MoveNext())
            {
                userId = (string)userIds.Current;
                break;
            }

            this.InternalSignKey(pubRing, pubKey, userId, signingKey, signingPassword, exportable);
        }

        /// <summary>
        /// Sign (Certify) the public key with given keyId by the key with specified signing key Id using
        /// the <b>CalvoRia PGP KeyStore</b> and store the signature packet inside the given key.
        /// The signing key must be found inside the keystore (secKeyStore) thru it's Key Id.
        /// </summary>
        /// <param name="signingKeyId">The id of the key to certify the pub key with</param>
        /// <param name="keyId">The id of a public key that is inside the pubKeyStore</param>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword) {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey signingKey = null;
            try {
                signingKey = this.secCollection.GetSecretKey(signingKeyId);
            } catch (PgpException pex) {                
                throw BC.BaseLib.newPGPException(pex);
            }
            if (signingKey == null) {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }
            string userId = "";
            IEnumerator userIds = pubKey.GetUserIds().GetEnumerator();
            while (userIds.MoveNext()) {
                userId = (string)userIds.Current;
                break;
            }

            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, userId, signingKey, signingKeyPassword, 1, true);
        }

        /// <summary>
        /// Sign (Certify) the public key with given keyId by the key with specified signing key Id using
        /// the <b>CalvoRia PGP KeyStore</b> and store the signature packet inside the given key.
        /// The signing key must be found inside the keystore (secKeyStore) thru it's Key Id.
        /// </summary>
        /// <param name="signingKeyId">The id of the key to certify the pub key with</param>
        /// <param name="keyId">The id of a public key that is inside the pubKeyStore</param>
        /// <param name="trustDepth">The depth of the signature (specifies how far the chain of verification reaches).</param>
        /// <param name="exportable">Make this signature exportable ?</param>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword, byte trustDepth, bool exportable) {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey signingKey = null;
            try {
                signingKey = this.secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException pex) {
                throw BC.BaseLib.newPGPException(pex);
            }
            if (signingKey == null) {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }
            string userId = "";
            IEnumerator userIds = pubKey.GetUserIds().GetEnumerator();
            while (userIds.MoveNext()) {
                userId = (string)userIds.Current;
                break;
            }

            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, userId, signingKey, signingKeyPassword, trustDepth, exportable);
        }

        /// <summary>
        /// Sign (Certify) the public key with given userId by the key with given user Id using
        /// the <b>CalvoRia PGP KeyStore</b> and store the signature packet inside the given key.
        /// The signing key must be found inside the keystore (secKeyStore) thru it's Primary User Id.
        /// </summary>
        /// <param name="signingKeyUserId">The user Id of the key to certify the pub key with</param>
        /// <param name="userId">The user Id of a public key that is inside the pubKeyStore</param>
        public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword) {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey signingKey = null;
            try {
                signingKey = signingKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();
            } catch (PgpException pex) {                
                throw BC.BaseLib.newPGPException(pex);
            }
            if (signingKey == null) {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }
            IEnumerator userIds = pubKey.GetUserIds().GetEnumerator();
            while (userIds.MoveNext()) {
                userId = (string)userIds.Current;
                break;
            }
            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, userId, signingKey, signingKeyPassword, 1, true);
        }

        /// <summary>
        /// Sign (Certify) the public key with given userId by the key with given user Id using
        /// the <b>CalvoRia PGP KeyStore</b> and store the signature packet inside the given key.
        /// The signing key must be found inside the keystore (secKeyStore) thru it's Primary User Id.
        /// </summary>
        /// <param name="signingKeyUserId">The user Id of the key to certify the pub key with</param>
        /// <param name="userId">The user Id of a public key that is inside the pubKeyStore</param>
        /// <param name="trustDepth">The depth of the signature (specifies how far the chain of verification reaches).</param>
        /// <param name="exportable">Make this signature exportable ?</param>
        public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword, byte trustDepth, bool exportable) {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey signingKey = null;
            try {
                signingKey = signingKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();
            }
            catch (PgpException pex) {
                throw BC.BaseLib.newPGPException(pex);
            }
            if (signingKey == null) {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }
            IEnumerator userIds = pubKey.GetUserIds().GetEnumerator();
            while (userIds.MoveNext()) {
                userId = (string)userIds.Current;
                break;
            }
            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, userId, signingKey, signingKeyPassword, trustDepth, exportable);
        }

        private bool HasSignatureFrom(PgpPublicKey pubKey, long fromKeyId, int signatureType)
        {
            IEnumerator signaturesOfType = pubKey.GetSignaturesOfType(signatureType).GetEnumerator();
            while (signaturesOfType.MoveNext())
            {
                PgpSignature sig = (PgpSignature)signaturesOfType.Current;
                if (sig.KeyId == fromKeyId)
                {
                    return true;
                }
            }
            return false;
        }

        private bool DeleteSignatureFrom(PgpPublicKey pubKey, out PgpPublicKey outPublicKey, long fromKeyId, int signatureType) {
            outPublicKey = pubKey;
            IEnumerator signaturesOfType = pubKey.GetSignaturesOfType(signatureType).GetEnumerator();   
            while (signaturesOfType.MoveNext()) {
                PgpSignature sig = (PgpSignature)signaturesOfType.Current;
                if (sig.KeyId == fromKeyId) {
                    outPublicKey = PgpPublicKey.RemoveCertification(pubKey, sig);
                    return true;
                }
            }   
            return false;
        }

        private void InternalSignKey(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId, PgpSecretKey certKey, string signPassword, bool exportable)
        {
            if (this.HasSignatureFrom(pubKey, certKey.KeyId, PgpSignature.DefaultCertification))
            {
                return;
            }

            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                HashAlgorithmTag hashAlgo = HashAlgorithmTag.Sha256;
                if (PublicKeyAlgorithmTag.ECDsa == (PublicKeyAlgorithmTag)certKey.PublicKey.Algorithm || PublicKeyAlgorithmTag.ECDH == (PublicKeyAlgorithmTag)certKey.PublicKey.Algorithm)
                {
                    hashAlgo = HashAlgorithmTag.Sha512;
                }

                signatureGenerator = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, hashAlgo);

                if (!exportable)
                {
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                    spGen.SetExportable(false, false);

                    signatureGenerator.SetHashedSubpackets(spGen.Generate());
                }

                signatureGenerator.InitSign(PgpSignature.DefaultCertification, BC.BaseLib.ExtractPrivateKey(certKey, signPassword));
                PgpSignature signature = signatureGenerator.GenerateCertification(keyUserId, pubKey);
                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, signature);
            }
            catch (Exception ex)
            {
                if (ex is PGPException)
                    throw ex;
                throw new PGPException("exception creating signature: " + ex, ex);
            }

            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            this.ReplacePublicKeyRing(pubRing);
        }

        private void InternalSignKeyAsTrustedIntroducer(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId, PgpSecretKey certKey, string signPassword, byte depth, bool exportable)
        {
            if (this.IsTrustedIntroducerFor(pubKey.KeyId, certKey.KeyId))
            {
                return;
            }

            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                HashAlgorithmTag hashAlgo = HashAlgorithmTag.Sha256;
                if (PublicKeyAlgorithmTag.ECDsa == (PublicKeyAlgorithmTag)certKey.PublicKey.Algorithm || PublicKeyAlgorithmTag.ECDH == (PublicKeyAlgorithmTag)certKey.PublicKey.Algorithm)
                {
                    hashAlgo = HashAlgorithmTag.Sha512;
                }

                signatureGenerator = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, hashAlgo);

                signatureGenerator.InitSign(PgpSignature.DefaultCertification, BC.BaseLib.ExtractPrivateKey(certKey, signPassword));
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                spGen.SetSignatureCreationTime(false, DateTime.UtcNow); ;
                spGen.SetTrust(false, depth, 120);
                spGen.SetExportable(true, exportable);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());

                // when transmitting the package we need to know the sender key id!
                BC.PgpSignatureSubpacketGeneratorExtended sgSpGen = new BC.PgpSignatureSubpacketGeneratorExtended();
                sgSpGen.SetIssuerKeyID(false, certKey.KeyId);
                signatureGenerator.SetUnhashedSubpackets(sgSpGen.Generate());

                PgpSignature signature = signatureGenerator.GenerateCertification(keyUserId, pubKey);

                DeleteSignatureFrom(pubKey, out pubKey, certKey.KeyId, PgpSignature.DefaultCertification);

                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, signature);
            }
            catch (Exception ex)
            {
                throw new PGPException("exception creating signature: " + ex, ex);
            }

            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            this.ReplacePublicKeyRing(pubRing);
        }

        private bool IsTrustedIntroducer(long keyId, int depth)
        {
            if (depth > this.maxTrustDepthCheck)
            {
                return false;
            }

            PgpPublicKeyRing pubRing = this.GetPublicKeyRing(keyId);
            if (pubRing == null)
                return false; // wasn't found in our key store

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            if (depth == 1)
            {
                KeyPairInformation keyInfo = (KeyPairInformation)keys[pubKey.KeyId];
                byte trustLevel = (byte)keyInfo.Trust;

                if (trustLevel >= (byte)TrustLevel.Trusted)
                {
                    return true;
                }
            }

            bool trusted = false;
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && sig.HasSubpackets && IsValidCertification(sig, pubKey)) // don't bother checking our selves!
                {
                    PgpSignatureSubpacketVector subpackets = sig.GetHashedSubPackets();
                    SignatureSubpacket subpacket = subpackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
                    if (subpacket != null)
                    {
                        TrustSignature trustSignature = (TrustSignature)subpacket; // there will only be 1 instance of this packet.
                        if (trustSignature.Depth >= depth)
                        {
                            if (this.secCollection.Contains(sig.KeyId))
                            {
                                // got to trust everything if we have a secret key.  I know you can store stuff encrypted with secet keys with passwords, but then,
                                // theoretically we would have a passphrase to unlock it to get the trust...
                                if (this.treatPrivateKeysAsTrusted)
                                {
                                    if (trustSignature.Depth < depth)
                                        continue;
                                    trusted = true;
                                    continue;
                                }

                                byte[] trust = GetPublicKeyRing(sig.KeyId).GetPublicKey().GetTrustData();
                                if (trust != null && trust.Length > 0)
                                {
                                    if (trustSignature.Depth < depth)
                                        continue;
                                    trusted = trusted || trust[0] >= (byte)TrustLevel.Trusted;
                                    continue;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (this.IsTrustedIntroducer(sig.KeyId, depth + 1))
                                {
                                    trusted = true;
                                }
                            }
                        }
                    }
                }
            }

            return trusted;
        }

        private bool IsTrustedIntroducerFor(long keyId, long secKeyId)
        {
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (sig.KeyId != pubKey.KeyId && sig.HasSubpackets) // don't bother checking our selves!
                {
                    PgpSignatureSubpacketVector subpackets = sig.GetHashedSubPackets();
                    SignatureSubpacket subpacket = subpackets.GetSubpacket(SignatureSubpacketTag.TrustSig);
                    if (subpacket != null)
                    {
                        try
                        {
                            if (secKeyId == sig.KeyId)
                            {
                                return true;
                            }
                        }
                        catch (PgpException)
                        {
                            return false;
                        }
                    }
                }
            }

            return false;
        }
    }

}
