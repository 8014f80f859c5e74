/*
 * Decides whether keys in the store are trusted by walking their certification signatures, and
 * creates such signatures with local secret keys. The read side filters certifications by issuer
 * and verifies each one through IsValidCertification against the target's user IDs and attributes.
 * It then consults manual trust levels, the trust data of local signers or trust-signature
 * subpackets, recursing through signers with a growing depth. The write side resolves the target's
 * public ring and a local secret key, binds the certification to the target's first user ID, and
 * hands off to InternalSignKey or InternalSignKeyAsTrustedIntroducer. Those methods skip
 * duplicates, sign, rebuild the key and ring, and save the ring with ReplacePublicKeyRing.
 * AddCertification and the ring methods return new objects rather than changing the old ones, so
 * each result must be reassigned and written back.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;


namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {

        /// <summary>
        /// Only the first default certification that is issued by one of our secret keys and that
        /// verifies decides the answer; later signatures are never looked at. With
        /// treatPrivateKeysAsTrusted set, holding the signing key is enough. Otherwise the signer's
        /// own public ring must carry trust data whose first byte reaches FullyTrusted.
        /// </summary>
        private bool IsTrustedByUs(PgpPublicKey pubKey)
        {
           
            foreach (PgpSignature s in  pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification)) {
                if (secCollection.Contains(s.KeyId) && IsValidCertification(s, pubKey)) {
                    if (treatPrivateKeysAsTrusted)
                        return true;

                    // Trust is read from the signer's public ring, not from the secret collection,
                    // so a local signer whose public ring has empty trust data makes the key
                    // untrusted.
                    var trustData = GetPublicKeyRing(s.KeyId).GetPublicKey().GetTrustData();
                    if ((trustData == null) || (trustData.Length < 1))
                        return false;

                    return trustData[0] >= (byte)TrustLevels.FullyTrusted;
                }
            }
            return false;
        }

        /// <summary>
        /// Verifies sig as a certification of pubKey by any of its user IDs or user attributes,
        /// returning true on the first binding that checks out. The signer's key comes from its
        /// public ring when one exists, falling back to the public half of a local secret key. An
        /// unknown signer, or a PgpException during verification, gives false.
        /// </summary>
        private bool IsValidCertification(PgpSignature sig, PgpPublicKey pubKey)
        {
            try
            {
                PgpPublicKey signerKey = null;
                var signerRing = this.GetPublicKeyRing(sig.KeyId);
                if (signerRing != null)
                    signerKey = signerRing.GetPublicKey(sig.KeyId);
                if (signerKey == null && secCollection.Contains(sig.KeyId))
                    signerKey = secCollection.GetSecretKey(sig.KeyId).PublicKey;
                if (signerKey == null)
                    return false;

                foreach (String userId in pubKey.GetUserIds())
                {
                    // InitVerify is called again before every attempt so each VerifyCertification
                    // runs on a verifier initialised for that attempt alone, not one left over
                    // from an earlier user ID.
                    sig.InitVerify(signerKey);
                    if (sig.VerifyCertification(userId, pubKey))
                        return true;
                }
                // User attributes are only tried after no user ID matched.
                foreach (PgpUserAttributeSubpacketVector userAttributes in pubKey.GetUserAttributes())
                {
                    sig.InitVerify(signerKey);
                    if (sig.VerifyCertification(userAttributes, pubKey))
                        return true;
                }
            }
            catch (PgpException)
            {
                return false;
            }
            return false;
        }
                
        /// <summary>
        /// Decides trust for the ring found by keyId from the stored manual trust level of its
        /// primary key. Failing that, it looks for another key's valid certification whose signer
        /// IsVerified at depth + 1. The cast assumes this.keys holds a KeyPairInformation for the
        /// primary key ID.
        /// </summary>
        private bool IsTrustedInKeyStore(long keyId, int depth)
        {
            var pubRing = FindPublicKeyRing(keyId);
            var pubKey = pubRing.GetPublicKey();

            var trustLevel = (byte)(((KeyPairInformation)this.keys[pubKey.KeyId]).Trust);
            if (trustLevel >= (byte)TrustLevels.FullyTrusted)
            {
                return true;
            }
            else
            {
                foreach(PgpSignature trustSignature in pubRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DefaultCertification))
                {
                    // Self-certifications are skipped so a key cannot vouch for itself; depth + 1
                    // records one more step along the chain of signers.
                    if (trustSignature.KeyId != pubKey.KeyId && IsValidCertification(trustSignature, pubKey))
                        if (this.IsVerified(trustSignature.KeyId, depth + 1)) 
                            return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Is key with <code>userId</code> trusted
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>true/false</returns>
        [Obsolete("Please use IsVerified(userId) instead", false)]
        public bool IsTrusted(String userId)
             {
            // Forwards unchanged, so older callers get the same answer as IsVerified.
            return IsVerified( userId);
        }
        
          /// <summary>
        /// Is key with <code>userId</code> trusted
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>true/false</returns>
        public bool IsVerified(String userId)
        {
            // The ring is looked up by user ID, but the trust check runs on its primary key,
            // starting at depth 0.
            PgpPublicKey publicKey = this.FindPublicKeyRing(userId).GetPublicKey();
            return IsVerified(publicKey.KeyId, 0);
        }

        /// <summary>
        /// Creates 
        /// Certification signature similar to the one that keybase.io creates.
        /// </summary>
        /// <param name="keyId">The key to be signed</param>
        /// <param name="signingKeyId">The certifiacte key id</param>
        /// <param name="signingPassword">Passphrase</param>
        public void SignPublicKey(long keyId, long signingKeyId, String signingPassword)
        {
            // Always produces an exportable certification; the four-argument overload allows a
            // local-only one.
            SignPublicKey(keyId, signingKeyId, signingPassword, true);
        }


        /// <summary>
        /// Certifies the primary key of the ring found by keyId with the local secret key
        /// signingKeyId. A library lookup error is rethrown through BC.BaseLib.newPGPException, and
        /// a missing key becomes WrongPrivateKeyException.
        /// </summary>
        public void SignPublicKey(Int64 keyId, Int64 signingKeyId, String signingPassword, bool exportable)
        {
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;
            try
            {
                certKey = this.secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException pgpe)
            {
                throw BC.BaseLib.newPGPException(pgpe);
            }

            if (certKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException( "No key found with Key Id: " + signingKeyId );
            }

            // The certification is bound to the target's first user ID; a key with no user IDs is
            // signed against an empty string.
            string certKeyUserId = "";
            foreach (String userid in pubKey.GetUserIds())
            {
                certKeyUserId = userid;
                break;
            }
            // Does nothing if signingKeyId has already certified this key.
            this.InternalSignKey(pubRing, pubKey, certKeyUserId, certKey, signingPassword, exportable);
        }

        /// <summary>
        /// Shortcut for an exportable trust signature of depth 1, with both keys looked up by ID.
        /// </summary>
        public  void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, String signingKeyPassword)
        {
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;
            try
            {
                certKey = this.secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException pgpe)
            {
                throw BC.BaseLib.newPGPException(pgpe);
            }

            if (certKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException( "No key found with Key Id: " + signingKeyId );
            }


            string certKeyUserId = "";
            foreach (String userid in pubKey.GetUserIds())
            {
                certKeyUserId = userid;
                break;
            }
            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, certKeyUserId, certKey, signingKeyPassword, 1, true);
        }


        /// <summary>
        /// Same lookups and checks as SignPublicKey, but the result is a trust signature with the
        /// caller's depth and exportability.
        /// </summary>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, String signingKeyPassword, byte trustDepth, bool exportable)
        {
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(keyId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;
            try
            {
                certKey = this.secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException pgpe)
            {
                throw BC.BaseLib.newPGPException(pgpe);
            }

            if (certKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException( "No key found with Key Id: " + signingKeyId );
            }


            string certKeyUserId = "";
            foreach (String userid in pubKey.GetUserIds())
            {
                certKeyUserId = userid;
                break;
            }
            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, certKeyUserId, certKey, signingKeyPassword, trustDepth, exportable);
        }

        /// <summary>
        /// Makes certification (trust) signature using one of the local keys on another PGP Public Key (defined with it's User ID)
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        public void SignPublicKeyAsTrustedIntroducer(String userId, String signingKeyUserId, String signingKeyPassword)
        {

            // Both the target and the signer are found by user ID; the signer is the secret key
            // returned by GetSecretKey on its secret ring.
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;
            try
            {
                certKey = certKey = this.FindSecretKeyRing(signingKeyUserId).GetSecretKey();
            }
            catch (PgpException pgpe)
            {
                throw BC.BaseLib.newPGPException(pgpe);
            }

            if (certKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }


            string certKeyUserId = "";
            foreach (String userid in pubKey.GetUserIds())
            {
                certKeyUserId = userid;
                break;
            }
            // The certification is bound to the first user ID of the key, not to the userId
            // that located the ring.
            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, certKeyUserId, certKey, signingKeyPassword, 1, true);
        }


        /// <summary>
        /// Makes certification (trust) signature using one of the local keys on another PGP Public Key (defined with it's User ID)
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        public void SignPublicKeyAsTrustedIntroducer(String userId, String signingKeyUserId, String signingKeyPassword, byte trustDepth, bool exportable)
        {

            // Same as the three-argument user ID overload, with the trust depth and exportability
            // chosen by the caller.
            PgpPublicKeyRing pubRing = this.FindPublicKeyRing(userId);
            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;
            try
            {
                certKey = certKey = this.FindSecretKeyRing(signingKeyUserId).GetSecretKey();
            }
            catch (PgpException pgpe)
            {
                throw BC.BaseLib.newPGPException(pgpe);
            }

            if (certKey == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }


            string certKeyUserId = "";
            foreach (String userid in pubKey.GetUserIds())
            {
                certKeyUserId = userid;
                break;
            }
            this.InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, certKeyUserId, certKey, signingKeyPassword, trustDepth, exportable);
        }


        /// <summary>
        /// Reports whether any signature of signatureType on pubKey names fromKeyId as issuer. Only
        /// the issuer ID is compared and the signature is not verified, so a certification from
        /// that key counts even if it would not verify.
        /// </summary>
        bool HasSignatureFrom(PgpPublicKey pubKey, long fromKeyId, int signatureType)
        {
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(signatureType))
            {
                if (sig.KeyId == fromKeyId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Removed a certification by a specific key 
        /// </summary>
        /// <param name="pubKey">The original Public Key</param>
        /// <param name="outPublicKey">Updated copy of the original without the signature</param>
        /// <param name="fromKeyId"> Key that was used to sign this Public Key </param>
        /// <param name="signatureType"></param>
        /// <returns></returns>
        bool DeleteSignatureFrom(PgpPublicKey pubKey, out PgpPublicKey outPublicKey, long fromKeyId, int signatureType)
        {
            // With no match the caller gets the unchanged key back together with false. Writing
            // the out value first is harmless when the caller passes one variable both as pubKey
            // and as out, because the loop iterates over the parameter's own copy of the
            // reference.
            outPublicKey = pubKey;
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(signatureType))
            {
                if (sig.KeyId == fromKeyId)
                {
                    // Only the first matching signature is removed; RemoveCertification returns a
                    // new key and leaves pubKey as it was.
                    outPublicKey = PgpPublicKey.RemoveCertification(pubKey, sig);
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Adds a plain certification from certKey over keyUserId to pubKey, then swaps the updated
        /// key into pubRing and saves it. The store is only written after the try block, so a
        /// failure while signing leaves it untouched.
        /// </summary>
        void InternalSignKey(PgpPublicKeyRing pubRing, PgpPublicKey pubKey
                       , String keyUserId, PgpSecretKey certKey
                       , String signPassword, bool exportable) {


            // Any certification already issued by certKey counts here, whether or not it verifies.
            if (HasSignatureFrom(pubKey, certKey.KeyId, PgpSignature.DefaultCertification))
            {
                // This key was already signed by the same cert key, no need to sign it again.
                return;
            }

            PgpSignatureGenerator pgpSignGen = null;

            try
            {
                // SHA-256 is used by default. EC keys (ECDSA or ECDH) sign with SHA-512 instead.
                var hashAlgo = HashAlgorithmTag.Sha256;
                if (certKey.PublicKey.Algorithm == PublicKeyAlgorithmTag.ECDsa
                    || certKey.PublicKey.Algorithm == PublicKeyAlgorithmTag.ECDH) hashAlgo = HashAlgorithmTag.Sha512;

                 pgpSignGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, hashAlgo);

                // A non-exportable certification carries a hashed Exportable subpacket set to
                // false; exportable ones get no Exportable subpacket.
                if (!exportable)
                {
                    PgpSignatureSubpacketGenerator certSubpackets = new PgpSignatureSubpacketGenerator();
                    certSubpackets.SetExportable(false, false);

                    pgpSignGen.SetHashedSubpackets(certSubpackets.Generate());
                }

                // The secret key is unlocked with signPassword before anything is signed.
                pgpSignGen.InitSign(PgpSignature.DefaultCertification, BC.BaseLib.ExtractPrivateKey(certKey, signPassword));

                // Here we follow the Keybase certificate format
                PgpSignature sig = pgpSignGen.GenerateCertification(keyUserId, pubKey);
                
                // AddCertification returns a new key object; pubKey is reassigned so the ring
                // update below uses the signed copy.
                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, sig);


            }
            catch (Exception e)
            {
                // PGPException passes through unchanged. Anything else, including the library's
                // PgpException, is wrapped with the original as inner exception.
                if (e is PGPException)
                    throw e;

                throw new PGPException("exception creating signature: " + e, e);
            }

            // RemovePublicKey matches the old key by its key ID, which the signed copy shares;
            // both calls return new rings, so pubRing is reassigned each time.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            // Saves the PGP Public Key again
            ReplacePublicKeyRing(pubRing);

        }



        /// <summary>
        /// Issues a trust signature. Its hashed subpackets carry the creation time, a Trust
        /// subpacket with the given depth and FullyTrusted as amount, and an Exportable flag marked
        /// critical. The signature then takes the place of an earlier plain certification from the
        /// same key, and the rebuilt ring is saved. Unlike InternalSignKey, the hash is always
        /// SHA-256 and every exception, PGPException included, is wrapped.
        /// </summary>
        void InternalSignKeyAsTrustedIntroducer(PgpPublicKeyRing pubRing, PgpPublicKey pubKey,
                                          String keyUserId, PgpSecretKey certKey,
                                          String signPassword, Byte depth, bool exportable)
        {

            // Only an existing trust signature from certKey stops the signing; a plain
            // certification from it does not, and is removed further down.
            if (this.IsTrustedIntroducerFor(pubKey.KeyId, certKey.KeyId))
            {
                // This key was already trusted Introducer signed by the same cert key, no need to sign it again.
                return;
            }

            try
            {

                PgpSignatureGenerator pgpSignGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);

                pgpSignGen.InitSign(PgpSignature.DefaultCertification, BC.BaseLib.ExtractPrivateKey(certKey, signPassword));


                // Create Trust package that tells others that we trust this key to sign other Trusted keys
                PgpSignatureSubpacketGenerator trustSigGen = new PgpSignatureSubpacketGenerator();
                trustSigGen.SetSignatureCreationTime(false, DateTime.UtcNow);
                trustSigGen.SetTrust(false, depth, (int)TrustLevels.FullyTrusted);
                trustSigGen.SetExportable(true, exportable);

                
                pgpSignGen.SetHashedSubpackets(trustSigGen.Generate());

                // The issuer key ID goes in the unhashed area through the package's extended
                // subpacket generator.
                BC.PgpSignatureSubpacketGeneratorExtended unhashedSigGen = new BC.PgpSignatureSubpacketGeneratorExtended();
                unhashedSigGen.SetIssuerKeyID(false, certKey.KeyId); // add the issuer Key ID

                pgpSignGen.SetUnhashedSubpackets(unhashedSigGen.Generate());

                // Sign the public key
                PgpSignature trustSignature = pgpSignGen.GenerateCertification(keyUserId, pubKey);

                // Removes the first plain certification from certKey, if any, so that an earlier
                // certification from this signer is replaced rather than kept beside the new one.
                // The trust signature is not on pubKey yet, so it cannot be the one removed.
                DeleteSignatureFrom(pubKey, out pubKey, certKey.KeyId, PgpSignature.DefaultCertification); // Removes the non trust certificate

                // Embed the signature into the public key
                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, trustSignature);
            }
            catch (Exception e)
            {
                throw new PGPException("exception creating signature: " + e, e);
            }

            // Removes the prev version of the public key
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            // Add the "new" one - with our signature
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            // save the result
            ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Decides whether keyId is trusted as an introducer at the given depth. At depth 1 a
        /// manual trust of at least FullyTrusted is enough. Otherwise a verified trust signature
        /// from another key is needed, with a trust depth of at least depth. Its signer is either a
        /// trusted local secret key or, recursively, an introducer at depth + 1. All signatures are
        /// checked rather than stopping at the first success.
        /// </summary>
        bool IsTrustedIntroducer(long keyId, int depth)
        {
            
            // The cap ends recursion through long chains of signers, and through cycles where two
            // keys certify each other, since depth grows on every step.
            if (depth > this.maxTrustDepthCheck)
            {
                // We don't support subsequent trust certificates by another Introducer
                // So we stop the check
                return false;
            }
            var pubRing = this.GetPublicKeyRing(keyId);
            // A signer whose public ring is not in the store cannot be followed, so that branch is
            // false.
            if (pubRing == null) return false;

            // Manual trust is consulted only at depth 1, for the key asked about directly; a
            // signer reached through recursion must itself carry a trust signature deep enough.
            var pubKey = pubRing.GetPublicKey();
            // If the key is trusted manually - we return it
            if ( depth == 1 && ((byte)(((KeyPairInformation)this.keys[pubKey.KeyId]).Trust)) >= (byte)TrustLevels.FullyTrusted)
            {
                // We trust this key
                return true;
            }

            bool result = false;

            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                // Self-signatures and signatures without subpackets are ignored; of the rest, only
                // those with a hashed TrustSig subpacket that also verify are considered.
                if (sig.KeyId != pubKey.KeyId && sig.HasSubpackets)
                {
                    SignatureSubpacket signatureTrust = sig.GetHashedSubPackets().GetSubpacket(Org.BouncyCastle.Bcpg.SignatureSubpacketTag.TrustSig);
                    if (signatureTrust != null && IsValidCertification(sig, pubKey))
                    {

                        // Example: asking about key A at depth 1, a trust signature on A from a
                        // non-local key B with depth 1 qualifies because 1 >= 1, and the walk
                        // moves to IsTrustedIntroducer(B, 2). There B's manual trust is ignored,
                        // so B must hold a verified trust signature of depth 2 or more. If depth 2
                        // already exceeds maxTrustDepthCheck, that branch ends as false.
                        TrustSignature signatureTrust2 = (TrustSignature)signatureTrust;

                        if (signatureTrust2.Depth >= depth)
                        {
                            // Try to find publicKey of the signer
                            if (secCollection.Contains(sig.KeyId))
                            {
                                // With treatPrivateKeysAsTrusted, any qualifying signature from a
                                // local secret key makes the result true.
                                if (this.treatPrivateKeysAsTrusted)
                                {
                                    if (signatureTrust2.Depth < depth)
                                        continue;

                                    result = true;
                                    continue;
                                }

                                // The local signer's trust comes from the first byte of its public
                                // ring's trust data. If that data is missing or empty, this
                                // signature does not count.
                                byte[] trustData = this.GetPublicKeyRing(sig.KeyId).GetPublicKey().GetTrustData();
                                if ((trustData == null) || (trustData.Length < 1))
                                    continue;

                                if (signatureTrust2.Depth < depth)
                                    continue;

                                // result only ever goes from false to true, so a later untrusted
                                // signer cannot undo an earlier success.
                                result = result || trustData[0] >= (byte)TrustLevels.FullyTrusted;
                                continue;
                            }
                            // A signer without a local secret key is itself checked as an
                            // introducer one level deeper.
                            if (IsTrustedIntroducer(sig.KeyId, depth + 1))
                            {
                                result = true; // trusted key here
                            }

                        }

                    }

                }
            }
            return result;


        }
        /// <summary>
        /// Returns if there is an trust (sig type 0x30) directly from secKey to key with ID keyId
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="secKeyId"></param>
        /// <returns></returns>
        bool IsTrustedIntroducerFor(long keyId, long secKeyId)
        {
            // Only the issuer ID and the presence of a hashed TrustSig subpacket are checked; the
            // signature is not verified, and its trust depth and amount are ignored.
            // Self-signatures are skipped, so a key never counts as its own introducer.
            PgpPublicKey pubKey = this.FindPublicKeyRing(keyId).GetPublicKey();
            foreach (PgpSignature sig in pubKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if ((sig.KeyId != pubKey.KeyId) && (sig.HasSubpackets))
                {
                    SignatureSubpacket signatureTrust = sig.GetHashedSubPackets().GetSubpacket(Org.BouncyCastle.Bcpg.SignatureSubpacketTag.TrustSig);
                    if (signatureTrust != null)
                    {
                        try
                        {

                            if (secKeyId == sig.KeyId)
                            {
                                // Certification from the specific key was found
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
