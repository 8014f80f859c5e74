/*
 * Reads OpenPGP, X.509 and PKCS#12 key material into the KeyStore and keeps its in-memory lookup
 * tables in step with the public and secret ring collections. The public Import overloads open a
 * file or stream and reach ImportKeyStream, which calls loadKeyStream to parse every key ring and
 * then imports each ring on its own before saving once. loadKeyStream tries armored or binary
 * OpenPGP first, then a single X.509 certificate, then a PKCS#12 container, stopping at the first
 * format that yields keys. On_LoadKeys rebuilds the keys, userIds, fingerprints and keyHexIds
 * tables from both collections, and the On_Add and On_Remove helpers update those same tables.
 * FindSecretKeyRing raises OnKeyNotFound so a handler can add a missing secret ring before the
 * lookup is retried.
 */
using CalvoRia.BC;
using System.Text.RegularExpressions;
using System;
using System.IO;
using System.Collections;

using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;

using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Utilities;
using Org.BouncyCastle.Asn1.X509;


using CalvoRia.Pgp.Util;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

using Org.BouncyCastle.Crypto;

using Org.BouncyCastle.Security.Certificates;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Asn1.Mozilla;

namespace CalvoRia.Pgp {
    /// <summary>
    /// public and private key storage. Other classes obtain their keys
    /// from this KeyStore class.
    /// </summary>
    public partial class KeyStore {
        /// <summary>
        /// Accepts 7 or 8 hex digits with an optional lowercase 0x prefix, for example
        /// "0x12AB34CD"; GetSecretKeyRingCollection uses it to decide whether a user ID string that
        /// matched nothing should be retried as a key ID.
        /// </summary>
        private static Regex regexHex = new Regex("^(0x)?[A-Fa-f0-9]{7,8}$");
        /// <summary>
        /// Same as regexHex but for 14 to 16 hex digits, so a full 64-bit key ID such as
        /// "0x0123456789ABCDEF" also qualifies for the key ID fallback.
        /// </summary>
        private static Regex longRegexHex = new Regex ("^(0x)?[A-Fa-f0-9]{14,16}$");

#region Events and their arguments
        /// <summary>
        /// Signature of handlers for OnKeyNotFound; the handler gets the store itself so it can add
        /// the missing key before the caller searches again.
        /// </summary>
        public delegate void KeyNotFoundHandler (KeyStore store, KeyNotFoundEventArgs e);
        public delegate void SaveHandler (KeyStore store, EventArgs e);

        /// <summary>
        /// Event arguments fired when a key is not found in the KeyStore and is being searched from outside resource.
        /// </summary>
        public class KeyNotFoundEventArgs : EventArgs {
            /// <summary>
            /// keyId is set only through the KeyId setter, which keeps keyHexId in step with it;
            /// isPublic is false when a secret ring is being searched for, as in FindSecretKeyRing.
            /// </summary>
            private long keyId;
            internal bool isPublic = true;
            internal string keyHexId = string.Empty;
            internal string userId = string.Empty;
            public KeyNotFoundEventArgs(bool isPublic) {
                this.isPublic = isPublic;
            }

            public bool IsPublic {
                get {
                    return isPublic;
                }
                
            }
            /// <summary>
            /// Setting the ID also recomputes KeyHexId, so a handler can read either form after the
            /// store assigns this property.
            /// </summary>
            public long KeyId {
                set {
                    this.keyId = value;
                    this.keyHexId = KeyPairInformation.KeyIdToHex(this.keyId );                        
                }

                get {
                    return keyId;
                }
            }

            public string KeyHexId {
                get {
                    return keyHexId;
                }
            }

            public string UserId {
                get {
                    return userId;
                }
            }
        }
#endregion

        #region Private methods

        /// <summary>
        /// Looks up a secret ring by key ID and gives OnKeyNotFound subscribers one chance to
        /// supply it before failing. With no subscriber, or if the retry still finds nothing,
        /// WrongPrivateKeyException is thrown, so callers never receive null.
        /// </summary>
        internal PgpSecretKeyRing FindSecretKeyRing(long keyId) {
            PgpSecretKeyRing ring = GetSecretKeyRing(keyId);
            if (ring == null && OnKeyNotFound != null) {
                KeyNotFoundEventArgs e= new KeyNotFoundEventArgs(false);
                e.KeyId = keyId;
                OnKeyNotFound.Invoke(this, e);
                // Second lookup after the handlers have run, so a ring a handler imported into
                // secCollection is found here.
                ring = GetSecretKeyRing(keyId);
            }
            if (ring == null) {
                throw new WrongPrivateKeyException("no key found with keyID: " + keyId);
            }

            return ring;
        }

        /// <summary>
        /// Collects secret rings whose user IDs match userID, using the store's partialMatch
        /// setting and ignoring case when caseSensitiveMatch is false. Only when that finds nothing
        /// and the text looks like a 7-8 or 14-16 digit hex key ID is it treated as a key ID; the
        /// result may be empty but is never null.
        /// </summary>
        private ICollection GetSecretKeyRingCollection(string userID) {
            IList keys = BaseLib.CreateArrayList();
            IEnumerator it = this.secCollection.GetKeyRings(userID, partialMatch, !this.caseSensitiveMatch).GetEnumerator();
            while (it.MoveNext()) {
                PgpSecretKeyRing ring = (PgpSecretKeyRing)it.Current;
                keys.Add(ring);
            }

            if (keys.Count == 0) {
                //not found, try hex ID
                if (regexHex.IsMatch(userID) || longRegexHex.IsMatch(userID)) {
                    // A hex string that parses to an ID with no ring simply leaves the list empty
                    // rather than throwing.
                    PgpSecretKeyRing sring = GetSecretKeyRing(GetKeyIdForKeyIdHex(userID));
                    if (sring != null) {
                        keys.Add(sring);
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// gets the private key for the given keyID
        /// </summary>
        /// <param name="keyID">The key ID</param>
        /// <returns>The private key</returns>
        private PgpSecretKeyRing GetSecretKeyRing(long keyID) {
            try {
                // BouncyCastle library errors are rethrown as WrongPrivateKeyException so callers
                // handle a single exception type for secret key lookups.
                return secCollection.GetSecretKeyRing(keyID);
            } catch (PgpException e) {
                throw new WrongPrivateKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// Adds a signing-only subkey to the ring generator. The subkey signs a primary key binding
        /// over the master and subkey public keys, and that back signature is embedded in the
        /// binding's hashed subpackets, which ties the subkey to this master.
        /// </summary>
        private void AddSigningSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair sigKeyPair, PgpKeyPair masterPair)  {
            PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
            
            subpacketGenerator.SetKeyFlags(false, KeyFlags.SignData);
            // The back signature uses the subkey's own algorithm with SHA-1 and is made with the
            // subkey's private key, not the master's.
            PgpSignatureGenerator backSigGen = new PgpSignatureGenerator(sigKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
            backSigGen.InitSign(PgpSignature.PrimaryKeyBinding, sigKeyPair.PrivateKey);
            subpacketGenerator.SetEmbeddedSignature(false, backSigGen.GenerateCertification(masterPair.PublicKey, sigKeyPair.PublicKey));
            ringGen.AddSubKey(sigKeyPair, subpacketGenerator.Generate(), null);
        }

        /// <summary>
        /// Adds a subkey flagged for encrypting both communications and storage; unlike a signing
        /// subkey it needs no embedded back signature.
        /// </summary>
        private void AddEncryptionSubKey(PgpKeyRingGenerator ringGen, PgpKeyPair encKeyPair) {
            PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
            subpacketGenerator.SetKeyFlags(false, KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);
            ringGen.AddSubKey(encKeyPair,
                subpacketGenerator.Generate(), null);
        }
        #endregion
        #region Internal methods

        /// <summary>
        /// Parses every ring in keyStream, checking secret rings against password when one is
        /// given, then imports each ring again through the single-stream ImportPublicKey or
        /// ImportPrivateKey. Results are keyed by KeyId, so a ring that appears twice yields one
        /// entry and the later one wins. Save runs once after all rings are imported.
        /// </summary>
        internal KeyPairInformation[] ImportKeyStream(Stream keyStream, String password) {
            Debug("Importing OpePGP key ring.");

            IDictionary tempOut = BaseLib.CreateHashtable();
            IList pgpObjects = (IList)loadKeyStream(keyStream, password);
            foreach (object pgpObject in pgpObjects) {
                if (pgpObject is PgpPublicKeyRing) {
                    PgpPublicKeyRing ring = (PgpPublicKeyRing)pgpObject;
                    // The ring is re-encoded and passed on as a fresh stream so that public and
                    // secret rings follow the same path as a single-key import.
                    KeyPairInformation info = ImportPublicKey(new MemoryStream(ring.GetEncoded()));
                    tempOut[info.KeyId] = info;
                }
                else if (pgpObject is PgpSecretKeyRing) {
                    PgpSecretKeyRing ring = (PgpSecretKeyRing)pgpObject;

                    KeyPairInformation info = ImportPrivateKey(new MemoryStream(ring.GetEncoded()));
                    tempOut[info.KeyId] = info;
                }
            }
            // Persists once after the whole batch instead of once per ring.
            Save(false);
            return BaseLib.ToArray<KeyPairInformation>(tempOut.Values);
        }
        /// <summary>
        /// Opens the file only for the duration of the parse; the stream is disposed even if
        /// parsing throws.
        /// </summary>
        protected virtual IList loadKeyFile(String keyFile, String password) {
            using(Stream fs = File.OpenRead(keyFile)) {
                return loadKeyStream(fs, password);
            }
        }

        /// <summary>
        /// Returns every key ring found in the stream. Formats are tried in order: OpenPGP (armored
        /// or binary), then a DER X.509 certificate, then PKCS#12, and a later format is tried only
        /// when the earlier ones produced no keys. An empty list means none of them matched.
        /// </summary>
        private IList loadKeyStream(Stream keyStream, String password) {


            // Every later fallback rewinds this stream, so it must support seeking; a non-seekable
            // input is copied in full into memory first.
            Stream copiedStream = new MemoryStream();

            //the key stream can not be sought and thus will fail loading
            //copy and try again
            if (keyStream.CanSeek) copiedStream = keyStream;
            else BaseLib.PipeAll(keyStream, copiedStream);

            copiedStream.Position = 0;
            keyStream = copiedStream;


            IList keys = BaseLib.CreateArrayList();
            bool mustStop = false;

            Stream pgpStream;
            try {
                pgpStream = BaseLib.CleanGnuPGBackupKeys(keyStream);

                pgpStream = PgpUtilities.GetDecoderStream(pgpStream);
            } catch (ArmoredInputException) {
                // Binary data such as a DER certificate or PKCS#12 store is read as armor, whose
                // header check fails when a line break and a dash are followed by bytes that are not
                // UTF-8. It holds no OpenPGP key, and the X.509 readers below take it.
                pgpStream = new MemoryStream();
            }
            // An armored input can hold several armored blocks one after another, so reading
            // repeats until the armored stream reports its end.
            if (pgpStream is ArmoredInputStream) {
                ArmoredInputStream ais = (ArmoredInputStream)pgpStream;
                while (!ais.IsEndOfStream()) {

                    foreach (object pgpObject in loadKeysFromStream(ais, password, out mustStop)) {
                        keys.Add(pgpObject);
                    }
                    // mustStop is set when a block holds packets that cannot be parsed; reading
                    // stops there and keeps the rings gathered from earlier blocks.
                    if (mustStop) break;


                }

            } else {
                keys = loadKeysFromStream(pgpStream, password, out mustStop);

            }

            if (keys.Count == 0) {
                //could it be X.509?
                copiedStream.Position = 0;
                pgpStream = copiedStream;

                try {
                    // A successful certificate read returns at once, so the PKCS#12 step below
                    // runs only when the X.509 reader throws CertificateException.
                    return LoadKeysFromX509Stream(keyStream, password);
                }
                catch (CertificateException) {

                }
            }

            if (keys.Count == 0) {
                //could it be PKCS#12?
                copiedStream.Position = 0;
                pgpStream = copiedStream;
                try {
                    // The password is passed through to open the container; a null result from the
                    // helper leaves the list empty.
                    PgpSecretKeyRingBundle secRings = BaseLib.CreatePgpSecretKeyRingBundleFromX509(pgpStream, password);
                    if (secRings != null) {
                        IEnumerator rings = secRings.GetKeyRings().GetEnumerator();
                        while (rings.MoveNext()) {

                            keys.Add((PgpSecretKeyRing)rings.Current);

                        }
                    }
                } catch (IOException e) {

                    // A MAC failure is reported as a wrong password only when a non-empty password
                    // was given; with no password the same error is ignored and an empty list is
                    // returned.
                    if (!string.IsNullOrEmpty(password) && e.Message.IndexOf("MAC invalid") != -1) {
                        throw new WrongPasswordException(e.Message);
                    }
                } catch (InvalidCastException) {
                    //not a pkcs#12 key container

                } catch (NullReferenceException) {

                }
            }

            return keys;
        }

        /// <summary>
        /// Turns one X.509 certificate holding an RSA key into an OpenPGP public ring. A freshly
        /// generated DSA key becomes the master key, and the certificate's RSA key is added as a
        /// subkey with sign and encrypt flags. Any other key type, or a stream with no certificate,
        /// throws CertificateException, which loadKeyStream catches.
        /// </summary>
        private IList LoadKeysFromX509Stream(Stream keyStream, String password) {



            IList keys = BaseLib.CreateArrayList();
            X509Certificate x509Cert = new X509CertificateParser().ReadCertificate (keyStream);
            if (x509Cert == null) throw new CertificateException();


            AsymmetricKeyParameter publicKey = x509Cert.GetPublicKey();
            if (publicKey is RsaKeyParameters) {
                // The certificate's NotBefore is used as the key creation time, so the same
                // certificate gives the same RSA subkey ID on every import.
                PgpPublicKey pubKey = new PgpPublicKey (PublicKeyAlgorithmTag.RsaGeneral, publicKey, x509Cert.NotBefore);
                // The user ID of the new ring is built from the certificate's subject name.
                String alias = BaseLib.CreateAliasFromX509Name(x509Cert.SubjectDN);


                //Generate dummy key based on master key

                DsaParametersGenerator pGen = new DsaParametersGenerator();
                // The DSA parameters and key are random on every call, so importing the same
                // certificate twice yields two different master keys and master key IDs.
                pGen.Init(1024, 25, new SecureRandom());
                DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(), pGen.GenerateParameters());

                DsaKeyPairGenerator dGen = new DsaKeyPairGenerator();
                dGen.Init(dsaParams);

                AsymmetricCipherKeyPair dsaKey = dGen.GenerateKeyPair();

                DateTime now = DateTime.UtcNow;
                // useUtcDate chooses whether the master key's creation time is UTC or local time.
                if (!this.useUtcDate)
                {
                    now = DateTime.Now;
                }

                PgpKeyPair dummyMasterKey = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKey, now);

                PgpSignatureSubpacketGenerator signatureSubpacketGenerator = new PgpSignatureSubpacketGenerator();
                // Expiration equals the certificate's lifetime in seconds; a certificate valid for
                // 365 days gives 31,536,000 seconds.
                TimeSpan validity = x509Cert.NotAfter.Subtract (x509Cert.NotBefore);
                signatureSubpacketGenerator.SetKeyExpirationTime (false, (long)validity.TotalSeconds);
                // The DER bytes of the certificate are put into a notation as they are.
                signatureSubpacketGenerator.AddCustomSubpacket (BaseLib.CreateBinaryNotationData ("x509certificate@pgp.com", x509Cert.GetEncoded()));
                // The master key may only certify, and its user ID is marked as primary.
                signatureSubpacketGenerator.SetKeyFlags (false, KeyFlags.CertifyOther);
                signatureSubpacketGenerator.SetPrimaryUserId(false, true);

                char[] passPhrase = "dummy password".ToCharArray();
                bool generateMasterKey = true;
                PgpKeyRingGenerator keyRingGenerator = new PgpKeyRingGenerator (
                    PgpSignature.DefaultCertification, //signatureType
                    dummyMasterKey, //master key
                    alias, //identity
                    SymmetricKeyAlgorithmTag.Cast5, //encAlgorithm
                    passPhrase, //passPhrase
                    generateMasterKey,
                    signatureSubpacketGenerator.Generate(), //hashedPackets
                    null, //unhashedPackets
                    new SecureRandom() //rand
                );

                RsaPrivateCrtKeyParameters dummyCrtPars = new RsaPrivateCrtKeyParameters (((RsaKeyParameters)publicKey).Modulus, new BigInteger ("1"), new BigInteger ("1"),
                    new BigInteger ("3"), new BigInteger ("5"), new BigInteger ("1"), new BigInteger ("1"), new BigInteger ("1"));

                PgpKeyPair encryptKp = new PgpKeyPair (pubKey, new PgpPrivateKey (pubKey.KeyId, pubKey.PublicKeyPacket, dummyCrtPars));

                PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();

                // These flags are written as critical and allow the RSA subkey to sign and to
                // encrypt.
                subpacketGenerator.SetKeyFlags (true, KeyFlags.SignData | KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);

                keyRingGenerator.AddSubKey (encryptKp,
                    subpacketGenerator.Generate(), null);

                keyRingGenerator.GenerateSecretKeyRing();


                // Only the public ring goes into the result list.
                PgpPublicKeyRing pubRing = keyRingGenerator.GeneratePublicKeyRing();

                keys.Add (pubRing);

                return keys;
            }
            throw new CertificateException("No X.509 RSA key found");
        }
        /// <summary>
        /// Adds or refreshes the entry for a public ring and indexes every key in it. The entry in
        /// keys is found by the master key ID and created if missing, and its PublicRing is
        /// replaced in both cases. Each key ID is then added to the user ID and hex ID lists, with
        /// no duplicates, and its fingerprint is mapped to its key ID.
        /// </summary>
        private KeyPairInformation On_AddPublicKey(PgpPublicKeyRing pubRing) {
            KeyPairInformation info = (KeyPairInformation) keys[pubRing.GetPublicKey().KeyId];
            if (info == null) {
                info = new KeyPairInformation(this.asciiVersionHeader);
                keys.Add(pubRing.GetPublicKey().KeyId, info);
            }
            info.PublicRing = pubRing;
            foreach(PgpPublicKey key in pubRing.GetPublicKeys()) {
                foreach (string userId in key.GetUserIds()) {
                    // A user ID maps to a list because several keys can carry the same user ID; a
                    // key ID is added only once per list.
                    if (userIds[userId] == null) {
                        IList lst = BaseLib.CreateArrayList();
                        lst.Add(key.KeyId);
                        userIds.Add(userId, lst);
                    } else {
                        IList lst = (IList) userIds[userId];
                        if (!lst.Contains(key.KeyId)) {
                            lst.Add(key.KeyId);
                        }
                    }
                }                            
                
                // The fingerprint table holds one key ID per fingerprint, and a later key with the
                // same fingerprint overwrites the earlier one.
                fingerprints[BaseLib.UTF8GetString(Hex.Encode(key.GetFingerprint()))] = key.KeyId;

                var keyHexId = KeyPairInformation.KeyIdToHex(key.KeyId);


                // Hex IDs are kept as lists, like userIds, so one hex string can lead to more than
                // one key ID.
                if (keyHexIds[keyHexId] == null) {
                    IList lst = BaseLib.CreateArrayList();
                    lst.Add(key.KeyId);
                    keyHexIds.Add(keyHexId, lst);
                } else {
                    IList lst = (IList) keyHexIds[keyHexId];
                    if (!lst.Contains(key.KeyId)) {
                        lst.Add(key.KeyId);
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Removes one key from the user ID, fingerprint and hex ID tables without touching keys. A
        /// list entry is dropped once its last key ID is gone, so empty lists never remain in the
        /// tables.
        /// </summary>
        private void On_RemovePublicKey(PgpPublicKey key) {
            foreach (string userId in key.GetUserIds()) {
                IList lst = (IList) userIds[userId];
                if (lst != null) {
                    for(int i = 0; i < lst.Count; i++) {
                        if ((long)lst[i] == key.KeyId)
                        {
                            // Moving i back one step makes the loop check the element that just
                            // shifted into position i.
                            lst.RemoveAt(i--);
                        }
                        // With a single matching ID the list becomes empty here and the user ID
                        // entry is removed; the loop then stops because the count is zero.
                        if (lst.Count == 0) {
                            userIds.Remove(userId);
                        }
                    }
                }
            }            
            fingerprints.Remove(BaseLib.UTF8GetString(Hex.Encode (key.GetFingerprint())));

            var hexId = KeyPairInformation.KeyIdToHex(key.KeyId);
            IList lst2 = (IList)keyHexIds[hexId];
            if (lst2 != null) {
                for (int i = 0; i < lst2.Count; i++) {
                    if ((long)lst2[i] == key.KeyId)
                    {
                        lst2.RemoveAt(i--);
                    }
                    if (lst2.Count == 0) {
                        keyHexIds.Remove(hexId);
                    }
                }
            }
        }
        /// <summary>
        /// Drops the entry for the ring's master key ID and then unindexes every key of the ring,
        /// subkeys included.
        /// </summary>
        private void On_RemovePublicRing(PgpPublicKeyRing pubRing) {        
            keys.Remove(pubRing.GetPublicKey().KeyId);
            foreach(PgpPublicKey key in pubRing.GetPublicKeys()) {
                On_RemovePublicKey(key);
            }            
        }
        /// <summary>
        /// Detaches a secret ring. If any of its keys has no public counterpart in pubCollection,
        /// those keys are unindexed and the whole entry is removed. Otherwise the public side stays
        /// and only PrivateRing is cleared.
        /// </summary>
        private void On_RemoveSecretRing(PgpSecretKeyRing secRing) {
            //remove the KeyValuePair object only in case there is no match for one of its keys in the public collection

            Boolean removeKeyPair = false;
            foreach(PgpSecretKey secKey in secRing.GetSecretKeys()) {
                if (!pubCollection.Contains(secKey.KeyId)) {
                    //remove key from User ID indices
                    removeKeyPair = true;
                    On_RemovePublicKey(secKey.PublicKey);
                }
            }

            if (removeKeyPair) {                
                keys.Remove(secRing.GetPublicKey().KeyId);
            } else {
                KeyPairInformation info = (KeyPairInformation) keys[secRing.GetPublicKey().KeyId];
                info.PrivateRing = null;
            }
        }

        /// <summary>
        /// Rebuilds all four lookup tables from pubCollection and secCollection. Public rings go
        /// first so that each secret ring can attach to an existing entry. A secret ring whose
        /// master key has no public ring gets one built from the public parts of its own keys, so
        /// every entry ends up with a PublicRing.
        /// </summary>
        internal void On_LoadKeys() {
            keys.Clear();
            keyHexIds.Clear();
            userIds.Clear();
            fingerprints.Clear();
            foreach(PgpPublicKeyRing pubRing in pubCollection.GetKeyRings()) {               
                On_AddPublicKey(pubRing);
            }
            foreach(PgpSecretKeyRing secRing in secCollection.GetKeyRings()) {
                KeyPairInformation info = null;
                // keys is indexed by master key ID, so the secret ring's master ID decides whether
                // a public entry already exists.
                if (!keys.Contains(secRing.GetPublicKey().KeyId)) {
                    IList pubKeys = BaseLib.CreateArrayList();

                    foreach(PgpSecretKey key in secRing.GetSecretKeys()) {                        
                        if (key.PublicKey != null)
                        {
                            pubKeys.Add(key.PublicKey);
                        }
                    }
                    // The public keys are written one after another into one buffer, which then
                    // parses as a single public ring; any encoding failure becomes PGPException.
                    MemoryStream pubIn = new MemoryStream();
                    foreach(PgpPublicKey key in pubKeys) {
                        try {
                            key.Encode(pubIn);
                        } catch (IOException e) {
                            throw new PGPException(e.Message, e);
                        }
                    }
                    PgpPublicKeyRing pubRing = null;
                    try {
                        pubRing = new PgpPublicKeyRing(pubIn.ToArray());
                    } catch (IOException e) {
                        throw new PGPException(e.Message, e);
                    }
                    info = new KeyPairInformation(this.asciiVersionHeader);
                    info.PublicRing = pubRing;
                    // The entry is added before On_AddPublicKey runs, so that call finds and
                    // reuses it instead of creating a second one, and then indexes user IDs,
                    // fingerprints and hex IDs.
                    keys.Add(secRing.GetPublicKey().KeyId, info);
                    On_AddPublicKey(pubRing);
                } else {
                    info = (KeyPairInformation) keys[secRing.GetPublicKey().KeyId];
                }
                // Both branches end with the secret ring attached to the entry for its master key.
                info.PrivateRing = secRing;
            }
        }

        /// <summary>
        /// Reads PGP objects in sequence and returns the public and secret key rings found.
        /// Signature lists, encrypted data lists and experimental packets are skipped, and any
        /// other object type raises PGPException. When password is not null, every secret ring must
        /// pass IsKeyPasswordConfirmed or WrongPasswordException is thrown, even for an empty
        /// password. An UnknownKeyPacketsException ends the read and sets mustStop, and the rings
        /// read up to that point are still returned.
        /// </summary>
        internal IList loadKeysFromStream(Stream inStream, String password, out Boolean mustStop) {
            mustStop = false;
            IList keyList = BaseLib.CreateArrayList ();
            try {
                PgpObjectFactory2 pgpFact = new PgpObjectFactory2(inStream);
                // LoadingKey is set before the first read so the factory parses in key loading
                // mode.
                pgpFact.LoadingKey = true;
                object pgpObject = pgpFact.NextPgpObject();

                while (pgpObject != null) {
                    if (pgpObject is PgpPublicKeyRing) {
                        PgpPublicKeyRing pub = (PgpPublicKeyRing) pgpObject;
                        keyList.Add(pub);
                    } else if (pgpObject is PgpSecretKeyRing) {
                        PgpSecretKeyRing sec = (PgpSecretKeyRing) pgpObject;
                        if (password == null || IsKeyPasswordConfirmed(sec, password.ToCharArray())) 
                            keyList.Add(sec);
                        else
                            throw new WrongPasswordException("Secret key password is incorrect.");
                    } else if ((pgpObject is PgpExperimental)
                        || (pgpObject is PgpOnePassSignatureList)
                        || (pgpObject is PgpSignatureList)
                        || (pgpObject is PgpEncryptedDataList)) {
                        //do nothing
                    } else {
                        throw new PGPException("Unexpected object found in stream: " + pgpObject.GetType().FullName);
                    }
                    pgpObject = pgpFact.NextPgpObject();                    

                }

            } catch (UnknownKeyPacketsException) {
                mustStop = true;
            }

            return keyList;
        }

        /// <summary>
        /// Returns true if at least one secret key in the ring decrypts with keyPass; any exception
        /// from a key counts as a failure. For example, a master key that opens and a subkey that
        /// does not give matches = 1, so the ring is accepted.
        /// </summary>
        internal Boolean IsKeyPasswordConfirmed(PgpSecretKeyRing secRing, char[] keyPass) {
            int matches = 0;
            foreach (PgpSecretKey key in secRing.GetSecretKeys()) {
                try {
                    key.ExtractPrivateKey(keyPass);
                    matches++;
                } catch (Exception) {
                }
            }
            return matches != 0;
        }

        #endregion

        /// <summary>
        /// Always throws; builds the message from the three parts, so ("size", "100", "1024, 2048")
        /// gives "Wrong value for parameter size: 100. Must be one of 1024, 2048".
        /// </summary>
        private static void GenerateKeyPairException(string argumentName, string argumentValue, string possibleValues)
        {
            throw new System.ArgumentException("Wrong value for parameter " + argumentName + ": " + argumentValue + ". Must be one of " + possibleValues);
        }

        /// <summary>
        /// Reads the literal data packet's content to its end and returns all of it as a byte
        /// array.
        /// </summary>
        internal byte[] ReadCollection(PgpLiteralData ld)
        {
            return Org.BouncyCastle.Utilities.IO.Streams.ReadAll(ld.GetInputStream());
        }

        /// <summary>
        /// Wraps encoding in a binary literal data packet carrying name and date and writes it to
        /// cOut. The declared length is encoding.Length, so the whole array must be written. The
        /// generator is closed inside the using block, before the returned stream is disposed.
        /// </summary>
        internal void WriteCollection(Stream cOut, String name, DateTime date, byte[] encoding)
        {
            System.IO.Stream stream;

            PgpLiteralDataGenerator genr = new PgpLiteralDataGenerator();
            var lengthOfByte = encoding.Length;
            using (stream = genr.Open(cOut, PgpLiteralData.Binary, name, lengthOfByte, date))
            {
                stream.Write(encoding, 0, encoding.Length);
                genr.Close();
            }
        }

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


        /// <summary>
        /// Imports PGP private key from file.
        /// </summary>
        /// <param name="privateKeyFile">the file containing the PGP private key</param>
        public KeyPairInformation ImportPrivateKey(FileInfo privateKeyFile)
        {

            // A null argument fails here with the parameter name, before any file access.
            if (privateKeyFile == null) throw new ArgumentNullException("privateKeyFile");

            // No password is passed, so secret rings in the file are imported without a password
            // check.
            return ImportPrivateKey(privateKeyFile.FullName, null);
        }

        /// <summary>
        /// Imports PGP key ring from file. The key ring must contain both public and private keys
        /// 
        /// @param keyRingFileName - The name of the file containing the keys to be imported
        /// </summary>
        /// <returns>list of the imported keys</returns>
        public KeyPairInformation[] ImportKeyRing(String keyRingFileName)
        {
            using (Stream inStream = BaseLib.ReadFileOrAsciiString(keyRingFileName, "keyRingFileName"))
            {
                // No password is passed, so secret rings are not checked against one.
                return ImportKeyStream(inStream, null);
            }
        }        
        /// <summary>
        /// Imports PGP public key from file.
        /// 
        /// @param publicKeyFile the file containing the PGP public key
        /// </summary>
        public KeyPairInformation ImportPublicKey(FileInfo publicKeyFile)
        {

            // A null argument fails here with the parameter name, before any file access.
            if (publicKeyFile == null) throw new ArgumentNullException("publicKeyFile");

            return ImportPublicKey(publicKeyFile.FullName);
        }
        /// <summary>
        /// Imports PGP public key from file.
        /// 
        /// @param publicKeyFileName   the full path to the file containing the PGP public key
        /// </summary>
        public KeyPairInformation ImportPublicKey(String publicKeyFileName)
        {
            // The helper receives the parameter name along with the value; the stream it returns
            // is disposed once the import has finished.
            using (Stream inStream = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
            {
                return ImportPublicKey(inStream);
            }
        }        

        /// <summary>
        /// imports PGP private key from file. <b>If possible please use<br/> ImportPrivateKey(String privateKeyFileName, String password)</b>
        /// 
        /// @param privateKeyFileName - String
        /// The full path to the file containing the PGP private key
        /// </summary>
        public KeyPairInformation ImportPrivateKey(String privateKeyFileName) {
            // Passes a null password, which skips the secret ring password check.
            return ImportPrivateKey(privateKeyFileName, null);
        }
        /// <summary>
        /// imports PGP private key from file and checks is the password correct
        /// 
        /// @param privateKeyFileName - String
        /// The full path to the file containing the PGP private key
        /// @param password - String
        /// The password used to protect the PGP private key. If the password is not correct a {@link WrongPasswordException} exception will be thrown
        /// </summary>
        public KeyPairInformation ImportPrivateKey(String privateKeyFileName, String password)
        {
            // A non-null password is checked against every secret ring while parsing, and
            // WrongPasswordException is thrown if a ring rejects it.
            using (Stream inStream = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
            {
                return ImportPrivateKey(inStream, password);
            }
        }

        /// <summary>
        /// Imports PGP key ring from file. The key ring must contain both public and private keys
        /// 
        /// @param keyRingFile - The name of the file containing the keys to be imported
        /// </summary>
        public KeyPairInformation[] ImportKeyRing(FileInfo keyRingFile)
        {
                // The file stream is disposed once ImportKeyStream returns or throws.
                using (FileStream fileStream = keyRingFile.OpenRead())
                {
                    return (ImportKeyStream(fileStream, null));
                }
        }

        /// <summary>
        /// Imports PGP key ring from file. The key ring must contain both public and private keys <br />
        /// if the password is passed it will be used to check if it can decrypt the secret key and if it fail to decrypt the import will fail and an exception will be thrown
        /// 
        /// @param keyRingFileName - The name of the file containing the keys to be imported
        /// @param password - the key password
        /// </summary>
        public KeyPairInformation[] ImportKeyRing(String keyRingFileName, String password)
        {
            // A non-null password must decrypt every secret ring in the file, otherwise the import
            // throws WrongPasswordException.
            using (Stream inStream = BaseLib.ReadFileOrAsciiString(keyRingFileName, "keyRingFileName"))
            {
                return ImportKeyStream(inStream, password);
            }
        }

        /// <summary>
        /// Strips a leading "0x" in any case and upper-cases the rest, so "0xab12cd34" and
        /// "AB12CD34" both become "AB12CD34".
        /// </summary>
        private string normalizeHexId (string hexId)
        {
            return (hexId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hexId.Substring(2) : hexId).ToUpper();            
        }

        /// <summary>
        /// The message is sent only when LogMessageEvent has subscribers, so logging costs nothing
        /// when no one listens.
        /// </summary>
        private void Debug(String message)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs lea = new LogEventArgs(message);
                LogMessageEvent.Invoke(this, lea);
            }
        }
        
        /// <summary>
        /// param fills the {0} placeholder in message, and the text is formatted only if someone is
        /// listening.
        /// </summary>
        private void Debug(String message, String param)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs lea = new LogEventArgs(string.Format(message, param));
                LogMessageEvent.Invoke(this, lea);
            }
        }

        /// <summary>
        /// The key ID is converted with KeyIdToHex before it fills {0}, so the log shows the same
        /// hex form used by the keyHexIds table.
        /// </summary>
        private void Debug(String message, long param)
        {
            if (LogMessageEvent != null)
            {
                LogEventArgs lea = new LogEventArgs(string.Format(message, KeyPairInformation.KeyIdToHex(param)));
                LogMessageEvent.Invoke(this, lea);
            }
        }


    }
}
