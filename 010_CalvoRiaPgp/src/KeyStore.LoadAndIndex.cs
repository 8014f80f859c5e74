/*
 * Reads OpenPGP key data from a stream into key ring objects, and keeps lookup tables over the
 * public and secret key ring bundles held by the key store. Import rewinds or buffers the input
 * and reads armored or binary OpenPGP packets. If no ring is found, it tries an X.509 certificate,
 * which it wraps in a new OpenPGP public ring, and then an X.509-based secret store. On_LoadKeys
 * rebuilds the `keys`, `userIds`, `keyHexIds` and `fingerprints` tables from the two bundles; the
 * On_Add and On_Remove helpers keep those tables in step when single rings change. Lookups by key
 * id can raise OnKeyNotFound, so a handler can import a missing key before the lookup is retried.
 */
using System;
using System.Collections;
using Org.BouncyCastle.Security;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using CalvoRia.BC;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.IO;

namespace CalvoRia.Pgp
{
    public partial class KeyStore
    {
        /// <summary>
        /// Event data passed to OnKeyNotFound handlers. Setting KeyId also recomputes KeyHexId, so
        /// the two always agree; UserId and the hex id are internal fields, so only code in the
        /// assembly can fill them directly.
        /// </summary>
        public class KeyNotFoundEventArgs : EventArgs
        {
            private long keyId;
            /// <summary>
            /// True when a public key was being looked up. FindSecretKeyRing passes false here.
            /// </summary>
            internal bool isPublic = true;
            internal string keyHexId = string.Empty;
            internal string userId = string.Empty;

            public KeyNotFoundEventArgs(bool isPublic)
            {
                this.isPublic = isPublic;
            }

            public bool IsPublic
            {
                get
                {
                    return isPublic;
                }
            }

            public long KeyId
            {
                get
                {
                    return keyId;
                }
                set
                {
                    this.keyId = value;
                    // Keeps the hex form in step with the numeric id; `keyHexId` is updated on no
                    // other path through this property.
                    this.keyHexId = KeyPairInformation.KeyIdToHex(keyId);
                }
            }

            public string KeyHexId
            {
                get
                {
                    return keyHexId;
                }
            }

            public string UserId
            {
                get
                {
                    return userId;
                }
            }
        }

        public delegate void SaveHandler(KeyStore store, EventArgs e);

        public delegate void KeyNotFoundHandler(KeyStore store, KeyNotFoundEventArgs e);

        //
        // Collections
        //
        internal PgpPublicKeyRingBundle pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
        /// <summary>
        /// Both bundles start empty. The index tables below are derived from them and must be
        /// rebuilt by On_LoadKeys whenever the bundles are replaced.
        /// </summary>
        internal PgpSecretKeyRingBundle secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());


        //
        // Keystore parameters
        //
        private string keystoreFileName = String.Empty;
        private string keystorePassword = String.Empty;

        private bool autoSave = true;

        private bool backupOnSave = true;

        private bool partialMatch = true;
        /// <summary>
        /// Used inverted in GetSecretKeyRingCollection: BouncyCastle takes an ignore-case flag, so
        /// true here means an exact-case search.
        /// </summary>
        private bool caseSensitiveMatch = true;

        private byte maxTrustDepthCheck = 3;
        private byte marginalsNeeded = 3;

        private bool useUtcDate = true;

        /// <summary>
        /// Default cipher, CAST5, for this store's `kekCypher` setting.
        /// </summary>
        private CypherAlgorithm kekCypher = CypherAlgorithm.CAST5;

        #region KeyStore Collections
        //
        // Indexes
        //
        private System.Collections.IDictionary userIds = BaseLib.CreateHashtable();
        /// <summary>
        /// Maps the hex text of a key id to a list of numeric key ids. A list is used so that more
        /// than one key id can share the same hex text.
        /// </summary>
        private System.Collections.IDictionary keyHexIds = BaseLib.CreateHashtable();
        /// <summary>
        /// Maps the hex text of each key's fingerprint, as produced by Hex.Encode, to that key's
        /// numeric id. A later key with the same fingerprint overwrites the earlier entry.
        /// </summary>
        private System.Collections.IDictionary fingerprints = BaseLib.CreateHashtable();
        /// <summary>
        /// Maps the master key id of each ring to its KeyPairInformation, which holds the public
        /// ring and, when present, the private ring for that key.
        /// </summary>
        internal System.Collections.IDictionary keys = BaseLib.CreateHashtable();
        #endregion

        /// <summary>
        /// Looks up a secret ring by the id of any key inside it. If the ring is missing, handlers
        /// get one chance to add it before the second lookup. A missing ring ends in
        /// WrongPrivateKeyException, so this method never returns null.
        /// </summary>
        internal PgpSecretKeyRing FindSecretKeyRing(long keyId)
        {
            PgpSecretKeyRing pgpSec = GetSecretKeyRing(keyId);
			
            // raise event so the key could be imported if missing
            if (pgpSec == null && this.OnKeyNotFound != null)
            {
                KeyNotFoundEventArgs evArgs = new KeyNotFoundEventArgs(false);
                evArgs.KeyId = keyId;
                OnKeyNotFound(this, evArgs);
			    // The handler may have imported the key into `secCollection`, so the bundle is
			    // queried again rather than the first result being reused.
			    pgpSec = GetSecretKeyRing(keyId);
			}

			if (pgpSec == null)
            {
				throw new WrongPrivateKeyException("no key found with keyID: " + keyId);
			}
			
			return pgpSec;
		}


        /// <summary>
        /// Collects every secret ring whose user ids match `userID` under the store's partial-match
        /// and case settings. Only when that finds nothing is the text tried as a key id, and then
        /// only if it is 7–8 or 14–16 hex digits with an optional 0x prefix. For example,
        /// "0x1A2B3C4D" matches the short pattern and is looked up through GetKeyIdForKeyIdHex.
        /// </summary>
        private System.Collections.ICollection GetSecretKeyRingCollection(string userID)
        {
            IList secCollection_local = BaseLib.CreateArrayList();
            var secIter = this.secCollection.GetKeyRings(userID, partialMatch, (!caseSensitiveMatch)).GetEnumerator();
            while (secIter.MoveNext())
            {
                PgpSecretKeyRing pgpSec = (PgpSecretKeyRing)secIter.Current;
                secCollection_local.Add(pgpSec);
            }
            if (secCollection_local.Count == 0)
            {
                if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID))
                {
                    PgpSecretKeyRing pgpSec = GetSecretKeyRing(this.GetKeyIdForKeyIdHex(userID));
                    if (pgpSec != null)
                    {
                        secCollection_local.Add(pgpSec);
                    }
                }
            }
            return secCollection_local;
        }

        /// <summary>
        /// Converts BouncyCastle's PgpException into the library's WrongPrivateKeyException; a null
        /// result, meaning no ring, is passed straight through to the caller.
        /// </summary>
        private PgpSecretKeyRing GetSecretKeyRing(long keyID)
        {
            try
            {
                return secCollection.GetSecretKeyRing(keyID);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw new WrongPrivateKeyException(ex.Message, ex);
			}
        }

        /// <summary>
        /// Adds a signing-only subkey. Its hashed subpackets carry an embedded primary-key-binding
        /// signature, made with the subkey's own private key over the master and subkey public
        /// keys, so the subkey cross-certifies the master key. The binding uses SHA-1, and the
        /// subkey has no unhashed subpackets.
        /// </summary>
        private void AddSigningSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair sigKeyPair, PgpKeyPair masterPair)
        {
            PgpSignatureSubpacketGenerator signHashGen = new PgpSignatureSubpacketGenerator();

            signHashGen.SetKeyFlags(false, KeyFlag.SignData);

            PgpSignatureGenerator signGen = new PgpSignatureGenerator(
                sigKeyPair.PublicKey.Algorithm,
                HashAlgorithmTag.Sha1);

            signGen.InitSign(PgpSignature.PrimaryKeyBinding, sigKeyPair.PrivateKey);

            signHashGen.SetEmbeddedSignature(false,
                signGen.GenerateCertification(masterPair.PublicKey, sigKeyPair.PublicKey));

            ringGen.AddSubKey(sigKeyPair, signHashGen.Generate(), null);
        }
       
        /// <summary>
        /// Adds a subkey flagged for both communication and storage encryption. It has no embedded
        /// signature and no unhashed subpackets.
        /// </summary>
        private void AddEncryptionSubKey(PgpKeyRingGenerator ringGen, PgpKeyPair encKeyPair)
        {

            PgpSignatureSubpacketGenerator subPacketGenerator = new PgpSignatureSubpacketGenerator();

            subPacketGenerator.SetKeyFlags(false, KeyFlag.EncryptCommunications | KeyFlag.EncryptStorage);

            ringGen.AddSubKey(encKeyPair, subPacketGenerator.Generate(), null);
        }

        /// <summary>
        /// Parses every ring in the stream, then re-encodes each one and passes it to
        /// ImportPublicKey or ImportPrivateKey. Results are keyed by master key id, so a public
        /// ring and a secret ring for the same key produce one entry, and the later one wins. The
        /// returned array follows hashtable order, not stream order.
        /// </summary>
        internal KeyPairInformation[] ImportKeyStream(Stream keyStream, string password)
        {
            Debug("Importing OpePGP key ring.");

            IDictionary newImportedKeyRings = BaseLib.CreateHashtable();

            IList pgpObjs = this.loadKeyStream(keyStream, password);


            foreach (object pgpObj in pgpObjs)
            {
                if (pgpObj is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing pubRing = (PgpPublicKeyRing)pgpObj;
                    KeyPairInformation lastKP = ImportPublicKey(new MemoryStream(pubRing.GetEncoded()));
                    newImportedKeyRings[lastKP.KeyId] = lastKP;
                }
                if (pgpObj is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing secRing = (PgpSecretKeyRing)pgpObj;
                    KeyPairInformation lastKP = this.ImportPrivateKey(new MemoryStream(secRing.GetEncoded()));
                    newImportedKeyRings[lastKP.KeyId] = lastKP;
                }
            }
            // Persists once, after all rings have been imported.
            Save(false);
           
            return BaseLib.ToArray<KeyPairInformation>(newImportedKeyRings.Values);
        }


        private IList loadKeyStream(Stream keyStream, string password)
        {
            // The input is buffered into memory only when it can't seek, because it is read again
            // from the start for each fallback format.
            Stream keyStreamTemp = new MemoryStream();
            if (keyStream.CanSeek)
            {
                // A seekable stream is used directly and rewound to position 0, so reading starts
                // at the start of the stream whatever position the caller left it at.
                keyStreamTemp = keyStream;
            }       
            else
            {
                BaseLib.PipeAll(keyStream, keyStreamTemp);
            }
            keyStreamTemp.Position = 0;
            keyStream = keyStreamTemp;

            IList pgpRings = BaseLib.CreateArrayList();
            bool mustStop = false;


            // try to clean if this is gnupg backup keys
            Stream stream;
            try
            {
                stream = BaseLib.CleanGnuPGBackupKeys(keyStream);


                // decode the stream
                stream = PgpUtilities.GetDecoderStream(stream);
            }
            catch (ArmoredInputException)
            {
                // Binary data such as a DER certificate or PKCS#12 store is read as armor, whose
                // header check fails when a line break and a dash are followed by bytes that are not
                // UTF-8. It holds no OpenPGP key, and the X.509 readers below take it.
                stream = new MemoryStream();
            }


            // check for concatenated armored blocks
            if (stream is ArmoredInputStream)
            {
                ArmoredInputStream armIn = (ArmoredInputStream)stream;

                // Armored input can hold several concatenated blocks, and each pass reads the
                // objects of one block. `mustStop` ends the loop early when a block holds key
                // packets that can't be parsed, and keeps the rings read so far.
                while (!armIn.IsEndOfStream())
                {
                    foreach (Object obj in loadKeysFromStream(armIn, password,out mustStop))
                    {
                        pgpRings.Add(obj);
                    }

                    if (mustStop)
                    {
                        break;
                    }
                }
            }
            else
            {
                pgpRings = loadKeysFromStream(stream, password,out mustStop);
            }


            // Reached only when no OpenPGP ring was read. The rewound buffer is tried as a single
            // X.509 certificate. A CertificateException means the data isn't a usable certificate;
            // it is swallowed so the next format can be tried.
            if (pgpRings.Count == 0)
            {
                keyStreamTemp.Position = 0;
                stream = keyStreamTemp;

                try
                {
                    return LoadKeysFromX509Stream(keyStream, password);
                }
                catch (Org.BouncyCastle.Security.Certificates.CertificateException) { }

            }

            // Last fallback: the buffer is read as an X.509-based secret key store and each
            // converted secret ring is added.
            if (pgpRings.Count == 0)
            {
                keyStreamTemp.Position = 0;
                stream = keyStreamTemp;

                try
                {

                    PgpSecretKeyRingBundle convertedPsk =
                        BaseLib.CreatePgpSecretKeyRingBundleFromX509(stream, password);
                    if (convertedPsk != null)
                    {
                        var convertedIter = convertedPsk.GetKeyRings().GetEnumerator();
                        while (convertedIter.MoveNext())
                        {
                            pgpRings.Add((PgpSecretKeyRing)convertedIter.Current);
                        }
                    }
                }
                catch (IOException ex)
                {
                    // Only an IOException whose message contains "MAC invalid", and only when a
                    // non-empty password was given, is reported as a wrong password. All other
                    // IOExceptions, casts that fail and null references are swallowed and leave
                    // the list empty.
                    if ((!String.IsNullOrEmpty(password)) && ex.Message.IndexOf("MAC invalid") != -1)
                    {
                        throw new WrongPasswordException(ex.Message);
                    }
                }
                catch (InvalidCastException) { }
                catch (NullReferenceException) { }
            }

            // Can be empty when no format yields a key; callers get an empty list rather than an
            // exception in that case.
            return pgpRings;
        }


        /// <summary>
        /// Loads X509 key ring. 
        /// Throws CertificateException if no RSA certificate can be read.
        /// </summary>
        /// <param name="keyStream"></param>
        /// <param name="password"></param>
        private IList LoadKeysFromX509Stream(Stream keyStream, string password)
        {
            // Turns one X.509 RSA certificate into an OpenPGP public ring. A new DSA master key
            // certifies the certificate's RSA key, which is added as a subkey, and the
            // certificate's subject becomes the user id. Only the public ring is returned.
            IList x509KeysBundle = BaseLib.CreateArrayList();

            Org.BouncyCastle.X509.X509CertificateParser factory = new Org.BouncyCastle.X509.X509CertificateParser();
            // Reads only the first certificate in the stream; a chain's further certificates are
            // not read.
            Org.BouncyCastle.X509.X509Certificate[] certChainTest = {factory.ReadCertificate(keyStream)};

            // No certificate could be read. This exception is the signal that loadKeyStream
            // catches in order to try the next format.
            if (certChainTest[0] == null)
            {
                throw new Org.BouncyCastle.Security.Certificates.CertificateException();
            }


            if (certChainTest[0].GetPublicKey() is RsaKeyParameters)
            {
                // The RSA public key's creation time is set to the certificate's NotBefore, so the
                // subkey id depends only on the certificate and comes out the same each time the
                // same certificate is imported.
                PgpPublicKey pgpPublicKey = new PgpPublicKey(
                                    PublicKeyAlgorithmTag.RsaGeneral,
                                    certChainTest[0].GetPublicKey(),
                                    certChainTest[0].NotBefore);

                string from = BaseLib.CreateAliasFromX509Name(certChainTest[0].SubjectDN);

                // Create some DSA parameters
                DsaParametersGenerator dsaParamsGen =  new	DsaParametersGenerator();
                // Each call generates fresh 1024-bit DSA parameters, with certainty 25, and a
                // fresh key pair. The master key, and so the ring's master key id, therefore
                // differs on every import of the same certificate.
                dsaParamsGen.Init(1024, 25, new SecureRandom());
                DsaKeyGenerationParameters gkParameters = new DsaKeyGenerationParameters(
                        new SecureRandom(),
                        dsaParamsGen.GenerateParameters());
                DsaKeyPairGenerator dsaKeyPairGen = new DsaKeyPairGenerator();
                dsaKeyPairGen.Init(gkParameters);

                AsymmetricCipherKeyPair dsaKeys = dsaKeyPairGen.GenerateKeyPair();

                DateTime date = DateTime.UtcNow;
                // The master key's creation time follows the store's `useUtcDate` setting.
                if (!this.useUtcDate)
                {
                    date = DateTime.Now;
                }
                PgpKeyPair dsaKeyPair = new PgpKeyPair(
                PublicKeyAlgorithmTag.Dsa,
                dsaKeys,
                date);

                // Parse the certificate and upload all known information
                PgpSignatureSubpacketGenerator hashedPcks = new PgpSignatureSubpacketGenerator();
                // Key lifetime is taken from the certificate's validity span. For example,
                // NotBefore to NotAfter of 365 days gives 365 × 86,400 = 31,536,000 seconds in the
                // expiration subpacket.
                TimeSpan validityPeriod = certChainTest[0].NotAfter - certChainTest[0].NotBefore;
              
                hashedPcks.SetKeyExpirationTime(false, (long)validityPeriod.TotalSeconds);
                // Embeds the certificate's DER encoding as a notation subpacket, so the original
                // certificate travels with the OpenPGP ring.
                hashedPcks.AddCustomSubpacket(BaseLib.CreateBinaryNotationData("x509certificate@pgp.com", certChainTest[0].GetEncoded()));
                hashedPcks.SetKeyFlags(false, KeyFlag.CertifyOther);
                hashedPcks.SetPrimaryUserId(false, true);

                bool generateSignatureUsingSub = true;

                PgpKeyRingGenerator keyRingGen = new PgpKeyRingGenerator(
                PgpSignature.DefaultCertification,
                dsaKeyPair,
                from, SymmetricKeyAlgorithmTag.Cast5,
                "dummy password".ToCharArray(),
                generateSignatureUsingSub, //  MUST BE TRUE - see https://bouncycastle.org/msgref.html#pgp_22
                hashedPcks.Generate(),
                null,
                new SecureRandom());

                PgpSignatureSubpacketGenerator hashedPcksEnc = new PgpSignatureSubpacketGenerator();
                // The RSA subkey is flagged for signing and both kinds of encryption. Its
                // subpackets are marked critical, unlike the master key's.
                hashedPcksEnc.SetKeyFlags(true, KeyFlag.SignData | KeyFlag.EncryptCommunications | KeyFlag.EncryptStorage);

                // The ring generator needs a key pair to add a subkey. This private key object
                // reuses the certificate's modulus and puts fixed small values in every other
                // field, and only the public ring built from it is kept.
                AsymmetricKeyParameter dummyPrivateKey = new RsaPrivateCrtKeyParameters(
                    ((RsaKeyParameters)certChainTest[0].GetPublicKey()).Modulus,
                    new Org.BouncyCastle.Math.BigInteger("1"),
                    new Org.BouncyCastle.Math.BigInteger("1"),
                    new Org.BouncyCastle.Math.BigInteger("3"),
                    new Org.BouncyCastle.Math.BigInteger("5"),
                    new Org.BouncyCastle.Math.BigInteger("1"),
                    new Org.BouncyCastle.Math.BigInteger("1"),
                    new Org.BouncyCastle.Math.BigInteger("1"));

                // Add our encryption subkey, together with its signature.

                PgpKeyPair pgpSks = new PgpKeyPair(
                                    pgpPublicKey,
                                    new PgpPrivateKey(pgpPublicKey.KeyId, pgpPublicKey.PublicKeyPacket, dummyPrivateKey));


                // Adds the RSA key as a subkey, certified by the DSA master key.
                keyRingGen.AddSubKey(pgpSks, hashedPcksEnc.Generate(), null);

                // Generate public key ring
                PgpSecretKeyRing secretRing = keyRingGen.GenerateSecretKeyRing();

                PgpPublicKeyRing pgpPubRing = keyRingGen.GeneratePublicKeyRing();

                // Only the public ring goes into the result. The secret ring generated just above
                // is not returned.
                x509KeysBundle.Add(pgpPubRing);

                return x509KeysBundle;
            }

            // A certificate was read, but its key isn't RSA.
            throw new Org.BouncyCastle.Security.Certificates.CertificateException("No X.509 RSA key found");
        }


        
        /// <summary>
        /// Adds public key to the keychain and collection. 
        /// Reloads KeyInformation if already found in the KeyStore.
        /// </summary>
        /// <param name="pubRing"></param>
        private KeyPairInformation On_AddPublicKey(PgpPublicKeyRing pubRing)
        {
            // Entries are keyed by the ring's master key id. An existing entry is reused and its
            // public ring replaced, so calling this again for the same ring doesn't duplicate it
            // in `keys`.
            KeyPairInformation kpinfo = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
            if (kpinfo == null)
            {
                kpinfo = new KeyPairInformation(this.asciiVersionHeader);
                this.keys.Add(pubRing.GetPublicKey().KeyId, kpinfo);
            }
            // The loop below indexes the master key and every subkey, so a search by a subkey's
            // hex id or fingerprint finds that key.
            kpinfo.PublicRing = pubRing;

            //
            // For every user add it to the collections
            //
            foreach (PgpPublicKey key in pubRing.GetPublicKeys())
            {
                // for every user id add it to the indexes
                foreach (string user in key.GetUserIds())
                {
                    // A user id seen for the first time gets a new list; otherwise the key id is
                    // appended unless already present, so re-adding a ring adds no duplicates.
                    if (userIds[user] == null)
                    {
                        IList keyEntry1 = BaseLib.CreateArrayList();
                        keyEntry1.Add(key.KeyId);
                        userIds.Add(user, keyEntry1);
                    }
                    else
                    {
                        IList keyEntry = (IList)userIds[user];
                        if (!keyEntry.Contains(key.KeyId))
                        {
                            keyEntry.Add(key.KeyId);
                        }
                    }
                }

                // Last writer wins: each key's fingerprint maps to exactly one key id.
                fingerprints[BaseLib.UTF8GetString(Hex.Encode(key.GetFingerprint()))] = key.KeyId;

                string hexID = KeyPairInformation.KeyIdToHex(key.KeyId);
                // Same create-or-append rule as for user ids, keyed by the key id's hex text.
                if (keyHexIds[hexID] == null)
                {
                    IList keyEntry1 = BaseLib.CreateArrayList();
                    keyEntry1.Add(key.KeyId);
                    keyHexIds.Add(hexID, keyEntry1);
                }
                else
                {
                    IList keyEntry = (IList)keyHexIds[hexID];
                    if (!keyEntry.Contains(key.KeyId))
                    {
                        keyEntry.Add(key.KeyId);
                    }
                }
            }
            return kpinfo;
        }

        /// <summary>
        /// Removes a key from the collection
        /// </summary>
        /// <param name="key"></param>
        private void On_RemovePublicKey(PgpPublicKey key)
        {
            // Reverses On_AddPublicKey for one key: drops its id from each user id list and from
            // its hex id list, deleting a list once it is empty, and removes its fingerprint
            // entry. Entries in `keys` are left alone.
            foreach (string user in key.GetUserIds())
            {
                IList keyEntry = (IList)userIds[user];
                if (keyEntry != null)
                {
                    for (int i = 0; i < keyEntry.Count; ++i)
                    {
                        if (((long)keyEntry[i]) == key.KeyId)
                        {
                            keyEntry.RemoveAt(i);
                        }
                        if (keyEntry.Count == 0)
                        {
                            userIds.Remove(user);
                        }
                    }
                }
            }
            fingerprints.Remove(BaseLib.UTF8GetString(Hex.Encode(key.GetFingerprint())));

            string hexKeyID = KeyPairInformation.KeyIdToHex(key.KeyId);

            IList hexKeyEntry = (IList)keyHexIds[hexKeyID];

            if (hexKeyEntry != null)
            {
                for (int i = 0; i < hexKeyEntry.Count; ++i)
                {
                    if (((long)hexKeyEntry[i]) == key.KeyId)
                    {
                        hexKeyEntry.RemoveAt(i);
                    }
                    if (hexKeyEntry.Count == 0)
                    {
                        keyHexIds.Remove(hexKeyID);
                    }
                }
            }
        }

        /// <summary>
        /// Removes de public key part of a ring from the collection.
        /// </summary>
        /// <param name="pubRing"></param>
        private void On_RemovePublicRing(PgpPublicKeyRing pubRing)
        {
            // Remove from the main collection
            keys.Remove(pubRing.GetPublicKey().KeyId);
            // Remove all its keys from the sub indexes.
            foreach (PgpPublicKey entry in pubRing.GetPublicKeys())
            {
                On_RemovePublicKey(entry);
            }
        }

        /// <summary>
        /// Ensures that if a public/private pair has both keys removed completely getPublicKeyEntry
        /// If the private part is removed while preserving the public key, updates the hash set.
        /// </summary>
        /// <param name="secRing"></param>
        private void On_RemoveSecretRing(PgpSecretKeyRing secRing)
        {
            // Called when a secret ring is removed. If any of its keys is absent from the public
            // bundle, the whole pair is gone: those keys are unindexed and the `keys` entry is
            // removed. Otherwise the public ring stays and only the private ring is detached.
            bool hasExpungedAnyKeys = false;
            IEnumerator keys = secRing.GetSecretKeys().GetEnumerator();
            while (keys.MoveNext())
            {
                PgpSecretKey key = (PgpSecretKey)keys.Current;
                if (!this.pubCollection.Contains(key.KeyId))
                {
                    hasExpungedAnyKeys = true;
                    On_RemovePublicKey(key.PublicKey);
                }
            }
            if (hasExpungedAnyKeys)
            {
                this.keys.Remove(secRing.GetPublicKey().KeyId);
            }
            else
            {
                ((KeyPairInformation)this.keys[secRing.GetPublicKey().KeyId]).PrivateRing = null;
            }
        }

        /// <summary>
        /// Rereads keys from the collection files.
        /// </summary>
        internal void On_LoadKeys()
        {
            // Full rebuild: all four tables are cleared, filled from every public ring, then
            // completed from the secret rings. Public rings must come first, so that a secret ring
            // finds its existing entry and only attaches to it.
            keys.Clear();
            keyHexIds.Clear();
            userIds.Clear();
            fingerprints.Clear();

            IEnumerator pubRings = pubCollection.GetKeyRings().GetEnumerator();
            while (pubRings.MoveNext())
            {
                PgpPublicKeyRing pubRing = (PgpPublicKeyRing)pubRings.Current;
                this.On_AddPublicKey(pubRing);
            }


            // Add keys that may have no pub keys
            IEnumerator secRings = secCollection.GetKeyRings().GetEnumerator();
            while (secRings.MoveNext())
            {
                PgpSecretKeyRing secRing = (PgpSecretKeyRing)secRings.Current;
                KeyPairInformation kpi = null;
                // A secret ring with no matching public ring gets a public ring built from its own
                // keys, so that it is still indexed by user id, hex id and fingerprint.
                if (!this.keys.Contains(secRing.GetPublicKey().KeyId))
                {
                    //since all public ring modifications will be processed first
                    // if this is a public only key, new kpi will be created.
                    IList pubKeys = BaseLib.CreateArrayList();
                    IEnumerator o = secRing.GetSecretKeys().GetEnumerator();
                    while (o.MoveNext())
                    {
                        object obj = o.Current;
                        PgpSecretKey key = (PgpSecretKey)obj;
                        // Keys without a public part are skipped; the remaining public keys are
                        // encoded back to back to form the bytes of a public ring.
                        if (key.PublicKey != null)
                        {
                            pubKeys.Add(key.PublicKey);
                        }
                    }

                    MemoryStream encRing = new MemoryStream();
                    IEnumerator i = pubKeys.GetEnumerator();
                    while (i.MoveNext())
                    {
                        object obj = i.Current;
                        PgpPublicKey pub = (PgpPublicKey)obj;
                        try
                        {
                            pub.Encode(encRing);
                        }
                        catch (IOException e)
                        {
                            throw new PGPException(e.Message, e);
                        }
                    }

                    PgpPublicKeyRing pubRingTmp = null;

                    try
                    {
                        pubRingTmp = new PgpPublicKeyRing(encRing.ToArray());
                    }
                    catch (IOException e)
                    {
                        throw new PGPException(e.Message, e);
                    }

                    // The entry is stored before On_AddPublicKey runs. On_AddPublicKey then finds
                    // and reuses it, sets the same ring again and fills the indexes.
                    kpi = new KeyPairInformation(this.asciiVersionHeader);
                    kpi.PublicRing = pubRingTmp;
                    this.keys.Add(secRing.GetPublicKey().KeyId, kpi);

                    On_AddPublicKey(pubRingTmp);
                }
                else
                {
                    //just add the secret keyring if such kpi already exists
                    kpi = (KeyPairInformation)this.keys[secRing.GetPublicKey().KeyId];
                }
                // Both paths leave `kpi` non-null, so every secret ring ends up attached to an
                // entry.
                kpi.PrivateRing = secRing;
            }
        }

     
        /// <summary>
        /// Reads OpenPGP objects until the stream ends and keeps only key rings. Signatures,
        /// one-pass signature lists, encrypted data lists and experimental packets are skipped; any
        /// other object type throws PGPException.
        /// </summary>
        internal IList loadKeysFromStream(Stream inStream, string password, out bool mustStop)
        {
            mustStop = false;

            IList pgpRings = BaseLib.CreateArrayList();
            try
            {
                PgpObjectFactory2 pgpIn = new PgpObjectFactory2(inStream);
                // Sets the LoadingKey flag on the PgpObjectFactory2 before the first object is
                // read.
                pgpIn.LoadingKey = true;

                Object obj = pgpIn.NextPgpObject();

                while (obj != null)
                {
                    if (obj is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)obj;
                        pgpRings.Add(pubRing);

                    }
                    else if (obj is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)obj;

                        // A null password accepts secret rings unchecked. Any other password,
                        // including an empty one, must unlock at least one key of the ring, or the
                        // whole load fails with WrongPasswordException.
                        if (password == null || this.IsKeyPasswordConfirmed(secRing, password.ToCharArray()))
                        {
                            pgpRings.Add(secRing);
                        }
                        else
                        {
                            throw new WrongPasswordException("Secret key password is incorrect.");
                        }
                    }
                    else
                         if (obj is PgpExperimental || obj is PgpOnePassSignatureList ||
                         obj is PgpSignatureList || obj is PgpEncryptedDataList)
                    {
                        //good & ignored
                    }
                    else
                    {
                        throw new PGPException("Unexpected object found in stream: " + obj.GetType().FullName);
                    }
                    obj = pgpIn.NextPgpObject();

                }
            }
            catch (UnknownKeyPacketsException)
            {
                // this is the correct key type but is encoded in a different format (BCPG_10, BCPG_12, etc.) and we won't be able to home with the currnent
                // version of BouncyCastle (2016-03-30) or other backward compliant keys 
                // so we must stop trying looping for other keys
                mustStop = true;
            }


            return pgpRings;
        }

        /// <summary>
        /// Tries the password on every secret key in the ring and succeeds if at least one key
        /// unlocks. For example, a ring whose master key uses another password but whose one subkey
        /// unlocks gives a count of 1, so the result is true. Any exception from extraction counts
        /// as a failure for that key.
        /// </summary>
        internal bool IsKeyPasswordConfirmed(PgpSecretKeyRing secRing, char[] keyPass)
        {
            int keyCount = 0;            
            IEnumerator secretKeys = secRing.GetSecretKeys().GetEnumerator();
            while (secretKeys.MoveNext())
            {
                PgpSecretKey key = (PgpSecretKey)secretKeys.Current;
               
                try
                {
                    PgpPrivateKey test = key.ExtractPrivateKey(keyPass);
                  
                    keyCount++;
                }
                catch (System.Exception) { /* Wrong password */ }
            }
           
            return (keyCount != 0);
        }

        /// <summary>
        /// Throws detailed exception - used for proper parameter validation.
        /// </summary>
        /// <param name="argumentName"></param>
        /// <param name="argumentValue"></param>
        /// <param name="possibleValues"></param>
        private static void GenerateKeyPairException(String argumentName, String argumentValue, String possibleValues)
        {
            // Message format: "Wrong value for parameter X: V. Must be one of L", built from the
            // three arguments; this method never returns normally.
            throw new System.ArgumentException("Wrong value for parameter " + argumentName + ": " + argumentValue + ". Must be one of " + possibleValues);
        } 

        private String normalizeHexId(String hexId)
        {
            // Strips a leading "0x" in either case and uppercases the rest, so "0xab12cd34"
            // becomes "AB12CD34".
            String normalizedHex = hexId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hexId.Substring(2) : hexId;
            return normalizedHex.ToUpper();
        }
        /// <summary>
        /// Short key id form: 7 or 8 hex digits, optionally prefixed with 0x.
        /// </summary>
        private static System.Text.RegularExpressions.Regex regexHex =
            new System.Text.RegularExpressions.Regex("^(0x)?[A-Fa-f0-9]{7,8}$");

        /// <summary>
        /// Long key id form: 14 to 16 hex digits, optionally prefixed with 0x.
        /// </summary>
        private static System.Text.RegularExpressions.Regex longRegexHex =
            new System.Text.RegularExpressions.Regex("^(0x)?[A-Fa-f0-9]{14,16}$");

        #region DEFINE CYPHERS
        private static string p1024 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";
        private static string g1024 = "2";

        private static string p1536 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA237327FFFFFFFFFFFFFFFF";
        private static string g1536 = "2";

        private static string p2048 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";
        private static string g2048 = "2";

        private static string p3072 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF";
        private static string g3072 = "2";

        private static string p4096 = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF";
        private static string g4096 = "2";
        #endregion

        internal byte[] ReadCollection(PgpLiteralData ld)
        {
            // Reads the whole literal data body into memory in one array.
            return Streams.ReadAll(ld.GetInputStream());
        }

         internal void WriteCollection(Stream cOut, string name, DateTime date, byte[] encoding)
        {
            PgpLiteralDataGenerator ldGen = new PgpLiteralDataGenerator();
            // Writes the bytes as one binary literal data packet with the given name and date. The
            // length is declared up front, so exactly `encoding.Length` bytes must be written.
            using (Stream out_ = ldGen.Open(cOut, PgpLiteralData.Binary, name, encoding.Length, date))
            {
                out_.Write(encoding, 0, encoding.Length);
                ldGen.Close();
            }
        }

        private void Debug(string message)
        {
            // The message is built only when a handler is attached, so logging costs nothing
            // otherwise.
            if (this.LogMessageEvent != null)
            {
                LogEventArgs evArgs = new LogEventArgs(message);
                this.LogMessageEvent(this, evArgs);
            }
        }

        private void Debug(string message, string param)
        {
            if (this.LogMessageEvent != null)
            {
                // `message` is a format string and the `param` text is inserted at {0}.
                LogEventArgs evArgs = new LogEventArgs(String.Format(message,param));
                this.LogMessageEvent(this, evArgs);
            }
        }

        private void Debug(string message, long param)
        {
            if (this.LogMessageEvent != null)
            {
                // The key id is formatted as hex before being inserted at {0}, so logs show the
                // same form as KeyHexId.
                LogEventArgs evArgs = new LogEventArgs(String.Format(message, KeyPairInformation.KeyIdToHex(param)));
                this.LogMessageEvent(this, evArgs);
            }
        }
    }
}
