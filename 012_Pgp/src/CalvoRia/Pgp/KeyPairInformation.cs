/*
 * Builds a read-only summary of an OpenPGP key pair from Bouncy Castle key rings, and writes those
 * rings back out. SetPublicKeyRing is the entry point that fills almost every field. It reads the
 * master public key's id, fingerprint, user ids, size, algorithm, validity and flags, wraps each
 * non-master key as a SubKey, and then derives algorithm preferences and certifier ids from
 * signatures. SetSecretKeyRing can attach the private ring, which enables HasPrivateKey, private
 * exports, password checks and full trust. The properties only return these cached values, so the
 * public ring must be set before they mean anything, and several members use it without a null
 * check.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Encoders;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Provides information about keypair
	/// </summary>
	public class KeyPairInformation
	{
		private bool encryptionKey;


		private bool signingKey;
				
		
		private bool revoked;
		
		private long keyId;
		
		private string keyIdHex;
		
		private string fingerprint;
		
		/// <summary>
		/// Starts as an empty array rather than null, so UserId can read Length before any ring has
		/// been set.
		/// </summary>
		private string[] userIds = new string[0];
		
		private int keySize;
		
		private string algorithm;
		
		private KeyAlgorithm algorithmType;
		
		private DateTime creationTime;
		
		/// <summary>
		/// Zero means the key never expires; IsExpired and IsExpiredOnDate depend on that rule.
		/// </summary>
		private int validDays;
		
		private int version;
		
		/// <summary>
		/// Export, IsLegacyRSAKey, Trust and the preference helpers all use this ring directly, so
		/// it must be set through SetPublicKeyRing first.
		/// </summary>
		private PgpPublicKeyRing publicKeyRing;
		
		/// <summary>
		/// Null means this object describes a public key only; HasPrivateKey is simply a null test
		/// on this field.
		/// </summary>
		private PgpSecretKeyRing secretKeyRing;
		
		/// <summary>
		/// These preference arrays stay empty when no signature on the master key carries the
		/// matching hashed subpacket.
		/// </summary>
		private CompressionAlgorithm[] preferredCompressions = new CompressionAlgorithm[0];
		
		private CypherAlgorithm[] preferredCyphers = new CypherAlgorithm[0];
		
		private HashAlgorithm[] preferredHashes = new HashAlgorithm[0];
		
		/// <summary>
		/// Filled by GetSignedWithKeys; it may hold the same signer id more than once.
		/// </summary>
		private long[] signedWithKeyIds = new long[0];

        /// <summary>
        /// Filled only by SetSecretKeyRing from the non-master keys of the secret ring; entries are
        /// appended and never cleared.
        /// </summary>
        private List<SubKey> privateSubKeys = new List<SubKey>();

        /// <summary>
        /// Filled by SetPublicKeyRing with one SubKey per non-master public key in the ring.
        /// </summary>
        private List<SubKey> publicSubKeys = new List<SubKey>();

		/// <summary>
		/// Construct an object for storing basic information.
		/// </summary>
		public KeyPairInformation()
		{

		}
		
		/// <summary>
		/// Gets the preferred compression algorithms of the public key
		/// </summary>
		public CompressionAlgorithm[] PreferredCompressions
		{
			get
			{
				return this.preferredCompressions;
			}
		}
		
		/// <summary>
		/// Gets the preferred cipher algorithms of the public key.
		/// </summary>
		public CypherAlgorithm[] PreferredCyphers
		{
			get
			{
				return this.preferredCyphers;
			}
		}
		
		/// <summary>
		/// Gets the preferred hash algorithm in the public key signature
		/// </summary>
		public HashAlgorithm[] PreferredHashes
		{
			get
			{
				return this.preferredHashes;
			}
		}
		
		/// <summary>
		/// Gets the key ids that were used to sign the public key.
		/// </summary>
		public long[] SignedWithKeyIds
		{
			get
			{
				return this.signedWithKeyIds;
			}
		}

        /// <summary>
        /// Converts a keyId to upper-cased HEX and keeps its last 8 characters
        /// </summary>
        public static string KeyIdToHex(long keyId)
        {
            // Format "X" writes a negative long as 16 hex digits of its two's-complement form, so
            // the last 8 are always the low 32 bits; for example 0x1234ABCD5678EF90 gives
            // "5678EF90".
            var hex = keyId.ToString("X").ToUpper();
            // Shorter ids are returned as they are, without zero padding; for example 0xABC gives
            // "ABC", not "00000ABC".
            if (hex.Length < 8)
                return hex;
            else
                return hex.Substring(hex.Length - 8);
        }

        internal PgpPublicKeyRing GetPublicKeyRing()
        {
            return this.publicKeyRing;
        }

        internal void SetPublicKeyRing(PgpPublicKeyRing value)
        {
            // Assigned first because the preference and certifier helpers called at the end read
            // the ring back through GetPublicKeyRing.
            publicKeyRing = value;
            // GetPublicKey with no argument returns the ring's first key, which is taken as the
            // master; every top-level fact below comes from it.
            PgpPublicKey pk = publicKeyRing.GetPublicKey();
            this.keyId = pk.KeyId;
            this.keyIdHex = KeyPairInformation.KeyIdToHex(pk.KeyId);
            // Each fingerprint byte becomes two lowercase hex characters, so a 20-byte fingerprint
            // yields a 40-character string.
            this.fingerprint = PgpHelper.BytesToString(Hex.Encode(pk.GetFingerprint()));
            
            // Copies the user ids out of the library's enumeration into an array, so UserIds and
            // UserId can index it.
            IList ids = PgpHelper.NewList();
            foreach (string u in pk.GetUserIds())
                ids.Add(u);
            this.userIds = PgpHelper.ListToArray<string>(ids);
            
            this.creationTime = pk.CreationTime;
            this.keySize = pk.BitStrength;
            // The readable name and the enum value are both mapped by KeyStore from the same
            // numeric algorithm tag.
            this.algorithm = KeyStore.GetAlgorithmName(pk.Algorithm);
            this.algorithmType = KeyStore.ToKeyAlgorithm(pk.Algorithm);
            this.validDays = pk.ValidDays;
            this.version = pk.Version;
            this.revoked = pk.IsRevoked();

            this.encryptionKey = pk.IsEncryptionKey;
            // Signing ability is decided by PGPLib.KeyCanSign, not by a flag read from the key.
            this.signingKey = PGPLib.KeyCanSign(pk);
            
            // Every key in the ring except the master becomes a SubKey. Entries are added to
            // whatever the list already holds.
            foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
            {
                if (!key.IsMasterKey)
                {
                    SubKey subKey = new SubKey(key);
                    publicSubKeys.Add(subKey);
                }
            }
                        
            // Each of these four helpers replaces one array field, and all of them depend on
            // publicKeyRing being assigned above.
            GetPreferredCompressions();
            GetPreferredCyphers();
            GetPreferredHashes();
            GetSignedWithKeys();
        }
        
        private void GetSignedWithKeys()
        {
            // Signatures are gathered from the master key and from every subkey in the ring.
            IList signatures = PgpHelper.NewList();
            foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
            {
                // Only DefaultCertification signatures are counted, and self-signatures, whose
                // issuer id equals the key's own id, are skipped. For example, a master key
                // certified twice by key B and once by itself yields [B, B].
                foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
                {
                    if (signature.KeyId != key.KeyId)
                    {
                        signatures.Add(signature);
                    }
                }
            }
                        
            // The array length matches the number of kept signatures and is zero when there are
            // none; duplicates are not removed.
            this.signedWithKeyIds = new long[signatures.Count];
            for (int i = 0; i < signatures.Count; i++)
            {
                this.signedWithKeyIds[i] = ((PgpSignature)signatures[i]).KeyId;
            }
        }
        
        /// <summary>
        /// True if this is an encryption key
        /// </summary>
        public bool EncryptionKey
        {
            get
            {
                return encryptionKey;
            }
        }
        
        /// <summary>
        /// True if the key can sign
        /// </summary>
        public bool SigningKey
        {
            get
            {
                return this.signingKey;
            }
        }
        
        /// <summary>
        /// True if keypair is revoked
        /// </summary>
        public bool Revoked
        {
            get
            {
                return this.revoked;
            }
        }

        /// <summary>
        /// True if this is a full KeyPairInformation object that could be used to encrypt, decrypt, sign and verify
        /// </summary>
        public bool HasPrivateKey
        {
            get
            {
                return (this.secretKeyRing != null);
            }
        }

        internal PgpSecretKeyRing GetSecretKeyRing()
        {
            return this.secretKeyRing;
        }
        
        internal void SetSecretKeyRing(PgpSecretKeyRing pgpSecretKeyRing)
        {
            // Stored before the null check, so passing null drops the private ring and turns
            // HasPrivateKey off; privateSubKeys is not cleared.
            this.secretKeyRing = pgpSecretKeyRing;
            if (pgpSecretKeyRing == null)
                return;
            
            foreach (PgpSecretKey key in secretKeyRing.GetSecretKeys())
            {
                if (!key.IsMasterKey)
                {
                    // Each SubKey is built from the public half of a secret subkey, so
                    // PrivateSubKeys holds the same kind of data as PublicSubKeys.
                    SubKey subKey = new SubKey(key.PublicKey);
                    privateSubKeys.Add(subKey);
                }
            }
        }
        
        /// <summary>
        /// Returns all sub keys (if any) of the keypair
        /// </summary>
        public SubKey[] PublicSubKeys
        {
            get
            {
                // ToArray returns a new array on each call, so callers cannot change the internal
                // list through it.
                return publicSubKeys.ToArray();
            }
        }

        /// <summary>
        /// Returns all sub keys (if any) of the keypair
        /// </summary>
        public SubKey[] PrivateSubKeys
        {
            get
            {
                return privateSubKeys.ToArray();
            }
        }
        
        /// <summary>
        /// Gets Key Id
        /// </summary>
        public long KeyId
        {
            get
            {
                return this.keyId;
            }
        }
        
        /// <summary>
        /// The 8 hex chars representing the last 32-bits
        /// that represents in a unique ID the KeyId
        /// </summary>
        public string KeyIdHex
        {
        	get
        	{
        		return this.keyIdHex;
        	}
        }
        
        /// <summary>
        /// Gets the 40 hex char representation of the public key
        /// 20 octet fingerprint. 
        /// This unquely identifies the key ID
        /// </summary>
        public string Fingerprint
        {
            get
            {
                return this.fingerprint;
            }
        }
        
        /// <summary>
        /// User ids of the public key
        /// </summary>
        public string[] UserIds
        {
            get
            {
                // Returns the stored array itself, not a copy.
                return this.userIds;
            }
        }
        
        /// <summary>
        /// The first user id in the collection.
        /// Most key generation uses 'username (comment) &lt;email address&gt;' format
        /// </summary>
        public string UserId
        {
            get
            {
                // Returns an empty string when the key has no user ids, instead of throwing.
                if (userIds.Length > 0)
                    return userIds[0];
                else
                    return string.Empty;
            }
        }
        
        /// <summary>
        /// Get the bit size of the key
        /// </summary>
        public int KeySize
        {
            get
            {
                return this.keySize;
            }
        }
        
        /// <summary>
        /// Readable Algorithm
        /// </summary>
        public string Algorithm
        {
            get
            {
                return this.algorithm;
            }
        }
        
        /// <summary>
        /// Gets type of the algorithm
        /// </summary>
        public KeyAlgorithm AlgorithmType
        {
            get
            {
                return this.algorithmType;
            }
        }
        
        /// <summary>
        /// Gets the creation time
        /// </summary>
        public DateTimeOffset CreationTime
        {
            get
            {
                // The stored DateTime is converted implicitly to DateTimeOffset, and the offset it
                // gets depends on that DateTime's Kind.
                return this.creationTime;
            }
        }
        
        /// <summary>
        /// Number of days to be valid from creation time. If 0, forever.
        /// </summary>
        public int ValidDays
        {
            get
            {
                return this.validDays;
            }
        }
        
        private int Version
        {
        	get
        	{
        		return this.version;
        	}
        }
        
        /// <summary>
        /// Returns true if this is a V3OpenPGP key. Not GPG compatible.
        /// </summary>
        public bool IsLegacyRSAKey
        {
            get
            {
            	// Reads the version straight from the ring rather than from the cached field, so
            	// it needs the public ring to be set.
            	return this.publicKeyRing.GetPublicKey().Version == 3;
            }
        }

        /// <summary>
        /// Exports the basic KeyPair (Public key only) to given OutputStream
        /// </summary>
        /// <param name="toStream">Stream to export the public key to</param>
        /// <param name="asciiArmored">If true, key is exported in ascii format</param>
        public void ExportPublicKey(Stream toStream, bool asciiArmored)
        {
            // KeyStore handles the armoring choice and the encoding of the public ring.
            KeyStore.WritePublicKeyRing(this.GetPublicKeyRing(), toStream, asciiArmored);
        }

        public void ExportPrivateKey(Stream toStream, bool asciiArmored)
        {
            // A public-only pair cannot export private material, so this throws instead of writing
            // nothing.
            if (!HasPrivateKey)
                throw new WrongPrivateKeyException("The KeyPair you've asked to export does't contain a private key thus it cannot be exported. You may want to export the public key");
            
            KeyStore.WriteSecretKeyRing(GetSecretKeyRing(), toStream, asciiArmored);
        }

        public byte[] ExportPublicKeyAsBytes()
        {
            // Always the binary encoding and never armored; ExportPublicKeyAsStream wraps the same
            // bytes.
            return this.GetPublicKeyRing().GetEncoded();
        }

        public Stream ExportPublicKeyAsStream()
        {
            // The new MemoryStream starts at position 0, so callers can read it directly.
            return new MemoryStream(this.GetPublicKeyRing().GetEncoded());
        }
        
        public byte[] ExportPrivateKeyBytes()
        {
            if (!HasPrivateKey)
                throw new WrongPrivateKeyException("The KeyPair you've asked to export does't contain a private key thus it cannot be exported. You may want to export the public key");
            
            // The raw binary encoding of the secret ring as stored, never armored.
            return this.GetSecretKeyRing().GetEncoded();
        }

        public Stream ExportPrivateKeyStream()
        {
            if (!HasPrivateKey)
                throw new WrongPrivateKeyException("The KeyPair you've asked to export does't contain a private key thus it cannot be exported. You may want to export the public key");
            
            return new MemoryStream(this.GetSecretKeyRing().GetEncoded());
        }

        public void ExportKeyPair(Stream outStream, bool asciiArmored)
        {
            // When a private ring is present it is written first, followed by the public ring; a
            // public-only pair writes only the public ring.
            if (secretKeyRing != null)
            {
                if (asciiArmored)
                {
                    // Each ring gets its own armored block, so armored output holds two blocks
                    // when a private ring exists. Disposing the armored stream finishes the
                    // current block.
                    using (Stream secretKeyOut = new ArmoredOutputStream(outStream))
                    {
                        secretKeyRing.Encode(secretKeyOut);
                    }
                }
                else
                {
                    // In binary mode both rings are written one after the other on the same
                    // stream.
                    secretKeyRing.Encode(outStream);
                }
            }

            if (asciiArmored)
            {
                using (Stream publicKeyOut = new ArmoredOutputStream(outStream))
                {
                    publicKeyRing.Encode(publicKeyOut);
                }
            }
            else
            {
                publicKeyRing.Encode(outStream);
            }
        }

        /// <summary>
        /// Check whether the given password will decrypt 
        /// </summary>
        /// <param name="password">Password for the KeyPair that will be checked against the current KeyPair object</param>
        public bool CheckPassword(string password)
        {
            // A password can only be tested against a private key, so a public-only pair throws.
            if (!HasPrivateKey)
                throw new WrongPrivateKeyException("The KeyPair you've asked to check doesn't contain a private key thus any password cannot be checked. You may want to check the public key");
            
            // A null password is tried as an empty passphrase.
            if (password == null)
                password = string.Empty;
            
            // Only the master secret key is tested; subkeys are not tried.
            PgpSecretKey secretKey = secretKeyRing.GetSecretKey();
            
            try
            {
                // Success only shows that the passphrase decrypts the key; the extracted key
                // itself is discarded.
                PgpPrivateKey privateKey = secretKey.ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Returns true if key is expired
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // A validDays of zero or less never expires.
                if (this.validDays > 0)
                {
                    // Expiry is the creation time plus validDays, compared with local
                    // DateTime.Now. At exactly that instant Compare returns 0 and the key still
                    // counts as valid. For example, with validDays 30 the key is expired only once
                    // now is later than creation plus 30 days.
                    if (System.DateTime.Compare(this.creationTime.AddDays(this.validDays), System.DateTime.Now) >= 0)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
                
                return true;
            }
        }


        public bool IsExpiredOnDate(DateTimeOffset date)
        {
            if (this.validDays > 0)
            {
                // Same rule as IsExpired, but measured against the caller's date;
                // creationTime.AddDays is converted to DateTimeOffset for the comparison.
                if (DateTimeOffset.Compare(this.creationTime.AddDays(this.validDays), date) >= 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns the trust level of the associated public key
        /// </summary>
        public TrustLevel Trust
        {
            get
            {

                // Any pair holding a private ring is reported as Trusted, whatever trust data the
                // public key has.
                if (this.HasPrivateKey)
                {
                    return TrustLevel.Trusted;
                }
                else
                {
                    byte[] trustData = publicKeyRing.GetPublicKey().GetTrustData();
                    if (trustData != null)
                    {
                        // Only the first trust byte is used. Values below 60 map to None, 60 to
                        // 119 to Marginal, and 120 and above to Trusted; for example 100 gives
                        // Marginal and 120 gives Trusted.
                        byte trustByte = trustData[0];
                        if (trustByte < 60)
                        {
                            return TrustLevel.None;
                        }
                        else if (trustByte < 120)
                        {
                            return TrustLevel.Marginal;
                        }
                        else
                        {
                            return TrustLevel.Trusted;
                        }
                    }
                    else
                    {
                        // A key with no trust packet gets None.
                        return TrustLevel.None;
                    }
                }
            }
        }

        private void GetPreferredCyphers()
        {
            // Walks every signature on the master key. Each signature carrying the subpacket
            // replaces the whole array, so the last such signature in enumeration order decides.
            foreach (PgpSignature signature in this.GetPublicKeyRing().GetPublicKey().GetSignatures())
            {
                // Only hashed subpackets are consulted; preferences in unhashed subpackets are
                // ignored.
                if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    int[] preferredSymmetricAlgorithms = signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                    this.preferredCyphers = new CypherAlgorithm[preferredSymmetricAlgorithms.Length];
                    for (int i = 0; i < preferredSymmetricAlgorithms.Length; i++)
                    {
                        // Every numeric tag is mapped through GetCypherAlgorithm, so unknown tags
                        // show up as CAST5 instead of being dropped, and the array keeps the
                        // signature's length and order.
                        this.preferredCyphers[i] = GetCypherAlgorithm(preferredSymmetricAlgorithms[i]);
                    }
                }
            }
        }


        /// <summary>
        /// Gets the PreferredCompressionAlgorithms from a given key.
        /// </summary>
        private void GetPreferredCompressions()
        {
            // Same last-signature-wins rule as GetPreferredCyphers, applied to compression
            // preferences.
            foreach (PgpSignature signature in this.GetPublicKeyRing().GetPublicKey().GetSignatures())
            {
                if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
                    int[] preferredCompressionAlgorithms = signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    this.preferredCompressions = new CompressionAlgorithm[preferredCompressionAlgorithms.Length];
                    for (int i = 0; i < preferredCompressionAlgorithms.Length; i++)
                    {
                        // Tags GetCompressionAlgorithm cannot map come back as ZIP.
                        this.preferredCompressions[i] = GetCompressionAlgorithm(preferredCompressionAlgorithms[i]);
                    }
                }
            }
        }
        

        /// <summary>
        /// Gets the GetPreferredHashAlgorithms from a given key.
        /// </summary>
        private void GetPreferredHashes()
        {
            // Same last-signature-wins rule, applied to hash preferences.
            foreach (PgpSignature signature in this.GetPublicKeyRing().GetPublicKey().GetSignatures())
            {
                if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    int[] preferredHashAlgorithms = signature.GetHashedSubPackets().GetPreferredHashAlgorithms();
                    this.preferredHashes = new HashAlgorithm[preferredHashAlgorithms.Length];
                    for (int i = 0; i < preferredHashAlgorithms.Length; i++)
                    {
                        // Tags GetHashAlgorithm cannot map come back as SHA1.
                        this.preferredHashes[i] = GetHashAlgorithm(preferredHashAlgorithms[i]);
                    }
                }
            }
        }

        private CypherAlgorithm GetCypherAlgorithm(int keyNum)
        {
            // Numbers outside the library enum fall back to CAST5 before the cast. Defined tags
            // that have no case below reach the default branch and also become CAST5.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), keyNum))
                return CypherAlgorithm.CAST5;

            var cypherType = (SymmetricKeyAlgorithmTag) keyNum;
            switch (cypherType)
            {
                case SymmetricKeyAlgorithmTag.Aes128:
                    return CypherAlgorithm.AES_128;

                case SymmetricKeyAlgorithmTag.Aes192:
                    return CypherAlgorithm.AES_192;

                case SymmetricKeyAlgorithmTag.Aes256:
                    return CypherAlgorithm.AES_256;

                case SymmetricKeyAlgorithmTag.Blowfish:
                    return CypherAlgorithm.BLOWFISH;

                case SymmetricKeyAlgorithmTag.TripleDes:
                    return CypherAlgorithm.TRIPLE_DES;

                case SymmetricKeyAlgorithmTag.Twofish:
                    return CypherAlgorithm.TWOFISH;

                case SymmetricKeyAlgorithmTag.Safer:
                    return CypherAlgorithm.SAFER;

                case SymmetricKeyAlgorithmTag.Cast5:
                    return CypherAlgorithm.CAST5;

                case SymmetricKeyAlgorithmTag.Des:
                    return CypherAlgorithm.DES;

                case SymmetricKeyAlgorithmTag.Idea:
                    return CypherAlgorithm.IDEA;

                default:
                    return CypherAlgorithm.CAST5;

            }
        }

        private CompressionAlgorithm GetCompressionAlgorithm(int keyNum)
        {
            // Undefined numbers, and defined tags without a case below, both map to ZIP.
            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), keyNum))
                return CompressionAlgorithm.ZIP;

            var compressionType = (CompressionAlgorithmTag) keyNum;
            switch (compressionType)
            {

                case CompressionAlgorithmTag.BZip2:
                    return CompressionAlgorithm.BZIP2;
                case CompressionAlgorithmTag.Zip:
                    return CompressionAlgorithm.ZIP;
                case CompressionAlgorithmTag.ZLib:
                    return CompressionAlgorithm.ZLIB;
                case CompressionAlgorithmTag.Uncompressed:
                    return CompressionAlgorithm.UNCOMPRESSED;
                default:
                    return CompressionAlgorithm.ZIP;

            }
        }

        private HashAlgorithm GetHashAlgorithm(int keyNum)
        {
            // Undefined numbers, and defined tags without a case below, both map to SHA1.
            if (!Enum.IsDefined(typeof(HashAlgorithmTag), keyNum))
                return HashAlgorithm.SHA1;

            HashAlgorithmTag hashType = (HashAlgorithmTag)keyNum;
            switch (hashType)
            {

                case HashAlgorithmTag.Sha1:
                    return HashAlgorithm.SHA1;
                case HashAlgorithmTag.Sha224:
                    return HashAlgorithm.SHA224;
                case HashAlgorithmTag.Sha256:
                    return HashAlgorithm.SHA256;
                case HashAlgorithmTag.Sha384:
                    return HashAlgorithm.SHA384;
                case HashAlgorithmTag.Sha512:
                    return HashAlgorithm.SHA512;
                case HashAlgorithmTag.RipeMD160:
                    return HashAlgorithm.RIPEMD160;
                case HashAlgorithmTag.MD5:
                    return HashAlgorithm.MD5;
                case HashAlgorithmTag.MD2:
                    return HashAlgorithm.MD2;

                default:
                    return HashAlgorithm.SHA1;

            }
        }

        /// <summary>
        /// A snapshot of one subkey, taken once in the constructor and not changed afterwards. It
        /// records the same per-key facts as the parent, but has no algorithm type, preferences,
        /// certifiers or trust.
        /// </summary>
        public class SubKey
        {
            private string algorithm;
            private long keyId;
            private string keyIdHex;
            private string fingerprint;
            private int keySize;
            private bool encryptionKey;
            private bool signingKey;
            private bool revoked;
            private string[] userIds;
            private DateTime creationTime;
            private int validDays;
            private int version;

            public SubKey(PgpPublicKey key)
            {
                this.keyId = key.KeyId;
                this.keyIdHex = KeyPairInformation.KeyIdToHex(key.KeyId);
                // Decoding the hex bytes as UTF-8 gives the same lowercase 40-character text that
                // the parent builds through PgpHelper.BytesToString.
                byte[] f = Hex.Encode(key.GetFingerprint());
                this.fingerprint = System.Text.Encoding.UTF8.GetString(f, 0, f.Length);

                IList ids = PgpHelper.NewList();
                // Left as an empty array when the key carries no user ids, so UserId falls back to
                // an empty string.
                foreach (string u in key.GetUserIds())
                    ids.Add(u);
                this.userIds = PgpHelper.ListToArray<string>(ids);

                this.creationTime = key.CreationTime;
                this.keySize = key.BitStrength;
                this.algorithm = KeyStore.GetAlgorithmName(key.Algorithm);
                this.validDays = key.ValidDays;
                this.version = key.Version;
                this.revoked = key.IsRevoked();

                this.encryptionKey = key.IsEncryptionKey;
                // Uses the same PGPLib.KeyCanSign rule as the master key.
                this.signingKey = PGPLib.KeyCanSign(key);
            }

            /// <summary>
            /// True if this is an encryption key
            /// </summary>
            public bool EncryptionKey
            {
                get
                {
                    return encryptionKey;
                }
            }

            /// <summary>
            /// True if the key can sign
            /// </summary>
            public bool SigningKey
            {
                get
                {
                    return this.signingKey;
                }
            }

            /// <summary>
            /// True if keypair is revoked
            /// </summary>
            public bool Revoked
            {
                get
                {
                    return this.revoked;
                }
            }

            /// <summary>
            /// Gets Key Id
            /// </summary>
            public long KeyID
            {
                // Named KeyID, unlike the parent's KeyId, so callers switching between the two
                // types must use each name as written.
                get
                {
                    return this.keyId;
                }
            }

            /// <summary>
            /// The 8 hex chars representing the last 32-bits
            /// that represents in a unique ID the KeyId
            /// </summary>
            public string KeyIDHex
            {
                get
                {
                    return this.keyIdHex;
                }
            }

            /// <summary>
            /// Gets the 40 hex char representation of the public key
            /// 20 octet fingerprint. 
            /// This unquely identifies the key ID
            /// </summary>
            public string Fingerprint
            {
                get
                {
                    return this.fingerprint;
                }
            }

            /// <summary>
            /// User ids of the public key
            /// </summary>
            public string[] UserIds
            {
                get
                {
                    return this.userIds;
                }
            }

            /// <summary>
            /// The first user id in the collection.
            /// Most key generation uses 'username (comment) &lt;email address&gt;' format
            /// </summary>
            public string UserId
            {
                get
                {
                    if (userIds.Length > 0)
                        return userIds[0];
                    else
                        return string.Empty;
                }
            }

            /// <summary>
            /// Get the bit size of the key
            /// </summary>
            public int KeySize
            {
                get
                {
                    return this.keySize;
                }
            }

            /// <summary>
            /// Readable Algorithm
            /// </summary>
            public string Algorithm
            {
                get
                {
                    return this.algorithm;
                }
            }

            /// <summary>
            /// Gets the creation time
            /// </summary>
            public DateTime CreationTime
            {
                // Returns DateTime, whereas the parent's CreationTime returns DateTimeOffset.
                get
                {
                    return this.creationTime;
                }
            }

            /// <summary>
            /// Number of days to be valid from creation time. If 0, forever.
            /// </summary>
            public int ValidDays
            {
                get
                {
                    return this.validDays;
                }
            }

            private int Version
            {
                get
                {
                    return this.version;
                }
            }
        }
	}
}
