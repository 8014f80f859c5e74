using CalvoRia.BC;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Math;

using System;
using System.IO;
using Org.BouncyCastle.Security;

using Exceptions = CalvoRia.Pgp.Exceptions;

using System.Collections;

namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {
        /// <summary>
        /// exports a secret key (PGP) for the selected key id
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns>the key secret PGP key in a byte array</returns>
        public byte[] ExportPrivateKeyBytes(long keyId)
        {
            return FindSecretKeyRing(keyId).GetEncoded();
        }

        /// <summary>
        /// exports a secret key (PGP) for the selected user id
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>the key secret PGP key as a InputStream</returns>
        public Stream ExportPrivateKeyStream(String userId)
        {
            return new MemoryStream(FindSecretKeyRing(userId).GetEncoded());
        }

        /// <summary>
        /// exports a secret key (PGP) for the selected key id
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns>the key secret PGP key as a InputStream</returns>
        public Stream ExportPrivateKeyStream(long keyId)
        {
            return new MemoryStream(FindSecretKeyRing(keyId).GetEncoded());
        }

        /// <summary>
        /// Checks whether a public or secret key exists for this User Id or Key Id
        /// </summary>
        /// <param name="userId"></param>
        public bool ContainsKey(String userId)
        {
            if (GetPublicKeyRingCollection(userId).Count > 0)
            {
                return true;
            }
            if (GetSecretKeyRingCollection(userId).Count > 0)
            {
                return true;
            }

            // Without a user id match, the text is tried as a hex key id. The short form is
            // compared against the stored hex ids, and the long form is parsed into a 64-bit key
            // id.
            if (regexHex.IsMatch(userId))
            {
                String testLowerCaseId = normalizeHexId(userId);
                return keyHexIds.Contains(testLowerCaseId);
            }
            else if (longRegexHex.IsMatch(userId))
            {
                // AllowHexSpecifier parses into the full 64 bits, so ids with the top bit set
                // become negative values. For example, FFFFFFFFFFFFFFFF parses to -1.
                long keyIdTest = Int64.Parse(normalizeHexId(userId), System.Globalization.NumberStyles.AllowHexSpecifier);
                if (pubCollection.Contains(keyIdTest) || secCollection.Contains(keyIdTest))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// returns the key pair information for the first key with this User Id
        /// </summary>
        /// <param name="userId"></param>
        public KeyPairInformation GetKey(String userId)
        {

            KeyPairInformation retValue = null;
            foreach (PgpPublicKeyRing pubRing in this.GetPublicKeyRingCollection(userId))
            {
                // Only the first matching ring is used, and its entry is looked up by the ring's
                // master key id.
                retValue = (KeyPairInformation)this.keys[pubRing.GetPublicKey().KeyId];
                break;
            }
            if (retValue != null)
            {
                // The current armour headers are written onto the shared entry, so every holder of
                // it sees them.
                retValue.AsciiVersionHeader = this.asciiVersionHeader;
                retValue.AsciiCommentHeader = this.asciiCommentHeader;
            }
            return retValue;
        }

        public KeyPairInformation GetKey(long keyId)
        {
            KeyPairInformation retVal = null;
            if ((KeyPairInformation)this.keys[keyId] != null)
            {
                retVal = (KeyPairInformation)this.keys[keyId];
                retVal.AsciiVersionHeader = this.asciiVersionHeader;
                retVal.AsciiCommentHeader = this.asciiCommentHeader;
            }
            else
            {
                // When keyId is not a master key id, the ring holding it, for example as a subkey,
                // is looked up, and the entry of that ring's master key is returned.
                PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);
                if (null == pubRing)
                {
                    return null;
                }
                retVal = (KeyPairInformation)this.keys[pubRing.GetPublicKey().KeyId];
                retVal.AsciiVersionHeader = this.asciiVersionHeader;
                retVal.AsciiCommentHeader = this.asciiCommentHeader;
            }
            return retVal;
        }

        /// <summary>
        /// check if a public key exists for this User Id
        /// </summary>
        /// <param name="userId"></param>
        public bool ContainsPublicKey(String userId)
        {
            return GetPublicKeyRingCollection(userId).GetEnumerator().MoveNext();
        }

        /// <summary>
        /// check if a secret private key exists for this User Id
        /// </summary>
        /// <param name="userId"></param>
        public bool ContainsPrivateKey(String userId)
        {
            if (GetSecretKeyRingCollection(userId).Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// check if a public or secret key exists for this Key Id
        /// </summary>
        /// <param name="keyId">the key id</param>
        public bool ContainsKey(long keyId)
        {
            if (GetPublicKeyRing(keyId) != null)
            {
                return true;
            }
            PgpSecretKeyRing secKeyRing = null;
            try
            {
                secKeyRing = GetSecretKeyRing(keyId);
            }
            catch (Exceptions.WrongPrivateKeyException)
            {
                // The key id was found, but the secret key could not be extracted from the ring,
                // so it is reported as absent.
                return false; // key ID was correct, but can't extract private key for the keyring
            }
            return secKeyRing != null;
        }

        /// <summary>
        /// check if a public key exists for this Key Id
        /// </summary>
        /// <param name="keyId">the key id</param>
        public bool ContainsPublicKey(long keyId)
        {
            if (pubCollection.GetPublicKeyRing(keyId) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// check if a secret private key exists for this Key Id
        /// </summary>
        /// <param name="keyId">the key id</param>
        public bool ContainsPrivateKey(long keyId)
        {
            PgpSecretKeyRing secKeyRing = null;
            try
            {
                secKeyRing = GetSecretKeyRing(keyId);
            }
            catch (Exceptions.WrongPrivateKeyException)
            {
                return false; // key ID was correct, but can't extract private key for the keyring
            }
            return secKeyRing != null;
        }

        /// <summary>
        /// loads keys from a key store or key data stream
        /// </summary>
        /// <param name="keystoreStream">the seekable stream containing the keys</param>
        /// <param name="password">the password to unlock a protected key store</param>
        public virtual void LoadFromStream(System.IO.Stream keystoreStream, String password)
        {
            if (!keystoreStream.CanSeek)
            {
                throw new ArgumentException("inputStream must be seek-able", "inputStream");
            }
            // Remember where the caller's data starts, because the probing below reads ahead and
            // every branch has to rewind to this position before the real import.
            long initialPos = keystoreStream.Position;
            // The decoder stream only tells armored from binary input; it is used for probing and
            // the key data is then read again from keystoreStream itself.
            Stream stream = PgpUtilities.GetDecoderStream(keystoreStream);
            if (stream is ArmoredInputStream)
            {
                // An armored stream with nothing after the header holds no keys, so it is skipped
                // without error and On_LoadKeys is not raised.
                if (!((ArmoredInputStream)stream).IsEndOfStream())
                {
                    keystoreStream.Position = initialPos;
                    ImportKeyStream(keystoreStream, password);
                }
            }
            else
            {
                // Binary input is sorted by its first PGP object: plain key rings go to the key
                // import, while literal or encrypted data is treated as a saved key store.
                PgpObjectFactory2 pgpF = new PgpObjectFactory2(keystoreStream);
                Object o = pgpF.NextPgpObject();
                if (o is PgpPublicKeyRing)
                {
                    keystoreStream.Position = initialPos;
                    ImportKeyStream(keystoreStream, password);
                }
                else if (o is PgpSecretKeyRing)
                {
                    keystoreStream.Position = initialPos;
                    ImportKeyStream(keystoreStream, password);
                }
                else if (o is PgpLiteralData)
                {
                    keystoreStream.Position = initialPos;
                    LoadFromStreamInternal(keystoreStream, password);
                }
                else if (o is PgpEncryptedDataList)
                {
                    keystoreStream.Position = initialPos;
                    LoadFromStreamInternal(keystoreStream, password);
                }
                else
                {
                    // Any other first object, or none, means the stream is not key data at all.
                    throw new Exceptions.NonPGPDataException("The provided key storage does not contain valid key data.");
                }
                // Raised only on the binary path; the armored path above returns without it.
                On_LoadKeys();
            }
        }

        /// <summary>
        /// Reads the layout written by SaveToStream or SaveToStreamProtected: two literal data
        /// packets, public rings first and secret rings second, either in the clear or inside one
        /// password-encrypted packet.
        /// </summary>
        private void LoadFromStreamInternal(Stream keystoreStream, String password)
        {
            PgpObjectFactory pgpF = new PgpObjectFactory(PgpUtilities.GetDecoderStream(keystoreStream));
            Object o = pgpF.NextPgpObject();
            if (o is PgpLiteralData)
            {
                PgpLiteralData ld = (PgpLiteralData)o;
                // A second literal packet is optional in the clear layout, so a store holding only
                // public rings still loads.
                if (ld != null)
                {
                    byte[] bytes = this.ReadCollection(ld);
                    LoadPublicKeysData(bytes);
                    ld = (PgpLiteralData)pgpF.NextPgpObject();
                    if (ld != null)
                    {
                        bytes = this.ReadCollection(ld);
                        LoadSecretKeysData(bytes);
                    }
                }
            }
            else if (o is PgpEncryptedDataList)
            {
                // Only the first entry of the encrypted list is used, and it has to be
                // password-based encryption, as SaveToStreamProtected writes it.
                PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)((PgpEncryptedDataList)o)[0];
                Stream clear = null;
                try
                {
                    clear = pbe.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException ex)
                {
                    // A wrong password shows up from BouncyCastle as a data validation failure and
                    // is reported to the caller as a password error.
                    throw new Exceptions.WrongPasswordException("The provided password is incorrect.", ex.GetBaseException());
                }
                pgpF = new PgpObjectFactory(clear);
                // Both literal packets are read to the end before the checks below, because the
                // integrity value can only be checked once all the encrypted data has been
                // consumed.
                PgpLiteralData ld = (PgpLiteralData)pgpF.NextPgpObject();
                byte[] collection = this.ReadCollection(ld);
                DateTime pubDate = ld.ModificationTime;
                ld = (PgpLiteralData)pgpF.NextPgpObject();
                byte[] collection2 = this.ReadCollection(ld);
                DateTime secDate = ld.ModificationTime;


                // The store is refused unless it carries integrity protection and passes it.
                // Nothing is loaded into this instance before both checks succeed, so a tampered
                // store leaves the current keys as they were.
                if (!pbe.IsIntegrityProtected())
                {
                    throw new PgpDataValidationException("no integrity protection found.");
                }

                if (!pbe.Verify())
                {
                    throw new PgpDataValidationException("store failed integrity check.");
                }

                LoadPublicKeysData(collection);
                LoadSecretKeysData(collection2);
                // The stored modification times are kept so that a later protected save writes
                // them back unchanged.
                pubModifiedDate = pubDate;
                secModifiedDate = secDate;
            }
        }

        public void LoadFromStream(Stream keystoreStream)
        {
            // An empty password is enough for unprotected stores; a protected store loaded this
            // way fails the password check.
            LoadFromStream(keystoreStream, string.Empty);
        }

        /// <summary>
        /// saves the key store to a stream
        /// </summary>
        /// <param name="keystoreStream">the stream to write the key store to</param>
        public void SaveToStream(Stream keystoreStream)
        {
            // The clear layout writes two literal records with the current time, public first and
            // secret second; LoadFromStreamInternal depends on that order.
            WriteCollection(keystoreStream, "pubring.pkr", DateTime.UtcNow, GetPublicKeysData());
            WriteCollection(keystoreStream, "secring.skr", DateTime.UtcNow, GetSecretKeysData());
        }

        public void SaveToStreamProtected(Stream keyStoreStream, String keyStorePassword)
        {
            if (keyStoreStream == null)
            {
                throw new ArgumentNullException("keyStoreStream");
            }
            if (keyStorePassword == null)
            {
                throw new ArgumentNullException("keyStorePassword");
            }

            // AES-256 with an integrity packet, the second argument. LoadFromStreamInternal
            // rejects a store that lacks this protection.
            PgpEncryptedDataGenerator gen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);
            try
            {
                gen.AddMethod(keyStorePassword.ToCharArray());
                // The 1024-byte buffer makes the output use partial-length packets, so the total
                // size need not be known up front. Disposing the stream closes the encrypted
                // packet, and it has to happen before the caller closes keyStoreStream.
                using (Stream outfOut = gen.Open(keyStoreStream, new byte[1024]))
                {
                    // Same order as the clear layout, public then secret, but with the
                    // modification times kept from loading rather than the current time.
                    WriteCollection(outfOut, "pubring.gpg", pubModifiedDate, GetPublicKeysData());
                    WriteCollection(outfOut, "secring.gpg", secModifiedDate, GetSecretKeysData());
                }
            }
            catch (PgpException e)
            {
                // Any PGP failure while writing reaches the caller as an IOException carrying the
                // original message.
                throw new IOException("unable to store data: " + e);
            }

        }

        /// <summary>
        /// saves the key store to a file
        /// </summary>
        /// <param name="keyStoreFile">The filename for the key store file to create or overwrite</param>
        public void SaveToFile(String keyStoreFile)
        {
            using (Stream Out = File.Create(keyStoreFile))
            {
                SaveToStream(Out);
            }
        }

        /// <summary>
        /// saves the key store to a protected file
        /// - protected means that the file is encrypted with the password
        /// </summary>
        /// <param name="keyStoreFile">The filename for the key store file to create or overwrite</param>
        /// <param name="keyStorePassword">the password to enrypt the keystore</param>
        public void SaveToFileProtected(String keyStoreFile, String keyStorePassword)
        {
            using (Stream Out = File.Create(keyStoreFile))
            {
                SaveToStreamProtected(Out, keyStorePassword);
            }
        }

        public virtual void Save()
        {
            Save(true);
        }

        /// <summary>
        /// mandatorySave is false for saves that follow an internal change, such as DeleteKeyPair;
        /// those only happen when autoSave is on. Save() always forces one.
        /// </summary>
        private void Save(bool mandatorySave)
        {
            if (!mandatorySave && !autoSave)
            {
                return;
            }

            // The OnSave handlers run before the in-memory check, so subscribers are notified even
            // for a store with no backing file.
            if (OnSave != null)
                OnSave(this, new EventArgs());
            if (inMemory)
            {
                return;
            }
        }

        /// <summary>
        /// Adds a signature to the public key for the supplied key user id. It is signed with all the user ids signed by the signing key's secret PGP key
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        public void SignPublicKey(String keyUserId, String signingKeyUserId, String signingKeyPassword)
        {
            SignPublicKey(keyUserId, signingKeyUserId, signingKeyPassword, true);
        }

        /// <summary>
        /// Adds a signature to the public key for the supplied key user id. It is signed with all the user ids signed by the signing key's secret PGP key
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        public void SignPublicKey(String keyUserId, String signingKeyUserId, String signingKeyPassword, bool exportable)
        {

            PgpPublicKeyRing key = FindPublicKeyRing(keyUserId);
            PgpPublicKey pubKey = key.GetPublicKey();
            PgpSecretKey secret = null;
            // The first key of the signer's secret ring does the signing.
            secret = FindSecretKeyRing(signingKeyUserId).GetSecretKey();

            // The key's own first user id is certified, not the search text.
            string certifiedUserId = keyUserId;
            foreach (string id in pubKey.GetUserIds())
            {
                certifiedUserId = id;
                break;
            }

            this.InternalSignKey(key, pubKey, certifiedUserId, secret, signingKeyPassword, exportable);
        }

        /// <summary>
        /// Change the password used to protect the owners private key 
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>        
        /// <returns>whether a key pair with presented user id was found and its password was changed</returns>
        public bool ChangePrivateKeyPassword(String userId, String oldPassword, String newPassword)
        {
            foreach (PgpSecretKeyRing secKeyRing in this.GetSecretKeyRingCollection(userId))
            {
                SymmetricKeyAlgorithmTag cryptAlg = secKeyRing.GetSecretKey().KeyEncryptionAlgorithm;

                try
                {
                    // The secret ring is re-encrypted with the same symmetric algorithm it already
                    // uses; only the password changes.
                    PgpSecretKeyRing secKeyRingNew = PgpSecretKeyRing.CopyWithNewPassword(secKeyRing,
                        oldPassword.ToCharArray(), newPassword.ToCharArray(),
                        cryptAlg, new SecureRandom());

                    ReplaceSecretKeyRing(secKeyRingNew);
                    // Only the first ring that matches the user id is changed.
                    return true;
                }
                catch (PgpException ex)
                {
                    // A wrong old password is recognised only by the text of BouncyCastle's
                    // checksum error; any other PGP failure is rethrown.
                    if (ex.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                    {
                        throw new Exceptions.WrongPasswordException("The provided old password is incorrect.", ex);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Test the correctness of the provided password against the protected key store
        /// </summary>
        /// <param name="keyStoreStream">the key store input stream</param>
        /// <param name="password">the password to test</param>
        /// <returns><code>true</code>.if the password is correct, <code>false</code> - otherwise</returns>
        public static bool CheckPassword(Stream keyStoreStream, String password)
        {
            // Checks the password by opening the encrypted data stream only, without reading the
            // contents or verifying integrity. Disposing the decoder stream also closes
            // keyStoreStream.
            using (Stream decodedStream = PgpUtilities.GetDecoderStream(keyStoreStream))
            {
                try
                {
                    PgpObjectFactory fact = new PgpObjectFactory(decodedStream);
                    PgpEncryptedDataList data = (PgpEncryptedDataList)fact.NextPgpObject();
                    PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)data[0];
                    Stream ignore = pbe.GetDataStream(password.ToCharArray());
                    return true;
                }
                catch (PgpException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Test the correctness of the provided password against the protected key store
        /// </summary>
        /// <param name="keyStoreFileName">the path to the key store file</param>
        /// <param name="password">the password to test</param>
        /// <returns><code>true</code>.if the password is correct, <code>false</code> - otherwise</returns>
        public static bool CheckPassword(String keyStoreFileName, String password)
        {
            if (!File.Exists(keyStoreFileName))
            {
                throw new FileNotFoundException(String.Format("Cannot find the file {0}", keyStoreFileName));
            }
            using (Stream KeyStoreStream = System.IO.File.OpenRead(keyStoreFileName))
            {
                return CheckPassword(KeyStoreStream, password);
            }
        }

        /// <summary>
        /// Change the password used to protect the owners private key 
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>
        public void ChangePrivateKeyPassword(long keyId, String oldPassword, String newPassword)
        {
            PgpSecretKeyRing secKeyRing = FindSecretKeyRing(keyId);
            SymmetricKeyAlgorithmTag cryptAlg = secKeyRing.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // A null password on either side is treated as an empty one, so keys without
                // password protection can be handled.
                secKeyRing = PgpSecretKeyRing.CopyWithNewPassword(secKeyRing,
                    oldPassword != null ? oldPassword.ToCharArray() : "".ToCharArray(),
                    newPassword != null ? newPassword.ToCharArray() : "".ToCharArray(),
                    cryptAlg, new SecureRandom());

                ReplaceSecretKeyRing(secKeyRing);
            }
            catch (PgpException ex)
            {
                if (ex.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new Exceptions.WrongPasswordException("The provided old password is incorrect.", ex);
                }
                else
                {
                    // rethrow
                    throw ex;
                }
            }
        }

        /// <summary>
        /// delete a pair of keys
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>whether a public key was deleted</returns>
        public bool DeleteKeyPair(String userId)
        {
            // Only the first matching public ring is removed. Its secret ring is then found by
            // that ring's master key id, not by the user id.
            IEnumerator pubRings = GetPublicKeyRingCollection(userId).GetEnumerator();
            ICollection secRings = GetSecretKeyRingCollection(userId);

            // A value of -1 means no public ring was removed; it is only read after a removal has
            // set a real key id.
            long keyId = -1;
            Boolean deletedPublicKeyRing = false;
            while (pubRings.MoveNext())
            {
                PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)pubRings.Current;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, publicKeyRing);

                On_RemovePublicRing(publicKeyRing);

                // The key information entry is kept per master key id and has to go together with
                // the public ring.
                keys.Remove(publicKeyRing.GetPublicKey().KeyId);

                Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(publicKeyRing.GetPublicKey().KeyId));
                keyId = publicKeyRing.GetPublicKey().KeyId;
                deletedPublicKeyRing = true;
                break;
            }
            if (deletedPublicKeyRing)
            {
                PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(keyId);

                if (null != secretKeyRing)
                {
                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secretKeyRing);

                    On_RemoveSecretRing(secretKeyRing);
                    Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(keyId));
                }
            }
            else
            {
                // With no public ring for the user id, the first matching secret ring is removed
                // on its own. The return value is still false, since it only reports a public
                // removal.
                IEnumerator sRings = secRings.GetEnumerator();
                while (sRings.MoveNext())
                {
                    PgpSecretKeyRing secretKeyRing = (PgpSecretKeyRing)sRings.Current;
                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secretKeyRing);

                    On_RemoveSecretRing(secretKeyRing);
                    Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(secretKeyRing.GetPublicKey().KeyId));
                    break;
                }
            }


            // Persists only when autoSave is enabled.
            Save(false);
            return deletedPublicKeyRing;
        }

        /// <summary>
        /// delete an ADK key
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="adkIndex"></param>
        public KeyPairInformation DeleteAdkKey(String keyUserId, String privateKeyPassword, int adkIndex)
        {
            PgpPublicKeyRing keyRing = FindPublicKeyRing(keyUserId);
            return DeleteAdkKey(keyRing.GetPublicKey().KeyId, privateKeyPassword, adkIndex);
        }

        /// <summary>
        /// delete an ADK key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="adkIndex"></param>
        public KeyPairInformation DeleteAdkKey(long keyId, String privateKeyPassword, int adkIndex)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(publicKey.KeyId);
            if (secretKeyRing == null)
            {
                throw new Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }


            // adkCounter counts ADK entries across all self-signatures on the primary key, so
            // adkIndex selects among every such entry in the order the signatures are listed.
            int adkCounter = 0;
            foreach (PgpSignature signature in publicKey.GetSignatures())
            {
                int adkFound = 0;
                IList subPackets = BaseLib.CreateArrayList();
                if (signature.GetHashedSubPackets() != null)
                {
                    foreach (SignatureSubpacket curSubpacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                    {
                        byte[] cur = curSubpacket.GetData();
                        // Only signatures made by the key itself count, and only placeholder
                        // subpackets whose first two data bytes are 128 and 17.
                        if (signature.KeyId == publicKey.KeyId &&
                            cur[0] == 128 && cur[1] == 17) // found ADK sub-packet
                        {
                            if (adkCounter != adkIndex)
                            {
                                subPackets.Add(curSubpacket);
                            }
                            adkCounter++;
                            adkFound++;
                        }
                    }
                }


                // The target index fell inside this signature exactly when one ADK entry was left
                // out of subPackets. A signature whose ADK entries are all kept is left untouched.
                if (subPackets.Count != adkFound) // found an ADK
                {
                    // Create a copy of the signature, without the ADK data sub packets
                    PgpSignatureSubpacketGeneratorExtended sigSGen = CopySignatureExcluding(signature.GetHashedSubPackets(), SignatureSubpacketTag.Placeholder);
                    // add back the remaining ADK sub packets
                    foreach (SignatureSubpacket adkSubp in subPackets)
                    {
                        sigSGen.SetPlaceholder(false, adkSubp.GetData());
                    }

                    // generate the new sub-packets vector
                    PgpSignatureSubpacketVector newHashedSubPackets = sigSGen.Generate();

                    PgpSignatureGenerator sGen = new PgpSignatureGenerator(signature.KeyAlgorithm, signature.HashAlgorithm);
                    // The old certification is removed before the new one is added, so the key
                    // does not end up holding both versions.
                    PgpPublicKey pubKey = PgpPublicKey.RemoveCertification(publicKey, signature);
                    sGen.InitSign(signature.SignatureType, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));
                    sGen.SetHashedSubpackets(newHashedSubPackets);
                    sGen.SetUnhashedSubpackets(signature.GetUnhashedSubPackets());
                    PgpSignature signed = null;
                    // A signature flagged as primary user id is re-issued over the first user id
                    // of the key; any other signature is re-issued as a certification of the key
                    // itself.
                    if (newHashedSubPackets.IsPrimaryUserId())
                    {
                        String userId = null;
                        IEnumerator e = publicKey.GetUserIds().GetEnumerator();
                        if (e.MoveNext())
                        {
                            userId = (String)e.Current;
                        }
                        signed = sGen.GenerateCertification(userId, pubKey);
                        pubKey = PgpPublicKey.AddCertification(pubKey, userId, signed);

                    }
                    else
                    {
                        signed = sGen.GenerateCertification(publicKeyRing.GetPublicKey(), pubKey);
                        pubKey = PgpPublicKey.AddCertification(pubKey, signed);
                    }

                    // Replacing the primary key means removing the old one and inserting the new
                    // one, then storing the ring again.
                    publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
                    publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, pubKey);
                    ReplacePublicKeyRing(publicKeyRing);
                    // Only one signature is rewritten per call; the method returns as soon as the
                    // ADK entry has been removed.
                    return (KeyPairInformation)keys[publicKeyRing.GetPublicKey().KeyId];
                }
            }


            // Reached when adkIndex is negative or not below the number of ADK entries found.
            throw new IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount-1)");
        }

        /// <summary>
        /// Delete a JPEG image attribute
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="imageId"></param>
        public bool DeleteJpegImage(String userId, int imageId)
        {
            foreach (PgpPublicKeyRing publicKeyRing in this.GetPublicKeyRingCollection(userId))
            {
                return DeleteJpegImage(publicKeyRing.GetPublicKey().KeyId, imageId);
            }
            throw new Exceptions.WrongPublicKeyException("No public key exists with User Id or Hex Key Id:" + userId);
        }

        /// <summary>
        /// Delete a JPEG image attribute
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="imageId"></param>
        public bool DeleteJpegImage(long keyId, int imageId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            int imageCount = 0;
            // imageId counts only user attributes that carry an image. Attributes of other kinds
            // do not move the index.
            foreach (PgpUserAttributeSubpacketVector upv in publicKey.GetUserAttributes())
            {
                if (upv.GetImageAttribute() != null)
                {
                    if (imageId == imageCount)
                    {
                        // Removing the certification for the whole attribute drops the image from
                        // the key. A null result leaves the ring unchanged and returns false.
                        PgpPublicKey newKey = PgpPublicKey.RemoveCertification(publicKey, upv);
                        if (null != newKey)
                        {
                            publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
                            publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, newKey);
                            ReplacePublicKeyRing(publicKeyRing);
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                    else
                    {
                        imageCount++;
                    }
                }
            }

            throw new IndexOutOfRangeException("imageId must be between 0 and GetJpegImagesCount()-1.");
        }

        /// <summary>
        /// returns the data of a JPEG image attribute
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="imageIndex"></param>
        public byte[] GetJpegImageData(String userId, int imageIndex)
        {
            foreach (PgpPublicKeyRing publicKeyRing in this.GetPublicKeyRingCollection(userId))
            {
                return GetJpegImageData(publicKeyRing.GetPublicKey().KeyId, imageIndex);
            }
            throw new Exceptions.WrongPublicKeyException("No public key exists with User Id or Hex Key Id:" + userId);
        }

        /// <summary>
        /// returns the data of a JPEG image attribute
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="imageIndex"></param>
        public byte[] GetJpegImageData(long keyId, int imageIndex)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            int imageCount = 0;
            foreach (PgpUserAttributeSubpacketVector upv in publicKey.GetUserAttributes())
            {
                if (upv.GetImageAttribute() != null)
                {
                    if (imageIndex == imageCount)
                    {
                        return upv.GetImageAttribute().GetImageData();
                    }
                    else
                    {
                        imageCount++;
                    }
                }
            }
            throw new IndexOutOfRangeException("The specified image Id is must be between 0 and (GetJpegImagesCount-1)");
        }

        /// <summary>
        /// return the number of Jpeg image attributes attached to this key
        /// </summary>
        /// <param name="userId"></param>
        public int GetJpegImagesCount(String userId)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            return GetJpegImagesCount(publicKeyRing.GetPublicKey().KeyId);
        }

        /// <summary>
        /// return the number of Jpeg image attributes attached to this key
        /// </summary>
        /// <param name="keyId"></param>
        public int GetJpegImagesCount(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            int imageCount = 0;
            foreach (PgpUserAttributeSubpacketVector upv in publicKey.GetUserAttributes())
            {
                if (upv.GetImageAttribute() != null)
                {
                    imageCount++;
                }
            }
            return imageCount;

        }

        /// <summary>
        /// Return the number of ADK keys attached to this key 
        /// </summary>
        /// <param name="userId"></param>
        public int GetAdkKeysCount(String userId)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            return GetAdkKeysCount(publicKeyRing.GetPublicKey().KeyId);
        }

        /// <summary>
        /// Return the number of ADK keys attached to this key 
        /// </summary>
        /// <param name="keyId"></param>
        public int GetAdkKeysCount(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            int counter = 0;
            // Unlike DeleteAdkKey, this counts over every key in the ring, subkeys included,
            // although only signatures issued by the primary key count.
            foreach (PgpPublicKey subkey in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature signature in subkey.GetSignatures())
                {
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket curSubpacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] cur = curSubpacket.GetData();
                            if (signature.KeyId == publicKey.KeyId &&
                                cur[0] == 128 && cur[1] == 17) // found ADK sub-packet
                            {
                                counter++;
                            }
                        }
                    }
                }
            }
            return counter;
        }

        /// <summary>
        /// Get the fingerprint of the selected ADK key
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="adkIndex"></param>
        public String GetAdkKeyFingerprint(String keyUserId, int adkIndex)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyUserId);
            return GetAdkKeyFingerprint(publicKeyRing.GetPublicKey().KeyId, adkIndex);
        }

        /// <summary>
        /// Get the fingerprint of the selected ADK key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="adkIndex"></param>
        public String GetAdkKeyFingerprint(long keyId, int adkIndex)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                throw new Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            int counter = 0;
            foreach (PgpPublicKey subkey in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature signature in subkey.GetSignatures())
                {
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket curSubpacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] cur = curSubpacket.GetData();
                            if (signature.KeyId == publicKey.KeyId &&
                                cur[0] == 128 && cur[1] == 17) // found ADK sub-packet
                            {
                                if (counter == adkIndex)
                                {
                                    // The first two bytes are the ADK marker; the rest is
                                    // hex-encoded. For example, a 22-byte entry gives 20 bytes,
                                    // which become a 40-character string.
                                    byte[] data = new byte[cur.Length - 2];
                                    Array.Copy(cur, 2, data, 0, cur.Length - 2);

                                    return BaseLib.UTF8GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(data));
                                }
                                counter++;
                            }
                        }
                    }
                }
            }
            throw new IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount-1)");
        }

        public void AddJpegImage(String userId, String privateKeyPassword, byte[] jpegImageData)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            AddJpegImage(publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// Add a jpeg image attribute to the public key signed by the signing secret key
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="signingUserId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="jpegImageData"></param>
        public void AddJpegImage(String userId, String signingUserId, String privateKeyPassword, byte[] jpegImageData)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            PgpSecretKeyRing secretKeyRing = FindSecretKeyRing(signingUserId);
            AddJpegImage(publicKeyRing.GetPublicKey().KeyId, secretKeyRing.GetPublicKey().KeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// Add a jpeg image attribute to the public key signed by the signing secret key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="signingSecretKeyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="jpegImageData"></param>
        public void AddJpegImage(long keyId, long signingSecretKeyId, String privateKeyPassword, byte[] jpegImageData)
        {
            this.InternalAddJpegImage(keyId, signingSecretKeyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// Add a Jpeg image attribute to the public key signed by its corresponding secret key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="jpegImageData"></param>
        public void AddJpegImage(long keyId, String privateKeyPassword, byte[] jpegImageData)
        {
            this.InternalAddJpegImage(keyId, keyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// Add an EC encryption sub key pair to the key pair with the provided user id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="curve"></param>
        public KeyPairInformation AddEncryptionSubKey(String userId, String privateKeyPassword, EcCurve curve)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            return AddEncryptionSubKey(publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, curve);
        }

        /// <summary>
        /// Add an EC encryption sub key pair to the key pair with the provided key id
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="curve"></param>
        public KeyPairInformation AddEncryptionSubKey(long keyId, String privateKeyPassword, EcCurve curve)
        {
            // Any curve other than P-384 or P-521 maps to a 256-bit key.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            return AddEncryptionSubKey(keyId, privateKeyPassword, KeyAlgorithm.EC, keySize);
        }

        /// <summary>
        /// Add an encryption sub key pair to the key pair with the provided user id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="keySize"></param>
        public KeyPairInformation AddEncryptionSubKey(String userId, String privateKeyPassword, KeyAlgorithm keyAlgorithm, int keySize)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            return AddEncryptionSubKey(publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, keyAlgorithm, keySize);
        }
    }

}
