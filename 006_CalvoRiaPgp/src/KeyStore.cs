using System;
using System.IO;

using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Crypto.Engines;


using System.Collections;

using System.Diagnostics;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// This is the major class of the library. It represents a store of OpenPGP keys.
	/// It abstracts all complicated PGP files loading and parsing procedures, so keys can be
	/// imported, looked up and exported without knowing anything about the encoding.
	/// <ul>
	/// <li> {@link #KeyStore() }<br>
	/// Creates a brand new KeyStore located in memory. It is totally empty (contains no private 
	/// and no public keys). The lifetime of the KeyStore object depends of yours - when the object 
	/// is destroyed, all information in it is lost.
	/// </li>
	/// <li>{@link #KeyStore(string, string) }<br>
	///   Creates a KeyStore loaded from physical file. If the file does not exist or is empty, 
	///  a new empty KeyStore is created and saved to that file.
	/// </li></ul>
	/// </summary>
	public partial class KeyStore
	{
		bool inMemory = false;
		DateTime pubModifiedDate;
		DateTime secModifiedDate;
		string keystoreFileName = "";

		string keystorePassword = "";
		bool autoSave = true;
		bool backupOnSave = true;
		bool partialMatch = true;
		bool caseSensitiveMatch = true;
		byte maxTrustDepthCheck = 3;
		byte marginalsNeeded = 3;
		bool useUtcDate = true;
		bool pgp6Compatible;
		bool force2048bitDSA;
		string asciiVersionHeader = ArmoredOutputStream.version;
		string asciiCommentHeader = null;
		CypherAlgorithm kekCypher = CypherAlgorithm.CAST5;
		bool treatPrivateKeysAsTrusted = false;


        public const string ELGAMAL = "ELGAMAL";

        public const string DSA = "DSA";

        public const string RSA = "RSA";

        public const string EC = "EC";

        /// <summary>
        /// Create new or open an existing KeyStore from a file
        /// </summary>
        /// <param name="keystoreFile">The path and name of the file</param>
        /// <param name="keystorePassword">The password of the KeyStore - it can be empty string or null </param>
        public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
		{
			return new KeyStore(keystoreFile, keystorePassword);
		}
 
		/// <summary>
		/// A delegate for the OnSave event.
		/// </summary>
		/// <param name="keystore">The KeyStore that triggers the Save event</param>
		/// <param name="keys">The content of the key store file. You can save this 
		/// to some raw file</param>
		/// <returns> The number of bytes saved.</returns>
		public delegate int SaveHandler(KeyStore keystore, byte[] keys);
        public delegate void KeyNotFoundHandler(bool CoreUserId, NumericId keyId);

        /// <summary>
        /// This event is fired right before every KeyStore.save; the SaveHandler 
        /// takes two parameters: a reference to the KeyStore that triggers the 
        /// Save event and the content of the key store file. You can save this to some raw file.
        /// </summary>
        public event SaveHandler OnSave = null;

		/// <summary>
		/// If a key was not found, this event is raised.
		/// </summary>
		public event KeyNotFoundHandler OnKeyNotFound = null;

        /// <summary>
		/// Logging event.
		/// </summary>
        public event EventHandler<LogEventArgs> LogMessageEvent = null;

		/// <summary>
		/// When generating keys, the library will use specific
		/// encryption algorithms that are supported by the
		/// minimal industry standard required to create a new version 3 key
		/// </summary>
		bool GeneratePgp6CompatibleKeys
		{
			get
			{
				return this.pgp6Compatible;
			}
			set
			{
				this.pgp6Compatible = value;
			}
		}

		/// <summary>
		/// Tells if the KeyStore is in memory (not file bound)
		/// </summary>
		public bool IsInMemory
		{
			get
			{
				return this.inMemory;
			}
		}

		/// <summary>
		/// Returns the path on the disk.
		/// </summary>
		public string FileName
		{
			get
			{
				return this.keystoreFileName;
			}
		}

		/// <summary>
		/// Gets or sets the password of the KeyStore - this is de password required 
		/// to access the KeyStore's content on disk.
		/// </summary>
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
		/// When set to true each change to the keystore (i.e. add/remove/edit keys) 
		/// will automatically cause a KeyStore.save operation.
		/// </summary>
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
		/// If true, a copy of the keystore is made right before every save, so in 
		/// case something goes wrong the latest correct version of the key store file can be recovered. 
		/// </summary>
		public bool BackupOnSave
		{
			get
			{
				return this.backupOnSave;
			}

			set
			{
				this.backupOnSave = value;
			}
		}

		/// <summary>
		/// If this property is set to true, the required userId does not need to 
		/// match exactly one of the userIds of the available keys. In this case if 
		/// no exact match found, the KeyStore scans for a userId a substring of it is 
		/// the required userId. If this property is set to false, exact match of the 
		/// userId is required.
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
		/// Gets or sets the algorithm the KeyStore is going to use to encrypt its 
		/// content when it has been saved to disk. The default algorithm is CAST5.
		/// </summary>
		public CypherAlgorithm KEKCypher
		{
			get
			{
				return this.kekCypher;
			}

			set
			{
				this.kekCypher = value;
			}
		}

		/// <summary>
		/// Set this value to true in case you have problems signing with 2048bit DSA keys.
		/// Inside Web Services production systems this can be the case.
		/// </summary>
		public bool Force2048bitDSA
		{
			get
			{
				return this.force2048bitDSA;
			}
			set
			{
				this.force2048bitDSA = value;
			}
		}

		/// <summary>
		/// Gets or sets a flag that controls the way in which UserIds are matched internally in 
		/// the KeyStore class. 
		/// </summary>
		public bool CaseSensitiveMatchUserIds
		{
			get
			{
				return this.caseSensitiveMatch;
			}

			set
			{
				this.caseSensitiveMatch = value;
			}
		}

		/// <summary>
		/// When trust model verification is requested as a part of the encryption/signing keys validation, 
		/// should we treat the corresponding public keys as ultimately trusted or not. 
		/// (The private keys are not present in the keyring that is sent to outside parties so can be assumed ultimately trusted.)
		/// </summary>
		public bool TreatPrivateKeysAsUltimatelyTrusted
		{
			get
			{
				return this.treatPrivateKeysAsTrusted;
			}
			set
			{
				this.treatPrivateKeysAsTrusted = value;
			}
		}


		/// <summary>
		/// Gets or sets the maximum trust level evaluation.
		/// </summary>
		public byte MaxTrustDepth
		{
			get
			{
				return this.maxTrustDepthCheck;
			}

			set
			{
				this.maxTrustDepthCheck = value;
			}
		}

		/// <summary>
		/// Gets or sets the required levelof marginal trust.
		/// </summary>
		public byte MarginalsNeeded
		{
			get
			{
				return this.marginalsNeeded;
			}

			set
			{
				this.marginalsNeeded = value;
			}
		}

		/// <summary>
		/// Gets or sets whether when comparing dates UTC time should be used or 
		/// machine local time.
		/// </summary>
		public bool UseUtcDate
		{
			get
			{
				return this.useUtcDate;
			}

			set
			{
				this.useUtcDate = value;
			}
		}

        /// <summary>
        /// Gets or sets the ascii comment header for exported public and private keys.
        /// </summary>
        /// <value>
        /// The ascii comment header.
        /// </value>
        public string AsciiCommentHeader
        {
            get
            {
                // The getter adds the "Comment: " prefix but the setter stores the raw value, so
                // assigning what was read back doubles the prefix. When nothing is set, this
                // returns just the prefix.
                return "Comment: " + asciiCommentHeader;
            }
            set
            {
                this.asciiCommentHeader = value;
            }
        }

        /// <summary>
        /// Gets or sets the ascii version header for exported public and private keys.
        /// </summary>
        /// <value>
        /// The ascii version header.
        /// </value>
        public string AsciiVersionHeader
        {
            get
            {
                // Like the comment header, the prefix is added only when reading, so a value read
                // here must not be assigned back as it is.
                return "Version: " + asciiVersionHeader;
            }
            set
            {
                this.asciiVersionHeader = value;
            }
        }

        internal void SetAsciiVersionHeader(Stream s)
        {
            // Headers are set only on armored streams; binary streams are passed through
            // unchanged.
            if (s is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)s).SetHeader("Version", this.asciiVersionHeader);
                // An empty or null comment writes no Comment line at all, rather than an empty
                // header.
                if (!String.IsNullOrEmpty(this.asciiCommentHeader))
                {
                    ((ArmoredOutputStream)s).SetHeader("Comment", this.asciiCommentHeader);
                }
            }
        }
        internal static void SetAsciiVersionHeader(Stream s, string asciiVersionHeader, string asciiCommentHeader)
        {
            if (s is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
                if (!String.IsNullOrEmpty(asciiCommentHeader))
                {
                    ((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
                }
            }
        }

        public static String KeyIdToHex(long keyId)
        {
            // A negative id prints as 16 hex digits in two's complement, so the last 8 are still
            // the low 32 bits.
            String result = keyId.ToString("X").ToUpper();
            // The short form keeps only the last 8 hex digits, so 0x1234ABCD5678EF90 becomes
            // "5678EF90". A shorter value is returned as it is, without leading zeros, so 0xABC
            // becomes "ABC".
            return result.Length < 8 ? result : result.Substring(result.Length - 8);
        }

        public static String KeyIdToLongHex(long keyId)
        {
            // The full 64-bit id, without zero padding, so ids with leading zero bits come out
            // shorter than 16 digits.
            return keyId.ToString("X").ToUpper();
        }

        public static KeyStore OpenInMemory()
        {
            return new KeyStore();
        }

        internal PgpPublicKeyRingBundle pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
        internal PgpSecretKeyRingBundle secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());

		IDictionary userIds = BaseLib.CreateHashtable();
		IDictionary keyHexIds = BaseLib.CreateHashtable();
		IDictionary fingerprints = BaseLib.CreateHashtable();
		internal IDictionary keys = BaseLib.CreateHashtable();

        /// <summary>
        /// Creates a brand new, empty KeyStore located in memory.
        /// </summary>
        public KeyStore()
		{
			this.inMemory = true;

            // The stream here is never used. The next line sets the default version header from
            // the library value.
            ArmoredOutputStream aos = new ArmoredOutputStream(new System.IO.MemoryStream());
            asciiVersionHeader = ArmoredOutputStream.version;
        }

        /// <summary>
        /// Creates/opens a KeyStore. This constructor is somewhat similar to {@link #KeyStore()}
        /// the only difference is that it provides two additional parameters - 
        /// keystoreFile and keystorePassword. The new keyStore will take them as its two fields
        /// </summary>
        /// <param name="keystoreFileName">The path and name of the file containing the keys</param>
        /// <param name="keystorePassword">The password of the KeyStore - it can be empty string or null </param>
        public KeyStore(string keystoreFileName, string keystorePassword)
			: this()
		{
			// This must be cleared after the chained constructor sets it to true, otherwise the
			// store would act as in-memory.
			this.inMemory = false;
			Debug("Opening KeyStore from {0}", keystoreFileName);
			FileInfo h = new FileInfo(keystoreFileName);

			// Only the full path is kept, so a later change of the working directory does not move
			// where saves go.
			this.keystoreFileName = h.FullName;

			// A null password is stored as an empty string, so Password never returns null for a
			// file-bound store.
			if (keystorePassword == null)
			{
				keystorePassword = "";
			}
			this.keystorePassword = keystorePassword;

			// A missing or zero-length file is treated as a new store. It is saved at once so the
			// file exists with the given password from the start.
			if ((!h.Exists) || (h.Length == 0))
			{
				pubModifiedDate = secModifiedDate = DateTime.Now;
				Save(true);
				return;
			}
		
			using (Stream stream = File.OpenRead(keystoreFileName))
			{
				LoadFromStreamInternal(stream, keystorePassword);
				On_LoadKeys();
			}
		}

        /// <summary>
        /// Empties the KeyStore
        /// </summary>
        public void Purge()
		{
			// The lookup indexes are cleared together with the bundles so that no id or
			// fingerprint points at a key that is gone. Save then writes the empty store.
			keyHexIds.Clear();
			keys.Clear();
			fingerprints.Clear();


			pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
			secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());
			userIds.Clear();
			Save(false);
		}



		/// <summary>
		/// returns all the key pairs from the KeyStore. The key pairs are objects of class KeyPairInformation
		/// </summary>
		/// <returns>An array of KeyPairInformation</returns>
		public KeyPairInformation[] GetKeys()
		{
			return BaseLib.ToArray<KeyPairInformation>(BaseLib.CreateArrayList(this.keys.Values));
		}

		/// <summary>
		/// Returns all key information (ex. KeyPairInformation objects) in the key store with the specified userId.
		/// </summary>
		/// <param name="userId">The userId of the required key pairs.</param>
		/// <returns>A collection of key informations</returns>
		public KeyPairInformation[] GetKeys(string userId)
		{
			IList keys = BaseLib.CreateArrayList();
			foreach (PgpPublicKeyRing ring in GetPublicKeyRingCollection(userId))
			{
				// The index is keyed by the primary key id of each ring; if a ring has no entry,
				// null is added to the result.
				keys.Add(this.keys[ring.GetPublicKey().KeyId]);
			}

			return BaseLib.ToArray<KeyPairInformation>(keys);
		}

        /// <summary>
        /// Gets the known designated revokers.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownDesignatedRevokers(long keyId)
        {
            PgpPublicKeyRing pubring = FindPublicKeyRing(keyId);
            return InternalGetKnownDesignatedRevokers(pubring);
        }

        /// <summary>
        /// Gets the known designated revokers.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownDesignatedRevokers(string userId)
        {
            PgpPublicKeyRing pubring = FindPublicKeyRing(userId);
            return InternalGetKnownDesignatedRevokers(pubring);
        }

        /// <summary>
        /// Internals the get known designated revokers.
        /// </summary>
        /// <param name="pubRing">The public ring.</param>
        /// <returns></returns>
        private KeyPairInformation[] InternalGetKnownDesignatedRevokers(PgpPublicKeyRing pubRing)
        {
            IList keys = BaseLib.CreateArrayList();
            // Every key in the ring is scanned, subkeys included, and only direct-key signatures
            // are looked at.
            foreach (PgpPublicKey pk in pubRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in pk.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket ss in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        byte[] fp = ss.GetData();
                        // Each revocation-key subpacket holds a class byte and an algorithm byte
                        // before the fingerprint, so the first 2 bytes are skipped and the rest is
                        // hex-encoded for the fingerprints lookup.
                        string hexKey = BaseLib.UTF8GetString(Hex.Encode(fp, 2, fp.Length - 2));
                        // A revoker is listed only if its fingerprint is already in this store;
                        // unknown revokers are silently left out of the result.
                        if (this.fingerprints.Contains(hexKey))
                        {
                            keys.Add(this.keys[this.fingerprints[hexKey]]);
                        }
                    }
                }
            }

            return BaseLib.ToArray<KeyPairInformation>(keys);
        }

        /// <summary>
        /// Gets the know adk keys.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownAdkKeys(string userId)
        {
            PgpPublicKeyRing pubring = FindPublicKeyRing(userId);
            return InternalGetKnownAdkKeys(pubring);
        }

        /// <summary>
        /// Gets the know adk keys.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        /// <returns></returns>
        public KeyPairInformation[] GetKnownAdkKeys(long keyId)
        {
            PgpPublicKeyRing pubring = FindPublicKeyRing(keyId);
            return InternalGetKnownAdkKeys(pubring);
        }

        /// <summary>
        /// Internals the get know adk keys.
        /// </summary>
        /// <param name="pubRing">The public ring.</param>
        /// <returns></returns>
        private KeyPairInformation[] InternalGetKnownAdkKeys(PgpPublicKeyRing pubRing)
        {
            IList keys = BaseLib.CreateArrayList();
            PgpPublicKey primaryKey = pubRing.GetPublicKey();
            foreach (PgpPublicKey pk in pubRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in pk.GetSignatures())
                {
                    // Some signatures carry no hashed subpacket vector, and calling GetSubpackets
                    // on it would throw.
                    if (sig.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket ss in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.PlaceholderForBackwardCompatibility))
                        {
                            byte[] data = ss.GetData();
                            // Only entries in signatures made by the primary key of the ring are
                            // accepted, so subkey signatures cannot name keys here.
                            if (sig.KeyId == primaryKey.KeyId)
                            {
                                // Only entries whose first two bytes are 0x80 and 0x11 are used;
                                // their remaining bytes are taken as a fingerprint, for example 22
                                // bytes giving 20 fingerprint bytes, or 40 hex characters.
                                if (data[0] == 0x80 && data[1] == 0x11)
                                {
                                    string hexKey = BaseLib.UTF8GetString(Hex.Encode(data, 2, data.Length - 2));
                                    // As with revokers, a key that is not already in this store is
                                    // skipped rather than reported.
                                    if (this.fingerprints.Contains(hexKey))
                                    {
                                        keys.Add(this.keys[this.fingerprints[hexKey]]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return BaseLib.ToArray<KeyPairInformation>(keys);
        }


        /// <summary>
        /// Tries to load the specified secret keyrings from byte array.
        /// </summary>
        /// <param name="keysBytes">The keys bytes.</param>
        private void LoadSecretKeysData(byte[] keysBytes)
		{
			// The whole private bundle is replaced, and the modification time uses local time.
			this.secCollection = new PgpSecretKeyRingBundle(keysBytes);
			this.secModifiedDate = DateTime.Now;
		}

		/// <summary>
		/// Tries to load the public keys from the specified byte array.
		/// </summary>
		/// <param name="keysBytes">The keys bytes.</param>
		private void LoadPublicKeysData(byte[] keysBytes)
		{
			// The whole public bundle is replaced; the indexes are not updated here.
			this.pubCollection = new PgpPublicKeyRingBundle(keysBytes);
			this.pubModifiedDate = DateTime.Now;
		}


		/// <summary>
		/// return all user ids whose keys are in the KeyStore
		/// </summary>
		/// <returns>an array of userIds</returns>
		public string[] UserIds
		{
			get
			{
				return BaseLib.ToArray<string>(BaseLib.CreateArrayList(userIds.Keys));
			}
		}

		/// <summary>
		/// Gets all of the longed hex ids of the public keys in this key ring
		/// </summary>
		public string[] HexKeyIds
		{
			get
			{
				return BaseLib.ToArray<string>(BaseLib.CreateArrayList(keyHexIds.Keys));
			}
		}

		public long GetKeyIdForUserId(string userId)
		{
			// Each index maps a value to a list of key ids. When several keys share a user id, the
			// first one added wins. The result is -1 when nothing matches, so callers must check
			// for it.
			if (userIds[userId] != null)
			{
				return (long)((IList)userIds[userId])[0];
			}

			return -1;
		}

		public long GetKeyIdForKeyIdHex(string keyIdHex)
		{
			String normalized = normalizeHexId(keyIdHex);
			// A string shaped like a full 64-bit hex id is parsed directly, without checking that
			// such a key is in the store. Anything else goes to the short-id index.
			if (longRegexHex.IsMatch(normalized))
				return Int64.Parse(normalized, System.Globalization.NumberStyles.AllowHexSpecifier);

			if (keyHexIds[normalized] != null)
			{
				return (long)((IList)keyHexIds[normalized])[0];
			}

			return -1;
		}

		public long GetKeyIdForFingerprint(string fingerprint)
		{
			if (fingerprints[fingerprint] != null)
			{
				return (long)((IList)fingerprints[fingerprint])[0];
			}

			return -1;
		}

		public byte[] GetSecretKeysData()
		{
			return this.secCollection.GetEncoded();
		}

		public byte[] GetPublicKeysData()
		{
			return this.pubCollection.GetEncoded();
		}

        public byte[] GetPublicKeysWithUserId(string userId)
        {
            ICollection cn = GetPublicKeyRingCollection(userId);
            // this is a key id
            if (cn.Count == 0)
            {
                if((regexHex.IsMatch(userId) || longRegexHex.IsMatch(userId)))
                    return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(userId));
            }
            
            // An empty collection gives an empty encoded bundle here rather than an exception.
            return new PgpPublicKeyRingBundle(cn).GetEncoded();
        }

		public byte[] GetPublicKeyWithKeyId(long keyId)
		{
			PgpPublicKeyRing pubring = FindPublicKeyRing(keyId);
			return pubring.GetEncoded();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="publicKeyStream">
		/// A <see cref="Stream"/>
		/// </param>
		/// <returns>
		/// A <see cref="KeyPairInformation"/>
		/// </returns>
		public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
		{
			IList keys = loadKeyStream(publicKeyStream, null);



			KeyPairInformation ret = null;

			bool foundPublicKey = false;
			for (int i = 0; i < keys.Count; i++)
			{
				object o = keys[i];

				if (o is PgpPublicKeyRing)
				{
					foundPublicKey = true;
					PgpPublicKeyRing pubRing = (PgpPublicKeyRing)o;

					try
					{

						// A ring that is already present is removed first so the imported copy
						// replaces it, since adding a duplicate key id fails.
						if (this.pubCollection.Contains(pubRing.GetPublicKey().KeyId))
						{
							this.pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(this.pubCollection, pubRing);
						}
					}
					catch (PgpException)
					{
					}
					this.pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(this.pubCollection, pubRing);

					ret = On_AddPublicKey(pubRing);
					Debug("Imported public key {0}", ret.KeyIdHex);

					// Only the first public ring in the stream is imported; any further rings are
					// ignored.
					break;
				}
			}
			// Nothing is saved when the stream holds no public ring, so a failed import leaves the
			// file unchanged.
			if (!foundPublicKey)
			{
				throw new WrongPublicKeyException("No public key was found in the supplied source.");
			}
			Save(false);
			return ret;
		}

        /// <summary>
        /// Imports the specified key pair
        /// </summary>
        /// <param name="keyPair">The new key pair</param>
        /// <returns>A new and fully functional KeyPairInformation object. </returns>
        public KeyPairInformation ImportKeyPair(KeyPairInformation keyPair)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// The pair goes through its own exported form so the usual stream import rebuilds
				// all indexes. Element 0 assumes the pair produced at least one key.
				keyPair.ExportKeyPair(ms, false);
				ms.Position = 0;
				return ImportKeyStream(ms, null)[0];
			}
		}

		/// <summary>
		/// Imports a private key without checking a password.
		/// </summary>
		/// <param name="privateKeyStream">A stream that contains the private key</param>
		/// <returns>a new instance of the KeyPair class that contains the newly imported PUBLIC and PRIVATE keys.</returns>
		public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
		{
			return ImportPrivateKey(privateKeyStream, null);
		}

		/// <summary>
		/// Imports an encrypted or unencrypted private key. Accepts the password to decrypt this private key from the encrypted bit stream.
		/// </summary>
		/// <param name="privateKeyStream">A stream that contains the private key</param>
		/// <param name="password">The password of the encrypted private key - the key with which it was encrypted</param>
		/// <returns>a new instance of the KeyPair class that contains the newly imported PUBLIC and PRIVATE keys.</returns>
		public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
		{
			IList keys = loadKeyStream(privateKeyStream, password);

			KeyPairInformation ret = null;

			bool foundPrivateKey = false;
			for (int i = 0; i < keys.Count; i++)
			{
				object o = keys[i];
				if (o is PgpSecretKeyRing)
				{
					foundPrivateKey = true;
					PgpSecretKeyRing secRing = (PgpSecretKeyRing)o;
					// A null password skips the check; otherwise the key must unlock with it
					// before anything is changed.
					if ((password == null) || (IsKeyPasswordConfirmed(secRing, password.ToCharArray())))
					{

						try
						{
							if (this.secCollection.Contains(secRing.GetPublicKey().KeyId))
							{
								this.secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(this.secCollection, secRing);
							}
						}
						catch (PgpException)
						{
						}
						this.secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(this.secCollection, secRing);

						// The initial capacity is only a buffer hint; the stream grows if the keys
						// are larger.
						MemoryStream bos = new MemoryStream(1048576);


						// A public ring is rebuilt from the public part of every secret key, so a
						// matching public key exists even when the source held only private keys.
						foreach (PgpSecretKey sk in secRing.GetSecretKeys())
						{
							PgpPublicKey publicKey = sk.PublicKey;
							if (publicKey != null)
							{
								byte[] encoded = publicKey.GetEncoded();
								bos.Write(encoded, 0, encoded.Length);
							}
						}

						PgpPublicKeyRing pubring = new PgpPublicKeyRing(bos.ToArray());


						try
						{
							// An existing public ring is kept as it is and not replaced by the
							// rebuilt one, which may lack signatures the stored ring has.
							if (!this.pubCollection.Contains(secRing.GetPublicKey().KeyId))
							{
								this.pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(this.pubCollection, pubring);

								On_AddPublicKey(pubring);
							}
						}
						catch (PgpException)
						{

						}

						long keyID =
							secRing.GetPublicKey().KeyId;
						// An existing entry keeps its public ring and only gets the private ring
						// attached. A new entry is created with the rebuilt ring.
						ret = (KeyPairInformation)this.keys[keyID];
						if (ret == null)
						{
							ret = new KeyPairInformation(this.asciiVersionHeader);
							ret.PublicRing = pubring;
							this.keys.Add(keyID, ret);
						}
						ret.PrivateRing = secRing;
						Debug("Imported private key {0}", ret.KeyIdHex);

						// Only the first secret ring in the stream is imported.
						break;
					}
					else
					{
						// A wrong password throws before the store is changed, so an earlier
						// private ring with the same id stays in place.
						throw new WrongPasswordException("The specified secret key password is incorrect!");
					}
				}
			}

			// Nothing is saved unless a private ring was found and imported.
			if (!foundPrivateKey)
			{
				throw new WrongPrivateKeyException("No private key was found in the supplied source");
			}

			Save(false);
			return ret;
		}

        /// <summary>
        /// imports an unencrypted private keyRing stream and one or more public key rings
        /// </summary>
        /// <param name="keyRingStream">The raw key ring stream</param>
        /// <returns>an array of newly imported KeyPairInformations, objects</returns>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
		{
			return ImportKeyStream(keyRingStream, null);
		}
	
        /// <summary>
        /// Imports an encrypted or unencrypted private key ring and one or more public key rings. 
        /// Accepts the password to decrypt this private key from the encrypted bit stream.
        /// </summary>
        /// <param name="keyRingStream">The raw key ring stream</param>
        /// <param name="password">The password to decrypt the keys from the keyRingStream</param>
        /// <returns>an array of newly imported KeyPairInformations, objects</returns>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream, string password)
		{
			return ImportKeyStream(keyRingStream, password);
		}


        /// <summary>
        /// Imports the content of an existing KeyStore 
        /// </summary>
        /// <param name="keyStore">The KeyStore</param>
        /// <returns>an array of newly imported KeyPairInformations, objects</returns>
		public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
		{
			// The other store is read through its encoded bundles, so none of its objects are
			// shared with this store.
			Stream pub = new MemoryStream(keyStore.pubCollection.GetEncoded());
			Stream priv = new MemoryStream(keyStore.secCollection.GetEncoded());

			// Public rings are imported before private ones, so that each public entry exists when
			// its private ring is paired with it below.
			KeyPairInformation[] pubKeys = ImportKeyRing(pub);
			KeyPairInformation[] privKeys = ImportKeyRing(priv);

			IList imported = BaseLib.CreateArrayList(pubKeys.Length + privKeys.Length);
			bool[] privInfoIsSet = new bool[privKeys.Length];

			// A public entry takes the private ring with the same key id. Each private entry is
			// used for at most one public entry.
			for (int i = 0; i < pubKeys.Length; i++)
			{
				KeyPairInformation pubInfo = pubKeys[i];
				for (int j = 0; j < privKeys.Length; j++)
				{
					KeyPairInformation fromPriv = privKeys[j];
					if (pubInfo.KeyId == fromPriv.KeyId)
					{
						privInfoIsSet[j] = true;
						pubInfo.PrivateRing = fromPriv.PrivateRing;

						break;
					}
				}

				imported.Add(pubInfo);
			}

			// Private entries with no matching public entry are added at the end, so the result
			// lists every imported key once.
			for (int i = 0; i < privInfoIsSet.Length; i++)
			{
				if (!privInfoIsSet[i])
				{
					imported.Add(privKeys[i]);
				}
			}
			
			return BaseLib.ToArray<KeyPairInformation>(imported);
		}

        /// <summary>
        /// exports the public key with the specified userId to a string
        /// </summary>
        /// <param name="userId">The userId of the required key</param>
        /// <returns>the public key of the specified user as an ASCII-armored string</returns>
		public string ExportPublicKeyAsString(string userId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				PgpPublicKeyRing pub = FindPublicKeyRing(userId);

                using (Stream output = new ArmoredOutputStream(ms))
                {
                    this.SetAsciiVersionHeader(output);

                    // A PGP public key block is stamped with the last-modified date of its most recently modified or 
                    // added subkey. When the key block is signed, the date on the signatures is the same. 
                    // So in modern non-v3 keys, that date is the same as the one stamped on the key block.
                    pub.Encode(output, true);
                }

				// The armored stream has been disposed by now, so the trailer is written before
				// the buffer is read.
				return BaseLib.AsciiGetString(ms);
			}
		}

        /// <summary>
        /// exports the public key of the specified key id to an ASCI armored string
        /// </summary>
        /// <param name="keyId">The keyId of the required key</param>
        /// <returns>the public key of the specified user as an ASCII-armored string</returns>
		public string ExportPublicKeyAsString(long keyId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				PgpPublicKeyRing pub = FindPublicKeyRing(keyId);

                using(Stream output = new ArmoredOutputStream(ms))
                {
                    this.SetAsciiVersionHeader(output);
				    // A PGP public key block is stamped with the last-modified date of its most recently modified or 
				    // added subkey. When the key block is signed, the date on the signatures is the same. 
				    // So in modern non-v3 keys, that date is the same as the one stamped on the key block.
				    pub.Encode(output, true);
                }

				return BaseLib.AsciiGetString(ms);
			}
		}
		
		

        public virtual void ExportPublicKey(Stream outStream, String userId, bool asciiArmored)
        {
            ExportPublicKeyRing(this.FindPublicKeyRing(userId), outStream, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
        }

        public virtual void ExportPublicKey(Stream outStream, long keyId, bool asciiArmored)
        {
            ExportPublicKeyRing(FindPublicKeyRing(keyId), outStream, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
        }

        public virtual void ExportPublicKey(String fileName, String userId, bool asciiArmored)
        {
            ExportPublicKeyRing(this.FindPublicKeyRing(userId), fileName, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
        }

		public virtual void ExportPublicKey(String fileName, long keyId, bool asciiArmored)
        {
            ExportPublicKeyRing(this.FindPublicKeyRing(keyId), fileName, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
        }

        /// <summary>
        /// Exports the public key with the specified userId as an input stream. It wraps the key byte array into memory backed OutputStream
        /// </summary>
		/// <param name="userId">The userId of the new PGP public key</param>
		/// <returns>The public key with the specified userId as an input stream</returns>
		public Stream ExportPublicKeyStream(string userId)
		{
			return new MemoryStream(this.FindPublicKeyRing(userId).GetEncoded());
		}

        /// <summary>
        /// Exports the public key with the specified keyId as an input stream. It wraps the 
        /// key byte array into memory backed OutputStream
        /// </summary>
        /// <param name="keyId">The keyId of the new PGP public key</param>
        /// <returns>The public key with the specified keyId as an input stream</returns>
		public Stream ExportPublicKeyStream(long keyId)
		{
			return new MemoryStream(this.FindPublicKeyRing(keyId).GetEncoded());
		}

        internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, Stream @out, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
        {
            if (asciiArmored)
            {
                using (Stream outputStream = new ArmoredOutputStream(@out))
                {
                    SetAsciiVersionHeader(outputStream, asciiVersionHeader, asciiCommentHeader);

                    secRing.Encode(outputStream);
                }
            }
            else
            {
                secRing.Encode(@out);
            }
        }

        internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, Stream @out, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
        {
            if (asciiArmored)
            {
                using (Stream outputStream = new ArmoredOutputStream(@out))
                {
                    SetAsciiVersionHeader(outputStream, asciiVersionHeader, asciiCommentHeader);
                    // A PGP public key block is stamped with the last-modified date 
                    // of its most recently modified or added subkey. When the key block
                    // is signed, the date on the signatures is the same. So in modern 
                    // non-v3 keys, that date is the same as the one stamped on the key block.
                    bool forceV3Sigs = true;
                    pubRing.Encode(outputStream, forceV3Sigs);
                }
            }

            else
            {
                // Binary output uses the plain encoding; only the armored branch passes the flag.
                pubRing.Encode(@out);
            }
        }

        internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, string fileName, bool asciiArmored, string asciiVersionHeader, string asciiCommentHeader)
        {
            // File.Create truncates an existing file, so a failed export can leave an empty or
            // partial file behind.
            using (Stream @out = File.Create(fileName))
            {
                ExportPublicKeyRing(pubRing, @out, asciiArmored, asciiVersionHeader, asciiCommentHeader);
            }
        }

        internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, String fileName, bool asciiArmored, String asciiVersionHeader, String asciiCommentHeader)
        {
            // As with the public variant, the target file is truncated before anything is written.
            using (Stream @out = File.Create(fileName))
            {
                ExportPrivateKeyRing(secRing, @out, asciiArmored, asciiVersionHeader, asciiCommentHeader);
            }
        }
        /// <summary>
        /// Exports both the public and private key ring with specified userId in the 
        /// specified file. The key ring will be exported as ASCII - armored.
        /// </summary>
        /// <param name="fileName">The path and name of the opened file.</param>
        /// <param name="userId">the userId of the required key ring</param>
        public virtual void ExportKeyRing(string fileName, string userId)
		{
			ExportKeyRing(fileName, userId, true);
		}

        /// <summary>
        /// Exports both the public and private key ring with specified userId in the specified file.
        /// </summary>
        /// <param name="fileName">The path and name of the opened file.</param>
        /// <param name="userId">the userId of the required key ring</param>
        /// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
        public virtual void ExportKeyRing(string fileName, string userId, bool asciiArmored)
		{
			using (Stream @out = File.Create(fileName))
			{
				PgpPublicKeyRing pub;
				// A missing private ring is skipped so that the file still gets the public ring.
				// Any other error goes to the caller.
				try
				{
					PgpSecretKeyRing sec = FindSecretKeyRing(userId);

					if (asciiArmored)
					{
                        using (Stream output = new ArmoredOutputStream(@out))
						{
                            this.SetAsciiVersionHeader(output);
							sec.Encode(output);
						}
					}
					else
					{
						sec.Encode(@out);
					}
				}
				catch (WrongPrivateKeyException)
				{
					// ignore this
				}
				// The public ring is always written after the private one. When ASCII armored,
				// each sits in its own armored block in the same output.
				pub = FindPublicKeyRing(userId);


				if (asciiArmored)
				{
                    // A separate armored stream is used so that the public ring ends up in its own
                    // block after the private one.
                    using (Stream output = new ArmoredOutputStream(@out))
					{
                        this.SetAsciiVersionHeader(output);
						// A PGP public key block is stamped with the last-modified date of its most recently modified or 
						// added subkey. When the key block is signed, the date on the signatures is the same. 
						// So in modern non-v3 keys, that date is the same as the one stamped on the key block.
						pub.Encode(output, true);
					}
				}
				else
				{
					// Here the binary public ring is written without the flag used by the stream
					// overloads, so the bytes may differ from ExportKeyRing(Stream, ...).
					pub.Encode(@out);
				}
			}
		}

        /// <summary>
        /// Exports both the public and private key ring with specified keyId in the specified file. 
        /// </summary>
        /// <param name="fileName">The path and name of the opened file.</param>
        /// <param name="keyId">the keyId of the required key ring. </param>
        /// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
        public virtual void ExportKeyRing(string fileName, long keyId, bool asciiArmored)
		{
			// The file is opened with ReadWrite sharing, so other readers and writers are not
			// locked out while it is written.
			using (Stream @out = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
			{
				ExportKeyRing(@out, keyId, asciiArmored);
			}
		}

        /// <summary>
        /// Returns both the public and private key ring with specified keyId in string.
        /// The string vill contain the keyRing in ASCI - armored form
        /// </summary>
        /// <param name="keyId">the keyId of the required keyRing</param>
        /// <returns>An ASCII-armored string containing the both public and private keyring </returns>
		public virtual string ExportKeyRingAsString(long keyId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				bool asciiArmored = true;
				ExportKeyRing(ms, keyId, asciiArmored);

				// Reading the text relies on the armored stream having been closed inside
				// ExportKeyRing, which writes the armor trailer.
				return BaseLib.AsciiGetString(ms);
			}
		}

        /// <summary>
        /// Returns both the public and private key ring with specified userId in string. 
        /// The string vill contain the keyRing in ASCI - armored form
        /// </summary>
        /// <param name="userId">the userId of the required keyRing</param>
        /// <returns>An ASCII-armored string containing the both public and private keyring </returns>
		public virtual string ExportKeyRingAsString(string userId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				bool asciiArmored = true;
				ExportKeyRing(ms, userId, asciiArmored);

				return BaseLib.AsciiGetString(ms);
			}
		}



        /// <summary>
        /// Exports both the public and private key ring with specified keyId in the specified file. 
        /// The key ring will be exported as ASCII-armored, so it will accept text.
        /// </summary>
        /// <param name="fileName">The path and name of the opened file.</param>
        /// <param name="keyId">the keyId of the required keyRing</param>
		public virtual void ExportKeyRing(string fileName, long keyId)
		{
			using (Stream @out = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
			{
				bool asciiArmored = true;
				ExportKeyRing(@out, keyId, asciiArmored);
			}
		}

        /// <summary>
        /// Exports the private key with the specified userId to a file. This method 
        /// is similar to {@link #ExportKeyRing(string, string) }; 
        /// the only difference is that it does not export the public key. 
        /// This method can be used to export the private key to a place where this 
        /// private key is only meant to be read by the user that owns it.
        /// </summary>
        /// <param name="fileName"> The path and name of the output file.</param>
        /// <param name="userId">The userId of the required key ring</param>
        /// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
        public virtual void ExportPrivateKey(string fileName, string userId, bool asciiArmored)
		{
			ExportPrivateKeyRing(FindSecretKeyRing(userId), fileName, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
		}

        /// <summary>
        /// Exports the private key with the specified keyId to a file
        /// </summary>
        /// <param name="fileName"> The path and name of the output file.</param>
        /// <param name="keyId">the keyId of the required key</param>
        /// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
        public virtual void ExportPrivateKey(String fileName, long keyId, bool asciiArmored)
        {
            ExportPrivateKeyRing(FindSecretKeyRing(keyId), fileName, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
        }

        /// <summary>
        /// Exports the private key with the specified userId directly to a stream
        /// </summary>
        /// <param name="outStream">The raw output stream that should receive the exported keys</param>
        /// <param name="userId">the userId of the required key</param>
        /// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {
            ExportPrivateKeyRing(FindSecretKeyRing(userId), outStream, asciiArmored, this.asciiVersionHeader,
                this.asciiCommentHeader);
        }

        /// <summary>
        /// Exports both the public and private keyrings with specified keyId directly to a stream.
        /// </summary>
        /// <param name="outStream">The stream where the user data will be exported</param>
        /// <param name="keyId">The keyId of the required keyring</param>
        /// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
		{
			PgpPublicKeyRing pub;
			try
			{
				// When there is no private ring, only the public ring is written, so the same call
				// serves stores that hold only public keys.
				PgpSecretKeyRing sec = FindSecretKeyRing(keyId);

				if (asciiArmored)
				{
                    using (Stream output = new ArmoredOutputStream(outStream))
					{
                        this.SetAsciiVersionHeader(output);
						sec.Encode(output);
					}
				}
				else
				{
					sec.Encode(outStream);
				}

			}
			catch (WrongPrivateKeyException)
			{
				// ignore this
			}
			pub = FindPublicKeyRing(keyId);

			if (asciiArmored)
			{
                using (Stream output = new ArmoredOutputStream(outStream))
				{
                    this.SetAsciiVersionHeader(output);
					// A PGP public key block is stamped with the last-modified date of its most recently modified or added subkey. 
					// When the key block is signed, the date on the signatures is the same. 
					// So in modern non-v3 keys, that date is the same as the one stamped on the key block.
					pub.Encode(output, true);
				}
			}
			else
			{
				// Unlike ExportPublicKeyRing, binary output here also passes true to Encode.
				pub.Encode(outStream, true);
			}
		}

        /// <summary>
        /// Exports both the public and private keyrings with specified userId directly to a stream
        /// </summary>
        /// <param name="outStream">The stream where the user data will be exported</param>
		/// <param name="userId">the userId of the required key ring</param>
		/// <param name="asciiArmored">Indicate whether the exported output is ASCII armored or binary.</param>
		public virtual void ExportKeyRing(Stream outStream, string userId, bool asciiArmored)
		{
			PgpPublicKeyRing pub;
			try
			{
				PgpSecretKeyRing sec = FindSecretKeyRing(userId);

				if (asciiArmored)
				{
                    using (Stream output = new ArmoredOutputStream(outStream))
					{
                        this.SetAsciiVersionHeader(output);
						sec.Encode(output);
					}
				}
				else
				{
					sec.Encode(outStream);
				}

			}
			catch (WrongPrivateKeyException)
			{
				// ignore this
			}
			pub = FindPublicKeyRing(userId);

			if (asciiArmored)
			{
                using (Stream output = new ArmoredOutputStream(outStream))
				{
                    this.SetAsciiVersionHeader(output);
					// A PGP public key block is stamped with the last-modified date of its most recently modified or added subkey. 
					// When the key block is signed, the date on the signatures is the same. 
					// So in modern non-v3 keys, that date is the same as the one stamped on the key block.
					pub.Encode(output, true);
				}
			}
			else
			{
				pub.Encode(outStream, true);
			}
		}



        /// <summary>
        /// returns the private key with the specified userId to a string
        /// </summary>
        /// <param name="userId">The userId of the required key</param>
        /// <returns>the private key of the specified user as an ASCII-armored string</returns>
		public string ExportPrivateKeyAsString(string userId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				PgpSecretKeyRing priv = FindSecretKeyRing(userId);

                using (Stream output = new ArmoredOutputStream(ms))
                {
                    this.SetAsciiVersionHeader(output);
                    priv.Encode(output);
                }

				return BaseLib.AsciiGetString(ms);
			}
		}

        /// <summary>
        /// returns the private key with the specified keyId to a string
        /// </summary>
        /// <param name="keyId">the keyId of the required key</param>
        /// <returns>the private key of the specified key as an ASCII-armored string</returns>
		public string ExportPrivateKeyAsString(long keyId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				PgpSecretKeyRing priv = FindSecretKeyRing(keyId);
                using (Stream output = new ArmoredOutputStream(ms))
                {
                    this.SetAsciiVersionHeader(output);
                    priv.Encode(output);
                }

				return BaseLib.AsciiGetString(ms);
			}
		}

        /// <summary>
        /// Export a private key as bytes.
        /// </summary>
        /// <param name="userId">The required user ID.</param>
        /// <returns>The encoded private key ring.</returns>
        public byte[] ExportPrivateKeyBytes(string userId)
        {
            return FindSecretKeyRing(userId).GetEncoded();
        }

       
	} // KeyStore
} // namespace 
