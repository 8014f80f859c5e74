using System;
using System.IO;
using System.Collections;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Encoders;

using System.Text.RegularExpressions;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Represents a OpenPGP KeyStore supporting RSA and DSA keys. The KeyStore can be kept in memory or on disk. 
	/// The KeyStore can be operated in a mode where it automatically saves all changes to the disk.
	/// </summary>
	public partial class KeyStore
    {
        public const string ELGAMAL = "ELGAMAL";
        public const string DSA = "DSA";
        public const string RSA = "RSA";
        public const string EC = "EC";

        #region Variables

        private static readonly string AsciiVersionMethodName = StringTable.ec(-543275334);
        private static readonly string AsciiCommentHeaderPrefix = StringTable.ec(-543275372);
        private static readonly string AsciiVersionHeaderPrefix = StringTable.ec(-543275356);
        private static readonly string AsciiVersionHeaderName = StringTable.ec(-543273090);
        private static readonly string AsciiCommentHeaderName = StringTable.ec(-543273204);
        private static readonly string ImportPublicKeyParameterName = StringTable.ec(-543275714);
        private static readonly string ImportPublicKeyMessage = StringTable.ec(-543275733);
        private static readonly string ImportPrivateKeyBadParameterName = StringTable.ec(-543275773);
        private static readonly string ImportPrivateKeyMessageFormat = StringTable.ec(-543275768);
        private static readonly string PublicKeyAddedEventMessageFormat = StringTable.ec(-543275673);
        private static readonly string ImportPublicKeyExceptionMessage = StringTable.ec(-543275711);
        private static readonly string PrivateKeyAddedEventMessageFormat = StringTable.ec(-543275877);
        private static readonly string ImportPrivateKeyBadPasswordMessage = StringTable.ec(-543275788);
        private static readonly string ImportPrivateKeyBadDataMessage = StringTable.ec(-543275826);
        private static readonly string ImportKeyRingMessageFormat = StringTable.ec(-543276032);

        private string asciiVersion = string.Empty;
        private string asciiComment;
        private string fileName = string.Empty;
        private string password = string.Empty;
        private bool inMemory = false;
        private bool autoSave = true;
        private bool backupOnSave = true;
        private bool partialMatchUserIds = true;
        private bool caseSensitiveMatchUserIds = true;
        private byte maxTrustDepth = 3;
        private byte marginalsNeeded = 3;
        private bool useUtcDate = true;
        private DateTime ringBundleLastModified;
        private DateTime secKeyRingLastModified;
        private CypherAlgorithm keyEncryptionCipher = CypherAlgorithm.CAST5;
        private bool hasUnsavedChanges;

        private IDictionary userIdsCache = PgpHelper.cq();
        private IDictionary keyIdHexesCache = PgpHelper.cq();
        private IDictionary fingerprintCache = PgpHelper.cq();
        internal IDictionary keyPairInfos = PgpHelper.cq();
        /// <summary>
        /// The bundles are replaced, not changed in place: every add or remove returns a new
        /// bundle, which is assigned back to this field.
        /// </summary>
        internal PgpPublicKeyRingBundle PublicKeyBundle = new PgpPublicKeyRingBundle((IEnumerable)PgpHelper.cr());
        internal PgpSecretKeyRingBundle SecretKeyBundle = new PgpSecretKeyRingBundle((IEnumerable)PgpHelper.cr());
        private bool forceUse2048BitsDSA;
        public bool treatPrivateKeysAsTrusted;
        #endregion

        public KeyStore() : base()
        {
            this.inMemory = true;
            MemoryStream ms = new MemoryStream();
            ArmoredOutputStream aos = new ArmoredOutputStream(ms);
            // This armored stream is only used to obtain the default version text. Nothing is ever
            // written to it.
            asciiVersion = (string)ArmorHeaders.cn(aos, AsciiVersionMethodName);
        }

        /// <summary>
        /// Constructs the keystore from file that will be read or created if the file doesn't exist.
        /// </summary>
        /// <param name="keystoreFileName">The path to the keystore file.</param>
        /// <param name="keystorePassword">The password used for the store. 
        /// Use <see langword="null"/> or empty string for no password.</param>
        public KeyStore(string keystoreFileName, string keystorePassword)
            : this()
        {
            // The parameterless constructor runs first and sets the default version text. This
            // line then marks the store as file-backed.
            this.inMemory = false;
            this.RaiseLogFormat("FILE CONSTRUCTOR", keystoreFileName);
            FileInfo fi = new FileInfo(keystoreFileName);
            // The full path is stored, so later saves go to the same file even if the working
            // directory changes.
            this.fileName = fi.FullName;
            // A null password is treated the same as an empty one.
            if (keystorePassword == null)
            {
                keystorePassword = string.Empty;
            }
            this.password = keystorePassword;
            // A missing or zero-length file starts an empty store and is saved at once. The file
            // therefore exists when the constructor returns.
            if (!fi.Exists || fi.Length == 0L)
            {
                // Both timestamps start at the same local time for a new store.
                this.ringBundleLastModified = secKeyRingLastModified = DateTime.Now;
                SaveIfChanged(true);
                return;
            }
            using (Stream stream = File.OpenRead(keystoreFileName))
            {
                // The lookup caches are built from the loaded bundles, so reading must finish
                // before the indexes are rebuilt.
                ReadProtectedStream(stream, keystorePassword);
                RebuildIndexes();
            }
        }

        private static Regex regexPrefixingPathern = new Regex(StringTable.ec(-543275556));

        #region Events

        public event SaveHandler OnSave;
        public event KeyNotFoundHandler OnKeyNotFound;
        public event EventHandler<LogEventArgs> LogMessageEvent;
        #endregion

        #region Event Calls

        public bool PartialMatchUserIds
        {
            get { return partialMatchUserIds; }
            set { partialMatchUserIds = value; }
        }

        /// <summary>
        /// Gets or sets the cypher algorithm to use for Key Encryption Cipher. This cipher is NOT used to encrypt data but
        /// to encrypt the secret keys within the KeyStore. For compatibility with other software
        /// developers are advised not to modify this value as it is a de-facto standard that
        /// this parameter is always CAST5 for secret keys exported both by GnuPG and Pgp.Com.
        /// </summary>
        public CypherAlgorithm KEKCypher
        {
            get { return keyEncryptionCipher; }
            set { keyEncryptionCipher = value; }
        }

        /// <summary>
        /// Gets or sets how this <see cref="KeyStore"/> class should handle general DSA keys not marked as Type 11 when performing signing operation. If set to <see langword="true"/> then
        /// DSA keys that are not marked with Type 11 and are 2048 or 3072 bits long will be treated as 2048 bit DSA keys, so SHA256 hashing will be used.
        /// </summary>
        public bool Force2048bitDSA
        {
            get { return forceUse2048BitsDSA; }
            set { forceUse2048BitsDSA = value; }
        }

        public bool CaseSensitiveMatchUserIds
        {
            get { return caseSensitiveMatchUserIds; }
            set { caseSensitiveMatchUserIds = value; }
        }
        
        public bool TreatPrivateKeysAsUltimatelyTrusted
        {
            get { return treatPrivateKeysAsTrusted; }
            set { treatPrivateKeysAsTrusted = value; }
        }

        public byte MaxTrustDepth
        {
            get { return maxTrustDepth; }
            set { maxTrustDepth = value; }
        }

        public byte MarginalsNeeded
        {
            get { return marginalsNeeded; }
            set { marginalsNeeded = value; }
        }

        public bool UseUtcDate
        {
            get { return useUtcDate; }
            set { useUtcDate = value; }
        }

        public string AsciiCommentHeader
        {
            // The getter adds the prefix and the setter stores the raw value. Setting X and then
            // reading gives the prefix followed by X. A null comment reads as the prefix alone.
            get { return AsciiCommentHeaderPrefix + asciiComment; }
            set { this.asciiComment = value; }
        }

        public string AsciiVersionHeader
        {
            get { return AsciiVersionHeaderPrefix + asciiVersion; }
            // The getter adds the prefix and the setter stores the raw value, so a value read back
            // from here includes the prefix once.
            set { this.asciiVersion = value; }
        }

        internal void ApplyArmorHeaders(Stream stream)
        {
            // Headers apply only to armored output. Binary streams are left as they are. The
            // version header is always set, and the comment header only when the comment is
            // non-empty.
            if (stream is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)stream).SetHeader(AsciiVersionHeaderName, asciiVersion);
                if (!string.IsNullOrEmpty(asciiComment))
                {
                    ((ArmoredOutputStream)stream).SetHeader(AsciiCommentHeaderName, this.asciiComment);
                }
            }
        }
        
        internal static void ApplyArmorHeaders(Stream stream, string ioutAsciiOutputStreamVersion, string ioutAsciiOutputStreamComment)
        {
            // This is the same rule as the instance method, but the values come from the caller.
            // Static exports use it because they have no store to take headers from.
            if (stream is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)stream).SetHeader(AsciiVersionHeaderName, ioutAsciiOutputStreamVersion);
                if (!string.IsNullOrEmpty(ioutAsciiOutputStreamComment))
                {
                    ((ArmoredOutputStream)stream).SetHeader(AsciiCommentHeaderName, ioutAsciiOutputStreamComment);
                }
            }
        }

        #region Factory methods

        /// <summary>
        /// Factory method that creates a "in-memory" keystore. All changes to that keystore will be lost upon closing
        /// of the application.
        /// </summary>
        /// <returns></returns>
        public static KeyStore OpenInMemory()
        {
            return new KeyStore();
        }

        /// <summary>
        /// Factory method that creates or opens the keystore from file. The keystore file usually has *.gpg extension.
        /// </summary>
        /// <param name="keystoreFile">The keystore file name. The file doesn't have to exist, it will be created
        /// by the time the <see langword="new KeyStore(String , String)"/> method ends.</param>
        /// <param name="keystorePassword">Password used to encrypt the keystore.</param>
        /// <returns></returns>
        public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
        {
            return new KeyStore(keystoreFile, keystorePassword);
        }
        
        #endregion

        /// <summary>
        /// Removes all keys from the keystore.
        /// </summary>
        public void Purge()
        {
            // The caches, the bundles and the key info entries are all reset together, so no
            // lookup can still find a removed key.
            this.keyIdHexesCache.Clear();
            this.fingerprintCache.Clear();
            this.userIdsCache.Clear();
            this.PublicKeyBundle = new PgpPublicKeyRingBundle((IEnumerable)PgpHelper.cr());
            this.SecretKeyBundle = new PgpSecretKeyRingBundle((IEnumerable)PgpHelper.cr());
            this.keyPairInfos.Clear();
            this.SaveIfChanged(false);
        }

        /// <summary>
        /// Returns all the keys currently in the keystore. If the key ring is empty an empty array is returned.
        /// </summary>
        /// <returns></returns>
        public KeyPairInformation[] GetKeys()
        {
            IList key = PgpHelper.cp(this.keyPairInfos.Values);
            return PgpHelper.cr<KeyPairInformation>(key);
        }

        /// <summary>
        /// Returns all keys from the key ring for that <paramref name="userId"/>. If no matching keys are found, an array of zero length will be returned.
        /// </summary>
        /// <param name="userId"> a string part of user id or fingerprint or user attribute to match</param>
        /// <returns>all keys matching the user id</returns>
        public KeyPairInformation[] GetKeys(string userId)
        {
            IList keys = PgpHelper.cr();
            ICollection rings = FindPublicKeyRings(userId);
            foreach (PgpPublicKeyRing publicKeyRing in rings)
            {
                // Entries are keyed by the key id of each ring's master key.
                keys.Add(this.keyPairInfos[publicKeyRing.GetPublicKey().KeyId]);
            }
            return PgpHelper.cr<KeyPairInformation>(keys);
        }

        /// <summary>
        /// Gets an array of information about the known designated revokers for a given key id.
        /// </summary>
        /// <param name="keyId">The key id in form of decimal <see langword="long"/> value</param>
        /// <returns>An array of <see cref="KeyPairInformation"/> values.</returns>
        public KeyPairInformation[] GetKnownDesignatedRevokers(long keyId)
        {
            PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);
            return GetKnownDesignatedRevokers(pkr);
        }

        /// <summary>
        /// Gets an array of information about the known designated revokers for a given user id.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownDesignatedRevokers(string userId)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            return GetKnownDesignatedRevokers(publicKeyRing);
        }

        private KeyPairInformation[] GetKnownDesignatedRevokers(PgpPublicKeyRing publicKeyRing)
        {
            IList revokers = PgpHelper.cr();
            // Only the hashed subpackets of direct-key signatures are searched. Unhashed
            // subpackets and other signature types never add a revoker, and revokers whose keys
            // are not in this store are left out.
            foreach (PgpPublicKey publicKey in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature signature in publicKey.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket subpacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        byte[] subpacketData = subpacket.GetData();
                        // The revocation key subpacket is one class byte, one algorithm byte, then
                        // the fingerprint, so the first two bytes are skipped. A 22-byte payload
                        // leaves 20 bytes, which become 40 hex characters. The lookup only finds a
                        // key when the cache keys use the same hex text form that is built here.
                        string keyData = PgpHelper.cr(Hex.Encode(subpacketData, 2, subpacketData.Length - 2));
                        if (this.fingerprintCache.Contains(keyData))
                        {
                            revokers.Add(this.keyPairInfos[this.fingerprintCache[keyData]]);
                        }
                    }
                }
            }
            return PgpHelper.cr<KeyPairInformation>(revokers);
        }

        /// <summary>
        /// Returns all known ADK keys for a user Id.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownAdkKeys(string userId)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            return GetKnownAdkKeys(publicKeyRing);
        }

        /// <summary>
        /// Returns all known ADK keys for a given key ID.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownAdkKeys(long keyId)
        {
            PgpPublicKeyRing publicKeyRing = GetPublicKeyRingById(keyId);
            return GetKnownAdkKeys(publicKeyRing);
        }

        private KeyPairInformation[] GetKnownAdkKeys(PgpPublicKeyRing publicKeyRing)
        {
            byte[] data;
            IList ret = PgpHelper.cr();
            PgpPublicKey masterKey = publicKeyRing.GetPublicKey();

            foreach (PgpPublicKey publicKey in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature signature in publicKey.GetSignatures())
                {
                    // Signatures can lack hashed subpackets, and the null check keeps such
                    // signatures from stopping the scan.
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket subpacket in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            data = subpacket.GetData();
                            // Only subpackets in signatures made by the master key count, and only
                            // when the first two payload bytes are 128 and 17. The remaining bytes
                            // are matched as a fingerprint in hex, in the same way as the revoker
                            // lookup. Entries whose fingerprint is not in the store are skipped.
                            if (signature.KeyId == masterKey.KeyId && data[0] == 128 && data[1] == 17)
                            {
                                string fingerprint = PgpHelper.cr(Hex.Encode(data, 2, data.Length - 2));
                                if (this.fingerprintCache.Contains(fingerprint))
                                {
                                    ret.Add(this.keyPairInfos[this.fingerprintCache[fingerprint]]);
                                }
                            }
                        }
                    }
                }
            }

            return PgpHelper.cr<KeyPairInformation>(ret);
        }

        private bool HasUnsavedChanges()
        {
            return this.hasUnsavedChanges;
        }

        private void SetUnsavedChanges(bool value)
        {
            this.hasUnsavedChanges = value;
        }

        /// <summary>
        /// Returns whether the keyring is in memory or persisted on disk.
        /// </summary>
        public bool IsInMemory
        {
            get { return this.inMemory; }
        }

        /// <summary>
        /// The file name of the keyring if the keyring is not kept in memory.
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
        }

        /// <summary>
        /// Gets or sets the password of the keyring. The password is used to decrypt secret/private keys of the keyring.
        /// </summary>
        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }

        /// <summary>
        /// Gets or sets whether changes to the keyring are automatically saved to the Keyring file.
        /// </summary>
        public bool AutoSave
        {
            get { return this.autoSave; }
            set { this.autoSave = value; }
        }

        /// <summary>
        /// Gets or sets whether a backup should be created of the keyring file on saving changes to it.
        /// </summary>
        public bool BackupOnSave
        {
            get { return this.backupOnSave; }
            set { this.backupOnSave = value; }
        }

        private void LoadSecretKeyRingBundle(byte[] encodedBytes)
        {
            // Loading replaces the whole secret bundle and stamps the time with local time,
            // whatever UseUtcDate says.
            this.SecretKeyBundle = new PgpSecretKeyRingBundle(encodedBytes);
            this.secKeyRingLastModified = DateTime.Now;
        }

        private void LoadPublicKeyRingBundle(byte[] encodedBytes)
        {
            // Loading replaces the whole public bundle and stamps the time with local time,
            // whatever UseUtcDate says.
            this.PublicKeyBundle = new PgpPublicKeyRingBundle(encodedBytes);
            this.ringBundleLastModified = DateTime.Now;
        }

        /// <summary>
        /// Gets an array of all the user ids stored into the keystore.
        /// </summary>
        public string[] UserIds
        {
            get
            {
                IList strings = PgpHelper.cp(this.userIdsCache.Keys);
                return PgpHelper.cr<string>(strings);
            }
        }

        /// <summary>
        /// Gets an array of all the keyId hex values. The hex values don't have '0' or '0x' prefixes.
        /// </summary>
        public string[] HexKeyIds
        {
            get
            {
                IList strings = PgpHelper.cp(this.keyIdHexesCache.Keys);
                return PgpHelper.cr<string>(strings);
            }
        }

        /// <summary>
        /// Get the KeyId of the Key with the specified user Id.
        /// Returns -1 if such key is not found.
        /// </summary>
        /// <param name="userId">The user id to search for.</param>
        /// <returns>The <see langword="long"/> key id value or -1</returns>
        public long GetKeyIdForUserId(string userId)
        {
            // This is an exact dictionary lookup on the given text. The partial and case matching
            // options are not applied in this method.
            if (this.userIdsCache[userId] != null)
            {
                IList keyIds = (IList)this.userIdsCache[userId];
                // When several keys share the user id, only the first listed key id is returned.
                return (long)keyIds[0];
            }
            return -1L;
        }

        /// <summary>
        /// Get the KeyId of the Key with the specified hex Id. 
        /// Returns -1 if such key is not found.
        /// </summary>
        /// <param name="keyIdHex">A hex string representing a key id.</param>
        /// <returns>The <see langword="long"/> key id value or -1</returns>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            if (this.keyIdHexesCache[keyIdHex] != null)
            {
                IList keyIds = (IList)this.keyIdHexesCache[keyIdHex];
                // Only the first key id listed for this hex id is returned.
                return (long)keyIds[0];
            }
            return -1L;
        }

        /// <summary>
        /// Get the KeyId of the key with the specified hex fingerprint. 
        /// Returns -1 if such key is not found.
        /// </summary>
        /// <param name="fingerprint">A fingerprint in form of a hex string.</param>
        /// <returns>The <see langword="long"/> key id value or -1</returns>
        public long GetKeyIdForFingerprint(string fingerprint)
        {
            if (this.fingerprintCache[fingerprint] != null)
            {
                IList keyIds = (IList)this.fingerprintCache[fingerprint];
                // Only the first key id listed for this fingerprint is returned.
                return (long)keyIds[0];
            }
            return -1L;
        }

        /// <summary>
        /// Returns the keyStore secret ring as an array of bytes.
        /// </summary>
        public byte[] GetSecretKeysData()
        {
            return this.SecretKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Returns the keyStore public ring as an array of bytes.
        /// </summary>
        /// <returns></returns>
        public byte[] GetPublicKeysData()
        {
            return this.PublicKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Returns all the public keys from the key ring matching a user ID as an array of bytes.
        /// </summary>
        /// <param name="userId">The user ID to search</param>
        /// <returns>all public keys the string is a part of a user Id of</returns>
        public byte[] GetPublicKeysWithUserId(string userId)
        {
            ICollection rings = FindPublicKeyRings(userId);
            // When no ring matches as a user id and the text fits the prefix pattern, it is
            // retried as a hex key id. An unknown hex id gives -1, which is passed on as the key
            // id.
            if (rings.Count == 0 && regexPrefixingPathern.IsMatch(userId))
            {
                string keyIdHex = this.NormalizeHexId(userId);
                return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex));
            }
            // When no ring matches, the bundle is empty, and its encoding holds no rings.
            PgpPublicKeyRingBundle pkr = new PgpPublicKeyRingBundle((IEnumerable)rings);
            return pkr.GetEncoded();
        }

        /// <summary>
        /// Returns the public key ring as an array of bytes containing the public key with the specified key id. 
        /// </summary>
        /// <param name="keyId">The id of the to be searched for.</param>
        /// <returns>an <see langword="Array"/> of <see langword="byte"/> representing the key ring of the given key</returns>
        public byte[] GetPublicKeyWithKeyId(long keyId)
        {
            PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);
            return pkr.GetEncoded();
        }

        #region Key import functions

        /// <summary>
        /// Imports a public key into the current Keyring.
        /// </summary>
        /// <param name="publicKeyFile">A file information indicating where the public key file is.</param>
        /// <returns>A KeyPairInformation object "holder" for the public key that was just imported</returns>
        public KeyPairInformation ImportPublicKey(FileInfo publicKeyFile)
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(ImportPublicKeyParameterName);
            }
            return this.ImportPublicKey(publicKeyFile.FullName);
        }

        /// <summary>
        /// Imports a public key into the current Keyring.
        /// </summary>
        /// <param name="publicKeyFileName">The path to the public key file to be imported</param>
        /// <returns>an <see cref="KeyPairInformation"/> object holding the public key that was just imported</returns>
        public KeyPairInformation ImportPublicKey(string publicKeyFileName)
        {
            // The file stream is disposed whether the import returns or throws.
            using (Stream inputStream = PgpHelper.cp(publicKeyFileName, ImportPublicKeyMessage))
            {
                return ImportPublicKey(inputStream);
            }
        }

        /// <summary>
        /// <para>Imports a private key stored in an external file into the current Keyring. No password of the key is required.
        /// The password to the key will be supplied elsewhere, no matter if it is a signature or decryption operation</para>
        /// </summary>
        /// <param name="privateKeyFileName">The path to the file with the secret key to import</param>
        /// <returns>an <see cref="KeyPairInformation"/> holder object containin the key that was just imported</returns>
        public KeyPairInformation ImportPrivateKey(string privateKeyFileName)
        {
            // Passing a null password means the password check is skipped during import.
            return this.ImportPrivateKey(privateKeyFileName, (string)null);
        }

        public KeyPairInformation ImportPrivateKey(FileInfo privateKeyFile)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException(ImportPrivateKeyBadParameterName);
            }
            return this.ImportPrivateKey(privateKeyFile.FullName, (string)null);
        }

        public KeyPairInformation ImportPrivateKey(string privateKeyFileName, string password)
        {
            // The file stream is disposed whether the import returns or throws.
            using (Stream stream = PgpHelper.cp(privateKeyFileName, ImportPrivateKeyMessageFormat))
            {
                return this.ImportPrivateKey(stream, password);
            }
        }

        /// <summary>
        /// Imports a Public Key from a stream containing valid Public Key data. An already existing
        /// key ring with the same key id is replaced.
        /// </summary>
        /// <param name="publicKeyStream">stream parameter of the data to read information from</param>
        /// <returns>
        /// <see cref="KeyPairInformation"/> object that contains the information about the key 
        /// that just was added into the Keyring.
        /// </returns>
        /// <exception cref="WrongPublicKeyException">if public key stream contains no public key ring</exception>
        public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
        {
            IList keyContainers = LoadKeyRings(publicKeyStream, null);
            KeyPairInformation keyPairInformation = null;

            bool containsPublicKeyRing = false;
            for (int i = 0; i < keyContainers.Count; i++)
            {
                object retrievedObject = keyContainers[i];
                if (retrievedObject is PgpPublicKeyRing)
                {
                    containsPublicKeyRing = true;
                    PgpPublicKeyRing publicKeyRing = (PgpPublicKeyRing)retrievedObject;
                    try
                    {
                        // The bundles refuse a ring whose key id they already hold. Removing the
                        // old ring first is what turns the add below into a replace.
                        if (this.PublicKeyBundle.Contains(publicKeyRing.GetPublicKey().KeyId))
                        {
                            this.PublicKeyBundle =
                                PgpPublicKeyRingBundle.RemovePublicKeyRing(this.PublicKeyBundle, publicKeyRing);
                        }
                    }
                    catch (PgpException)
                    {
                        // No Action required intentionally because of the "if not exists" design
                    }
                    // Any PgpException from the removal is ignored and the add still runs. If the
                    // removal did not happen, the add meets the existing key id.
                    this.PublicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(
                        this.PublicKeyBundle, publicKeyRing);
                    keyPairInformation = IndexPublicKeyRing(publicKeyRing);
                    this.RaiseLogFormat(PublicKeyAddedEventMessageFormat, keyPairInformation.KeyIdHex);
                    // Only the first public key ring in the stream is imported. Any later rings,
                    // and any secret rings, are passed over.
                    break;
                }
            }
            // A stream holding only secret rings, or nothing readable as a ring, ends here.
            // Nothing is saved in that case.
            if (!containsPublicKeyRing)
            {
                throw new WrongPublicKeyException(ImportPublicKeyExceptionMessage);
            }
            // Saving happens only after a ring was actually added.
            this.SaveIfChanged(false);
            return keyPairInformation;
        }

        public KeyPairInformation ImportKeyPair(KeyPairInformation keyPair)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                keyPair.ExportKeyPair(ms, false);
                ms.Position = 0; //Reset to start for reading in the import functions.

                // Only the first entry returned by the import is handed back.
                return ImportKeys(ms, null)[0];
            }
        }

        /// <summary>
        /// Imports a Private Key from a stream containing valid Private Key data. The secret key is saved into 
        /// the KeyStore secret key ring, and the corresponding public key is added to the public key ring
        /// if it is not there already.
        /// </summary>
        /// <param name="privateKeyStream">stream parameter of the data to read information from</param>
        /// <returns>
        /// <see cref="KeyPairInformation"/> object that contains the information about the key 
        /// that just was added into the Keyring.
        /// </returns>
        /// <exception cref="WrongPrivateKeyException">if private key stream contains no private key ring</exception>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
        {
            return this.ImportPrivateKey(privateKeyStream, (string)null);
        }

        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
        {
            KeyPairInformation keyPairInformation = null;
            IList keyContainers = LoadKeyRings(privateKeyStream, password);
            bool containsSecretKeyRing = false;
            int index;
            for (index = 0; index < keyContainers.Count; index++)
            {
                object retrievedObject = keyContainers[index];
                if (retrievedObject is PgpSecretKeyRing)
                {
                    containsSecretKeyRing = true;
                    PgpSecretKeyRing secretKeyRing = (PgpSecretKeyRing)retrievedObject;
                    // A null password skips the check, so the ring is stored without proving the
                    // password. Any non-null password, including an empty one, must pass the
                    // check.
                    if (password == null || this.CheckPassword2(secretKeyRing, password.ToCharArray()))
                    {
                        try
                        {
                            if (this.SecretKeyBundle.Contains(secretKeyRing.GetPublicKey().KeyId))
                            {
                                this.SecretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(
                                    this.SecretKeyBundle, secretKeyRing);
                            }
                        }
                        catch (PgpException)
                        {
                            // No Action required intentionally because of the "if not exists" design
                        }
                        this.SecretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(
                            this.SecretKeyBundle, secretKeyRing);

                        //Add any public keys in the secret key ring to the public key ring if not there already
                        MemoryStream stream = new MemoryStream(65536);
                        foreach (PgpSecretKey key in secretKeyRing.GetSecretKeys())
                        {
                            PgpPublicKey tempKey = key.PublicKey;
                            if (tempKey != null)
                            {
                                byte[] tempKeyEnc = tempKey.GetEncoded();
                                stream.Write(tempKeyEnc, 0, tempKeyEnc.Length);
                            }
                        }
                        // The public ring is rebuilt from the encodings of the secret ring's
                        // public keys, in the order they appear in the secret ring. The
                        // MemoryStream capacity is only a starting size and grows as needed.
                        PgpPublicKeyRing pkr = new PgpPublicKeyRing(stream.ToArray());

                        try
                        {
                            // Unlike ImportPublicKey, an existing public ring with the same key id
                            // is kept here, not replaced.
                            if (!this.PublicKeyBundle.Contains(secretKeyRing.GetPublicKey().KeyId))
                            {
                                this.PublicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(
                                   this.PublicKeyBundle, pkr);
                                this.IndexPublicKeyRing(pkr);
                            }
                        }
                        catch (PgpException)
                        {
                            // No Action required intentionally because of the "if not exists" design
                        }

                        long xkeyId = secretKeyRing.GetPublicKey().KeyId;
                        // The secret ring is attached to the existing entry when the public key
                        // was imported earlier. Only otherwise is a new entry created around the
                        // rebuilt public ring.
                        keyPairInformation = (KeyPairInformation)this.keyPairInfos[xkeyId];
                        if (keyPairInformation == null)
                        {
                            keyPairInformation = new KeyPairInformation(this.asciiVersion);
                            keyPairInformation.PublicRing = pkr;
                            this.keyPairInfos.Add(xkeyId, keyPairInformation);
                        }

                        // This overwrites any private ring the entry already had.
                        keyPairInformation.PrivateRing = secretKeyRing;

                        RaiseLogFormat(PrivateKeyAddedEventMessageFormat, keyPairInformation.KeyIdHex);
                        // Only the first secret ring that passes the password check is imported.
                        break;
                    }
                    // The first secret ring that fails the password check aborts the whole import.
                    // Later rings are not tried, and nothing is saved.
                    throw new WrongPasswordException(ImportPrivateKeyBadPasswordMessage);
                }
            }
            if (!containsSecretKeyRing)
            {
                throw new WrongPrivateKeyException(ImportPrivateKeyBadDataMessage);
            }
            // Saving happens only after a secret ring was accepted.
            this.SaveIfChanged(false);
            return keyPairInformation;
        }

        /// <summary> 
        /// Imports the keys from a key ring file.
        /// </summary>
        /// <param name="keyRingFile">The key ring file location in form of a <see cref="FileInfo"/></param>        
        /// <returns>An array containing the <see cref="KeyPairInformation"/> objects of the imported keys</returns>
        public KeyPairInformation[] ImportKeyRing(FileInfo keyRingFile)
        {
            using (Stream stream = keyRingFile.OpenRead())
            {
                return ImportKeys(stream, null);
            }
        }

        public KeyPairInformation[] ImportKeyRing(string keyRingFileName)
        {
            using (Stream stream = PgpHelper.cp(keyRingFileName, ImportKeyRingMessageFormat))
            {
                return ImportKeys(stream, null);
            }
        }

        public KeyPairInformation[] ImportKeyRing(string keyRingFileName, string password)
        {
            using (Stream stream = PgpHelper.cp(keyRingFileName, ImportKeyRingMessageFormat))
            {
                return ImportKeys(stream, password);
            }
        }

        /// <summary> 
        /// This function imports a keyring from a stream. Most commonly that stream comes from an external file.
        /// </summary>
        /// <param name="keyRingStream">The Stream where you wish to import from</param>
        /// <returns>An array containing the <see cref="KeyPairInformation"/> objects of the imported keys</returns>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
        {
            return ImportKeys(keyRingStream, null);
        }

        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream, string password)
        {
            return ImportKeys(keyRingStream, password);
        }
        

        /// <summary>
        /// This function imports an entire keystore into this keystore.        
        /// </summary>        
        /// <param name="keyStore">Another keystore which you wan to import to the current one.</param>
        /// <returns>An array containing the <see cref="KeyPairInformation"/> objects</returns>
        public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
        {
            // Both bundles are copied out as encoded bytes, so the other store is only read and
            // not changed.
            Stream ringBundleStream = new MemoryStream(keyStore.PublicKeyBundle.GetEncoded());
            Stream secRingBundleStream = new MemoryStream(keyStore.SecretKeyBundle.GetEncoded());
            KeyPairInformation[] pub = ImportKeyRing(ringBundleStream);
            KeyPairInformation[] priv = ImportKeyRing(secRingBundleStream);
            IList ret = PgpHelper.cr(pub.Length + priv.Length);

            bool[] match = new bool[priv.Length];

            // The public and secret bundles were imported separately, so entries are paired here
            // by key id. The match flags mark secret entries that were merged into a public entry.
            // For example, public {A, B} and secret {B, C} give [A, B with its private ring, C].
            foreach (KeyPairInformation publicKp in pub)
            {
                for (int i = 0; i < priv.Length; i++)
                {
                    KeyPairInformation privateKp = priv[i];
                    if (publicKp.KeyId == privateKp.KeyId)
                    {
                        match[i] = true;
                        publicKp.PrivateRing = privateKp.PrivateRing;
                        break;
                    }
                }
                ret.Add(publicKp);
            }

            //Add private keys which do not have a public key part
            for (int i = 0; i < match.Length; i++)
            {
                if (!match[i])
                {
                    ret.Add(priv[i]);
                }
            }

            return PgpHelper.cr<KeyPairInformation>(ret);
        }

        #endregion

        #region Key export functions

        /// <summary>
        /// Exports the public key identified by the given userId as a String.
        /// </summary>
        /// <param name="userId">The User ID to search for.</param>
        /// <returns>The public key encoded in Ascii armored format.</returns>
        public string ExportPublicKeyAsString(string userId)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                PgpPublicKeyRing pkr = FindPublicKeyRing(userId);

                using (Stream armouredStream = new ArmoredOutputStream(stream))
                {
                    // Headers must be set before the first encoded byte, since the armor header is
                    // written together with the first data.
                    this.ApplyArmorHeaders(armouredStream);
                    pkr.Encode(armouredStream);
                }
                // The text is read only after the armored stream is closed, so the armor tail is
                // included.
                return PgpHelper.cr(stream);
            }
        }

        /// <summary>
        /// Exports the public key identified by the given keyId in Ascii armored format and returns it as a string.
        /// </summary>
        /// <param name="keyId">The ID of the key to be exported.</param>
        /// <returns>the public key as a string in Ascii armored format</returns>
        public string ExportPublicKeyAsString(long keyId)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);

                using (Stream armouredStream = new ArmoredOutputStream(stream))
                {
                    this.ApplyArmorHeaders(armouredStream);
                    pkr.Encode(armouredStream);
                }
                // The text is read after the armored stream is closed, so the armor tail is
                // included.
                return PgpHelper.cr(stream);
            }
        }

        /// <summary>
        /// Exports a public key by matching the userId to an output stream.
        /// </summary>
        /// <param name="outStream">The output stream to export the public key to</param>
        /// <param name="userId">The string parameter of the user ID to search the key by</param>
        /// <param name="asciiArmored">determines whether to export in ASCII armored format or binary format</param>
        public virtual void ExportPublicKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pkr = FindPublicKeyRing(userId);
            ExportPublicKeyRing(pkr, outStream, asciiArmored,
                this.asciiVersion, this.asciiComment);
        }
        
        /// <summary>
        /// Exports a public key by matching the key-id to an output stream.
        /// </summary>
        /// <param name="outStream">The output stream to export the public key to</param>
        /// <param name="keyId">aKey id in form of <see langword="long"/></param>
        /// <param name="asciiArmored">determines whether to export in ASCII armored format or binary format</param>
        public virtual void ExportPublicKey(Stream outStream, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);
            ExportPublicKeyRing(pkr, outStream, asciiArmored,
                this.asciiVersion, this.asciiComment);
        }

        public virtual void ExportPublicKey(string fileName, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pkr = FindPublicKeyRing(userId);
            ExportPublicKeyRing(pkr, fileName, asciiArmored,
                this.asciiVersion, this.asciiComment);
        }
        
        public virtual void ExportPublicKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);
            ExportPublicKeyRing(pkr, fileName, asciiArmored,
                this.asciiVersion, this.asciiComment);
        }

        /// <summary>
        /// Exports a public key by user id to a stream in binary format.
        /// </summary>
        /// <param name="userId">The user id of the public key to export.</param>
        /// <returns>a stream containing the public key in binary form</returns>
        public Stream ExportPublicKeyStream(string userId)
        {
            PgpPublicKeyRing pkr = FindPublicKeyRing(userId);
            return new MemoryStream(pkr.GetEncoded());
        }

        /// <summary>
        /// Exports a public key by key id to a stream in binary format.
        /// </summary>
        /// <param name="keyId">The key id of the public key to export.</param>
        /// <returns>a stream containing the public key in binary form</returns>
        public Stream ExportPublicKeyStream(long keyId)
        {
            PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);
            return new MemoryStream(pkr.GetEncoded());
        }
               
        internal static void ExportSecretKeyRing(PgpSecretKeyRing pkr, Stream outStream, bool asciiArmored, string asciiVersion, string exportPrivateKeyAsciiComment)
        {
            if (asciiArmored)
            {
                // The finally block closes the armor even when encoding fails. The caller's stream
                // is still written to but is not closed here.
                Stream armouredStream = new ArmoredOutputStream(outStream);
                try
                {
                    KeyStore.ApplyArmorHeaders(armouredStream, asciiVersion, exportPrivateKeyAsciiComment);
                    pkr.Encode(armouredStream);
                }
                finally
                {
                    armouredStream.Close();
                }
            }
            else
            {
                // Binary output goes straight to the caller's stream, with no headers.
                pkr.Encode(outStream);
            }
        }

        internal static void ExportPublicKeyRing(PgpPublicKeyRing pkr, Stream outStream, bool asciiArmored, string asciiVersion, string exportPrivateKeyAsciiComment)
        {
            if (asciiArmored)
            {
                Stream armouredStream = new ArmoredOutputStream(outStream);
                try
                {
                    KeyStore.ApplyArmorHeaders(armouredStream, asciiVersion, exportPrivateKeyAsciiComment);
                    pkr.Encode(armouredStream);
                }
                finally
                {
                    armouredStream.Close();
                }
            }
            else
            {
                pkr.Encode(outStream);
            }
        }
        
        internal static void ExportPublicKeyRing(PgpPublicKeyRing pkr, string outFileName, bool asciiArmored, string asciiVersion, string exportPrivateKeyAsciiComment)
        {
            // File.Create overwrites any existing file. The using block closes it after the
            // export, even on failure.
            using (Stream outStream = File.Create(outFileName))
            {                
                ExportPublicKeyRing(pkr, outStream, asciiArmored, asciiVersion, exportPrivateKeyAsciiComment);
            }
        }

        internal static void ExportSecretKeyRing(PgpSecretKeyRing pkr, string outFileName, bool asciiArmored, string asciiVersion, string exportPrivateKeyAsciiComment)
        {
            // File.Create overwrites any existing file. The using block closes it after the
            // export, even on failure.
            using (Stream outStream = File.Create(outFileName))
            {                
                ExportSecretKeyRing(pkr, outStream, asciiArmored, asciiVersion, exportPrivateKeyAsciiComment);
            }
        }

        public virtual void ExportKeyRing(string fileName, string userId)
        {
            // This overload always writes armored output.
            this.ExportKeyRing(fileName, userId, true);
        }
        
        public virtual void ExportKeyRing(string fileName, string userId, bool asciiArmored)
        {
            // File.Create truncates an existing file before any lookup runs.
            using (Stream outStream = File.Create(fileName))
            {
                Stream armoredStream;
                //Try to find and export secret key ring associated with this userId.
                try
                {
                    // The secret block is written before the public block. In armored mode each
                    // block is closed separately, so the file holds up to two armored blocks one
                    // after the other.
                    PgpSecretKeyRing skr = FindSecretKeyRing(userId);

                    if (asciiArmored)
                    {
                        armoredStream = new ArmoredOutputStream(outStream);
                        try
                        {
                            this.ApplyArmorHeaders(armoredStream);
                            skr.Encode(armoredStream);
                        }
                        finally
                        {
                            // Closing the armored stream writes its armor tail. The outer stream
                            // must stay open afterward, because the public block is written to it
                            // next.
                            armoredStream.Close();
                        }
                    }
                    else
                    {
                        skr.Encode(outStream);
                    }
                }
                catch (WrongPrivateKeyException)
                {
                    //Ignore if we are exporting only a public key.
                }
                
                // The public ring is looked up outside the try, so a failure here propagates after
                // the secret block may already be in the file.
                PgpPublicKeyRing pkr = FindPublicKeyRing(userId);

                if (asciiArmored)
                {
                    armoredStream = new ArmoredOutputStream(outStream);
                    try
                    {
                        this.ApplyArmorHeaders(armoredStream);
                        pkr.Encode(armoredStream);
                    }
                    finally
                    {
                        armoredStream.Close();
                    }
                }
                else
                {
                    pkr.Encode(outStream);
                }
            }
        }

        public virtual void ExportKeyRing(string fileName, long keyId, bool asciiArmored)
        {
            // FileMode.Create truncates an existing file. FileShare.ReadWrite lets other readers
            // and writers open the file while the export runs.
            Stream outFileStream = new FileStream(fileName,
                    FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            try
            {
                ExportKeyRing(outFileStream, keyId, asciiArmored);
            }
            finally
            {
                outFileStream.Close();
            }
        }

        public virtual string ExportKeyRingAsString(long keyId)
        {
            using (MemoryStream outMemStream = new MemoryStream())
            {
                ExportKeyRing(outMemStream, keyId, true);
                // The text is read once the export has closed its armored blocks, so both blocks
                // are complete.
                return PgpHelper.cr(outMemStream);
            }
        }

        public virtual string ExportKeyRingAsString(string userId)
        {
            using (MemoryStream outMemStream = new MemoryStream())
            {
                ExportKeyRing(outMemStream, userId, true);
                return PgpHelper.cr(outMemStream);
            }
        }

        public virtual void ExportKeyRing(string fileName, long keyId)
        {
            // This overload always exports armored. The file is truncated first and shared for
            // reading and writing.
            Stream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            try
            {
                ExportKeyRing(outStream, keyId, true);
            }
            finally
            {
                outStream.Close();
            }
        }
        
        public virtual void ExportPrivateKey(string fileName, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing skr = FindSecretKeyRing(userId);
            KeyStore.ExportSecretKeyRing(skr, fileName, asciiArmored,
               this.asciiVersion, this.asciiComment);
        }
        
        public virtual void ExportPrivateKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpSecretKeyRing skr = GetSecretKeyRingById(keyId);
            KeyStore.ExportSecretKeyRing(skr, fileName, asciiArmored, this.asciiVersion, this.asciiComment);
        }

        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {            
            PgpSecretKeyRing skr = FindSecretKeyRing(userId);
            KeyStore.ExportSecretKeyRing(skr, outStream, asciiArmored,
                this.asciiVersion, this.asciiComment);
        }
        
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
        {
            // Try to find the corresponding secret key ring, silently ignore if not found.
            try
            {
                // A missing secret ring comes back as WrongPrivateKeyException, which is caught so
                // that only the public block is written. Any other exception propagates.
                PgpSecretKeyRing skr = GetSecretKeyRingById(keyId);

                if (asciiArmored)
                {
                    Stream armoredStream = new ArmoredOutputStream(outStream);
                    try
                    {
                        this.ApplyArmorHeaders(armoredStream);
                        skr.Encode(armoredStream);
                    }
                    finally
                    {
                        armoredStream.Close();
                    }
                }
                else
                {
                    skr.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException)
            {
                // Key not found. Ignore if we are only exporting the public key.
            }            
            
            // The public lookup runs after the secret block is written, so a failure here leaves a
            // partial export in the stream.
            PgpPublicKeyRing pkr = GetPublicKeyRingById(keyId);
            if (asciiArmored)
            {
                Stream armoredStream = new ArmoredOutputStream(outStream);
                try
                {
                    this.ApplyArmorHeaders(armoredStream);
                    pkr.Encode(armoredStream);
                }
                finally
                {
                    armoredStream.Close();
                }
            }
            else
            {
                pkr.Encode(outStream);
            }
        }
        #endregion

        #endregion
    }
}
