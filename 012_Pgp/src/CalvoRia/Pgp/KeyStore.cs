namespace CalvoRia.Pgp
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Text.RegularExpressions;
    using Org.BouncyCastle.Asn1.Nist;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Bcpg.Sig;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Utilities.IO;

    using Exceptions;

    /// <summary>
    /// KeyStore - key management class
    /// </summary>
    public class KeyStore
    {
        private readonly bool _inMemory = false;
        /// <summary>
        /// Modification time of the public-bundle literal packet. It stays at zero ticks until an
        /// encrypted keystore is loaded.
        /// </summary>
        private DateTime FileLastModified = new DateTime(0);
        /// <summary>
        /// Modification time of the secret-bundle literal packet, with the same lifetime as
        /// FileLastModified.
        /// </summary>
        private DateTime InstanceLastModified = new DateTime(0);
        private readonly string _filePath = String.Empty;
        private readonly string _password = String.Empty;
        private bool _autoSave = true;
        private bool _backupOnSave = true;
        private bool _enablePartialUserIdMatching = true;
        /// <summary>
        /// Accepts forty hex digits in ten groups of four, each optionally followed by a space,
        /// after an optional short prefix and one optional space. Example: "0123 4567 89AB CDEF
        /// 0123 4567 89AB CDEF 0123 4567" matches, while a sixteen-digit key id does not.
        /// </summary>
        private readonly Regex _pgpPrintableHexRegularExpression = new Regex("^([0x|0X]{0,2})[ ]?([A-Fa-f0-9]{4}[ ]?){10}$");
        /// <summary>
        /// User id to a list of key ids (boxed long) of the keys that carry it. This is an
        /// exact-key lookup, independent of PartialMatchUserIds.
        /// </summary>
        private IDictionary _usersKeys = PgpHelper.NewDictionary();
        /// <summary>
        /// Hex text of a key id to a list of key ids. Subkeys are included.
        /// </summary>
        private IDictionary _hexadecimalKeys = PgpHelper.NewDictionary();
        /// <summary>
        /// Master key id (boxed long) to KeyPairInformation. Look it up with a long value, because
        /// a boxed int never equals a boxed long.
        /// </summary>
        internal IDictionary keyPairIndex = PgpHelper.NewDictionary();
        /// <summary>
        /// The bundles are immutable. Every change builds a new bundle and reassigns the field.
        /// </summary>
        internal PgpPublicKeyRingBundle publicKeyBundle = new PgpPublicKeyRingBundle((IEnumerable)PgpHelper.NewList());
        internal PgpSecretKeyRingBundle secretKeyBundle = new PgpSecretKeyRingBundle((IEnumerable)PgpHelper.NewList());
        private bool _trustedFlag = false;

        public event SaveHandler OnSave;

        public delegate void SaveHandler(KeyStore store, EventArgs e);

        public KeyStore()
        {
        }

        public bool PartialMatchUserIds
        {
            // Defaults to true. Bundle lookups by user id then match any user id containing the
            // given text, so several keys can match and the first-match methods return the first
            // one found.
            get { return _enablePartialUserIdMatching; }
            set { _enablePartialUserIdMatching = value; }
        }

        /// <summary>
        /// Creates in memory KeyStore
        /// </summary>
        /// <returns></returns>
        public static KeyStore OpenInMemory()
        {
            return new KeyStore();
        }

        /// <summary>
        /// The method deletes all keys from the store.
        /// Use with caution.
        /// </summary>
        public void Purge()
        {
            // Clear all entries
            _hexadecimalKeys.Clear();
            keyPairIndex.Clear();
            // Emptying means replacing the bundles with new empty ones. The stored modification
            // times are kept.
            publicKeyBundle = new PgpPublicKeyRingBundle((IEnumerable)PgpHelper.NewList());
            secretKeyBundle = new PgpSecretKeyRingBundle((IEnumerable)PgpHelper.NewList());
            _usersKeys.Clear();

            // Persist
            if (_autoSave)
            {
                Save();
            }
        }

        /// <summary>
        /// Return all keys from this store as an Array
        /// </summary>
        /// <returns></returns>
        public KeyPairInformation[] GetKeys()
        {
            // A snapshot of the index values. Later changes to the store do not alter the array.
            IList values = PgpHelper.CollectionToList(keyPairIndex.Values);
            return PgpHelper.ListToArray<KeyPairInformation>(values);
        }

        private bool IsTrustedFlag()
        {
            return _trustedFlag;
        }

        private void SetTrustedFlag(bool value)
        {
            _trustedFlag = value;
        }

        public bool IsInMemory
        {
            get { return _inMemory; }
        }

        public string FileName
        {
            get { return _filePath; }
        }

        public string Password
        {
            get { return _password; }
        }

        public bool AutoSave
        {
            get { return _autoSave; }
            set { _autoSave = value; }
        }

        public bool BackupOnSave
        {
            get { return _backupOnSave; }
            set { _backupOnSave = value; }
        }

        private void SetUserSecretKeys(byte[] value)
        {
            secretKeyBundle = new PgpSecretKeyRingBundle(value);
        }

        private void SetUserPublicKeys(byte[] value)
        {
            publicKeyBundle = new PgpPublicKeyRingBundle(value);
        }

        /// <summary>
        /// Lists of all keys UserIDs
        /// </summary>
        public string[] UserIds
        {
            get
            {
                IList values = PgpHelper.CollectionToList(_usersKeys.Keys);
                return PgpHelper.ListToArray<string>(values);
            }
        }

        /// <summary>
        /// Lists of all KeyIds in hexadecimal representation
        /// </summary>
        public string[] HexKeyIds
        {
            get
            {
                IList values = PgpHelper.CollectionToList(_hexadecimalKeys.Keys);
                return PgpHelper.ListToArray<string>(values);
            }
        }

        /// <summary>
        /// Returns the long representation of the key id
        /// </summary>
        /// <param name="userId">UserId of the key</param>
        /// <returns>Returns -1L if the key is not found</returns>
        public long GetKeyIdForUserId(string userId)
        {
            // Exact match on the whole user id, independent of PartialMatchUserIds. The first key
            // id registered for it is returned.
            if (_usersKeys[userId] != null)
            {
                IList values = (IList)_usersKeys[userId];
                // Lists in this index are never empty, because emptied ones are removed with their
                // key.
                return (long)values[0];
            }

            return -1;
        }

        /// <summary>
        /// Returns the long representation of the key id
        /// </summary>
        /// <param name="keyIdHex">Key ID in hexadecimal form</param>
        /// <returns>Returns -1L if the key is not found</returns>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            if (_hexadecimalKeys[keyIdHex] != null)
            {
                IList values = (IList)_hexadecimalKeys[keyIdHex];
                return (long)values[0];
            }

            return -1;
        }

        /// <summary>
        /// Gets the secret keys as byte array
        /// </summary>
        /// <returns></returns>
        public byte[] GetSecretKeysData()
        {
            return secretKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Gets the public keys as byte array
        /// </summary>
        /// <returns></returns>
        public byte[] GetPublicKeysData()
        {
            return publicKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Gets public key data
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public byte[] GetPublicKeysWithUserId(string userId)
        {
            ICollection keys = FindPublicKeyRings(userId);
            // FindPublicKeyRings already tries the hex form. This branch runs only when that also
            // found nothing, and GetPublicKeyWithKeyId then throws for the -1 of an unknown id.
            if (keys.Count == 0 && _pgpPrintableHexRegularExpression.IsMatch(userId))
            {
                string keyIdHex = ToValidHexString(userId);
                return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex));
            }
            // Text that neither matches a user id nor looks like hex gives an empty bundle,
            // encoded as an empty array.
            PgpPublicKeyRingBundle keyRingBundle = new PgpPublicKeyRingBundle(keys);
            return keyRingBundle.GetEncoded();
        }

        /// <summary>
        /// Get a certain public key with keyId
        /// </summary>
        /// <param name="keyId">The id of the key to be retrieved</param>
        /// <returns></returns>
        public byte[] GetPublicKeyWithKeyId(long keyId)
        {
            PgpPublicKeyRing key = GetPublicKeyRingOrThrow(keyId);
            return key.GetEncoded();
        }

        /// <summary>
        /// Imports a new public key
        /// </summary>
        /// <param name="publicKeyStream">The stream containing the key data</param>
        /// <returns>Returns information with the newly added public key.</returns>
        /// <exception cref="WrongPublicKeyException">In case of problems in reading the key data</exception>
        public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
        {
            // A null password means secret rings in the stream are accepted without a check. The
            // loop below ignores them anyway.
            IList keys = LoadAllKeysFromStream(publicKeyStream, null);

            KeyPairInformation keyInfo = null;

            bool hasPublicKey = false;
            for (int i = 0; i < keys.Count; i++)
            {
                object key = keys[i];

                if (key is PgpPublicKeyRing)
                {
                    hasPublicKey = true;
                    PgpPublicKeyRing ring = (PgpPublicKeyRing)key;
                    try
                    {
                        // A ring with the same master key id is removed first because
                        // AddPublicKeyRing rejects an id already present. The imported ring fully
                        // replaces the stored one.
                        if (publicKeyBundle.Contains(ring.GetPublicKey().KeyId))
                        {
                            publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, ring);
                        }
                    }
                    catch (PgpException)
                    {
                    }
                    publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, ring);

                    keyInfo = UpdateInformationForPublicKeyRing(ring);
                    // Only the first public ring is imported. Further rings in the stream are
                    // dropped.
                    break;
                }
            }

            if (!hasPublicKey)
            {
                throw new WrongPublicKeyException("The data does not contain a valid public key data");
            }

            // Saves only after a successful import. The throw above happens before any save.
            if (_autoSave)
            {
                Save();
            }

            return keyInfo;
        }

        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
        {
            return ImportPrivateKey(privateKeyStream, null);
        }

        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
        {
            IList keys = LoadAllKeysFromStream(privateKeyStream, password);

            KeyPairInformation keyInfo = null;

            bool hasSecretKey = false;
            for (int i = 0; i < keys.Count; i++)
            {
                object key = keys[i];

                if (key is PgpSecretKeyRing)
                {
                    hasSecretKey = true;
                    PgpSecretKeyRing ring = (PgpSecretKeyRing)key;

                    // A null password skips the unlock check. Otherwise at least one key of the
                    // ring must unlock with it.
                    if (password == null || CheckSecretKeyRingPassword(ring, password.ToCharArray()))
                    {
                        // Add secret key
                        try
                        {
                            if (secretKeyBundle.Contains(ring.GetPublicKey().KeyId))
                            {
                                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, ring);
                            }
                        }
                        catch (PgpException)
                        {
                        }
                        secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, ring);

                        // Also add the public key from the secret part
                        // Because we need it when we display the keys or want to export the public keys only
                        MemoryStream outputStream = new MemoryStream(1024 * 1024);
                        foreach (PgpSecretKey secretKeys in ring.GetSecretKeys())
                        {
                            PgpPublicKey pk = secretKeys.PublicKey;
                            if (pk != null)
                            {
                                byte[] publicKeyData = pk.GetEncoded();
                                outputStream.Write(publicKeyData, 0, publicKeyData.Length);
                            }
                        }

                        PgpPublicKeyRing publicKeyRing = new PgpPublicKeyRing(outputStream.ToArray());
                        try
                        {
                            // Prevent exception if the public key ring is already present
                            if (!publicKeyBundle.Contains(ring.GetPublicKey().KeyId))
                            {
                                // An already stored public ring wins over the one rebuilt here, so
                                // its certifications and trust are kept.
                                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, publicKeyRing);
                                UpdateInformationForPublicKeyRing(publicKeyRing);
                            }
                        }
                        catch (PgpException)
                        {
                        }
                        long keyId = ring.GetPublicKey().KeyId;
                        // UpdateInformationForPublicKeyRing normally created the entry already. A
                        // new one is made only when a public ring was stored but not indexed.
                        keyInfo = (KeyPairInformation)keyPairIndex[keyId];
                        if (keyInfo == null)
                        {
                            keyInfo = new KeyPairInformation();
                            keyInfo.SetPublicKeyRing(publicKeyRing);
                            keyPairIndex.Add(keyId, keyInfo);
                        }
                        keyInfo.SetSecretKeyRing(ring);

                        // Only the first secret ring of the stream is imported.
                        break;
                    }
                    else
                    {
                        // When this is thrown for the first secret ring, nothing in the store has
                        // been changed yet.
                        throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("Private key unlocking exception. Wrong password, or invalid private key.");
                    }
                }
            }

            if (!hasSecretKey)
            {
                throw new WrongPrivateKeyException("The data does not contain a valid private key data");
            }

            if (_autoSave)
            {
                Save();
            }

            return keyInfo;
        }

        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
        {
            // A null password means secret rings are imported without an unlock check.
            return ImportKeysFromStream(keyRingStream, null);
        }

        public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
        {
            // The other store's bundles go through their encoding, so this store gets its own ring
            // objects.
            Stream publicKeyStream = new MemoryStream(keyStore.publicKeyBundle.GetEncoded());
            Stream secretKeyStream = new MemoryStream(keyStore.secretKeyBundle.GetEncoded());

            KeyPairInformation[] publicKeyRings = ImportKeyRing(publicKeyStream);
            // Each ImportKeyRing call saves on its own when AutoSave is on, so Save runs twice
            // here.
            KeyPairInformation[] secretKeyRings = ImportKeyRing(secretKeyStream);

            IList result = PgpHelper.NewListWithCapacity(publicKeyRings.Length + secretKeyRings.Length);

            // Marks which secret entries were merged into a public entry. Only the rest are
            // appended afterwards.
            bool[] copied = new bool[secretKeyRings.Length];
            foreach (KeyPairInformation publicKeyRing in publicKeyRings)
            {
                // Search for corresponding secret keys
                for (int i = 0; i < secretKeyRings.Length; i++)
                {
                    KeyPairInformation secretRing = secretKeyRings[i];
                    // Both imports return entries from this store's index. A key present in both
                    // lists is reported once, with its secret ring attached.
                    if (publicKeyRing.KeyId == secretRing.KeyId)
                    {
                        // Found! Insert the secret ring in the public as well
                        copied[i] = true;
                        publicKeyRing.SetSecretKeyRing(secretRing.GetSecretKeyRing());
                        break;
                    }
                }
                result.Add(publicKeyRing);
            }

            // Add remaining secret keys, not having corresponding public key
            for (int i = 0; i < copied.Length; i++)
            {
                if (!copied[i])
                {
                    result.Add(secretKeyRings[i]);
                }
            }

            return PgpHelper.ListToArray<KeyPairInformation>(result);
        }

        /// <summary>
        /// Gets the public key ring for given user-id
        /// </summary>
        /// <param name="userId">The user id of the public key</param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public string ExportPublicKeyAsString(string userId)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The lookup runs before any output is produced, so a missing key throws with
                // nothing written.
                PgpPublicKeyRing publicKey = FindPublicKeyRingByUserId(userId);
                // The armored stream must be disposed before the buffer is read, because the armor
                // trailer is written on disposal.
                using (Stream confidential = new ArmoredOutputStream(memoryStream))
                {
                    publicKey.Encode(confidential);
                }
                return PgpHelper.MemoryStreamToUtf8(memoryStream);
            }
        }

        /// <summary>
        /// Converts the key to printable string
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public string ExportPublicKeyAsString(long keyId)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                PgpPublicKeyRing publicKey = GetPublicKeyRingOrThrow(keyId);
                using (Stream stream = new ArmoredOutputStream(memoryStream))
                {
                    publicKey.Encode(stream);
                }
                return PgpHelper.MemoryStreamToUtf8(memoryStream);
            }
        }

        /// <summary>
        /// Gets the public key ring for given user-id
        /// </summary>
        /// <param name="outStream">The recieving stream</param>
        /// <param name="userId">The user id of the public key</param>
        /// <param name="asciiArmored">True if you want the output to be ASCII armored</param>
        public virtual void ExportPublicKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing keyRing = FindPublicKeyRingByUserId(userId);
            WritePublicKeyRing(keyRing, outStream, asciiArmored);
        }

        internal Stream GetPublicKeyStream(string userdId)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRingByUserId(userdId);
            return new MemoryStream(publicKeyRing.GetEncoded());
        }

        public Stream ExportPublicKeyStream(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingOrThrow(keyId);
            return new MemoryStream(publicKeyRing.GetEncoded());
        }

        internal static void WriteSecretKeyRing(PgpSecretKeyRing keyRing, Stream outStream, bool asciiArmored)
        {
            // When armored, the trailer is written when the armor stream is disposed. outStream
            // itself is written to directly in both branches.
            if (asciiArmored)
            {
                using (Stream confidential = new ArmoredOutputStream(outStream))
                {
                    keyRing.Encode(confidential);
                }
            }
            else
            {
                keyRing.Encode(outStream);
            }
        }

        internal static void WritePublicKeyRing(PgpPublicKeyRing keyRing, Stream outStream, bool asciiArmored)
        {
            if (asciiArmored)
            {
                using (Stream confidential = new ArmoredOutputStream(outStream))
                {
                    keyRing.Encode(confidential);
                }
            }
            else
            {
                keyRing.Encode(outStream);
            }
        }

        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secretKey = FindSecretKeyRing(userId);
            WriteSecretKeyRing(secretKey, outStream, asciiArmored);
        }

        /// <summary>
        /// Exports the public and the secret key for given key id as KeyRing. NOTE: This will include all subKeys of the given key
        /// KeyRing.
        /// </summary>
        /// <param name="outStream">The output stream</param>
        /// <param name="keyId">The long representation of the full key id of the public key.</param>
        /// <param name="asciiArmored">Should the output be ASCII armored</param>
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
        {
            // The secret ring is written first. Each part gets its own armor block, so armored
            // output holds two blocks back to back. The public lookup below falls back to the
            // secret bundle, so it throws only when neither part exists, and in that case nothing
            // has been written.
            PgpSecretKeyRing secretKey = null;
            try
            {
                // Throws WrongPrivateKeyException both when the key is absent and on a library
                // failure. The catch below turns either into a public-only export.
                secretKey = GetSecretKeyRingByKeyId(keyId);

                if (asciiArmored)
                {
                    using (Stream armoredStream = new ArmoredOutputStream(outStream))
                    {
                        secretKey.Encode(armoredStream);
                    }
                }
                else
                {
                    secretKey.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException)
            {
                // Only public key does not have private key
            }

            //Will throw exception in case no public keys are found                
            PgpPublicKeyRing publicKey = GetPublicKeyRingOrThrow(keyId);
            if (asciiArmored)
            {
                using (Stream armoredStream = new ArmoredOutputStream(outStream))
                {
                    publicKey.Encode(armoredStream);
                }
            }
            else
            {
                publicKey.Encode(outStream);
            }
        }

        /// <summary>
        /// Exports the public and the secret key for given user id as KeyRing. NOTE: This will include all subKeys of the given key KeyRing
        /// </summary>
        /// <param name="outStream">The output stream</param>
        /// <param name="userId">The user id of the public key.</param>
        /// <param name="asciiArmored">Should the output be ASCII armored</param>
        public virtual void ExportKeyRing(Stream outStream, string userId, bool asciiArmored)
        {
            // Works like the key id overload. Secret and public rings are each found by user id,
            // and with partial matching each is the first match of its own lookup.
            PgpSecretKeyRing secretKey = null;
            try
            {
                secretKey = FindSecretKeyRing(userId);

                if (asciiArmored)
                {
                    using (Stream armoredStream = new ArmoredOutputStream(outStream))
                    {
                        secretKey.Encode(armoredStream);
                    }
                }
                else
                {
                    secretKey.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException)
            {
                // Only public key does not have private key
            }

            //Will throw exception in case no public keys are found                
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRingByUserId(userId);
            if (asciiArmored)
            {
                using (Stream armoredStream = new ArmoredOutputStream(outStream))
                {
                    publicKeyRing.Encode(armoredStream);
                }
            }
            else
            {
                publicKeyRing.Encode(outStream);
            }
        }

        public string ExportPrivateKeyAsString(string userId)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                PgpSecretKeyRing privateKey = FindSecretKeyRing(userId);
                using (Stream armoredStream = new ArmoredOutputStream(memoryStream))
                {
                    privateKey.Encode(armoredStream);
                }
                return PgpHelper.MemoryStreamToUtf8(memoryStream);
            }
        }

        public string ExportPrivateKeyAsString(long keyId)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                PgpSecretKeyRing privateKey = GetSecretKeyRingByKeyId(keyId);
                using (Stream armoredStream = new ArmoredOutputStream(memoryStream))
                {
                    privateKey.Encode(armoredStream);
                }
                return PgpHelper.MemoryStreamToUtf8(memoryStream);
            }
        }

        [Windows.Foundation.Metadata.DefaultOverload]
        public byte[] ExportPrivateKeyBytes(string userId)
        {
            PgpSecretKeyRing pkr = FindSecretKeyRing(userId);


            return pkr.GetEncoded();
        }

        public byte[] ExportPrivateKeyBytes(long keyId)
        {
            PgpSecretKeyRing pkr = GetSecretKeyRingByKeyId(keyId);
            return pkr.GetEncoded();
        }

        public Stream ExportPrivateKeyStream(string userId)
        {
            PgpSecretKeyRing privateKey = FindSecretKeyRing(userId);
            return new MemoryStream(privateKey.GetEncoded());
        }

        public Stream ExportPrivateKeyStream(long keyId)
        {
            PgpSecretKeyRing privateKey = GetSecretKeyRingByKeyId(keyId);
            return new MemoryStream(privateKey.GetEncoded());
        }

        /// <summary>
        /// Checks whether the specified KeyStore contains key with given UserId.
        /// </summary>
        /// <param name="userId">The UserId of the key to be search</param>
        /// <returns>true if the Store contains key, false otherwise</returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public bool ContainsKey(string userId)
        {
            // Both lookups honour PartialMatchUserIds, so any user id containing the text counts.
            // FindPublicKeyRings also returns rings rebuilt from secret keys.
            ICollection publicKeyRings = FindPublicKeyRings(userId);
            if (publicKeyRings.Count > 0)
            {
                return true;
            }

            ICollection secretKeyRings = GetSecretKeyRings(userId);
            if (secretKeyRings.Count > 0)
            {
                return true;
            }

            if (_pgpPrintableHexRegularExpression.IsMatch(userId))
            {
                string hexId = ToValidHexString(userId);
                return _hexadecimalKeys.Contains(hexId);
            }

            return false;
        }

        [Windows.Foundation.Metadata.DefaultOverload]
        public KeyPairInformation GetKey(string userId)
        {
            // The exact user id is tried first. On a miss the text is tried as a key of the hex
            // index.
            KeyPairInformation result = (KeyPairInformation)keyPairIndex[GetKeyIdForUserId(userId)];
            if (result == null)
            {
                result = (KeyPairInformation)keyPairIndex[GetKeyIdForKeyIdHex(userId)];
            }
            return result;
        }

        public KeyPairInformation GetKey(long keyId)
        {
            return (KeyPairInformation)keyPairIndex[keyId];
        }

        /// <summary>
        /// Checks whether the specified KeyStore contains public key with given userId.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>true if the given key is in the public key database</returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public bool ContainsPublicKey(string userId)
        {
            // FindPublicKeyRings includes rings rebuilt from secret keys, so a key held only as a
            // secret ring also counts here.
            var publicKeyRings = FindPublicKeyRings(userId);
            return publicKeyRings.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// Checks whether the current store contains secret key with given UserId
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public bool ContainsPrivateKey(string userId)
        {
            ICollection secretKeyRings = GetSecretKeyRings(userId);
            return secretKeyRings.Count > 0;
        }

        /// <summary>
        /// Checks whether the store contains key with given keyId in either public or private key rings
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool ContainsKey(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            if (publicKeyRing != null)
            {
                return true;
            }

            PgpSecretKeyRing secretKeyRing = null;
            try
            {
                // Returns null when the ring is absent and throws only for a library failure,
                // which is reported as not found.
                secretKeyRing = GetPrivateKeyRingInternal(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }
            return (secretKeyRing != null);
        }

        /// <summary>
        /// Checks whether the current store contains public key with given keyId
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool ContainsPublicKey(long keyId)
        {
            // Only the public bundle is consulted, unlike ContainsKey(long), so a key held only as
            // a secret ring gives false.
            PgpPublicKeyRing publicKeyRing = publicKeyBundle.GetPublicKeyRing(keyId);
            if (publicKeyRing != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether the current store contains secret key with given keyId
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool ContainsPrivateKey(long keyId)
        {
            PgpSecretKeyRing secretKey = null;
            try
            {
                secretKey = GetPrivateKeyRingInternal(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }
            return (secretKey != null);
        }

        /// <summary>
        /// Loads the keystore from keystoreStream.
        /// </summary>
        /// <param name="keystoreStream">The keystore stream.</param>
        /// <param name="password">The password.</param>
        public virtual void LoadFromStream(Stream keystoreStream, string password)
        {
            // Check to make sure the stream supports seeking
            if (!keystoreStream.CanSeek)
            {
                throw new ArgumentException("Stream must be seekable", "keystoreStream");
            }

            // We need this stream and position it at the beginning for multiple tries
            Stream keystoreInspectionStream = keystoreStream;
            // Detecting the format consumes bytes. Every branch rewinds to this position before
            // the real import, which is why a non-seekable stream is rejected above.
            long currentPosition = keystoreInspectionStream.Position;
            Stream decoderStream = PgpUtilities.GetDecoderStream(keystoreStream);

            // 1. The stream is Armored
            if (decoderStream is ArmoredInputStream)
            {
                // If there are more objects in the stream
                if (!((ArmoredInputStream)decoderStream).IsEndOfStream())
                {
                    //Position at the first position
                    keystoreStream.Position = currentPosition;

                    // Import all keys no password required for import
                    ImportKeysFromStream(keystoreStream, password);
                    // This path keeps the indexes current through ImportKeysFromStream, so no
                    // ReloadIndexes call follows. An armored stream already at its end leaves the
                    // store unchanged.
                    return;
                }
            }
            else
            {
                // Read the first packet object to find out the content type
                var packetReader = new PacketReader(keystoreStream);
                object firstObject = packetReader.gu();
                if (firstObject is PgpPublicKeyRing)
                {
                    keystoreStream.Position = currentPosition;
                    ImportKeysFromStream(keystoreStream, password);
                }
                else if (firstObject is PgpSecretKeyRing)
                {
                    keystoreStream.Position = currentPosition;
                    ImportKeysFromStream(keystoreStream, password);
                }
                else if (firstObject is PgpLiteralData
                         || firstObject is PgpEncryptedDataList)
                {
                    keystoreStream.Position = currentPosition;
                    InternalLoadKeyStoreFromPasswordEncStream(keystoreStream, password);
                }
                else
                {
                    // A null first object fails every type test above and ends here too.
                    throw new NonPGPDataException("Non-encrypted data. If this is an armored keystore, please provide password.");
                }

                // Needed after the keystore branch, which swaps whole bundles without touching the
                // indexes. For the key-ring branches it rebuilds what ImportKeysFromStream already
                // indexed.
                ReloadIndexes();
            }
        }

        private void InternalLoadKeyStoreFromPasswordEncStream(Stream keystoreStream, string password)
        {
            Stream encryptedStream = PgpUtilities.GetDecoderStream(keystoreStream);

            PgpObjectFactory pgpObjectFactory = new PgpObjectFactory(encryptedStream);

            object enclistOrLiteralData = pgpObjectFactory.NextPgpObject();

            // Try and find the first PgpLiteralData and read all data.
            if (enclistOrLiteralData is PgpLiteralData)
            {
                PgpLiteralData literalData = (PgpLiteralData)enclistOrLiteralData;
                if (null != literalData)
                {
                    // Unencrypted keystore layout as SaveToStream writes it: the first literal
                    // packet holds the encoded public bundle, the second the secret bundle. Both
                    // sides must keep this order.
                    byte[] publicKeys = ReadLiteralData(literalData);
                    SetUserPublicKeys(publicKeys);

                    literalData = (PgpLiteralData)pgpObjectFactory.NextPgpObject();
                    if (null != literalData)
                    {
                        byte[] privateKeys = ReadLiteralData(literalData);
                        SetUserSecretKeys(privateKeys);
                    }
                }
            }
            else if (enclistOrLiteralData is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)enclistOrLiteralData;
                // Only the first entry of the list is tried, and it must be password-based. A
                // keystore encrypted to a public key fails this cast.
                PgpPbeEncryptedData encryptedDataFirst = (PgpPbeEncryptedData)encryptedData[0];

                Stream dataDecryptedStream = null;
                try
                {
                    // A wrong password shows up here as PgpDataValidationException and is reported
                    // as WrongPasswordException. Other PgpExceptions pass through unchanged.
                    dataDecryptedStream = encryptedDataFirst.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException exp)
                {
                    throw new WrongPasswordException("Wrong password specified for keystore", exp.GetBaseException());
                }

                pgpObjectFactory = new PgpObjectFactory(dataDecryptedStream);

                // This should be the literalData with the public keys
                PgpLiteralData publicKeysLiteralData = (PgpLiteralData)pgpObjectFactory.NextPgpObject();
                // Both literal packets are read to the end before the integrity checks below,
                // because the modification detection check can only run once the whole decrypted
                // stream has been consumed. The bundles are replaced only after both checks pass,
                // so an altered or truncated keystore leaves the current keys untouched.
                byte[] publicKeys = ReadLiteralData(publicKeysLiteralData);
                DateTime publicKeyDate = publicKeysLiteralData.ModificationTime;

                // This should be the literalData with the private keys
                publicKeysLiteralData = (PgpLiteralData)pgpObjectFactory.NextPgpObject();
                byte[] secretKeys = ReadLiteralData(publicKeysLiteralData);
                DateTime secretKeyDate = publicKeysLiteralData.ModificationTime;

                // Verify the integrity of the packet
                if (!encryptedDataFirst.IsIntegrityProtected())
                {
                    throw new PgpDataValidationException("Pgp data validation failed. Password matches, but data not integrity protected!?");
                }

                if (!encryptedDataFirst.Verify())
                {
                    throw new PgpDataValidationException("Data integrity check failed!");
                }

                SetUserPublicKeys(publicKeys);
                SetUserSecretKeys(secretKeys);
                // The public packet's time goes to FileLastModified and the secret packet's to
                // InstanceLastModified. SaveEncrypted writes them back in the same pairing, so a
                // load followed by an encrypted save keeps the original timestamps.
                FileLastModified = publicKeyDate;
                InstanceLastModified = secretKeyDate;
            }
        }

        public void LoadFromStream(Stream keystoreStream)
        {
            // String.Empty is not null, so ImportKeysFromStream still checks secret rings against
            // the empty password and rejects rings it cannot unlock.
            LoadFromStream(keystoreStream, String.Empty);
        }

        public void SaveToStream(Stream keystoreStream)
        {
            // Writes the unencrypted keystore form that LoadFromStream reads through its
            // literal-data branch: public bundle first, then secret bundle, both stamped with the
            // current UTC time. Secret keys stay protected only by their own passphrases.
            WriteLiteralData(keystoreStream, ResourceStrings.a(881138604), DateTime.UtcNow, GetPublicKeysData());
            WriteLiteralData(keystoreStream, ResourceStrings.a(881138586), DateTime.UtcNow, GetSecretKeysData());
        }

        public virtual void Save()
        {
            // Save only raises this event. With no subscriber nothing is persisted, and every
            // AutoSave call site relies on a handler doing the writing.
            if (OnSave != null)
            {
                OnSave(this, new EventArgs());
            }
        }

        /// <summary>
        /// This method signs public key and marks it as trusted.
        /// </summary>
        /// <param name="keyUserId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        [Windows.Foundation.Metadata.DefaultOverload]
        public void SignPublicKey(string keyUserId, string signingKeyUserId, string signingKeyPassword)
        {
            var keyToBeSigned = FindPublicKeyRingByUserId(keyUserId); // PgpPublicKeyRing
            var publicKey = keyToBeSigned.GetPublicKey(); // PgpPublicKey
            var signingSecretKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();

            // The key's own user id is certified: the one equal to keyUserId, else the first one.
            string uid = null;
            foreach (string id in publicKey.GetUserIds())
            {
                if (uid == null || id == keyUserId)
                    uid = id;
            }

            try
            {
                // Signs with the master secret key of the first secret ring matching
                // signingKeyUserId.
                PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(signingSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                signatureGenerator.InitSign(PgpSignature.DefaultCertification, PgpHelper.ExtractPrivateKey(signingSecretKey, signingKeyPassword));
                var signature = signatureGenerator.GenerateCertification(uid, publicKey);

                publicKey = PgpPublicKey.AddCertification(publicKey, uid, signature);
            }
            catch (PgpException exc)
            {
                // Exceptions already of type PGPException pass through unchanged. Other
                // PgpExceptions are wrapped.
                if (exc is PGPException)
                    throw exc;
                else
                    throw new PGPException("Exception signing key: " + exc, exc);
            }

            //remove and insert again
            keyToBeSigned = PgpPublicKeyRing.RemovePublicKey(keyToBeSigned, publicKey);
            // Removal matched the key id, so this puts the certified master key back in place of
            // the old one.
            keyToBeSigned = PgpPublicKeyRing.InsertPublicKey(keyToBeSigned, publicKey);

            UpdatePublicKeyRing(keyToBeSigned);
        }

        [Windows.Foundation.Metadata.DefaultOverload]
        public bool ChangePrivateKeyPassword(string userId, string oldPassword, string newPassword)
        {

            bool hasProcessedKeys = false;


            // Every matching secret ring is re-encrypted, which with partial matching can be
            // several keys. If a later ring fails, the rings already processed keep their new
            // password in memory and no save runs.
            foreach (PgpSecretKeyRing privateKeyRing in GetSecretKeyRings(userId))
            {
                // The ring keeps the cipher its master secret key was protected with.
                SymmetricKeyAlgorithmTag symAlgoritm = privateKeyRing.GetSecretKey().KeyEncryptionAlgorithm;
                PgpSecretKeyRing newPrivateKeyRing = null;
                try
                {
                    newPrivateKeyRing = PgpSecretKeyRing.CopyWithNewPassword(privateKeyRing, oldPassword.ToCharArray(),
                        newPassword.ToCharArray(), symAlgoritm,
                        new SecureRandom());
                }
                catch (PgpException exc)
                {
                    // The library reports a wrong old password as a checksum mismatch. Any other
                    // failure is rethrown unchanged.
                    if (exc.Message.ToLower().StartsWith("checksum"))
                        throw new WrongPasswordException("Couldn't recover old private key with the given password", exc);
                    else
                        throw exc;
                }

                // Removal matches the master key id, which the copy keeps.
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, privateKeyRing);
                secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, newPrivateKeyRing);
                KeyPairInformation keyInfo = (KeyPairInformation)keyPairIndex[newPrivateKeyRing.GetPublicKey().KeyId];
                if (keyInfo != null)
                {
                    keyInfo.SetSecretKeyRing(newPrivateKeyRing);
                }

                hasProcessedKeys = true;
            }

            // Save runs even when no ring matched. The return value tells the caller whether
            // anything changed.
            if (_autoSave)
            {
                this.Save();
            }

            return hasProcessedKeys;
        }

        /// <summary>
        /// Checks whether the given stream contains key's with a given password
        /// </summary>
        /// <param name="keyStoreStream">The stream with the key data</param>
        /// <param name="password">The password to check</param>
        /// <returns>Return true in case the keystore could be decrypted with that password, false otherwise</returns>
        public static bool CheckPassword(Stream keyStoreStream, string password)
        {
            Stream inputStream = PgpUtilities.GetDecoderStream(keyStoreStream);
            try
            {
                PgpObjectFactory pgpObjectFactory = new PgpObjectFactory(inputStream);
                // Only the first packet is examined, and it must be a password-encrypted list.
                // Other input fails these casts and throws, because only PgpException maps to
                // false.
                PgpEncryptedDataList pgpEncDataList = (PgpEncryptedDataList)pgpObjectFactory.NextPgpObject();
                PgpPbeEncryptedData pgpPbeEncData = (PgpPbeEncryptedData)pgpEncDataList[0];
                // Opening the data stream is enough. The contents are not read, so this tests the
                // password, not the integrity of the data.
                pgpPbeEncData.GetDataStream(password.ToCharArray());
                return true;
            }
            catch (PgpException)
            {
                return false;
            }
            finally
            {
                if (inputStream != null)
                    inputStream.Dispose();
            }
        }

        public void ChangePrivateKeyPassword(long keyId, string oldPassword, string newPassword)
        {
            var privateKeyRing = GetPrivateKeyRingInternal(keyId);
            SymmetricKeyAlgorithmTag symAlgoritm = privateKeyRing.GetSecretKey().KeyEncryptionAlgorithm;
            try
            {
                privateKeyRing = PgpSecretKeyRing.CopyWithNewPassword(privateKeyRing, oldPassword.ToCharArray(),
                    newPassword.ToCharArray(), symAlgoritm,
                    new SecureRandom());
            }
            catch (PgpException exc)
            {
                if (exc.Message.ToLower().StartsWith("checksum"))
                    throw new WrongPasswordException("Couldn't recover old private key with the given password", exc);
                else
                    throw exc;
            }

            // The new copy is used for removal. The bundle matches by master key id, so the old
            // ring is the one taken out.
            secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, privateKeyRing);
            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, privateKeyRing);
            KeyPairInformation keyInfo = (KeyPairInformation)keyPairIndex[privateKeyRing.GetPublicKey().KeyId];
            if (keyInfo != null)
            {
                keyInfo.SetSecretKeyRing(privateKeyRing);
            }


            if (_autoSave)
            {
                this.Save();
            }
        }

        /// <summary>
        /// Deletes both parts of the key: public and the private part by their userId.
        /// If the userId is recognized as a valid Key ID string and no user id matches, the key is searched by key ID.
        /// </summary>
        /// <param name="userId">The userId of the key to be deleted (or a keyID)</param>
        /// <returns>True if a public key was found and False in other case.</returns>
        public bool DeleteKeyPair(string userId)
        {
            bool done = false;

            var publicKeyRings = FindPublicKeyRings(userId).GetEnumerator();
            long keyId = -1;

            var privateKeyRings = GetSecretKeyRings(userId);
            while (publicKeyRings.MoveNext())
            {
                PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)publicKeyRings.Current;
                // Rings rebuilt from secret keys are not in the public bundle and are skipped. A
                // match that exists only as a secret ring falls through to the branch below.
                if (!publicKeyBundle.Contains(publicKeyRing.GetPublicKey().KeyId))
                    continue;

                // Remove the public key and update the store information instance variables
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, publicKeyRing);
                RemoveKeyFromKeysInformationList(publicKeyRing);
                keyPairIndex.Remove(publicKeyRing.GetPublicKey().KeyId);

                keyId = publicKeyRing.GetPublicKey().KeyId;
                done = true;
                // Only the first matching public ring is removed.
                break;
            }

            if (done)
            {
                // Looked up after the public ring is gone. Every key of the secret ring then
                // counts as secret-only, and its remaining index entries are cleared.
                var priv = GetPrivateKeyRingInternal(keyId);
                if (priv != null)
                {
                    secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, priv);
                    RemoveKeyFromKeysInformationList(priv);
                }
            }
            else
            {
                // Only the first matching secret ring is removed.
                var privEnum = privateKeyRings.GetEnumerator();
                while (privEnum.MoveNext())
                {
                    PgpSecretKeyRing privateKeyRing = (PgpSecretKeyRing)privEnum.Current;
                    secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, privateKeyRing);
                    RemoveKeyFromKeysInformationList(privateKeyRing);
                    break;
                }
            }

            if (_autoSave)
            {
                Save();
            }

            // True only when a public ring was removed. Deleting a key held only as a secret ring
            // still returns false.
            return done;
        }

        public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            var publicKeyRing = FindPublicKeyRing(keyId);
            if (publicKeyRing is null)
            {
                throw new WrongPublicKeyException(ResourceStrings.a(881138643) + keyId);
            }

            var publicKey = publicKeyRing.GetPublicKey();

            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                // The self-certification uses the master key's own algorithm with SHA-1.
                signatureGenerator = new PgpSignatureGenerator(publicKey.Algorithm, HashAlgorithmTag.Sha1);
            }
            catch (Exception exc)
            {
                throw new PGPException("Exception signing key: " + exc, exc);
            }

            // Looked up by the master key id of the located ring.
            var privateKeyRing = GetPrivateKeyRingInternal(publicKey.KeyId);

            if (privateKeyRing is null)
            {
                throw new WrongPrivateKeyException(ResourceStrings.a(881136645) + keyId);
            }

            try
            {
                // A positive certification over the new user id, made by the master's secret key
                // unlocked with privateKeyPassword.
                signatureGenerator.InitSign(PgpSignature.PositiveCertification, PgpHelper.ExtractPrivateKey(privateKeyRing.GetSecretKey(), privateKeyPassword));
                var signature = signatureGenerator.GenerateCertification(newUserId, publicKey); //uid, //masterKey
                var newPublicKey = PgpPublicKey.AddCertification(publicKey, newUserId, signature); //uid, //masterKey

                publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
                publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, newPublicKey);
            }
            catch (Exception exc)
            {
                throw new PGPException(ResourceStrings.a(881136719) + newUserId, exc);
            }

            // The ring was changed only locally until here, so any failure above leaves the store
            // as it was.
            UpdatePublicKeyRing(publicKeyRing);
        }

        public bool DeleteUserId(long keyId, string userId)
        {
            var publicKeyRing = FindPublicKeyRing(keyId);

            if (publicKeyRing is null)
            {
                throw new WrongPublicKeyException(ResourceStrings.a(881138643) + keyId);
            }

            var publicKey = publicKeyRing.GetPublicKey();

            // Null means the master key holds no certification for this user id, and the store is
            // left unchanged. No password is needed because nothing is signed.
            PgpPublicKey newPublicKey = PgpPublicKey.RemoveCertification(publicKey, userId);

            if (newPublicKey != null)
            {
                publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
                publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, newPublicKey);
                UpdatePublicKeyRing(publicKeyRing);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {
            var publicKeyRing = FindPublicKeyRing(keyId);

            if (publicKeyRing is null)
            {
                throw new WrongPublicKeyException(ResourceStrings.a(881138643) + keyId);
            }

            var publicKey = publicKeyRing.GetPublicKey();

            // The removal works on a local copy. If signing below fails, the store keeps the old
            // user id.
            publicKey = PgpPublicKey.RemoveCertification(publicKey, oldUserId);

            if (publicKey != null)
            {
                PgpSignatureGenerator signatureGenerator = null;
                try
                {
                    signatureGenerator = new PgpSignatureGenerator(publicKey.Algorithm, HashAlgorithmTag.Sha1);
                }
                catch (Exception exc)
                {
                    throw new PGPException("Exception signing key: " + exc, exc);
                }

                var privateKeyRing = GetPrivateKeyRingInternal(publicKey.KeyId);

                if (privateKeyRing is null)
                {
                    throw new WrongPrivateKeyException(ResourceStrings.a(881136645) + keyId);
                }

                try
                {
                    signatureGenerator.InitSign(PgpSignature.PositiveCertification, PgpHelper.ExtractPrivateKey(privateKeyRing.GetSecretKey(), privateKeyPassword));
                    var signature = signatureGenerator.GenerateCertification(newUserId, publicKey); //uid, //masterKey
                    var newPublicKey = PgpPublicKey.AddCertification(publicKey, newUserId, signature); //uid, //masterKey

                    publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
                    publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, newPublicKey);
                }
                catch (Exception exc)
                {
                    throw new PGPException(ResourceStrings.a(881136719) + newUserId, exc);
                }

                // Updates both bundles and the indexes, so lookups by the old user id stop finding
                // this key.
                UpdatePublicKeyRing(publicKeyRing);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            var publicKeyRing = FindPublicKeyRing(keyId);
            if (publicKeyRing is null)
            {
                throw new WrongPublicKeyException(ResourceStrings.a(881138643) + keyId);
            }
            var publicKey = publicKeyRing.GetPublicKey();

            string existingUserInformation = null;
            // The first user id the key lists is treated as primary and replaced. A key with none
            // gets newUserId added.
            IEnumerator keys = publicKey.GetUserIds().GetEnumerator();
            if (keys.MoveNext())
            {
                existingUserInformation = (string)keys.Current;
            }

            if (existingUserInformation != null)
            {
                ChangeUserId(keyId, privateKeyPassword, existingUserInformation, newUserId);
            }
            else
            {
                AddUserId(keyId, privateKeyPassword, newUserId);
            }
        }

        /// <summary>
        /// Deletes the secret key by the given userId.
        /// </summary>
        /// <param name="userId">The userId of the key to be deleted</param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public bool DeletePrivateKey(string userId)
        {
            var priv = GetSecretKeyRings(userId);
            bool done = false;
            // Only the first matching secret ring is removed.
            foreach (PgpSecretKeyRing privateKeyRing in priv)
            {
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, privateKeyRing);
                RemoveKeyFromKeysInformationList(privateKeyRing);
                done = true;
                break;
            }

            // Saves even when nothing was found.
            if (_autoSave)
            {
                Save();
            }
            return done;
        }

        /// <summary>
        /// Deletes the public key by the given userId.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public bool DeletePublicKey(string userId)
        {
            var iterator = FindPublicKeyRings(userId).GetEnumerator();
            bool done = false;
            while (iterator.MoveNext())
            {
                PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)iterator.Current;
                // Rings rebuilt from secret keys are not bundle members and are skipped, so this
                // never removes a secret key.
                if (!publicKeyBundle.Contains(publicKeyRing.GetPublicKey().KeyId))
                    continue;

                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, publicKeyRing);
                RemoveKeyFromKeysInformationList(publicKeyRing);
                keyPairIndex.Remove(publicKeyRing.GetPublicKey().KeyId);

                done = true;
                break;
            }

            if (_autoSave)
            {
                Save();
            }

            return done;
        }

        /// <summary>
        /// Deletes the secret key ring by a given keyId
        /// </summary>
        /// <param name="keyId">The keyID of the ke to be deleted</param>
        /// <returns></returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool found = false;
            var priv = GetPrivateKeyRingInternal(keyId);
            if (priv != null)
            {
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, priv);
                RemoveKeyFromKeysInformationList(priv);
                found = true;
            }

            if (_autoSave)
            {
                Save();
            }
            return found;
        }

        /// <summary>
        /// Deletes the public key ring by a given keyId
        /// </summary>
        /// <param name="keyId">The keyID of the ke to be deleted</param>
        /// <returns></returns>
        public bool DeletePublicKey(long keyId)
        {
            bool found = false;
            PgpPublicKeyRing pub = publicKeyBundle.GetPublicKeyRing(keyId);
            if (pub != null)
            {
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pub);
                // The index entry is dropped even when a secret ring remains. ReloadIndexes
                // recreates it from the secret ring.
                RemoveKeyFromKeysInformationList(pub);
                keyPairIndex.Remove(pub.GetPublicKey().KeyId);
                found = true;
            }

            if (_autoSave)
            {
                Save();
            }
            return found;
        }

        /// <summary>
        /// Deletes the key pair by given keyId
        /// </summary>
        /// <param name="keyId">The keyId of the kay to be deleted</param>
        /// <returns></returns>
        public bool DeleteKeyPair(long keyId)
        {
            bool found = false;
            // Both rings are fetched before anything is removed. With the public ring removed
            // first, every key of the secret ring counts as secret-only and its index entries are
            // cleared.
            var priv = GetPrivateKeyRingInternal(keyId);
            var pub = publicKeyBundle.GetPublicKeyRing(keyId);

            if (pub != null)
            {
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pub);
                RemoveKeyFromKeysInformationList(pub);
                keyPairIndex.Remove(pub.GetPublicKey().KeyId);
                found = true;
            }

            if (priv != null)
            {
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, priv);
                RemoveKeyFromKeysInformationList(priv);
                found = true;
            }

            if (_autoSave)
            {
                Save();
            }

            return found;
        }

        /// <summary>
        /// Generates a new EC key pair with given parameters.<br/>
        /// Curves supported :<br/>
        /// P256 - secp256r1<br/>
        /// P384 - secp384r1<br/>
        /// P521 - secp521r1
        /// <br/>
        /// Sample : <br/>
        /// KeyPairInformation keyPairInformation = keyStore.GenerateEccKeyPair(EcCurve.P256, "user@keys.example", "password");<br/>
        /// System.Console.WriteLine("isSecret: " + keyPairInformation.IsSecret);<br/>
        /// System.Console.WriteLine(keyPairInformation);
        /// </summary>
        /// <param name="curve">The type of the ECC curve we wish to use</param>
        /// <param name="userId">Email address for identifying the key</param>
        /// <param name="password">The password that will be used to unlock the private key</param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            // The arrays are in preference order. They are joined into comma-separated names, for
            // example "SHA256,SHA384,SHA512,SHA224".
            return GenerateEccKeyPair(curve, userId, password, new CompressionAlgorithm[] { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED },
                new HashAlgorithm[] { HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224 },
                new CypherAlgorithm[] { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128 });
        }

        /// <summary>
        /// Generates a new ECC key pair with given parameters
        /// </summary>
        /// <param name="curve">The type of the ECC curve we wish to use</param>
        /// <param name="userId">Email address for identifying the key</param>
        /// <param name="password">The password that will be used to unlock the private key</param>
        /// <param name="compressionTypes">An array with the types of compression we wish to use</param>
        /// <param name="hashingAlgorithmTypes">An array with the hashing algorithms we wish to use for generating the key</param>
        /// <param name="cipherTypes">An array with the cipher types we wish to support</param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes,
                        HashAlgorithm[] hashingAlgorithmTypes,
                        CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 and P521 falls back to 256 here, while the overload with
            // validToDate rejects it. P521 uses 521 bits, which CreateKeyRingGenerator maps by
            // range.
            int keySize = 256;
            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            return GenerateKeyPair(keySize, userId, ResourceStrings.a(881136808), password, JoinCompressionAlgorithms(compressionTypes),
                JoinHashAlgorithms(hashingAlgorithmTypes),
                JoinCypherAlgorithms(cipherTypes),
                0);
        }

        /// <summary>
        /// Generates a new ECC key pair with given parameters
        /// </summary>
        /// <param name="curve">The type of the ECC curve we wish to use</param>
        /// <param name="userId">Email address for identifying the key</param>
        /// <param name="password">The password that will be used to unlock the private key</param>
        /// <param name="compressionTypes">An array with the types of compression we wish to use</param>
        /// <param name="hashingAlgorithmTypes">An array with the hashing algorithms we wish to use for generating the key</param>
        /// <param name="cipherTypes">An array with the cipher types we wish to support</param>
        /// <param name="validToDate">The date we wish this key to expire</param>
        /// <returns></returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes,
                        HashAlgorithm[] hashingAlgorithmTypes,
                        CypherAlgorithm[] cipherTypes,
                        DateTime validToDate)
        {
            int keySize = 256; // EcCurve.P256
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
                throw new ArgumentException("Unsupported ECC curve type", nameof(curve));
            }

            // TimeSpan.Days truncates, so a date 10 days 23 hours ahead gives 10. A date less than
            // a day ahead, or in the past, gives 0 or less, and no expiry is written.
            TimeSpan timeDiff = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, ResourceStrings.a(881136808), password,
                                       JoinCompressionAlgorithms(compressionTypes),
                                       JoinHashAlgorithms(hashingAlgorithmTypes),
                                       JoinCypherAlgorithms(cipherTypes),
                                       timeDiff.Days);
        }

        /// <summary>
        /// Generates a new RSA key pair with the default compression, hash and cipher algorithms.
        /// </summary>
        /// <param name="keySize"> keySize</param>
        /// <param name="userId"> user id used to identity the user we generating key for</param>
        /// <param name="password"> new password to use to unlock the private key</param>
        /// <returns></returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, ResourceStrings.a(881136858), password, ResourceStrings.a(881136832),
                                   ResourceStrings.a(881136939),
                                   ResourceStrings.a(881137016), 0);
        }

        /// <summary>
        /// Generates a new ElGamal key pair with the default compression, hash and cipher algorithms.
        /// </summary>
        /// <param name="keySize"> keySize</param>
        /// <param name="userId"> user id used to identity the user we generating key for</param>
        /// <param name="password"> new password to use to unlock the private key</param>
        /// <returns></returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, ResourceStrings.a(881137084), password, ResourceStrings.a(881136832),
                                   ResourceStrings.a(881136939),
                                   ResourceStrings.a(881137016), 0);
        }

        /// <summary>
        /// Generates a new RSA key pair based on the given parameters including
        /// username, password and keyLength with system defaults for the algorithms.
        /// </summary>
        /// <param name="keySize"> keySize</param>
        /// <param name="userId"> user id used to identity the user we generating key for</param>
        /// <param name="password"> new password to use to unlock the private key</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, ResourceStrings.a(881136858), password, ResourceStrings.a(881137070),
                                   ResourceStrings.a(881136939),
                                   ResourceStrings.a(881137033), 0);
        }

        /// <summary>
        /// Generates a new key pair based on the given parameters including
        /// username, password, algorithm and keyLength.
        /// </summary>
        /// <param name="keySize">The size of the key in bits (Common values : 512, 768, 816, 1024, 2048, 3072, 4096)</param>
        /// <param name="userId">The user ids of the key usually like "Surname, Name email@example.com", but can be any string</param>
        /// <param name="keyAlgorithm">The key algorithm</param>
        /// <param name="password">The password with which to lock the private key</param>
        /// <param name="compressionTypes">An array of CompressionAlgorithm types we wish to use</param>
        /// <param name="hashingAlgorithmTypes">An array of HashAlgorithm types we wish to use to generate the key pair</param>
        /// <param name="cipherTypes">An array of CypherAlgorithm types we wish to use to generate the key pair</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password,
                        CompressionAlgorithm[] compressionTypes,
                        HashAlgorithm[] hashingAlgorithmTypes,
                        CypherAlgorithm[] cipherTypes)
        {
            // keyAlgorithm.ToString() gives the enum member name, which must equal, ignoring case,
            // one of the names CreateKeyRingGenerator accepts.
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password,
                                   JoinCompressionAlgorithms(compressionTypes),
                                   JoinHashAlgorithms(hashingAlgorithmTypes),
                                   JoinCypherAlgorithms(cipherTypes),
                                   0);
        }

        /// <summary>
        /// Generates a new key pair based on the given parameters including
        /// username, password, algorithm and keyLength.
        /// </summary>
        /// <param name="keySize">The size of the key in bits (Common values : 512, 768, 816, 1024, 2048, 3072, 4096)</param>
        /// <param name="userId">The user ids of the key usually like "Surname, Name email@example.com", but can be any string</param>
        /// <param name="keyAlgorithm">The key algorithm</param>
        /// <param name="password">The password with which to lock the private key</param>
        /// <param name="compressionTypes">An array of CompressionAlgorithm types we wish to use</param>
        /// <param name="hashingAlgorithmTypes">An array of HashAlgorithm types we wish to use to generate the key pair</param>
        /// <param name="cipherTypes">An array of CypherAlgorithm types we wish to use to generate the key pair</param>
        /// <param name="validToDate">The date we wish this key to expire</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password,
                        CompressionAlgorithm[] compressionTypes,
                        HashAlgorithm[] hashingAlgorithmTypes,
                        CypherAlgorithm[] cipherTypes,
                        DateTime validToDate)
        {
            TimeSpan timeDiff = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize,
                                   userId,
                                   keyAlgorithm.ToString(),
                                   password,
                                   JoinCompressionAlgorithms(compressionTypes),
                                   JoinHashAlgorithms(hashingAlgorithmTypes),
                                   JoinCypherAlgorithms(cipherTypes),
                                   timeDiff.Days);
        }

        /// <summary>
        /// Generates a new key pair based on the given parameters including
        /// username, password, algorithm and keyLength.
        /// </summary>
        /// <param name="keySize">The size of the key in bits (Common values : 512, 768, 816, 1024, 2048, 3072, 4096)</param>
        /// <param name="userId">The user ids of the key usually like "Surname, Name email@example.com", but can be any string</param>
        /// <param name="keyAlgorithm">The key algorithm name</param>
        /// <param name="password">The password with which to lock the private key</param>
        /// <param name="compressionTypes">A string of compression types, seprated by comma</param>
        /// <param name="hashingAlgorithmTypes">A string of hash algorithms, separated by comma</param>
        /// <param name="cipherTypes">A string of cipher algorithms, separated by comma</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize,
                        string userId,
                        string keyAlgorithm,
                        string password,
                        string compressionTypes,
                         string hashingAlgorithmTypes,
                        string cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0);
        }

        /// <summary>
        /// Generates a new key pair based on the given parameters including
        /// username, password, algorithm and keyLength.
        /// </summary>
        /// <param name="keySize">The size of the key in bits (Common values : 512, 768, 816, 1024, 2048, 3072, 4096)</param>
        /// <param name="userId">The user ids of the key usually like "Surname, Name email@example.com", but can be any string</param>
        /// <param name="keyAlgorithm">The key algorithm name</param>
        /// <param name="password">The password with which to lock the private key</param>
        /// <param name="compressionTypes">A string of compression types, seprated by comma</param>
        /// <param name="hashingAlgorithmTypes">A string of hash algorithms, separated by comma</param>
        /// <param name="cipherTypes">A string of cipher algorithms, separated by comma</param>
        /// <param name="expirationAfterDays">The number of days after which the key expires, 0 for no expiration.</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize,
                        string userId,
                        string keyAlgorithm,
                        string password,
                        string compressionTypes,
                         string hashingAlgorithmTypes,
                        string cipherTypes,
                        long expirationAfterDays)
        {
            // _trustedFlag is passed through. When it is set, the generated keys carry no
            // key-flags subpacket.
            PgpKeyRingGenerator krgen = CreateKeyRingGenerator(_trustedFlag, keySize, userId, keyAlgorithm, password,
                    compressionTypes, hashingAlgorithmTypes, cipherTypes, expirationAfterDays);

            // generate the keyrings
            PgpSecretKeyRing secretPgpKeyRing = krgen.GenerateSecretKeyRing();
            PgpPublicKeyRing publicPgpKeyRing = krgen.GeneratePublicKeyRing();

            this.secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(this.secretKeyBundle, secretPgpKeyRing);
            this.publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(this.publicKeyBundle, publicPgpKeyRing);

            // Creates or refreshes the index entry read back on the next line.
            UpdateInformationForPublicKeyRing(publicPgpKeyRing);

            KeyPairInformation keyInformation = (KeyPairInformation)keyPairIndex[publicPgpKeyRing.GetPublicKey().KeyId];

            keyInformation.SetPublicKeyRing(publicPgpKeyRing);
            keyInformation.SetSecretKeyRing(secretPgpKeyRing);

            // Update the key index again
            keyPairIndex[secretPgpKeyRing.GetPublicKey().KeyId] = keyInformation;

            if (_autoSave)
            {
                Save();
            }

            return keyInformation;
        }

        /// <summary>
        /// Sets the key's trust level.
        /// </summary>
        /// <param name="keyId">The keyId of the key whose trust we wish to change</param>
        /// <param name="trustValue">The new trust value</param>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            var publicKeyRing = GetPublicKeyRingOrThrow(keyId);
            PgpPublicKey modifiedPublicKey = publicKeyRing.GetPublicKey();
            TrustPacket trustPacket = new TrustPacket((int)trustValue);

            // Changes the master key object in place. The remove and insert rebuild the ring
            // around it, and UpdatePublicKeyRing stores it in both bundles.
            modifiedPublicKey.trustPk = trustPacket;

            // Remove it and insert back into the ring
            publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, modifiedPublicKey);
            publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, modifiedPublicKey);

            UpdatePublicKeyRing(publicKeyRing);
        }

        /// <summary>
        /// Sets the key's trust level.
        /// </summary>
        /// <param name="userId">The userId of the key whose trust we wish to change</param>
        /// <param name="trustValue">The new trust value</param>
        [Windows.Foundation.Metadata.DefaultOverload]
        public void SetTrust(string userId, TrustLevel trustValue)
        {
            // With partial matching the first matching ring is the one changed.
            var publicKeyRing = FindPublicKeyRingByUserId(userId);
            PgpPublicKey modifiedPublicKey = publicKeyRing.GetPublicKey();
            TrustPacket trustPacket = new TrustPacket((int)trustValue);

            modifiedPublicKey.trustPk = trustPacket;

            // Remove it and insert back into the ring
            publicKeyRing = PgpPublicKeyRing.RemovePublicKey(publicKeyRing, modifiedPublicKey);
            publicKeyRing = PgpPublicKeyRing.InsertPublicKey(publicKeyRing, modifiedPublicKey);

            UpdatePublicKeyRing(publicKeyRing);
        }

        /// <summary>
        /// Whether the public key is trusted or not. A key is trusted if its trust level is high enough,
        /// if it is certified by one of our secret keys, or if it is certified by a trusted introducer.
        /// http://tools.ietf.org/html/rfc4880#section-5.11
        /// </summary>
        /// <param name="keyId">The long id of the key</param>
        /// <returns>Returns whether this key is trusted or not. </returns>
        public bool IsTrusted(long keyId)
        {
            // Throws WrongPublicKeyException for an unknown key. IsKeyTrusted covers the trust
            // level and certifications by our own secret keys, and the loop below covers trusted
            // introducers.
            var publicKeyRing = GetPublicKeyRingOrThrow(keyId);
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            // Check the trust level first
            if (IsKeyTrusted(keyId))
            {
                return true;
            }

            // Check the key for certifications
            IEnumerator iterator = publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (iterator.MoveNext())
            {
                // IsTrustedFlag runs first and is false for a signer not in the store, so
                // GetPublicKeyRingOrThrow after && only sees known signers.
                PgpSignature signature = (PgpSignature)iterator.Current;

                // If the signature has been signed by itself - skip it
                if (signature.KeyId != publicKey.KeyId)
                {
                    // If the signer is a trusted introducer the key is trusted
                    if (IsTrustedFlag(signature.KeyId)
                        && IsValidCertification(signature, publicKey, GetPublicKeyRingOrThrow(signature.KeyId).GetPublicKey(signature.KeyId)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the public key is trusted or not. A key is trusted if its trust level is high enough,
        /// if it is certified by one of our secret keys, or if it is certified by a trusted introducer.
        /// http://tools.ietf.org/html/rfc4880#section-5.11
        /// </summary>
        /// <param name="userId">The userId of the key</param>
        /// <returns>Returns whether this key is trusted or not. </returns>
        [Windows.Foundation.Metadata.DefaultOverload]
        public bool IsTrusted(string userId)
        {
            var publicKeyRing = FindPublicKeyRingByUserId(userId);
            PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            // Check the trust level first
            if (IsKeyTrusted(publicKey.KeyId))
            {
                return true;
            }

            // Check the key for certifications
            IEnumerator iterator = publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (iterator.MoveNext())
            {
                // Same rule as the key id overload: IsTrustedFlag guards the lookup that follows
                // it.
                PgpSignature signature = (PgpSignature)iterator.Current;

                // If the signature has been signed by itself - skip it
                if (signature.KeyId != publicKey.KeyId)
                {
                    // If the signer is a trusted introducer the key is trusted
                    if (IsTrustedFlag(signature.KeyId)
                        && IsValidCertification(signature, publicKey, GetPublicKeyRingOrThrow(signature.KeyId).GetPublicKey(signature.KeyId)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Signs public key with given signing key.
        /// </summary>
        /// <param name="keyId">The keyId of the key being signed</param>
        /// <param name="signingKeyId">The signing ke's id</param>
        /// <param name="signingPassword">The password of the signing key</param>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
        {
            var thePublicKey = GetPublicKeyRingOrThrow(keyId);
            var theSigningPublicKey = thePublicKey.GetPublicKey();

            // We would like the key signed with your secret key
            PgpSecretKey pgpSecretKey = null;

            try
            {
                // Any key id in the secret bundle can sign, including a subkey's.
                pgpSecretKey = secretKeyBundle.GetSecretKey(signingKeyId);
            }
            catch (PgpException exc)
            {
                throw PgpHelper.ToPgpException(exc);
            }

            if (pgpSecretKey is null)
            {
                throw new WrongPrivateKeyException(ResourceStrings.a(881137101) + signingKeyId);
            }

            // The certification covers the first user id the key lists.
            string uid = string.Empty;
            IEnumerator keys = theSigningPublicKey.GetUserIds().GetEnumerator();
            if (keys.MoveNext())
            {
                uid = (string)keys.Current;
            }

            SignTheSigningPublicKey(thePublicKey, theSigningPublicKey, uid, pgpSecretKey, signingPassword);
        }

        /// <summary>
        /// Signs public key with given signing key
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="signingKeyId"></param>
        /// <param name="signingKeyPassword"></param>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
        {
            var thePublicKey = GetPublicKeyRingOrThrow(keyId);
            var theSigningPublicKey = thePublicKey.GetPublicKey();
            PgpSecretKey pgpSecretKey = null;

            try
            {
                pgpSecretKey = secretKeyBundle.GetSecretKey(signingKeyId);
            }
            catch (PgpException exc)
            {
                throw PgpHelper.ToPgpException(exc);
            }

            if (pgpSecretKey is null)
            {
                throw new WrongPrivateKeyException(ResourceStrings.a(881137101) + signingKeyId);
            }

            string uid = string.Empty;
            IEnumerator keys = theSigningPublicKey.GetUserIds().GetEnumerator();
            if (keys.MoveNext())
            {
                uid = (string)keys.Current;
            }

            SignTheSigningPublicKeyAsTrustedIntroducer(thePublicKey, theSigningPublicKey, uid, pgpSecretKey, signingKeyPassword);
        }

        /// <summary>
        /// Signs public key with given signing key
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="signingKeyUserId"></param>
        /// <param name="signingKeyPassword"></param>
        [Windows.Foundation.Metadata.DefaultOverload]
        public void SignPublicKeyAsTrustedIntroducer(string userId, long signingKeyUserId, string signingKeyPassword)
        {
            var thePublicKey = FindPublicKeyRingByUserId(userId);
            var theSigningPublicKey = thePublicKey.GetPublicKey();
            PgpSecretKey pgpSecretKey = null;

            try
            {
                pgpSecretKey = secretKeyBundle.GetSecretKey(signingKeyUserId);
            }
            catch (PgpException exc)
            {
                throw PgpHelper.ToPgpException(exc);
            }

            if (pgpSecretKey is null)
            {
                throw new WrongPrivateKeyException(ResourceStrings.a(881137101) + signingKeyUserId);
            }

            string uid = null;
            // Prefers the user id equal to userId, otherwise keeps the first one listed.
            foreach (string id in theSigningPublicKey.GetUserIds())
            {
                if (uid == null || id == userId)
                    uid = id;
            }

            SignTheSigningPublicKeyAsTrustedIntroducer(thePublicKey, theSigningPublicKey, uid, pgpSecretKey, signingKeyPassword);
        }

        private void SignTheSigningPublicKey(PgpPublicKeyRing pubKeyRing, PgpPublicKey pubKey, string uidentity, PgpSecretKey secKey, string password)
        {
            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                // A generic certification with SHA-256 in the signing key's algorithm.
                signatureGenerator = new PgpSignatureGenerator(secKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                signatureGenerator.InitSign(PgpSignature.DefaultCertification, PgpHelper.ExtractPrivateKey(secKey, password));
                PgpSignature sig = signatureGenerator.GenerateCertification(uidentity, pubKey);

                // Write it to our newly created key
                pubKey = PgpPublicKey.AddCertification(pubKey, uidentity, sig);
            }
            catch (Exception exc)
            {
                if (exc is PGPException)
                    throw exc;
                else
                    throw new PGPException("Exception signing key: " + exc, exc);
            }

            // Update the keystore
            pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
            // Removal matches the key id, so the certified copy takes the place of the old master
            // key.
            pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, pubKey);

            // Updates both bundles and the indexes, and saves when AutoSave is on.
            UpdatePublicKeyRing(pubKeyRing);
        }

        private void SignTheSigningPublicKeyAsTrustedIntroducer(PgpPublicKeyRing pubKeyRing, PgpPublicKey pubKey, string uidentity, PgpSecretKey secKey, string password)
        {
            PgpSignatureGenerator signatureGenerator = null;
            try
            {
                signatureGenerator = new PgpSignatureGenerator(secKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);

                signatureGenerator.InitSign(PgpSignature.DefaultCertification, PgpHelper.ExtractPrivateKey(secKey, password));

                PgpSignatureSubpacketGenerator packetGenerator = new PgpSignatureSubpacketGenerator();
                packetGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
                // Level 1 and amount 120 go into the hashed area, so the signature covers them.
                // IsTrustedFlag looks for this subpacket, and IsKeyTrusted compares against the
                // same 120.
                packetGenerator.SetTrust(false, 1, 120);

                // Write it to our generator
                signatureGenerator.SetHashedSubpackets(packetGenerator.Generate());

                SubpacketSet tag = new SubpacketSet();
                tag.c(false, secKey.KeyId);
                signatureGenerator.SetUnhashedSubpackets(tag.a());

                PgpSignature sig = signatureGenerator.GenerateCertification(uidentity, pubKey);

                // Write it to our newly created key
                pubKey = PgpPublicKey.AddCertification(pubKey, uidentity, sig);
            }
            catch (Exception exc)
            {
                // Every failure, including a wrong signing password, is wrapped as PGPException.
                throw new PGPException("Exception signing key: " + exc, exc);
            }

            // Update the keystore
            pubKeyRing = PgpPublicKeyRing.RemovePublicKey(pubKeyRing, pubKey);
            pubKeyRing = PgpPublicKeyRing.InsertPublicKey(pubKeyRing, pubKey);

            UpdatePublicKeyRing(pubKeyRing);
        }

        private bool IsKeyTrusted(long keyId)
        {
            // Get the public key ring
            var publicKeyRing = GetPublicKeyRingOrThrow(keyId);

            // Get the key
            PgpPublicKey theKey = publicKeyRing.GetPublicKey();

            // Check the trust level first
            KeyPairInformation keyInformation = (KeyPairInformation)keyPairIndex[theKey.KeyId];
            // The trust level comes from the indexed entry for the master key. 120 is also the
            // amount written into trusted-introducer signatures.
            TrustLevel trustLevel = keyInformation.Trust;
            if ((int)trustLevel >= 120)
                return true;

            // Check the key for certifications
            IEnumerator iterator = theKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (iterator.MoveNext())
            {
                PgpSignature signature = (PgpSignature)iterator.Current;

                // If the signature has been signed by itself - skip it
                if (signature.KeyId != theKey.KeyId)
                {
                    // Signed with one of our secret keys
                    try
                    {
                        // Only signatures whose issuer has a secret ring here count, and they must
                        // verify against that key's public half.
                        if (secretKeyBundle.Contains(signature.KeyId)
                            && IsValidCertification(signature, theKey, secretKeyBundle.GetSecretKey(signature.KeyId).PublicKey))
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

            return false;
        }

        private bool IsTrustedFlag(long keyId)
        {
            // Get the public key ring
            var publicKeyRing = FindPublicKeyRing(keyId);
            // An unknown key gives false rather than an exception, which IsTrusted relies on.
            if (publicKeyRing is null)
            {
                return false;
            }

            // Get the key
            PgpPublicKey theKey = publicKeyRing.GetPublicKey();

            // Check the key for certifications
            IEnumerator iterator = theKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (iterator.MoveNext())
            {
                PgpSignature signature = (PgpSignature)iterator.Current;

                // If the signature has been signed by itself - skip it
                if (signature.KeyId != theKey.KeyId)
                {
                    // A trust signature made with one of our secret keys
                    if (signature.HasSubpackets)
                    {
                        PgpSignatureSubpacketVector packetVector = signature.GetHashedSubPackets();
                        // The TrustSig subpacket is searched in the hashed area, where
                        // SignTheSigningPublicKeyAsTrustedIntroducer puts it. Certifications from
                        // SignTheSigningPublicKey carry none, so they never make an introducer.
                        SignatureSubpacket tag = packetVector.GetSubpacket(SignatureSubpacketTag.TrustSig);

                        if (tag != null)
                        {
                            try
                            {
                                if (secretKeyBundle.Contains(signature.KeyId)
                                    && IsValidCertification(signature, theKey, secretKeyBundle.GetSecretKey(signature.KeyId).PublicKey))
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
            }

            return false;
        }

        private static bool IsValidCertification(PgpSignature signature, PgpPublicKey key, PgpPublicKey signerKey)
        {
            if (signerKey == null)
            {
                return false;
            }

            // The signature is accepted if it verifies over any of the key's user ids. A key
            // without user ids never validates.
            foreach (string userId in key.GetUserIds())
            {
                try
                {
                    // InitVerify is repeated for each user id because each verification attempt
                    // uses up the signature's digest state.
                    signature.InitVerify(signerKey);
                    if (signature.VerifyCertification(userId, key))
                    {
                        return true;
                    }
                }
                catch (PgpException)
                {
                }
            }

            return false;
        }

        internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool trustedFlag,
            int keySize,
            string userId,
            string keyAlgorithm,
            string password,
            string compressionTypes,
            string hashingAlgorithmTypes,
            string cipherTypes,
            long expirationAfterDays)
        {
            string notation = cipherTypes;
            string[] cipherList = notation.Split(new char[] { ',' });
            var cypherAlgorithms = PgpHelper.NewList();
            for (int i = 0; i < cipherList.Length; i++)
            {
                // Only a completely empty string means no ciphers. An empty element inside a
                // longer list, as in "X," which splits into "X" and "", fails below as unknown.
                if (cipherList.Length == 1 && String.Empty.Equals(cipherList[0]))
                {
                    break;
                }

                // Names are trimmed and compared ignoring case. The list order becomes the
                // preference order.
                string cipher = cipherList[i].Trim();
                if (ResourceStrings.a(881137196).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.TripleDes);
                }
                else if (ResourceStrings.a(881137179).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Cast5);
                }
                else if (ResourceStrings.a(881137167).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Blowfish);
                }
                else if (ResourceStrings.a(881137264).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Aes128);
                }
                else if (ResourceStrings.a(881137250).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Aes192);
                }
                else if (ResourceStrings.a(881137236).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Aes256);
                }
                else if (ResourceStrings.a(881137222).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Twofish);
                }
                else if (ResourceStrings.a(881137224).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Des);
                }
                else if (ResourceStrings.a(881137342).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Safer);
                }
                else if (ResourceStrings.a(881137314).Equals(cipher, StringComparison.OrdinalIgnoreCase))
                {
                    cypherAlgorithms.Add(SymmetricKeyAlgorithmTag.Idea);
                }
                else
                {
                    // Throws ArgumentException, so one unknown name aborts generation before any
                    // key is made.
                    ThrowGenerateKeyPairException("cipher algorithm", cipher, "cipher algorithms string");
                }
            }


            int[] symmetricKeyTypes = new int[cypherAlgorithms.Count];

            for (int i = 0; i < symmetricKeyTypes.Length; i++)
            {
                symmetricKeyTypes[i] = (int)cypherAlgorithms[i];
            }

            string hashes = hashingAlgorithmTypes;
            string[] hashAlgorithmTypesList = hashes.Split(new char[] { ',' });
            var hashAlgorithmTypes = PgpHelper.NewList();
            // The empty test applies to the whole string. An empty element inside a longer list is
            // still passed on.
            if (!String.Empty.Equals(hashingAlgorithmTypes))
            {
                for (int i = 0; i < hashAlgorithmTypesList.Length; i++)
                {
                    string hash = hashAlgorithmTypesList[i].Trim();
                    hashAlgorithmTypes.Add(PGPLib.gp(hash));
                }
            }
            int[] hashTypes = new int[hashAlgorithmTypes.Count];

            for (int i = 0; i < hashTypes.Length; i++)
            {
                hashTypes[i] = (int)hashAlgorithmTypes[i];
            }

            string compressions = compressionTypes;
            string[] compressionTypeList = compressions.Split(new char[] { ',' });
            var compressionAlgorithmTypes = PgpHelper.NewList();
            if (!String.Empty.Equals(compressionTypes))
            {
                for (int i = 0; i < compressionTypeList.Length; i++)
                {
                    string compression = compressionTypeList[i].Trim();
                    compressionAlgorithmTypes.Add(PGPLib.a(compression));
                }
            }

            int[] compressionAlgorithms = new int[compressionAlgorithmTypes.Count];

            for (int i = 0; i < compressionAlgorithms.Length; i++)
            {
                compressionAlgorithms[i] = (int)compressionAlgorithmTypes[i];
            }

            // DSA keys are signing keys only
            IAsymmetricCipherKeyPairGenerator dsaKeyPairGenerator;

            // DSA/ElGamal Key type
            if (ResourceStrings.a(881137084).Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase) || ResourceStrings.a(881137459).Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                // DSA master key with 1024 bits for p
                DsaParametersGenerator pGen = new DsaParametersGenerator();
                // The DSA master's p is fixed at 1024 bits with certainty 25. keySize only sizes
                // the ElGamal encryption subkey.
                pGen.Init(1024, 25, new SecureRandom());

                DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(), pGen.GenerateParameters());
                dsaKeyPairGenerator = new DsaKeyPairGenerator();
                dsaKeyPairGenerator.Init(dsaParams);

                AsymmetricCipherKeyPair dsaKeyPair = dsaKeyPairGenerator.GenerateKeyPair();

                ElGamalKeyGenerationParameters elParams = null;

                // Generate P and G
                ElGamalParameterSource generator = new ElGamalParameterSource();
                var pg = generator.a(keySize);

                BigInteger p = new BigInteger(pg[0][1].ex(16u), 16);
                BigInteger g = new BigInteger(pg[0][0].ex(16u), 16);

                ElGamalParameters elgamalParams = new ElGamalParameters(g, p);
                elParams = new ElGamalKeyGenerationParameters(new SecureRandom(), elgamalParams);

                ElGamalKeyPairGenerator elKPG = new ElGamalKeyPairGenerator();
                elKPG.Init(elParams);

                AsymmetricCipherKeyPair elKP = elKPG.GenerateKeyPair();

                PgpKeyPair dsaKP = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKeyPair, DateTime.UtcNow);
                PgpKeyPair elgKP = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elKP, DateTime.UtcNow);

                PgpSignatureSubpacketGenerator signhashgen = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                {
                    // The expiry is given in seconds after key creation, so 365 days gives
                    // 31,536,000.
                    signhashgen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }

                // With trustedFlag set, neither the master key nor the subkey gets a key-flags
                // subpacket.
                if (!trustedFlag)
                {
                    signhashgen.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                }

                // A cipher preference is written only for two or more ciphers. In this branch hash
                // and compression need one entry, while the RSA and EC branches need two or more.
                if (symmetricKeyTypes.Length > 1)
                {
                    signhashgen.SetPreferredSymmetricAlgorithms(false, symmetricKeyTypes);
                }
                if (hashTypes.Length > 0)
                {
                    signhashgen.SetPreferredHashAlgorithms(false, hashTypes);
                }
                if (compressionAlgorithms.Length > 0)
                {
                    signhashgen.SetPreferredCompressionAlgorithms(false, compressionAlgorithms);
                }

                // Marks the user id of this self-signature as primary.
                signhashgen.SetPrimaryUserId(false, true);

                PgpSignatureSubpacketVector signaturePacket = signhashgen.Generate();

                // Passed as PgpKeyRingGenerator's useSha1 argument. It is true unless trustedFlag
                // is set.
                bool forceV3ForEncrytion = true;

                if (trustedFlag)
                    forceV3ForEncrytion = false;

                // This branch and the RSA branch protect secret keys with CAST5, and the EC branch
                // uses AES-256. ChangePrivateKeyPassword keeps whichever was used.
                PgpKeyRingGenerator keyRingGen = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, dsaKP, userId, SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray()
                    , forceV3ForEncrytion, signaturePacket, null
                    , new SecureRandom());

                PgpSignatureSubpacketGenerator subhashgen = new PgpSignatureSubpacketGenerator();

                if (!trustedFlag)
                {
                    // Here the subkey flags are marked critical, unlike in the RSA and EC
                    // branches.
                    subhashgen.SetKeyFlags(true, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
                }

                keyRingGen.AddSubKey(elgKP, subhashgen.Generate(), null);

                return keyRingGen;
            }
            else if (ResourceStrings.a(881136858).Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                // Here we create RSA type keys
                IAsymmetricCipherKeyPairGenerator kpg = GeneratorUtilities.GetKeyPairGenerator(ResourceStrings.a(881136858));

                // 0x10001 is the public exponent 65537, and 25 is the prime certainty.
                kpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), keySize, 25));

                PgpSignatureSubpacketGenerator hashgen = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                {
                    hashgen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                hashgen.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                if (symmetricKeyTypes.Length > 1)
                {
                    hashgen.SetPreferredSymmetricAlgorithms(false, symmetricKeyTypes);
                }
                if (hashTypes.Length > 1)
                {
                    hashgen.SetPreferredHashAlgorithms(false, hashTypes);
                }
                if (compressionAlgorithms.Length > 1)
                {
                    hashgen.SetPreferredCompressionAlgorithms(false, compressionAlgorithms);
                }
                hashgen.SetPrimaryUserId(false, true);
                PgpSignatureSubpacketVector packetVector = hashgen.Generate();

                // Two independent pairs: the first becomes the signing and certifying master, the
                // second the encryption subkey.
                AsymmetricCipherKeyPair pair = kpg.GenerateKeyPair();
                AsymmetricCipherKeyPair encpair = kpg.GenerateKeyPair();
                PgpKeyPair kp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, pair, DateTime.UtcNow);
                PgpKeyPair kpEncrypt = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, encpair, DateTime.UtcNow);
                PgpKeyRingGenerator pgpKeyRing = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, kp
                                                                         , userId, SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(), true, packetVector, null,
                                                                         new SecureRandom());

                PgpSignatureSubpacketGenerator subhashgen = new PgpSignatureSubpacketGenerator();

                subhashgen.SetKeyFlags(false, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
                pgpKeyRing.AddSubKey(kpEncrypt, subhashgen.Generate(), null);

                return pgpKeyRing;
            }
            else if (ResourceStrings.a(881136808).Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator keyPairGenerator = GeneratorUtilities.GetKeyPairGenerator(ResourceStrings.a(881136808));

                // keySize picks the curve by range. Up to 256 gives P-256, 257 to 520 gives P-384,
                // and 521 and above gives P-521, so 300 and 384 both give P-384.
                SecureRandom secureRandom = new SecureRandom();

                // Default curve
                var curveOid = NistNamedCurves.GetOid("P-256");

                // Secp384r1
                if ((keySize > 256) && (keySize < 521))
                {
                    curveOid = NistNamedCurves.GetOid("P-384");
                }
                // Secp521r1
                else if (keySize >= 521)
                {
                    curveOid = NistNamedCurves.GetOid("P-521");
                }

                keyPairGenerator.Init(new ECKeyGenerationParameters(curveOid, secureRandom));

                PgpSignatureSubpacketGenerator hashgen = new PgpSignatureSubpacketGenerator();
                if (expirationAfterDays > 0)
                {
                    hashgen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }
                hashgen.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                if (symmetricKeyTypes.Length > 1)
                {
                    hashgen.SetPreferredSymmetricAlgorithms(false, symmetricKeyTypes);
                }
                if (hashTypes.Length > 1)
                {
                    hashgen.SetPreferredHashAlgorithms(false, hashTypes);
                }
                if (compressionAlgorithms.Length > 1)
                {
                    hashgen.SetPreferredCompressionAlgorithms(false, compressionAlgorithms);
                }

                hashgen.SetPrimaryUserId(false, true);
                PgpSignatureSubpacketVector packetVector = hashgen.Generate();

                AsymmetricCipherKeyPair pair = keyPairGenerator.GenerateKeyPair();

                // Distinct key pairs for the master key and the one used for encryption (subkey)
                AsymmetricCipherKeyPair encpair = keyPairGenerator.GenerateKeyPair();
                ECPrivateKeyParameters ecPrivT = (ECPrivateKeyParameters)encpair.Private;
                // The encryption subkey reuses encpair's public point and private scalar, wrapped
                // as ECDH private parameters.
                Org.BouncyCastle.Bcpg.ECDHPrivateKeyParameters ecdhPrivT = new Org.BouncyCastle.Bcpg.ECDHPrivateKeyParameters(
                            ResourceStrings.a(881136808),
                            ecPrivT.D,
                            ecPrivT.PublicKeyParamSet,
                            9, 10, new byte[0]);
                AsymmetricCipherKeyPair ecdhEncpair = new AsymmetricCipherKeyPair(encpair.Public, ecdhPrivT);
                PgpKeyPair kp = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, pair, DateTime.UtcNow);
                PgpKeyPair kpEncrypt = new PgpKeyPair(PublicKeyAlgorithmTag.EC, ecdhEncpair, DateTime.UtcNow);
                // One SecureRandom instance serves key generation and secret key protection in
                // this branch.
                PgpKeyRingGenerator pgpKeyRing = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, kp
                                                                         , userId, SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), true, packetVector, null, secureRandom);

                PgpSignatureSubpacketGenerator subhashgen = new PgpSignatureSubpacketGenerator();
                subhashgen.SetKeyFlags(false, KeyFlags.EncryptStorage | KeyFlags.EncryptComms);
                pgpKeyRing.AddSubKey(kpEncrypt, subhashgen.Generate(), null);

                return pgpKeyRing;
            }
            else
            {
                ThrowGenerateKeyPairException("key algorithm", keyAlgorithm, "key algorithm string");
            }

            // Not reached, because ThrowGenerateKeyPairException always throws. The return exists
            // because the language cannot see that.
            return null;
        }

        private void SaveEncrypted(Stream outStream, string password)
        {
            // true adds an integrity packet. The loader rejects keystores without one, so this
            // flag must stay on.
            PgpEncryptedDataGenerator generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);
            try
            {
                generator.AddMethod(password.ToCharArray());
                // With a buffer the output is written as partial-length packets of that size, so
                // the total length need not be known in advance.
                using (Stream encrStream = generator.Open(outStream, new byte[1024]))
                {
                    WriteLiteralData(encrStream, ResourceStrings.a(881137515), FileLastModified, GetPublicKeysData());
                    WriteLiteralData(encrStream, ResourceStrings.a(881137497), InstanceLastModified, GetSecretKeysData());
                }
            }
            catch (PgpException exc)
            {
                throw new IOException("IO Exception during key store save. See cause. " + exc);
            }
        }

        internal void UpdatePublicKeyRing(PgpPublicKeyRing keyRing)
        {
            bool updated = false;
            long keyId = keyRing.GetPublicKey().KeyId;
            PgpPublicKeyRing oldKeyRing = FindPublicKeyRing(keyId);
            if (oldKeyRing != null)
            {
                // Old user-id and hex entries are dropped first and re-added from the new ring at
                // the end. A user id removed from the ring therefore also disappears from the
                // lookups.
                RemoveKeyFromKeysInformationList(oldKeyRing);
            }

            // A fresh information object replaces the indexed one. Instances handed out earlier
            // keep referring to the previous rings.
            KeyPairInformation pki = new KeyPairInformation();
            if (publicKeyBundle.Contains(keyId))
            {
                updated = true;

                // Update
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, keyRing);
                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, keyRing);
                pki.SetPublicKeyRing(keyRing);
                keyPairIndex[keyRing.GetPublicKey().KeyId] = pki;
            }

            // Public key might not be in the public bundle BUT present in the secret bundle
            if (secretKeyBundle.Contains(keyId))
            {
                updated = true;

                PgpSecretKeyRing secretKeyRing = secretKeyBundle.GetSecretKeyRing(keyId);
                // The secret ring's public halves are swapped for the updated ones, so
                // certifications and trust written to the public ring are also present in the
                // secret ring.
                secretKeyRing = PgpSecretKeyRing.ReplacePublicKeys(secretKeyRing, keyRing);
                // Removal matches the master key id, which the rebuilt ring keeps, so the stored
                // ring is the one taken out.
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secretKeyRing);
                secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, secretKeyRing);

                pki.SetPublicKeyRing(keyRing);
                pki.SetSecretKeyRing(secretKeyRing);
                keyPairIndex[keyRing.GetPublicKey().KeyId] = pki;
            }

            if (!updated)
            {
                // Neither bundle holds the master key id, so nothing was stored. The indexes have
                // already lost the old entries at this point.
                throw new PgpException("PgpException : No public or secret key rings properly contain the specified KeyId");
            }

            // Registers the user ids and hex ids of the new ring and attaches it to the entry
            // created above.
            UpdateInformationForPublicKeyRing(keyRing);

            if (_autoSave)
            {
                Save();
            }
        }

        internal static string GetAlgorithmName(PublicKeyAlgorithmTag tag)
        {
            switch (tag)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                    return ResourceStrings.a(881136858);

                case PublicKeyAlgorithmTag.RsaEncrypt:
                    return ResourceStrings.a(881136858);

                case PublicKeyAlgorithmTag.RsaSign:
                    return ResourceStrings.a(881136858);

                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                    return ResourceStrings.a(881137544);

                // DSA and Diffie-Hellman share the ElGamal name, in line with ToKeyAlgorithm
                // mapping them to ELGAMAL.
                case PublicKeyAlgorithmTag.Dsa:
                    return ResourceStrings.a(881137544);

                case PublicKeyAlgorithmTag.EC:
                    return ResourceStrings.a(881136808);

                case PublicKeyAlgorithmTag.ECDsa:
                    return ResourceStrings.a(881136808);

                case PublicKeyAlgorithmTag.ElGamalGeneral:
                    return ResourceStrings.a(881137544);

                case PublicKeyAlgorithmTag.DiffieHellman:
                    return ResourceStrings.a(881137544);

                default:
                    return ResourceStrings.a(881137659);
            }
        }

        internal static KeyAlgorithm ToKeyAlgorithm(PublicKeyAlgorithmTag tag)
        {
            switch (tag)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.RsaSign:
                    return KeyAlgorithm.RSA;

                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.Dsa:
                    return KeyAlgorithm.ELGAMAL;

                case PublicKeyAlgorithmTag.EC:
                case PublicKeyAlgorithmTag.ECDsa:
                    return KeyAlgorithm.EC;

                case PublicKeyAlgorithmTag.ElGamalGeneral:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return KeyAlgorithm.ELGAMAL;

                default:
                    // Unlike GetAlgorithmName, which falls back to a default name, an unknown tag
                    // throws here.
                    throw new ArgumentException("Unkown algorithm tag: " + tag.ToString());
            }
        }

        internal static string JoinCompressionAlgorithms(CompressionAlgorithm[] compressionTypes)
        {
            var sb = new System.Text.StringBuilder();
            // Enum member names are joined by commas without spaces, so { ZIP, ZLIB } gives
            // "ZIP,ZLIB". An empty array gives an empty string, which CreateKeyRingGenerator reads
            // as no preference.
            for (int i = 0; i < compressionTypes.Length; i++)
            {
                sb.Append(compressionTypes[i].ToString());
                if (i < compressionTypes.Length - 1)
                {
                    sb.Append(',');
                }
            }
            return sb.ToString();
        }

        internal static string JoinHashAlgorithms(HashAlgorithm[] hashingAlgorithmTypes)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < hashingAlgorithmTypes.Length; i++)
            {
                sb.Append(hashingAlgorithmTypes[i].ToString());
                if (i < hashingAlgorithmTypes.Length - 1)
                {
                    sb.Append(',');
                }
            }
            return sb.ToString();
        }

        internal static string JoinCypherAlgorithms(CypherAlgorithm[] cipherTypes)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < cipherTypes.Length; i++)
            {
                sb.Append(cipherTypes[i].ToString());
                if (i < cipherTypes.Length - 1)
                {
                    sb.Append(',');
                }
            }
            return sb.ToString();
        }

        internal void AddSecretKeyRingToBundle(PgpSecretKeyRing ring)
        {
            // Changes only the bundle and leaves the indexes as they are. A master key id already
            // present is rejected by the library.
            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, ring);
        }

        /// <summary>
        /// Retrieves the first public key ring for the given userId.
        /// </summary>
        /// <param name="userId">The USER_ID of the public key to be retrieved. For example "Jane Doe jane.doe@mail.example".</param>
        /// <returns></returns>
        internal PgpPublicKeyRing FindPublicKeyRingByUserId(string userId)
        {
            ICollection publicKeyRings = FindPublicKeyRings(userId);
            // First match wins. Rings from the public bundle come before rings rebuilt from secret
            // keys.
            if (publicKeyRings.Count >= 1)
            {
                IEnumerator iterator = publicKeyRings.GetEnumerator();
                iterator.MoveNext();
                return (PgpPublicKeyRing)iterator.Current;
            }

            // Reached only when the hex lookup inside FindPublicKeyRings also failed. An unknown
            // id then surfaces as WrongPublicKeyException from GetPublicKeyRingOrThrow.
            if (_pgpPrintableHexRegularExpression.IsMatch(userId))
            {
                string keyIdHex = ToValidHexString(userId);
                return new PgpPublicKeyRing(GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex)));
            }

            throw new WrongPublicKeyException(ResourceStrings.a(881137603) + userId);
        }

        /// <summary>
        /// Returns the public key ring for the given key ID.
        /// </summary>
        /// <param name="keyId">The id of the public key ring</param>
        /// <returns></returns>
        internal PgpPublicKeyRing GetPublicKeyRingOrThrow(long keyId)
        {
            // Uses FindPublicKeyRing, so a key held only as a secret ring still yields a rebuilt
            // public ring instead of an exception.
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            if (publicKeyRing is null)
            {
                throw new WrongPublicKeyException(ResourceStrings.a(881135651) + keyId);
            }
            return publicKeyRing;
        }

        /// <summary>
        /// Retrieves all public key rings containing the given userId.
        /// </summary>
        /// <param name="userId">The USER_ID of the key</param>
        /// <returns></returns>
        internal ICollection FindPublicKeyRings(string userId)
        {
            try
            {
                // User ids are matched with PartialMatchUserIds in both bundles, so a substring
                // can pick up several rings.
                IList keyRings = PgpHelper.NewList();
                IList keyIdsFromUserPublicKeys = PgpHelper.NewList();

                // Filter from user public keys
                var userPublicKeys = publicKeyBundle.GetKeyRings(userId, PartialMatchUserIds).GetEnumerator();
                while (userPublicKeys.MoveNext())
                {
                    PgpPublicKeyRing ring = (PgpPublicKeyRing)userPublicKeys.Current;
                    keyIdsFromUserPublicKeys.Add(ring.GetPublicKey().KeyId);
                    keyRings.Add(ring);
                }

                // Filter from user secret keys in case regular public key has not been found
                var userSecretKeys = secretKeyBundle.GetKeyRings(userId, _enablePartialUserIdMatching).GetEnumerator();
                while (userSecretKeys.MoveNext())
                {
                    PgpSecretKeyRing ring = (PgpSecretKeyRing)userSecretKeys.Current;
                    // Secret rings already matched through the public bundle are skipped, so one
                    // key is not listed twice.
                    if (!keyIdsFromUserPublicKeys.Contains(ring.GetPublicKey().KeyId))
                    {
                        MemoryStream stream = new MemoryStream();
                        var keys = ring.GetSecretKeys().GetEnumerator();
                        while (keys.MoveNext())
                        {
                            PgpSecretKey key = (PgpSecretKey)keys.Current;
                            stream.Write(key.PublicKey.GetEncoded(), 0, key.PublicKey.GetEncoded().Length);
                        }

                        // This rebuilt ring is not a member of the public bundle. The delete
                        // methods check bundle membership and skip it.
                        keyRings.Add(new PgpPublicKeyRing(stream.ToArray()));
                    }
                }

                if (keyRings.Count == 0 && _pgpPrintableHexRegularExpression.IsMatch(userId))
                {
                    string keyIdHex = ToValidHexString(userId);
                    var keyRing = FindPublicKeyRing(GetKeyIdForKeyIdHex(keyIdHex));
                    if (keyRing != null)
                    {
                        keyRings.Add(keyRing);
                    }
                }
                return keyRings;
            }
            catch (IOException exc)
            {
                throw new InvalidOperationException("Problem while getting PgpPublicKeyRings! Exception: " + exc);
            }
            catch (PgpException exc)
            {
                throw new InvalidOperationException("Problem while getting PgpPublicKeyRings! Exception: " + exc);
            }
        }

        /// <summary>
        /// Returns the public key ring for the given key ID.
        /// </summary>
        /// <param name="keyId">The id of the public key ring</param>
        /// <returns>null if the key is not present</returns>
        internal PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            try
            {
                // Both bundle lookups search every key, so a subkey id also resolves to its ring.
                if (publicKeyBundle.GetPublicKey(keyId) != null)
                {
                    return publicKeyBundle.GetPublicKeyRing(keyId);
                }

                if (secretKeyBundle.GetSecretKey(keyId) != null)
                {
                    MemoryStream stream = new MemoryStream();
                    var keys = secretKeyBundle.GetSecretKeyRing(keyId).GetSecretKeys().GetEnumerator();
                    while (keys.MoveNext())
                    {
                        PgpSecretKey key = (PgpSecretKey)keys.Current;
                        stream.Write(key.PublicKey.GetEncoded(), 0, key.PublicKey.GetEncoded().Length);
                    }

                    // Rebuilt from the public halves of the secret ring. Callers get a ring that
                    // is not in the public bundle.
                    return new PgpPublicKeyRing(stream.ToArray());
                }

                // Null means neither bundle holds the id. Callers that need a ring go through
                // GetPublicKeyRingOrThrow.
                return null;
            }
            catch (IOException exc)
            {
                throw new InvalidOperationException("Problem while getting PgpPublicKeyRings! Exception: " + exc);
            }
            catch (PgpException exc)
            {
                throw new InvalidOperationException("Problem while getting PgpPublicKeyRings! Exception: " + exc);
            }
        }

        /// <summary>
        /// Retrieves the first secret key ring for the given userId as bytes.
        /// </summary>
        /// <param name="userId">The USER_ID of the secret key to be retrieved. For example "Jane Doe jane.doe@mail.example".</param>
        /// <returns></returns>
        public byte[] GetSecretKeysWithUserId(string userId)
        {
            return FindSecretKeyRing(userId).GetEncoded();
        }

        /// <summary>
        /// Retrieves the first secret key ring for the given userId.
        /// </summary>
        /// <param name="userId">The USER_ID of the private key to be retrieved. For example "Jane Doe jane.doe@mail.example".</param>
        /// <returns></returns>
        internal PgpSecretKeyRing FindSecretKeyRing(string userId)
        {
            ICollection secretKeyRings = GetSecretKeyRings(userId);
            if (secretKeyRings.Count >= 1)
            {
                IEnumerator iterator = secretKeyRings.GetEnumerator();
                iterator.MoveNext();
                return (PgpSecretKeyRing)iterator.Current;
            }
            else if (_pgpPrintableHexRegularExpression.IsMatch(userId))
            {
                var keyIdHex = ToValidHexString(userId);
                // An unknown hex id resolves to -1, and GetSecretKeyRingByKeyId then throws
                // WrongPrivateKeyException.
                return new PgpSecretKeyRing(GetSecretKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex)));
            }

            throw new WrongPrivateKeyException(ResourceStrings.a(881137603) + userId);
        }

        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            return GetSecretKeyRingByKeyId(keyId).GetEncoded();
        }

        internal PgpSecretKeyRing GetSecretKeyRingByKeyId(long keyId)
        {
            PgpSecretKeyRing secretKeyRing = GetPrivateKeyRingInternal(keyId);
            if (secretKeyRing is null)
            {
                throw new WrongPrivateKeyException(ResourceStrings.a(881135792) + keyId);
            }
            return secretKeyRing;
        }

        private ICollection GetSecretKeyRings(string userId)
        {
            // Returns a new list, so callers may replace secretKeyBundle while iterating over it.
            var keyRings = PgpHelper.NewList();
            var iterator = secretKeyBundle.GetKeyRings(userId, _enablePartialUserIdMatching).GetEnumerator();
            while (iterator.MoveNext())
            {
                PgpSecretKeyRing ring = (PgpSecretKeyRing)iterator.Current;
                keyRings.Add(ring);
            }

            if (keyRings.Count == 0 && _pgpPrintableHexRegularExpression.IsMatch(userId))
            {
                string keyIdHex = ToValidHexString(userId);
                var keyRing = GetPrivateKeyRingInternal(GetKeyIdForKeyIdHex(keyIdHex));
                if (keyRing != null)
                {
                    keyRings.Add(keyRing);
                }
            }

            return keyRings;
        }

        /// <summary>
        /// Returns the secret key ring for the given key ID.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        private PgpSecretKeyRing GetPrivateKeyRingInternal(long keyId)
        {
            try
            {
                // Returns null when no ring holds the id. Only library errors become
                // WrongPrivateKeyException, which several callers treat as not found.
                return secretKeyBundle.GetSecretKeyRing(keyId);
            }
            catch (PgpException exc)
            {
                throw new WrongPrivateKeyException(exc.Message, exc);
            }
        }

        /// <summary>
        /// Adds a key pair to a the key ring. This method should be used ONLY internally and with caution.
        /// </summary>
        /// <param name="keyRingGenerator">The key ring generator object</param>
        /// <param name="publicKeyPair">The pair of public key to be injected</param>
        /// <param name="secretKeyPair">The pair of secret key to be injected</param>
        private void InsertPublicKeyPairToKeyRingGenerator(PgpKeyRingGenerator keyRingGenerator, PgpKeyPair publicKeyPair, PgpKeyPair secretKeyPair)
        {
            PgpSignatureSubpacketGenerator hashingGenerator = new PgpSignatureSubpacketGenerator();
            hashingGenerator.SetKeyFlags(false, KeyFlags.SignData);

            PgpSignatureGenerator signatureGenerator = null;
            signatureGenerator = new PgpSignatureGenerator(publicKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
            signatureGenerator.InitSign(PgpSignature.PrimaryKeyBinding, publicKeyPair.PrivateKey);
            hashingGenerator.SetEmbeddedSignature(false, signatureGenerator.GenerateCertification(secretKeyPair.PublicKey, publicKeyPair.PublicKey));
            keyRingGenerator.AddSubKey(publicKeyPair, hashingGenerator.Generate(), null);
        }

        private void InsertPublicKeyPairToKeyRingGenerator(PgpKeyRingGenerator keyRingGenerator, PgpKeyPair keyPair)
        {
            PgpSignatureSubpacketGenerator hashingGenerator = new PgpSignatureSubpacketGenerator();
            hashingGenerator.SetKeyFlags(false, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);

            keyRingGenerator.AddSubKey(keyPair, hashingGenerator.Generate(), null);
        }

        /// <summary>
        /// Imports all key rings (both public and secret)
        /// </summary>
        /// <param name="keyRingStream"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        /// <exception cref="IOException">If an IO exception occurred</exception>
        internal KeyPairInformation[] ImportKeysFromStream(Stream keyRingStream, string password)
        {
            IDictionary keyRings = PgpHelper.NewDictionary();
            bool endOfStream = false;
            try
            {
                keyRingStream = PgpHelper.NormalizeArmor(keyRingStream);

                Stream decoderStream = PgpUtilities.GetDecoderStream(keyRingStream);
                //If the stream is ARMORED
                if (decoderStream is ArmoredInputStream)
                {
                    ArmoredInputStream armoredInputStream = (ArmoredInputStream)decoderStream;
                    // Search until the stream gets empty
                    while (!armoredInputStream.IsEndOfStream())
                    {
                        //Import them all individually
                        KeyPairInformation[] importedKeyringList = ImportKeyRingObjects(armoredInputStream, password, out endOfStream);
                        foreach (KeyPairInformation keyRing in importedKeyringList)
                        {
                            // Keyed by master key id, so a key seen both as a public and as a
                            // secret ring is returned once.
                            keyRings[keyRing.KeyId] = keyRing;
                        }

                        // A parse error inside ImportKeyRingObjects ends the whole import, and
                        // later armor blocks are not read.
                        if (endOfStream)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    KeyPairInformation[] importedKeyringList = ImportKeyRingObjects(decoderStream, password, out endOfStream);
                    foreach (KeyPairInformation keyRing in importedKeyringList)
                    {
                        keyRings[keyRing.KeyId] = keyRing;
                    }
                }
            }
            catch (IOException exc)
            {
                throw exc;
            }
            // One save for the whole stream, after all blocks. An exception above skips it,
            // although rings imported before it stay in memory.
            if (_autoSave)
            {
                Save();
            }
            return PgpHelper.CollectionToArray<KeyPairInformation>(keyRings.Values);
        }

        private IList LoadAllKeysFromStream(Stream publicKeyStream, string password)
        {
            IList allKeys = PgpHelper.NewList();

            bool endOfStream = false;

            Stream decoderStream = PgpUtilities.GetDecoderStream(publicKeyStream);
            //If the stream is ARMORED
            if (decoderStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredInputStream = (ArmoredInputStream)decoderStream;
                // Search until the stream gets empty
                while (!armoredInputStream.IsEndOfStream())
                {
                    // Armored keys can encapsulate as few or as many keys as the user wants to make them
                    IList rings = ReadKeyRingObjects(armoredInputStream, password, out endOfStream);
                    foreach (object item in rings)
                    {
                        allKeys.Add(item);
                    }

                    if (endOfStream)
                    {
                        break;
                    }
                }
            }
            else
            {
                allKeys = ReadKeyRingObjects(decoderStream, password, out endOfStream);
            }

            return allKeys;
        }

        /// <summary>
        /// Updates the public key information cache. The public information is populated to both public and secret key ring queries.
        /// </summary>
        /// <param name="keyRing">The key ring with the new public key information</param>
        /// <returns>The key pair information which was either retrieved or newly created</returns>
        private KeyPairInformation UpdateInformationForPublicKeyRing(PgpPublicKeyRing keyRing)
        {
            PgpPublicKey pk = keyRing.GetPublicKey();
            // The index is keyed by the master key id. An existing entry is reused and its public
            // ring replaced.
            KeyPairInformation pki = (KeyPairInformation)keyPairIndex[keyRing.GetPublicKey().KeyId];
            if (pki is null)
            {
                pki = new KeyPairInformation();
                keyPairIndex.Add(keyRing.GetPublicKey().KeyId, pki);
            }
            pki.SetPublicKeyRing(keyRing);

            IEnumerator keys = keyRing.GetPublicKeys().GetEnumerator();
            while (keys.MoveNext())
            {
                pk = (PgpPublicKey)keys.Current;
                // Every key of the ring is registered, so the hex index also maps subkey ids. User
                // ids are taken from whichever keys carry them.
                var keysForUserId = pk.GetUserIds();
                foreach (string userId in keysForUserId)
                {
                    if (_usersKeys[userId] is null)
                    {
                        IList list = PgpHelper.NewList();
                        list.Add(pk.KeyId);
                        _usersKeys.Add(userId, list);
                    }
                    else
                    {
                        IList list = (IList)_usersKeys[userId];
                        // Ids already listed are not added again, so re-importing the same ring
                        // leaves the lists unchanged.
                        if (!list.Contains(pk.KeyId))
                        {
                            list.Add(pk.KeyId);
                        }
                    }
                }
                // The hex text comes from KeyPairInformation.KeyIdToHex and must match how lookups
                // build their keys.
                String keyIdHex = KeyPairInformation.KeyIdToHex(pk.KeyId);
                if (_hexadecimalKeys[keyIdHex] is null)
                {
                    IList list = PgpHelper.NewList();
                    list.Add(pk.KeyId);
                    _hexadecimalKeys.Add(keyIdHex, list);
                }
                else
                {
                    IList list = (IList)_hexadecimalKeys[keyIdHex];
                    if (!list.Contains(pk.KeyId))
                    {
                        list.Add(pk.KeyId);
                    }
                }
            }
            return pki;
        }

        private void RemoveKeyFromKeysInformationList(PgpPublicKey publicKey)
        {
            IList list;
            foreach (string userId in publicKey.GetUserIds())
            {
                list = (IList)_usersKeys[userId];
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if ((long)list[i] == publicKey.KeyId)
                        {
                            list.RemoveAt(i);
                            // Steps back after RemoveAt so the element shifted into slot i is
                            // examined too. Every copy of the id is removed.
                            i--;
                        }

                        // An emptied list is dropped together with its user id. This keeps the
                        // lists read by GetKeyIdForUserId non-empty, so values[0] always exists.
                        if (list.Count == 0)
                        {
                            _usersKeys.Remove(userId);
                        }
                    }
                }
            }

            IList hexList;
            String keyIdHex = KeyPairInformation.KeyIdToHex(publicKey.KeyId);
            hexList = (IList)_hexadecimalKeys[(keyIdHex)];

            if (hexList != null)
            {
                for (int i = 0; i < hexList.Count; i++)
                {
                    if ((long)hexList[i] == publicKey.KeyId)
                    {
                        hexList.RemoveAt(i);
                        i--;
                    }
                    if (hexList.Count == 0)
                    {
                        _hexadecimalKeys.Remove(keyIdHex);
                    }
                }
            }
        }

        private void RemoveKeyFromKeysInformationList(PgpPublicKeyRing publicKeyRing)
        {
            keyPairIndex.Remove(publicKeyRing.GetPublicKey().KeyId);
            IEnumerator it = publicKeyRing.GetPublicKeys().GetEnumerator();
            while (it.MoveNext())
            {
                PgpPublicKey key = (PgpPublicKey)it.Current;
                RemoveKeyFromKeysInformationList(key);
            }
        }

        private void RemoveKeyFromKeysInformationList(PgpSecretKeyRing privateKeyRing)
        {
            bool found = false;
            IEnumerator it = privateKeyRing.GetSecretKeys().GetEnumerator();
            while (it.MoveNext())
            {
                PgpSecretKey privateKey = (PgpSecretKey)it.Current;
                // A key whose id is still in the public bundle keeps its user-id and hex entries,
                // which now serve the public ring.
                if (!publicKeyBundle.Contains(privateKey.KeyId))
                {
                    found = true;
                    // Probably it is a secret key only, the corresponding public key is not stored
                    RemoveKeyFromKeysInformationList(privateKey.PublicKey);
                }
            }

            // If any key of the ring had no public counterpart, the whole index entry goes.
            // Otherwise the entry stays for the public ring and only loses its secret ring.
            if (found)
            {
                keyPairIndex.Remove(privateKeyRing.GetPublicKey().KeyId);
            }
            else
            {
                KeyPairInformation pki = (KeyPairInformation)keyPairIndex[privateKeyRing.GetPublicKey().KeyId];
                pki.SetSecretKeyRing(null);
            }
        }

        internal void ReloadIndexes()
        {
            // Invalidate cache collections information
            keyPairIndex.Clear();
            _hexadecimalKeys.Clear();
            _usersKeys.Clear();

            // Index the public key rings
            foreach (PgpPublicKeyRing publicKeyRing in publicKeyBundle.GetKeyRings())
            {
                // Public rings are indexed first, so a secret ring with a public counterpart
                // attaches to that entry below.
                UpdateInformationForPublicKeyRing(publicKeyRing);
            }

            // Parse the secret key ring bundle
            IEnumerator privateKeyOwner = secretKeyBundle.GetKeyRings().GetEnumerator();
            while (privateKeyOwner.MoveNext())
            {
                PgpSecretKeyRing currentPrivateKeyRing = (PgpSecretKeyRing)privateKeyOwner.Current;
                KeyPairInformation currentSink = null;

                if (!keyPairIndex.Contains(currentPrivateKeyRing.GetPublicKey().KeyId)) // No public information was initialized for this key ring, probably it is secret key only
                {
                    // Collect public keys from secret key and write in unique memory
                    IList publicKeysInSecretKeyRing = PgpHelper.NewList();

                    IEnumerator secretKeysInUserIDKeyRing = currentPrivateKeyRing.GetSecretKeys().GetEnumerator();
                    while (secretKeysInUserIDKeyRing.MoveNext())
                    {
                        PgpSecretKey keyFromRing = (PgpSecretKey)secretKeysInUserIDKeyRing.Current;
                        if (keyFromRing.PublicKey != null)
                        {
                            publicKeysInSecretKeyRing.Add(keyFromRing.PublicKey);
                        }
                    }

                    // Write all these public keys' data into a stream
                    MemoryStream mStream = new MemoryStream();
                    foreach (PgpPublicKey keys in publicKeysInSecretKeyRing)
                    {
                        try
                        {
                            keys.Encode(mStream);
                        }
                        catch (IOException exp)
                        {
                            throw new PGPException(exp.Message, exp);
                        }
                    }

                    PgpPublicKeyRing singlePublicKeyRingOfTheSecretKeyRing = null;
                    try
                    {
                        // The public halves of the secret keys are re-encoded into one stream and
                        // parsed as a ring. This ring is only indexed and is never added to the
                        // public bundle.
                        singlePublicKeyRingOfTheSecretKeyRing = new PgpPublicKeyRing(mStream.ToArray());
                    }
                    catch (IOException exp)
                    {
                        throw new PGPException(exp.Message, exp);
                    }

                    currentSink = new KeyPairInformation();
                    currentSink.SetPublicKeyRing(singlePublicKeyRingOfTheSecretKeyRing);
                    keyPairIndex.Add(currentPrivateKeyRing.GetPublicKey().KeyId, currentSink);

                    // Finds the entry just added and only registers its user ids and hex ids.
                    UpdateInformationForPublicKeyRing(singlePublicKeyRingOfTheSecretKeyRing);
                }
                else
                {
                    currentSink = (KeyPairInformation)keyPairIndex[(currentPrivateKeyRing.GetPublicKey().KeyId)];
                }

                // Both branches end with the secret ring attached, so every secret ring has an
                // index entry after a reload.
                currentSink.SetSecretKeyRing(currentPrivateKeyRing);
            }
        }

        internal IList ReadKeyRingObjects(Stream inputStream, string password, out bool endOfStream)
        {
            endOfStream = false;
            // This method only collects rings and changes nothing in the store. A wrong password
            // on any secret ring discards everything read.
            IList keyRingsList = PgpHelper.NewList();
            object objFromStream;

            try
            {
                PacketReader packetReader = new PacketReader(inputStream);
                packetReader.a(true);
                objFromStream = packetReader.gu();

                while (objFromStream != null)
                {
                    if (objFromStream is PgpPublicKeyRing)
                    {
                        keyRingsList.Add(objFromStream);
                    }
                    else if (objFromStream is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing ring = (PgpSecretKeyRing)objFromStream;
                        if (password is null || CheckSecretKeyRingPassword(ring, password.ToCharArray()))
                        {
                            keyRingsList.Add(objFromStream);
                        }
                        else
                        {
                            throw new WrongPasswordException(ResourceStrings.a(881135760));
                        }
                    }
                    else if (!(objFromStream is PgpExperimental))
                    {
                        throw new PgpException("Unknown object type - couldn't load all PGPKeyRings. Object class : " + objFromStream.GetType().FullName);
                    }

                    // Read the new object from the stream
                    objFromStream = packetReader.gu();
                }
            }
            catch (KeyRingParseException)
            {
                // Treated as the end of input. Whatever was collected so far is returned.
                endOfStream = true;
            }

            return keyRingsList;
        }

        internal KeyPairInformation[] ImportKeyRingObjects(Stream inputStream, string password, out bool endOfStream)
        {
            endOfStream = false;
            IList keyRingsList = PgpHelper.NewList();
            PacketReader packetReader = new PacketReader(inputStream);
            packetReader.a(true);
            // The store changes as each object is read, so an exception part way through leaves
            // earlier rings imported.
            try
            {
                object objFromStream = packetReader.gu();

                // Parse the keystore
                while (objFromStream != null)
                {
                    if (objFromStream is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)objFromStream;

                        // Prevent exception if the public key ring is already present
                        if (publicKeyBundle.Contains(publicKeyRing.GetPublicKey().KeyId))
                        {
                            publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, publicKeyRing);
                        }
                        publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, publicKeyRing);

                        UpdateInformationForPublicKeyRing(publicKeyRing);

                        KeyPairInformation currentSink = new KeyPairInformation();
                        if (keyPairIndex.Contains(publicKeyRing.GetPublicKey().KeyId))
                        {
                            currentSink = (KeyPairInformation)keyPairIndex[(publicKeyRing.GetPublicKey().KeyId)];
                            currentSink.SetPublicKeyRing(publicKeyRing);
                        }
                        else
                        {
                            currentSink.SetPublicKeyRing(publicKeyRing);
                            keyPairIndex.Add(publicKeyRing.GetPublicKey().KeyId, currentSink);
                        }
                        keyRingsList.Add(currentSink);
                    }
                    else if (objFromStream is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing ring = (PgpSecretKeyRing)objFromStream;
                        if (password is null || CheckSecretKeyRingPassword(ring, password.ToCharArray()))
                        {
                            if (secretKeyBundle.Contains(ring.GetPublicKey().KeyId))
                            {
                                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, ring);
                            }
                            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, ring);
                            MemoryStream publicKeysStream = new MemoryStream();
                            foreach (PgpSecretKey secretKey in ring.GetSecretKeys())
                            {
                                byte[] publicKeyData = secretKey.PublicKey.GetEncoded();
                                publicKeysStream.Write(publicKeyData, 0, publicKeyData.Length);
                            }
                            PgpPublicKeyRing publicKeyRing = new PgpPublicKeyRing(publicKeysStream.ToArray());
                            // An existing public ring is kept. Only a missing one is filled in
                            // from the secret ring's public halves.
                            if (!publicKeyBundle.Contains(ring.GetPublicKey().KeyId))
                            {
                                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, publicKeyRing);
                                UpdateInformationForPublicKeyRing(publicKeyRing);
                            }

                            KeyPairInformation currentSink = (KeyPairInformation)keyPairIndex[(ring.GetPublicKey().KeyId)];
                            if (currentSink is null)
                            {
                                currentSink = new KeyPairInformation();
                                currentSink.SetPublicKeyRing(publicKeyRing);
                                keyPairIndex.Add(ring.GetPublicKey().KeyId, currentSink);
                            }
                            currentSink.SetSecretKeyRing(ring);

                            keyRingsList.Add(currentSink);
                        }
                        else
                        {
                            throw new WrongPasswordException(ResourceStrings.a(881135760));
                        }
                    }
                    else if (!(objFromStream is PgpExperimental))
                    {
                        // PgpExperimental objects are skipped. Any other unexpected object aborts
                        // the import.
                        throw new PgpException("Unknown object type - couldn't load all PGPKeyRings. Object class : " + objFromStream.GetType().FullName);
                    }

                    // Read the next object from the stream
                    objFromStream = packetReader.gu();
                }
            }
            catch (KeyRingParseException)
            {
                // A KeyRingParseException is taken as the end of this input, not as an error.
                // Rings read so far are kept and the caller stops reading.
                endOfStream = true;
            }

            return PgpHelper.ListToArray<KeyPairInformation>(keyRingsList);
        }

        internal bool CheckSecretKeyRingPassword(PgpSecretKeyRing secretKeyRing, char[] password)
        {
            int countSuccessful = 0;
            // One key that unlocks is enough, so a ring whose subkeys use another password still
            // passes. Any exception counts as a failed key, not just a wrong password.
            foreach (PgpSecretKey secretKey in secretKeyRing.GetSecretKeys())
            {
                try
                {
                    secretKey.ExtractPrivateKey(password);
                    countSuccessful++;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return (countSuccessful != 0);
        }

        private static void ThrowGenerateKeyPairException(string varName, string varValue, string varSpecificationName)
        {
            throw new ArgumentException("Unexpected " + varName + " '" + varValue + "' while generating key pair, please read the specification about " + varSpecificationName);
        }

        internal byte[] ReadLiteralData(PgpLiteralData literalData)
        {
            // Reads the whole literal body into memory.
            return Streams.ReadAll(literalData.GetInputStream());
        }

        internal void WriteLiteralData(Stream outStream, string fileName, DateTime fileDate, byte[] data)
        {
            // Writes the data into stream
            PgpLiteralDataGenerator generator = new PgpLiteralDataGenerator();
            // The exact length is passed, so the packet has a definite length. Closing only the
            // literal stream ends this packet and leaves outStream open for the next one, which
            // SaveToStream and SaveEncrypted both need for their second packet.
            Stream contentOutStream = generator.Open(outStream, PgpLiteralData.Binary, fileName, data.Length, fileDate);
            contentOutStream.Write(data, 0, data.Length);
            contentOutStream.Close();
        }

        private string ToValidHexString(string userId)
        {
            // Drops the first two characters when the text starts with the prefix string, ignoring
            // case, then upper-cases the rest.
            string hexId = userId.StartsWith(ResourceStrings.a(881135884), StringComparison.OrdinalIgnoreCase) ? userId.Substring(2) : userId;
            return hexId.ToUpper();
        }
    }
}
