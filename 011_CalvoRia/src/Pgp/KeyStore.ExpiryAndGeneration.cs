using System;
using System.Collections;
using System.Diagnostics;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// <p>
    /// This class represents a key ring collections used to store public and secret keys necessary for PGP operations.
    /// </p>
    /// <p>
    /// In most cases you won't need to instantiate it yourself since it is already presented as a member in the main {@link OpenPGP#OpenPGP() context} object.
    /// </p>
    /// </summary>
    public partial class KeyStore
    {
        #region modify key pair


        /// <summary>
        /// <p>Adds new key certification onto an already existing user ID.</p>
        /// </summary>
        /// <param name="keyId">Is public keys Id to whom we want to add new userId.</param> 
        /// <param name="privateKeyPassword">Used to find private key and to re-sign keys public key</param>
        /// <param name="oldUserId">Which we should delete.</param>
        /// <param name="newUserId">Is new userId what we want to put on public key.</param>
        /// <exception cref="WrongPrivateKeyException">if secret key is not displaying in Key Store</exception>
        /// <exception cref="WrongPublicKeyException">if public key for a given key Id is not displaying in Key Store</exception>
        /// <exception cref="WrongPasswordException">if password for decrypt a private key is incorrect</exception>
        /// <exception cref="Exception">if error (unlikely) occurs when working with openPGP libraries</exception>
        /// <returns>
        /// true - if operation is successful; 
        /// false - if userid for delete is not exist
        /// </returns>
        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRing(keyId);

            if (pubKeyRing == null)
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);

            PgpPublicKey key = pubKeyRing.GetPublicKey();

            PgpSignatureSubpacketVector hashed = null;
            PgpSignatureSubpacketVector unhashed = null;
            // Only the first signature on the old user ID that has hashed KeyFlags is copied in
            // full. If no such signature exists, the subpackets of the last signature with
            // subpackets remain in hashed and unhashed and are reused as they are.
            var oldIdSignatures = key.GetSignaturesForId(oldUserId);
            if (oldIdSignatures == null)
                return false;
            foreach (PgpSignature signature in oldIdSignatures)
            {
                if (signature.HasSubpackets)
                {
                    hashed = signature.GetHashedSubPackets();
                    unhashed = signature.GetUnhashedSubPackets();
                    if (hashed != null)
                        if (hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                        {
                            PgpSignatureSubpacketGeneratorExtended subpacketGeneratorExtended = CopySignatureFully(hashed);
                            hashed = subpacketGeneratorExtended.Generate();
                            break;
                        }
                }
            }

            // RemoveCertification returns null when oldUserId is not on the key. That case ends in
            // a false return with nothing saved.
            key = PgpPublicKey.RemoveCertification(key, oldUserId);

            if (key != null)
            {
                PgpSignatureGenerator sGen;
                try
                {
                    // The replacement certification is always hashed with SHA-1, whatever hash the
                    // old one used.
                    sGen = new PgpSignatureGenerator(key.Algorithm, HashAlgorithmTag.Sha1);
                    if (hashed != null)
                        sGen.SetHashedSubpackets(hashed);

                    if (unhashed != null)
                        sGen.SetUnhashedSubpackets(unhashed);
                }
                catch (Exception e)
                {
                    throw new PGPException("creating signature generator: " + e, e);
                }

                // The secret ring is looked up only after the certification has been removed, but
                // that removal is still local. The stored ring changes only at
                // ReplacePublicKeyRing, so throwing here leaves the store untouched.
                PgpSecretKeyRing pgpSec = GetSecretKeyRing(key.KeyId);
                if (pgpSec == null)
                    throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);

                try
                {
                    // ExtractPrivateKey raises WrongPasswordException for a bad password. The
                    // handler below rethrows it unwrapped, so callers can tell a wrong password
                    // apart from other failures.
                    sGen.InitSign(PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(pgpSec.GetSecretKey(), privateKeyPassword));

                    PgpSignature certification = sGen.GenerateCertification(newUserId, key);
                    PgpPublicKey newPublicKey = PgpPublicKey.AddCertification(key, newUserId, certification);

                    // The ring is rebuilt by removing the key and inserting newPublicKey, because
                    // PGP rings cannot be changed in place.
                    pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, key);
                    pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, newPublicKey);
                }
                catch (WrongPasswordException pwe)
                {
                    throw pwe;
                }
                catch (Exception e)
                {
                    throw BaseLib.newPGPException("creating signature for userId : " + newUserId, e);
                }

                ReplacePublicKeyRing(pubKeyRing);
                return true; // id can be replaced so all is ok.
            }
            return false;
        }

        /// <summary>
        /// <p>Method changes the validity duration of the given public key. 
        /// The duration is computed as a period of time in seconds from the key's creation time.</p>
        /// <p>
        /// In order to set the validity duration the private key - which is part of the same key pair - must be accessible via the KeyStore.
        /// This is required because effectively what we do is certify the public key with our own private key with an additional attribute which 
        /// contains the expiration time. 
        /// </p>
        /// </summary>
        /// <param name="keyId">Key Id</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="validDays">Number of days after which the key will expire</param>
        /// <returns>
        /// the PGP compatible key pair information
        /// </returns>
        /// <exception cref="WrongPasswordException"/>
        public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, int validDays)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(keyId);
            // Days are converted to seconds. Example: 30 days is 30*24*60*60 = 2592000. The int
            // multiply overflows above 24855 days.
            return ChangeKeyExpirationTime(ring, keyId, privateKeyPassword, validDays*24*60*60);
        }

        /// <summary>
        /// <p>Method changes the validity duration of the given public key. 
        /// The duration is computed as a period of time in seconds from the key's creation time.</p>
        /// <p>
        /// In order to set the validity duration the private key - which is part of the same key pair - must be accessible via the KeyStore.
        /// This is required because effectively what we do is certify the public key with our own private key with an additional attribute which 
        /// contains the expiration time. 
        /// </p>
        /// </summary>
        /// <param name="keyId">Key Id</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="validToDate">A date till which the key will be valid from now</param>
        /// <returns>the PGP compatible key pair information</returns>
        /// <exception cref="WrongPasswordException"/>
        public KeyPairInformation SetKeyExpirationTime(long keyId, string privateKeyPassword, DateTime validToDate)
        {
            // The duration is measured from the local current time, and ChangeKeyExpirationTime
            // adds the key's age to it. A date in the past gives a negative value, which clears
            // the expiration.
            TimeSpan diff = validToDate.Subtract(DateTime.Now);
            PgpPublicKeyRing ring = FindPublicKeyRing(keyId);
            return ChangeKeyExpirationTime(ring, keyId, privateKeyPassword, diff.TotalSeconds);
        }

        /// <summary>
        /// <p>Method changes the validity duration of the given public key. 
        /// The duration is computed as a period of time in seconds from the key's creation time.</p>
        /// <p>
        /// In order to set the validity duration the private key - which is part of the same key pair - must be accessible via the KeyStore.
        /// This is required because effectively what we do is certify the public key with our own private key with an additional attribute which 
        /// contains the expiration time. 
        /// </p>
        /// </summary>
        /// <param name="keyUserId">User Id</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="validToDate">A date till which the key will be valid from now</param>
        /// <returns>the PGP compatible key pair information</returns>
        /// <exception cref="WrongPasswordException"/>
        public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, DateTime validToDate)
        {
            TimeSpan diff = validToDate.Subtract(DateTime.Now);
            PgpPublicKeyRing ring = FindPublicKeyRing(keyUserId);
            // FindPublicKeyRing's result is dereferenced directly, so a lookup that finds no ring
            // fails here.
            return ChangeKeyExpirationTime(ring, ring.GetPublicKey().KeyId, privateKeyPassword, diff.TotalSeconds);
        }

        /// <summary>
        /// <p>Method changes the validity duration of the given public key. 
        /// The duration is computed as a period of time in seconds from the key's creation time.</p>
        /// <p>
        /// In order to set the validity duration the private key - which is part of the same key pair - must be accessible via the KeyStore.
        /// This is required because effectively what we do is certify the public key with our own private key with an additional attribute which 
        /// contains the expiration time. 
        /// </p>
        /// </summary>
        /// <param name="keyUserId">User Id</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <param name="validDays">Number of days after which the key will expire</param>
        /// <returns>
        /// the PGP compatible key pair information
        /// </returns>
        /// <exception cref="WrongPasswordException"/>
        public KeyPairInformation SetKeyExpirationTime(string keyUserId, string privateKeyPassword, int validDays)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(keyUserId);
            return ChangeKeyExpirationTime(ring, ring.GetPublicKey().KeyId, privateKeyPassword, validDays*24*60*60);
        }

        /// <summary>
        /// <p>
        /// Method clears the validity duration of the key thus reseting it to never expire (by default)
        /// </p>
        /// </summary>
        /// <param name="keyId">Key Id</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>the PGP compatible key pair information</returns>
        /// <exception cref="WrongPasswordException"/>
        public KeyPairInformation ClearKeyExpirationTime(long keyId, string privateKeyPassword)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(keyId);
            // Passing zero makes ChangeKeyExpirationTime write the signature without an expiration
            // subpacket.
            return ChangeKeyExpirationTime(ring, keyId, privateKeyPassword, 0);
        }

        /// <summary>
        /// <p>
        /// Method clears the validity duration of the key thus reseting it to never expire (by default)
        /// </p>
        /// </summary>
        /// <param name="keyUserId">User Id</param>
        /// <param name="privateKeyPassword">Private key password</param>
        /// <returns>the PGP compatible key pair information</returns>
        /// <exception cref="WrongPasswordException"/>
        public KeyPairInformation ClearKeyExpirationTime(string keyUserId, string privateKeyPassword)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(keyUserId);
            return ChangeKeyExpirationTime(ring, ring.GetPublicKey().KeyId, privateKeyPassword, 0);
        }

        /// <summary>
        /// Rebuilds a hashed subpacket vector from the fields this generator knows about.
        /// Subpackets of any other kind are not carried over. The issuer key ID is marked critical
        /// and every other subpacket except notation data is marked non-critical.
        /// </summary>
        private PgpSignatureSubpacketGeneratorExtended CopySignatureFully(PgpSignatureSubpacketVector hashed)
        {
            PgpSignatureSubpacketGeneratorExtended subpacketGeneratorExtended = new PgpSignatureSubpacketGeneratorExtended();

            if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder))
            {
                foreach (SignatureSubpacket sub in hashed.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    subpacketGeneratorExtended.SetPlaceholder(false, sub.GetData());
                }
            }

            // A zero result is taken to mean there is no issuer subpacket.
            if (hashed.GetIssuerKeyId() != 0)
            {
                subpacketGeneratorExtended.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
            }

            if (hashed.GetKeyFlags() > 0)
            {
                subpacketGeneratorExtended.SetKeyFlags(false, hashed.GetKeyFlags());
            }

            if (hashed.GetNotationDataOccurrences().Length > 0)
            {
                for (int n = 0; n < hashed.GetNotationDataOccurrences().Length; n++)
                {
                    NotationData data = hashed.GetNotationDataOccurrences()[n];
                    subpacketGeneratorExtended.SetNotationData(data.IsCritical(), data.IsHumanReadable, data.GetNotationName(), data.GetNotationValue());
                }
            }

            if (hashed.GetPreferredCompressionAlgorithms() != null)
            {
                subpacketGeneratorExtended.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
            }

            if (hashed.GetPreferredHashAlgorithms() != null)
            {
                subpacketGeneratorExtended.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
            }

            if (hashed.GetPreferredSymmetricAlgorithms() != null)
            {
                subpacketGeneratorExtended.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
            }

            // The creation time is always copied, so the new signature keeps the original signing
            // time instead of the current time.
            subpacketGeneratorExtended.SetSignatureCreationTime(false, hashed.GetSignatureCreationTime());



            if (hashed.GetSignatureExpirationTime() > 0)
            {
                subpacketGeneratorExtended.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
            }

            if (hashed.GetSignerUserId() != null)
            {
                subpacketGeneratorExtended.SetSignerUserId(false, hashed.GetSignerUserId());
            }

            if (hashed.IsPrimaryUserId())
            {
                subpacketGeneratorExtended.SetPrimaryUserId(false, true);
            }

            if (hashed.GetKeyExpirationTime() > 0)
            {
                subpacketGeneratorExtended.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
            }
            return subpacketGeneratorExtended;

        }

        /// <summary>
        /// This is the same as CopySignatureFully, except that subpackets of the toExclude tag are
        /// left out. It lets ChangeKeyExpirationTime drop the old expiration before it sets a new
        /// one.
        /// </summary>
        private PgpSignatureSubpacketGeneratorExtended CopySignatureExcluding(PgpSignatureSubpacketVector hashed, SignatureSubpacketTag toExclude)
        {
            PgpSignatureSubpacketGeneratorExtended subpacketGeneratorExtended = new PgpSignatureSubpacketGeneratorExtended();

            if (hashed.HasSubpacket(SignatureSubpacketTag.Placeholder) && SignatureSubpacketTag.Placeholder != toExclude)
            {
                foreach (SignatureSubpacket sub in hashed.GetSubpackets(SignatureSubpacketTag.Placeholder))
                {
                    subpacketGeneratorExtended.SetPlaceholder(false, sub.GetData());
                }
            }

            if (hashed.GetIssuerKeyId() != 0 && SignatureSubpacketTag.IssuerKeyId != toExclude)
            {
                subpacketGeneratorExtended.SetIssuerKeyID(true, hashed.GetIssuerKeyId());
            }

            if (hashed.GetKeyFlags() > 0 && SignatureSubpacketTag.KeyFlags != toExclude)
            {
                subpacketGeneratorExtended.SetKeyFlags(false, hashed.GetKeyFlags());
            }

            if (hashed.GetNotationDataOccurrences().Length > 0 && SignatureSubpacketTag.NotationData != toExclude)
            {
                for (int n = 0; n < hashed.GetNotationDataOccurrences().Length; n++)
                {
                    NotationData data = hashed.GetNotationDataOccurrences()[n];
                    subpacketGeneratorExtended.SetNotationData(data.IsCritical(), data.IsHumanReadable, data.GetNotationName(), data.GetNotationValue());
                }
            }

            if (hashed.GetPreferredCompressionAlgorithms() != null && SignatureSubpacketTag.PreferredCompressionAlgorithms != toExclude)
            {
                subpacketGeneratorExtended.SetPreferredCompressionAlgorithms(false, hashed.GetPreferredCompressionAlgorithms());
            }

            if (hashed.GetPreferredHashAlgorithms() != null && SignatureSubpacketTag.PreferredHashAlgorithms != toExclude)
            {
                subpacketGeneratorExtended.SetPreferredHashAlgorithms(false, hashed.GetPreferredHashAlgorithms());
            }

            if (hashed.GetPreferredSymmetricAlgorithms() != null && SignatureSubpacketTag.PreferredSymmetricAlgorithms != toExclude)
            {
                subpacketGeneratorExtended.SetPreferredSymmetricAlgorithms(false, hashed.GetPreferredSymmetricAlgorithms());
            }

            if (SignatureSubpacketTag.CreationTime != toExclude)
            {
                subpacketGeneratorExtended.SetSignatureCreationTime(false,
                                                                    hashed.GetSignatureCreationTime());
            }


            if (hashed.GetSignatureExpirationTime() > 0 && SignatureSubpacketTag.ExpireTime != toExclude)
            {
                subpacketGeneratorExtended.SetSignatureExpirationTime(false, hashed.GetSignatureExpirationTime());
            }

            if (hashed.GetSignerUserId() != null && SignatureSubpacketTag.SignerUserId != toExclude)
            {
                subpacketGeneratorExtended.SetSignerUserId(false, hashed.GetSignerUserId());
            }

            if (hashed.IsPrimaryUserId() && SignatureSubpacketTag.PrimaryUserId != toExclude)
            {
                subpacketGeneratorExtended.SetPrimaryUserId(false, true);
            }

            if (hashed.GetKeyExpirationTime() > 0 && SignatureSubpacketTag.KeyExpireTime != toExclude)
            {
                subpacketGeneratorExtended.SetKeyExpirationTime(false, hashed.GetKeyExpirationTime());
            }
            return subpacketGeneratorExtended;

        }

        /// <summary>
        /// Re-signs the first self-signature on the key that carries a KeyFlags subpacket, copying
        /// its other hashed subpackets and replacing only the key expiration time. A validSeconds
        /// of zero or less writes no expiration subpacket, so the key no longer expires. Returns
        /// null when no signature carries KeyFlags, and then nothing is saved.
        /// </summary>
        private KeyPairInformation ChangeKeyExpirationTime(PgpPublicKeyRing pubRing, long keyId, string privateKeyPassword, double validSeconds)
        {
            PgpPublicKey key = null;

            key = pubRing.GetPublicKey(keyId);

            PgpSecretKeyRing secRing = GetSecretKeyRing(key.KeyId);

            if (secRing == null)
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);

            IEnumerator e = key.GetSignatures().GetEnumerator();
            while (e.MoveNext())
            {
                PgpSignature sig = (PgpSignature)e.Current;

                if (sig.HasSubpackets)
                {
                    PgpSignatureSubpacketVector hashed = sig.GetHashedSubPackets();
                    if (hashed != null)
                    {
                        if (hashed.GetSubpacket(SignatureSubpacketTag.KeyFlags) != null)
                        {
                            // The old expiration subpacket is dropped here so that the one set
                            // below, or none when clearing, is the only one in the new signature.
                            PgpSignatureSubpacketGeneratorExtended subpacketGeneratorExtended = CopySignatureExcluding(hashed, SignatureSubpacketTag.KeyExpireTime);

                            if (validSeconds > 0)
                            {
                                // OpenPGP counts key expiration in seconds from the key's creation
                                // time, while validSeconds counts from now, so the key's age is
                                // added. Example: a key created 10 days ago with 30 days requested
                                // gives 864000 + 2592000 = 3456000 seconds.
                                TimeSpan diff = DateTime.Now.Subtract(key.CreationTime);
                                // The cast to int truncates the fraction. It also wraps for totals
                                // above int.MaxValue, which is about 68 years from creation.
                                subpacketGeneratorExtended.SetKeyExpirationTime(false, (int)(diff.TotalSeconds + validSeconds));
                            }
                            PgpSignatureSubpacketVector subPacketVector = subpacketGeneratorExtended.Generate();

                            PgpSignatureGenerator sGen = new PgpSignatureGenerator(sig.KeyAlgorithm, sig.HashAlgorithm);

                            // The old signature is removed from a new key object. The original key
                            // stays as it was because RemovePublicKey below must still find it in
                            // the ring.
                            PgpPublicKey newKey = PgpPublicKey.RemoveCertification(key, sig);

                            // The new signature keeps the old signature's type, key algorithm and
                            // hash algorithm. Only the hashed subpackets change.
                            sGen.InitSign(sig.SignatureType, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));
                            sGen.SetHashedSubpackets(subPacketVector);
                            sGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());

                            PgpSignature certification = null;
                            // A user ID certification is re-issued over the user ID it certified; a
                            // primary user ID signature found on none goes to the first user ID.
                            // Other signatures are re-issued over the primary public key itself.
                            if (hashed.IsPrimaryUserId() || sig.IsCertification())
                            {
                                String userId = null;
                                IEnumerator users = key.GetUserIds().GetEnumerator();
                                if (users.MoveNext())
                                {
                                    userId = (string)users.Current;
                                }
                                userId = CertifiedUserId(key, sig) ?? userId;
                                certification = sGen.GenerateCertification(userId, newKey);
                                newKey = PgpPublicKey.AddCertification(newKey, userId, certification);
                            }
                            else
                            {
                                certification = sGen.GenerateCertification(pubRing.GetPublicKey(), newKey);
                                newKey = PgpPublicKey.AddCertification(newKey, certification);
                            }

                            // A ring cannot be edited in place. The old key is removed and the
                            // re-signed one inserted, and the result has to be stored through
                            // ReplacePublicKeyRing.
                            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, key);
                            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, newKey);

                            ReplacePublicKeyRing(pubRing);
                            // The returned information is looked up in keys after
                            // ReplacePublicKeyRing, so it reflects the stored ring.
                            return (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// <p>
        /// Changes the Key Encryption Key (KEK) cypher used to encrypt the private key.
        /// </p>
        /// <p>
        /// If the password for the given key pair (identified by a userId), is incorrect. <see cref="WrongPasswordException"></see> ia thrown.
        /// </p>
        /// </summary>
        /// <param name="userId">String of user identification we want to change KEK Cypher</param>
        /// <param name="privateKeyPassword">Private key password which is also used as KEK passphrase.</param>
        /// <param name="newKEKCypher">the new KEK to use.</param>
        /// <exception cref="WrongPasswordException">if privateKeyPassword is incorrect.</exception>
        public void ChangeKeyKEKCypher(String userId, String privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing sec = FindSecretKeyRing(userId);
            ChangeKeyKEKCypher(sec.GetSecretKey().KeyId, privateKeyPassword, newKEKCypher);
        }

        /// <summary>
        /// Re-encrypts the secret ring under the same passphrase with a different symmetric cipher.
        /// A null password is treated as the empty passphrase for both the old and the new one.
        /// </summary>
        public void ChangeKeyKEKCypher(long keyId, string privateKeyPassword, CypherAlgorithm newKEKCypher)
        {
            PgpSecretKeyRing sec = FindSecretKeyRing(keyId);

            try
            {
                sec = PgpSecretKeyRing.CopyWithNewPassword(sec,
                    privateKeyPassword != null ? privateKeyPassword.ToCharArray() : "".ToCharArray(),
                    privateKeyPassword != null ? privateKeyPassword.ToCharArray() : "".ToCharArray(),
                    BaseLib.ParseSymmetricAlgorithm(newKEKCypher.ToString()),
                    new SecureRandom());

                // The store is updated only after CopyWithNewPassword succeeds, so a failed
                // decryption leaves the old ring in place.
                ReplaceSecretKeyRing(sec);
            }
            catch (PgpException e)
            {
                // A wrong passphrase is recognised only by this message text from Bouncy Castle.
                // Any other PgpException is rethrown unchanged.
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException("The provided old password is incorrect.", e);
                }
                else
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// <p>Changes the primary User Id</p>
        /// </summary>
        /// <param name="keyId">Key Id</param>
        /// <param name="privateKeyPassword">Private key password needed to sign the new key and update the whole key ring</param>
        /// <param name="newUserId">New User Id</param>
        /// <exception cref="WrongPasswordException">if privateKeyPassword is incorrect.</exception>
        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            PgpPublicKeyRing ring = GetPublicKeyRing(keyId);

            if (ring == null)
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);

            PgpPublicKey key = ring.GetPublicKey();

            // The first user ID on the key is treated as the primary one. It is replaced through
            // ChangeUserId, which adds the new one last, so the other user IDs are then moved
            // after it. Only a key with no user IDs gets a new one added.
            IEnumerator e = key.GetUserIds().GetEnumerator();
            String oldPrimaryID = null;
            if (e.MoveNext())
            {
                oldPrimaryID = (String)e.Current;
            }

            if (oldPrimaryID != null)
            {
                ChangeUserId(keyId, privateKeyPassword, oldPrimaryID, newUserId);
                ring = GetPublicKeyRing(keyId);
                PgpPublicKey moved = ring.GetPublicKey();
                foreach (string id in ring.GetPublicKey().GetUserIds())
                {
                    if (id == newUserId)
                        continue;
                    moved = PgpPublicKey.RemoveCertification(moved, id);
                    foreach (PgpSignature idSig in ring.GetPublicKey().GetSignaturesForId(id))
                        moved = PgpPublicKey.AddCertification(moved, id, idSig);
                }
                ReplacePublicKeyRing(PgpPublicKeyRing.InsertPublicKey(ring, moved));
                return;
            }
            AddUserId(keyId, privateKeyPassword, newUserId);
        }


        #endregion

        #region delete key



        /// <summary>
        ///  <p>
        /// Removes private key for a given user identificatin (useId) if it is present in the store
        /// </p>
        /// </summary>
        /// <param name="userId">user identification (userId)</param> 
        /// <returns>
        /// true - if the private key was found and deleted
        /// false - if the private key was not found
        /// </returns>
        public bool DeletePrivateKey(String userId)
        {
            // Only the first matching ring is removed, because of the break below. Save always
            // runs, even when nothing was deleted.
            ICollection kc = GetSecretKeyRingCollection(userId);
            bool ret = false;
            foreach (PgpSecretKeyRing kr in kc)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, kr);

                On_RemoveSecretRing(kr);

                Debug("Deleted private key Id {0}",
                    KeyPairInformation.KeyIdToHex(kr.GetPublicKey().KeyId));

                ret = true;
                break;
            }
            Save(false);
            return ret;
        }
        /// <summary>
        ///  <p>
        /// Removes public key for a given user identificatin (useId) if it is present in the store
        /// </p>
        /// </summary>
        /// <param name="userId">user identification (userId)</param>
        /// <returns>
        /// true - if the public key was found and deleted
        /// false - if the public key was not found
        /// </returns>
        public bool DeletePublicKey(String userId)
        {
            // Only the first matching ring of the public bundle is removed; a ring built from a
            // secret key alone is skipped. Its entry in keys is dropped too, so the key
            // information cache stays in step with pubCollection.
            IEnumerator kIt = GetPublicKeyRingCollection(userId).GetEnumerator();
            bool ret = false;
            while (kIt.MoveNext())
            {
                PgpPublicKeyRing kr = (PgpPublicKeyRing)kIt.Current;
                if (!pubCollection.Contains(kr.GetPublicKey().KeyId))
                    continue;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, kr);

                On_RemovePublicRing(kr);

                keys.Remove(kr.GetPublicKey().KeyId);

                Debug("Deleted public key Id {0}",
                    KeyPairInformation.KeyIdToHex(kr.GetPublicKey().KeyId));

                ret = true;
                break;
            }
            Save(false);
            return ret;
        }

        /// <summary>
        /// Removes private key for a given key Id
        /// </summary>
        /// <param name="keyId">user identification (keyId)</param>
        /// <returns>
        /// true - if the private key was found and deleted
        /// false - if the private key was not found
        /// </returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool ret = false;
            PgpSecretKeyRing kr = GetSecretKeyRing(keyId);
            if (kr != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, kr);
                On_RemoveSecretRing(kr);

                Debug("Deleted private key Id {0}",
                    KeyPairInformation.KeyIdToHex(kr.GetPublicKey().KeyId));

                ret = true;
            }
            Save(false);
            return ret;
        }

        /// <summary>
        /// Removes public key for a given key Id
        /// </summary>
        /// <param name="keyId">user identification (keyId)</param>
        /// <returns>
        /// true - if the public key was found and deleted
        /// false - if the public key was not found
        /// </returns>
        public bool DeletePublicKey(long keyId)
        {
            bool ret = false;
            PgpPublicKeyRing kr = pubCollection.GetPublicKeyRing(keyId);
            if (kr != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, kr);

                On_RemovePublicRing(kr);

                keys.Remove(kr.GetPublicKey().KeyId);

                Debug("Deleted public key Id {0}",
                    KeyPairInformation.KeyIdToHex(kr.GetPublicKey().KeyId));

                ret = true;
            }
            Save(false);
            return ret;
        }

        /// <summary>Removes key pair - both private key and public key for a given key Id</summary>
        /// <param name="keyId">user identification (keyId)</param>
        /// <returns>
        /// true - if the public key or private key (or both) was found and deleted
        /// false - if the public key and private key (both) were not found
        /// </returns>
        public bool DeleteKeyPair(long keyId)
        {
            bool ret = false;
            PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);
            // Both rings are looked up before either is removed. The result is true if either one
            // existed.
            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);

                On_RemovePublicRing(pubRing);

                keys.Remove(pubRing.GetPublicKey().KeyId);

                ret = true;
            }

            if (secRing != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                On_RemoveSecretRing(secRing);
                ret = true;
            }
            Save(false);
            return ret;
        }

        #endregion

        #region bit key pair generation

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {
            return GenerateEccKeyPair(curve, userId, password,                                    
                                      new[]
                                          {
                                              CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2,
                                              CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED
                                          }
                ,
                                      new[]
                                          {
                                              HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512,
                                              HashAlgorithm.SHA224
                                          }
                ,
                                      new[]
                                          {
                                              CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128
                                          });
        }

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password, DateTime validToDate)
        {
            return GenerateEccKeyPair(curve, userId, password,
                new[]
                                          {
                                              CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2,
                                              CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED
                                          }
                ,
                                      new[]
                                          {
                                              HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512,
                                              HashAlgorithm.SHA224
                                          }
                ,
                                      new[]
                                          {
                                              CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128
                                          }
                                          , validToDate);
        }

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 or P521, including P256, falls back to 256 bits. The final
            // 0 means no expiration.
            int size = 256;
            if (EcCurve.P384.Equals(curve))
            {
                size = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                size = 521;
            }
            return GenerateKeyPair(size, userId, EC, password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes),0);
        }

        /// <summary>
        /// Unlike the overload without a date, this one rejects any curve that is not P256, P384 or
        /// P521.
        /// </summary>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            int size = 256;
            if (EcCurve.P256.Equals(curve))
            {
                size = 256;
            }
            else if (EcCurve.P384.Equals(curve))
            {
                size = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                size = 521;
            }
            else
            {
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "curve");
            }
            // TimeSpan.Days truncates to whole days. Example: 29 days and 23 hours from now gives
            // 29.
            TimeSpan diff = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(size, userId, EC, password, ToString(compressionTypes), ToString(hashingAlgorithmTypes), ToString(cipherTypes), diff.Days);
        }
        /// <summary>
        /// <p>
        /// Generates RSA key pair giving full control over the behavior of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// <p>
        /// This method also sets expiration validity date too.
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <param name="validToDate">the end of the validity period of this key.</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password, DateTime validToDate)
        {
            // Only whole days count, and a date in the past gives a negative or zero day count
            // that is passed on unchanged.
            TimeSpan diff = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5",
                "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", diff.Days);
        }

        /// <summary>
        /// <p>
        /// Generates RSA key pair giving full control over the behavior of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, RSA, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5",
                "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH");
        }


        /// <summary>
        /// <p>
        /// Generates ElGamal encryption key pair giving full control over the behaviour of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// <p>
        /// Note: In PGP (some versions - 9.5/10/11?) ELGAMAL key pairs has valid period flag (option) set to zero - (so called valid forever). So we cant set validity date for ELGAMAL keys !!!
        /// </p>
        /// <p>
        /// Note: GPG 1.4.10 on Windows - Bouncy Castle uses ElGamal key generation with p prime and (p-1)/2 prime. This makes key generation quite slow.
        /// GPG appears not to do this - generating a key in about a second on the same machine used for testing. Because of the likely difference in key generation time BC prefers RSA keys for encryption and signing.
        /// RSA is a faster algorithm for key generation in BC and openPGP spec allows such keys to exist.
        /// </p>
        /// <p>
        /// Note: If we try to generate ELGAMAL key pair without p=2q+1 condition then key length must be at least 1536 bits and preferably 2048  - This makes key generation a little bit faster than
        /// generation with p=2q+1 condition but sill could be slow compared to RSA key pair generation.
        /// </p>
        /// </summary>
        /// <param name="keySize">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password)
        {
            return GenerateKeyPair(keySize, userId, ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH");
        }

        /// <summary>
        /// <p>
        /// Generates ElGamal encryption key pair giving full control over the behaviour of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// <p>
        /// Note: In PGP (some versions - 9.5/10/11?) ELGAMAL key pairs has valid period flag (option) set to zero - (so called valid forever). So we cant set validity date for ELGAMAL keys !!!
        /// </p>
        /// <p>
        /// Note: GPG 1.4.10 on Windows - Bouncy Castle uses ElGamal key generation with p prime and (p-1)/2 prime. This makes key generation quite slow.
        /// GPG appears not to do this - generating a key in about a second on the same machine used for testing. Because of the likely difference in key generation time BC prefers RSA keys for encryption and signing.
        /// RSA is a faster algorithm for key generation in BC and openPGP spec allows such keys to exist.
        /// </p>
        /// <p>
        /// Note: If we try to generate ELGAMAL key pair without p=2q+1 condition then key length must be at least 1536 bits and preferably 2048  - This makes key generation a little bit faster than
        /// generation with p=2q+1 condition but sill could be slow compared to RSA key pair generation.
        /// </p>
        /// <p>
        /// This method also sets expiration validity date too.
        /// </p>
        /// </summary>
        /// <param name="keySize">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <param name="validToDate">end of the validity period of this key. After this date the key will be considered expired - starting this moment</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password,
            DateTime validToDate)
        {
            TimeSpan diff = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, ELGAMAL, password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1", "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", diff.Days);
        }

        /// <summary>
        /// <p>
        /// Generates RSA key pair with default values for the algorithms used.</p>
        /// <p>This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String password)
        {
            // This default set puts BZIP2 first among compressions and AES_256 first among
            // ciphers, unlike GenerateRsaKeyPair, which lists ZIP and AES_128 first.
            return GenerateKeyPair(keySize, userId, RSA, password, "BZIP2, ZLIB, ZIP, UNCOMPRESSED",
                "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5",
                "AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH");
        }

        /// <summary>
        /// <p>
        /// Generates key pair giving full control over the behavior of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="keyAlgorithm">the algorithm to use for the key pair - RSA and ELGAMAL are supported forms of OpenPGP</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <param name="compressionTypes">the array of compression algorithms that is available to the receiver</param>
        /// <param name="hashingAlgorithmTypes">the array of hashing algorithms that the receiver can use</param>
        /// <param name="cipherTypes">the array of cipher algorithms that the receiver can use</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm,
            String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes),
                ToString(hashingAlgorithmTypes), ToString(cipherTypes));
        }

        /// <summary>
        /// <p>
        /// Generates key pair giving full control over the behavior of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="keyAlgorithm">the algorithm to use for the key pair - RSA and ELGAMAL are supported forms of OpenPGP</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <param name="compressionTypes">the array of compression algorithms that is available to the receiver</param>
        /// <param name="hashingAlgorithmTypes">the array of hashing algorithms that the receiver can use</param>
        /// <param name="cipherTypes">the array of cipher algorithms that the receiver can use</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, string keyAlgorithm, String password,
            String compressionTypes, String hashingAlgorithmTypes, String cipherTypes)
        {
            // Zero days means the key is generated without an expiration.
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes,
                cipherTypes, 0);
        }

        /// <summary>
        /// <p>
        /// Generates key pair giving full control over the behavior of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// <p>
        /// This method also sets expiration validity date too.
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="keyAlgorithm">the algorithm to use for the key pair - RSA and ELGAMAL are supported forms of OpenPGP</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <param name="compressionTypes">the array of compression algorithms that is available to the receiver</param>
        /// <param name="hashingAlgorithmTypes">the array of hashing algorithms that the receiver can use</param>
        /// <param name="cipherTypes">the array of cipher algorithms that the receiver can use</param>
        /// <param name="validToDate">end of the validity period of this key. After this date the key will be considered expired - starting this moment</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm,
            String password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            TimeSpan diff = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes),
                ToString(hashingAlgorithmTypes), ToString(cipherTypes), diff.Days);
        }

        /// <summary>
        /// <p>
        /// Generates key pair giving full control over the behavior of the algorithms selected over the elements of the pair.
        /// </p>
        /// <p>
        /// This is OpenPGP (and GnuPG compatible).
        /// </p>
        /// <p>
        /// This method also sets expiration validity date too.
        /// </p>
        /// </summary>
        /// <param name="size">size in bits of the key to generate. Common values are 1024, 2048, 4096</param>
        /// <param name="userId">a string identifying the owner of the key (usually this is the email of the user)</param>
        /// <param name="keyAlgorithm">the algorithm to use for the key pair - RSA and ELGAMAL are supported forms of OpenPGP</param>
        /// <param name="password">a string which identifies the pass phrase used to protect the private key</param>
        /// <param name="compressionTypes">the array of compression algorithms that is available to the receiver</param>
        /// <param name="hashingAlgorithmTypes">the array of hashing algorithms that the receiver can use</param>
        /// <param name="cipherTypes">the array of cipher algorithms that the receiver can use</param>
        /// <param name="validToDate">end of the validity period of this key. After this date the key will be considered expired - starting this moment</param>
        /// <returns>
        /// information about the key pair
        /// </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password,
            String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, DateTime validToDate)
        {
            TimeSpan diff = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes,
                cipherTypes, diff.Days);
        }

        #endregion
    }
}
