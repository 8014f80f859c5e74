using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using System.Security.Cryptography;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities;

using Org.BouncyCastle.Security;

using CalvoRia.Pgp.Exceptions;

using CalvoRia.Pgp.Resources;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Represents full meta information for a PGP key pair
    /// </summary>
    public class KeyPairInformation
    {

        #region private variables
        /// <summary>
        /// collection of User Ids associated with this Keypair
        /// </summary>
        private string[] userIDs { get; set; }

        /// <summary>
        /// the public key 
        /// </summary>
        private PgpPublicKeyRing publicRing;

        /// <summary>
        /// the private key 
        /// </summary>
        private PgpSecretKeyRing privateRing;

        /// <summary>
        /// represents if this keypair is Encryption key
        /// </summary>
        private bool isEncryptionKey;

        /// <summary>
        /// represents if this keypair is a Sign key
        /// </summary>
        private bool isSigningKey;

        /// <summary>
        /// represents if the key is revoked
        /// </summary>
        private bool isRevoked;

        /// <summary>
        /// Internal identificator
        /// </summary>
        private long keyID;

        /// <summary>
        /// Hex representation of the keyId
        /// </summary>
        private string keyIDHEX;

        /// <summary>
        /// Key Fingerprint as hex string
        /// </summary>
        private string fingerprint;

        /// <summary>
        /// size of the key in bits
        /// </summary>
        private int keySize;

        /// <summary>
        /// RSA, ElGammal or DSA
        /// </summary>
        private string algoritmName;

        /// <summary>
        /// KeyAlgorithm RSA, ElGammal or DSA
        /// </summary>
        private KeyAlgorithm algorithmType;

        /// <summary>
        /// Creatation date
        /// </summary>
        private DateTime createdStamp;

        /// <summary>
        /// Valid days. Zero means "forever"
        /// </summary>
        private int validDays;
        /// <summary>
        /// The PGP version of the key
        /// </summary>
        private int keyVersion;


        #endregion

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public KeyPairInformation()
        {
            userIDs = new String[0];
            PreferredCompressions = new CompressionAlgorithm[0];
            PreferredCyphers = new CypherAlgorithm[0];
            PreferredHashes = new HashAlgorithm[0];
            SignedWithKeyIds = new long[0];
        }

        /// <summary>
        /// Keys are displayed by "short id" = last four bytes of the Key ID.
        /// </summary>
        /// <param name="keyId">the key id</param>
        /// <returns>the last eight hex digits of the key id</returns>
        public static string KeyIdToHex(long keyId)
        {
            // "{0:X}" on a negative long prints all 16 two's-complement digits, so only the last 8
            // are kept. For example, 0x1234ABCD5678EF90 gives "5678EF90". Shorter ids come back as
            // they are, without zero padding: 0xABC gives "ABC".
            string hexId = string.Format("{0:X}", keyId).ToUpper();
            if (hexId.Length < 8)
            {
                return hexId;
            }
            return hexId.Substring(hexId.Length - 8);
        }

        /// <summary>
        /// Preferred compression algorithms of this key
        /// </summary>
        public CompressionAlgorithm[] PreferredCompressions
        {
            get;
            private set;
        }

        /// <summary>
        /// Preferred symmetric cyphers of this key
        /// </summary>
        public CypherAlgorithm[] PreferredCyphers
        {
            get;
            private set;
        }

        /// <summary>
        /// Preferred hash algorithms of this key
        /// </summary>
        public HashAlgorithm[] PreferredHashes
        {
            get;
            private set;
        }

        /// <summary>
        /// Contains the Key Ids of the keys that signed this key.
        /// </summary>
        public long[] SignedWithKeyIds
        {
            get;
            private set;
        }

        /// <summary>
        /// The Public part of the key.
        /// Populates all needed information after first setting the PGPunamanaged public key
        /// </summary>
        public PgpPublicKeyRing PublicRing
        {
            get
            {
                return publicRing;
            }
            set
            {
                // The field must be assigned before anything else, because the Populate methods
                // below read the PublicRing property rather than the value. A null value throws at
                // GetPublicKey, after the field has already been overwritten.
                publicRing = value;

                PgpPublicKey masterPubKey = publicRing.GetPublicKey();

                this.keyID = masterPubKey.KeyId;
                this.keyIDHEX = KeyIdToHex(masterPubKey.KeyId);
                // The fingerprint is the master key's fingerprint bytes written as hex text, two
                // characters per byte.
                this.fingerprint = PgpUtilities2.BytesToString(Hex.Encode(masterPubKey.GetFingerprint()));


                //iterate user Ids;
                IList userIdsList = PgpUtilities2.CreateList();
                // User ids come from the master key only. Subkeys keep their own ids in SubKey.
                IEnumerator keyUserIds = masterPubKey.GetUserIds().GetEnumerator();
                while (keyUserIds.MoveNext())
                {
                    userIdsList.Add((string)keyUserIds.Current);
                }

                this.userIDs = PgpUtilities2.ToArray<string>(userIdsList);
                this.createdStamp = masterPubKey.CreationTime;
                this.keySize = masterPubKey.BitStrength;
                this.algoritmName = KeyStore.GetAlgorithmName(masterPubKey.Algorithm);
                this.algorithmType = KeyStore.ToKeyAlgorithm(masterPubKey.Algorithm);
                this.validDays = masterPubKey.ValidDays;
                this.keyVersion = masterPubKey.Version;
                this.isRevoked = masterPubKey.IsRevoked();
                this.isEncryptionKey = masterPubKey.IsEncryptionKey;
                // Signing ability is decided by PGPLib rather than by a flag on the key, unlike
                // IsEncryptionKey on the line above.
                this.isSigningKey = PGPLib.IsSigningKey(masterPubKey);



                // storing sub keys as well
                IEnumerator pubKeys = publicRing.GetPublicKeys().GetEnumerator();
                while (pubKeys.MoveNext())
                {
                    PgpPublicKey pubKey = (PgpPublicKey)pubKeys.Current;

                    // The master key is also returned by GetPublicKeys, so it is skipped here.
                    // Only true subkeys end up in PublicSubKeys.
                    if (!pubKey.IsMasterKey)
                    {
                        SubKey subKey = new SubKey(pubKey);
                        subKeys.Add(subKey);
                    }
                }

                // and add those preferences
                this.PopulatePreferredCompressions();
                this.PopulatePreferredCyphers();
                this.PopulatePreferredHashes();

                // add who signed this key
                this.PopulateSignedWithIds();
            }
        }

        /// <summary>
        /// Collects the ids of other keys that certified any key in the ring. Self-certifications
        /// are left out. The same signer id appears once for each certification it made, so
        /// duplicates are kept.
        /// </summary>
        private void PopulateSignedWithIds()
        {
            //scan signatures of the type "default certification" for every subkey
            // made by a key other than the subkey itself
            IList signatures = PgpUtilities2.CreateList();

            foreach (PgpPublicKey subKey in this.publicRing.GetPublicKeys())
            {
                IEnumerator certs = subKey.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
                while (certs.MoveNext())
                {
                    PgpSignature cert = (PgpSignature)certs.Current;
                    // A signature whose issuer is the key itself is a self-signature, not a
                    // certification by another key.
                    if (cert.KeyId != subKey.KeyId)
                    {
                        signatures.Add(cert);
                    }
                }
            }


            // The array is sized from the collected list, so a ring with no outside certifications
            // yields an empty array.
            SignedWithKeyIds = new long[signatures.Count];
            for (int counter = 0; counter < signatures.Count; counter++)
            {
                SignedWithKeyIds[counter] = ((PgpSignature)signatures[counter]).KeyId;
            }

        }


        /// <summary>
        /// Returns if this is encryption key
        /// </summary>
        public bool EncryptionKey
        {
            get { return this.isEncryptionKey; }
        }

        /// <summary>
        /// Returns if this is signing key
        /// </summary>
        public bool SigningKey
        {
            get { return this.isSigningKey; }
        }

        /// <summary>
        /// Returns if this is revoked key
        /// </summary>
        public bool Revoked
        {
            get { return this.isRevoked; }
        }


        /// <summary>
        /// Flag, indicating if this key pair has both public and private part.
        /// <list type="table">
        /// <item><description>If this flag is false, only public operations like encrypt, verify, export can be called.</description></item>
        /// <item><description>Otherwise  - decrypt, sign, export also can be used.</description> </item>
        /// </list>
        /// </summary>
        public bool HasPrivateKey
        {
            get
            {
                // A key pair counts as having a private part exactly when PrivateRing has been set
                // to a non-null ring.
                return this.privateRing != null;
            }
        }


        /// <summary>
        /// PgpSecretKeyRing instance for interoperability with the BouncyCastle library.
        /// </summary>
        public PgpSecretKeyRing PrivateRing
        {
            get
            {
                return this.privateRing;
            }
            set
            {
                this.privateRing = value;
                // Null is accepted and clears the private part, so HasPrivateKey becomes false and
                // the private export methods throw. The private subkey list is not touched in this
                // case.
                if (value == null)
                {
                    // scenario: exporting public key only
                    return;
                }
                // storing sub keys as well
                IEnumerator keys = privateRing.GetSecretKeys().GetEnumerator();
                while (keys.MoveNext())
                {
                    PgpSecretKey key = (PgpSecretKey)keys.Current;

                    // The master secret key is skipped, as in PublicRing, so only subkeys are
                    // listed.
                    if (!key.IsMasterKey)
                    {
                        // Each private subkey entry is built from the public half of the secret
                        // key, so a SubKey never holds secret material.
                        SubKey subKey = new SubKey(key.PublicKey);
                        this.privateSubKeys.Add(subKey);
                    }
                }
            }
        }

        private List<SubKey> privateSubKeys = new List<SubKey>();
        private List<SubKey> subKeys = new List<SubKey>();


        /// <summary>
        /// Returns all public sub keys associated with this key
        /// </summary>
        public SubKey[] PublicSubKeys
        {
            get
            {
                return PgpUtilities2.ToArray<SubKey>(this.subKeys);
            }
        }

        /// <summary>
        /// Returns all private sub keys associated with this key
        /// </summary>
        public SubKey[] PrivateSubKeys
        {
            get
            {
                return PgpUtilities2.ToArray<SubKey>(this.privateSubKeys);
            }
        }


        #region public properties



        /// <summary>
        /// The unique identificator for this key pair
        /// </summary>
        public long KeyId { get { return this.keyID; } }



        /// <summary>
        /// KeyId as hex value
        /// </summary>
        public string KeyIdHex { get { return this.keyIDHEX; } }



        /// <summary>
        /// The Fingerprint of this key as string (hex)
        /// </summary>
        public string Fingerprint { get { return this.fingerprint; } }

        /// <summary>
        /// All User Ids associated with this key pair.
        /// </summary>
        public string[] UserIds { get { return this.userIDs; } }


        /// <summary>
        /// Returns the first user id associated with this key
        /// </summary>
        public string UserId
        {
            get
            {
                // With no user ids this returns an empty string rather than throwing.
                if (this.userIDs.Length > 0)
                {
                    return this.userIDs[0];
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Length of the key in bits (RSA)
        /// </summary>
        public int KeySize { get { return this.keySize; } }



        /// <summary>
        /// Human readable string for the public key algorithm - RSA, DSA etc
        /// </summary>
        public string Algorithm { get { return this.algoritmName; } }

        public KeyAlgorithm AlgorithmType
        {
            get { return algorithmType; }
        }

        /// <summary>
        /// Creation date of this key pair
        /// </summary>
        public DateTime CreationTime { get { return this.createdStamp; } }


        /// <summary>
        /// Valid days
        /// </summary>
        public int ValidDays { get { return this.validDays; } }


        /// <summary>
        /// Version
        /// </summary>
        private int Version { get { return this.keyVersion; } }

        public bool IsLegacyRSAKey
        {
            get
            {
                // This reads the live ring instead of the stored keyVersion, so it throws if
                // PublicRing was never set.
                return this.publicRing.GetPublicKey().Version == 3;
            }
        }

        #endregion

        #region Key Export
        /// <summary>
        /// Exports the public key into a file
        /// </summary>
        /// 
        ///<param name="fileName">the filename of the exported public key</param>
        ///<param name="asciiArmored">Binary or Ascii?</param>
        public void ExportPublicKey(string fileName, bool asciiArmored)
        {
            KeyStore.WritePublicKeyRingToFile(publicRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Throws <code>WrongPrivateKeyException</code> is HasPrivateRing is false
        /// </summary>
        /// 
        ///<param name="fileName">the filename of the exported private key</param>
        ///<param name="asciiArmored">Binary or Ascii?</param>
        public void ExportPrivateKey(string fileName, bool asciiArmored)
        {
            if (!this.HasPrivateKey)
            {
                throw new WrongPrivateKeyException(ErrorMessages.ERR_WRONG_PRIVATE_KEY);
            }
            else
            {
                KeyStore.WriteSecretKeyRingToFile(privateRing, fileName, asciiArmored);
            }
        }


        /// <summary>
        /// Exports the public key into a stream
        /// </summary>
        /// 
        ///<param name="toStream">the stream for the exported public key</param>
        ///<param name="asciiArmored">Binary or Ascii?</param>
        public void ExportPublicKey(System.IO.Stream toStream, bool asciiArmored)
        {
            KeyStore.WritePublicKeyRing(publicRing, toStream, asciiArmored);
        }

        /// <summary>
        /// Throws <code>WrongPrivateKeyException</code> is HasPrivateRing is false
        /// </summary>
        /// 
        ///<param name="toStream">the stream for the exported private key</param>
        ///<param name="asciiArmored">Binary or Ascii?</param>
        public void ExportPrivateKey(System.IO.Stream toStream, bool asciiArmored)
        {
            if (!this.HasPrivateKey)
            {
                throw new WrongPrivateKeyException(ErrorMessages.ERR_WRONG_PRIVATE_KEY);
            }
            else
            {
                KeyStore.WriteSecretKeyRing(privateRing, toStream, asciiArmored);
            }
        }

        

        /// <summary>
        /// Returns the underlying PublicRing as raw bytes
        /// </summary>
        public Byte[] ExportPublicKeyAsBytes()
        {
            return publicRing.GetEncoded();
        }

        /// <summary>
        /// Returns the underlying PublicRing as stream
        /// </summary>
        public Stream ExportPublicKeyAsStream()
        {
            return new MemoryStream(publicRing.GetEncoded());
        }


        /// <summary>
        /// Returns the underlying PrivateRing as raw bytes
        /// </summary>
        public Byte[] ExportPrivateKeyBytes()
        {
            if (!this.HasPrivateKey)
            {
                throw new WrongPrivateKeyException(ErrorMessages.ERR_WRONG_PRIVATE_KEY);
            }

            return privateRing.GetEncoded();

        }

        /// <summary>
        /// Returns the underlying PrivateRing as stream
        /// </summary>
        public Stream ExportPrivateKeyStream()
        {
            if (!this.HasPrivateKey)
            {
                throw new WrongPrivateKeyException(ErrorMessages.ERR_WRONG_PRIVATE_KEY);
            }

            return new MemoryStream(privateRing.GetEncoded());

        }


        /// <summary>
        /// This method exports the Public and Private key part into single file
        /// </summary>
        /// <param name="outputFileName">the filename of the exported key pair</param>
        /// <param name="asciiArmored">output public keyring using ASCII armour.</param>       
        public void ExportKeyPair(string outputFileName, bool asciiArmored)
        {
            // File.Create replaces any existing file of that name. The stream is disposed even if
            // the export throws.
            using (Stream outStream = File.Create(outputFileName))
            {
                this.ExportKeyPair(outStream, asciiArmored);
            }

        }


        /// <summary>
        /// This method exports the Public and Private key part into single stream
        /// </summary>
        /// <param name="outStream">the stream for the exported key pair</param>
        /// <param name="asciiArmored">output keys using ASCII armour</param>
        
        public void ExportKeyPair(System.IO.Stream outStream, bool asciiArmored)
        {
            // The private ring is written first and the public ring second, into the same stream.
            // Without a private ring, only the public ring is written.
            if (this.privateRing != null)
            {
                if (asciiArmored)
                {
                    // Each ring gets its own ArmoredOutputStream, so armored output contains two
                    // separate armor blocks, each closed when its using block ends.
                    using (Stream secretOutStream = new ArmoredOutputStream(outStream))
                    {
                        this.privateRing.Encode(secretOutStream);
                    }
                }
                else
                {
                    this.privateRing.Encode(outStream);
                }

            }

            // The public ring is always written, whether or not a private ring exists.
            if (asciiArmored)
            {
                using (Stream pubOutStream = new ArmoredOutputStream(outStream))
                {
                    this.publicRing.Encode(pubOutStream);
                }
            }
            else
            {
                this.publicRing.Encode(outStream);

            }
        }


        #endregion

        /// <summary>
        /// Wrong passwords cannot be detected because when you supply a wrong password the 
        /// private key extraction just fails silently.
        /// </summary>
        /// <param name="password">the password of the private key</param>
        /// <returns>if this key can be unlocked with the supplied password</returns>
        public bool CheckPassword(String password)
        {
            if (!this.HasPrivateKey)
            {
                throw new WrongPrivateKeyException(ErrorMessages.ERR_NO_PRIVATE_KEY);
            }

            // A null password is treated the same as an empty one.
            if (password == null)
            {
                password = String.Empty;
            }

            try
            {

                // Only the master secret key is tried, so subkeys protected by a different
                // password are not checked. A failed extraction shows up as a PgpException and
                // becomes false. Any other exception type propagates to the caller.
                privateRing.GetSecretKey().ExtractPrivateKey(password.ToCharArray());

            }
            catch (PgpException)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Expiration control based on CurrentTimeStamp
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // A ValidDays of zero or less means the key never expires.
                if (validDays <= 0)
                {
                    return false;
                }
                // The key is still valid at the exact expiry instant. For example, a key created
                // at time T with 30 valid days counts as expired only after T plus 30 days. This
                // compares against local DateTime.Now.
                if (DateTime.Compare(createdStamp.AddDays(validDays), System.DateTime.Now) >= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Expiration control based on the supplied date
        /// </summary>
        /// <param name="date">the date to check against</param>
        public bool IsExpiredOnDate(DateTime date)
        {
            // Same rule as IsExpired, but measured against the given date instead of the current
            // time.
            if (validDays <= 0)
            {
                return false;
            }
            if (DateTime.Compare(createdStamp.AddDays(validDays), date) >= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }



        /// <summary>
        /// Gets information about how much GnuPG trusts this key
        /// <para></para>
        /// Possible values are:
        /// <list type="table">
        /// <item><description><see cref="TrustLevel.None"/></description></item>
        /// <item><description><see cref="TrustLevel.Marginal"/></description></item>
        /// <item><description><see cref="TrustLevel.Trusted"/></description></item>
        /// </list>
        /// </summary>
        public TrustLevel Trust
        {
            get
            {
                // Holding the private part always reports Trusted, whatever trust data the public
                // key carries.
                if (this.HasPrivateKey)
                {
                    return TrustLevel.Trusted;
                }

                byte[] trustData = publicRing.GetPublicKey().GetTrustData();
                if (trustData != null)
                {
                    // Only the first trust byte is read. Values 0 to 59 map to None, 60 to 119 to
                    // Marginal, and 120 to 255 to Trusted. For example, 100 gives Marginal.
                    byte gpgLevel = trustData[0];
                    if (gpgLevel < 60)
                    {
                        return TrustLevel.None;
                    }
                    else if (gpgLevel < 120)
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
                    // A key with no trust packet is reported as None.
                    return TrustLevel.None;
                }
            }
        }

        /// <summary>
        /// Populates the PreferredCyphers array
        /// </summary>
        private void PopulatePreferredCyphers()
        {
            //take all public signatures
            foreach (PgpSignature key in PublicRing.GetPublicKey().GetSignatures())
            {
                // Every master key signature that has this subpacket replaces the array, so the
                // last such signature wins. If none has it, the array keeps its earlier value,
                // which is the empty array from the constructor.
                if (key.GetHashedSubPackets() != null && key.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    int[] algs = key.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                    PreferredCyphers = new CypherAlgorithm[algs.Length];

                    for (int i = 0; i < algs.Length; i++)
                    {
                        PreferredCyphers[i] = GetCypherType(algs[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Populates the PreferredCompressions array
        /// </summary>
        private void PopulatePreferredCompressions()
        {
            //take all public signatures
            foreach (PgpSignature key in PublicRing.GetPublicKey().GetSignatures())
            {
                // Same rule as the cipher preferences: the last signature carrying the subpacket
                // wins, and none leaves the earlier array.
                if (key.GetHashedSubPackets() != null && key.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
                    int[] algs = key.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    PreferredCompressions = new CompressionAlgorithm[algs.Length];

                    for (int i = 0; i < algs.Length; i++)
                    {
                        PreferredCompressions[i] = GetCompressionType(algs[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Populates the PreferredHashes array
        /// </summary>
        private void PopulatePreferredHashes()
        {

            //take all public signatures
            foreach (PgpSignature key in PublicRing.GetPublicKey().GetSignatures())
            {
                // Same rule as the cipher preferences: the last signature carrying the subpacket
                // wins, and none leaves the earlier array.
                if (key.GetHashedSubPackets() != null && key.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    int[] algs = key.GetHashedSubPackets().GetPreferredHashAlgorithms();
                    PreferredHashes = new HashAlgorithm[algs.Length];

                    for (int i = 0; i < algs.Length; i++)
                    {
                        PreferredHashes[i] = GetHashType(algs[i]);
                    }
                }
            }
        }

        private CypherAlgorithm GetCypherType(int algTag)
        {
            // Values that are not defined in the tag enum map to CAST5 instead of throwing.
            // Defined tags without a case below map to CAST5 as well.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), algTag))
            {
                return CypherAlgorithm.CAST5;
            }

            SymmetricKeyAlgorithmTag tag = (SymmetricKeyAlgorithmTag)algTag;

            switch (tag)
            {
                case SymmetricKeyAlgorithmTag.Aes128 :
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

        private CompressionAlgorithm GetCompressionType(int algTag)
        {
            // Values not defined in the tag enum, and tags without a case, fall back to ZIP.
            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), algTag))
            {
                return CompressionAlgorithm.ZIP;
            }

            CompressionAlgorithmTag tag = (CompressionAlgorithmTag)algTag;

            switch (tag)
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

        private HashAlgorithm GetHashType(int algTag)
        {
            // Values not defined in the tag enum, and tags without a case, fall back to SHA1.
            if (!Enum.IsDefined(typeof(HashAlgorithmTag), algTag))
            {
                return HashAlgorithm.SHA1;
            }

            HashAlgorithmTag tag = (HashAlgorithmTag)algTag;

            switch (tag)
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
        /// A read-only snapshot of one public key, taken when the object is constructed. It has no
        /// algorithm type, and it does not change if the ring changes later.
        /// </summary>
        public class SubKey
        {
            public SubKey(PgpPublicKey key)
            {

                this.keyID = key.KeyId;
                this.keyIDHEX = KeyIdToHex(key.KeyId);
                byte[] fpBaseForm = Hex.Encode(key.GetFingerprint());
                // Hex output is plain ASCII, so decoding it as UTF-8 gives the same hex text that
                // the outer class builds for its fingerprint.
                this.fingerprint = System.Text.Encoding.UTF8.GetString(fpBaseForm, 0, fpBaseForm.Length);


                //iterate user Ids;
                IList userIdsList = PgpUtilities2.CreateList();
                IEnumerator keyUserIds = key.GetUserIds().GetEnumerator();
                while (keyUserIds.MoveNext())
                {
                    userIdsList.Add((string)keyUserIds.Current);
                }

                this.userIDs = PgpUtilities2.ToArray<string>(userIdsList);
                this.createdStamp = key.CreationTime;
                this.keySize = key.BitStrength;
                this.algoritmName = KeyStore.GetAlgorithmName(key.Algorithm);
                this.validDays = key.ValidDays;
                // The version is stored but only exposed through a private property.
                this.keyVersion = key.Version;
                this.isRevoked = key.IsRevoked();
                this.isEncryptionKey = key.IsEncryptionKey;
                this.isSigningKey = PGPLib.IsSigningKey(key);
            }

            private bool isEncryptionKey;

            /// <summary>
            /// Returns if this is encryption key
            /// </summary>
            public bool EncryptionKey
            {
                get { return this.isEncryptionKey; }
            }

            private bool isSigningKey;

            /// <summary>
            /// Returns if this is signing key
            /// </summary>
            public bool SigningKey
            {
                get { return this.isSigningKey; }
            }


            private bool isRevoked;

            /// <summary>
            /// Returns if this is revoked key
            /// </summary>
            public bool Revoked
            {
                get { return this.isRevoked; }
            }






            private long keyID;

            /// <summary>
            /// The unique identificator for this key pair
            /// </summary>
            public long KeyID { get { return this.keyID; } }

            private string keyIDHEX;

            /// <summary>
            /// KeyId as hex value
            /// </summary>
            public string KeyIDHex { get { return this.keyIDHEX; } }

            private string fingerprint;

            /// <summary>
            /// The Fingerprint of this key as string (hex)
            /// </summary>
            public string Fingerprint { get { return this.fingerprint; } }

            private string[] userIDs;

            /// <summary>
            /// All User Ids associated with this key pair.
            /// </summary>
            public string[] UserIds { get { return this.userIDs; } }

            /// <summary>
            /// Returns the first user id associated with this key
            /// </summary>
            public string UserId
            {
                get
                {
                    if (this.userIDs.Length > 0)
                    {
                        return this.userIDs[0];
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }

            private int keySize;

            /// <summary>
            /// Length of the key in bits (RSA)
            /// </summary>
            public int KeySize { get { return this.keySize; } }

            private string algoritmName;

            /// <summary>
            /// Human readable string for the public key algorithm - RSA, DSA etc
            /// </summary>
            public string Algorithm { get { return this.algoritmName; } }

            private DateTime createdStamp;

            /// <summary>
            /// Creation date of this key pair
            /// </summary>
            public DateTime CreationTime { get { return this.createdStamp; } }

            private int validDays;

            /// <summary>
            /// Valid days
            /// </summary>
            public int ValidDays { get { return this.validDays; } }

            private int keyVersion;

            /// <summary>
            /// The PGP version of the key
            /// </summary>
            private int Version { get { return this.keyVersion; } }


        }
    }


}
