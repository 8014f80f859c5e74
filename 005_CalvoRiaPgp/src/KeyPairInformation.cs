using System;
using System.Collections;
using System.IO;
using System.Text;

using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BC = Org.BouncyCastle;

using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// This class holds information from key - the key itself, generation time, binded uids, key strength, version, etc. It
    /// also contains "advance" action methods for the key, like export, check password and etc.
    /// </summary>
    public class KeyPairInformation
    {
       

        #region Public members
      
        public string AsciiVersionHeader
        {
            get 
            {
                // The getter adds the constant prefix, but the setter stores the raw value.
                // Assigning the getter's result back would therefore double the prefix. Exports
                // pass the raw field.
                return PGPConstants.HEADER_KEY_VERSION_STRING + asciiVersionHeader; 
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
                // The getter adds the constant prefix, while the setter and the exports use the
                // raw comment text.
                return PGPConstants.HEADER_KEY_COMMENT_STRING + asciiComments;
            }
            set
            {
                asciiComments = value;
            }
        }

        /// <summary>
        /// Returns the key ID as an 8 character upper case hex string.
        /// </summary>
        /// <param name="keyId">the ID of the key.</param>
        /// <returns>key id as user displayable string.</returns>
        /// <see cref="CalvoRia.Pgp.KeyStore.GetPublicKey(string)"/>
        /// <see cref="CalvoRia.Pgp.PGPLib.EncryptFile(string, string, string, bool, bool)"/>
        /// <see cref="CalvoRia.Pgp.PGPLib.Decrypt(string, string, string, string)"/>
        public static string KeyIdToHex(long keyId)
        {
            // The hex string has no leading zeros, so only the low 32 bits are kept when it is
            // long enough. For example, 0x1234ABCD5678EF90 gives "1234ABCD5678EF90", and the
            // result is "5678EF90". A negative id formats as 16 two's-complement digits, so it is
            // cut the same way.
            string value = keyId.ToString("X").ToUpper();
            // Short ids are returned as they are and are not padded. For example, 0x1A2B gives
            // "1A2B", not "00001A2B".
            if (value.Length < 8)
            {
                return value;
            }

            return value.Substring(value.Length - 8);
        }

        public static byte[] FingerprintToBytes(string fingerprint)
        {
            return Hex.Decode(fingerprint);
        }

        /// <summary>
        ///  Preferred compression algorithms for the key.
        /// </summary>
        /// <value>Returns all preferred compressions for the key in priority order.</value>
        public CompressionAlgorithm[] PreferredCompressions
        {
            get { return compressions; }
        }

        /// <summary>
        ///  Preferred encryption algorithms for the key.
        /// </summary>
        /// <value>Returns all preferred encryption algorithms for the key in priority order.</value>
        public CypherAlgorithm[] PreferredCyphers
        {
            get { return ciphers; }
        }

        /// <summary>
        ///  Preferred hash algorithms for the key.
        /// </summary>
        /// <value>Returns all preferred hash algorithms for the key in priority order.</value>
        public HashAlgorithm[] PreferredHashes
        {
            get { return hashes; }
        }

        /// <summary>
        ///  The key IDs that sign this key
        /// </summary>
        /// <value>Returns key IDs that sign this key</value>
        public long[] SignedWithKeyIds
        {
            get { return sigIds; }
        }

        /// <summary>
        /// Checks if the key is a designed revoker for this key (auto-revocation)
        /// </summary>
        /// <param name="key">key to check</param>
        /// <returns>true if it is a designated revoker, false if not </returns>
        public bool IsDesignatedRevoker(KeyPairInformation key) 
        {
            // Looks for revocation-key subpackets in the hashed area of direct-key signatures on
            // every key in the ring, not only on the master key. The first match returns true.
            foreach (PgpPublicKey pk in this.keyPairPub.GetPublicKeys()) 
            {
                foreach (PgpSignature sig in pk.GetSignaturesOfType(PgpSignature.DirectKey)) 
                {
                    foreach (SignatureSubpacket p in 
                        sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.RevocationKey)) 
                    {
                        // The fingerprint of the candidate starts at offset 2 of the subpacket
                        // data. A subpacket shorter than two bytes gives a negative length here,
                        // and the array allocation throws.
                        byte[] rec = new byte[p.GetData().Length - 2];
                        Array.Copy(p.GetData(), 2, rec, 0, p.GetData().Length - 2); //first byte is signature type;
                                                                                    // second byte is algorithm
                        if (PgpHelper.InByteArray(rec, key.keyPairPub.GetPublicKey().GetFingerprint())) 
                        {
                            return true;
                        }
                    }

                }
            }
            return false;
        }


        /// <summary>
        /// PGP public key information.
        /// </summary>
        /// <value>Returns the public key from the pair.</value>
        public PgpPublicKeyRing PublicRing
        {
            get { return keyPairPub; }
            set
            {
                // The ring must be stored before the helpers below run, because they read
                // PublicRing.
                keyPairPub = value;
                PgpPublicKey publicKey = keyPairPub.GetPublicKey();
                this.keyID = publicKey.KeyId;
                this.keyIDHex = KeyIdToHex(publicKey.KeyId);
                // Hex.Encode produces lower-case hex, so the fingerprint is lower case while
                // KeyIdHex is upper case.
                this.fingerprint = PgpHelper.BytesToString(Hex.Encode(publicKey.GetFingerprint()));

                IList list = PgpHelper.CreateArrayList();
                foreach (String uid in publicKey.GetUserIds())
                {
                    list.Add(uid);
                }
                // An empty user-id list yields an empty array, never null, which UserId relies on.
                this.userIDs = PgpHelper.ListToArray<string>(list);
                this.createdAt = publicKey.CreationTime;
                this.keySize = publicKey.BitStrength;
                this.algorithm = KeyStore.GetAlgorithmName(publicKey.Algorithm);
                this.algorithmType = KeyStore.GetKeyAlgorithm(publicKey.Algorithm);

                // Days is derived from seconds for v4 keys, so both fields come from the same
                // expiration data.
                this.days = GetValidDays(publicKey);
                this.seconds = GetValidSeconds(publicKey);
                this.version = publicKey.Version;

                this.revoked = publicKey.IsRevoked();
                this.encryptionKey = publicKey.IsEncryptionKey;
                this.signingKey = PGPLib.IsUsableEncryptionKey(publicKey);
                // Clears the public subkey list so that assigning another ring does not mix in
                // subkeys of the previous one.
                this.m_PgpSubKeys.Clear();

                foreach (PgpPublicKey subkey in keyPairPub.GetPublicKeys())
                {
                    // The master key itself is exposed through the properties of this object, so
                    // only subkeys are listed.
                    if (!subkey.IsMasterKey)
                    {
                        SubKey subKeyInformation = new SubKey(subkey);
                        m_PgpSubKeys.Add(subKeyInformation);
                    }
                }

                GetSignedWithKeyIds();
                // Each of these scans the master key signatures and overwrites its array whenever
                // a signature carries that preference. The last such signature in ring order
                // decides.
                this.InitializeCompressionInformation();
                this.InitializeHashInformation();
                this.InitializeKeySignatures();
            }
        }

        internal static int GetValidDays(PgpPublicKey publicKey)
        {
            if (publicKey.Version > 3)
            {

                // Integer division truncates to whole days. For example, 31536000 seconds gives
                // 365 days, and 90000 seconds gives 1 day. A validity under 86400 seconds gives 0
                // days.
                return (int)(GetValidSeconds(publicKey) / (24 * 60 * 60));


            }
            else
            {
                return publicKey.ValidDays;
            }
        }

        internal static long GetValidSeconds(PgpPublicKey publicKey)
        {
            if (publicKey.Version > 3)
            {

                // A master key takes its expiry only from self-signed certifications. It keeps the
                // largest value found across all the certification types in
                // KeyExpirationSignaturesTypes.
                if (publicKey.IsMasterKey)
                {
                    // -1 means "no self-signature with an expiry found yet", so a real value of 0
                    // still replaces it.
                    long days = -1;
                    for (int i = 0; i != KeyExpirationSignaturesTypes.Length; i++)
                    {
                        long seconds = GetKeyExpirationTime(publicKey, true, KeyExpirationSignaturesTypes[i]);
                        if (seconds > days)
                        {
                            days = seconds;
                        }
                    }

                    // When nothing is found the method falls through to return 0, which the rest
                    // of the class treats as "never expires".
                    if (days >= 0)
                    {
                        return days;
                    }
                }
                else
                {
                    // A subkey reads its expiry only from subkey binding signatures. These are
                    // made by the master key, so the signer is not checked against the subkey id.
                    long days = GetKeyExpirationTime(publicKey, false, PgpSignature.SubkeyBinding);
                    if (days >= 0)
                    {
                        return days;
                    }
                }
                // 0 is the "no expiration" value that IsValidForever tests for.
                return 0;
            }
            else
            {
                // Version 3 keys store validity in days. For example, 30 days is 30 * 86400 =
                // 2592000 seconds. The long literals keep the product in 64 bits.
                return publicKey.ValidDays * 24L * 60L * 60L; // convert to seconds
            }
        }



        internal static long GetKeyExpirationTime(PgpPublicKey publicKey, bool onlyForThisKey, int type)
        {
            // -1 is kept when the key has no signature of this type, or when every matching
            // signature lacks hashed subpackets.
            long result = -1;
            foreach (PgpSignature sig in publicKey.GetSignaturesOfType(type))
            {
                // When onlyForThisKey is true, signatures made by other keys are ignored, so a
                // third-party certification cannot change the expiry.
                if (onlyForThisKey && sig.KeyId != publicKey.KeyId)
                {
                    continue;
                }

                PgpSignatureSubpacketVector hashedSubPackets = sig.GetHashedSubPackets();
                if (hashedSubPackets != null)
                {
                    long expirationTime = hashedSubPackets.GetKeyExpirationTime();
                    // The largest expiration value among the matching signatures wins, whatever
                    // order the signatures come in.
                    if (result < expirationTime)
                    {
                        result = expirationTime;
                    }
                }
            }

            if (result >= 0)
            {
                return result;
            }

            return -1;
        }


        /// <summary>
        /// Collects the signers of third-party certifications on every key in the ring.
        /// Self-signatures are skipped by comparing the signer id with the id of the certified key.
        /// </summary>
        private void GetSignedWithKeyIds()
        {
            IList signingIDs = PgpHelper.CreateArrayList();
            foreach (PgpPublicKey pk in this.keyPairPub.GetPublicKeys()) 
            {
                foreach (PgpSignature sig in pk.GetSignaturesOfType(PgpSignature.DefaultCertification)) 
                {
                    // Every signature adds an entry, so a key that certified several user ids
                    // shows up once per signature. Duplicates are kept.
                    if (sig.KeyId != pk.KeyId) signingIDs.Add(sig);
                }

                foreach (PgpSignature sig in pk.GetSignaturesOfType(PgpSignature.PositiveCertification))
                {
                    if (sig.KeyId != pk.KeyId) signingIDs.Add(sig);
                }

                foreach (PgpSignature sig in pk.GetSignaturesOfType(PgpSignature.CasualCertification))
                {
                    if (sig.KeyId != pk.KeyId) signingIDs.Add(sig);
                }
            }

            // The array is rebuilt on each call, so a new ring never keeps ids from the previous
            // one.
            sigIds = new long[signingIDs.Count];
            for (int i = 0; i < signingIDs.Count; i++)
            {
                sigIds[i] = ((PgpSignature)signingIDs[i]).KeyId;
            }
        }

        /// <summary>
        /// Returns key's USE status - if it is encryption key
        /// </summary>
        /// <value>Returns key's USE status - true if it is valid encryption key, false if not</value>
        public bool EncryptionKey
        {
            get { return this.encryptionKey; }
        }


        /// <summary>
        /// Returns key's USE status - if it is signing key
        /// </summary>
        /// <value>Returns key's USE status - true if it is valid signing key, false if not</value>
        public bool SigningKey 
        {
            get { return this.signingKey; }
        }

        /// <summary>
        /// Checks if this key is revoked
        /// </summary>
        /// <value>Returns if this key is revoked - true if it is revoked, false if not</value>
        public bool Revoked
        {
            get { return this.revoked; }
        }

        /// <summary>
        /// Checks if this key pair has PRIVATE KEY too
        /// </summary>
        /// <value>Returns if this key pair has PRIVATE KEY too - true if the pair has private key, false if it has PUBLIC ONLY</value>
        public bool HasPrivateKey
        {
            get { return (keyPairPriv != null); }
        }

        /// <summary>
        /// Returns the private key ring
        /// </summary>
        /// <value>Returns the private key ring of this pair</value>
        public PgpSecretKeyRing PrivateRing
        {
            get { return keyPairPriv; }
            set
            {
                keyPairPriv = value;

                // Assigning null leaves the private subkey list as it was and only removes the
                // private ring.
                if (value == null)
                {
              		return;
                }

                // Subkeys are described from the public half of each secret key, so no password is
                // needed here.
                foreach (PgpSecretKey subkey in keyPairPriv.GetSecretKeys())
                {
                    if (!subkey.IsMasterKey)
                    {
                        SubKey subKeyInformation = new SubKey(subkey.PublicKey);
                        m_PgpPrivkeyPubSubKeys.Add(subKeyInformation);
                    }
                }
            }
        }

        /// <summary>
        /// Returns all public sub-keys associated with this master key
        /// </summary>
        public SubKey[] PublicSubKeys
        {
          
            get { return PgpHelper.ListToArray<SubKey>(m_PgpSubKeys); }
        }

        /// <summary>
        /// Returns all private sub-keys associated with this master key
        /// </summary>
        
        public SubKey[] PrivateSubKeys
        {
          
            get { return PgpHelper.ListToArray<SubKey>(m_PgpPrivkeyPubSubKeys); }
        }

     
        public long KeyId
        {
            get { return this.keyID; }
        }

        /// <summary>
        /// Returns key's ID as 8 hexadecimal (upper case) characters string.
        /// </summary>
        public string KeyIdHex
        {
            get { return this.keyIDHex; }
        }
        /// <summary>
        /// Returns key's fingerprint - 40 hexadecimal characters string
        /// </summary>
        public string Fingerprint
        {
            get { return this.fingerprint;  }
        }

        /// <summary>
        /// Returns all the UserIDs UIDs of this key, usually binded to key by user
        /// </summary>
        public string[] UserIds
        {
            get { return this.userIDs; }
        }

        /// <summary>
        /// Returns the first UID in the list of assigned user ids.
        /// </summary>
        public string UserId
        {
            get 
            {
                // A key without user ids returns an empty string instead of throwing.
                if (userIDs.Length > 0)
                {
                    return userIDs[0];
                }

                return String.Empty;
            }
        }
        /// <summary>
        /// The strength of the key in bits.
        /// </summary>
        /// <value>Returns key strength in bits.</value>
        public int KeySize
        {
            get { return this.keySize; }
        }

        /// <summary>
        /// Key algorithm in human readable form.
        /// </summary>
        /// <value>Returns key algorithm in human readable form.</value>
        public string Algorithm
        {
            get { return this.algorithm; }
        }

        /// <summary>
        /// Key algorithm in enumerated form.
        /// </summary>
        /// <value>Returns key algorithm in enumerated form.</value>
        public KeyAlgorithm AlgorithmType
        {
            get { return this.algorithmType; }
        }


        /// <summary>
        /// Creation time of this key
        /// </summary>
        /// <value>Returns creation time of this key</value>
        public DateTime CreationTime
        {
            get { return createdAt; }
        }

        public DateTime ExpirationTime
        {
            get
            {
                if (days > 0)
                {
                    return createdAt.AddSeconds(seconds);
                }
   
                return DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Valid days for the key. This is the number of days from the CreationTime when the key is expired. 
        /// You may use ValidDays = 0 to see if the key is valid always (has no expiration date).
        /// </summary>
        /// <value>Returns valid days for this key, i.e. the number of days from the creation date before expiration</value>
        public int ValidDays
        {
            get { return days; }
        }

        public long ValidSeconds
        {
            get { return seconds; }
        }

        /// <summary>
        /// If this key has no expiration date
        /// </summary>
        /// <value>true if key is valid forever, false if it has expiration date set</value>
        public bool IsValidForever
        {
            get { return (seconds == 0); }
        }

        /// <summary>
        /// Returns if key is valid "now" - the key is not expired
        /// </summary>
        public virtual bool IsValidNow
        {
            get { return !IsExpired; }
        }

        /// <summary>
        /// Returns the version of the key
        /// </summary>
        /// <returns>Returns the version of the key</returns>
        private int GetVersion()
        {
            return this.version;
        }


        /// <summary>
        /// Returns the key's "legacy" status
        /// </summary>
        /// <value>Returns true if the key is a version 3 key</value>
        public bool IsLegacyRSAKey
        {
            // Reads the version from the ring itself instead of the cached version field.
            get { return (keyPairPub.GetPublicKey().Version == 3); }
        }



        /// <summary>
        /// Export the public ring as ASCII string or BINARY data
        /// </summary>
        /// <param name="fileName">PATH and FILENAME to write the key to</param>
        /// <param name="asciiArmored">if the key file should be text, according to RFC 4880. if false the file will be BINARY and will have *.gpg extension</param>
        /// <seealso cref="CalvoRia.Pgp.KeyPairInformation.PublicRing"/>
        public void ExportPublicKey(String fileName, bool asciiArmored)
        {
            KeyStore.Save(PublicRing, fileName, asciiArmored, asciiVersionHeader, asciiComments);
        }

      
        /// <summary>
        /// Export the private ring as ASCII string or BINARY data
        /// </summary>
        /// <param name="fileName">PATH and FILENAME to write the key to</param>
        /// <seealso cref="CalvoRia.Pgp.KeyPairInformation.PrivateRing"/>
        public void ExportPrivateKey(String fileName, bool asciiArmored)
        {
            // Export of the secret ring requires a private ring, which is absent for pairs built
            // from a public ring only.
            if (!HasPrivateKey)
            {
                // This is thrown before any file is created, so no empty file is left behind.
                throw new WrongPrivateKeyException("Can not export private key as this KeyPair doesn't have private key (private key == null)");
            }

            KeyStore.Save(PrivateRing, fileName, asciiArmored, asciiVersionHeader, asciiComments);
        }

      
        /// <summary>
        /// Export the public ring to an output Stream
        /// </summary>
        /// <param name="toStream">Stream to write the key to</param>
        /// <seealso cref="CalvoRia.Pgp.KeyPairInformation.PublicRing"/>
        public void ExportPublicKey(Stream toStream, bool asciiArmored)
        {
            KeyStore.Save(PublicRing, toStream, asciiArmored, asciiVersionHeader, asciiComments);
        }


        /// <summary>
        /// This method exports a RSA key and its X509 certificate into a X509 Pkcs12 Store
        /// </summary>
        /// <param name="privateKeyPassword">the passphrase protecting the private key</param>
        /// <param name="toStream">the destination stream</param>
        /// <param name="pkcs12StorePassword">PKCS12 store export password</param>
        public void ExportX509Pkcs12Store(string privateKeyPassword, Stream toStream, string pkcs12StorePassword)
        {
            // Only RSA keys with CRT parameters are accepted. Any other key type fails at this
            // cast, and a wrong passphrase makes ExtractPrivateKey throw PgpException.
            RsaPrivateCrtKeyParameters key = (RsaPrivateCrtKeyParameters)PrivateRing.GetSecretKey().ExtractPrivateKey(privateKeyPassword.ToCharArray()).Key;

            // The certificate is self-signed for the key's first user id and its validity period.
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            BC.Asn1.X509.X509Name subject = new BC.Asn1.X509.X509Name(new[] { BC.Asn1.X509.X509Name.CN }, new[] { UserId });
            certGen.SetSerialNumber(BC.Math.BigInteger.ValueOf(KeyId).Abs());
            certGen.SetIssuerDN(subject);
            certGen.SetSubjectDN(subject);
            certGen.SetNotBefore(CreationTime);
            certGen.SetNotAfter(IsValidForever ? new DateTime(9999, 12, 31) : ExpirationTime);
            certGen.SetPublicKey(PublicRing.GetPublicKey().GetKey());
            BC.X509.X509Certificate bcCert = certGen.Generate(new BC.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", key));

            X509CertificateEntry x509CerteEntry = new X509CertificateEntry(bcCert);


            Pkcs12Store store = new Pkcs12Store();

            // The key is stored under the fixed alias "Import Key" with a one-certificate chain.
            store.SetKeyEntry("Import Key", new AsymmetricKeyEntry(key), new X509CertificateEntry[] { x509CerteEntry });

            // A new SecureRandom supplies the randomness that Pkcs12Store.Save needs to encrypt
            // the store with the given password.
            store.Save(toStream, pkcs12StorePassword.ToCharArray(), new SecureRandom());
        }


        /// <summary>
        /// Export the private ring to an output Stream
        /// </summary>
        /// <param name="toStream">Stream to write the key to</param>
        /// <seealso cref="CalvoRia.Pgp.KeyPairInformation.PrivateRing"/>
        public void ExportPrivateKey(Stream toStream, bool asciiArmored)
        {
             if (!HasPrivateKey)
             {
                 throw new WrongPrivateKeyException("Can not export private key as this KeyPair doesn't have private key (private key == null)");
             }

             KeyStore.Save(PrivateRing, toStream, asciiArmored, asciiVersionHeader, asciiComments);
        }

      
        /// <summary>
        /// Export public key as a byte array
        /// </summary>
        /// <returns>The public key encoded as a byte array.</returns>
        public byte[] ExportPublicKeyAsBytes()
        {
             return PublicRing.GetEncoded();
        }

      
        /// <summary>
        /// Export public key as a ByteArrayInputStream
        /// </summary>
        public Stream ExportPublicKeyAsStream()
        {
            return new MemoryStream(PublicRing.GetEncoded());
        }


        /// <summary>
        /// Export public key as an ASCII String
        /// </summary>
        public string ExportPublicKeyAsString()
        {
            // The public ring is always armored here, so the string is text.
            MemoryStream outputStream = new MemoryStream();
            this.ExportPublicKey(outputStream, true);

            return PgpHelper.BytesToString(outputStream);
        }

      
        /// <summary>
        /// Export private key as a byte array
        /// </summary>
        /// <returns>The private key encoded as a byte array.</returns>
        public byte[] ExportPrivateKeyBytes()
        {
             if (!HasPrivateKey)
             {
                 throw new WrongPrivateKeyException("Can not export private key as this KeyPair doesn't have private key (private key == null)");
             }

             return PrivateRing.GetEncoded();
        }

      
        /// <summary>
        /// Export private key as a ByteArrayInputStream
        /// </summary>
        public Stream ExportPrivateKeyStream()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("Can not export private key as this KeyPair doesn't have private key (private key == null)");
            }

            return new MemoryStream(PrivateRing.GetEncoded());
        }


      

        /// <summary>
        /// Export private key as an ASCII String
        /// </summary>
        public string ExportPrivateKeyAsString()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("Can not export private key as this KeyPair doesn't have private key (private key == null)");
            }

            MemoryStream outputStream = new MemoryStream();
            this.ExportPrivateKey(outputStream, true);

            return PgpHelper.BytesToString(outputStream);
        }

        /// <summary>
        /// Export both keys merged (the private first, if present, and the public after that) as single file
        /// </summary>
        /// <param name="outputFileName">file PATH and NAME to save the keys to</param>
        public void ExportKeyPair(String outputFileName, bool asciiArmored)
        {
            // The using block closes the file even when encoding throws. File.Create truncates an
            // existing file.
            using (Stream fs = File.Create(outputFileName))
                ExportKeyPair(fs, asciiArmored);
        }

      
        /// <summary>
        /// Export both keys as one - the private key ring first, if present, and after it the public key ring.
        /// </summary>
        /// <returns>The merged key pair as an ASCII armored string.</returns>
        public string ExportKeyPairAsString()
        {
            MemoryStream outputStream = new MemoryStream();
            this.ExportKeyPair(outputStream, true);

            return PgpHelper.BytesToString(outputStream);
        }


        /// <summary>
        /// Export both keys as one in ASCII armored (read text) or in binary mode.
        /// </summary>
        /// <param name="asciiArmored">If true the output will be in ASCII format. If false - the output will be in binary.</param>
        /// <returns>Returns the keypair as an Stream, this stream my contain Binary or ASCII data</returns>
        public Stream ExportKeyPairAsStream(bool asciiArmored)
        {
            MemoryStream outputStream = new MemoryStream();
            this.ExportKeyPair(outputStream, asciiArmored);

            // The position is reset to 0 so the caller can read the stream from the beginning
            // without seeking.
            outputStream.Position = 0;

            return outputStream;
        }

        /// <summary>
        /// Export both keys as one - the private key ring first, if present, and after it the public key ring.
        /// </summary>
        public void ExportKeyPair(Stream outStream, bool asciiArmored)
        {
            // The private ring is written first and the public ring after it. Without a private
            // ring the output is the public ring only.
            if (keyPairPriv != null)
            {
                if (asciiArmored)
                {
                    // Each ring gets its own armored block, and disposing the armored stream
                    // writes that block's footer. The ascii output is therefore two complete armor
                    // blocks, one after the other.
                    using (Stream ascOut = new ArmoredOutputStream(outStream))
                    {
                        // The same version and comment headers are written into both blocks.
                        KeyStore.WriteAsciiPublicKeyHeader(ascOut, asciiVersionHeader, asciiComments);
                        keyPairPriv.Encode(ascOut);
                    }
                }
                else
                {
                    keyPairPriv.Encode(outStream);
                }
            }

            if (asciiArmored)
            {
                using (Stream ascOut = new ArmoredOutputStream(outStream))
                {
                    KeyStore.WriteAsciiPublicKeyHeader(ascOut, asciiVersionHeader, asciiComments);
                    keyPairPub.Encode(ascOut);
                }
            }
            else
            {
                keyPairPub.Encode(outStream);
            }
        }
        /// <summary>
        /// Compares the password with password protecting the PRIVATE KEY in this key pair
        /// </summary>
        /// <param name="password">the password to check</param>
        /// <returns>true if the password is matching, false if not</returns>
        /// <seealso cref="CalvoRia.Pgp.KeyStore.ChangePassword"/>
        public bool CheckPassword(string password)
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("Can not check password - KeyPair has NO BOUNDED PRIVATE KEY");
            }

            // Null is checked as the empty password, so a key protected with an empty passphrase
            // returns true for null.
            if (null == password)
            {
                password = String.Empty;
            }

            // A wrong password shows up as a PgpException from extraction and becomes false. Other
            // exception types propagate to the caller.
            try
            {
                // Only the master secret key is tested. Subkeys protected with a different
                // passphrase are not checked.
                PgpSecretKey key = keyPairPriv.GetSecretKey();
                PgpPrivateKey test = key.ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException) { return false; }

            return true;
        }

        /// <summary>
        /// If this key is expired. This check expiration time not simply the flag ValidDays for the key - it calculates if ValidDays
        /// are over comparing CreationTime plus ValidDays to DateTime.Now
        /// </summary>
        /// <returns>True if the key is expired. False if not</returns>
        public bool IsExpired
        {
            get
            {
                // Zero or negative days means no expiration, so the key is never expired.
                if (days <= 0)
                {
                    return false;
                }
                else
                {
                    // The check uses local time. At the exact expiry instant the key still counts
                    // as not expired, and it counts as expired only after that.
                    if (DateTime.Compare(createdAt.AddDays(days), System.DateTime.Now) >= 0)
                    {
                        // not expired - creationTime + ValidDays are still later than today
                        return false;
                    }
                }
                return true;
            }

        }

       /// <summary>
       /// If this key is expired on a "certain date", see IsExpired too
       /// </summary>
        public bool IsExpiredOnDate(DateTime date)
        {
            if (days <= 0)
            {
                return false;
            }
            else
            {
                // Same rule as IsExpired, against the given date instead of now. The date passes
                // at the boundary.
                if (DateTime.Compare(createdAt.AddDays(days), date) >= 0)
                {
                    // not expired - creationTime + ValidDays are still later than the date
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get this keys trust level
        /// </summary>
        public TrustLevel Trust
        {
            get
            {
                // Trust data is present only when the ring came with trust packets. Otherwise the
                // result is Unknown.
                byte[] trustData = keyPairPub.GetPublicKey().GetTrustData();

                if (trustData != null)
                {
                    // see http://www.faqs.org/rfcs/rfc2440.html - ownertrust field's possible values

                    byte level = trustData[0];

                    // Only the first byte is used. 0–59 is Unknown, 60–119 Marginal, 120–254
                    // Trusted, and 255 Ultimate.
                    if (level < 60)
                    {
                        return TrustLevel.Unknown;
                    }

                    if (level < 120)
                    {
                        return TrustLevel.Marginal;
                    }

                    if (level < (byte)0xff)
                    {
                        return TrustLevel.Trusted;
                    }
                    return TrustLevel.Ultimate;
                }

                return TrustLevel.Unknown;
            }
        }

        /// <summary>
        ///  Get the JPEG image data for a given user attribute index.
        /// </summary>
        /// <param name="imageId">The image id to retrieve JPEG data for.</param>
        /// <returns>Returns the user image JPEG data encoded as a byte array.</returns>
        public byte[] GetJpegImageData(int imageId)
        {
            PgpPublicKey key = keyPairPub.GetPublicKey();

            // imageId is a zero-based index that counts only the image attributes of the master
            // key. Other user attribute kinds are skipped and do not take up an index.
            int found = 0; // we need to be interested on only image type attributes.
            foreach (PgpUserAttributeSubpacketVector ua in key.GetUserAttributes())
            {
                if (ua.GetImageAttribute() != null)
                {
                    if (imageId == found)
                    {
                        return ua.GetImageAttribute().GetImageData();
                    }
                    found++; // count only image Attributes
                }
            }

            // Thrown both for an index past the last image and for a negative index.
            throw new IndexOutOfRangeException("Key doesn't have user attribute ");
        }

        /// <summary>
        /// Get the number of the images attached to the key.
        /// </summary>
        /// <returns>Returns the count of images.</returns>
        public int GetJpegImagesCount()
        {
            PgpPublicKey key = keyPairPub.GetPublicKey();

            // The same counting rule as GetJpegImageData, so valid indexes are 0 to the count
            // minus 1.
            int found = 0; // we need to be interested on only image type attributes.
            foreach (PgpUserAttributeSubpacketVector ua in key.GetUserAttributes())
            {
                if (ua.GetImageAttribute() != null)
                {
                    found++; // count only image Attributes
                }
            }

            return found;
        }

        /// <summary>
        ///     Get a ADK key fingerprint 
        /// </summary>
        /// <param name="adkIndex">The index of ADK key</param>
        /// <returns>The fingerprint of the specified key encoded as a string</returns>
        public string GetAdkKeyFingerprint(int adkIndex)
        {
            PgpPublicKeyRing keys = keyPairPub;
            PgpPublicKey keyPair = keys.GetPublicKey();

            // adkIndex is zero-based across the whole ring. Entries are numbered in the order keys
            // and signatures are enumerated.
            int found = 0; // we need to be interested on only ADK
            foreach (PgpPublicKey pgpKey in keys.GetPublicKeys())
            {
                foreach (PgpSignature signature in pgpKey.GetSignatures())
                {
                    //Load the Packages
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket p in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] unpackaged = p.GetData();
                            // An entry counts only if the master key made the signature and the
                            // subpacket data starts with the bytes 0x80 0x11. Data shorter than
                            // two bytes would throw here.
                            if (signature.KeyId == keyPair.KeyId && unpackaged[0] == 0x80 && unpackaged[1] == 0x11)
                            {
                                if (found == adkIndex)
                                {
                                    byte[] rec = new byte[unpackaged.Length - 2];
                                    Array.Copy(unpackaged, 2, rec, 0, unpackaged.Length - 2); //first byte is signature type; second byte is algorithm


                                    // The result is lower-case hex of the bytes that follow the
                                    // two-byte prefix.
                                    return PgpHelper.BytesToString(Hex.Encode(rec));
                                }
                                found++;
                            }
                        }
                    }
                }
            }
            throw new IndexOutOfRangeException("Key doesn't have ADK key with index ");
        }

        /// <summary>
        ///     Get the number of all ADK(Additional Decryption Key) keys
        /// </summary>
        /// <returns>The number of the ADK keys</returns>
        public int GetAdkKeysCount()
        {
            PgpPublicKeyRing keys = keyPairPub;
            PgpPublicKey keyPair = keys.GetPublicKey();

            int numberOfadkKeys = 0;
            foreach (PgpPublicKey pgpKey in keys.GetPublicKeys())
            {
                foreach (PgpSignature signature in pgpKey.GetSignatures())
                {
                    //Load the Packages
                    if (signature.GetHashedSubPackets() != null)
                    {
                        foreach (SignatureSubpacket p in signature.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                        {
                            byte[] unpackaged = p.GetData();
                            // Uses the same matching rule as GetAdkKeyFingerprint, so the count
                            // and the valid indexes stay in step.
                            if (signature.KeyId == keyPair.KeyId && unpackaged[0] == 0x80 && unpackaged[1] == 0x11)
                            {
                                numberOfadkKeys++;
                            }
                        }
                    }
                }
            }
            return numberOfadkKeys;
        }

        /// <summary>
        /// Method that gets all compression details from a key
        /// </summary>
        private void InitializeCompressionInformation()
        {

            foreach (PgpSignature s in this.PublicRing.GetPublicKey().GetSignatures())
            {
                if (s.GetHashedSubPackets() != null && s.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
                    int[] prefAlgo = s.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    // A later signature with this preference replaces the array from an earlier
                    // one. With no such signature the empty array stays.
                    this.compressions = new CompressionAlgorithm[prefAlgo.Length];
                    for (int j = 0; j < prefAlgo.Length; j++)
                    {
                        compressions[j] = this.ConvertCompression(prefAlgo[j]);
                    }
                }
            }
        }

        private void InitializeKeySignatures()
        {
            foreach (PgpSignature s in this.PublicRing.GetPublicKey().GetSignatures())
            {
                if (s.GetHashedSubPackets() != null && s.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    int[] prefAlgo = s.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                    // Same last-one-wins rule as the compression preferences.
                    this.ciphers = new CypherAlgorithm[prefAlgo.Length];
                    for (int j = 0; j < prefAlgo.Length; j++)
                    {
                        ciphers[j] = this.ConvertCypher(prefAlgo[j]);
                    }
                }
            }
        }

        private void InitializeHashInformation()
        {
            foreach (PgpSignature s in this.PublicRing.GetPublicKey().GetSignatures())
            {
                if (s.GetHashedSubPackets() != null && s.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    int[] prefAlgo = s.GetHashedSubPackets().GetPreferredHashAlgorithms();
                    // Same last-one-wins rule as the compression preferences.
                    this.hashes = new HashAlgorithm[prefAlgo.Length];
                    for (int j = 0; j < prefAlgo.Length; j++)
                    {
                        hashes[j] = this.ConvertHash(prefAlgo[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Converts from PgpEncryptionConstants to CypherAlgorithm 
        /// </summary>
        /// <param name="cypher">the PgpEncryptionConstants cypher</param>
        /// <returns>Corresponding CypherAlgorithm value</returns>
        private CypherAlgorithm ConvertCypher(int cypher)
        {
            // Ids outside the enum and tags with no case below both map to CAST5, so the array
            // never holds an undefined value.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), cypher))
            {
                return CypherAlgorithm.CAST5;
            }

            SymmetricKeyAlgorithmTag alg = (SymmetricKeyAlgorithmTag)cypher;
            switch (alg)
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


        private CompressionAlgorithm ConvertCompression(int compression)
        {
            // Unknown or unmapped compression ids become ZIP.
            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), compression))
            {
                return CompressionAlgorithm.ZIP;
            }
            CompressionAlgorithmTag comp = (CompressionAlgorithmTag)compression;
            switch (comp)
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

        private HashAlgorithm ConvertHash(int hashAlg)
        {
            // Unknown or unmapped hash ids become SHA1.
            if (!Enum.IsDefined(typeof(HashAlgorithmTag), hashAlg))
            {
                return HashAlgorithm.SHA1;
            }

            HashAlgorithmTag alg = (HashAlgorithmTag)hashAlg;
            switch (alg)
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
        #endregion

        #region Private members

        protected KeyPairInformation()
        {
            // Takes the library's default "Version" armor header from a fresh ArmoredOutputStream,
            // so exports carry it unless it is overridden.
            ArmoredOutputStream ar = new ArmoredOutputStream(new MemoryStream());
            asciiVersionHeader = (string)ArmorHeaders.GetHeader(ar, "Version");
        }

        internal KeyPairInformation(string keyVersion) : this()
        {
            // Runs after the default constructor, so an explicit version replaces the library
            // default.
            asciiVersionHeader = keyVersion;
        }

 

        /// <summary>
        /// Creates KeyPairInformation from the Public key ring, with no Private key.
        /// </summary>
        /// <param name="publicKey">the ring containing the public key</param>
        internal KeyPairInformation(PgpPublicKeyRing publicKey)
            : this(publicKey, null)
        {
            
        }

       

        /// <summary>
        /// Creates KeyPairInformation from the Public key ring, and a Private key ring.
        /// </summary>
        /// <param name="publicKey">the ring containing the public key</param>
        /// <param name="privateKey">the ring containing the private key</param>
        internal KeyPairInformation(PgpPublicKeyRing publicKey, PgpSecretKeyRing privateKey)
            : this()
        {
            // The public ring is assigned first, because its setter fills every descriptive field.
            // The private ring only adds the private subkeys.
            this.PublicRing = publicKey;

            if (privateKey != null)
            {
                this.PrivateRing = privateKey;
            }
        }


        /// <summary>
        /// Signature types checked for the key expiration time of a master key
        /// </summary>
        private static readonly int[] KeyExpirationSignaturesTypes = {
                            PgpSignature.PositiveCertification,
                            PgpSignature.CasualCertification,
                            PgpSignature.NoCertification,
                            PgpSignature.DefaultCertification
                        };


        /// <summary>
        /// ASCII armor version header of the exported keys
        /// </summary>
        protected string asciiVersionHeader;

        private string asciiComments;

        /// <summary>
        /// Array of UIDs
        /// </summary>
        protected string[] userIDs = new string[] { };
        
      

        /// <summary>
        /// If the key is used for Encryption in PGP
        /// </summary>
        protected bool encryptionKey;
        /// <summary>
        /// If the key is used for Signing in PGP
        /// </summary>
        protected bool signingKey;
        /// <summary>
        /// If the key is revoked
        /// </summary>
        protected bool revoked;
        /// <summary>
        /// The ID of the key
        /// </summary>
        protected long keyID;
        /// <summary>
        /// Key ID as a string value
        /// </summary>
        protected string keyIDHex;
      
        protected string fingerprint;
        /// <summary>
        /// Key strength - in bits
        /// </summary>
        protected int keySize;
        /// <summary>
        /// the used algorithm
        /// </summary>
        protected string algorithm;
        /// <summary>
        /// the used algorithm as KeyAlgorithm enumeration
        /// </summary>
        protected KeyAlgorithm algorithmType;
        /// <summary>
        /// Time of key creation
        /// </summary>
        protected DateTime createdAt;
        /// <summary>
        /// Days before expiration from the creation date
        /// </summary>
        protected int days;
        /// <summary>
        /// Seconds before expiration from the creation date
        /// </summary>
        protected long seconds;
        /// <summary>
        /// Version of the key
        /// </summary>
        protected int version;

        /// <summary>
        /// The list of preffered compression algorithms with this key. The order in this array
        /// is the order of preference setup when the key was generated
        /// </summary>
        protected CompressionAlgorithm[] compressions = new CompressionAlgorithm[] { };
        /// <summary>
        /// The list of preffered cypher algorithms with this key. The order in this array
        /// is the order of preference setup when the key was generated
        /// </summary>
        protected CypherAlgorithm[] ciphers = new CypherAlgorithm[] { };
        /// <summary>
        /// The list of preffered hash algorithms with this key. The order in this array
        /// is the order of preference setup when the key was generated
        /// </summary>
        protected HashAlgorithm[] hashes = new HashAlgorithm[] { };
        /// <summary>
        /// IDs of keys that have sign this PGP key
        /// </summary>
        protected long[] sigIds = new long[] { };
        /// <summary>
        /// OpenPGP public ring
        /// </summary>
        private PgpPublicKeyRing keyPairPub;
        /// <summary>
        /// OpenPGP private ring
        /// </summary>
        private PgpSecretKeyRing keyPairPriv;

        private ArrayList m_PgpPrivkeyPubSubKeys = new ArrayList();
        private ArrayList m_PgpSubKeys = new ArrayList();

        #endregion
        public class SubKey
        {
            
            /// <summary>
            /// Describes one key on its own. Expiry follows the same rules as the master key,
            /// through GetValidDays and GetValidSeconds.
            /// </summary>
            public SubKey(PgpPublicKey key)
            {
                this.keyID = key.KeyId;
                this.keyIDHex = KeyIdToHex(key.KeyId);

                byte[] fingerprintBytes = Hex.Encode(key.GetFingerprint());
                // The encoded bytes are ASCII hex, so UTF-8 decoding gives the same lower-case
                // string as the master fingerprint.
                this.fingerprint = Encoding.UTF8.GetString(fingerprintBytes, 0, fingerprintBytes.Length);

                IList list = PgpHelper.CreateArrayList();
                foreach (String uid in key.GetUserIds())
                {
                    list.Add(uid);
                }
                this.userIDs = PgpHelper.ListToArray<string>(list);

                // Subkey creation time is converted to UTC, while the master createdAt keeps the
                // value as the library returns it.
                this.createdAt = key.CreationTime.ToUniversalTime();
                this.keySize = key.BitStrength;
                this.algorithm = KeyStore.GetAlgorithmName(key.Algorithm);
                this.days = KeyPairInformation.GetValidDays(key);
                this.seconds = KeyPairInformation.GetValidSeconds(key);

                this.version = key.Version;

               
                this.revoked = key.IsRevoked();
                this.encryptionKey = key.IsEncryptionKey;
                this.signingKey = PGPLib.IsUsableEncryptionKey(key);
            }

            
            /// <summary>
            /// Returns key's USE status - if it is encryption key
            /// </summary>
            /// <value>Returns key's USE status - true if it is valid encryption key, false if not</value>
            public bool EncryptionKey
            {
                get { return this.encryptionKey; }
            }


            /// <summary>
            /// Returns key's USE status - if it is signing key
            /// </summary>
            /// <value>Returns key's USE status - true if it is valid signing key, false if not</value>
            public bool SigningKey
            {
                get { return this.signingKey; }
            }

            /// <summary>
            /// Checks if this key is revoked
            /// </summary>
            /// <value>Returns if this key is revoked - true if it is revoked, false if not</value>
            public bool Revoked
            {
                get { return this.revoked; }
            }


            public long KeyID
            {
                get { return this.keyID; }
            }

            /// <summary>
            /// Returns key's ID as 8 hexadecimal (upper case) characters string.
            /// </summary>
            public string KeyIDHex
            {
                get { return this.keyIDHex; }
            }
            /// <summary>
            /// Returns key's fingerprint - 40 hexadecimal characters string
            /// </summary>
            public string Fingerprint
            {
                get { return this.fingerprint; }
            }

            /// <summary>
            /// Returns all the UserIDs UIDs of this key, binded to it by user
            /// </summary>
            public string[] UserIds
            {
                get { return this.userIDs; }
            }

            /// <summary>
            /// Returns the first UID in the list of user id's
            /// </summary>
            public string UserId
            {
                get 
                {
                    if (userIDs.Length > 0)
                    {
                        return userIDs[0];
                    }

                    return String.Empty;
                }
            }
            /// <summary>
            /// The strength of the key in bits.
            /// </summary>
            /// <value>Returns key strength in bits.</value>
            public int KeySize 
            {
                get { return this.keySize; }
            }

            /// <summary>
            /// Key algorithm in human readable form.
            /// </summary>
            /// <value>Returns key algorithm in human readable form.</value>
            public string Algorithm 
            {
                get { return this.algorithm; }
            }


            /// <summary>
            /// Creation time of this key
            /// </summary>
            /// <value>Returns creation time of this key</value>
            public DateTime CreationTime
            {
                get { return this.createdAt; }
            }

            /// <summary>
            /// If the key is expired
            /// </summary>
            /// <value>True if the key is expired</value>
            public bool IsExpired
            {
                get
                {
                    if (days <= 0)
                    {
                        return false;
                    }
                    else
                    {
                        // Same boundary rule as the outer IsExpired: at the exact expiry instant
                        // the key still counts as valid, using local now.
                        if (DateTime.Compare(createdAt.AddDays(days), System.DateTime.Now) >= 0)
                        {
                            // not expired - creationTime + ValidDays are still later than today
                            return false;
                        }
                    }
                    return true;
                }

            }
            /// <summary>
            /// Returns if the key is expired
            /// </summary>
            /// <param name="date">date to check if the key is expired</param>
            /// <returns>True if the key is expired</returns>
            public bool IsExpiredOnDate(DateTime date)
            {
                if (days <= 0)
                {
                    return false;
                }
                else
                {
                    if (DateTime.Compare(createdAt.AddDays(days), date) >= 0)
                    {
                        // not expired - creationTime + ValidDays are still later than the date
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Returns the expiration date or DateTime.MaxValue if key never expires
            /// </summary>
            /// <value>The expiration Date and Time of this key or DateTime.MaxValue if key is forever valid</value>
            public DateTime ExpirationTime
            {
                get 
                {
                    if (days > 0)
                    {
                       
                        return createdAt.AddSeconds(seconds);
                    }
                    
                    return DateTime.MaxValue; // never expires
                }
            }
            /// <summary>
            /// Valid days for the key. This is the number of days from the CreationTime when the key is expired. 
            /// You may use ValidDays = 0 to see if the key is valid always (has no expiration date).
            /// </summary>
            /// <value>Returns valid days for this key, i.e. the number of days from the creation date before expiration</value>
            public int ValidDays
            {
                get { return this.days; }
            }

            public long ValidSeconds
            {
                get { return this.seconds; }
            }

            /// <summary>
            /// If this key has no expiration date
            /// </summary>
            /// <value>true if key is valid forever, false if it has expiration date set</value>
            public bool IsValidForever
            {
                // 0 seconds is the "no expiration" value set by GetValidSeconds.
                get { return (this.seconds == 0); }
            }

            /// <summary>
            /// Returns if key is valid "now" - the key is not expired
            /// </summary>
            public virtual bool IsValidNow
            {
                get { return !IsExpired; }
            }

            /// <summary>
            /// Returns the version of the key
            /// </summary>
            /// <returns>Returns the version of the key</returns>
            private int GetVersion()
            {
                return this.version;
            }

            private bool encryptionKey;
            private bool signingKey;
            private bool revoked;
            private long keyID;
            private string keyIDHex;
            private string fingerprint;
            private string[] userIDs = new string[] { };
            private int keySize;
            private string algorithm;
            private DateTime createdAt;
            private int days;
            private long seconds;
            private int version;
        }
    }
}
