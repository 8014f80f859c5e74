/*
 * Wraps an OpenPGP public key ring, with an optional secret key ring, and exposes facts about its
 * master key and subkeys along with export helpers. Assigning the public ring runs one setter that
 * caches the key ID, fingerprint, user IDs, algorithm, validity, revocation and usage flags. That
 * setter also builds a SubKey snapshot of each non-master key, then fills the preferred-algorithm
 * arrays and certifier IDs from signatures. Assigning the secret ring separately adds SubKey
 * snapshots of its non-master keys. Validity comes from expiration subpackets for version 4 and
 * later keys and from the stored day count for version 3 keys. Exports write the rings as binary
 * or ASCII armor, or wrap an RSA private key and a self-signed X.509 certificate in a PKCS#12
 * store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Encoders;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// The cached fields stay at their defaults until PublicRing is assigned; Trust, the image and
    /// ADK queries and IsLegacyRSAKey read the ring directly each time instead.
    /// </summary>
    public class KeyPairInformation
    {

        /// <summary>
        /// The master key of this ring is the source of nearly every cached field below; the
        /// PublicRing setter reads it.
        /// </summary>
        private PgpPublicKeyRing publicKeyRing;
        /// <summary>
        /// Null when only public material is known; HasPrivateKey and each private export test this
        /// before using it.
        /// </summary>
        private PgpSecretKeyRing privateKeyRing;

        protected bool encryptionKey;
        protected bool signingKey;
        protected bool revoked;

        protected long keyID;
        protected string keyIDHex;
        protected string keyIDLongHex;
        protected string fingerprint;

        /// <summary>
        /// The empty-array defaults keep UserId and the preference getters usable when nothing is
        /// found: UserId then yields an empty string, and a preference array stays empty when no
        /// signature carries the matching subpacket.
        /// </summary>
        protected string[] userIDs = new string[0];
        protected int keySize;
        protected string algorithm;
        protected KeyAlgorithm algorithmType;

        protected CompressionAlgorithm[] compressions = new CompressionAlgorithm[0];
        protected CypherAlgorithm[] ciphers = new CypherAlgorithm[0];
        protected HashAlgorithm[] hashes = new HashAlgorithm[0];

        /// <summary>
        /// Creation time as the library reports it; unlike SubKey, no conversion to UTC is applied
        /// here.
        /// </summary>
        protected DateTime createdAt;
        /// <summary>
        /// days and seconds come from GetValidDays and GetValidSeconds; zero seconds means no
        /// expiration was found, which IsValidForever reports.
        /// </summary>
        protected int days;
        protected long seconds;
        protected int version;

        private List<SubKey> privateSubKeys = new List<SubKey>();
        private List<SubKey> publicSubKeys = new List<SubKey>();

        /// <summary>
        /// Issuer key IDs of third-party certifications, filled by InitSignatures; there is one
        /// entry per signature, so a signer who certified two user IDs appears twice.
        /// </summary>
        protected long[] sigIds = new long[0];

        /// <summary>
        /// Stored without the "Version: " prefix; the getter adds the prefix, while the exports
        /// pass this raw value to KeyStore.
        /// </summary>
        protected string asciiVersionHeader;

        /// <summary>
        /// Null until set; the getter then yields "Comment: " with nothing after it, because
        /// concatenating a null string adds nothing.
        /// </summary>
        private string asciiCommentHeader;

        protected KeyPairInformation()
        {
            new ArmoredOutputStream(new MemoryStream());
            // Defaults the armor version header to the library's static version string.
            asciiVersionHeader = ArmoredOutputStream.version;

        }

        /// <summary>
        /// Leaves every ring-derived field at its default; only the header text differs from the
        /// protected constructor.
        /// </summary>
        internal KeyPairInformation(string asciiHeader) : this()
        {
            // Runs after the chained constructor, so this value replaces the library default set
            // there.
            this.asciiVersionHeader = asciiHeader;
        }

        /// <summary>
        /// A public-only pair; HasPrivateKey stays false.
        /// </summary>
        internal KeyPairInformation(PgpPublicKeyRing pub) : this(pub, null) { }

        internal KeyPairInformation(PgpPublicKeyRing pub, PgpSecretKeyRing sec) : this()
        {
            // The public ring is assigned first because its setter fills every cached field; a
            // null secret ring is skipped, so HasPrivateKey stays false.
            PublicRing = pub;
            if (sec != null) this.PrivateRing = sec;

        }

        public string AsciiVersionHeader
        {
            get
            {
                // Returns the full header line; feeding this value back through the setter would
                // store the prefix twice, because the setter keeps its input unchanged.
                return "Version: " + asciiVersionHeader;
            }
            set
            {
                asciiVersionHeader = value;
            }
        }

        public string AsciiCommentHeader
        {
            get
            {
                // Same prefixing rule as AsciiVersionHeader: the getter adds "Comment: " and the
                // setter stores the raw text.
                return "Comment: " + asciiCommentHeader;
            }
            set
            {
                asciiCommentHeader = value;
            }
        }

        /// <summary>
        /// Short form of a key ID: the last eight digits of the full uppercase hex. For
        /// 0x1234ABCD5678EF90 the full text is 1234ABCD5678EF90 and the result is 5678EF90; IDs
        /// shorter than eight digits are returned unpadded, so 0xABC gives ABC.
        /// </summary>
        public static string KeyIdToHex(long keyId)
        {
            string hex = keyId.ToString("X").ToUpper();
            if (hex.Length < 8)
            {
                return hex;
            }

            return hex.Substring(hex.Length - 8);
        }

        /// <summary>
        /// Full uppercase hex without leading zeros; a negative long is formatted as its 16-digit
        /// two's complement, so -1 gives FFFFFFFFFFFFFFFF.
        /// </summary>
        public static string KeyIdToLongHex(long keyId)
        {
            return keyId.ToString("X").ToUpper();
        }

        /// <summary>
        /// Reverses the hex text form of a fingerprint back to raw bytes using the library hex
        /// decoder.
        /// </summary>
        public static byte[] FingerprintToBytes(string fingerprint)
        {
            return Hex.Decode(fingerprint);
        }

        /// <summary>
        /// The preference arrays are returned as the fields themselves, not copies, so a caller who
        /// changes an element changes this object's cached values.
        /// </summary>
        public CompressionAlgorithm[] PreferredCompressions { get => compressions; }

        public CypherAlgorithm[] PreferredCyphers { get => ciphers; }

        public HashAlgorithm[] PreferredHashes { get => hashes; }

        //The list of key IDs of the keys that have certified (signed) on this key
        public long[] SignedWithKeyIds { get => sigIds; }

        /// <summary>
        /// Looks through the direct-key signatures on every key in this ring for revocation-key
        /// subpackets in the hashed area. Each such subpacket holds a class byte and an algorithm
        /// byte ahead of the fingerprint, so the first two bytes are skipped and the rest is
        /// compared with the master key fingerprint of the given pair. Returns true on the first
        /// match; unhashed subpackets are never examined.
        /// </summary>
        public bool IsDesignatedRevoker(KeyPairInformation key)
        {
            CalvoRia.BC.BaseLib.CreateArrayList();

            foreach (PgpPublicKey k in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in k.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (object rk in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        SignatureSubpacket subpacket = (SignatureSubpacket)rk;
                        byte[] b = new byte[subpacket.GetData().Length - 2];
                        Array.Copy(subpacket.GetData(), 2, b, 0, subpacket.GetData().Length - 2);
                        // The comparison uses the other pair's master key only, so a match on one
                        // of its subkeys' fingerprints would not count.
                        if (CalvoRia.BC.BaseLib.ArrayEquals<byte>(b, key.publicKeyRing.GetPublicKey().GetFingerprint()))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        internal PgpPublicKeyRing PublicRing
        {
            get
            {
                return publicKeyRing;
            }
            set
            {
                // Each cached field is rebuilt from the new ring; a null value fails at the next
                // line because the master key is read from it straight away.
                this.publicKeyRing = value;

                PgpPublicKey keyRing = publicKeyRing.GetPublicKey();

                this.keyID = keyRing.KeyId;
                this.keyIDHex = KeyPairInformation.KeyIdToHex(keyRing.KeyId);
                this.keyIDLongHex = KeyPairInformation.KeyIdToLongHex(keyRing.KeyId);
                // The fingerprint text is lowercase hex, because the library encoder emits
                // lowercase digits, while KeyIdHex and KeyIdLongHex are uppercase; compare them
                // without regard to case.
                this.fingerprint = CalvoRia.BC.BaseLib.UTF8GetString(Hex.Encode(keyRing.GetFingerprint()));

                // Only string user IDs are collected here; image attributes are a separate list,
                // reached through GetJpegImageData.
                IList userList = CalvoRia.BC.BaseLib.CreateArrayList();
                foreach (object userId in keyRing.GetUserIds())
                {
                    userList.Add((string)userId);
                }

                this.userIDs = CalvoRia.BC.BaseLib.ToArray<string>(userList);
                this.createdAt = keyRing.CreationTime;
                this.keySize = keyRing.BitStrength;
                // Both the readable name and the enum type are looked up in KeyStore from the same
                // numeric algorithm tag.
                this.algorithm = KeyStore.GetAlgorithm(keyRing.Algorithm);
                this.algorithmType = KeyStore.GetAlgorithmType(keyRing.Algorithm);
                // For version 4 keys, days is seconds integer-divided by 86400, so a lifetime of
                // 90000 seconds gives 1 day and anything under 86400 seconds gives 0.
                this.days = GetValidDays(keyRing);
                
                this.seconds = GetValidSeconds(keyRing);

                this.version = keyRing.Version;
                this.revoked = keyRing.IsRevoked();
                this.encryptionKey = keyRing.IsEncryptionKey;
                this.signingKey = PGPLib.IsForVerification(keyRing);


                // Cleared first so reassigning the ring does not duplicate snapshots; the master
                // key itself is left out of the list.
                this.publicSubKeys.Clear();
                foreach (PgpPublicKey sk in this.publicKeyRing.GetPublicKeys())
                {
                    if (!sk.IsMasterKey)
                    {
                        SubKey subKey = new SubKey(sk);
                        this.publicSubKeys.Add(subKey);
                    }
                }
                
                // These run last because they read PublicRing, which must already hold the new
                // ring.
                InitCompressions();
                InitCiphers();
                InitHashes();
                InitSignatures();
            }
        }

        /// <summary>
        /// Self-certification types searched for a master key's expiration; the largest value found
        /// among them is used.
        /// </summary>
        private static readonly int[] MasterKeyCertificationTypes = new int[] { PgpSignature.PositiveCertification, PgpSignature.CasualCertification, PgpSignature.NoCertification, PgpSignature.DefaultCertification };

        /// <summary>
        /// Version 4 and later keys carry expiration in signatures, so days are derived from
        /// GetValidSeconds by truncating division: 31536000 seconds gives 365. Version 3 keys carry
        /// the day count in the key packet itself.
        /// </summary>
        internal static int GetValidDays(PgpPublicKey key)
        {
            if (key.Version > 3)
            {
                return (int)(GetValidSeconds(key) / (24 * 60 * 60));
            }

            return key.ValidDays;
        }

        /// <summary>
        /// Returns the validity period in seconds after creation, with 0 meaning no expiration was
        /// found. For a version 4 master key, each certification type is searched for
        /// self-signatures and the largest value wins; for a subkey, its binding signatures are
        /// searched without checking who issued them.
        /// </summary>
        internal static long GetValidSeconds(PgpPublicKey key)
        {

            if (key.Version > 3)
            {
                if (key.IsMasterKey)
                {
                    // -1 means nothing has been found yet, so a found value of 0 still replaces
                    // it.
                    long maxExpirationTime = -1L;
                    for (int i = 0; i != MasterKeyCertificationTypes.Length; i++)
                    {
                        long timeInSecs = GetExpirationTimeFromSig(key, true, MasterKeyCertificationTypes[i]);
                        if (timeInSecs > maxExpirationTime)
                        {
                            maxExpirationTime = timeInSecs;
                        }
                    }

                    if (maxExpirationTime >= 0)
                    {
                        return maxExpirationTime;
                    }
                }
                else
                {
                    // Subkeys are bound by a signature from the master key, not by a
                    // self-signature, so the issuer filter is turned off here.
                    long timeInSecs = GetExpirationTimeFromSig(key, false, PgpSignature.SubkeyBinding);

                    if (timeInSecs >= 0)
                    {
                        return timeInSecs;
                    }
                }

                // Reached when no signature supplied an expiration value; IsValidForever and
                // ExpirationTime both treat 0 as unlimited.
                return 0;
            }
            // The 24L forces long arithmetic; ValidDays times 86400 computed as int would overflow
            // beyond about 24855 days.
            return key.ValidDays * 24L * 60 * 60;
        }

        /// <summary>
        /// Scans the signatures of one type on the key and returns the largest key-expiration value
        /// found in their hashed subpackets, or -1 when none of them had hashed subpackets. With
        /// selfSigned set, only signatures issued by the key itself count. Example: two matching
        /// signatures holding 0 and 63072000 give 63072000.
        /// </summary>
        internal static long GetExpirationTimeFromSig(PgpPublicKey key, bool selfSigned, int signatureType)
        {
            long result = -1; // Returning -1 is the default behvior when on the master key there is no expiration date.
            foreach (PgpSignature signature in key.GetSignaturesOfType(signatureType))
            {
                // Certifications issued by other keys are skipped, so they do not affect the
                // result.
                if (selfSigned && signature.KeyId != key.KeyId)
                {
                    continue;
                }

                PgpSignatureSubpacketVector hashed = signature.GetHashedSubPackets();
                if (hashed != null)
                {
                    // The value is a count of seconds after the key's creation time, not an
                    // absolute time.
                    long expTime = hashed.GetKeyExpirationTime();

                    if (result < expTime)
                    { // Will return the max expiration time in seconds.
                        result = expTime;
                    }
                }
            }

            if (result >= 0)
            {
                return result;
            }

            return -1;
        }

        /**
* A truth check if this pair can be used for encryption, it basically says that someone has set it as usable
* for encryption and that it has not been revoked.
* @return true if key can be used for encryption, false otherwise.
*/
        public bool EncryptionKey
        {
            // Copied from the master key's IsEncryptionKey flag when the public ring is set; it is
            // not re-read from the ring afterwards.
            get
            {
                return encryptionKey;
            }
        }

        public bool SigningKey
        {
            // Cached from PGPLib.IsForVerification on the master key when the public ring is set.
            get
            {
                return signingKey;
            }
        }
        /**
 * A truth check on whether the key has been revoked by the creator somehow
 * @return True if key has been revoked, false otherwise
 */
        public bool Revoked
        {
            // Reflects the master key only; revoked subkeys show it on their own SubKey entries.
            get
            {
                return revoked;
            }
        }

        /// <summary>
        /// Gathers issuer key IDs from default, positive and casual certifications on every key in
        /// the ring, skipping signatures a key made on itself. IDs are ordered by key, then by
        /// those three types in that order, and duplicates are kept. Other signature types are not
        /// collected.
        /// </summary>
        private void InitSignatures()
        {
            IList sigIdsList = CalvoRia.BC.BaseLib.CreateArrayList();
            foreach (PgpPublicKey publicKey in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature pgpSig in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
                {
                    //ignore self signatures
                    if (pgpSig.KeyId != publicKey.KeyId)
                    {
                        sigIdsList.Add(pgpSig);
                    }
                }

                foreach (PgpSignature pgpSig in publicKey.GetSignaturesOfType(PgpSignature.PositiveCertification))
                {
                    //ignore self signatures
                    if (pgpSig.KeyId != publicKey.KeyId)
                    {
                        sigIdsList.Add(pgpSig);
                    }
                }

                foreach (PgpSignature pgpSig in publicKey.GetSignaturesOfType(PgpSignature.CasualCertification))
                {
                    //ignore self signatures
                    if (pgpSig.KeyId != publicKey.KeyId)
                    {
                        sigIdsList.Add(pgpSig);
                    }
                }
            }

            // The list holds whole signatures, so their issuer key IDs are copied into the array
            // here.
            this.sigIds = new long[sigIdsList.Count];

            for (int i = 0; i < sigIdsList.Count; i++)
            {
                this.sigIds[i] = ((PgpSignature)sigIdsList[i]).KeyId;
            }
        }

        /**
         * Boolean test to determine if this Pair contains anything to use to decrypt.
         * @return True if contains priveate key, false otherwise.
         */
        public bool HasPrivateKey
        {
            get
            {
                // True once a non-null secret ring has been set; it says nothing about whether the
                // password is known.
                return privateKeyRing != null;
            }
        }

        internal PgpSecretKeyRing PrivateRing
        {
            get
            {
                return privateKeyRing;
            }

            set
            {
                // Assigned before the null check, so setting null clears the secret ring and
                // HasPrivateKey turns false.
                privateKeyRing = value;

                if (value == null)
                    return;

                IEnumerator it = privateKeyRing.GetSecretKeys().GetEnumerator();

                while (it.MoveNext())
                {
                    PgpSecretKey key = (PgpSecretKey)it.Current;
                    if (!key.IsMasterKey)
                    {
                        // Snapshots are built from each secret key's embedded public part, so they
                        // carry the same data a public SubKey would.
                        SubKey subKey = new SubKey(key.PublicKey);
                        this.privateSubKeys.Add(subKey);
                    }
                }
            }
        }

        public SubKey[] PublicSubKeys
        {
            get
            {
                return CalvoRia.BC.BaseLib.ToArray<SubKey>(publicSubKeys);

            }
        }

        public SubKey[] PrivateSubKeys
        {
            get
            {
                return CalvoRia.BC.BaseLib.ToArray<SubKey>(privateSubKeys);

            }
        }




        public long KeyId
        {
            get
            {
                return keyID;
            }
        }

        public string KeyIdHex
        {
            get
            {
                return keyIDHex;
            }
        }

        public string KeyIdLongHex
        {
            get
            {
                return keyIDLongHex;
            }
        }

        public string Fingerprint
        {
            get
            {
                return fingerprint;
            }
        }

        public string[] UserIds
        {
            get
            {
                return userIDs;
            }
        }

        public string UserId
        {
            get
            {
                // The first user ID listed by the ring is returned, or an empty string when it has
                // none.
                if (userIDs.Length == 0)
                {
                    return "";
                }
                else
                {
                    return userIDs[0];
                }
            }
        }

        public int KeySize
        {
            get
            {
                return keySize;
            }
        }

        public string Algorithm
        {
            get
            {
                return algorithm;
            }
        }

        public KeyAlgorithm AlgorithmType
        {
            get
            {
                return algorithmType;
            }
        }

        /**
             * get created time
             * @return the date when the key was created in UTC time zone
             */
        public DateTimeOffset CreationTime
        {
            get
            {
                // The implicit conversion from DateTime to DateTimeOffset picks the offset from
                // the stored value's Kind.
                return createdAt;
            }
        }

        /**
         * get expiration time
         * @return the date when the key will expire in UTC time zone
         */
        public DateTimeOffset ExpirationTime
        {
            get
            {
                // Only keys with at least one full day of validity get a finite result; for
                // example 3600 seconds gives days 0, so this returns DateTime.MaxValue even though
                // IsValidForever is false.
                if (days > 0)
                    return createdAt.AddSeconds(seconds);
                return DateTime.MaxValue;
            }
        }

        /**
         * return the number of days after the creation date when this key will be valid.
         * @return the amount of days the key will be valid
         */
        public int ValidDays
        {
            get
            {
                // The day count is truncated from seconds for version 4 keys, so it can be one day
                // shorter than ValidSeconds implies.
                return days;
            }
        }

        /**
             * Return how many seconds the key will be valid.
             * @return the amount of seconds the key will be valid.
             */
        public long ValidSeconds
        {
            get
            {
                return seconds;
            }
        }

        /**
             * Return if this key will be valid forever.
             * @return true if the key will valid forever, false if not.
             */
        public bool IsValidForever
        {
            get
            {
                // Zero seconds is the value GetValidSeconds returns when no expiration was found.
                return seconds == 0;
            }
        }

        /**
* Tell if the key is currently valid
* @return true if the key is validated, false if not
*/
        public virtual bool IsValidNow
        {
            get
            {
                // Only expiration is considered; a revoked key still counts as valid here.
                return !IsExpired;
            }
        }

        private int Version
        {
            get
            {
                return version;
            }
        }

        public bool IsLegacyRSAKey
        {
            get
            {
                // Checks only the master key packet version, not its algorithm.
                return publicKeyRing.GetPublicKey().Version == 3;
            }
        }

        /**
         * Exports public key to a stream.
         * @param toStream  The stream to which to write the public key
         * @param asciiArmored   If true, the output is armored ASCII; otherwise it is binary
         * @throws IOException  If there is a problem writing to the stream
         */
        public void ExportPublicKey(Stream toStream, bool asciiArmored)
        {
            // Passes the raw header fields rather than the prefixed property values; KeyStore
            // builds the armor headers from them.
            KeyStore.ExportPublicKeyRing(PublicRing, toStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }


        /**
   * Exports private key to the given stream as a PKCS#12 store.
   * @param privateKeyPassword - the password, if any, to use when unlocking the private key.
   * @param toStream - the stream to write to.
   * @param pkcs12StorePassword - the password of the PKCS#12 store.
   */
        public void ExportX509Pkcs12Store(string privateKeyPassword, Stream toStream, string pkcs12StorePassword)
        {
            PublicRing.GetPublicKey().GetSignatures();

            // Only RSA keys with CRT parameters get past this cast; other key types throw
            // InvalidCastException. A wrong password makes the extraction fail here, before
            // anything is written to the stream.
            RsaPrivateCrtKeyParameters crtRsa = (RsaPrivateCrtKeyParameters)privateKeyRing.GetSecretKey().ExtractPrivateKey(privateKeyPassword.ToCharArray()).Key;

            // The certificate is self-signed for the key's first user id and its validity period.
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            // The subject and issuer are the same one-field name built from the first user ID,
            // which is empty when the key has none.
            X509Name subject = new X509Name(new[] { X509Name.CN }, new[] { UserId });
            // Abs keeps the serial positive for key IDs whose top bit is set, which long treats as
            // negative.
            certGen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(KeyId).Abs());
            certGen.SetIssuerDN(subject);
            certGen.SetSubjectDN(subject);
            certGen.SetNotBefore(CreationTime.UtcDateTime);
            // Keys without expiration get a fixed far-future end date instead of
            // DateTime.MaxValue.
            certGen.SetNotAfter(IsValidForever ? new DateTime(9999, 12, 31) : ExpirationTime.UtcDateTime);
            certGen.SetPublicKey(PublicRing.GetPublicKey().GetKey());

            // The certificate is signed with SHA-256 and RSA using the same private key it
            // certifies.
            X509CertificateEntry x509StoreCert = new X509CertificateEntry(certGen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", crtRsa)));

            Pkcs12Store store = new Pkcs12Store();
            // One entry under a fixed alias, holding the private key and a chain made of that
            // single certificate.
            store.SetKeyEntry("alias", new AsymmetricKeyEntry(crtRsa), new X509CertificateEntry[] { x509StoreCert });

            // The store password protects the PKCS#12 output; a new SecureRandom supplies the
            // randomness the store's encryption needs.
            store.Save(toStream, pkcs12StorePassword.ToCharArray(), new SecureRandom());
        }
        /**
* Exports private key to the given stream.
* @param toStream  The stream to write to
* @throws IOException  If there is a problem writing to the stream
* @throws WrongKeyException  If this pair object has no private key loaded
*/
        public void ExportPrivateKey(Stream toStream, bool asciiArmored)
        {
            // Checked first so that a missing secret ring raises WrongPrivateKeyException rather
            // than a null dereference inside KeyStore.
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            KeyStore.ExportPrivateKeyRing(PrivateRing, toStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }



        public byte[] ExportPublicKeyAsBytes()
        {
            // Binary encoding of the public ring alone, without armor or headers.
            return PublicRing.GetEncoded();
        }
        public Stream ExportPublicKeyAsStream()
        {
            // The stream is created over the encoded bytes, so it is positioned at the start and
            // ready to read.
            return new MemoryStream(PublicRing.GetEncoded());
        }
        public string ExportPublicKeyAsString()
        {
            MemoryStream stream = new MemoryStream();
            this.ExportPublicKey(stream, true);
            return CalvoRia.BC.BaseLib.AsciiGetString(stream);
        }
        public byte[] ExportPrivateKeyBytes()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            // Binary encoding of the whole secret ring, subkeys included, with no armor.
            return PrivateRing.GetEncoded();
        }
        /**
 * @return the private key
 * @throws IOException
 */
        public Stream ExportPrivateKeyStream()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            return new MemoryStream(PrivateRing.GetEncoded());
        }
        public string ExportPrivateKeyAsString()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }
            // The private ring is armored with this pair's version and comment headers before it
            // is turned into text.
            MemoryStream stream = new MemoryStream();
            this.ExportPrivateKey(stream, true);
            return CalvoRia.BC.BaseLib.AsciiGetString(stream);
        }
        public string ExportKeyPairAsString()
        {
            // Holds the armored secret block, when present, followed by the public block.
            MemoryStream stream = new MemoryStream();
            this.ExportKeyPair(stream, true);
            return CalvoRia.BC.BaseLib.AsciiGetString(stream);
        }
        public Stream ExportKeyPairAsStream(bool asciiArmored)
        {
            MemoryStream stream = new MemoryStream();
            this.ExportKeyPair(stream, asciiArmored);
            // Rewound so the caller reads from the start rather than from where writing stopped.
            stream.Position = 0;
            return stream;
        }
        /// <summary>
        /// Writes the secret ring first, when present, and then the public ring. In armored mode
        /// each ring gets its own armored block with its own headers, so the output holds two
        /// blocks one after the other; without a secret ring only the public block is written.
        /// </summary>
        public void ExportKeyPair(Stream outStream, bool asciiArmored)
        {
            if (privateKeyRing != null)
            {
                if (asciiArmored)
                {
                    // Disposing the armored stream writes the closing armor line, which ends this
                    // block before the public ring is written.
                    using (Stream aOut = new ArmoredOutputStream(outStream))
                    {
                        KeyStore.SetAsciiVersionHeader(aOut, asciiVersionHeader, asciiCommentHeader);
                        privateKeyRing.Encode(aOut);
                    }
                }
                else
                {
                    privateKeyRing.Encode(outStream);
                }
            }
            // The public ring is written in every case, whether or not a secret ring exists.
            if (asciiArmored)
            {
                using (Stream aOut = new ArmoredOutputStream(outStream))
                {
                    KeyStore.SetAsciiVersionHeader(aOut, asciiVersionHeader, asciiCommentHeader);
                    publicKeyRing.Encode(aOut);
                }
            }
            else
            {
                publicKeyRing.Encode(outStream);
            }
        }
        /**
* Test the given password against the private key, if one is present. An exception is thrown if someone attempts to
* test a password against a key object without a private key.
* @param password  The password to try
* @return True if the password matches
* @throws WrongKeyException if there is no private key in this key
*/
        public bool CheckPassword(string password)
        {
            // Only the master secret key is tried, so subkeys protected by other passwords are not
            // checked. A null password is tried as an empty string.
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("There is no private key in this key pair.");
            }

            if (password == null)
            {
                password = "";
            }
            try
            {
                // The extracted key is discarded; success in extracting it is the only thing being
                // tested.
                privateKeyRing.GetSecretKey().ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException)
            { // assume this is because the password is wrong
                // Only PgpException is caught; any other exception type reaches the caller.
                return false;
            }
            return true;
        }



        public bool IsExpired
        {
            get
            {
                // Works in whole days, not seconds: a key valid for 1.5 days is treated as
                // expiring after 1 day, and a key with 0 days never expires here.
                if (days <= 0)
                    return false;
                // Compares against local DateTime.Now; the key counts as expired only once now is
                // strictly later than creation plus the valid days.
                int dateResult = DateTime.Compare(createdAt.AddDays(days), DateTime.Now);
                if (dateResult < 0)
                {
                    //expired
                    return true;
                }
                return false;
            }
        }
        /**
         * Check to see if this key will be expired on a given date;
         * where this key as an infinite amount of days is always false
         * @param date - date to check against.
         * @return true if this key will be expired on the given date.
         */
        public bool IsExpiredOnDate(DateTimeOffset date)
        {
            // Same rule as IsExpired, but against an instant supplied by the caller;
            // DateTimeOffset compares absolute instants, so differing offsets on the two values do
            // not matter.
            int days = ValidDays;
            if (days <= 0)
                return false;
            int dateResult = DateTimeOffset.Compare(CreationTime.AddDays(days), date);
            if (dateResult < 0)
            {
                //expired
                return true;
            }
            return false;
        }

        public TrustLevel Trust
        {
            get
            {
                // Reads the first byte of the trust data attached to the master key, if there is
                // any. Below 60 is Unknown, 60 to 119 Marginal, 120 to 254 Trusted and 255
                // Ultimate; for example 100 maps to Marginal. Keys without trust data are Unknown.
                byte[] trust = this.publicKeyRing.GetPublicKey().GetTrustData();

                if (trust != null)
                {
                    byte b = trust[0];

                    if (b < 60)
                    {
                        return TrustLevel.Unknown;
                    }
                    else if (b < 120)
                    {
                        return TrustLevel.Marginal;
                    }
                    else if (b < 255)
                    {
                        return TrustLevel.Trusted;
                    }
                    else
                    {
                        return TrustLevel.Ultimate;
                    }

                }

                return TrustLevel.Unknown;
            }
        }

        /// <summary>
        /// imageId counts only the user attributes that hold an image, starting at 0, so attributes
        /// without an image do not take up an index. Any id that is negative, or not below
        /// GetJpegImagesCount, ends in IndexOutOfRangeException.
        /// </summary>
        public byte[] GetJpegImageData(int imageId)
        {
            PgpPublicKey pubKey = this.publicKeyRing.GetPublicKey();

            int i = 0;
            foreach (PgpUserAttributeSubpacketVector packetVector in pubKey.GetUserAttributes())
            {
                if (packetVector.GetImageAttribute() != null)
                {
                    if (imageId == i)
                    {
                        return packetVector.GetImageAttribute().GetImageData();
                    }
                    else
                    {
                        i++;
                    }

                }
            }

            throw new IndexOutOfRangeException("The specified image Id is must be between 0 and (GetJpegImagesCount-1)");
        }

        /// <summary>
        /// Counts the same image-bearing attributes that GetJpegImageData indexes, so valid ids run
        /// from 0 to this count minus 1.
        /// </summary>
        public int GetJpegImagesCount()
        {
            PgpPublicKey pubKey = this.publicKeyRing.GetPublicKey();

            int i = 0;
            foreach (PgpUserAttributeSubpacketVector packetVector in pubKey.GetUserAttributes())
            {
                if (packetVector.GetImageAttribute() != null)
                {
                    i++;
                }
            }
            return i;
        }

        /// <summary>
        /// Searches the hashed Placeholder-tag subpackets on every signature of every key in the
        /// ring. Only subpackets issued by the master key whose first two data bytes equal the two
        /// constants tested are kept. The match numbered adkIndex, counted in ring order, is
        /// returned as lowercase hex of its remaining bytes; an index that is out of range throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string GetAdkKeyFingerprint(int adkIndex)
        {
            PgpPublicKeyRing pubRing = this.publicKeyRing;
            PgpPublicKey myPubKey = pubRing.GetPublicKey();

            int i = 0;
            foreach (PgpPublicKey pk in pubRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in pk.GetSignatures())
                {
                    if (sig.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket subPacket in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            // The issuer check compares the signature's key ID with the master
                            // key, so matching subpackets issued by other keys are skipped and not
                            // counted.
                            byte[] b = subPacket.GetData();
                            //we want only this key's data
                            if (sig.KeyId == myPubKey.KeyId && b[0] == 0x80 && b[1] == 0x11)
                            {
                                //found a matching subpacket, it's the one of the ADK
                                if (i == adkIndex)
                                {
                                    //return hex representation of the 20byte fingerprint
                                    byte[] data = new byte[b.Length - 2];
                                    // The two leading bytes tested above are dropped, and only the
                                    // bytes after them are encoded.
                                    Array.Copy(b, 2, data, 0, b.Length - 2);
                                    return CalvoRia.BC.BaseLib.UTF8GetString(Hex.Encode(data));
                                }
                                else
                                {
                                    //this is ADK  key, but not the one they want
                                    i++;
                                }
                            }

                        }
                    }



                }
            }

            throw new IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount()-1)");
        }
        /// <summary>
        /// Applies the same filter as GetAdkKeyFingerprint, so indexes from 0 to this count minus 1
        /// are valid there.
        /// </summary>
        public int GetAdkKeysCount()
        {
            PgpPublicKey myPubKey = this.publicKeyRing.GetPublicKey();

            int i = 0;
            foreach (PgpPublicKey pk in this.publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in pk.GetSignatures())
                {
                    if (sig.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket subPacket in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {

                            byte[] b = subPacket.GetData();
                            //we want only this key's data
                            if (sig.KeyId == myPubKey.KeyId && b[0] == 0x80 && b[1] == 0x11)
                            {
                                i++;
                            }
                        }
                    }



                }
            }
            return i;
        }
        /// <summary>
        /// Walks every signature on the master key, whoever issued it, and each signature that
        /// carries a preferred symmetric algorithm list replaces the array, so the last such
        /// signature in ring order wins. With none, the array keeps its current value.
        /// </summary>
        private void InitCiphers()
        {

            IEnumerator sigsOfMasterKey = this.PublicRing.GetPublicKey().GetSignatures().GetEnumerator();

            while (sigsOfMasterKey.MoveNext())
            {
                PgpSignature sig = (PgpSignature)sigsOfMasterKey.Current;

                // The hashed area is read several times here; a signature with no hashed area is
                // skipped rather than treated as having no preferences.
                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    int[] algorithms = sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                    this.ciphers = new CypherAlgorithm[algorithms.Length];
                    for (int i = 0; i < algorithms.Length; i++)
                    {
                        // Each numeric tag goes through FromCipher, so unknown numbers become
                        // CAST5 instead of failing.
                        this.ciphers[i] = FromCipher(algorithms[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as InitCiphers, applied to compression preferences: the last signature with
        /// a list wins.
        /// </summary>
        private void InitCompressions()
        {
            IEnumerator sigsOfMasterKey = this.PublicRing.GetPublicKey().GetSignatures().GetEnumerator();

            while (sigsOfMasterKey.MoveNext())
            {
                PgpSignature sig = (PgpSignature)sigsOfMasterKey.Current;

                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
                    int[] algorithms = sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    this.compressions = new CompressionAlgorithm[algorithms.Length];
                    for (int i = 0; i < algorithms.Length; i++)
                    {
                        this.compressions[i] = FromCompression(algorithms[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as InitCiphers, applied to hash preferences, with each tag mapped through
        /// FromHash.
        /// </summary>
        private void InitHashes()
        {
            IEnumerator sigsOfMasterKey = this.PublicRing.GetPublicKey().GetSignatures().GetEnumerator();

            while (sigsOfMasterKey.MoveNext())
            {
                PgpSignature sig = (PgpSignature)sigsOfMasterKey.Current;

                if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    int[] algorithms = sig.GetHashedSubPackets().GetPreferredHashAlgorithms();
                    this.hashes = new HashAlgorithm[algorithms.Length];
                    for (int i = 0; i < algorithms.Length; i++)
                    {
                        this.hashes[i] = this.FromHash(algorithms[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Numbers outside the library enum, and defined tags without a case below, both map to
        /// CAST5.
        /// </summary>
        private CypherAlgorithm FromCipher(int cipher)
        {

            // The IsDefined check catches numbers outside the library enum before the cast.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), cipher))
            {
                return CypherAlgorithm.CAST5;
            }

            switch ((SymmetricKeyAlgorithmTag)cipher)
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
            }
            return CypherAlgorithm.CAST5;
        }

        /// <summary>
        /// Falls back to ZIP for numbers outside the library enum.
        /// </summary>
        private CompressionAlgorithm FromCompression(int compression)
        {

            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), compression))
            {
                return CompressionAlgorithm.ZIP;
            }

            switch ((CompressionAlgorithmTag)compression)
            {
                case CompressionAlgorithmTag.BZip2:
                    return CompressionAlgorithm.BZIP2;
                case CompressionAlgorithmTag.Zip:
                    return CompressionAlgorithm.ZIP;
                case CompressionAlgorithmTag.ZLib:
                    return CompressionAlgorithm.ZLIB;
                case CompressionAlgorithmTag.Uncompressed:
                    return CompressionAlgorithm.UNCOMPRESSED;
            }
            return CompressionAlgorithm.ZIP;
        }

        /// <summary>
        /// Falls back to SHA1 for unknown numbers and for defined tags without a case below.
        /// </summary>
        private HashAlgorithm FromHash(int hash)
        {

            if (!Enum.IsDefined(typeof(HashAlgorithmTag), hash))
            {
                return HashAlgorithm.SHA1;
            }


            switch ((HashAlgorithmTag)hash)
            {
                case (HashAlgorithmTag.Sha1):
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
            }

            return HashAlgorithm.SHA1;
        }

        /// <summary>
        /// An unchanging snapshot of one public key, filled entirely in the constructor with the
        /// same derivations that are used for the master key.
        /// </summary>
        public class SubKey
        {
            private bool encryptionKey;
            private bool signingKey;
            private bool revoked;
            private long keyID;
            private string keyIDHex;
            private string keyIDLongHex;
            private string fingerprint;
            private string[] userIDs;
            private int keySize;
            private string algorithm;
            private DateTime creationTime;
            private int validDays;
            private long validSeconds;
            private int version;

            /// <summary>
            /// Reads each value from the given key once; later changes to the key's signatures are
            /// not reflected in this snapshot.
            /// </summary>
            public SubKey(PgpPublicKey key)
            {

                this.keyID = key.KeyId;
                this.keyIDHex = KeyPairInformation.KeyIdToHex(key.KeyId);
                this.keyIDLongHex = KeyPairInformation.KeyIdToLongHex(key.KeyId);

                // The fingerprint text is lowercase hex, as in the outer class.
                byte[] encoded = Hex.Encode(key.GetFingerprint());
                this.fingerprint = Encoding.UTF8.GetString(encoded, 0, encoded.Length);

                IList userList = CalvoRia.BC.BaseLib.CreateArrayList();
                foreach (string userId in key.GetUserIds())
                {
                    userList.Add(userId);
                }

                this.userIDs = CalvoRia.BC.BaseLib.ToArray<string>(userList);
                // Converted to UTC, unlike the outer class's creation time, so the expiration
                // values derived here are in UTC.
                this.creationTime = key.CreationTime.ToUniversalTime();
                this.keySize = key.BitStrength;
                this.algorithm = KeyStore.GetAlgorithm(key.Algorithm);

                // GetValidSeconds chooses between the master-key and subkey rules by the key's
                // IsMasterKey flag, so subkeys read their binding signatures.
                this.validDays = KeyPairInformation.GetValidDays(key);
                this.validSeconds = KeyPairInformation.GetValidSeconds(key);

                this.version = key.Version;
                this.revoked = key.IsRevoked();
                this.encryptionKey = key.IsEncryptionKey;
                this.signingKey = PGPLib.IsForVerification(key);
            }



            /**
             * A truth check if this pair can be used for encryption, it basically says that someone has set it as usable
             * for encryption and that it has not been revoked.
             * @return true if key can be used for encryption, false otherwise.
             */
            public bool EncryptionKey
            {
                get
                {
                    return encryptionKey;
                }
            }

            public bool SigningKey
            {
                get
                {
                    return signingKey;
                }
            }
            /**
             * A truth check on whether the key has been revoked by the creator somehow
             * @return True if key has been revoked, false otherwise
             */
            public bool Revoked
            {
                get
                {
                    return revoked;
                }
            }

            public long KeyID
            {
                get
                {
                    return keyID;
                }
            }

            public string KeyIDHex
            {
                get
                {
                    return keyIDHex;
                }
            }

            public string KeyIDLongHex
            {
                get
                {
                    return keyIDLongHex;
                }
            }

            public string Fingerprint
            {
                get
                {
                    return fingerprint;
                }
            }

            public string[] UserIds
            {
                get
                {
                    return userIDs;
                }
            }

            public string UserId
            {
                get
                {
                    // The first user ID is returned, or an empty string when the key lists none.
                    if (userIDs.Length == 0)
                    {
                        return "";
                    }
                    else
                    {
                        return userIDs[0];
                    }
                }
            }

            public int KeySize
            {
                get
                {
                    return keySize;
                }
            }

            public string Algorithm
            {
                get
                {
                    return algorithm;
                }
            }

            /**
             * get created time
             * @return the date when the key was created in UTC time zone
             */
            public DateTime CreationTime
            {
                get
                {
                    return creationTime;
                }
            }

            public bool IsExpired
            {
                get
                {
                    // The same whole-day rule as the outer IsExpired, checked against local
                    // DateTime.Now.
                    if (validDays <= 0)
                        return false;
                    int dateResult = DateTime.Compare(creationTime.AddDays(validDays), DateTime.Now);
                    if (dateResult < 0)
                    {
                        //expired
                        return true;
                    }
                    return false;
                }
            }
            /**
             * Check to see if this key will be expired on a given date;
             * where this key as an infinite amount of days is always false
             * @param date - date to check against.
             * @return true if this key will be expired on the given date.
             */
            public bool IsExpiredOnDate(DateTimeOffset date)
            {
                if (this.validDays <= 0)
                    return false;
                // creationTime is UTC, so the implicit conversion to DateTimeOffset gives a zero
                // offset before the comparison.
                int dateResult = DateTimeOffset.Compare(this.creationTime.AddDays(validDays), date);
                if (dateResult < 0)
                {
                    //expired
                    return true;
                }
                return false;
            }

            /**
                 * get expiration time
                 * @return the date when the key will expire in UTC time zone
                 */
            public DateTimeOffset ExpirationTime
            {
                get
                {
                    // Only keys with at least one full day of validity get a finite result;
                    // otherwise the result is DateTime.MaxValue.
                    if (validDays > 0)
                        return creationTime.AddSeconds(validSeconds);
                    return DateTime.MaxValue;
                }
            }

            /**
             * return the number of days after the creation date when this key will be valid.
             * @return the amount of days the key will be valid
             */
            public int ValidDays
            {
                get
                {
                    return validDays;
                }
            }

            /**
                 * Return how many seconds the key will be valid.
                 * @return the amount of seconds the key will be valid.
                 */
            public long ValidSeconds
            {
                get
                {
                    return validSeconds;
                }
            }

            /**
                 * Return if this key will be valid forever.
                 * @return true if the key will valid forever, false if not.
                 */
            public bool IsValidForever
            {
                get
                {
                    // 0 seconds is the value GetValidSeconds returns when no expiration was found.
                    return validSeconds == 0;
                }
            }

            /**
* Tell if the key is currently valid
* @return true if the key is validated, false if not
*/
            public virtual bool IsValidNow
            {
                get
                {
                    // Considers expiration only, not revocation.
                    return !IsExpired;
                }
            }

            private int Version
            {
                get
                {
                    return version;
                }
            }
        }

    }
}
