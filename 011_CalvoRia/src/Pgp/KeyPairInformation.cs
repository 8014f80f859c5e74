/*
 * Wraps one OpenPGP key pair, a public key ring and optionally its secret ring, and exposes facts
 * read from the primary key: IDs, fingerprint, user IDs, algorithm, validity, preferences, trust
 * and third-party certifiers. Setting PublicRing copies all of these into fields at once, so the
 * getters return a snapshot taken at that moment. Setting PrivateRing only records the secret ring
 * and adds its subkeys. Export methods write the rings as binary or ASCII armor through KeyStore,
 * or as a self-signed X.509 certificate in a PKCS12 store. Expiry is computed from self-signature
 * and binding-signature subpackets rather than from the library's master-key-only lookup.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Collections;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// This call loads and stores information about user's KeyPair. This class is used to check date, keyId, fingerprint etc.
    /// </summary>
    public class KeyPairInformation
    {
        /// <summary>
        /// Set only through PublicRing, which also fills every derived field below; most public
        /// members dereference it and need a ring assigned first.
        /// </summary>
        private PgpPublicKeyRing publicKeyRing;

        /// <summary>
        /// Null means no secret key is loaded; HasPrivateKey and the private export methods test
        /// this before use.
        /// </summary>
        private PgpSecretKeyRing privateKeyRing;

        protected bool encryptionKey;
        protected bool signingKey;
        protected bool revoked;

        protected long keyID;
        protected String keyIDHex, keyIDLongHex;
        protected String fingerprint;
        /// <summary>
        /// Starts as an empty array, so UserId and UserIds work even before a ring is set.
        /// </summary>
        protected String[] userIDs = new String[0];

        protected int keySize;
        protected String algorithm;
        protected KeyAlgorithm algorithmType;

        protected DateTime createdAt;
        /// <summary>
        /// Whole days of validity from GetValidDays; 0 means no expiry was found, and it also gates
        /// ExpirationTime and IsExpired.
        /// </summary>
        protected int days;
        /// <summary>
        /// Validity in seconds counted from createdAt, from GetValidSeconds; 0 is treated as valid
        /// forever by IsValidForever.
        /// </summary>
        protected long seconds;
        protected int version;

        /// <summary>
        /// The preference arrays start empty and are replaced only when a signature on the primary
        /// key carries the matching preference list.
        /// </summary>
        protected CompressionAlgorithm[] compressions = new CompressionAlgorithm[0];
        protected CypherAlgorithm[] ciphers = new CypherAlgorithm[0];
        protected HashAlgorithm[] hashes = new HashAlgorithm[0];
        /// <summary>
        /// Key IDs of the issuers of certifications made by other keys, filled by InitSignatures.
        /// </summary>
        protected long[] sigIds = new long[0];

        protected String asciiVersionHeader;
        public String AsciiVersionHeader
        {
            // The stored value is bare; the getter adds the "Version: " prefix, while exports pass
            // the bare field to KeyStore.
            get { return "Version: " + asciiVersionHeader; }
            set { asciiVersionHeader = value; }
        }
        private String asciiCommentHeader;
        public String AsciiCommentHeader
        {
            // Same pattern as AsciiVersionHeader: the getter adds "Comment: " and exports receive
            // the bare field, which stays null until set.
            get { return "Comment: " + asciiCommentHeader; }
            set { asciiCommentHeader = value; }
        }

        protected KeyPairInformation()
        {
            new ArmoredOutputStream(new MemoryStream()); // initializes the .version
            // The default version header is the value read by the name "Version" from the armored
            // writer, so exported armor carries the library's own header unless the caller sets
            // AsciiVersionHeader.
            asciiVersionHeader = (string)CalvoRia.UtilX.ReflectionUtils.GetPrivateStaticField(new ArmoredOutputStream(new MemoryStream()), "Version");
        }

        /// <summary>
        /// Sets only the version header; both rings stay null, so members that read publicKeyRing
        /// need PublicRing to be set first.
        /// </summary>
        internal KeyPairInformation(String asciiHeader) : this()
        {
            asciiVersionHeader = asciiHeader;
        }

        internal KeyPairInformation(PgpPublicKeyRing pub)
            : this(pub, null)
        {
        }

        /// <summary>
        /// The public ring is assigned first because its setter fills all derived fields; a null
        /// secret ring is skipped, so HasPrivateKey stays false.
        /// </summary>
        internal KeyPairInformation(PgpPublicKeyRing pub, PgpSecretKeyRing sec)
            : this()
        {
            PublicRing = pub;
            if (sec != null)
            {
                PrivateRing = sec;
            }
        }

        /// <summary>
        /// Short key ID: the last eight hex digits of the 64-bit ID. For 0x1234ABCD5678EF90 the hex
        /// string is "1234ABCD5678EF90" and the result is "5678EF90"; an ID with fewer than eight
        /// digits, such as 0xABC, comes back as "ABC" without zero padding.
        /// </summary>
        public static String KeyIdToHex(long keyId)
        {
            string hexId = keyId.ToString("X").ToUpper();
            if (hexId.Length < 8)
            {
                return hexId;
            }
            else
            {
                return hexId.Substring(hexId.Length - 8);
            }
        }

        /// <summary>
        /// Full uppercase hex of the ID with no leading zeros; a negative long prints as its
        /// 16-digit two's-complement form.
        /// </summary>
        public static String KeyIdToLongHex(long keyId)
        {
            return keyId.ToString("X").ToUpper();
        }

        public static byte[] FingerprintToBytes(String fingerprint)
        {
            // Hex.Decode turns a hex fingerprint string such as "ab01" into the bytes {0xAB,
            // 0x01}, which is the reverse of how the Fingerprint field is built.
            return Hex.Decode(fingerprint);
        }

        public CompressionAlgorithm[] PreferredCompressions
        {
            get { return compressions; }
        }

        public CypherAlgorithm[] PreferredCyphers
        {
            get { return ciphers; }
        }

        public HashAlgorithm[] PreferredHashes
        {
            get { return hashes; }
        }

        public long[] SignedWithKeyIds
        {
            get { return sigIds; }
        }

        /// <summary>
        /// Returns true if this key is designated to revoke the given "key"
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool IsDesignatedRevoker(KeyPairInformation key)
        {
            CalvoRia.BC.BaseLib.CreateArrayList();

            // Walks every key in this ring, but only direct-key signatures are examined, and only
            // their hashed revocation-key subpackets.
            foreach (PgpPublicKey pub in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in pub.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket subp in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        // A revocation-key subpacket holds one class byte and one algorithm byte,
                        // followed by the fingerprint, so the first two bytes are dropped before
                        // comparing.
                        byte[] finger = new byte[subp.GetData().Length - 2];
                        Array.Copy(subp.GetData(), 2, finger, 0, subp.GetData().Length - 2);

                        // Matches against the primary-key fingerprint of the given key; the first
                        // match returns true, and false needs every subpacket to differ.
                        if (CalvoRia.BC.BaseLib.ArrayEquals(finger, key.publicKeyRing.GetPublicKey().GetFingerprint()))
                            return true;
                    }
                }
            }

            return false;
        }

        public PgpPublicKeyRing PublicRing
        {
            get
            {
                return publicKeyRing;
            }
            set
            {
                publicKeyRing = value;

                // All scalar fields describe the ring's primary key, which GetPublicKey returns;
                // subkeys are captured separately as SubKey objects below.
                PgpPublicKey k = publicKeyRing.GetPublicKey();
                keyID = k.KeyId;
                keyIDHex = KeyIdToHex(k.KeyId);
                keyIDLongHex = KeyIdToLongHex(k.KeyId);
                // Hex.Encode yields ASCII hex digits, which are decoded into the lowercase
                // fingerprint string exposed by Fingerprint.
                fingerprint = CalvoRia.BC.BaseLib.UTF8GetString(Hex.Encode(k.GetFingerprint()));
                IList userIds = CalvoRia.BC.BaseLib.CreateArrayList();
                foreach (String uid in k.GetUserIds())
                    userIds.Add(uid);
                userIDs = CalvoRia.BC.BaseLib.ToArray<string>(userIds);
                createdAt = k.CreationTime;
                keySize = k.BitStrength;
                algorithm = KeyStore.GetAlgorithm(k.Algorithm);
                algorithmType = KeyStore.GetAlgorithmType(k.Algorithm);
                // Days and seconds both come from the signature-based lookup, so a v4 key's expiry
                // reflects its newest self-signature or binding signature.
                days = GetValidDays(k);
                seconds = GetValidSeconds(k);
                version = k.Version;
                revoked = k.IsRevoked();
                encryptionKey = k.IsEncryptionKey;
                signingKey = PGPLib.IsForVerification(k);

                // The list is cleared so that assigning a new ring replaces the old subkeys
                // instead of adding to them.
                publicSubKeys.Clear();

                foreach (PgpPublicKey rPub in publicKeyRing.GetPublicKeys())
                {
                    // Only non-master keys become SubKey entries; the master key's data is already
                    // held in this object's own fields.
                    if (rPub.IsMasterKey == false)
                    {
                        SubKey subK = new SubKey(rPub);
                        publicSubKeys.Add(subK);
                    }
                }

                // These fill the preference arrays and certifier IDs from the ring that was just
                // stored, so they must run after publicKeyRing is assigned.
                InitCompressions();
                InitCiphers();
                InitHashes();
                InitSignatures();
            }
        }

        //when no expiration is set, the property is zero - when its set without a
        //master key signature and we have a master key signature we won't return the
        //correct value by using the 'validDays' field directly
        internal static int GetValidDays(PgpPublicKey key)
        {
            // For v4 and later keys, days are whole days of the seconds found in signatures,
            // truncated; for example, 63072000 seconds divided by 86400 gives 730, while 3600
            // seconds gives 0.
            if (key.Version > 3)
            {
                return (int)(GetValidSeconds(key) / (24 * 60 * 60));
            }

            // v3 keys keep their validity in the key packet, so the library value is used
            // directly.
            return (int)(key.GetValidSeconds() / (24 * 60 * 60));
        }

        internal static long GetValidSeconds(PgpPublicKey key)
        {
            if (key.Version > 3)
            {
                // For a master key, the largest expiration across its own certifications of the
                // four types in MasterKeyCertificationTypes is taken; a result of -1 means no such
                // signature was found, and control falls through to return 0.
                if (key.IsMasterKey)
                {
                    long seconds = -1;

                    for (int i = 0; i != MasterKeyCertificationTypes.Length; i++)
                    {
                        long current = GetExpirationTimeFromSig(key, true, MasterKeyCertificationTypes[i]);

                        if (current > seconds)
                        {
                            seconds = current;
                        }
                    }

                    if (seconds >= 0)
                    {
                        return seconds;
                    }
                }
                else
                {
                    // A subkey's expiry comes from its binding signatures, with any issuer
                    // accepted (selfSigned false).
                    long seconds = GetExpirationTimeFromSig(key, false, PgpSignature.SubkeyBinding);

                    if (seconds >= 0)
                    {
                        return seconds;
                    }
                }
            }
            else
            {
                // v3 keys store their validity period in days in the key packet.
                return key.GetValidSeconds();
            }

            // Reached when no matching signature was found; 0 is the "no expiry" value that
            // callers test.
            return 0;
        }

        // BC only checks subpackets on the master key
        internal static long GetExpirationTimeFromSig(PgpPublicKey key, bool selfSigned, int signatureType)
        {
            // Starts at -1 so that any value read, including 0, wins the first comparison; -1 is
            // returned only when no signature of the type, accepted by issuer and carrying hashed
            // subpackets, exists.
            long maxSeconds = -1;

            foreach (PgpSignature sig in key.GetSignaturesOfType(signatureType))
            {
                // With selfSigned set, only signatures issued by the key itself count; otherwise
                // every signature of the type counts.
                if (!selfSigned || sig.KeyId == key.KeyId)
                {
                    PgpSignatureSubpacketVector hashed = sig.GetHashedSubPackets();

                    if (hashed != null)
                    {
                        long seconds = hashed.GetKeyExpirationTime();

                        if (maxSeconds < seconds)
                        {
                            maxSeconds = seconds;
                        }
                    }
                }
            }

            if (maxSeconds >= 0)
            {
                return maxSeconds;
            }

            return -1;
        }

        /// <summary>
        /// Collects certifiers across all keys in the ring, skipping self-signatures by comparing
        /// issuer ID with the signed key's ID.
        /// </summary>
        private void InitSignatures()
        {
            IList signatures = CalvoRia.BC.BaseLib.CreateArrayList();
            foreach (PgpPublicKey k in publicKeyRing.GetPublicKeys())
            {
                // The three certification types are scanned in turn, so one signer who certifies
                // several user IDs or keys shows up several times in sigIds; the list is not
                // deduplicated.
                foreach (PgpSignature s in k.GetSignaturesOfType(PgpSignature.DefaultCertification))
                {
                    if (s.KeyId != k.KeyId) signatures.Add(s);
                }
                foreach (PgpSignature s in k.GetSignaturesOfType(PgpSignature.PositiveCertification))
                {
                    if (s.KeyId != k.KeyId) signatures.Add(s);
                }
                foreach (PgpSignature s in k.GetSignaturesOfType(PgpSignature.CasualCertification))
                {
                    if (s.KeyId != k.KeyId) signatures.Add(s);
                }
            }
            sigIds = new long[signatures.Count];
            for (int i = 0; i < signatures.Count; i++)
            {
                sigIds[i] = (((PgpSignature)signatures[i])).KeyId;
            }
        }

        public bool EncryptionKey
        {
            get { return encryptionKey; }
        }

        public bool SigningKey
        {
            get { return signingKey; }
        }

        public bool Revoked
        {
            get { return revoked; }
        }

        public bool HasPrivateKey
        {
            get
            {
                // Depends only on a secret ring being assigned; it does not check whether any
                // password unlocks it.
                return privateKeyRing != null;
            }
        }

        public PgpSecretKeyRing PrivateRing
        {
            get
            {
                return privateKeyRing;
            }
            set
            {
                // Storing null is allowed and simply leaves no private key; the subkey loop below
                // then does not run.
                privateKeyRing = value;

                if (value == null)
                    return;

                // Each non-master secret key adds a SubKey built from its public part; the list is
                // appended to, not cleared first.
                foreach (PgpSecretKey rSec in privateKeyRing.GetSecretKeys())
                {
                    if (rSec.IsMasterKey == false)
                    {
                        SubKey subK = new SubKey(rSec.PublicKey);
                        privateSubKeys.Add(subK);
                    }
                }
            }
        }

        /// <summary>
        /// Private and public subkeys are kept in separate lists, filled by the two ring setters.
        /// </summary>
        private System.Collections.Generic.List<SubKey> privateSubKeys = new System.Collections.Generic.List<SubKey>();
        private System.Collections.Generic.List<SubKey> publicSubKeys = new System.Collections.Generic.List<SubKey>();

        public SubKey[] PublicSubKeys
        {
            // Returns a new array from BaseLib.ToArray, so callers get a snapshot of the list.
            get { return CalvoRia.BC.BaseLib.ToArray<SubKey>(publicSubKeys); }
        }

        public SubKey[] PrivateSubKeys
        {
            get { return CalvoRia.BC.BaseLib.ToArray<SubKey>(privateSubKeys); }
        }

        public long KeyId
        {
            get { return keyID; }
        }

        public String KeyIdHex
        {
            get { return keyIDHex; }
        }

        public String KeyIdLongHex
        {
            get { return keyIDLongHex; }
        }

        public String Fingerprint
        {
            get { return fingerprint; }
        }

        public String[] UserIds
        {
            get { return userIDs; }
        }

        /// <summary>
        /// First user ID in ring order, or an empty string when the primary key has none.
        /// </summary>
        public String UserId
        {
            get
            {
                if (userIDs.Length > 0)
                {
                    return userIDs[0];
                }
                return "";
            }
        }

        public int KeySize
        {
            get { return keySize; }
        }

        public String Algorithm
        {
            get { return algorithm; }
        }

        public KeyAlgorithm AlgorithmType
        {
            get { return algorithmType; }
        }

        public DateTime CreationTime
        {
            get { return createdAt; }
        }

        /// <summary>
        /// An expiry is reported only when the period spans at least one whole day: 3600 valid
        /// seconds give 0 days, so MaxValue is returned. Otherwise the exact seconds are added, for
        /// example created plus 63072000 seconds.
        /// </summary>
        public DateTime ExpirationTime
        {
            get
            {
                if (days > 0)
                {
                    return createdAt.AddSeconds(seconds);
                }
                else return DateTime.MaxValue;
            }
        }

        /// <summary>
        /// If the key pair does not have expiration date this property returns 0, In all other cases
        /// the value is the valid days until the expiration date (this might be 0)
        /// </summary>
        /// <returns>Number of valid days until the expiration date, 0 if the key pair is valid forever</returns>
        public int ValidDays
        {
            get { return days; }
        }

        public long ValidSeconds
        {
            get { return seconds; }
        }
        /// <summary>
        /// Tests seconds, not days, so a period shorter than one day is neither "forever" nor
        /// reported as expired.
        /// </summary>
        public bool IsValidForever
        {
            get { return seconds == 0; }
        }

        /// <summary>
        /// Simply the negation of IsExpired, and it follows the same whole-day rule.
        /// </summary>
        public virtual bool IsValidNow
        {
            get
            {
                return !(IsExpired);
            }

        }

        private int Version
        {
            get { return version; }
        }

        public bool IsLegacyRSAKey
        {
            // Compares the primary key's packet version with PGPLib.LEGACY_RSA_KEY.
            get { return publicKeyRing.GetPublicKey().Version == PGPLib.LEGACY_RSA_KEY; }
        }

        public void ExportPublicKey(String fileName, bool asciiArmored)
        {
            KeyStore.ExportPublicKeyRing(PublicRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        public void ExportPrivateKey(String fileName, bool asciiArmored)
        {
            // Private exports refuse to run without a secret ring and throw instead of writing
            // only the public part.
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            KeyStore.ExportPrivateKeyRing(PrivateRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        public void ExportPublicKey(Stream toStream, bool asciiArmored)
        {
            KeyStore.ExportPublicKeyRing(PublicRing, toStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        /// <summary>
        /// Exports this key to a PKCS12 container.
        /// </summary>
        /// <param name="privateKeyPassword">The password of the private key</param>
        /// <param name="toStream">Where to save the new PKCS12 container to</param>
        /// <param name="pkcs12StorePassword">The password of the PKCS12 container (must not be empty</param>
        public void ExportX509Pkcs12Store(String privateKeyPassword, Stream toStream, String pkcs12StorePassword)
        {
            PublicRing.GetPublicKey().GetSignatures();
            // Requires a secret ring and an RSA CRT private key: a missing ring throws
            // NullReferenceException and any other key type fails the cast with
            // InvalidCastException. The password must unlock the primary secret key.
            RsaPrivateCrtKeyParameters PrivKey = (RsaPrivateCrtKeyParameters)privateKeyRing.GetSecretKey().ExtractPrivateKey(privateKeyPassword.ToCharArray()).Key;

            // The certificate is self-signed for the key's first user id and its validity period.
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            // The subject and issuer are the same CN built from UserId, so a key without user IDs
            // gets an empty common name.
            Org.BouncyCastle.Asn1.X509.X509Name subject = new Org.BouncyCastle.Asn1.X509.X509Name(new[] { Org.BouncyCastle.Asn1.X509.X509Name.CN }, new[] { UserId });
            // Serial numbers must be positive, so the absolute value of the key ID is used; a key
            // ID of -5 gives serial 5.
            certGen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(KeyId).Abs());
            certGen.SetIssuerDN(subject);
            certGen.SetSubjectDN(subject);
            certGen.SetNotBefore(CreationTime);
            // Keys that never expire get a fixed far-future end date in place of
            // DateTime.MaxValue.
            certGen.SetNotAfter(IsValidForever ? new DateTime(9999, 12, 31) : ExpirationTime);
            certGen.SetPublicKey(PublicRing.GetPublicKey().GetKey());
            X509Certificate cert = certGen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", PrivKey));

            X509CertificateEntry certEntry = new X509CertificateEntry(cert);

            Pkcs12Store outStore = new Pkcs12StoreBuilder().Build();
            // The store holds one entry under the alias "alias", whose chain is just this
            // self-signed certificate.
            outStore.SetKeyEntry("alias", new AsymmetricKeyEntry(PrivKey), new X509CertificateEntry[] { certEntry });
            // The store password is turned into a char array, so it must not be null; SecureRandom
            // supplies the randomness used when the store is saved.
            outStore.Save(toStream, pkcs12StorePassword.ToCharArray(), new SecureRandom());
        }

        public void ExportPrivateKey(Stream toStream, bool asciiArmored)
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            KeyStore.ExportPrivateKeyRing(PrivateRing, toStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        public byte[] ExportPublicKeyAsBytes()
        {
            // Binary ring encoding with no armor and no headers.
            return PublicRing.GetEncoded();
        }

        public Stream ExportPublicKeyAsStream()
        {
            return new MemoryStream(PublicRing.GetEncoded());
        }

        public String ExportPublicKeyAsString()
        {
            MemoryStream ms = new MemoryStream();
            // Armored, so the header fields are included; the text is read back from the memory
            // stream by BaseLib.AsciiGetString.
            ExportPublicKey(ms, true);
            return CalvoRia.BC.BaseLib.AsciiGetString(ms);
        }

        public byte[] ExportPrivateKeyBytes()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            return PrivateRing.GetEncoded();
        }

        public Stream ExportPrivateKeyStream()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            return new MemoryStream(PrivateRing.GetEncoded());
        }

        public String ExportPrivateKeyAsString()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            MemoryStream ms = new MemoryStream();
            ExportPrivateKey(ms, true);
            return CalvoRia.BC.BaseLib.AsciiGetString(ms);
        }

        public void ExportKeyPair(String outputFileName, bool asciiArmored)
        {
            // File.Create truncates an existing file, and the using block disposes the file stream
            // once both rings are written.
            using (Stream s = File.Create(outputFileName))
            {
                ExportKeyPair(s, asciiArmored);
            }
        }

        public String ExportKeyPairAsString()
        {
            MemoryStream ms = new MemoryStream();
            ExportKeyPair(ms, true);
            return CalvoRia.BC.BaseLib.AsciiGetString(ms);
        }

        public Stream ExportKeyPairAsStream(bool asciiArmored)
        {
            MemoryStream ms = new MemoryStream();
            ExportKeyPair(ms, asciiArmored);
            // Rewinds the stream so the caller reads from the start instead of from the end of
            // what was written.
            ms.Position = 0;
            return ms;
        }

        public void ExportKeyPair(Stream outStream, bool asciiArmored)
        {
            // The secret ring is written first and the public ring after it, so a key pair export
            // contains two packets, or two armor blocks, in that order.
            if (privateKeyRing != null)
            {
                if (asciiArmored)
                {
                    // Each ring gets its own armored writer, and disposing it at the end of the
                    // using block ends that armor block before the public ring starts its own.
                    using (Stream outputStream = new ArmoredOutputStream(outStream))
                    {
                        KeyStore.SetAsciiVersionHeader(outputStream, asciiVersionHeader, asciiCommentHeader);
                        privateKeyRing.Encode(outputStream);
                    }
                }
                else
                {
                    privateKeyRing.Encode(outStream);
                }
            }

            if (asciiArmored)
            {
                using (Stream outputStream = new ArmoredOutputStream(outStream))
                {
                    KeyStore.SetAsciiVersionHeader(outputStream, asciiVersionHeader, asciiCommentHeader);
                    publicKeyRing.Encode(outputStream);
                }
            }
            else
            {
                publicKeyRing.Encode(outStream);
            }
        }

        public bool CheckPassword(String password)
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("There is no private key in this key pair.");
            }

            // A null password is tried as an empty one, so a key protected with an empty
            // passphrase passes with null.
            if (password == null)
            {
                password = "";
            }

            try
            {
                // Only the primary secret key is tried; a wrong password shows up as a
                // PgpException, which becomes false, while other exception types propagate to the
                // caller.
                this.privateKeyRing.GetSecretKey().ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException)
            {
                return false;
            }

            return true;
        }

        public bool IsExpired
        {
            get
            {
                // Uses whole days and local DateTime.Now: a key created on day 0 with 730 valid
                // days counts as expired once now is later than created plus 730 days. A days
                // value of 0 never expires.
                if (days > 0)
                {
                    return System.DateTime.Compare(createdAt.AddDays(days), System.DateTime.Now) < 0;
                }

                return false;
            }
        }

        public bool IsExpiredOnDate(DateTime date)
        {
            // Same rule as IsExpired, against the supplied date instead of now.
            if (days > 0)
            {
                return System.DateTime.Compare(createdAt.AddDays(days), date) < 0;
            }

            return false;
        }

        public TrustLevel Trust
        {
            get
            {
                // Reads the first byte of the primary key's trust packet; a key with no trust data
                // is Unknown.
                byte[] data = publicKeyRing.GetPublicKey().GetTrustData();
                if (data != null)
                {
                    byte ct = data[0];

                    // Ranges: 0 to 59 Unknown, 60 to 119 Marginal, 120 to 254 Trusted, 255
                    // Ultimate; for example, 100 gives Marginal.
                    if (ct < 60)
                        return TrustLevel.Unknown;
                    if (ct < 120)
                        return TrustLevel.Marginal;
                    if (ct < 255)
                        return TrustLevel.Trusted;

                    return TrustLevel.Ultimate;
                }
                else
                {
                    return TrustLevel.Unknown;
                }
            }
        }

        /// <summary>
        /// Gets the contents of a jpeg image attribute if the index is valid, throws an IndexOutOfRangeException otherwise
        /// </summary>
        /// <param name="imageId">The image index to return. Valid range is from 0 to (GetJpegImageCount-1)</param>
        /// <returns>JPEG image data from the key as byte array</returns>
        public byte[] GetJpegImageData(int imageId)
        {
            PgpPublicKey key = publicKeyRing.GetPublicKey();
            int index = 0;

            // Only attribute vectors that carry an image advance the index, so with attributes
            // [image, other, image] an imageId of 1 returns the third vector's data.
            foreach (PgpUserAttributeSubpacketVector v in key.GetUserAttributes())
            {
                if (v.GetImageAttribute() != null)
                {
                    if (imageId == index)
                    {
                        return v.GetImageAttribute().GetImageData();
                    }
                    else
                    {
                        index++;
                    }
                }
            }

            // Reached for negative IDs and for IDs at or beyond the image count.
            throw new IndexOutOfRangeException("The specified image Id is must be between 0 and (GetJpegImagesCount-1)");
        }

        /// <summary>
        /// Gets the number of jpeg images present in this key
        /// </summary>
        /// <returns>Number of jpeg images (can be 0 if no such images are present)</returns>
        public int GetJpegImagesCount()
        {
            PgpPublicKey key = publicKeyRing.GetPublicKey();
            int count = 0;

            // Counts by the same rule as GetJpegImageData, so valid IDs run from 0 to this count
            // minus one.
            foreach (PgpUserAttributeSubpacketVector v in key.GetUserAttributes())
            {
                if (v.GetImageAttribute() != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Gets the fingerprints of the key (if any) which can decrypt with this key (ADK)
        /// </summary>
        /// <param name="adkIndex">The ADK key to return. Valid range is from 0 to (GetAdkCount-1)</param>
        /// <returns>String in HEX format containing the fingerprint of the ADK</returns>
        public String GetAdkKeyFingerprint(int adkIndex)
        {
            PgpPublicKeyRing ring = publicKeyRing;
            PgpPublicKey key = ring.GetPublicKey();
            int count = 0;

            // Searches signatures on every key in the ring, but only those issued by the primary
            // key, and only hashed subpackets with the Placeholder tag whose first two bytes equal
            // BaseLib.ADK_BYTE_0 and ADK_BYTE_1.
            foreach (PgpPublicKey subKey in ring.GetPublicKeys())
            {
                foreach (PgpSignature sig in subKey.GetSignatures())
                {
                    if (sig.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket packet in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] d = packet.GetData();
                            if ((sig.KeyId == key.KeyId) && (d[0] == CalvoRia.BC.BaseLib.ADK_BYTE_0) && (d[1] == CalvoRia.BC.BaseLib.ADK_BYTE_1))
                            {
                                if (count == adkIndex)
                                {
                                    // The bytes after the two marker bytes are the fingerprint,
                                    // returned as lowercase hex.
                                    byte[] finger = new byte[d.Length - 2];
                                    Array.Copy(d, 2, finger, 0, d.Length - 2);
                                    return CalvoRia.BC.BaseLib.UTF8GetString(Hex.Encode(finger));
                                }
                                // Order is ring key order, then signature order, then subpacket
                                // order; GetAdkKeysCount counts in the same order, so indexes line
                                // up.
                                count++;
                            }
                        }
                    }
                }
            }
            throw new IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount()-1)");
        }

        /// <summary>
        /// Gets the number of ADK keys associated with this key if any
        /// </summary>
        /// <returns></returns>
        public int GetAdkKeysCount()
        {
            PgpPublicKey key = publicKeyRing.GetPublicKey();
            int count = 0;

            foreach (PgpPublicKey subKey in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in subKey.GetSignatures())
                {
                    if (sig.GetHashedSubPackets() != null)
                    {
                        // Uses the same filter as GetAdkKeyFingerprint, so the valid indexes there
                        // run from 0 to this count minus one.
                        foreach (SignatureSubpacket packet in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] d = packet.GetData();
                            if ((sig.KeyId == key.KeyId) && (d[0] == CalvoRia.BC.BaseLib.ADK_BYTE_0) && (d[1] == CalvoRia.BC.BaseLib.ADK_BYTE_1))
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            return count;
        }

        private void InitCiphers()
        {
            // Every signature on the primary key with a preference list overwrites the array, so
            // the last such signature in iteration order decides the result.
            foreach (PgpSignature sig in PublicRing.GetPublicKey().GetSignatures())
            {
                if (sig.GetHashedSubPackets() != null)
                {
                    if (sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                    {
                        int[] c = sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                        {
                            ciphers = new CypherAlgorithm[c.Length];
                            for (int i = 0; i < c.Length; i++)
                            {
                                ciphers[i] = FromCipher(c[i]);
                            }
                        }
                    }
                }
            }
        }

        private void InitCompressions()
        {
            // Same last-signature-wins rule as InitCiphers, applied to compression preferences.
            foreach (PgpSignature sig in PublicRing.GetPublicKey().GetSignatures())
            {
                if (sig.GetHashedSubPackets() != null)
                {
                    if (sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                    {
                        int[] c = sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                        {
                            compressions = new CompressionAlgorithm[c.Length];
                            for (int i = 0; i < c.Length; i++)
                            {
                                compressions[i] = FromCompression(c[i]);
                            }
                        }
                    }
                }
            }
        }

        private void InitHashes()
        {
            // Same last-signature-wins rule as InitCiphers, applied to hash preferences.
            foreach (PgpSignature sig in PublicRing.GetPublicKey().GetSignatures())
            {
                if (sig.GetHashedSubPackets() != null)
                {
                    if (sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                    {
                        int[] h = sig.GetHashedSubPackets().GetPreferredHashAlgorithms();
                        {
                            hashes = new HashAlgorithm[h.Length];
                            for (int i = 0; i < h.Length; i++)
                            {
                                hashes[i] = FromHash(h[i]);
                            }
                        }
                    }
                }
            }
        }

        private CypherAlgorithm FromCipher(int cipher)
        {
            // Algorithm numbers the library enum does not define map to CAST5 instead of failing;
            // defined tags that have no case below also fall to CAST5. For example, 9 is Aes256
            // and maps to AES_256.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), cipher))
                return CypherAlgorithm.CAST5;

            SymmetricKeyAlgorithmTag c = (SymmetricKeyAlgorithmTag)cipher;
            switch (c)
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

        private CompressionAlgorithm FromCompression(int compression)
        {
            // Undefined compression numbers and unmapped tags fall back to ZIP.
            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), compression))
                return CompressionAlgorithm.ZIP;

            CompressionAlgorithmTag c = (CompressionAlgorithmTag)compression;
            switch (c)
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


        private HashAlgorithm FromHash(int hash)
        {
            // Undefined hash numbers and unmapped tags fall back to SHA1; for example, 8 is Sha256
            // and maps to SHA256.
            if (!Enum.IsDefined(typeof(HashAlgorithmTag), hash))
                return HashAlgorithm.SHA1;

            HashAlgorithmTag h = (HashAlgorithmTag)hash;

            switch (h)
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
        /// Immutable snapshot of one subkey, filled once in the constructor with the same lookups
        /// the outer class uses; it is not updated if the ring changes later.
        /// </summary>
        public class SubKey
        {
            private bool encryptionKey;
            private bool signingKey;
            private bool revoked;

            private long keyID;
            private String keyIDHex, keyIDLongHex;
            private String fingerprint;
            private String[] userIDs;

            private int keySize;
            private String algorithm;
            private DateTime creationTime;

            private int validDays;
            private long validSeconds;
            private int version;

            public SubKey(PgpPublicKey key)
            {
                keyID = key.KeyId;
                keyIDHex = KeyIdToHex(key.KeyId);
                keyIDLongHex = KeyIdToLongHex(key.KeyId);
                byte[] fprBytes = Hex.Encode(key.GetFingerprint());
                fingerprint = Encoding.UTF8.GetString(fprBytes, 0, fprBytes.Length);

                IList userI = CalvoRia.BC.BaseLib.CreateArrayList();
                foreach (String uid in key.GetUserIds())
                {
                    userI.Add(uid);
                }
                userIDs = CalvoRia.BC.BaseLib.ToArray<string>(userI);

                // The creation time is stored in UTC here, while the outer class keeps the library
                // value unchanged.
                creationTime = key.CreationTime.ToUniversalTime();
                keySize = key.BitStrength;
                algorithm = KeyStore.GetAlgorithm(key.Algorithm);
                // Subkeys take their expiry from binding signatures through GetValidSeconds, with
                // the same whole-day truncation as the primary key.
                validDays = GetValidDays(key);
                validSeconds = GetValidSeconds(key);
                version = key.Version;
                revoked = key.IsRevoked();
                encryptionKey = key.IsEncryptionKey;
                signingKey = PGPLib.IsForVerification(key);
            }

            public bool EncryptionKey
            {
                get { return encryptionKey; }
            }

            public bool SigningKey
            {
                get { return signingKey; }
            }

            public bool Revoked
            {
                get { return revoked; }
            }

            public long KeyID
            {
                get
                {
                    return keyID;
                }
            }


            public String KeyIDHex
            {
                get
                {
                    return keyIDHex;
                }
            }

            public String KeyIDLongHex
            {
                get { return keyIDLongHex; }
            }

            public String Fingerprint
            {
                get
                {
                    return fingerprint;
                }
            }

            public String[] UserIds
            {
                get { return userIDs; }
            }

            public String UserId
            {
                get
                {
                    if (userIDs.Length > 0)
                    {
                        return userIDs[0];
                    }
                    return "";
                }
            }

            public int KeySize
            {
                get { return keySize; }
            }

            public String Algorithm
            {
                get { return algorithm; }
            }

            public DateTime CreationTime
            {
                get { return creationTime; }
            }

            public bool IsExpired
            {
                get
                {
                    if (validDays > 0)
                    {
                        // Same whole-day rule as the outer IsExpired: 0 valid days never expires,
                        // and the comparison uses local DateTime.Now against the stored UTC
                        // creation time.
                        return System.DateTime.Compare(creationTime.AddDays(validDays), System.DateTime.Now) < 0;
                    }

                    return false;
                }
            }

            public bool IsExpiredOnDate(DateTime date)
            {
                if (validDays > 0)
                {
                    return System.DateTime.Compare(creationTime.AddDays(validDays), date) < 0;
                }

                return false;
            }

            public DateTime ExpirationTime
            {
                get
                {
                    // A validity under one whole day gives 0 days, so MaxValue is returned even
                    // though validSeconds is nonzero.
                    if (validDays > 0)
                    {
                        return creationTime.AddSeconds(validSeconds);
                    }
                    else return DateTime.MaxValue;
                }
            }

            public int ValidDays
            {
                get { return validDays; }
            }

            public long ValidSeconds
            {
                get { return validSeconds; }
            }

            public bool IsValidForever
            {
                // True only when no expiration seconds were found at all.
                get { return this.validSeconds == 0; }
            }

            public virtual bool IsValidNow
            {
                get
                {
                    return !(IsExpired);
                }
            }

            private int Version
            {
                get { return version; }
            }

        }
        /// <summary>
        /// Certification types searched for a master key's self-signed expiry; the order does not
        /// matter because GetValidSeconds keeps the largest value.
        /// </summary>
        static readonly int[] MasterKeyCertificationTypes = new int[] {
            PgpSignature.PositiveCertification, 
            PgpSignature.CasualCertification, 
            PgpSignature.NoCertification,
            PgpSignature.DefaultCertification };

    }
}
