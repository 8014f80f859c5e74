using System;
using System.Collections;
using System.IO;
using System.Linq;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Encoders;

namespace CalvoRia.Pgp
{
	public partial class KeyStore
	{
		public const string ELGAMAL = "ELGAMAL";
		public const string DSA = "DSA";
		public const string RSA = "RSA";
		public const string EC = "EC";


		/// <summary>
		/// The pubcollection.
		/// </summary>
		internal PgpPublicKeyRingBundle pubCollection = new PgpPublicKeyRingBundle(CalvoRia.BC.BaseLib.CreateArrayList().Cast<PgpObject>());
		/// <summary>
		/// The seccollection.
		/// </summary>
		internal PgpSecretKeyRingBundle secCollection = new PgpSecretKeyRingBundle(CalvoRia.BC.BaseLib.CreateArrayList().Cast<PgpObject>());
		/// <summary>
		/// The keystore filename.
		/// </summary>
		private string keystoreFileName = string.Empty;
		/// <summary>
		/// The keystore password.
		/// </summary>
		private string keystorePassword = string.Empty;
		/// <summary>
		/// The in memory.
		/// </summary>
		private bool inMemory;
		/// <summary>
		/// The pub modified date.
		/// </summary>
		private DateTime pubModifiedDate;
		/// <summary>
		/// The sec modified date.
		/// </summary>
		private DateTime secModifiedDate;
		/// <summary>
		/// The autosave.
		/// </summary>
		private bool autoSave = true;
		/// <summary>
		/// The backup on save.
		/// </summary>
		private bool backupOnSave = true;

		/// <summary>
		/// The partial match.
		/// </summary>
		private bool partialMatch = true;
		/// <summary>
		/// The case sensitive match.
		/// </summary>
		private bool caseSensitiveMatch = true;
		/// <summary>
		/// The max trust depth check.
		/// </summary>
		private byte maxTrustDepthCheck = 3;
		/// <summary>
		/// The marginals needed.
		/// </summary>
		private byte marginalsNeeded = 3;
		/// <summary>
		/// The use utc date.
		/// </summary>
		private bool useUtcDate = true;
		/// <summary>
		/// The kek cypher.
		/// </summary>
		private CypherAlgorithm kekCypher = CypherAlgorithm.CAST5;
		/// <summary>
		/// The pgp 6 compatible.
		/// </summary>
		private bool pgp6Compatible;
		/// <summary>
		/// The force 2048 bit dsa.
		/// </summary>
		private bool force2048bitDSA;

		/// <summary>
		/// The ascii version header.
		/// </summary>
		private string asciiVersionHeader;
		/// <summary>
		/// The ascii comment header.
		/// </summary>
		private string asciiCommentHeader;
		/// <summary>
		/// The treat private keys as trusted.
		/// </summary>
		private bool treatPrivateKeysAsTrusted;

		/// <summary>
		/// The user ids.
		/// </summary>
		private IDictionary userIds = CalvoRia.BC.BaseLib.CreateHashtable();
		/// <summary>
		/// The key hex ids.
		/// </summary>
		private IDictionary keyHexIds = CalvoRia.BC.BaseLib.CreateHashtable();
		/// <summary>
		/// The fingerprints.
		/// </summary>
		private IDictionary fingerprints = CalvoRia.BC.BaseLib.CreateHashtable();
		/// <summary>
		/// The keys.
		/// </summary>
		internal IDictionary keys = CalvoRia.BC.BaseLib.CreateHashtable();

		/// <summary>
		/// Occurs when the keystore is saved.
		/// </summary>
		public event SaveHandler OnSave;
		/// <summary>
		/// Occurs when a key is not found.
		/// </summary>
		public event KeyNotFoundHandler OnKeyNotFound;
		/// <summary>
		/// Occurs when a log message is produced.
		/// </summary>
		public event EventHandler<LogEventArgs> LogMessageEvent;

		/// <summary>
		/// Indicates whether the keystore is currently in memory only, or has a
		/// physical file object backed.  If the keystore is in memory, calling
		/// save() will have no affect.
		/// </summary>
		/// <value><c>true</c> if this instance is in memory; otherwise, <c>false</c>.</value>
		public bool IsInMemory
		{
			get
			{
				return this.inMemory;
			}
		}
		/// <summary>
		/// Gets the name of the file.
		/// </summary>
		/// <value>The name of the file.</value>
		public string FileName
		{
			get
			{
				return this.keystoreFileName;
			}

		}
		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>The password.</value>
		public string Password
		{
			get
			{
				return this.keystorePassword;
			}
			set
			{
				this.keystorePassword = value;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="CalvoRia.Pgp.KeyStore"/> is autosave.
		/// </summary>
		/// <value><c>true</c> if autosave; otherwise, <c>false</c>.</value>
		public bool AutoSave
		{
			get
			{
				return this.autoSave;
			}
			set
			{
				this.autoSave = value;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="CalvoRia.Pgp.KeyStore"/> instance creates a backups on save().
		/// Backup file uses the name of keystore and appends to it '.backup'.
		/// </summary>
		/// <value><c>true</c> if backup on save; otherwise, <c>false</c>.</value>
		public bool BackupOnSave
		{
			get { return this.backupOnSave; }
			set { this.backupOnSave = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to use partial matches by given methods for getting keys from userId
		/// </summary>
		public bool PartialMatchUserIds
		{
			get
			{
				return this.partialMatch;
			}
			set
			{
				this.partialMatch = value;
			}
		}

		/// <summary>
		/// Gets or sets a value for Key Encription Cypher
		/// </summary>
		public CypherAlgorithm KEKCypher
		{
			get
			{
				return kekCypher;
			}
			set
			{
				kekCypher = value;
			}
		}

		/// <summary>
		///  Gets or sets a value for DSA signing keys. Generate 2048 bit DSA keys, if true.
		/// </summary>
		public bool Force2048bitDSA
		{
			get
			{
				return force2048bitDSA;
			}
			set
			{
				force2048bitDSA = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="CalvoRia.Pgp.KeyStore"/> to be pgp6 comparible.
		/// </summary>
		/// <value><c>true</c> if generate P ph P6 compatible keys; otherwise, <c>false</c>.</value>
		private bool GeneratePgp6CompatibleKeys
		{
			get
			{
				return pgp6Compatible;
			}
			set
			{
				pgp6Compatible = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether [case sensitive match user ids].
		/// </summary>
		/// <value><c>true</c> if [case sensitive match user ids]; otherwise, <c>false</c>.</value>
		public bool CaseSensitiveMatchUserIds
		{
			get
			{
				return caseSensitiveMatch;
			}
			set
			{
				caseSensitiveMatch = value;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether to add one to certification_level when checking the validity of a certification.
		/// </summary>
		/// <value><c>true</c> if [treat private keys as ultimately trusted]; otherwise, <c>false</c>.</value>
		public bool TreatPrivateKeysAsUltimatelyTrusted
		{
			get
			{
				return treatPrivateKeysAsTrusted;
			}
			set
			{
				treatPrivateKeysAsTrusted = value;
			}
		}
		/// <summary>
		/// Gets or sets the max trust depth.
		/// </summary>
		/// <value>The max trust depth.</value>
		public byte MaxTrustDepth
		{
			get
			{
				return maxTrustDepthCheck;
			}
			set
			{
				maxTrustDepthCheck = value;
			}
		}
		/// <summary>
		/// Gets or sets how many fully trusted sigs are needed.
		/// </summary>
		/// <value>The marginals needed.</value>
		public byte MarginalsNeeded
		{
			get
			{
				return marginalsNeeded;
			}
			set
			{
				marginalsNeeded = value;
			}
		}
		/// <summary>
		/// Use UTC date and time in the creation time of keys and backup the of keystores (when applicable)
		/// </summary>
		/// <value><c>true</c> if [use UTC date]; otherwise, <c>false</c>.</value>
		public bool UseUtcDate
		{
			get
			{
				return useUtcDate;
			}
			set
			{
				useUtcDate = value;
			}
		}
		/// <summary>
		/// Gets or sets the ascii comment header.
		/// </summary>
		/// <value>The ascii comment header.</value>
		public string AsciiCommentHeader
		{
			get
			{
				// The getter adds the "Comment: " prefix, but the setter stores the raw value.
				// Setting "x" therefore reads back as "Comment: x", so the value does not
				// round-trip.
				return "Comment: " + asciiCommentHeader;
			}
			set
			{
				asciiCommentHeader = value;
			}
		}
		/// <summary>
		/// Gets or sets the ascii version header.
		/// </summary>
		/// <value>The ascii version header.</value>
		public string AsciiVersionHeader
		{
			get
			{
				// The getter adds the "Version: " prefix, but the setter stores the raw value, so
				// the value does not round-trip either.
				return "Version: " + asciiVersionHeader;
			}
			set
			{
				asciiVersionHeader = value;
			}
		}

		/// <summary>
		/// Sets the ascii version header.
		/// </summary>
		/// <param name="s">The s.</param>
		internal void SetAsciiVersionHeader(Stream s)
		{
			// Streams that are not armored are left unchanged. The Comment header is written only
			// when one has been set.
			if (s is ArmoredOutputStream)
			{
				((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
				if (!string.IsNullOrEmpty(asciiCommentHeader))
				{
					((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
				}
			}
		}
		/// <summary>
		/// Sets the ascii version header.
		/// </summary>
		/// <param name="s">The s.</param>
		/// <param name="asciiVersionHeader">The ascii version header.</param>
		/// <param name="asciiCommentHeader">The ascii comment header.</param>
		internal static void SetAsciiVersionHeader(Stream s, string asciiVersionHeader, string asciiCommentHeader)
		{
			// This works like the instance overload, but the header values are passed in, so
			// static export helpers can use it.
			if (s is ArmoredOutputStream)
			{
				((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
				if (!string.IsNullOrEmpty(asciiCommentHeader))
				{
					((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
				}
			}
		}

		/// <summary>
		/// Keys the id to hex.
		/// </summary>
		/// <returns>The id to hex.</returns>
		/// <param name="keyId">Key identifier.</param>
		public static string KeyIdToHex(long keyId)
		{
			// Keeps only the last 8 hex digits, the short key id. For example 0x1234567890ABCDEF
			// gives "90ABCDEF". An id under 8 digits comes back unpadded, so 0xABC gives "ABC". A
			// negative id formats as 16 two's-complement digits before it is cut.
			string hex = keyId.ToString("X").ToUpper();

			if (hex.Length < 8)
			{
				return hex;
			}

			return hex.Substring(hex.Length - 8);
		}
		/// <summary>
		/// Keys the id to long hex.
		/// </summary>
		/// <returns>The id to long hex.</returns>
		/// <param name="keyId">Key identifier.</param>
		public static string KeyIdToLongHex(long keyId)
		{
			// Returns the full id with no zero padding. An id whose top bit is set formats as 16
			// two's-complement digits, not with a minus sign.
			return keyId.ToString("X").ToUpper();
		}

		/// <summary>
		/// Opens the in memory.
		/// </summary>
		/// <returns>The in memory.</returns>
		public static KeyStore OpenInMemory()
		{
			// No file is attached to this store, so IsInMemory is true and saving writes nothing.
			return new KeyStore();
		}

		/// <summary>
		/// Opens a key store file.
		/// </summary>
		/// <returns>The file.</returns>
		/// <param name="keystoreFile">Keystore file.</param>
		/// <param name="keystorePassword">Keystore password.</param>
		public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
		{
			return new KeyStore(keystoreFile, keystorePassword);
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="CalvoRia.Pgp.KeyStore"/> class. This is a keystore that
		/// will not be associated with any keystore-file and cannot be saved.
		/// </summary>
		public KeyStore()
		{
			inMemory = true;
			new ArmoredOutputStream(new MemoryStream());
			// Every new store begins with the library's armor version string as its Version
			// header.
			asciiVersionHeader = (string)CalvoRia.UtilX.ReflectionUtils.GetPrivateStaticField(new ArmoredOutputStream(new MemoryStream()), "Version");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CalvoRia.Pgp.KeyStore"/> class.
		/// </summary>
		/// <param name="keystoreFileName">Keystore file name.</param>
		/// <param name="keystorePassword">Keystore password.</param>
		public KeyStore(string keystoreFileName, string keystorePassword)
			: this()
		{
			inMemory = false;
			// Everything from this point on is only for a store backed by a file.
			Debug("Opening KeyStore from {0}", keystoreFileName);

			// FileInfo turns a relative path into a full path, so later saves do not depend on the
			// current directory.
			FileInfo f = new FileInfo(keystoreFileName);
			this.keystoreFileName = f.FullName;
			// A null password is stored as an empty string, so Password never returns null for a
			// file-backed store.
			if (keystorePassword == null)
			{
				keystorePassword = string.Empty;
			}
			this.keystorePassword = keystorePassword;


			// A missing or zero-length file is taken as a new, empty store. It is written out at
			// once and never parsed.
			if (!f.Exists || f.Length == 0)
			{
				pubModifiedDate = secModifiedDate = DateTime.Now;
				Save(true);
				return;
			}

			using (Stream instream = File.OpenRead(keystoreFileName))
			{
				// The key rings must be loaded before On_LoadKeys runs, because that step builds
				// the lookup maps from the rings.
				LoadFromStreamInternal(instream, keystorePassword);
				On_LoadKeys();
			}
		}

		/// <summary>
		/// Purge this key store.
		/// </summary>
		public void Purge()
		{
			// Every lookup map is cleared along with both bundles. If any map were kept, it would
			// still point at rings that no longer exist.
			keyHexIds.Clear();
			keys.Clear();
			fingerprints.Clear();
			pubCollection = new PgpPublicKeyRingBundle(CalvoRia.BC.BaseLib.CreateArrayList().Cast<PgpObject>());
			secCollection = new PgpSecretKeyRingBundle(CalvoRia.BC.BaseLib.CreateArrayList().Cast<PgpObject>());
			userIds.Clear();
			// The emptied state is saved right away, so a file-backed store is also cleared on
			// disk.
			Save(false);
		}

		/// <summary>
		/// Gets all keypairs in the keystore.
		/// </summary>
		/// <returns>The keys.</returns>
		public KeyPairInformation[] GetKeys()
		{
			IList result = CalvoRia.BC.BaseLib.CreateArrayList(keys.Values);
			return CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(result);
		}

		/// <summary>
		/// Gets the keys that contain a specific user ID.
		/// </summary>
		/// <returns>The keys.</returns>
		/// <param name="userId">User identifier.</param>
		public KeyPairInformation[] GetKeys(string userId)
		{
			IList result = CalvoRia.BC.BaseLib.CreateArrayList();
			var results = GetPublicKeyRingCollection(userId);
			foreach (PgpPublicKeyRing c in results)
			{
				// Each ring is looked up by its primary key id, because keys is indexed only by
				// that id.
				result.Add(keys[c.GetPublicKey().KeyId]);
			}
			return CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(result);
		}

		/// <summary>
		/// Gets the keypairs that are known to contain designated revocation packets for a specific key.
		/// </summary>
		/// <returns>The knowndesignated revokers.</returns>
		/// <param name="keyId">Key identifier.</param>
		public KeyPairInformation[] GetKnownDesignatedRevokers(long keyId)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

			return InternalGetKnownDesignatedRevokers(pubRing);
		}

		/// <summary>
		/// Gets the keypairs that are known to contain designated revocation packets for a specific key.
		/// </summary>
		/// <returns>The knowndesignated revokers.</returns>
		/// <param name="userId">User identifier.</param>
		public KeyPairInformation[] GetKnownDesignatedRevokers(string userId)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

			return InternalGetKnownDesignatedRevokers(pubRing);
		}
		/// <summary>
		/// Internals the get known designated revokers.
		/// </summary>
		/// <returns>The get known designated revokers.</returns>
		/// <param name="pubRing">Pub ring.</param>
		private KeyPairInformation[] InternalGetKnownDesignatedRevokers(PgpPublicKeyRing pubRing)
		{
			IList result = CalvoRia.BC.BaseLib.CreateArrayList();

			// Every key in the ring is searched, subkeys included, but only direct-key signatures
			// are looked at.
			foreach (PgpPublicKey pubKey in pubRing.GetPublicKeys())
			{
				foreach (PgpSignature signature in pubKey.GetSignaturesOfType(PgpSignature.DirectKey))
				{
					// A revocation-key subpacket starts with two bytes that precede the
					// fingerprint. Those two bytes are skipped, and only the rest is hex-encoded
					// for the lookup.
					foreach (SignatureSubpacket ssp in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
					{
						byte[] revData = ssp.GetData();
						// This lookup only finds a key when the entries in fingerprints use the
						// same text form that Hex.Encode produces here.
						string fingerprint = CalvoRia.BC.BaseLib.UTF8GetString(Hex.Encode(revData, 2, (revData.Length - 2)));
						if (fingerprints.Contains(fingerprint))
						{
							// The fingerprints map gives the key id, and keys maps that id to the
							// pair. A revoker that is not in this store is silently left out.
							result.Add(keys[fingerprints[fingerprint]]);
						}
					}
				}
			}
			return CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(result);
		}

		/// <summary>
		/// Gets the keypairs that are known to contain ADK packets for a specific key.
		/// </summary>
		/// <returns>The known adk keys.</returns>
		/// <param name="userId">User identifier.</param>
		public KeyPairInformation[] GetKnownAdkKeys(string userId)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

			return InternalGetKnownAdkKeys(pubRing);
		}

		/// <summary>
		/// Gets the keypairs that are known to contain ADK packets for a specific key.
		/// </summary>
		/// <returns>The known adk keys.</returns>
		/// <param name="keyId">Key identifier.</param>
		public KeyPairInformation[] GetKnownAdkKeys(long keyId)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

			return InternalGetKnownAdkKeys(pubRing);
		}
		/// <summary>
		/// Internals the get known adk keys.
		/// </summary>
		/// <returns>The get known adk keys.</returns>
		/// <param name="pubRing">Pub ring.</param>
		private KeyPairInformation[] InternalGetKnownAdkKeys(PgpPublicKeyRing pubRing)
		{
			IList result = CalvoRia.BC.BaseLib.CreateArrayList();

			// Only signatures made by the ring's primary key are counted below. Self-signatures
			// carry the entry, and signatures from other people are ignored.
			PgpPublicKey pubKey = pubRing.GetPublicKey();

			foreach (PgpPublicKey keyInRing in pubRing.GetPublicKeys())
			{
				foreach (PgpSignature signature in keyInRing.GetSignatures())
				{
					// Some signatures have no hashed subpacket area, and reading one would fail.
					if (signature.GetHashedSubPackets() != null)
					{
						foreach (SignatureSubpacket ssp in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
						{
							byte[] revData = ssp.GetData();

							// The subpacket must hold at least two bytes, or this indexing throws.
							// Bytes after the first two are read as the fingerprint of the related
							// key.
							if (signature.KeyId == pubKey.KeyId && revData[0] == CalvoRia.BC.BaseLib.ADK_BYTE_0 && revData[1] == CalvoRia.BC.BaseLib.ADK_BYTE_1)
							{

								string fingerprint = CalvoRia.BC.BaseLib.UTF8GetString(Hex.Encode(revData, 2, (revData.Length - 2)));
								if (fingerprints.Contains(fingerprint))
								{
									result.Add(keys[fingerprints[fingerprint]]);
								}

							}
						}
					}
				}
			}
			return CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(result);
		}
		/// <summary>
		/// Loads the secret keys data.
		/// </summary>
		/// <param name="keysBytes">Keys bytes.</param>
		private void LoadSecretKeysData(byte[] keysBytes)
		{
			// This replaces the whole secret bundle and does not merge into it.
			secCollection = new PgpSecretKeyRingBundle(keysBytes);
			secModifiedDate = DateTime.Now;
		}
		/// <summary>
		/// Loads the public keys data.
		/// </summary>
		/// <param name="keysBytes">Keys bytes.</param>
		private void LoadPublicKeysData(byte[] keysBytes)
		{
			// This replaces the whole public bundle and does not merge into it.
			pubCollection = new PgpPublicKeyRingBundle(keysBytes);
			pubModifiedDate = DateTime.Now;
		}

		/// <summary>
		/// Gets all the user ids in the keystore as an array of strings.
		/// </summary>
		/// <returns>The user identifiers.</returns>
		public string[] UserIds
		{
			get
			{
				IList resultList = CalvoRia.BC.BaseLib.CreateArrayList(userIds.Keys);
				return CalvoRia.BC.BaseLib.ToArray<string>(resultList);
			}
		}

		/// <summary>
		/// Gets all the key-ids in the keystore as an array of HEX strings.
		/// </summary>
		/// <returns>The hex key ids.</returns>
		public string[] HexKeyIds
		{
			get
			{
				IList resultList = CalvoRia.BC.BaseLib.CreateArrayList(keyHexIds.Keys);
				return CalvoRia.BC.BaseLib.ToArray<string>(resultList);
			}
		}


		/// <summary>
		/// This methods returns the keyId for a user-Id (which could be a hex-keyId).
		/// If no key exists with that user-Id, -1 is returned.
		/// </summary>
		/// <returns>The key identifier for user identifier.</returns>
		/// <param name="userId">User identifier.</param>
		public long GetKeyIdForUserId(string userId)
		{
			// Several keys can share a user id. Only the first key id recorded for it is returned.
			if (userIds[userId] != null)
			{
				IList l = (IList)userIds[userId];
				return (long)l[0];
			}
			return -1;
		}

		/// <summary>
		/// This methods returns the keyId from a 4 or 8 Byte HEX keyId.
		/// If no key exists with that ID, -1 is returned.
		/// </summary>
		/// <returns>The key identifier for key identifier hex.</returns>
		/// <param name="keyIdHex">Key identifier hex.</param>
		public long GetKeyIdForKeyIdHex(string keyIdHex)
		{
			string cleanId = normalizeHexId(keyIdHex);
			// A long hex id is parsed straight to its value without checking the store, so it can
			// return an id that is not present here. Shorter forms need a lookup in keyHexIds.
			if (longRegexHex.IsMatch(cleanId))
			{
				return long.Parse(cleanId, System.Globalization.NumberStyles.AllowHexSpecifier);
			}
			if (keyHexIds[cleanId] != null)
			{
				IList l = (IList)keyHexIds[cleanId];
				return (long)l[0];
			}
			return -1;
		}
		/// <summary>
		/// This method returns the keyId from a fingerprint.
		/// If no key exists with that Fingerprint, -1 is returned.
		/// </summary>
		/// <returns>The key identifier for fingerprint.</returns>
		/// <param name="fingerprint">Fingerprint.</param>
		public long GetKeyIdForFingerprint(string fingerprint)
		{
			// An exact key match is needed, and the text is not normalized first.
			if (fingerprints[fingerprint] != null)
			{
				return (long)fingerprints[fingerprint];
			}
			return -1;
		}

		/// <summary>
		/// Gets the secret keys data.
		/// </summary>
		/// <returns>The secret keys data.</returns>
		public byte[] GetSecretKeysData()
		{
			return secCollection.GetEncoded();
		}

		/// <summary>
		/// Gets the public keys data.
		/// </summary>
		/// <returns>The public keys data.</returns>
		public byte[] GetPublicKeysData()
		{
			return pubCollection.GetEncoded();
		}

		/// <summary>
		/// Gets the public keys with user id.
		/// </summary>
		/// <returns>The public keys with user identifier.</returns>
		/// <param name="userId">User identifier.</param>
		public byte[] GetPublicKeysWithUserId(string userId)
		{
			ICollection c = GetPublicKeyRingCollection(userId);
			// When no user id matches, the text is tried as a hex key id before an empty bundle is
			// returned.
			if (c.Count == 0)
			{ // maybe hex keyid
				if (regexHex.IsMatch(userId) || longRegexHex.IsMatch(userId))
				{
					return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(userId));
				}
			}
			PgpPublicKeyRingBundle result = new PgpPublicKeyRingBundle(c.Cast<PgpObject>());
			return result.GetEncoded();
		}

		/// <summary>
		/// Gets the public key with key id.
		/// </summary>
		/// <returns>The public key with key identifier.</returns>
		/// <param name="keyId">Key identifier.</param>
		public byte[] GetPublicKeyWithKeyId(long keyId)
		{
			PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
			return publicKeyRing.GetEncoded();
		}
		/// <summary>
		/// Imports the public key.
		/// </summary>
		/// <returns>The public key.</returns>
		/// <param name="publicKeyStream">Public key stream.</param>
		public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
		{
			IList keyRings = loadKeyStream(publicKeyStream, null);
			KeyPairInformation kp = null;
			bool containsPubKey = false;
			for (int i = 0; i < keyRings.Count; i++)
			{
				object o = keyRings[i];
				if (o is PgpPublicKeyRing)
				{
					containsPubKey = true;
					PgpPublicKeyRing pr = (PgpPublicKeyRing)o;
					try
					{
						// The existing ring with the same primary key id is removed first. This
						// lets the newly imported ring replace it, because the bundle will not add
						// a key id it already holds.
						if (pubCollection.Contains(pr.GetPublicKey().KeyId))
						{
							pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pr);
						}
					}
					catch (PgpException) { }
					pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pr);
					kp = On_AddPublicKey(pr);
					Debug("Imported public key {0}", kp.KeyIdHex);
					// Only the first public ring in the stream is imported, and any rings after it
					// are ignored.
					break;
				}
			}
			// The exception is thrown before Save, so the file does not change when nothing was
			// imported.
			if (!containsPubKey)
			{
				throw new WrongPublicKeyException("No public key was found in the supplied source.");
			}
			Save(false);
			return kp;
		}

		/// <summary>
		/// Imports the key pair.
		/// </summary>
		/// <returns>The key pair.</returns>
		/// <param name="keyPair">Key pair.</param>
		public KeyPairInformation ImportKeyPair(KeyPairInformation keyPair)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// The pair is exported unarmored and read back in, so it goes through the normal
				// import and indexing path. Only the first pair imported is returned.
				keyPair.ExportKeyPair(ms, false);
				ms.Position = 0;
				KeyPairInformation[] pairs = ImportKeyStream(ms, null);
				return pairs[0];
			}
		}

		/// <summary>
		/// Imports the private key.
		/// </summary>
		/// <returns>The private key.</returns>
		/// <param name="privateKeyStream">Private key stream.</param>
		public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
		{
			return ImportPrivateKey(privateKeyStream, null);
		}

		/// <summary>
		/// Imports the private key.
		/// </summary>
		/// <returns>The private key.</returns>
		/// <param name="privateKeyStream">Private key stream.</param>
		/// <param name="password">Password.</param>
		public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
		{
			IList keyRings = loadKeyStream(privateKeyStream, password);
			KeyPairInformation kp = null;
			bool containsSecKey = false;
			for (int i = 0; i < keyRings.Count; i++)
			{
				object o = keyRings[i];
				if (o is PgpSecretKeyRing)
				{
					containsSecKey = true;
					PgpSecretKeyRing secRing = (PgpSecretKeyRing)o;
					// A null password skips the check. A wrong password throws before any change
					// is made to the store.
					if (password == null || IsKeyPasswordConfirmed(secRing, password.ToCharArray()))
					{
						try
						{
							if (secCollection.Contains(((PgpSecretKeyRing)o).GetPublicKey().KeyId))
							{
								secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
							}
						}
						catch (PgpException)
						{
						}
						secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
						// The public ring is rebuilt from the public part of each secret key, so a
						// key pair can be imported from a secret ring alone.
						MemoryStream pubStream = new MemoryStream(CalvoRia.BC.BaseLib.DEFAULT_BUFFER_SIZE);
						foreach (PgpSecretKey sk in secRing.GetSecretKeys())
						{
							PgpPublicKey pk = sk.PublicKey;
							if (pk != null)
							{
								byte[] ppData = pk.GetEncoded();
								pubStream.Write(ppData, 0, ppData.Length);
							}
						}
						PgpPublicKeyRing pkr = new PgpPublicKeyRing(pubStream.ToArray());
						try // key might already exists
						{
							// An existing public ring is kept and not replaced. Only a key id that
							// is new to the store gets the rebuilt ring.
							if (!pubCollection.Contains(secRing.GetPublicKey().KeyId))
							{
								pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pkr);
								On_AddPublicKey(pkr);
							}
						}
						catch (PgpException)
						{
						}

						long id = secRing.GetPublicKey().KeyId;
						kp = (KeyPairInformation)keys[id];

						// The pair was not indexed yet. This happens when the public ring was
						// already in the bundle without an entry in keys, or when the add above
						// failed.
						if (kp == null)
						{
							kp = new KeyPairInformation(asciiVersionHeader);
							kp.PublicRing = pkr;
							keys.Add(id, kp);
						}

						// The private ring is attached even when the pair already existed, and it
						// replaces any earlier one.
						kp.PrivateRing = secRing;

						Debug("Imported private key {0}", kp.KeyIdHex);
						// Only the first secret ring in the stream is imported.
						break;
					}
					else
					{
						throw new WrongPasswordException("The specified secret key password is incorrect!");
					}
				}
			}
			if (!containsSecKey)
			{
				throw new WrongPrivateKeyException("No private key was found in the supplied source");
			}
			Save(false);
			return kp;
		}

		/// <summary>
		/// Imports the key ring.
		/// </summary>
		/// <returns>The key ring.</returns>
		/// <param name="keyRingStream">Key ring stream.</param>
		public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
		{
			return ImportKeyStream(keyRingStream, null);
		}

		/// <summary>
		/// Imports the key ring.
		/// </summary>
		/// <returns>The key ring.</returns>
		/// <param name="keyRingStream">Key ring stream.</param>
		/// <param name="password">Password.</param>
		public KeyPairInformation[] ImportKeyRing(Stream keyRingStream, string password)
		{
			return ImportKeyStream(keyRingStream, password);
		}

		/// <summary>
		/// Imports the key store.
		/// </summary>
		/// <returns>The key store.</returns>
		/// <param name="keyStore">Key store.</param>
		public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
		{
			// Public rings are imported before secret rings. A secret import therefore finds the
			// public ring already present and keeps it.
			Stream pubStream = new MemoryStream(keyStore.pubCollection.GetEncoded());
			Stream secStream = new MemoryStream(keyStore.secCollection.GetEncoded());
			KeyPairInformation[] pubKps = ImportKeyRing(pubStream);
			KeyPairInformation[] secKps = ImportKeyRing(secStream);
			IList resultList = CalvoRia.BC.BaseLib.CreateArrayList(pubKps.Length + secKps.Length);
			bool[] kpUsed = new bool[secKps.Length];

			// Pairs with the same key id are merged, so each key appears once. The result lists
			// the public pairs first, then any secret pairs that had no public match.
			foreach (KeyPairInformation pubKp in pubKps)
			{
				for (int j = 0; j < secKps.Length; j++)
				{
					KeyPairInformation secKp = secKps[j];
					if (pubKp.KeyId == secKp.KeyId)
					{
						kpUsed[j] = true;
						pubKp.PrivateRing = secKp.PrivateRing;
						break;
					}
				}
				resultList.Add(pubKp);
			}
			for (int j = 0; j < kpUsed.Length; j++)
			{
				if (!kpUsed[j])
				{
					resultList.Add(secKps[j]);
				}
			}
			return CalvoRia.BC.BaseLib.ToArray<KeyPairInformation>(resultList);
		}

		/// <summary>
		/// Returns an GPG2 public key as an ascii string. User Id can be a complete uid.
		/// </summary>
		/// <returns>The public key as string.</returns>
		/// <param name="userId">User identifier.</param>
		public string ExportPublicKeyAsString(string userId)
		{
			using (MemoryStream output = new MemoryStream())
			{
				PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
				bool asciiArmored = true;
				// The armored stream is disposed before the buffer is read, so the armor trailer
				// has been written by then.
				using (Stream outStream = new ArmoredOutputStream(output))
				{
					SetAsciiVersionHeader(outStream);
					pubRing.Encode(outStream);
				}
				return CalvoRia.BC.BaseLib.AsciiGetString(output);
			}
		}
		/// <summary>
		/// Returns a GPG2 public key as an ascii string.
		/// </summary>
		/// <returns>The public key as string.</returns>
		/// <param name="keyId">Key identifier.</param>
		public string ExportPublicKeyAsString(long keyId)
		{
			using (MemoryStream output = new MemoryStream())
			{
				PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
				bool asciiArmored = true;
				using (Stream outStream = new ArmoredOutputStream(output))
				{
					SetAsciiVersionHeader(outStream);
					pubRing.Encode(outStream);
				}
				return CalvoRia.BC.BaseLib.AsciiGetString(output);
			}
		}

		/// <summary>
		/// Exports a public key to a stream. User Id can be a complete uid.
		/// </summary>
		/// <param name="outStream">Out stream.</param>
		/// <param name="userId">User identifier.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		public virtual void ExportPublicKey(Stream outStream, string userId, bool asciiArmored)
		{
			var pubRing = FindPublicKeyRing(userId);
			ExportPublicKeyRing(pubRing, outStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
		}

		/// <summary>
		/// Exports a public key to a stream.
		/// </summary>
		/// <param name="outStream">Out stream.</param>
		/// <param name="keyId">Key identifier.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		public virtual void ExportPublicKey(Stream outStream, long keyId, bool asciiArmored)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
			ExportPublicKeyRing(pubRing, outStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
		}

		/// <summary>
		/// Exports a public key to a file. User Id can be a complete uid.
		/// </summary>
		/// <param name="fileName">File name.</param>
		/// <param name="userId">User identifier.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		public virtual void ExportPublicKey(string fileName, string userId, bool asciiArmored)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
			ExportPublicKeyRing(pubRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
		}

		/// <summary>
		/// Exports a public key to a file.
		/// </summary>
		/// <param name="fileName">File name.</param>
		/// <param name="keyId">Key identifier.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		public virtual void ExportPublicKey(string fileName, long keyId, bool asciiArmored)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
			ExportPublicKeyRing(pubRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
		}

		/// <summary>
		/// Exports a public key into memory and returns a stream to the exported key.
		/// </summary>
		/// <returns>The public key stream.</returns>
		/// <param name="userId">User identifier.</param>
		public Stream ExportPublicKeyStream(string userId)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

			return new MemoryStream(pubRing.GetEncoded());
		}
		/// <summary>
		/// Exports a public key into memory and return a stream.
		/// </summary>
		/// <returns>The public key stream.</returns>
		/// <param name="keyId">Key identifier.</param>
		public Stream ExportPublicKeyStream(long keyId)
		{
			PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

			return new MemoryStream(pubRing.GetEncoded());
		}
		
		/// <summary>
		/// Exports the private key ring.
		/// </summary>
		/// <param name="secRing">Sec ring.</param>
		/// <param name="out">Out.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		/// <param name="asciiVersionHeader">Ascii version header.</param>
		/// <param name="asciiCommentHeader">Ascii comment header.</param>
		internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, Stream @out, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
		{
			if (asciiArmored)
			{
				// The armored stream is disposed here so its trailer is written.
				using (Stream outStream = new ArmoredOutputStream(@out))
				{
					SetAsciiVersionHeader(outStream, asciiVersionHeader, asciiCommentHeader);
					secRing.Encode(outStream);
				}
			}
			else
			{
				secRing.Encode(@out);
			}
		}
		/// <summary>
		/// Exports the public key ring.
		/// </summary>
		/// <param name="pubRing">Pub ring.</param>
		/// <param name="out">Out.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		/// <param name="asciiVersionHeader">Ascii version header.</param>
		/// <param name="asciiCommentHeader">Ascii comment header.</param>
		internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, Stream @out, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
		{
			if (asciiArmored)
			{
				using (Stream outStream = new ArmoredOutputStream(@out))
				{
					SetAsciiVersionHeader(outStream, asciiVersionHeader, asciiCommentHeader);
					// Optional data is written only in the armored form. The binary form uses the
					// plain encoding.
					bool withOptionalData = true;
					pubRing.Encode(outStream);
				}
			}
			else
			{
				pubRing.Encode(@out);
			}
		}
		/// <summary>
		/// Exports the public key ring.
		/// </summary>
		/// <param name="pubRing">Pub ring.</param>
		/// <param name="fileName">File name.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		/// <param name="asciiVersionHeader">Ascii version header.</param>
		/// <param name="asciiCommentHeader">Ascii comment header.</param>
		internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, string fileName, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
		{
			// File.Create overwrites a file that already exists.
			using (Stream outStream = File.Create(fileName))
			{
				ExportPublicKeyRing(pubRing, outStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
			}
		}
		/// <summary>
		/// Exports the private key ring.
		/// </summary>
		/// <param name="secRing">Sec ring.</param>
		/// <param name="fileName">File name.</param>
		/// <param name="asciiArmored">If set to <c>true</c> ascii armored.</param>
		/// <param name="asciiVersionHeader">Ascii version header.</param>
		/// <param name="asciiCommentHeader">Ascii comment header.</param>
		internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, string fileName, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
		{
			using (Stream outStream = File.Create(fileName))
			{
				ExportPrivateKeyRing(secRing, outStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
			}
		}

		/// <summary>
		/// Exports a key pair to a file. User Id is a real UID.
		/// </summary>
		/// <param name="fileName">File name.</param>
		/// <param name="userId">User identifier.</param>
		public virtual void ExportKeyRing(string fileName, string userId)
		{
			// Exporting a key pair by user id to a file always writes it ascii armored.
			ExportKeyRing(fileName, userId, true);
		}
	}
}
