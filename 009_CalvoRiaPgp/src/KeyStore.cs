using System;
using System.Text;
using System.IO;


using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Text.RegularExpressions;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

using System.Collections;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Represents a storage for pair of Pretty Good Privacy (PGP) Public/Private keys.
    /// Used to perform cryptographic operations where a key must be provided.
    /// </summary>
    /// <remarks>You should only instantiate a KeyStore via the factory methods <see cref="KeyStore.OpenInMemory"/> and <see cref="KeyStore.OpenFile"/>
    /// to prevent race conditions in multithreaded scenario and still have the ability to configure event handlers and other settings before it is used.</remarks>
    public partial class KeyStore
    {

        private bool isInMemory;

        /// <summary>
        /// Both bundles start empty and are replaced, never mutated, on every import or purge.
        /// </summary>
        internal PgpPublicKeyRingBundle publicKeyBundle = new PgpPublicKeyRingBundle((IEnumerable)PgpConversionHelper.CreateList());
        internal PgpSecretKeyRingBundle secretKeyBundle = new PgpSecretKeyRingBundle((IEnumerable)PgpConversionHelper.CreateList());

        private DateTime publicKeysTimestamp;
        private DateTime secretKeysTimestamp;

        private string keyStoreFilePath = string.Empty;
        private string keyStorePassword = string.Empty;

        /// <summary>
        /// Backs AutoSave, which is on by default.
        /// </summary>
        private bool isDirty = true;

        private bool backupOnSaveEnabled = true;

        private bool matchPartial = true;

        private bool caseSensitive = true;

        private bool trustOwnKeys;

        private bool skipKeyFlags;

        /// <summary>
        /// Backs MaxTrustDepth. The setter accepts any byte, 0 included, despite the documented 1
        /// to 255 range.
        /// </summary>
        private byte maxTrustDepth = 3;

        /// <summary>
        /// Backs MarginalsNeeded, default 3, with no range check.
        /// </summary>
        private byte RequiredSignerCount = 3;

        /// <summary>
        /// Backs UseUtcDate, which is on by default.
        /// </summary>
        private bool allowExpiration = true;

        /// <summary>A constant which represents ElGamal algorithm</summary>
        public const string ELGAMAL = "ELGAMAL";

        /// <summary>A constant which represents Digital Signature Algorithm</summary>
        public const string DSA = "DSA";

        /// <summary>A constant which represents RSA algorithm</summary>
        public const string RSA = "RSA";

        /// <summary>A constant which represents Elliptic curve cryptography public scheme (ECDSA)</summary>
        public const string EC = "EC";

        /// <summary>
        /// Backs KEKCypher; CAST5 unless changed.
        /// </summary>
        private CypherAlgorithm cipherAlgorithm = CypherAlgorithm.CAST5;

        /// <summary>
        /// Each index maps its key (user ID, hex ID or fingerprint) to a list of key IDs. Lookups
        /// return the list's first element.
        /// </summary>
        private IDictionary keyIdsByUserId = PgpConversionHelper.CreateDictionary();
        private IDictionary keyIdsByHexId = PgpConversionHelper.CreateDictionary();
        private IDictionary keyIdsByFingerprint = PgpConversionHelper.CreateDictionary();

        /// <summary>
        /// Maps a boxed long master key ID to its KeyPairInformation. A lookup with an int of the
        /// same value finds nothing.
        /// </summary>
        internal IDictionary KeyPairs = PgpConversionHelper.CreateDictionary();

        private string commentHeaderValue;

        private string DefaultKeyStoreName;

        //Force 2048
        private bool useDefaultKeyFlags = false;

        private SaveHandler changeHandler;
        private KeyNotFoundHandler keyNotFoundHandler;
        private EventHandler<LogEventArgs> logHandler;

        /// <summary>
        /// Create a new instance of KeyStore in memory.
        /// </summary>
        public KeyStore()
        {
            isInMemory = true;
            new ArmoredOutputStream(new MemoryStream()); //just to initialize the version
            // The version that the throwaway stream above sets becomes the default value of the
            // armor version header. It is also passed to each new KeyPairInformation made by
            // ImportPrivateKey. The AsciiVersionHeader setter replaces it.
            DefaultKeyStoreName = ArmoredOutputStream.version;

        }

        /// <summary>
        /// Create and initialize a keystore from a keystore file. If file doesn't exist new one is created and saved when operation requires.
        /// </summary>
        /// <remarks>You should not call this constructor directly, use the factory method <see cref="KeyStore.OpenFile"/>
        /// to get a keystore.</remarks>
        /// <param name="keystoreFileName">Path to keystore file.</param>
        /// <param name="keystorePassword">Password for accessing secret keyrings in keystore file.</param>
        public KeyStore(string keystoreFileName, string keystorePassword)
            : this()
        {
            this.isInMemory = false;
            RaiseLogFormatted(StringTable.GetString(1487038767), keystoreFileName);

            // The path is resolved once to a full path, so FileName stays the same even if the
            // current directory changes later.
            FileInfo fileInfo = new FileInfo(keystoreFileName);
            this.keyStoreFilePath = fileInfo.FullName;

            // A null password is stored as empty, so Password never returns null after this
            // constructor.
            if (keystorePassword == null)
            {
                keystorePassword = string.Empty;
            }
            this.keyStorePassword = keystorePassword;


            // A missing or zero-length file is a new, empty store. Nothing is read, and both
            // timestamps start at the current time.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                this.publicKeysTimestamp = this.secretKeysTimestamp = DateTime.Now;
                RaiseChanged(true);

            }
            else
            {

                using (Stream inputStream = File.OpenRead(keystoreFileName))
                {
                    LoadPgpData(inputStream, keystorePassword);
                    // The lookup indexes are built from the loaded bundles; lookups by user ID,
                    // hex ID or fingerprint depend on them.
                    RebuildIndexes();

                }
            }


        }

        /// <summary>
        /// The event which is raised when the keystore has to be saved.
        /// </summary>
        public event SaveHandler OnSave
        {
            // Handlers are kept in private delegate fields so the store raises them through its
            // own helpers rather than exposing the delegates.
            add { changeHandler += value; }
            remove { changeHandler -= value; }
        }

        /// <summary>
        /// Both patterns are built once from string table entries and shared by all instances. Text
        /// matching fingerprintPattern2 is parsed as a hex key ID by GetKeyIdForKeyIdHex.
        /// </summary>
        private static Regex fingerprintPattern = new Regex(StringTable.GetString(1487038799));
        private static Regex fingerprintPattern2 = new Regex(StringTable.GetString(1487038825));

        /// <summary>
        /// The event which is raised when missing key has to be returned during the decryption operation.
        /// </summary>
        public event KeyNotFoundHandler OnKeyNotFound
        {
            add { keyNotFoundHandler += value; }
            remove { keyNotFoundHandler -= value; }
        }

        /// <summary>
        /// The event is raised when log message is produced by some of the library components.
        /// </summary>
        public event EventHandler<LogEventArgs> LogMessageEvent
        {
            add { logHandler += value; }
            remove { logHandler -= value; }
        }

        /// <summary>
        /// The modified state shares the skipKeyFlags field.
        /// </summary>
        private bool IsModified()
        {
            return skipKeyFlags;
        }

        private void SetModified(bool value)
        {
            skipKeyFlags = value;
        }

        /// <summary>
        /// Indicates whether keystore is operating in memory mode, or is it just stores its in a file.
        /// </summary>
        public bool IsInMemory { get { return isInMemory; } }

        /// <summary>
        /// Gets keystore file name. Usefull for debugging purposes.
        /// </summary>
        public string FileName { get { return keyStoreFilePath; } }

        private static string elGamal1024Prime = StringTable.GetString(1487038857);
        /// <summary>
        /// All generator strings, and ConfigValue4, read the same table entry.
        /// </summary>
        private static string elGamal1024Generator = StringTable.GetString(1487038608);
        private static string ConfigValue3 = StringTable.GetString(1487038616);

        /// <summary>
        /// Gets and sets the keystore password.
        /// </summary>
        public string Password { get { return keyStorePassword; } set { keyStorePassword = value; } }

        private static string ConfigValue4 = StringTable.GetString(1487038608);
        private static string elGamal2048Prime = StringTable.GetString(1487040035);
        private static string elGamal2048Generator = StringTable.GetString(1487038608);
        private static string elGamal3072Prime = StringTable.GetString(1487039530);
        private static string elGamal3072Generator = StringTable.GetString(1487038608);
        private static string elGamal4096Prime = StringTable.GetString(1487040813);
        private static string elGamal4096Generator = StringTable.GetString(1487038608);

        /// <summary>
        /// AutoSave flag. When change is made to the keystore and <code>autoSave=true</code> the keystore file will be automatically updated on disk.
        /// </summary>
        public bool AutoSave { get { return isDirty; } set { isDirty = value; } }

        /// <summary>
        /// Gets or sets a flag that controls backups when the keystore file is saved.
        /// </summary>
        public bool BackupOnSave { get { return backupOnSaveEnabled; } set { backupOnSaveEnabled = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether user's IDs may be matched partially.
        /// </summary>
        public bool PartialMatchUserIds { get { return matchPartial; } set { matchPartial = value; } }



        /// <summary>
        /// Gets and sets key encryption algorithm for keystore files.
        /// </summary>
        public CypherAlgorithm KEKCypher { get { return cipherAlgorithm; } set { cipherAlgorithm = value; } }

        /// <summary>
        /// Force to create 2048 bit DSS/DH keypairs when generating new keys
        /// </summary>
        public bool Force2048bitDSA { get { return useDefaultKeyFlags; } set { useDefaultKeyFlags = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether user's IDs matching should be case sensitive or not.
        /// </summary>
        public bool CaseSensitiveMatchUserIds { get { return caseSensitive; } set { caseSensitive = value; } }


        /// <summary>
        /// Treats the keys on the private keystore as trusted. 
        /// If this is set to <code>true</code> all the checks for trust and keysignatures both direct and by webtust are ignored.
        /// We recommend setting this to <code>false</code> if you publish your public keyring e.g. key-servers.
        /// </summary>
        public bool TreatPrivateKeysAsUltimatelyTrusted
        {
            get { return trustOwnKeys; }
            set { trustOwnKeys = value; }
        }

        /// <summary>
        /// Defines the maximum trust depth. Is a value between 1 and 255 inclusive.
        /// Generally, fully trusted introducers sign a key one step of trust weaker 
        /// (i.e., with a trust depth value one less) to prevent 
        /// undesirable breaches in security. Thus, fully trusting a key 
        /// that can introduce other fully trusting keys has a trust 
        /// depth of 2. A key that only can introduce normal introducers has a 
        /// trust depth of 3, and so on. This means that for keystore with <code>MaxTrustDepth=1</code> a single certificate is required for 
        /// marking a public key as fully trusted. For keystore with <code>MaxTrustDepth=2</code> two levels of certification are required to 
        /// mark a public key as fully trusted etc.
        /// </summary>
        public byte MaxTrustDepth { get { return maxTrustDepth; } set { maxTrustDepth = value; } }

        /// <summary>
        /// Defines 'marginal' trust level.
        /// </summary>
        public byte MarginalsNeeded { get { return RequiredSignerCount; } set { RequiredSignerCount = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether UTC date should be used.
        /// </summary>
        public bool UseUtcDate { get { return allowExpiration; } set { allowExpiration = value; } }

        /// <summary>
        /// Gets or sets the ASCII comment header. This will be printed on top of all ASCII
        /// armored private and public keys as well as on signatures.
        /// </summary>
        public string AsciiCommentHeader { get { return StringTable.GetString(1487038983) + commentHeaderValue; } set { commentHeaderValue = value; } }

        /// <summary>
        /// Gets or sets the ASCII version header. This will be printed on top of all ASCII armored private and public keys as well as on signatures.
        /// </summary>
        public string AsciiVersionHeader { get { return StringTable.GetString(1487039479) + DefaultKeyStoreName; } set { DefaultKeyStoreName = value; } }


        /// <summary>
        /// Adds the version header
        /// </summary>
        /// <param name="outputStream">The output stream.</param>
        internal void ApplyArmorHeaders(Stream outputStream)
        {
            // Headers apply only to armored streams. Any other stream is left untouched, with no
            // error.
            if (outputStream is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)outputStream).SetHeader(StringTable.GetString(1487037382), DefaultKeyStoreName);
                // The comment header is written only when a non-empty comment is set. The version
                // header is always written, even when empty.
                if (!string.IsNullOrEmpty(commentHeaderValue))
                {
                    ((ArmoredOutputStream)outputStream).SetHeader(StringTable.GetString(1487037364), commentHeaderValue);
                }
            }
        }

        /// <summary>
        /// Adds the version header
        /// </summary>
        /// <param name="outputStream">The output stream.</param>
        internal static void ApplyArmorHeaders(Stream outputStream, string versionHeader, string armorHeader)
        {

            // Static form for callers with no KeyStore instance. It takes the version and comment
            // values explicitly and follows the same rules.
            if (outputStream is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)outputStream).SetHeader(StringTable.GetString(1487037382), versionHeader);

                if (!string.IsNullOrEmpty(armorHeader))
                {
                    ((ArmoredOutputStream)outputStream).SetHeader(StringTable.GetString(1487037364), armorHeader);
                }
            }
        }

        /// <summary>
        /// Converts a <see cref="long"/> key ID to its <see cref="string"/> hex representation.
        /// </summary>
        /// <param name="keyId">a <see cref="long"/> key ID</param>
        /// <returns>a <see cref="string"/> key ID</returns>
        public static String KeyIdToHex(long keyId)
        {
            // The format string comes from the string table, and the result is upper-cased.
            String s = keyId.ToString(StringTable.GetString(1487038999)).ToUpper();

            // Results shorter than 8 characters are returned unpadded. Longer ones keep their last
            // 8 characters, so 123456783BF85F47 becomes 3BF85F47.
            if (s.Length < 8)
            {
                return s;
            }

            return s.Substring(s.Length - 8);
        }

        /// <summary>
        /// Converts a <see cref="long"/> key ID to its <see cref="string"/> hex representation.
        /// </summary>
        /// <param name="keyId">a <see cref="long"/> key ID</param>
        /// <returns>a <see cref="string"/> key ID</returns>
        public static String KeyIdToLongHex(long keyId)
        {
            // Same formatting as KeyIdToHex, but the full result is returned untrimmed.
            String s = keyId.ToString(StringTable.GetString(1487038999)).ToUpper();

            return s;
        }

        /// <summary>
        /// Creates a new instance of in memory KeyStore. The KeyStore will operate without storing keys information on the file system.
        /// </summary>
        /// <returns>A KeyStore instance</returns>
        public static KeyStore OpenInMemory()
        {

            KeyStore keyStore = new KeyStore();

            return keyStore;
        }


        /// <summary>
        /// Creates a new instance of file KeyStore. The KeyStore will operate reading and writing keys to a file specified by <code>keystorefile</code> argument
        /// </summary>
        /// <param name="keystoreFile">The file to store keys in.</param>
        /// <param name="keystorePassword">Password for unlocking private keys.</param>
        /// <returns></returns>
        public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
        {

            KeyStore keystore = new KeyStore(keystoreFile, keystorePassword);

            return keystore;

        }


        /// <summary>
        /// Removes all the keys from this keystore and resets the state and saves changes to the keystore file
        /// </summary>
        public void Purge()
        {
            keyIdsByHexId.Clear();
            keyIdsByFingerprint.Clear();
            KeyPairs.Clear();
            // The bundles are immutable, so they are replaced with new empty ones rather than
            // cleared.
            publicKeyBundle = new PgpPublicKeyRingBundle((IEnumerable)PgpConversionHelper.CreateList());
            secretKeyBundle = new PgpSecretKeyRingBundle((IEnumerable)PgpConversionHelper.CreateList());
            keyIdsByUserId.Clear();
            // Raised after every index and bundle is emptied, so a save sees the empty state.
            RaiseChanged(false);
        }

        /// <summary>
        /// Reads all keys form this keystore and returns an array of <see cref="KeyPairInformation"/> instances, one for each key.
        /// </summary>
        /// <returns>An array of <see cref="KeyPairInformation"/> objects.</returns>
        public KeyPairInformation[] GetKeys()
        {
            return PgpConversionHelper.ToTypedArray<KeyPairInformation>(PgpConversionHelper.CopyToList(KeyPairs.Values));
        }

        /// <summary>
        /// Gets the list of <see cref="KeyPairInformation"/> instances which match the given input string.
        /// </summary>
        /// <remarks>
        /// This method searches for user ID matches which contain the provided <paramref name="userId"/> value.
        /// Whether the search is case-sensitive or not depends on the current settings of <see cref="PartialMatchUserIds"/> 
        /// and <see cref="CaseSensitiveMatchUserIds"/> properties.
        /// </remarks>
        /// <param name="userId">The user's ID or a partial match string.</param>
        /// <returns>An array of (zero or more) <see cref="KeyPairInformation"/> instances.</returns>
        public KeyPairInformation[] GetKeys(string userId)
        {
            IList keys0 = PgpConversionHelper.CreateList();
            ICollection keyRingCollection = FindPublicKeyRings(userId);
            foreach (PgpPublicKeyRing keyRing in keyRingCollection)
            {
                // KeyPairs is indexed by master key ID, so each matching ring maps to one entry,
                // in the order FindPublicKeyRings returns them.
                keys0.Add(this.KeyPairs[keyRing.GetPublicKey().KeyId]);
            }
            return PgpConversionHelper.ToTypedArray<KeyPairInformation>(keys0);
        }


        /// <summary>
        /// Gets the list of <see cref="KeyPairInformation"/> instances which provide Revoker subpackets in their signatures which point to the keyId.
        /// </summary>
        /// <param name="keyId">The key ID to check for Designated revokers.</param>
        /// <returns>An array of (zero or more) <see cref="KeyPairInformation"/> instances.</returns>
        public KeyPairInformation[] GetKnownDesignatedRevokers(long keyId)
        {
            PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
            return CollectDesignatedRevokers(keyRing);
        }

        /// <summary>
        /// Gets the list of <see cref="KeyPairInformation"/> instances which provide Revoker subpackets in their signatures which point to the given user id <paramref name="userId"/>.
        /// </summary>
        /// <param name="userId">The user id to check for designated revokers.</param>
        /// <returns>An array of (zero or more) <see cref="KeyPairInformation"/> instances.</returns>
        /// <exception cref="WrongPublicKeyException">If no key matched the given argument.</exception>
        public KeyPairInformation[] GetKnownDesignatedRevokers(string userId)
        {
            PgpPublicKeyRing keyRing = GetPublicKeyRing(userId);
            return CollectDesignatedRevokers(keyRing);
        }

        private KeyPairInformation[] CollectDesignatedRevokers(PgpPublicKeyRing keyRing)
        {

            IList result = PgpConversionHelper.CreateList();
            IEnumerator keyEnum = keyRing.GetPublicKeys().GetEnumerator();
            while (keyEnum.MoveNext())
            {
                PgpPublicKey key = (PgpPublicKey)keyEnum.Current;
                // Only direct-key signatures are searched, on every key in the ring, subkeys
                // included.
                foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    // Only hashed subpackets are read, so a revoker named only in the unhashed
                    // area is not reported. A revoker named by several signatures is added once
                    // per occurrence; the result is not de-duplicated.
                    foreach (SignatureSubpacket rev_packet in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        byte[] sig_package_data = rev_packet.GetData();
                        // The revocation key subpacket holds one class octet and one algorithm
                        // octet before the fingerprint, so skipping two bytes leaves only the
                        // fingerprint. Bouncy Castle's Hex.Encode emits lowercase digits, so this
                        // lookup only hits when keyIdsByFingerprint stores fingerprints in the
                        // same lowercase hex form.
                        string fingerprintHex = PgpConversionHelper.DecodeUtf8Bytes(Hex.Encode(sig_package_data, 2, sig_package_data.Length - 2));
                        if (this.keyIdsByFingerprint.Contains(fingerprintHex))
                        {
                            result.Add(this.KeyPairs[this.keyIdsByFingerprint[fingerprintHex]]);
                        }
                    }
                }

            }
            return PgpConversionHelper.ToTypedArray<KeyPairInformation>(result);
        }

        /// <summary>
        /// Gets the list of <see cref="KeyPairInformation"/> instances which provide ADK subpackets in their signatures which point to the the given user id <paramref name="userId"/>.
        /// </summary>
        /// <param name="userId">The user's id.</param>
        /// <returns>An array of (zero or more) <see cref="KeyPairInformation"/> instances.</returns>
        public KeyPairInformation[] GetKnownAdkKeys(string userId)
        {
            PgpPublicKeyRing keyRing = GetPublicKeyRing(userId);
            return CollectAdkKeys(keyRing);
        }

        /// <summary>
        /// Gets the list of <see cref="KeyPairInformation"/> instances which provide ADK subpackets in their signatures which point to the given <paramref name="keyId"/>.
        /// </summary>
        /// <param name="keyId">The key ID.</param>
        /// <returns>An array of (zero or more) <see cref="KeyPairInformation"/> instances.</returns>
        public KeyPairInformation[] GetKnownAdkKeys(long keyId)
        {
            PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
            return CollectAdkKeys(keyRing);
        }

        private KeyPairInformation[] CollectAdkKeys(PgpPublicKeyRing keyRing)
        {
            byte[] sig_package_data;

            IEnumerator keyEnum;
            IList result = PgpConversionHelper.CreateList();
            string fingerprintHex;
            PgpPublicKey publicKey = keyRing.GetPublicKey();
            keyEnum = keyRing.GetPublicKeys().GetEnumerator();
            while (keyEnum.MoveNext())
            {
                PgpPublicKey key = (PgpPublicKey)keyEnum.Current;
                foreach (PgpSignature signature in key.GetSignatures())
                {
                    // Signatures without hashed subpackets are skipped here rather than
                    // dereferenced.
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket adk_packet in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            sig_package_data = adk_packet.GetData();

                            // Only subpackets issued by the ring's master key (signature.KeyId
                            // equals the master key ID) whose data starts with 0x80 then 0x11 are
                            // taken. The data must be at least two bytes long, or the index raises
                            // IndexOutOfRangeException.
                            if ((signature.KeyId == publicKey.KeyId) && (sig_package_data[0] == 0x80) && (sig_package_data[1] == 0x11))
                            {
                                // As with revokers, the first two bytes are skipped and the
                                // remainder is hex-encoded in lowercase before the fingerprint
                                // lookup.
                                fingerprintHex = PgpConversionHelper.DecodeUtf8Bytes(Hex.Encode(sig_package_data, 2, sig_package_data.Length - 2));
                                if (this.keyIdsByFingerprint.Contains(fingerprintHex))
                                {
                                    result.Add(this.KeyPairs[this.keyIdsByFingerprint[fingerprintHex]]);
                                }
                            }
                        }
                    }
                }
            }
            return PgpConversionHelper.ToTypedArray<KeyPairInformation>(result);
        }

        private void LoadSecretKeys(byte[] keyRingStream)
        {
            // The whole bundle is replaced, not merged, and the timestamp records when it was
            // loaded.
            this.secretKeyBundle = new PgpSecretKeyRingBundle(keyRingStream);
            this.secretKeysTimestamp = DateTime.Now;
        }


        private void LoadPublicKeys(byte[] keyRingStream)
        {
            // The whole bundle is replaced, not merged, and the timestamp records when it was
            // loaded.
            this.publicKeyBundle = new PgpPublicKeyRingBundle(keyRingStream);
            this.publicKeysTimestamp = DateTime.Now;
        }

        /// <summary>
        /// Gets a list of all the Public key user IDs in the keystore
        /// </summary>
        public string[] UserIds { get { return PgpConversionHelper.ToTypedArray<string>(PgpConversionHelper.CopyToList(keyIdsByUserId.Keys)); } }

        /// <summary>
        /// Retrieves the keyIds of public keys in the keystore
        /// </summary>
        public string[] HexKeyIds { get { return PgpConversionHelper.ToTypedArray<string>(PgpConversionHelper.CopyToList(keyIdsByHexId.Keys)); } }


        /// <summary>
        /// Converts given user id <paramref name="userId"/> to its corresponding key id
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <returns>The corresponding key id, or -1 if given user id <paramref name="userId"/> is not known.</returns>
        public long GetKeyIdForUserId(string userId)
        {
            // This is an exact lookup in the user ID index. The partial and case-insensitive
            // settings used by GetKeys(string) do not apply. When several keys share the ID, the
            // first one in its list is returned.
            if (keyIdsByUserId[userId] != null)
            {
                IList tmp = (IList)keyIdsByUserId[userId];
                return (long)tmp[0];
            }

            return -1;
        }

        /// <summary>
        /// Retrives the first key id for a keyID given its 8 char short or 16 char int id. If the 8 or 16 char key id is not unique the first one in the keystore is returned
        /// </summary>
        /// <param name="keyIdHex">8 or 16 byte hex representation of the keyId</param>
        /// <returns>a keyId long If found every 8 char keyId ending in this string will return the same id so (0x3bf85f47, 0x123456783bf85f47) will all return 0x3bf85f47 </returns>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            string keyIdHexStripped = NormalizeHexId(keyIdHex);
            if (fingerprintPattern2.IsMatch(keyIdHexStripped))
            {
                // Text matching fingerprintPattern2 is parsed straight to a key ID without
                // checking that the store holds it. With HexNumber, a 16-digit value whose top bit
                // is set parses to a negative long, e.g. FFFFFFFFFFFFFFFF gives -1. More than 16
                // digits raises OverflowException.
                return long.Parse(keyIdHexStripped, System.Globalization.NumberStyles.HexNumber);
            }

            else if (keyIdsByHexId[keyIdHexStripped] != null)
            {
                IList tmp = (IList)keyIdsByHexId[keyIdHexStripped];
                return (long)tmp[0];
            }
            return -1;
        }

        /// <summary>
        /// Searches the keystore for a matching fingerprint.
        /// </summary>
        /// <param name="fingerprint">A byte[] representation of a fingerprint</param>
        /// <returns>-1 if not found or long if found.</returns>
        public long GetKeyIdForFingerprint(string fingerprint)
        {


            // An exact lookup in the fingerprint index. The text must be in the same form the
            // index stores.
            if (keyIdsByFingerprint[fingerprint] != null)
            {
                IList tmp = (IList)keyIdsByFingerprint[fingerprint];
                return (long)tmp[0];
            }

            return -1;

        }

        /// <summary>
        /// returns the secret keyring data
        /// </summary>
        public byte[] GetSecretKeysData()
        {
            return secretKeyBundle.GetEncoded();
        }

        /// <summary>
        /// returns the public keyring data
        /// </summary>
        public byte[] GetPublicKeysData()
        {
            return publicKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Retrieves the Public Key Ring objects that match the given User ID
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <returns>Keyring bytes or null if not found</returns>
        public byte[] GetPublicKeysWithUserId(string userId)
        {
            ICollection ringCollection = FindPublicKeyRings(userId);
            // When no user ID matches, text shaped like a key ID falls back to a key ID lookup.
            if (ringCollection.Count == 0)
            {
                //search for keyId match
                if (fingerprintPattern.IsMatch(userId) || fingerprintPattern2.IsMatch(userId))
                {
                    long keyId = this.GetKeyIdForKeyIdHex(userId);
                    return GetPublicKeyWithKeyId(keyId);
                }
            }

            // With no match and no key-ID-shaped text, an empty bundle is encoded. The result is
            // then an empty array, not null.
            PgpPublicKeyRingBundle retCol = new PgpPublicKeyRingBundle((IEnumerable)ringCollection);
            return retCol.GetEncoded();

        }

        /// <summary>
        /// Retrieves the public key ring with the given key ID.
        /// </summary>
        /// <param name="keyId">The long representation of the keyId.</param>
        /// <returns>The keyring or null if no matches are found</returns>
        public byte[] GetPublicKeyWithKeyId(long keyId)
        {
            PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
            return keyRing.GetEncoded();
        }

        /// <summary>
        /// Loads a Public Key keyring from inputstream and returns a <see cref="KeyPairInformation"/> object containing the keyring.
        /// </summary>
        /// <param name="publicKeyStream">Input stream that contains the Public Key Ring.</param>
        /// <returns>The KeyPairInformation containing the keyring.</returns>
        public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
        {
            int i;
            KeyPairInformation ret = null;
            PgpPublicKeyRing keyRing;
            IList tmpList = ReadKeyRings(publicKeyStream, null);
            bool objectFound = false;
            for (i = 0; i < tmpList.Count; i++)
            {
                object pgpObject = tmpList[i];
                if (pgpObject is PgpPublicKeyRing)
                {
                    objectFound = true;
                    keyRing = (PgpPublicKeyRing)pgpObject;
                    //if we've already got a copy of this KeyRing update it with this new one.
                    try
                    {
                        // Bouncy Castle bundles are immutable and AddPublicKeyRing rejects a ring
                        // whose master key ID is already present. The old ring is therefore
                        // removed first, so the imported copy replaces it instead of failing.
                        if (publicKeyBundle.Contains(keyRing.GetPublicKey().KeyId))
                        {
                            // The returned bundle has to be assigned back; the old instance is
                            // left unchanged.
                            publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, keyRing);
                        }
                    }
                    catch (PgpException)
                    {
                        //no-op
                    }

                    publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, keyRing);

                    ret = IndexPublicRing(keyRing);

                    RaiseLogFormatted(StringTable.GetString(1487041828), ret.KeyIdHex);

                    // Only the first public ring in the stream is imported. Any later rings are
                    // read and then ignored.
                    break;
                }
            }
            // A stream holding no public ring, for example only secret rings, fails here, and no
            // change is raised.
            if (!objectFound)
            {
                throw new WrongPublicKeyException(StringTable.GetString(1487041862));
            }

            // The change notification is raised only after the bundle and the indexes are both
            // updated.
            RaiseChanged(false);
            return ret;
        }


        /// <summary>
        /// Import a <see cref="KeyPairInformation"/> into the keystore
        /// </summary>
        /// <param name="keyPair">the KeyPairInformation to import into the keystore</param>
        /// <returns>an inporeted <see cref="KeyPairInformation"/> from this keystore</returns>
        public KeyPairInformation ImportKeyPair(KeyPairInformation keyPair)
        {

            MemoryStream outStream = new MemoryStream();
            try
            {
                // The pair is serialized and parsed back through LoadKeyPairs, so the returned
                // object belongs to this store, not the caller's instance.
                keyPair.ExportKeyPair(outStream, false);
                // Writing leaves the position at the end; without rewinding, LoadKeyPairs would
                // read nothing.
                outStream.Position = 0;
                // Only the first loaded pair is returned. An empty result from LoadKeyPairs raises
                // IndexOutOfRangeException.
                return this.LoadKeyPairs(outStream, null)[0];
            }
            finally { outStream.Dispose(); }
        }

        /// <summary>
        /// Loads a private key keyring from <paramref name="privateKeyStream"/> into the <see cref="KeyStore"/>
        /// </summary>
        /// <param name="privateKeyStream">Stream that contains private Key Ring.</param>
        /// <returns><see cref="KeyPairInformation"/> for the key that was imported. If a private key keyring contains more than one key it returns the first</returns>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
        {
            return ImportPrivateKey(privateKeyStream, null);
        }

        /// <summary>
        /// Loads a private key keyring from inputstream and returns <see cref="KeyPairInformation"/> it
        /// </summary>
        /// <param name="privateKeyStream">Stream that contains the Private Key Ring.</param>
        /// <param name="password">Password for unlocking private keyring stored in <paramref name="privateKeyStream"/></param>
        /// <returns><see cref="KeyPairInformation"/> for the key that was imported. If a private key keyring contains more than one key it returns the first</returns>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
        {
            IList tmpList = ReadKeyRings(privateKeyStream, password);
            KeyPairInformation ret = null;
            bool objectFound = false;
            for (int i = 0; i < tmpList.Count; i++)
            {
                object pgpObject = tmpList[i];
                if (pgpObject is PgpSecretKeyRing)
                {
                    objectFound = true;
                    // The password check runs only when a password is given. With null, the ring
                    // is imported without being unlocked.
                    PgpSecretKeyRing keyRing = (PgpSecretKeyRing)pgpObject;

                    //unlock the private key ring to check the passwords match
                    if (password != null && !CanUnlockKeyRing(keyRing, password.ToCharArray()))
                    {
                        throw new WrongPasswordException(StringTable.GetString(1487041947));
                    }

                    //if we've already got a copy of this KeyRing update it with this new one.
                    try
                    {
                        // Same replace-then-add order as for public rings. An existing secret ring
                        // with this master key ID is dropped so the imported one takes its place.
                        if (secretKeyBundle.Contains(keyRing.GetPublicKey().KeyId))
                        {
                            secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, keyRing);
                        }
                    }
                    catch (PgpException)
                    {
                        //no-op
                    }

                    secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, keyRing);

                    //extract public key rings from the secret one 
                    MemoryStream tmpOutStream = new MemoryStream(1024 * 1024);
                    // The buffer created just above starts at 1 MiB and grows if needed. Each
                    // secret key's public half is encoded back to back, and the concatenation is
                    // parsed as one public ring, so subkeys stay with their master key.
                    foreach (PgpSecretKey key in keyRing.GetSecretKeys())
                    {
                        PgpPublicKey pub = key.PublicKey;
                        if (null != pub)
                        {
                            byte[] bytesPub = pub.GetEncoded();
                            tmpOutStream.Write(bytesPub, 0, bytesPub.Length);
                        }
                    }
                    PgpPublicKeyRing pubKeyRing = new PgpPublicKeyRing(tmpOutStream.ToArray());

                    try
                    {
                        // An existing public ring is kept as it is, unlike ImportPublicKey, which
                        // replaces it. The derived ring is only added and indexed when no public
                        // ring has this master key ID.
                        if (!publicKeyBundle.Contains(keyRing.GetPublicKey().KeyId))
                        {
                            publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pubKeyRing);
                            IndexPublicRing(pubKeyRing);
                        }
                    }
                    catch (PgpException)
                    {
                        //no-op
                    }

                    // KeyPairs is keyed by the master key ID, the same value used for both
                    // bundles.
                    long keyId = keyRing.GetPublicKey().KeyId;
                    ret = (KeyPairInformation)KeyPairs[keyId];
                    // An existing entry keeps its current PublicRing. Only a new entry takes the
                    // ring derived from the secret keys.
                    if (ret == null)
                    {
                        //only create a new KeyPairInformation for new keys,
                        //e.g. when importing a private key with no public key at all
                        ret = new KeyPairInformation(DefaultKeyStoreName);
                        ret.PublicRing = pubKeyRing;
                        KeyPairs.Add(keyId, ret);
                    }
                    // The private ring is always replaced, even on an existing entry.
                    ret.PrivateRing = keyRing;

                    RaiseLogFormatted(StringTable.GetString(1487041912), ret.KeyIdHex);

                    // As with public import, only the first secret ring in the stream is taken.
                    break;
                }
            }

            if (!objectFound)
            {
                throw new WrongPrivateKeyException(StringTable.GetString(1487041997));
            }

            RaiseChanged(false);
            return ret;
        }

        /// <summary>
        /// Loads a keyring from inputstream and imports it into this keystore.
        /// </summary>
        /// <param name="keyRingStream"><code>InputStream</code>to a stream that contains both the Private and Public Key Rings.</param>
        /// <returns>An array of <code>KeyPairInformation</code> objects, one for each key loaded from input stream.</returns>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
        {
            return ImportKeyRing(keyRingStream, null);
        }

        /// <summary>
        /// Loads a keyring from inputstream using the supplied password for unlocking private keys
        /// </summary>
        /// <param name="keyRingStream"><code>InputStream</code> to a stream that contains both the Private and Public Key Rings.</param>
        /// <param name="password">Password for unlocking private key rings in <code>keyRingStream</code>.</param>
        /// <returns>An array of <code>KeyPairInformation</code> objects, one for each key loaded from input stream.</returns>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream, string password)
        {
            return this.LoadKeyPairs(keyRingStream, password);
        }

        /// <summary>
        /// Imports the contents of a keystore into this keystore. 
        /// This would be for instance if your merging two external keystores
        /// </summary>
        /// <param name="keyStore">the <see cref="KeyStore"/> containing keys to merge into this one</param>
        /// <returns>And array of <see cref="KeyPairInformation"/> for each key loaded from this keystore.</returns>
        public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
        {
            // The other store's bundles are serialized and re-imported, so this store gets its own
            // ring objects. Public rings are imported before secret rings.
            Stream publicKeystore = new MemoryStream(keyStore.publicKeyBundle.GetEncoded());
            Stream privateKeystore = new MemoryStream(keyStore.secretKeyBundle.GetEncoded());
            // Neither call passes a password, so secret rings are imported without an unlock
            // check.
            KeyPairInformation[] publicKeyStoreKeys = ImportKeyRing(publicKeystore);
            KeyPairInformation[] privateKeyStoreKeys = ImportKeyRing(privateKeystore);

            IList returnList = PgpConversionHelper.CreateListWithCapacity(publicKeyStoreKeys.Length + privateKeyStoreKeys.Length);
            // The wasMerged entries line up index for index with privateKeyStoreKeys. They mark
            // private results already folded into a public result.
            bool[] wasMerged = new bool[privateKeyStoreKeys.Length];

            foreach (KeyPairInformation publicOnlyKey in publicKeyStoreKeys)
            {
                //let's see if we've got a match and merge them into one keyring
                for (int k = 0; k < privateKeyStoreKeys.Length; k++)
                {
                    KeyPairInformation privateKey = privateKeyStoreKeys[k];
                    // Pairing is by master key ID. The first matching private result is attached,
                    // and the loop moves to the next public key.
                    if (publicOnlyKey.KeyId == privateKey.KeyId)
                    {
                        wasMerged[k] = true;
                        publicOnlyKey.PrivateRing = privateKey.PrivateRing;
                        break;
                    }
                }
                returnList.Add(publicOnlyKey);
            }
            //if we still have some KeyRings in the privateKeyStoreKeys array
            //that weren't present in the public as well add them to the list
            for (int i = 0; i < wasMerged.Length; i++)
            {
                // Private results with no public counterpart go after all the public ones. Order:
                // public results in import order, then the unpaired private ones.
                if (!wasMerged[i])
                {
                    returnList.Add(privateKeyStoreKeys[i]);
                }
            }

            return PgpConversionHelper.ToTypedArray<KeyPairInformation>(returnList);
        }

        /// <summary>
        /// Exports a public key to the specified stream.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns>Public PGP key ring containing single public key for the given user</returns>
        public string ExportPublicKeyAsString(string userId)
        {
            MemoryStream outStream = new MemoryStream();
            try
            {
                PgpPublicKeyRing keyRing = GetPublicKeyRing(userId);
                Stream fout = new ArmoredOutputStream(outStream);
                // The armored wrapper must be disposed before the buffer is read, because the
                // armor footer is only written on dispose.
                try { ApplyArmorHeaders(fout); keyRing.Encode(fout, true); }
                finally { fout.Dispose(); }

                // Reading happens after fout is disposed, so the string holds the complete armor
                // block.
                return PgpConversionHelper.MemoryStreamToString(outStream);
            }
            finally { outStream.Dispose(); }
        }

        /// <summary>
        /// Exports a public key to the specified stream.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        /// <returns>Public PGP key ring containing single public key for the given keyId</returns>
        public string ExportPublicKeyAsString(long keyId)
        {
            MemoryStream outStream = new MemoryStream();
            try
            {
                PgpPublicKeyRing keyRing = GetPublicKeyRingByKeyId(keyId);
                Stream fout = new ArmoredOutputStream(outStream);
                try { ApplyArmorHeaders(fout); keyRing.Encode(fout, true); }
                finally { fout.Dispose(); }

                return PgpConversionHelper.MemoryStreamToString(outStream);
            }
            finally { outStream.Dispose(); }
        }

        /// <summary>
        /// Retrieves a <see cref="PgpPublicKeyRing"/> given its <code>userId</code> and
        /// stores it into <code>outStream</code>.
        /// </summary>
        /// <param name="outStream">Where to save exported Public key. This stream is <b>not closed</b> 
        /// and remains upon us to close it.</param>
        /// <param name="userId">The user id associated with the requested key.</param>
        /// <param name="asciiArmored">A flag, indicating whether the output should be ASCII 
        /// armored or binary.</param>
        /// <exception cref="WrongPublicKeyException">If requested <code>userId</code> is not 
        /// known to the <see cref="KeyStore"/>.</exception>
        public virtual void ExportPublicKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRing(userId);
            WritePublicKeyRing(pubKeyRing, outStream, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }

        /// <summary>
        /// Retrieves a public key identified by <code>keyId</code> and
        /// stores it into <code>outStream</code>.
        /// </summary>
        /// <param name="outStream">Where to save exported Public key. This stream is <b>not closed</b> 
        /// and remains upon us to close it.</param>
        /// <param name="keyId">The key id associated with the requested public key.</param>
        /// <param name="asciiArmored">A flag, indicating whether the output should be ASCII 
        /// armored or binary.</param>
        /// <exception cref="WrongPublicKeyException">If a key with requested <code>keyId</code> is not 
        /// known to the <see cref="KeyStore"/>.</exception>
        public virtual void ExportPublicKey(Stream outStream, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRingByKeyId(keyId);
            WritePublicKeyRing(pubKeyRing, outStream, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }

        /// <summary>
        /// Retrieves a <see cref="PgpPublicKeyRing"/> given its <code>userId</code> and
        /// stores it into a file stream named <code>fileName</code>. If a file with
        /// same name exists it will be overwritten.
        /// </summary>
        /// <param name="fileName">File name where to write the exported Public key..</param>
        /// <param name="userId">The user id associated with the requested key.</param>
        /// <param name="asciiArmored">A flag, indicating whether the output should be ASCII 
        /// armored or binary.</param>
        /// <exception cref="WrongPublicKeyException">If requested <code>userId</code> is not 
        /// known to the <see cref="KeyStore"/>.</exception>
        public virtual void ExportPublicKey(String fileName, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRing(userId);
            WritePublicKeyRing(pubKeyRing, fileName, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }

        /// <summary>
        /// Retrieves a public key identified by <code>keyId</code> and
        /// stores it into a file stream named <code>fileName</code>. If a file with
        /// same name exists it will be overwritten.
        /// </summary>
        /// <param name="fileName">File name where to write the exported Public key.</param>
        /// <param name="keyId">The key id associated with the requested public key.</param>
        /// <param name="asciiArmored">A flag, indicating whether the output should be ASCII 
        /// armored or binary.</param>
        /// <exception cref="WrongPublicKeyException">If a key with requested <code>keyId</code> is not 
        /// known to the <see cref="KeyStore"/>.</exception>
        public virtual void ExportPublicKey(String fileName, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRingByKeyId(keyId);
            WritePublicKeyRing(pubKeyRing, fileName, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }

        /// <summary>
        /// Retrieves a public key with requested <code>userId</code> from the keystore,
        /// stores it into a memory stream and returns the result.
        /// </summary>
        /// <param name="userId">The user id associated with the requested key.</param>
        /// <returns><see cref="MemoryStream"/> holding the exported public key in binary format.</returns>
        /// <exception cref="WrongPublicKeyException">If requested <code>userId</code> is not 
        /// known to the <see cref="KeyStore"/>.</exception>
        public Stream ExportPublicKeyStream(string userId)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRing(userId);
            return new MemoryStream(pubKeyRing.GetEncoded());
        }

        /// <summary>
        /// Retrieves a public key with requested <code>keyId</code> from the keystore,
        /// stores it into a memory stream and returns the result.
        /// </summary>
        /// <param name="keyId">The key id associated with the requested key.</param>
        /// <returns><see cref="MemoryStream"/> holding the exported public key in binary format.</returns>
        /// <exception cref="WrongPublicKeyException">If a key with requested <code>keyId</code> is 
        /// not known to the <see cref="KeyStore"/>.</exception>
        public Stream ExportPublicKeyStream(long keyId)
        {
            PgpPublicKeyRing pubKeyRing = GetPublicKeyRingByKeyId(keyId);
            return new MemoryStream(pubKeyRing.GetEncoded());
        }


        internal static void WriteSecretKeyRing(PgpSecretKeyRing keyRing, Stream outStream, bool asciiArmored, string versionHeader, string armorHeader)
        {
            if (asciiArmored)
            {
                // Disposing the wrapper in finally writes the armor footer even if encoding fails
                // partway.
                Stream tmpStream = new ArmoredOutputStream(outStream);
                try
                {
                    ApplyArmorHeaders(tmpStream, versionHeader, armorHeader);
                    keyRing.Encode(tmpStream);
                }
                finally
                {
                    tmpStream.Dispose();
                }

            }
            else
            {
                // Binary output goes straight to the caller's stream, which stays open.
                keyRing.Encode(outStream);
            }
        }

        internal static void WritePublicKeyRing(PgpPublicKeyRing keyRing, Stream outStream, bool asciiArmored, string versionHeader, string armorHeader)
        {
            if (asciiArmored)
            {
                Stream tmpStream = new ArmoredOutputStream(outStream);
                try
                {
                    ApplyArmorHeaders(tmpStream, versionHeader, armorHeader);
                    keyRing.Encode(tmpStream, true);
                }
                finally
                {
                    tmpStream.Dispose();
                }

            }
            else
            {
                keyRing.Encode(outStream);
            }
        }


        internal static void WritePublicKeyRing(PgpPublicKeyRing keyRing, string fileName, bool asciiArmored, string versionHeader, string armorHeader)
        {
            using (Stream fout = File.Create(fileName))
            {
                WritePublicKeyRing(keyRing, fout, asciiArmored, versionHeader, armorHeader);
            }
        }

        internal static void WriteSecretKeyRing(PgpSecretKeyRing keyRing, string fileName, bool asciiArmored, string versionHeader, string armorHeader)
        {
            using (Stream fout = File.Create(fileName))
            {
                WriteSecretKeyRing(keyRing, fout, asciiArmored, versionHeader, armorHeader);
            }
        }

        #region ExportKeyRing


        /// <summary>
        /// Exports both public and private keys to <paramref name="fileName"/> on file system.
        /// The keys are being ASCII armored which means that are stored in ASCII text file.
        /// </summary>
        /// <param name="fileName">Address of the file that will be written.</param>
        /// <param name="userId">The user ID of the key.</param>
        public virtual void ExportKeyRing(string fileName, string userId)
        {
            ExportKeyRing(fileName, userId, true);

        }

        /// <summary>
        /// Exports Private and Public <paramref name="asciiArmored"/> keys into a specified file name.
        /// </summary>
        /// <param name="fileName">Address of the file to export keyring to. If file exists it will be overwritten.</param>
        /// <param name="userId">The user ID of the key.</param>
        /// <param name="asciiArmored">Indicates whether the output file should be bAscii armored or not</param>
        /// <exception cref="WrongPublicKeyException">If public key with requested <paramref name="userId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        public virtual void ExportKeyRing(string fileName, string userId, bool asciiArmored)
        {
            // File.Create truncates an existing file before any lookup. A missing public key still
            // leaves the file created, either empty or holding only the secret part.
            using (Stream fout = File.Create(fileName))
            {

                try
                {
                    // The secret part is optional here. A missing private key is swallowed below,
                    // and only the public ring is written.
                    PgpSecretKeyRing secKeyRing = GetSecretKeyRingByUserId(userId);
                    if (asciiArmored)
                    {
                        // Secret and public rings go out as two separate armor blocks, secret
                        // first, each with its own headers and footer.
                        Stream aout = new ArmoredOutputStream(fout);
                        try
                        {
                            this.ApplyArmorHeaders(aout);
                            secKeyRing.Encode(aout);
                        }
                        finally { aout.Dispose(); }

                    }
                    else
                    {
                        secKeyRing.Encode(fout);
                    }
                }
                catch (WrongPrivateKeyException) { /* we need private keys optional in this method so ignore the exception*/ }


                // Unlike the secret lookup, a missing public key is not caught and propagates
                // after the file is created.
                PgpPublicKeyRing pubKeyRing = GetPublicKeyRing(userId);
                if (asciiArmored)
                {
                    Stream aout = new ArmoredOutputStream(fout);
                    try
                    {
                        this.ApplyArmorHeaders(aout);
                        pubKeyRing.Encode(aout, true);
                    }
                    finally { aout.Dispose(); }
                }
                else
                {
                    pubKeyRing.Encode(fout);
                }
            }
        }

        /// <summary>
        /// Exports both public and private keys to <paramref name="fileName"/> on file system.
        /// </summary>
        /// <param name="fileName">Where to save exported key. If file exists it will be overwritten.</param>
        /// <param name="keyId">The key id associated with the requested public key.</param>
        /// <param name="asciiArmored">Indicates whether the output file should be Ascii armored or not.</param>
        /// <exception cref="WrongPrivateKeyException">If private key with requested <paramref name="keyId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        /// <exception cref="WrongPublicKeyException">If public key with requested <paramref name="keyId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        public virtual void ExportKeyRing(string fileName, long keyId, bool asciiArmored)
        {
            // FileMode.Create overwrites an existing file. FileShare.ReadWrite lets other handles
            // read or write the file while the export runs.
            Stream fout = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            try
            {
                ExportKeyRing(fout, keyId, asciiArmored);

            }
            finally
            {
                fout.Dispose();
            }
        }


        /// <summary>
        /// Save the Keyring from the keystore  given its keyid to a <see cref="String"/> representation of the armoured keyring. 
        /// </summary>
        /// <param name="keyId">keyId for the Secret Key</param>
        /// <returns>A <code>string</code> representation of the ascii armored keyring</returns>
        public virtual string ExportKeyRingAsString(long keyId)
        {
            MemoryStream sOut = new MemoryStream();
            try
            {
                ExportKeyRing(sOut, keyId, true);
                // The buffer is read only after ExportKeyRing has returned, so the armored output
                // is complete.
                return PgpConversionHelper.MemoryStreamToString(sOut);

            }
            finally { sOut.Dispose(); }

        }

        /// <summary>
        /// Saves the Keyring from the keystore for the given userId a <see cref="String"/> representation of the armoured keyring
        /// </summary>
        /// <param name="userId">userId for the Secret Key</param>
        /// <returns>A <code>string</code> representation of the ascii armored keyring</returns>
        public virtual string ExportKeyRingAsString(string userId)
        {
            MemoryStream sOut = new MemoryStream();
            try
            {
                ExportKeyRing(sOut, userId, true);
                return PgpConversionHelper.MemoryStreamToString(sOut);
            }
            finally
            {
                sOut.Dispose();
            }
        }
        /// <summary>
        /// Exports both public and private keys to <paramref name="fileName"/> on file system.
        /// </summary>
        /// <param name="fileName">Where to save exported key. If file exists it will be overwritten.</param>
        /// <param name="keyId">The key id associated with the requested public key.</param>
        /// <exception cref="WrongPrivateKeyException">If private key with requested <paramref name="keyId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        /// <exception cref="WrongPublicKeyException">If public key with requested <paramref name="keyId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        public virtual void ExportKeyRing(string fileName, long keyId)
        {
            Stream fout = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            try
            {
                ExportKeyRing(fout, keyId, true);
            }
            finally
            {
                fout.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Exports a private key to a file <paramref name="fileName"/>. If file exists it will be overwritten.
        /// </summary>
        /// <param name="fileName">Where to save exported key.</param>
        /// <param name="userId">The user ID.</param>
        /// <param name="asciiArmored">Indicates whether the output file should be Ascii armored or not.</param>
        /// <exception cref="WrongPrivateKeyException">If private key with requested <paramref name="userId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        public virtual void ExportPrivateKey(string fileName, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secKeyRing = GetSecretKeyRingByUserId(userId);
            WriteSecretKeyRing(secKeyRing, fileName, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }

        /// <summary>
        /// Exports a private key to a file <paramref name="fileName"/> on file system.
        /// </summary>
        /// <param name="fileName">Where to save exported key. If file exists it will be overwritten.</param>
        /// <param name="keyId">The key id associated with the requested public key.</param>
        /// <param name="asciiArmored">Indicates whether the output file should be Ascii armored or not.</param>
        /// <exception cref="WrongPrivateKeyException">If private key with requested <paramref name="keyId"/> does not exist in the <see cref="KeyStore"/>.</exception>
        public virtual void ExportPrivateKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpSecretKeyRing secKeyRing = GetSecretKeyRingByKeyId(keyId);
            WriteSecretKeyRing(secKeyRing, fileName, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }

        /// <summary>
        /// Exports a private key to the given output stream <paramref name="outStream"/>
        /// </summary>
        /// <param name="outStream">Where to save exported key. This stream is not closed.</param>
        /// <param name="userId">The user ID.</param>
        /// <param name="asciiArmored">Indicates whether the output file should be Ascii armored or not.</param>
        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secKeyRing = GetSecretKeyRingByUserId(userId);
            WriteSecretKeyRing(secKeyRing, outStream, asciiArmored, DefaultKeyStoreName, commentHeaderValue);
        }
    }
}
