/*
 * Decides whether a public key in the store counts as trusted through the certifications on it,
 * and adds new certifications to stored keys. The public sign methods resolve a target ring and a
 * signing secret key, pick the target's first user id, and hand off to one of two internal
 * signers. Each signer skips work if a matching signature already exists, builds a certification,
 * swaps the changed key back into its ring and passes that ring to ReplacePublicKeyRing. The trust
 * checks walk the default certifications on a key and confirm each with IsValidCertification. They
 * accept a signer either because its secret key is in secCollection, subject to
 * treatPrivateKeysAsTrusted and its trust data, or by recursing into the signer with a growing
 * depth. The value 120 is used both as the trust threshold and as the trust amount written into
 * introducer signatures.
 */
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.Collections;
using Windows.Foundation.Metadata;
using BouncyCastle = Org.BouncyCastle;

namespace CalvoRia.Pgp
{

    /// <summary>
    /// The OpenPGP specs allow for multiple signatures on a public key and/or a user id. 
    /// In a single signature, a key may be designated as "trusted", 
    /// and the signature key must be designated as an "introducer" 
    /// (called "certification key" in the specs).
    /// (Additionally, keys can be designated as "expired", 
    /// and there is a revocation mechanism for keys to indicate that they should no longer be used.)
    /// We use the term "public key certificate" rather than "public key."
    /// A certificate consists of a public key and multiple signatures on that public key, 
    /// where each signature has an associated level of trust 
    /// (and possibly other associated data). A message consists of a public key certificate 
    /// (or a reference to one, by indicating the appropriate "key ID") and 
    /// signatures on the message from the certificate owner.
    /// </summary>
    public partial class KeyStore
    {
        /// <summary>
        /// Only certifications made by a key whose secret half is in secCollection count. The first
        /// such certification that verifies decides the result. With treatPrivateKeysAsTrusted it
        /// is true. Otherwise the first byte of the signer's primary key trust data must be at
        /// least 120, and missing or empty trust data gives false without looking at later
        /// certifications.
        /// </summary>
        private bool IsTrustedByUs(PgpPublicKey pubKey)
        {
            foreach (PgpSignature certification in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (secCollection.Contains(certification.KeyId) && IsValidCertification(certification, pubKey))
                {
                    if (treatPrivateKeysAsTrusted)
                    {
                        return true;
                    }
                    else
                    {
                        byte[] trustData = GetPublicKeyRing(certification.KeyId).GetPublicKey().GetTrustData();
                        if (trustData != null && trustData.Length != 0)
                        {
                            return trustData[0] >= 120;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A key is trusted if its stored KeyPairInformation trust is at least 120, or if a
        /// certification from another key verifies and that signer passes IsVerified one level
        /// deeper. Self-signatures are skipped so a key cannot vouch for itself. No null check
        /// follows FindPublicKeyRing or the keys lookup, so keyId must be present in both.
        /// </summary>
        private bool IsTrustedInKeyStore(long keyId, int depth)
        {
            PgpPublicKeyRing keyRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = keyRing.GetPublicKey();

            // The cast to byte keeps only the low eight bits of Trust before the comparison with
            // 120.
            if ((byte)((KeyPairInformation)keys[pubKey.KeyId]).Trust >= 120)
            {
                return true;
            }

            foreach (PgpSignature certification in keyRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (certification.KeyId == pubKey.KeyId)
                {
                    continue;
                } 
                else
                {
                    // IsValidCertification runs first, so recursion happens only for signatures
                    // that verify against this key.
                    if (IsValidCertification(certification, pubKey) && IsVerified(certification.KeyId, depth + 1))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether the key with the given user id is verified.
        /// Same as IsVerified(userId).
        /// </summary>
        [DefaultOverload]
        [System.Obsolete("Please use IsVerified(userId) instead")]public bool IsTrusted(string userId)
        {
            return this.IsVerified(userId);
        }

        /// <summary>
        /// Verify key authenticity(check is key valid) based on the current
        /// "Web of Trust" model and returns true/false if a key is valid or not.
        /// </summary>
        /// <param name="userId">user id</param>
        /// <returns>true/false if a key is valid or not.</returns>
        [DefaultOverload]
        public bool IsVerified(string userId)
        {
            // Only the primary key of the ring matched by userId is checked, starting at depth 0.
            PgpPublicKeyRing myPkRing = FindPublicKeyRing(userId);
            PgpPublicKey key = myPkRing.GetPublicKey();
            return IsVerified(key.KeyId, 0);
        }


        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
        {
            // Exportable defaults to true.
            SignPublicKey(keyId, signingKeyId, signingPassword, true);
        }

        /// <summary>
        /// Certifies only the first user id of the target's primary key with a plain certification.
        /// A missing signing key raises WrongPrivateKeyException, and library errors from the
        /// lookup are rewrapped by BC.BaseLib.newPGPException.
        /// </summary>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword, bool exportable)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey secKey = null;
            try
            {
                secKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException ex)
            {
                throw BC.BaseLib.newPGPException(ex);
            }
            if (secKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }

            String uidToSign = "";
            // The loop reads one element and stops, taking the first user id; with no user ids,
            // uidToSign keeps its initial value.
            IEnumerator e = pubKey.GetUserIds().GetEnumerator();
            while (e.MoveNext())
            {
                uidToSign = (String)e.Current;
                break;
            }

            InternalSignKey(pubRing, pubKey, uidToSign, secKey, signingPassword, exportable);
        }

        /// <summary>
        /// Uses the same lookup as SignPublicKey, but writes an exportable trust signature with
        /// depth 1.
        /// </summary>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey secKey = null;
            try
            {
                secKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException ex)
            {
                throw BC.BaseLib.newPGPException(ex);
            }
            if (secKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }

            String uidToSign = "";
            IEnumerator e = pubKey.GetUserIds().GetEnumerator();
            while (e.MoveNext())
            {
                uidToSign = (String)e.Current;
                break;
            }

            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, uidToSign, secKey, signingKeyPassword, (byte)1, true);
        }

        /// <summary>
        /// Example of trustDepth: a key we sign with depth 2 passes IsTrustedIntroducer at depth 2,
        /// so a key it certifies as introducer passes at depth 1. With depth 1, that chain stops at
        /// our direct signature.
        /// </summary>
        public void SignPublicKeyAsTrustedIntroducer
            (long keyId, long signingKeyId, string signingKeyPassword, byte trustDepth, bool exportable)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey secKey = null;
            try
            {
                secKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException ex)
            {
                throw BC.BaseLib.newPGPException(ex);
            }
            if (secKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }

            String uidToSign = "";
            IEnumerator e = pubKey.GetUserIds().GetEnumerator();
            while (e.MoveNext())
            {
                uidToSign = (String)e.Current;
                break;
            }

            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, uidToSign, secKey, signingKeyPassword, trustDepth, exportable);
        }


        /// <summary>
        /// Looks both keys up by user id. The signing key is the primary secret key of the ring
        /// FindSecretKeyRing returns for signingKeyUserId.
        /// </summary>
        [DefaultOverload]
        public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey secKey = null;
            try
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(signingKeyUserId);
                secKey = secRing.GetSecretKey();
            }
            catch (PgpException ex)
            {
                throw BC.BaseLib.newPGPException(ex);
            }
            if (secKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }

            String uidToSign = "";
            IEnumerator e = pubKey.GetUserIds().GetEnumerator();
            while (e.MoveNext())
            {
                uidToSign = (String)e.Current;
                break;
            }

            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, uidToSign, secKey, signingKeyPassword, (byte)1, true);
        }

        [DefaultOverload]
        public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword, byte trustDepth, bool exportable)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();
            PgpSecretKey secKey = null;
            try
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(signingKeyUserId);
                secKey = secRing.GetSecretKey();
            }
            catch (PgpException ex)
            {
                throw BC.BaseLib.newPGPException(ex);
            }
            if (secKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }

            String uidToSign = "";
            IEnumerator e = pubKey.GetUserIds().GetEnumerator();
            while (e.MoveNext())
            {
                uidToSign = (String)e.Current;
                break;
            }

            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, uidToSign, secKey, signingKeyPassword, trustDepth, exportable);
        }

        /// <summary>
        /// Matches only on issuer key id. The signature is not verified, so a present but invalid
        /// signature still counts.
        /// </summary>
        private bool HasSignatureFrom(PgpPublicKey pubKey, long fromKeyId, int signatureType)
        {
            IEnumerator it = pubKey.GetSignaturesOfType(signatureType).GetEnumerator();
            while (it.MoveNext())
            {
                PgpSignature sign = (PgpSignature)it.Current;
                if (sign.KeyId == fromKeyId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the certification verifies against any string user id on pubKey, using
        /// the signer's key as found in its ring. A signer absent from the store, or any exception
        /// during lookup or verification, yields false rather than propagating.
        /// </summary>
        private bool IsValidCertification(PgpSignature certification, PgpPublicKey pubKey)
        {
            try
            {
                PgpPublicKeyRing signerRing = GetPublicKeyRing(certification.KeyId);
                // GetPublicKey(keyId) picks the exact key that issued the signature, which may be
                // a subkey rather than the ring's primary key.
                PgpPublicKey signerKey = signerRing == null ? null : signerRing.GetPublicKey(certification.KeyId);
                if (signerKey == null)
                {
                    return false;
                }
                foreach (object uid in pubKey.GetUserIds())
                {
                    string userIdText = uid as string;
                    if (userIdText == null)
                    {
                        continue;
                    }
                    // InitVerify is repeated for every user id so each verification attempt starts
                    // from a freshly initialised verifier.
                    certification.InitVerify(signerKey);
                    if (certification.VerifyCertification(userIdText, pubKey))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Removes the first signature of the given type from fromKeyId and returns the resulting
        /// key through outPublicKey. When none matches, outPublicKey is the unchanged input and the
        /// result is false.
        /// </summary>
        private bool DeleteSignatureFrom(PgpPublicKey pubKey, out PgpPublicKey outPublicKey, long fromKeyId, int signatureType)
        {
            outPublicKey = pubKey;
            IEnumerator it = pubKey.GetSignaturesOfType(signatureType).GetEnumerator();
            while (it.MoveNext())
            {
                PgpSignature sign = (PgpSignature)it.Current;
                if (sign.KeyId == fromKeyId)
                {
                    outPublicKey = PgpPublicKey.RemoveCertification(pubKey, sign);
                    // Stops after the first match, so further signatures from the same key stay on
                    // the key.
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Does nothing if pubKey already carries any default certification from certKey, whatever
        /// it contains. Otherwise the certification is added and the ring is rebuilt and stored.
        /// Exceptions other than PGPException are wrapped in PGPException.
        /// </summary>
        private void InternalSignKey(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId, PgpSecretKey certKey, string signPassword, bool exportable)
        {
            if (HasSignatureFrom(pubKey, certKey.KeyId, PgpSignature.DefaultCertification))
            {
                return;
            }

            PgpSignatureGenerator sGen = null;
            try
            {
                HashAlgorithmTag hashAlgorithmTag = HashAlgorithmTag.Sha256;

                // Elliptic-curve keys get SHA-512; all other algorithms use SHA-256.
                if ((PublicKeyAlgorithmTag.ECDsa == certKey.PublicKey.Algorithm) || (PublicKeyAlgorithmTag.ECDH == certKey.PublicKey.Algorithm))
                {
                    hashAlgorithmTag = HashAlgorithmTag.Sha512;
                }
                sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, hashAlgorithmTag);

                // Exportable certifications get no hashed subpackets here. A local one carries a
                // non-critical exportable flag set to false.
                if (!exportable)
                {
                    PgpSignatureSubpacketGenerator sGenerator = new PgpSignatureSubpacketGenerator();
                    sGenerator.SetExportable(false, false);
                    sGen.SetHashedSubpackets(sGenerator.Generate());
                }

                sGen.InitSign(PgpSignature.DefaultCertification, BC.BaseLib.ExtractPrivateKey(certKey, signPassword));
                PgpSignature sig = sGen.GenerateCertification(keyUserId, pubKey);
                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, sig);
            }
            catch (Exception e)
            {
                if (e is PGPException)
                {
                   throw e;
                }
                throw new CalvoRia.Pgp.PGPException("exception creating signature: " + e, e);
            }
            // Removing and then inserting replaces the ring's entry for this key id with the
            // updated key. These static calls return new ring objects, so ReplacePublicKeyRing
            // must receive the final one.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Skips when pubKey already holds a trust signature issued by certKey. Otherwise it builds
        /// a certification whose hashed subpackets carry the creation time, a trust subpacket with
        /// the given depth and amount 120, and a critical exportable flag. The issuer key id goes
        /// in the unhashed area.
        /// </summary>
        private void InternalSignKeyAsTrustedIntroducer
            (PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId, PgpSecretKey certKey, string signPassword, byte depth, bool exportable)
        {
            if (IsTrustedIntroducerFor(pubKey.KeyId, certKey.KeyId))
            {
                return;
            }

            try
            {
                PgpSignatureGenerator sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);

                sGen.InitSign(PgpSignature.DefaultCertification, BC.BaseLib.ExtractPrivateKey(certKey, signPassword));
                PgpSignatureSubpacketGenerator gnr = new PgpSignatureSubpacketGenerator();
                gnr.SetSignatureCreationTime(false, DateTime.UtcNow);
                // Amount 120 matches the threshold the trust checks apply to stored trust and
                // trust data.
                gnr.SetTrust(false, (int)depth, 120);
                gnr.SetExportable(true, exportable);
                sGen.SetHashedSubpackets(gnr.Generate());
                BC.PgpSignatureSubpacketGeneratorExtended sGnrGenr = new BC.PgpSignatureSubpacketGeneratorExtended();
                sGnrGenr.SetIssuerKeyID(false, certKey.KeyId);
                sGen.SetUnhashedSubpackets(sGnrGenr.Generate());

                PgpSignature sig = sGen.GenerateCertification(keyUserId, pubKey);

                // A plain certification already made by certKey, such as one from InternalSignKey,
                // is removed first so the key keeps one signature from this signer. Because of the
                // check at the top, that removed signature cannot be a trust signature.
                DeleteSignatureFrom(pubKey, out pubKey, certKey.KeyId, PgpSignature.DefaultCertification);
                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, sig);
            }
            catch (Exception e)
            {
                throw new PGPException("exception creating signature: " + e, e);
            }
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);
            ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Depth counts links from the key being asked about: depth 1 is the key itself, and each
        /// recursion into a signer adds one until maxTrustDepthCheck is exceeded. At depth 1, a
        /// stored trust of at least 120 is enough. Otherwise a certification counts only if it
        /// comes from another key, verifies, and carries a hashed trust subpacket whose depth is at
        /// least the current depth.
        /// </summary>
        private bool IsTrustedIntroducer(long keyId, int depth)
        {
            if (depth > maxTrustDepthCheck)
            {
                return false;
            }
            PgpPublicKeyRing keyRing = GetPublicKeyRing(keyId);

            if (keyRing == null)
            {
                return false;
            }
            PgpPublicKey pubKey = keyRing.GetPublicKey();

            if (depth == 1 && (byte)((KeyPairInformation)keys[pubKey.KeyId]).Trust >= 120)
            {
                return true;
            }

            bool anyValid = false;

            foreach (PgpSignature certification in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (certification.KeyId == pubKey.KeyId)
                {
                    continue;
                }

                if (!certification.HasSubpackets)
                {
                    continue;
                }

                SignatureSubpacket sig = certification.GetHashedSubPackets().
                                                    GetSubpacket(SignatureSubpacketTag.TrustSignature);

                if (sig == null)
                {
                    continue;
                }

                if (!IsValidCertification(certification, pubKey))
                {
                    continue;
                }

                BouncyCastle.Bcpg.Sig.TrustSignature tSig = (BouncyCastle.Bcpg.Sig.TrustSignature)sig;

                // Example: we sign key B with trust depth 2, and B signs key C with trust depth 1.
                // Checking C at depth 1 finds B's signature (1 >= 1). B's secret key is not ours,
                // so B is checked at depth 2, where our signature (2 >= 2) is accepted through
                // secCollection. Had we given B depth 1, the chain would fail.
                if (tSig.Depth >= depth)
                {
                    // Signers whose secret key we hold end the recursion. With
                    // treatPrivateKeysAsTrusted they count outright; otherwise they count only
                    // when their primary key's trust data starts with a value of at least 120.
                    if (secCollection.Contains(certification.KeyId))
                    {
                        if (treatPrivateKeysAsTrusted)
                        {
                            if (tSig.Depth < depth)
                            {
                                continue;
                            }
                            anyValid = true;
                        }
                        else
                        {
                            byte[] trustData = GetPublicKeyRing(certification.KeyId).GetPublicKey().GetTrustData();

                            if (trustData == null || trustData.Length == 0)
                            {
                                continue;
                            }
                            if (tSig.Depth < depth)
                            {
                                continue;
                            }

                            anyValid = anyValid || trustData[0] >= 120;
                        }
                    }
                    else if (IsTrustedIntroducer(certification.KeyId, depth + 1))
                    {
                        anyValid = true;
                    }
                }
            }

            // All certifications are examined even after one succeeds, and the result is true if
            // any passed.
            return anyValid;
        }

        /// <summary>
        /// Checks only the issuer key id and the presence of a hashed trust subpacket on the
        /// primary key of keyId's ring. The signature is not verified, and its trust depth and
        /// amount are ignored.
        /// </summary>
        private bool IsTrustedIntroducerFor(long keyId, long secKeyId)
        {
            PgpPublicKey pubKey = FindPublicKeyRing(keyId).GetPublicKey();

            IEnumerator it = pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (it.MoveNext())
            {
                PgpSignature cert = (PgpSignature)it.Current;
                if (cert.KeyId == pubKey.KeyId)
                {
                    continue;
                }

                if (!cert.HasSubpackets)
                {
                    continue;
                }

                SignatureSubpacket sig;

                if ((sig = cert.GetHashedSubPackets().GetSubpacket(SignatureSubpacketTag.TrustSignature)) == null)
                {
                    continue;
                }

                try
                {
                    if (secKeyId == cert.KeyId)
                    {
                        return true;
                    }
                }
                catch (PgpException)
                {
                    // skip key problems
                    return false;
                }
            }

            return false;
        }
    }
}
