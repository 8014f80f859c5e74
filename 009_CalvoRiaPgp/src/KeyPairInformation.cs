using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalvoRia.Pgp
{
    public class KeyPairInformation
    {
        private PgpPublicKeyRing publicKeyRing;
        private PgpSecretKeyRing secretKeyRing;
        protected bool encryptionKey;
        protected bool signingKey;
        protected bool revoked;
        protected long keyID;
        protected string keyIDHex;
        protected string keyIDLongHex;
        protected string fingerprint;
        protected int keySize;
        protected string algorithm;
        protected KeyAlgorithm algorithmType;
        protected DateTime createdAt;
        protected int days;
        protected long seconds;
        protected int version;
        protected string asciiVersionHeader;
        private string asciiCommentHeader;
        protected string[] userIDs = new string[0];
        protected CompressionAlgorithm[] compressions = new CompressionAlgorithm[0];
        protected CypherAlgorithm[] ciphers = new CypherAlgorithm[0];
        protected HashAlgorithm[] hashes = new HashAlgorithm[0];
        protected long[] sigIds = new long[0];
        private List<SubKey> privateSubKeys = new List<SubKey>();
        private List<SubKey> publicSubKeys = new List<SubKey>();

        protected KeyPairInformation()
        {
            // This instance is created only for its side effect and is never used. The version
            // header is then read from the static field.
            new ArmoredOutputStream(new MemoryStream());
            asciiVersionHeader = ArmoredOutputStream.version;
        }

        internal KeyPairInformation(string versionHeader) : this()
        {
            asciiVersionHeader = versionHeader;
        }

        ///<summary>Holds Key's information. Copies the data from the PgpPublicKeyRing object</summary>
        ///<param name="ring">Public Ring for the key</param>
        internal KeyPairInformation(PgpPublicKeyRing ring) : this(ring, (PgpSecretKeyRing)null)
        {
        }

        ///<summary>Holds Key information. Copies the data from the PgpPublicKeyRing object</summary>
        ///<param name="ring">Public Ring for the key</param>
        ///<param name="secretRing">Secret (Private) Ring for the key. If null - no secret information is stored for the key</param>
        internal KeyPairInformation(PgpPublicKeyRing ring, PgpSecretKeyRing secretRing) : this()
        {
            // PublicRing is assigned first, so every public-derived field is filled before the
            // optional private ring is attached.
            PublicRing = ring;
            if (secretRing != null)
            {
                PrivateRing = secretRing;
            }
        }

        /// <summary>
        /// Signature types whose key-expiration subpackets count for a master key. GetValidSeconds
        /// tries each one and keeps the largest expiration found, so the order here does not change
        /// the result.
        /// </summary>
        private static readonly int[] certificationTypes = { PgpSignature.PositiveCertification, PgpSignature.CasualCertification, PgpSignature.NoCertification, PgpSignature.DefaultCertification };

        public string AsciiVersionHeader
        {
            // The getter returns a prefix added to the stored value. The setter stores the raw
            // value, and the export methods pass that raw field, not this property.
            get { return StringTable.GetString(1487039479) + asciiVersionHeader; }
            set { asciiVersionHeader = value; }
        }

        public string AsciiCommentHeader
        {
            get { return StringTable.GetString(1487038983) + asciiCommentHeader; }
            set { asciiCommentHeader = value; }
        }

        public static string KeyIdToHex(long keyId)
        {
            // Only the last 8 characters of the formatted ID are kept. A shorter result is
            // returned unpadded, so its length can vary.
            string a = keyId.ToString(StringTable.GetString(1487038999)).ToUpper();
            if (a.Length < 8)
            {
                return a;
            }
            return a.Substring(a.Length - 8);
        }

        ///<summary>Converts a Key ID number to a Long Hex representation</summary>
        ///<param name="keyId">keyId number to be converted</param>
        public static string KeyIdToLongHex(long keyId)
        {
            // The full ID is formatted and upper-cased, with no truncation or padding.
            string a = keyId.ToString(StringTable.GetString(1487038999)).ToUpper();
            return a;
        }

        ///<summary>Converts a Public Key fingerprint (string) into a byte[] array so it can be used in PGP related operations (f.ex. ADK)</summary>
        ///<param name="fingerprint">The fingerprint to be converted</param>
        public static byte[] FingerprintToBytes(string fingerprint)
        {
            // The fingerprint must be an even-length hex string. Any other input makes the decoder
            // throw.
            return Hex.Decode(fingerprint);
        }

        ///<summary>Preffered compression algorithms of this Key (the algorithms that the user would like to use, if possible)</summary>
        public CompressionAlgorithm[] PreferredCompressions
        {
            get { return compressions; }
        }

        ///<summary>Ciphers that the key owner prefers to use, for this key</summary>
        public CypherAlgorithm[] PreferredCyphers
        {
            get { return ciphers; }
        }

        ///<summary>Hash algorithms that are preferred to be used when signing with this key</summary>
        public HashAlgorithm[] PreferredHashes
        {
            get { return hashes; }
        }

        ///<summary>Gets the key ids of all the keys that have signed this key</summary>
        public long[] SignedWithKeyIds
        {
            get { return sigIds; }
        }

        ///<summary>Check if a particular key is a designated revoker (as defined in RFC 4880)</summary>
        ///<param name="key">The key information for the key to check</param>
        ///<returns>true if the key is a designated revoker for this key (or subkey of it)</returns>
        public bool IsDesignatedRevoker(KeyPairInformation key)
        {
            PgpConversionHelper.CreateList();
            foreach (PgpPublicKey pubKey in publicKeyRing.GetPublicKeys())
            {
                // Only direct-key signatures are searched. A revocation-key subpacket found in any
                // other signature type is not counted.
                foreach (PgpSignature signature in pubKey.GetSignaturesOfType(PgpSignature.DirectKey))
                {
                    foreach (SignatureSubpacket p in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey))
                    {
                        // The first two bytes of the subpacket data are skipped and the rest is
                        // compared as the revoker's fingerprint. Data shorter than two bytes makes
                        // the array length negative, and the constructor throws.
                        byte[] revokerFingerprint = new byte[p.GetData().Length - 2];
                        Array.Copy(p.GetData(), 2, revokerFingerprint, 0, p.GetData().Length - 2);
                        // The match is against the master key fingerprint of the candidate ring
                        // only. A candidate whose revoking key is one of its subkeys will not
                        // match.
                        if (PgpConversionHelper.ArraysEqual<byte>(revokerFingerprint, key.publicKeyRing.GetPublicKey().GetFingerprint()))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        ///<summary>Holds the Public Key being represented</summary>
        public PgpPublicKeyRing PublicRing
        {
            get { return publicKeyRing; }
            // Every derived field is recomputed from the ring's master key. Assigning null throws
            // because GetPublicKey is called on it.
            set
            {
                publicKeyRing = value;
                PgpPublicKey mainKey = publicKeyRing.GetPublicKey();
                keyID = mainKey.KeyId;
                keyIDHex = KeyIdToHex(mainKey.KeyId);
                keyIDLongHex = KeyIdToLongHex(mainKey.KeyId);
                // The fingerprint is stored as lowercase hex text, two characters per byte.
                fingerprint = PgpConversionHelper.DecodeUtf8Bytes(Hex.Encode(mainKey.GetFingerprint()));
                IList userIDs = PgpConversionHelper.CreateList();
                foreach (string id in mainKey.GetUserIds())
                {
                    userIDs.Add(id);
                }
                this.userIDs = PgpConversionHelper.ToTypedArray<string>(userIDs);
                createdAt = mainKey.CreationTime;
                keySize = mainKey.BitStrength;
                algorithm = KeyStore.GetAlgorithmName(mainKey.Algorithm);
                algorithmType = KeyStore.GetKeyAlgorithm(mainKey.Algorithm);
                days = GetValidDays(mainKey);
                seconds = GetValidSeconds(mainKey);
                version = mainKey.Version;
                revoked = mainKey.IsRevoked();
                encryptionKey = mainKey.IsEncryptionKey;
                signingKey = IsUsableForSigning(mainKey);
                // The list is cleared so that reassigning the ring replaces its subkeys rather
                // than appending to them. The master key is skipped because its data lives in this
                // object's own fields.
                publicSubKeys.Clear();
                foreach (PgpPublicKey subPubKey in publicKeyRing.GetPublicKeys())
                {
                    if (subPubKey.IsMasterKey)
                    {
                        continue;
                    }
                    SubKey s = new SubKey(subPubKey);
                    publicSubKeys.Add(s);
                }
                // The preference and signer readers go through PublicRing, so they must run after
                // publicKeyRing is assigned above.
                ReadPreferredCompressions();
                ReadPreferredCiphers();
                ReadPreferredHashes();
                ReadSignerKeyIds();
            }
        }

        ///<summary>Determine the number of days of validity of a PGP public key</summary>
        ///<param name="a">A public key</param>
        ///<returns>The number of days the key is valid (from the date of creation)</returns>
        internal static int GetValidDays(PgpPublicKey a)
        {
            // The day count is the whole number of days in the seconds value, truncated. For
            // example, 90000 seconds gives 1 day, and 86399 seconds gives 0 days.
            if (a.Version > 3)
            {
                return (int)(GetValidSeconds(a) / 86400L);
            }
            return a.ValidDays;
        }

        ///<summary>Determine the amount of seconds of validity of a PGP public key</summary>
        ///<param name="a">A public key</param>
        ///<returns>The amount of seconds the key is valid (from the date of creation)</returns>
        internal static long GetValidSeconds(PgpPublicKey a)
        {
            // For version 4 and later, the validity comes from key-expiration subpackets in
            // signatures. Version 3 keys carry a day count in the key itself.
            if (a.Version > 3)
            {
                // A master key takes the largest expiration across all certification types. A
                // subkey takes the largest expiration from its subkey-binding signatures.
                if (a.IsMasterKey)
                {
                    long b = -1;
                    for (int d = 0; d != certificationTypes.Length; d++)
                    {
                        long c = GetLatestExpirationTime(a, true, certificationTypes[d]);
                        if (c > b)
                        {
                            b = c;
                        }
                    }
                    // A negative value means no matching signature carried an expiration. That
                    // case falls through to 0, which IsValidForever reads as "never expires".
                    if (b >= 0L)
                    {
                        return b;
                    }
                }
                else
                {
                    long c = GetLatestExpirationTime(a, false, PgpSignature.SubkeyBinding);
                    if (c >= 0)
                    {
                        return c;
                    }
                }
                return 0L;
            }
            // The version 3 day count is scaled to seconds using long arithmetic, so it cannot
            // overflow int. For example, 365 days gives 365 * 86400 = 31536000 seconds.
            return a.ValidDays * 24L * 60L * 60L;
        }

        /// <summary>
        /// Returns the largest key-expiration time, in seconds after creation, found in signatures
        /// of type e on key a. Returns -1 when none is found. When b is true, only self-signatures
        /// (those issued by a itself) are considered.
        /// </summary>
        internal static long GetLatestExpirationTime(PgpPublicKey a, bool b, int e)
        {
            long d = -1;
            foreach (PgpSignature k in a.GetSignaturesOfType(e))
            {
                if (b && k.KeyId != a.KeyId)
                {
                    continue;
                }
                PgpSignatureSubpacketVector g = k.GetHashedSubPackets();
                // Signatures without hashed subpackets are skipped. Unhashed data is never used
                // for expiration.
                if (g != null)
                {
                    long h = g.GetKeyExpirationTime();
                    if (d < h)
                    {
                        d = h;
                    }
                }
            }
            // An expiration of 0 from a signature is kept as 0 and is not turned into -1.
            if (d >= 0)
            {
                return d;
            }
            return -1;
        }

        /// <summary>
        /// Returns true when the key's algorithm can sign and, if a signature carries key flags,
        /// those flags allow signing.
        /// </summary>
        private static bool IsUsableForSigning(PgpPublicKey key)
        {
            switch (key.Algorithm)
            {
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                case PublicKeyAlgorithmTag.ECDH:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return false;
            }
            foreach (PgpSignature sig in key.GetSignatures())
            {
                PgpSignatureSubpacketVector v = sig.GetHashedSubPackets();
                if (v != null && v.HasSubpacket(SignatureSubpacketTag.KeyFlags))
                {
                    return (v.GetKeyFlags() & PgpKeyFlags.CanSign) != 0;
                }
            }
            return true;
        }

        ///<summary>Get the signing keys information (just ids of the keys that have signed this key)</summary>
        private void ReadSignerKeyIds()
        {
            // Signer IDs come from default, positive and casual certifications on every key in the
            // ring. Self-signatures are excluded by comparing the issuer with the signed key.
            IList a = PgpConversionHelper.CreateList();
            foreach (PgpPublicKey b in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature d in b.GetSignaturesOfType(PgpSignature.DefaultCertification))
                {
                    if (d.KeyId != b.KeyId)
                    {
                        a.Add(d);
                    }
                }
                foreach (PgpSignature h in b.GetSignaturesOfType(PgpSignature.PositiveCertification))
                {
                    if (h.KeyId != b.KeyId)
                    {
                        a.Add(h);
                    }
                }
                foreach (PgpSignature j in b.GetSignaturesOfType(PgpSignature.CasualCertification))
                {
                    if (j.KeyId != b.KeyId)
                    {
                        a.Add(j);
                    }
                }
            }
            // Duplicates are kept. A signer that certified two user IDs, or signed with two
            // certification types, appears more than once.
            sigIds = new long[a.Count];
            for (int i = 0; i < a.Count; i++)
            {
                sigIds[i] = ((PgpSignature)a[i]).KeyId;
            }
        }

        ///<summary>Returns true if the key ENAPSULATES an Encryption Key (Sub or Main key)</summary>
        public bool EncryptionKey
        {
            get { return encryptionKey; }
        }

        ///<summary>Returns true if the key ENAPSULATES a Signing Key (Sub or Main key)</summary>
        public bool SigningKey
        {
            get { return signingKey; }
        }

        ///<summary>Returns true if the key has been revoked</summary>
        public bool Revoked
        {
            get { return revoked; }
        }

        ///<summary>Returns true of there is a Private Key present</summary>
        public bool HasPrivateKey
        {
            get { return secretKeyRing != null; }
        }

        ///<summary>Holds the private (secret) key</summary>
        public PgpSecretKeyRing PrivateRing
        {
            get { return secretKeyRing; }
            set
            {
                secretKeyRing = value;
                // A null ring means there is no private key. HasPrivateKey then returns false, and
                // the private export methods throw.
                if (value == null)
                {
                    return;
                }
                // Subkey info is built from each secret key's public part, so no password is
                // needed here.
                foreach (PgpSecretKey subKey in secretKeyRing.GetSecretKeys())
                {
                    if (subKey.IsMasterKey)
                    {
                        continue;
                    }
                    SubKey sub = new SubKey(subKey.PublicKey);
                    privateSubKeys.Add(sub);
                }
            }
        }

        ///<summary>Public PUB subkeys (no Public key's data is included)</summary>
        public SubKey[] PublicSubKeys
        {
            get { return PgpConversionHelper.ToTypedArray<SubKey>(publicSubKeys); }
        }

        ///<summary>Private SEC subkeys (no Public key's data is included)</summary>
        public SubKey[] PrivateSubKeys
        {
            get { return PgpConversionHelper.ToTypedArray<SubKey>(privateSubKeys); }
        }

        ///<summary>The 8-byte Key ID of this Key</summary>
        public long KeyId
        {
            get { return keyID; }
        }

        ///<summary>A 8 characters long HEX representation of the 8-byte Key ID (big endian) (This string can be used to search the Keys database)</summary>
        public string KeyIdHex
        {
            get { return keyIDHex; }
        }

        ///<summary>A HEX representation of the 8-byte Key ID (big endian) (DOES NOT involve chopping the ID)</summary>
        public string KeyIdLongHex
        {
            get { return keyIDLongHex; }
        }

        ///<summary>The Fingerprint of the Public key encapsulated</summary>
        public string Fingerprint
        {
            get { return fingerprint; }
        }

        ///<summary>The User ID's of the public key.</summary>
        public string[] UserIds
        {
            get { return userIDs; }
        }

        ///<summary>Get the first User ID for this key</summary>
        public string UserId
        {
            get
            {
                if (userIDs.Length > 0)
                {
                    return userIDs[0];
                }
                return string.Empty;
            }
        }

        ///<summary>Key size (number of bits)</summary>
        public int KeySize
        {
            get { return keySize; }
        }

        ///<summary>The Public key algorithm type (contains info if the key is ElGamal, DSA, RSA etc.)</summary>
        public string Algorithm
        {
            get { return algorithm; }
        }

        ///<summary>The Key algorithmType (f.ex on key generation)</summary>
        public KeyAlgorithm AlgorithmType
        {
            get { return algorithmType; }
        }

        ///<summary>Returns the time, when the key was created</summary>
        public DateTime CreationTime
        {
            get { return createdAt; }
        }

        ///<summary>Returns the time, when the key expires (validity period is set in the PGP key itself)</summary>
        public DateTime ExpirationTime
        {
            get
            {
                // The test uses days while the result adds seconds. A validity shorter than 86400
                // seconds truncates to 0 days and so reports DateTime.MaxValue. For example, 90000
                // seconds gives created + 25 hours.
                if (days > 0)
                {
                    return createdAt.AddSeconds(seconds);
                }
                return DateTime.MaxValue; //never expires
            }
        }

        ///<summary>Returns the number of days of validity of the key</summary>
        public int ValidDays
        {
            get { return days; }
        }

        ///<summary>Returns the number of seconds of validity of the key</summary>
        public long ValidSeconds
        {
            get { return seconds; }
        }

        ///<summary>Returns true if the key is set to never expire</summary>
        public bool IsValidForever
        {
            // Zero seconds means no expiration was found, so the key never expires.
            get { return seconds == 0; }
        }

        ///<summary>Returns true if the key is NOT expired now (now means the moment when the method is called)</summary>
        public virtual bool IsValidNow
        {
            get { return !IsExpired; }
        }

        ///<summary>Returns true if the key is a legacy key of version 3</summary>
        public bool IsLegacyRSAKey
        {
            get { return publicKeyRing.GetPublicKey().Version == 3; }
        }

        ///<summary>Export the Public Key to file</summary>
        ///<param name="fileName">The output (destination) file</param>
        ///<param name="asciiArmored">If true the key will be exported in ASCII armored style</param>
        public void ExportPublicKey(string fileName, bool asciiArmored)
        {
            KeyStore.ExportKeyRing(PublicRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        ///<summary>Export the Private Key.</summary>
        ///<param name="fileName">The output(destination) file</param>
        ///<param name="asciiArmored">If true the key will be exported in ASCII armored style</param>
        public void ExportPrivateKey(string fileName, bool asciiArmored)
        {
            // Checked up front so that a missing private ring raises a library exception instead
            // of a null reference inside the export.
            if (!HasPrivateKey)
            {
                throw new Exceptions.WrongPrivateKeyException(StringTable.GetString(1487039007));
            }
            KeyStore.ExportKeyRing(PrivateRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        ///<summary>Export the Public Key.</summary>
        ///<param name="toStream">The output stream</param>
        ///<param name="asciiArmored">If true the key will be exported in ASCII armored style</param>
        public void ExportPublicKey(Stream toStream, bool asciiArmored)
        {
            KeyStore.ExportKeyRing(PublicRing, toStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        ///<summary>Export the private key and its corresponding public key in PKCS12 (x509) format</summary>
        ///<param name="privateKeyPassword">The password of the private key. Needed to get the private key.</param>
        ///<param name="toStream">output data stream</param>
        ///<param name="pkcs12StorePassword">The password that the PKCS12 store will be protected with</param>
        public void ExportX509Pkcs12Store(string privateKeyPassword, Stream toStream, string pkcs12StorePassword)
        {
            PublicRing.GetPublicKey().GetSignatures();
            // Only RSA keys can be exported. Other algorithms fail this cast with
            // InvalidCastException, and a wrong password fails during extraction.
            RsaPrivateCrtKeyParameters newPrivateKey = (RsaPrivateCrtKeyParameters)(secretKeyRing.GetSecretKey().ExtractPrivateKey(privateKeyPassword.ToCharArray())).Key;
            // The certificate is self-signed for the key's first user id and its validity period.
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            Org.BouncyCastle.Asn1.X509.X509Name subject = new Org.BouncyCastle.Asn1.X509.X509Name(new[] { Org.BouncyCastle.Asn1.X509.X509Name.CN }, new[] { UserId });
            certGen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(KeyId).Abs());
            certGen.SetIssuerDN(subject);
            certGen.SetSubjectDN(subject);
            certGen.SetNotBefore(CreationTime);
            certGen.SetNotAfter(IsValidForever ? new DateTime(9999, 12, 31) : ExpirationTime);
            certGen.SetPublicKey(PublicRing.GetPublicKey().GetKey());
            X509Certificate cert = certGen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", newPrivateKey));
            X509CertificateEntry certEntry = new X509CertificateEntry(cert);
            Pkcs12Store store = new Pkcs12Store();
            store.SetKeyEntry(StringTable.GetString(1487039062), new AsymmetricKeyEntry(newPrivateKey), new X509CertificateEntry[] { certEntry });
            store.Save(toStream, pkcs12StorePassword.ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
        }

        ///<summary>Export the private key</summary>
        ///<param name="toStream">output stream</param>
        ///<param name="asciiArmored">if true the output will be ASCII armored</param>
        public void ExportPrivateKey(Stream toStream, bool asciiArmored)
        {
            if (!HasPrivateKey)
            {
                throw new Exceptions.WrongPrivateKeyException(StringTable.GetString(1487039007));
            }
            KeyStore.ExportKeyRing(PrivateRing, toStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        ///<summary>Export the public key content as Bytes array.</summary>
        public byte[] ExportPublicKeyAsBytes()
        {
            return PublicRing.GetEncoded();
        }

        ///<summary>Export the public key content as System.IO.Stream object.</summary>
        public Stream ExportPublicKeyAsStream()
        {
            return new MemoryStream(PublicRing.GetEncoded());
        }

        ///<summary>Export the public key content as String. The data inside the string is armored.</summary>
        public string ExportPublicKeyAsString()
        {
            MemoryStream publicStream = new MemoryStream();
            ExportPublicKey(publicStream, true);
            return PgpConversionHelper.MemoryStreamToString(publicStream);
        }

        ///<summary>Export the private key content as Bytes array. (unarmored)</summary>
        public byte[] ExportPrivateKeyBytes()
        {
            if (!HasPrivateKey)
            {
                throw new Exceptions.WrongPrivateKeyException(StringTable.GetString(1487039007));
            }
            return PrivateRing.GetEncoded();
        }

        ///<summary>Export the private key content as System.IO.Stream object. (unarmored)</summary>
        public Stream ExportPrivateKeyStream()
        {
            if (!HasPrivateKey)
            {
                throw new Exceptions.WrongPrivateKeyException(StringTable.GetString(1487039007));
            }
            return new MemoryStream(PrivateRing.GetEncoded());
        }

        ///<summary>Export the private key content as String. The data inside the string is armored</summary>
        public string ExportPrivateKeyAsString()
        {
            if (!HasPrivateKey)
            {
                throw new Exceptions.WrongPrivateKeyException(StringTable.GetString(1487039007));
            }
            MemoryStream privateStream = new MemoryStream();
            ExportPrivateKey(privateStream, true);
            return PgpConversionHelper.MemoryStreamToString(privateStream);
        }

        ///<summary>Exports a Public/Private key pair to a single file</summary>
        ///<param name="outputFileName">The full name of the destination file</param>
        ///<param name="asciiArmored">Switch ASCII armoring off or on</param>
        public void ExportKeyPair(string outputFileName, bool asciiArmored)
        {
            // The file is created or overwritten, and it is closed even if encoding throws.
            using (Stream outStream = File.Create(outputFileName))
            {
                ExportKeyPair(outStream, asciiArmored);
            }
        }

        ///<summary>Exports a key pair as an ASCII-armored string</summary>
        public string ExportKeyPairAsString()
        {
            MemoryStream outStream = new MemoryStream();
            ExportKeyPair(outStream, true);
            return PgpConversionHelper.MemoryStreamToString(outStream);
        }

        ///<summary>Export a key pair (public and private) to stream and return it</summary>
        ///<param name="asciiArmored">Export the key pair in ASCII -armored format? (true -> export in ASCII format)</param>
        ///<returns>The stream of data</returns>
        public Stream ExportKeyPairAsStream(bool asciiArmored)
        {
            MemoryStream outStream = new MemoryStream();
            ExportKeyPair(outStream, asciiArmored);
            // The stream is rewound so that callers read the key data from the start.
            outStream.Position = 0;
            return outStream;
        }

        ///<summary>Writes the necessary data to export the public key and the private key (if it exists)</summary>
        ///<param name="outStream">The output stream to write in</param>
        ///<param name="asciiArmored">Set the output style - ASCII or not</param>
        public void ExportKeyPair(Stream outStream, bool asciiArmored)
        {
            // Writing order is secret ring first, then public ring. With armoring on, each ring
            // gets its own armor block and headers.
            if (secretKeyRing != null)
            {
                if (asciiArmored)
                {
                    Stream outputStream = new ArmoredOutputStream(outStream);
                    try
                    {
                        KeyStore.WriteArmorHeaders(outputStream, asciiVersionHeader, asciiCommentHeader);
                        secretKeyRing.Encode(outputStream);
                    }
                    finally
                    {
                        // Disposing the armored wrapper ends that armor block before the next one
                        // starts on the same stream.
                        outputStream.Dispose();
                    }
                }
                else
                {
                    secretKeyRing.Encode(outStream);
                }
            }
            if (asciiArmored)
            {
                Stream outputStream = new ArmoredOutputStream(outStream);
                try
                {
                    KeyStore.WriteArmorHeaders(outputStream, asciiVersionHeader, asciiCommentHeader);
                    publicKeyRing.Encode(outputStream);
                }
                finally
                {
                    outputStream.Dispose();
                }
            }
            else
            {
                publicKeyRing.Encode(outStream);
            }
        }

        ///<summary>Test the correctness of the password of the key</summary>
        ///<param name="password">The password to test</param>
        ///<returns>True if the password is correct</returns>
        public bool CheckPassword(string password)
        {
            // Without a private ring there is nothing to test, so this throws instead of returning
            // false.
            if (!HasPrivateKey)
            {
                throw new Exceptions.WrongPrivateKeyException(StringTable.GetString(1487039074));
            }
            // A null password is treated as the empty string.
            if (password == null)
            {
                password = string.Empty;
            }
            try
            {
                // The master secret key is the only one tested. A wrong password shows up as
                // PgpException and returns false; any other exception propagates.
                secretKeyRing.GetSecretKey().ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException)
            {
                return false;
            }
            return true;
        }

        ///<summary>Returns true if the key is expired (the creation day extended with the number of days of validity is earlier than now)</summary>
        public bool IsExpired
        {
            get
            {
                // Expiry here is measured in whole days from creation and ignores the leftover
                // seconds. With 90000 seconds of validity, the key counts as expired after created
                // + 24 hours, while ExpirationTime reports created + 25 hours.
                if (days > 0)
                {
                    // createdAt is compared directly against local DateTime.Now. The same instant
                    // compared exactly counts as not expired.
                    if (DateTime.Compare(createdAt.AddDays(days), DateTime.Now) < 0)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }

        ///<summary>Returns true if the key is expired on a particular date</summary>
        ///<param name="date">The date to test expiration status</param>
        ///<returns>True if the key will be expired per the date specified</returns>
        public bool IsExpiredOnDate(DateTime date)
        {
            if (days > 0)
            {
                // The key counts as expired only when date is strictly after creation plus the
                // whole valid days.
                if (DateTime.Compare(createdAt.AddDays(days), date) < 0)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        ///<summary>Returns the Trust Level of the Public Key (if it has trust information)</summary>
        public TrustLevel Trust
        {
            get
            {
                byte[] trustLevel = publicKeyRing.GetPublicKey().GetTrustData();
                if (trustLevel != null)
                {
                    byte trust = trustLevel[0];
                    // Only the first trust byte is read. Values 0-59 map to Unknown, 60-119 to
                    // Marginal, 120-254 to Trusted, and 255 to Ultimate. A key with no trust data
                    // is Unknown.
                    if (trust < 60)
                    {
                        return TrustLevel.Unknown;
                    }
                    if (trust < 120)
                    {
                        return TrustLevel.Marginal;
                    }
                    if (trust < 255)
                    {
                        return TrustLevel.Trusted;
                    }
                    return TrustLevel.Ultimate;
                }
                return TrustLevel.Unknown;
            }
        }

        ///<summary>Returns an array of bytes with the image data (from the JPEG picture stored in the Public key container)</summary>
        ///<param name="imageId">The id of the JPEG image (starts from zero, which is the first image)</param>
        ///<returns>An array of bytes which hold the image data</returns>
        public byte[] GetJpegImageData(int imageId)
        {
            PgpPublicKey p = publicKeyRing.GetPublicKey();
            int count = 0;
            // Image indexes count only user attributes that hold an image. Attributes without an
            // image do not use up an index.
            foreach (PgpUserAttributeSubpacketVector attributes in p.GetUserAttributes())
            {
                if (attributes.GetImageAttribute() != null)
                {
                    if (imageId == count)
                    {
                        return attributes.GetImageAttribute().GetImageData();
                    }
                    count++;
                }
            }
            // Thrown for a negative imageId or for one at or beyond GetJpegImagesCount().
            throw new IndexOutOfRangeException(StringTable.GetString(1487039122));
        }

        ///<summary>Returns the number of stored JPEG images in the public key ring</summary>
        ///<returns>An integer with the count of the Images</returns>
        public int GetJpegImagesCount()
        {
            PgpPublicKey p = publicKeyRing.GetPublicKey();
            int count = 0;
            foreach (PgpUserAttributeSubpacketVector attributes in p.GetUserAttributes())
            {
                if (attributes.GetImageAttribute() != null)
                {
                    count++;
                }
            }
            return count;
        }

        ///<summary>Gets the fingerprint of the Message Recepient (if there are many ADKs the fingerprint corresponding to the i-th one will be returned)</summary>
        public string GetAdkKeyFingerprint(int adkIndex)
        {
            byte[] data;
            int counter = 0;
            PgpPublicKeyRing pubKeyRing = this.publicKeyRing;
            PgpPublicKey masterPubKey = pubKeyRing.GetPublicKey();
            // Signatures on every key in the ring are searched, subkeys included, but only those
            // issued by the master key qualify.
            foreach (PgpPublicKey subPubKey in pubKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in subPubKey.GetSignatures())
                {
                    PgpSignatureSubpacketVector subPackets = sig.GetHashedSubPackets();
                    if (subPackets != null)
                    {
                        // Data is indexed at positions 0 and 1 without a length check. A subpacket
                        // shorter than two bytes throws IndexOutOfRangeException before the issuer
                        // test can short-circuit only when the issuer matches.
                        foreach (SignatureSubpacket subPacket in subPackets.GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            data = subPacket.GetData();
                            // Only subpackets issued by the master key whose first two bytes match
                            // these values are counted. The remaining bytes are returned as the
                            // fingerprint in hex. The counting must match GetAdkKeysCount so that
                            // indexes 0 to count-1 stay valid.
                            if (((sig.KeyId == masterPubKey.KeyId) && (data[0] == 0x80)) && (data[1] == 0x11))
                            {
                                if (counter == adkIndex)
                                {
                                    byte[] fingerprint = new byte[data.Length - 2];
                                    Array.Copy(data, 2, fingerprint, 0, data.Length - 2);
                                    return PgpConversionHelper.DecodeUtf8Bytes(Hex.Encode(fingerprint));
                                }
                                counter += 1;
                            }
                        }
                    }
                }
            }
            // Reached when adkIndex is negative or is at least the number of matching subpackets.
            throw new IndexOutOfRangeException(StringTable.GetString(1487039199));
        }

        ///<summary>Gets the count of Message Recepient fingerprints (ADKs)</summary>
        public int GetAdkKeysCount()
        {
            int counter = 0;
            PgpPublicKeyRing pubKeyRing = this.publicKeyRing;
            PgpPublicKey masterPubKey = pubKeyRing.GetPublicKey();
            foreach (PgpPublicKey subPubKey in pubKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in subPubKey.GetSignatures())
                {
                    PgpSignatureSubpacketVector subPackets = sig.GetHashedSubPackets();
                    if (subPackets != null)
                    {
                        foreach (SignatureSubpacket subPacket in subPackets.GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] data = subPacket.GetData();
                            if (((sig.KeyId == masterPubKey.KeyId) && (data[0] == 0x80)) && (data[1] == 0x11))
                            {
                                counter++;
                            }
                        }
                    }
                }
            }
            return counter;
        }

        ///<summary>Collects the data from hashed sub packets, collecting Preferred Ciphers in the Key.</summary>
        private void ReadPreferredCiphers()
        {
            // Every signature on the master key that carries the subpacket overwrites the array,
            // so the last such signature wins. With none, the empty array from the field
            // initializer is kept.
            foreach (PgpSignature sig in this.PublicRing.GetPublicKey().GetSignatures())
            {
                if ((sig.GetHashedSubPackets() != null) && (sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null))
                {
                    int[] _preferedSymmetric = sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                    this.ciphers = new CypherAlgorithm[_preferedSymmetric.Length];
                    for (int i = 0; i < _preferedSymmetric.Length; ++i)
                    {
                        this.ciphers[i] = this.ToCypherAlgorithm(_preferedSymmetric[i]);
                    }
                }
            }
        }

        ///<summary>Collects the data from hashed sub packets, collecting Preferred Compression in the Key.</summary>
        private void ReadPreferredCompressions()
        {
            // As with ciphers, the last signature that carries preferred compressions decides the
            // whole array.
            foreach (PgpSignature sig in this.PublicRing.GetPublicKey().GetSignatures())
            {
                if ((sig.GetHashedSubPackets() != null) && (sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null))
                {
                    int[] _preferedCompression = sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    this.compressions = new CompressionAlgorithm[_preferedCompression.Length];
                    for (int i = 0; i < _preferedCompression.Length; ++i)
                    {
                        this.compressions[i] = this.ToCompressionAlgorithm(_preferedCompression[i]);
                    }
                }
            }
        }

        ///<summary>Collects the data from hashed sub packets, collecting Preferred Hash algorithms in the Key.</summary>
        private void ReadPreferredHashes()
        {
            // As with ciphers, the last signature that carries preferred hashes decides the whole
            // array.
            foreach (PgpSignature sig in this.PublicRing.GetPublicKey().GetSignatures())
            {
                if ((sig.GetHashedSubPackets() != null) && (sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null))
                {
                    int[] _preferedHash = sig.GetHashedSubPackets().GetPreferredHashAlgorithms();
                    this.hashes = new HashAlgorithm[_preferedHash.Length];
                    for (int i = 0; i < _preferedHash.Length; ++i)
                    {
                        this.hashes[i] = ToHashAlgorithm(_preferedHash[i]);
                    }
                }
            }
        }

        ///<summary>Hide the BC SymmetricKeyAlgorithmTag values from the client (don't use those in end-user programs)</summary>
        ///<param name="alg">The int value of SymmetricKeyAlgorithmTag</param>
        private CypherAlgorithm ToCypherAlgorithm(int alg)
        {
            // Values not defined in the BouncyCastle enum map to CAST5, as does any defined tag
            // with no case below. The output always has one entry per input value.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), alg))
            {
                return CypherAlgorithm.CAST5;
            }
            SymmetricKeyAlgorithmTag c = (SymmetricKeyAlgorithmTag)alg;
            switch (c)
            {
                case SymmetricKeyAlgorithmTag.Aes128: return CypherAlgorithm.AES_128;
                case SymmetricKeyAlgorithmTag.Aes192: return CypherAlgorithm.AES_192;
                case SymmetricKeyAlgorithmTag.Aes256: return CypherAlgorithm.AES_256;
                case SymmetricKeyAlgorithmTag.Blowfish: return CypherAlgorithm.BLOWFISH;
                case SymmetricKeyAlgorithmTag.TripleDes: return CypherAlgorithm.TRIPLE_DES;
                case SymmetricKeyAlgorithmTag.Twofish: return CypherAlgorithm.TWOFISH;
                case SymmetricKeyAlgorithmTag.Safer: return CypherAlgorithm.SAFER;
                case SymmetricKeyAlgorithmTag.Cast5: return CypherAlgorithm.CAST5;
                case SymmetricKeyAlgorithmTag.Des: return CypherAlgorithm.DES;
                case SymmetricKeyAlgorithmTag.Idea: return CypherAlgorithm.IDEA;
                default: return CypherAlgorithm.CAST5;
            }
        }

        ///<summary>Hide the BC CompressionAlgorithmTag values from the client (don't use those in end-user programs)</summary>
        ///<param name="alg">The int value of CompressionAlgorithmTag</param>
        private CompressionAlgorithm ToCompressionAlgorithm(int alg)
        {
            // Undefined or unlisted compression tags map to ZIP.
            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), alg))
            {
                return CompressionAlgorithm.ZIP;
            }
            CompressionAlgorithmTag c = (CompressionAlgorithmTag)alg;
            switch (c)
            {
                case CompressionAlgorithmTag.BZip2: return CompressionAlgorithm.BZIP2;
                case CompressionAlgorithmTag.Zip: return CompressionAlgorithm.ZIP;
                case CompressionAlgorithmTag.ZLib: return CompressionAlgorithm.ZLIB;
                case CompressionAlgorithmTag.Uncompressed: return CompressionAlgorithm.UNCOMPRESSED;
                default: return CompressionAlgorithm.ZIP;
            }
        }

        ///<summary>Hide the BC HashAlgorithmTag values from the client (don't use those in end-user programs)</summary>
        ///<param name="alg">The int value of HashAlgorithmTag</param>
        private HashAlgorithm ToHashAlgorithm(int alg)
        {
            // Undefined or unlisted hash tags map to SHA1.
            if (!Enum.IsDefined(typeof(HashAlgorithmTag), alg))
            {
                return HashAlgorithm.SHA1;
            }
            HashAlgorithmTag a = (HashAlgorithmTag)alg;
            switch (a)
            {
                case HashAlgorithmTag.Sha1: return HashAlgorithm.SHA1;
                case HashAlgorithmTag.Sha224: return HashAlgorithm.SHA224;
                case HashAlgorithmTag.Sha256: return HashAlgorithm.SHA256;
                case HashAlgorithmTag.Sha384: return HashAlgorithm.SHA384;
                case HashAlgorithmTag.Sha512: return HashAlgorithm.SHA512;
                case HashAlgorithmTag.RipeMD160: return HashAlgorithm.RIPEMD160;
                case HashAlgorithmTag.MD5: return HashAlgorithm.MD5;
                case HashAlgorithmTag.MD2: return HashAlgorithm.MD2;
                default: return HashAlgorithm.SHA1;
            }
        }

        ///<summary>Holds information about a subkey of the key</summary>
        public class SubKey
        {
            private bool encryptionKey;
            private bool signingKey;
            private bool revoked;
            private long keyId;
            private string keyIdHex;
            private string keyIdLongHex;
            private string fingerprint;
            private string[] userIds;
            private int keySize;
            private string algorithm;
            private DateTime creationTime;
            private int validDays;
            private long validSeconds;
            private int version;

            public SubKey(PgpPublicKey key)
            {
                keyId = key.KeyId;
                keyIdHex = KeyIdToHex(key.KeyId);
                keyIdLongHex = KeyIdToLongHex(key.KeyId);
                byte[] fp = Hex.Encode(key.GetFingerprint());
                fingerprint = Encoding.UTF8.GetString(fp, 0, fp.Length);
                IList ids = PgpConversionHelper.CreateList();
                foreach (string id in key.GetUserIds())
                {
                    ids.Add(id);
                }
                userIds = PgpConversionHelper.ToTypedArray<string>(ids);
                // Subkey times are converted to UTC. Expiry checks below compare them against
                // local DateTime.Now.
                creationTime = key.CreationTime.ToUniversalTime();
                keySize = key.BitStrength;
                algorithm = KeyStore.GetAlgorithmName(key.Algorithm);
                validDays = KeyPairInformation.GetValidDays(key);
                validSeconds = KeyPairInformation.GetValidSeconds(key);
                version = key.Version;
                revoked = key.IsRevoked();
                encryptionKey = key.IsEncryptionKey;
                // Built from the public key alone, so a subkey from a secret ring carries no
                // secret material.
                signingKey = KeyPairInformation.IsUsableForSigning(key);
            }

            ///<summary>Returns true if the key is an encryption key.</summary>
            public bool EncryptionKey
            {
                get { return encryptionKey; }
            }

            ///<summary>Returns true if the key is a signing key.</summary>
            public bool SigningKey
            {
                get { return signingKey; }
            }

            ///<summary>Returns true if the key has been revoked</summary>
            public bool Revoked
            {
                get { return revoked; }
            }

            ///<summary>An 8-Byte KeyID</summary>
            public long KeyID
            {
                get { return keyId; }
            }

            ///<summary>Key ID Hexadecimal representation (UPPERCASE - big endian) - string of 8 chars</summary>
            public string KeyIDHex
            {
                get { return keyIdHex; }
            }

            ///<summary>Hexadecimal representation of the 8-byte Key ID</summary>
            public string KeyIDLongHex
            {
                get { return keyIdLongHex; }
            }

            ///<summary>Returns the fingerprint of the key</summary>
            public string Fingerprint
            {
                get { return fingerprint; }
            }

            ///<summary>Returns an array strings which hold the UserId's for the Public key</summary>
            public string[] UserIds
            {
                get { return userIds; }
            }

            ///<summary>Gets the first UserId for the Public Key</summary>
            public string UserId
            {
                get
                {
                    if (userIds.Length > 0)
                    {
                        return userIds[0];
                    }
                    return string.Empty;
                }
            }

            ///<summary>Gets the Public key strength (number of bits)</summary>
            public int KeySize
            {
                get { return keySize; }
            }

            ///<summary>Gets the Public key algorithm</summary>
            public string Algorithm
            {
                get { return algorithm; }
            }

            ///<summary>Gets the creation date of the key</summary>
            public DateTime CreationTime
            {
                get { return creationTime; }
            }

            ///<summary>Returns true if the subkey is expired</summary>
            public bool IsExpired
            {
                get
                {
                    // As in the outer class, expiry uses whole valid days while ExpirationTime
                    // uses seconds. Validity shorter than one day reports MaxValue and is never
                    // expired.
                    if (validDays > 0)
                    {
                        if (DateTime.Compare(creationTime.AddDays(validDays), DateTime.Now) < 0)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
            }

            ///<summary>Returns true if the subkey is expired on the date given</summary>
            public bool IsExpiredOnDate(DateTime date)
            {
                if (validDays > 0)
                {
                    if (DateTime.Compare(creationTime.AddDays(validDays), date) < 0)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }

            ///<summary>Returns the time of expiration of the Public key. If the key does not expire the time returned is DateTime.MaxValue</summary>
            public DateTime ExpirationTime
            {
                get
                {
                    if (validDays > 0)
                    {
                        return creationTime.AddSeconds(validSeconds);
                    }
                    return DateTime.MaxValue;
                }
            }

            ///<summary>Returns the number of days (from the creation datetime) that the key will be valid</summary>
            public int ValidDays
            {
                get { return validDays; }
            }

            ///<summary>Returns the number of seconds (from the creation datetime) that the key will be valid</summary>
            public long ValidSeconds
            {
                get { return validSeconds; }
            }

            ///<summary>Returns true if the key is set to never expire</summary>
            public bool IsValidForever
            {
                get { return validSeconds == 0; }
            }

            ///<summary>Returns false if the key has expired</summary>
            public virtual bool IsValidNow
            {
                get { return !IsExpired; }
            }
        }
    }
}
