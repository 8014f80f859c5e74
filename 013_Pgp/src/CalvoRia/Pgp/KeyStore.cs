using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp.Exceptions;


namespace CalvoRia.Pgp
{
    /// <summary>
    /// Local OpenPGP key store. It keeps two library bundles, public and secret, together with
    /// three indexes derived from them: keyPairs, userIdCatalog and keyIdCatalog. Every method that
    /// changes a bundle must also update the indexes, and saves when AutoSave is on. Bundles are
    /// immutable, so each change reassigns the field.
    /// </summary>
    public class KeyStore
    {

        #region Constants
        /// <summary>
        /// ELGAMAL KEY ALGORITHM NAME
        /// </summary>        
        public const string ELGAMAL = "ELGAMAL";

        /// <summary>
        /// DSA KEY ALGORITHM NAME
        /// </summary>        
        public const string DSA = "DSA";

        /// <summary>
        /// RSA KEY ALGORITHM NAME
        /// </summary>        
        public const string RSA = "RSA";

        /// <summary>
        /// EC KEY ALGORITHM NAME
        /// </summary>        
        public const string EC = "EC";
        #endregion

        #region Private fields
        /// <summary>
        /// True only for stores made with the parameterless constructor, in which case Save runs
        /// handlers without writing a file.
        /// </summary>
        private bool _inMemory = false;

        private string _fileName = string.Empty, _password = string.Empty;

        /// <summary>
        /// Written into the literal packets of the saved file and restored on load, so the file
        /// keeps its original creation times across saves.
        /// </summary>
        private DateTime _keyRingGenerationTime, _keyBundleGenerationTime;

        private bool keyStore_Changed = false;

        private bool _autoSave = true;

        private SaveHandler _onSaveHandler = null;

        private bool _backupKeyStore = true;
        /// <summary>
        /// Matches the "0x" plus 16 hex digits form, which every user id lookup falls back to as a
        /// key id when text matching finds nothing.
        /// </summary>
        Regex hexUserIdPattern = new Regex(@"^0x[0-9a-fA-F]{16}$");

        private bool _partialMatch = true;

        /// <summary>
        /// User id to list of key ids. Lists are created on first use and removed when empty.
        /// </summary>
        private IDictionary userIdCatalog = PgpUtilities2.CreateHashtable();

        private IDictionary keyIdCatalog = PgpUtilities2.CreateHashtable();

        /// <summary>
        /// key id - key information
        /// </summary>
        internal IDictionary keyPairs = PgpUtilities2.CreateHashtable();

        /// <summary>
        /// Starts as an empty bundle rather than null, so every lookup works on a new store.
        /// </summary>
        internal PgpPublicKeyRingBundle publicKeyBundle = new PgpPublicKeyRingBundle(PgpUtilities2.CreateArrayList());
        internal PgpSecretKeyRingBundle secretKeyBundle = new PgpSecretKeyRingBundle(PgpUtilities2.CreateArrayList());
        #endregion

        #region Public fields

        public delegate void SaveHandler(KeyStore store, EventArgs e);
        #endregion

        #region Constructors

        public KeyStore()
        {
            _inMemory = true;
        }

        /// <summary>
        /// A missing or empty file gives an empty store with both generation times set to now. The
        /// first save creates the file. An existing file must be a saved keystore, and a wrong
        /// password throws here.
        /// </summary>
        public KeyStore(string keystoreFileName, string keystorePassword)
        {
            FileInfo file = new FileInfo(keystoreFileName);
            _fileName = file.FullName;

            // Null becomes empty, because decrypting and saving call ToCharArray on the password.
            if (keystorePassword == null)
            {
                keystorePassword = string.Empty;
            }

            _password = keystorePassword;

            if (!file.Exists || file.Length == 0)
            {
                _keyBundleGenerationTime = _keyRingGenerationTime = DateTime.Now;
                // nothing to load
                return;
            }
            using (Stream stream = File.OpenRead(keystoreFileName))
            {
                LoadKeysFromKeyStoreStream(stream, keystorePassword);
                RebuildIndexes();
            }
        }
        #endregion

        #region Callback events

        /// <summary>
        /// The lock-free compare-and-swap loop retries until no other thread has changed the
        /// handler list in between, so concurrent adds or removes are not lost.
        /// </summary>
        public event SaveHandler OnSave
        {
            add
            {
                SaveHandler handler = _onSaveHandler;
                SaveHandler assumed;
                do
                {
                    assumed = handler;
                    SaveHandler srh = (SaveHandler)Delegate.Combine(assumed, value);
                    handler = Interlocked.CompareExchange<SaveHandler>(ref _onSaveHandler, srh, assumed);
                } while (handler != assumed);
            }

            remove
            {
                SaveHandler handler = _onSaveHandler;
                SaveHandler assumed;
                do
                {
                    assumed = handler;
                    SaveHandler srh = (SaveHandler)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange<SaveHandler>(ref _onSaveHandler, srh, assumed);
                } while (handler != assumed);
            }
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets a value indicating whether key store should search for matches against the given user id. If set to true will return all
        /// public keys that contain the user id string in any place of the User ID member
        /// </summary>
        public bool PartialMatchUserIds
        {
            get { return _partialMatch; }
            set { _partialMatch = value; }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Returns new KeyStore instance the information of which is contained in memory
        /// </summary>
        /// <returns>Empty KeyStore that exists only in memory</returns>
        public static KeyStore OpenInMemory()
        {
            return new KeyStore();
        }

        /// <summary>
        /// Returns KeyStore constructed from file
        /// </summary>
        /// <param name="keystoreFile">The name of the file that contains the saved KeyStore</param>
        /// <param name="keystorePassword">The password used as encryption if file was encrypted</param>
        /// <returns>KeyStore object representing the content of the file</returns>
        public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
        {
            return new KeyStore(keystoreFile, keystorePassword);
        }

        /// <summary>
        /// Deletes all the stored keys from this KeyStore.
        /// </summary>
        public void Purge()
        {
            keyPairs.Clear();
            keyIdCatalog.Clear();
            publicKeyBundle = new PgpPublicKeyRingBundle(PgpUtilities2.CreateArrayList());
            secretKeyBundle = new PgpSecretKeyRingBundle(PgpUtilities2.CreateArrayList());
            userIdCatalog.Clear();

            if (_autoSave)
                Save();
        }

        /// <summary>
        /// Returns array containing all the information that KeyStore has about the currently imported keys
        /// </summary>        
        public KeyPairInformation[] GetKeys()
        {
            IList ret = PgpUtilities2.CreateArrayList(keyPairs.Values);
            return PgpUtilities2.ToArray<KeyPairInformation>(ret);
        }

        /// <summary>
        /// Gets a value indicating whether this KeyStore exists only in memory
        /// </summary>
        public bool IsInMemory
        {
            get { return _inMemory; }
        }

        /// <summary>
        /// Gets the name of the file in which this KeyStore is stored, or an empty string if 
        /// this KeyStore exists only in memory
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// Gets the password that is used for the encryption of the exported to file KeyStore
        /// </summary>        
        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Automatically save the KeyStore after any modifications
        /// </summary>
        public bool AutoSave
        {
            get { return _autoSave; }
            set { _autoSave = value; }

        }

        /// <summary>
        /// Creates the old version of the KeyStore before the new save is made
        /// </summary>
        public bool BackupOnSave
        {
            get { return _backupKeyStore; }
            set { _backupKeyStore = value; }
        }

        private void LoadKeyRingFromBytes(byte[] bytes)
        {
            secretKeyBundle = new PgpSecretKeyRingBundle(bytes);
        }

        private void LoadPublicRingFromBytes(byte[] bytes)
        {
            publicKeyBundle = new PgpPublicKeyRingBundle(bytes);
        }

        public string[] UserIds
        {
            get
            {
                IList ret = PgpUtilities2.CreateArrayList(userIdCatalog.Keys);
                return PgpUtilities2.ToArray<string>(ret);
            }
        }


        public string[] HexKeyIds
        {
            get
            {
                IList ret = PgpUtilities2.CreateArrayList(keyIdCatalog.Keys);
                return PgpUtilities2.ToArray<string>(ret);
            }
        }

        /// <summary>
        /// Returns -1 when the user id is not indexed. Only exact user ids are found here, since
        /// partial matching applies to bundle searches only. When several keys share the id, the
        /// first one indexed wins.
        /// </summary>
        public long GetKeyIdForUserId(string userId)
        {
            if (userIdCatalog[userId] != null)
            {
                IList keyList = (IList)userIdCatalog[userId];
                return (long)keyList[0];
            }
            return -1;
        }

        /// <summary>
        /// Expects the upper-case 16-digit hex form without "0x". Returns -1 when the id is
        /// missing, and a lookup with -1 then finds no ring.
        /// </summary>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            if (keyIdCatalog[keyIdHex] != null)
            {
                IList keyList = (IList)keyIdCatalog[keyIdHex];
                return (long)keyList[0];
            }
            return -1;
        }

        /// <summary>
        /// Returns a byte array representation of all the stored PGP Kepairs in the KeyStore
        /// </summary>
        /// <returns>Byte array for all the stored secret/private keys</returns>
        public byte[] GetSecretKeysData()
        {
            return secretKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Returns a byte array representation of all the stored public keyrings 
        /// </summary>
        /// <returns>Byte array for all the stored public keys</returns>
        public byte[] GetPublicKeysData()
        {
            return publicKeyBundle.GetEncoded();
        }

        /// <summary>
        /// Returns a byte array representation of all the stored PGP public key rings that match the user id
        /// </summary>
        /// <param name="userId">Public key owner user id</param>
        /// <returns>Byte array for matched public keys</returns>
        public byte[] GetPublicKeysWithUserId(string userId)
        {
            // The hex fallback here is partly redundant, because FindPublicKeyRings already tries
            // the key id when text search fails. It is reached only when that lookup also found
            // nothing, and GetPublicKeyWithKeyId then throws for the id.
            ICollection getPublicKeys = FindPublicKeyRings(userId);

            if ((getPublicKeys.Count == 0) && hexUserIdPattern.IsMatch(userId))
            {
                String keyIdHex = getUserIdKeyIdHexPart(userId);
                return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex));
            }

            PgpPublicKeyRingBundle publicBundle = new PgpPublicKeyRingBundle(getPublicKeys);
            return publicBundle.GetEncoded();
        }

        public byte[] GetPublicKeyWithKeyId(long keyId)
        {
            PgpPublicKeyRing keyring = GetPublicKeyRingOrThrow(keyId);
            return keyring.GetEncoded();
        }


        /// <summary>
        /// Imports the specified public key into this KeyStore.
        /// </summary>
        /// <param name="publicKeyFileName">Name of the file that contains the exported PGP public key</param>
        /// <returns></returns>
        public KeyPairInformation ImportPublicKey(string publicKeyFileName)
        {
            using (Stream stream = File.OpenRead(publicKeyFileName))
            {
                return ImportPublicKey(stream);
            }
        }

        /// <summary>
        /// Imports the specified private key into this KeyStore.
        /// </summary>
        /// <param name="privateKeyFileName">Name of the file that contains the exported PGP private key</param>
        /// <returns></returns>
        public KeyPairInformation ImportPrivateKey(string privateKeyFileName)
        {
            return ImportPrivateKey(privateKeyFileName, null);
        }

        /// <summary>
        /// Imports the specified private key into this KeyStore and decrypts it with the specified passphrase.
        /// </summary>
        /// <param name="privateKeyFileName">The name of the file that contains the exported PGP secret key.</param>
        /// <param name="password">The passphrase to use to decrypt the imported private key</param>
        /// <returns></returns>
        public KeyPairInformation ImportPrivateKey(string privateKeyFileName, string password)
        {
            using (Stream stream = File.OpenRead(privateKeyFileName))
            {
                return ImportPrivateKey(stream, password);
            }
        }

        /// <summary>
        /// Imports the public key of the PGP public/secret key combination that is contained in the specified keyring.
        /// </summary>
        /// <param name="publicKeyStream">The stream containing the exported PGP public/secret keypair information.</param>
        /// <returns></returns>
        public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
        {
            IList keyrings = LoadKeyFile(publicKeyStream, null);
            KeyPairInformation ret = null;
            bool publicKeyFound = false;
            for (int i = 0; i < keyrings.Count; i++)
            {
                Object entry = keyrings[i];
                if (entry is PgpPublicKeyRing)
                {
                    publicKeyFound = true;
                    PgpPublicKeyRing pgpPubRing = (PgpPublicKeyRing)entry;
                    try
                    {
                        // A failing Contains check is ignored. Adding then fails with a duplicate
                        // error if a ring with the same id really exists.
                        if (publicKeyBundle.Contains(pgpPubRing.GetPublicKey().KeyId))
                            publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pgpPubRing);
                    }
                    catch (PgpException)
                    {
                    }
                    publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pgpPubRing);
                    ret = RecalculateCatalog(pgpPubRing);
                    break;
                }
            }
            if (!publicKeyFound)
            {
                throw new WrongPublicKeyException("No public key found in the supplied stream");
            }
            if (_autoSave)
                Save();
            return ret;
        }

        /// <summary>
        /// Imports the PGP keypair contained in the keyring without checking its password.
        /// </summary>
        /// <param name="privateKeyStream">The stream containing the exported PGP public/secret keypair information.</param>
        /// <returns></returns>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
        {
            return ImportPrivateKey(privateKeyStream, null);
        }

        /// <summary>
        /// Imports the PGP keypair contained in the keyring and decrypts the private key with the specified passphrase.
        /// </summary>
        /// <param name="privateKeyStream">The stream containing the exported PGP public/secret keypair information.</param>
        /// <param name="password">The passphrase to decrypt the imported private key with.</param>
        /// <returns></returns>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
        {
            IList keyrings = LoadKeyFile(privateKeyStream, password);
            PgpSecretKeyRing pgpSecRing;
            KeyPairInformation ret = null;
            bool secretKeyFound = false;

            for (int i = 0; i < keyrings.Count; i++)
            {
                Object entry = keyrings[i];
                if (entry is PgpSecretKeyRing)
                {
                    secretKeyFound = true;
                    pgpSecRing = (PgpSecretKeyRing)entry;

                    if (password == null || CanUnlockSecretKeys(pgpSecRing, password.ToCharArray()))
                    {
                        try
                        {
                            if (secretKeyBundle.Contains(pgpSecRing.GetPublicKey().KeyId))
                                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, pgpSecRing);
                        }
                        catch (PgpException)
                        {
                        }
                        secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, pgpSecRing);

                        // The public keys of the secret ring, primary first and then subkeys, are
                        // written out and parsed back as a public ring that carries every subkey.
                        MemoryStream ms = new MemoryStream(1024 * 1024);


                        foreach (PgpSecretKey key in pgpSecRing.GetSecretKeys())
                        {
                            PgpPublicKey pubKey = key.PublicKey;
                            if (pubKey != null)
                            {
                                byte[] keyData = pubKey.GetEncoded();
                                ms.Write(keyData, 0, keyData.Length);
                            }
                        }

                        PgpPublicKeyRing pubRing = new PgpPublicKeyRing(ms.ToArray());

                        try
                        {
                            // An existing public ring is kept as it is, because it may hold
                            // certifications that the secret ring's public keys lack.
                            if (!publicKeyBundle.Contains(pgpSecRing.GetPublicKey().KeyId))
                            {
                                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pubRing);
                                RecalculateCatalog(pubRing);
                            }
                        }
                        catch (PgpException)
                        {

                        }

                        {
                            long keyId = pgpSecRing.GetPublicKey().KeyId;
                            ret = (KeyPairInformation)keyPairs[keyId];
                            if (ret == null)
                            {
                                ret = new KeyPairInformation();
                                ret.PublicRing = pubRing;
                                keyPairs.Add(keyId, ret);
                            }
                            ret.PrivateRing = pgpSecRing;
                            break;
                        }
                    }

                    throw new WrongPasswordException("Wrong password supplied for private key");
                }
            }
            if (!secretKeyFound)
            {
                throw new WrongPrivateKeyException("No private key found in the supplied stream");
            }
            if (_autoSave)
                Save();
            return ret;
        }

        /// <summary>
        /// Imports all the PGP keys contained in the specified keyring.        /// 
        /// </summary>
        /// <param name="keyRingFile">Information about the file on the computers filesystem</param>
        /// <returns></returns>
        public KeyPairInformation[] ImportKeyRing(FileInfo keyRingFile)
        {
            using (Stream stream = keyRingFile.OpenRead())
            {
                return ImportKeyRingStream(stream, null);
            }
        }

        /// <summary>
        /// Imports all the PGP keys contained in the specified keyring.        
        /// </summary>
        /// <param name="keyRingFileName">Absolute filename of the keyring file on the computers filesystem</param>
        /// <returns></returns>
        public KeyPairInformation[] ImportKeyRing(string keyRingFileName)
        {
            using (Stream stream = File.OpenRead(keyRingFileName))
            {
                return ImportKeyRingStream(stream, null);
            }
        }

        /// <summary>
        /// Imports all the PGP keys contained in the specified keyring.
        /// </summary>
        /// <param name="keyRingStream">Stream that contains the keyring</param>
        /// <returns></returns>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
        {
            return ImportKeyRingStream(keyRingStream, null);
        }


        /// <summary>
        /// Imports the data stored in another KeyStore
        /// </summary>
        /// <param name="keyStore">The KeyStore that will be imported</param>
        /// <returns></returns>
        public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
        {
            KeyPairInformation[] ret1, ret2;
            int i, x;
            Stream pub = new MemoryStream(keyStore.publicKeyBundle.GetEncoded());
            Stream sec = new MemoryStream(keyStore.secretKeyBundle.GetEncoded());
            ret1 = ImportKeyRing(pub);
            ret2 = ImportKeyRing(sec);
            IList ret = PgpUtilities2.CreateArrayList(ret1.Length + ret2.Length);
            // Marks the secret results already merged into a public result, so they are not listed
            // twice.
            bool[] t = new bool[ret2.Length];
            foreach (KeyPairInformation indo in ret1)
            {
                for (i = 0; i < ret2.Length; i++)
                {
                    KeyPairInformation info = ret2[i];
                    if (indo.KeyId == info.KeyId)
                    {
                        t[i] = true;
                        indo.PrivateRing = info.PrivateRing;
                        break;
                    }
                }
                ret.Add(indo);
            }
            for (x = 0; x < t.Length; x++)
            {
                if (!t[x])
                {
                    ret.Add(ret2[x]);
                }
            }
            return PgpUtilities2.ToArray<KeyPairInformation>(ret);
        }

        /// <summary>
        /// Exports the specified public key into a String with ASCII armored format.
        /// </summary>
        /// <param name="userId">The user id of the key owner to use to find the public key to export.</param>
        /// <returns></returns>
        public string ExportPublicKeyAsString(string userId)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                PgpPublicKeyRing pubRing = GetPublicKeyRingByUserId(userId);
                // Disposing the armored stream writes the armor footer. It must finish before the
                // buffer is turned into text.
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(armoredOut);
                }
                return PgpUtilities2.StreamToString(outStream);
            }
        }

        /// <summary>
        /// Exports the specified public key into a String with ASCII armored format.
        /// </summary>
        /// <param name="keyId">The ID of the key to use to find the public key to export.</param>
        /// <returns></returns>
        public string ExportPublicKeyAsString(long keyId)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                PgpPublicKeyRing pubRing = GetPublicKeyRingOrThrow(keyId);
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(armoredOut);
                }
                return PgpUtilities2.StreamToString(outStream);
            }
        }

        /// <summary>
        /// Exports the specified public key into the specified output stream.         /// 
        /// </summary>
        /// <param name="outStream">Where the key will be exported</param>
        /// <param name="userId">The user id of the key owner to use to find the public key to export.</param>
        /// <param name="asciiArmored">True to export the information using ASCII armored format.</param>
        public virtual void ExportPublicKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRingByUserId(userId);
            WritePublicKeyRing(pubRing, outStream, asciiArmored);
        }

        /// <summary>
        /// Exports the specified public key into the specified file.
        /// </summary>
        /// <param name="fileName">The filename to export the public key to.</param>
        /// <param name="userId">The user id of the key owner to use to find the public key to export.</param>
        /// <param name="asciiArmored">True to export the information using ASCII armored format.</param>
        public virtual void ExportPublicKey(string fileName, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRingByUserId(userId);
            WritePublicKeyRingToFile(pubRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the specified public key into the specified file.         /// 
        /// </summary>
        /// <param name="fileName">The filename to export the public key to.</param>
        /// <param name="keyId">The ID of the key to use to find the public key to export.</param>
        /// <param name="asciiArmored">True to export the information using ASCII armored format.</param>
        public virtual void ExportPublicKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRingOrThrow(keyId);
            WritePublicKeyRingToFile(pubRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the specified public key as Stream.
        /// </summary>
        /// <param name="userId">The user id of the key owner to use to find the public key to export.</param>
        /// <returns></returns>
        public Stream ExportPublicKeyStream(string userId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRingByUserId(userId);
            return new MemoryStream(pubRing.GetEncoded());
        }

        /// <summary>
        /// Exports the specified public key as Stream.
        /// </summary>
        /// <param name="keyId">The ID of the key to use to find the public key to export.</param>
        /// <returns></returns>
        public Stream ExportPublicKeyStream(long keyId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRingOrThrow(keyId);
            return new MemoryStream(pubRing.GetEncoded());
        }

        internal static void WriteSecretKeyRing(PgpSecretKeyRing keyRing, Stream outStream, bool asciiArmored)
        {
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    keyRing.Encode(armoredOut);
                }
            }
            else
            {
                keyRing.Encode(outStream);
            }
        }

        internal static void WritePublicKeyRing(PgpPublicKeyRing keyRing, Stream outStream, bool asciiArmored)
        {
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    keyRing.Encode(armoredOut);
                }
            }
            else
            {
                keyRing.Encode(outStream);
            }
        }

        internal static void WritePublicKeyRingToFile(PgpPublicKeyRing keyRing, string outFilename, bool asciiArmored)
        {
            using (Stream outStream = File.Create(outFilename))
            {
                WritePublicKeyRing(keyRing, outStream, asciiArmored);
            }
        }
        internal static void WriteSecretKeyRingToFile(PgpSecretKeyRing keyRing, string outFilename, bool asciiArmored)
        {
            using (Stream outStream = File.Create(outFilename))
            {
                WriteSecretKeyRing(keyRing, outStream, asciiArmored);
            }
        }

        /// <summary>
        /// Exports the PGP keyring that is associated with the public key that has the user id matching userId
        /// to the file with the specified filename in ASCII armored format.
        /// </summary>
        /// <param name="fileName">The file in which to export the key ring.</param>
        /// <param name="userId">The user id associated with the PGP public/secret key combination to export.</param>
        public virtual void ExportKeyRing(string fileName, string userId)
        {
            ExportKeyRing(fileName, userId, true);
        }

        /// <summary>
        /// Exports the PGP keyring that is associated with the public/secret key combination matching userId to the specified file
        /// </summary>
        /// <param name="fileName">The file in which to export the key ring</param>
        /// <param name="userId">The user id containing the key to export</param>
        /// <param name="asciiArmored">boolean indicating whether the KeyRing should be exported using ASCII armored format</param>
        /// <exception cref="WrongPublicKeyException">if no PublicKeyring is found</exception>
        public virtual void ExportKeyRing(string fileName, string userId, bool asciiArmored)
        {
            // Writes the secret ring first and then the public ring, each in its own armor block
            // when armored. A missing secret ring is skipped without error, but a missing public
            // ring throws after the file has been created.
            using (Stream outStream = File.Create(fileName))
            {
                try
                {
                    PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
                    if (asciiArmored)
                    {
                        using (Stream armoredOut = new ArmoredOutputStream(outStream))
                        {
                            secRing.Encode(armoredOut);
                        }
                    }
                    else
                    {
                        secRing.Encode(outStream);
                    }
                }
                catch (WrongPrivateKeyException) { }
                PgpPublicKeyRing pubRing = GetPublicKeyRingByUserId(userId);
                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        pubRing.Encode(armoredOut);
                    }
                }
                else
                {
                    pubRing.Encode(outStream);
                }
            }
        }

        /// <summary>
        /// Exports the PGP keyring that is associated with the specified key id
        /// to the file specified.
        /// </summary>
        /// <param name="fileName">The file in which to export the key ring.</param>
        /// <param name="keyId">The key id of the key to export</param>
        /// <param name="asciiArmored">True to use ASCII armored format to export the key ring.</param>
        public virtual void ExportKeyRing(string fileName, long keyId, bool asciiArmored)
        {
            // FileShare.ReadWrite lets other readers and writers keep the file open while it is
            // being exported.
            using (Stream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                ExportKeyRing(outStream, keyId, asciiArmored);
            }
        }

        /// <summary>
        /// Exports the PGP keyring that is associated with the specified key id
        /// using ASCII armored format. 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="keyId">The key id of the key to export</param>
        public virtual void ExportKeyRing(string fileName, long keyId)
        {
            using (Stream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                ExportKeyRing(outStream, keyId, true);
            }
        }

        /// <summary>
        /// Exports the specified private key into the specified file.         
        /// </summary>
        /// <param name="fileName">The filename where the key ring would be written</param>
        /// <param name="userId">The user id of the key owner to use to find the private key to export.</param>
        /// <param name="asciiArmored">True to export the information using ASCII armored format.</param>
        public virtual void ExportPrivateKey(string fileName, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
            WriteSecretKeyRingToFile(secRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the specified private key into the specified file.        
        /// </summary>
        /// <param name="fileName">The filename where the key ring would be written</param>
        /// <param name="keyId">The ID of the key to use to find the private key to export.</param>
        /// <param name="asciiArmored">True to export the information using ASCII armored format.</param>
        public virtual void ExportPrivateKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingOrThrow(keyId);
            WriteSecretKeyRingToFile(secRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the specified private key into the specified output stream.
        /// </summary>
        /// <param name="outStream">Where the key ring would be written</param>
        /// <param name="userId">The user id of the key owner to use to find the private key to export.</param>
        /// <param name="asciiArmored">True to export the information using ASCII armored format.</param>
        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
            WriteSecretKeyRing(secRing, outStream, asciiArmored);
        }

        /// <summary>
        /// Exports the specified PGP key pair to the specified stream.
        /// </summary>
        /// <param name="outStream"></param>
        /// <param name="keyId">The key id of the KeyPair to export</param>
        /// <param name="asciiArmored">true to use ASCII armored format</param>
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
        {
            try
            {
                PgpSecretKeyRing secRing = GetSecretKeyRingOrThrow(keyId);
                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        secRing.Encode(armoredOut);
                    }
                }
                else
                {
                    secRing.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException) { }
            PgpPublicKeyRing pubRing = GetPublicKeyRingOrThrow(keyId);
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(armoredOut);
                }
            }
            else
            {
                pubRing.Encode(outStream);
            }
        }

        /// <summary>
        /// Exports the PGP keyring that is associated with the public/secret key combination matching the user id to the
        /// specified stream
        /// </summary>
        /// <param name="outStream">Where the keyring will be written</param>
        /// <param name="userId">The user id containing the keyring</param>
        /// <param name="asciiArmored">True to use ASCII armored format</param>
        public virtual void ExportKeyRing(Stream outStream, string userId, bool asciiArmored)
        {
            try
            {
                PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        secRing.Encode(armoredOut);
                    }
                }
                else
                {
                    secRing.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException) { }
            PgpPublicKeyRing pubRing = GetPublicKeyRingByUserId(userId);
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(armoredOut);
                }
            }
            else
            {
                pubRing.Encode(outStream);
            }
        }

        /// <summary>
        /// Exports the specified private key into a String with ASCII armored format.
        /// </summary>        
        /// <param name="userId">The user id of the key owner to use to find the private key to export.</param>
        /// <returns></returns>
        public string ExportPrivateKeyAsString(string userId)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);

                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    secRing.Encode(armoredOut);
                }

                return PgpUtilities2.StreamToString(outStream);
            }
        }

        /// <summary>
        /// Exports the specified private key into a String with ASCII armored format.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public string ExportPrivateKeyAsString(long keyId)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                PgpSecretKeyRing secRing = GetSecretKeyRingOrThrow(keyId);
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    secRing.Encode(armoredOut);
                }
                return PgpUtilities2.StreamToString(outStream);
            }
        }

        /// <summary>
        /// Exports the specified private key into a byte array.        /// 
        /// </summary>
        /// <param name="userId">The user id of the key owner to use to find the private key to export.</param>
        /// <returns></returns>
        public byte[] ExportPrivateKeyBytes(string userId)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
            return secRing.GetEncoded();
        }

        /// <summary>
        /// Exports the specified private key into a byte array.        /// 
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public byte[] ExportPrivateKeyBytes(long keyId)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingOrThrow(keyId);
            return secRing.GetEncoded();
        }

        /// <summary>
        /// Exports the specified private key as Stream.
        /// </summary>
        /// <param name="userId">The user id of the key owner to use to find the private key to export.</param>
        /// <returns></returns>
        public Stream ExportPrivateKeyStream(string userId)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
            return new MemoryStream(secRing.GetEncoded());
        }

        /// <summary>
        /// Exports the specified private key as Stream.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public Stream ExportPrivateKeyStream(long keyId)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingOrThrow(keyId);
            return new MemoryStream(secRing.GetEncoded());
        }

        /// <summary>
        /// Determines if a PGP public key, PGP private key, or PGP keypair is associated with the given userId.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        public bool ContainsKey(string userId)
        {
            ICollection ret = FindPublicKeyRings(userId);
            if (ret.Count > 0)
            {
                return true;
            }
            ICollection ret1 = _getPrivateKey(userId);
            if (ret1.Count > 0)
            {
                return true;
            }

            if (hexUserIdPattern.IsMatch(userId))
            {
                String keyIdHex = getUserIdKeyIdHexPart(userId);
                return keyIdCatalog.Contains(keyIdHex);
            }

            return false;
        }

        /// <summary>
        /// Retrieves information for the PGP keypair associated with the specified user ID.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public KeyPairInformation GetKey(string userId)
        {
            KeyPairInformation ret = (KeyPairInformation)keyPairs[GetKeyIdForUserId(userId)];
            if (ret == null)
            {
                ret = (KeyPairInformation)keyPairs[GetKeyIdForKeyIdHex(userId)];
            }
            return ret;
        }

        /// <summary>
        /// Retrieves information about the PGP keypair with the specified key ID.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public KeyPairInformation GetKey(long keyId)
        {
            return (KeyPairInformation)keyPairs[keyId];
        }

        /// <summary>
        /// Determines if a PGP public key is associated with the given userId.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool ContainsPublicKey(string userId)
        {
            IEnumerator it = FindPublicKeyRings(userId).GetEnumerator();
            if (it.MoveNext())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if a PGP private key is associated with the given userId.
        /// </summary>

        public bool ContainsPrivateKey(string userId)
        {
            ICollection ret1 = _getPrivateKey(userId);
            if (ret1.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if a PGP public key or PGP private key is associated with the given keyId.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool ContainsKey(long keyId)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            if (pubRing != null)
            {
                return true;
            }
            PgpSecretKeyRing secRing = null;
            try
            {
                secRing = _getPrivateKeyRingIfPresent(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }
            return secRing != null;
        }

        /// <summary>
        /// Determines if a PGP public key is associated with the given keyId.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool ContainsPublicKey(long keyId)
        {
            // Checks the public bundle only, unlike ContainsKey(long).
            PgpPublicKeyRing pubRing = publicKeyBundle.GetPublicKeyRing(keyId);
            if (pubRing != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if a PGP private key is associated with the given keyId.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public bool ContainsPrivateKey(long keyId)
        {
            PgpSecretKeyRing secKeyRing = null;
            try
            {
                secKeyRing = _getPrivateKeyRingIfPresent(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }
            return secKeyRing != null;
        }

        /// <summary>
        /// Loads the contents of the key store from the specified stream.
        /// </summary>
        /// <param name="keystoreStream">The stream containing the keystore file contents</param>
        /// <param name="password">The password to use to decrypt the keystore file</param>
        public virtual void LoadFromStream(Stream keystoreStream, string password)
        {
            if (!keystoreStream.CanSeek)
            {
                throw new ArgumentException("KeyStore stream must be seek-able.", "keystoreStream");
            }
            long position = keystoreStream.Position;

            Stream inputstream = PgpUtilities.GetDecoderStream(keystoreStream);
            if (inputstream is ArmoredInputStream)
            {
                // An armored stream that is already at its end loads nothing and is not an error.
                if (!((ArmoredInputStream)inputstream).IsEndOfStream())
                {
                    keystoreStream.Position = position;
                    ImportKeyRingStream(keystoreStream, password);
                    return;
                }
            }
            else
            {
                PgpObjectReader reader = new PgpObjectReader(keystoreStream);
                object firstEntry = reader.NextObject();
                if (firstEntry is PgpPublicKeyRing)
                {
                    keystoreStream.Position = position;
                    ImportKeyRingStream(keystoreStream, password);
                }
                else if (firstEntry is PgpSecretKeyRing)
                {
                    keystoreStream.Position = position;
                    ImportKeyRingStream(keystoreStream, password);
                }
                else if (firstEntry is PgpLiteralData)
                {
                    keystoreStream.Position = position;
                    LoadKeysFromKeyStoreStream(keystoreStream, password);
                }
                else if (firstEntry is PgpEncryptedDataList)
                {
                    keystoreStream.Position = position;
                    LoadKeysFromKeyStoreStream(keystoreStream, password);
                }
                else
                {
                    throw new NonPGPDataException("Input stream does not contain any PGP data!");
                }
                // Runs after every non-armored branch, including the key ring imports, which have
                // already updated the indexes. Rebuilding them makes sure they match the bundles
                // in every case.
                RebuildIndexes();
            }
        }

        /// <summary>
        /// Accepts two layouts. In the plain one, a literal public-bundle packet is optionally
        /// followed by a literal secret-bundle packet. In the encrypted one, the encrypted packet
        /// holds both. Only the encrypted branch restores the two generation times used when the
        /// store is saved again. Any other first object loads nothing and leaves the bundles as
        /// they were.
        /// </summary>
        private void LoadKeysFromKeyStoreStream(Stream keystoreStream, string password)
        {
            Stream decodedStream = PgpUtilities.GetDecoderStream(keystoreStream);
            PgpObjectFactory plainFact = new PgpObjectFactory(decodedStream);
            object fact = plainFact.NextPgpObject();
            if (fact is PgpLiteralData)
            {
                PgpLiteralData literal = (PgpLiteralData)fact;
                if (literal != null)
                {
                    byte[] publicRingData = ReadLiteralData(literal);
                    LoadPublicRingFromBytes(publicRingData);
                    literal = (PgpLiteralData)plainFact.NextPgpObject();
                    if (literal != null)
                    {
                        byte[] secretRingData = ReadLiteralData(literal);
                        LoadKeyRingFromBytes(secretRingData);
                    }
                }
            }
            //Check if the file is encrypted
            else if (fact is PgpEncryptedDataList)
            {

                PgpEncryptedDataList enc = (PgpEncryptedDataList)fact;
                // Only the first encryption method is used, and it is assumed to be password
                // based. A file encrypted to a public key would fail at this cast.
                PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)enc[0];

                Stream clear = null;
                try
                {

                    // A null password throws here, before the password check. The constructor
                    // turns null into an empty string for this reason.
                    clear = pbe.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    throw new WrongPasswordException("Invalid password", e.GetBaseException());
                }
                plainFact = new PgpObjectFactory(clear);
                PgpLiteralData literal = (PgpLiteralData)plainFact.NextPgpObject();

                byte[] publicRingData = ReadLiteralData(literal);
                DateTime publicOriginalModificationTime = literal.ModificationTime;

                // extract secret keyrings from the encrypted data                     
                literal = (PgpLiteralData)plainFact.NextPgpObject();
                byte[] secretRingData = ReadLiteralData(literal);
                DateTime secretModificationTime = literal.ModificationTime;

                // The integrity check can be verified only after all the plaintext has been read,
                // so both literal packets are read first. The bundles are replaced only after both
                // checks pass, which leaves the store untouched when the file has been tampered
                // with.
                if (!pbe.IsIntegrityProtected())
                {
                    throw new PgpDataValidationException("Message not integrity protected");
                }
                if (!pbe.Verify())
                {
                    throw new PgpDataValidationException("Message failed verification, seems to be corrupted");
                }
                // Restore from the unencrypted data
                LoadPublicRingFromBytes(publicRingData);
                LoadKeyRingFromBytes(secretRingData);


                this._keyBundleGenerationTime = publicOriginalModificationTime;
                this._keyRingGenerationTime = secretModificationTime;
            }
        }

        /// <summary>
        /// Loads the keystore from the specified stream.
        /// </summary>
        /// <param name="keystoreStream"></param>
        public void LoadFromStream(Stream keystoreStream)
        {
            LoadFromStream(keystoreStream, String.Empty);
        }

        /// <summary>
        /// Saves the contents of this keystore to the specified stream.
        /// </summary>
        /// <param name="keystoreStream">The stream to save the keystore contents to.</param>
        public void SaveToStream(Stream keystoreStream)
        {

            WriteLiteralData(keystoreStream, "stuff.bpg", DateTime.UtcNow, GetPublicKeysData());
            WriteLiteralData(keystoreStream, "stuff1.bpg", DateTime.UtcNow, GetSecretKeysData());
        }

        /// <summary>
        /// Saves the file to the filename with which it were opened. If KeyStore object was created in memory only the
        /// OnSave handlers are called. Automatically called if AutoSave is enabled
        /// </summary>
        public virtual void Save()
        {
            if (_onSaveHandler != null)
            {
                _onSaveHandler(this, new EventArgs());
            }
            if (_inMemory)
            {
                return;
            }



            FileInfo srcFile = new FileInfo(_fileName);
            FileInfo destFile = new FileInfo(srcFile.FullName + ".bak");

            try
            {
                if (srcFile.Exists && _backupKeyStore)
                {
                    CopyToFile(srcFile, destFile);
                }
            }
            catch (Exception e)
            {
                throw new PgpException("Error while trying to copy old keystore", e);
            }

            try
            {
                // File.Create truncates the existing file first. If encryption fails partway
                // through, the file stays incomplete and only the .bak copy, when enabled, keeps
                // the previous state.
                using (Stream storageStr = File.Create(_fileName))
                {
                    SaveKeyToStream(storageStr, _password);
                }
            }
            catch (Exception e)
            {
                throw new PgpException("Error while trying to save new keystore", e);
            }

        }


        /// <summary>
        /// Sign a PublicKey with a specified User ID's SecretKey.  The signed key is then saved in the KeyStore
        /// </summary>
        /// <param name="keyUserId">The User ID of the PublicKey to sign</param>
        /// <param name="signingKeyUserId">The User ID of the SecretKey used to sign the PublicKey</param>
        /// <param name="signingKeyPassword">The Password of the SecretKey (used to decrypt)</param>
        public void SignPublicKey(string keyUserId, string signingKeyUserId, string signingKeyPassword)
        {
            //Retrieve the PublicKeyRing and Public/Secret Key
            PgpPublicKeyRing toBeSignedRing = GetPublicKeyRingByUserId(keyUserId);
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();


            PgpSecretKey signingSecretKey = null;
            signingSecretKey = GetSecretKeyRingByUserId(signingKeyUserId).GetSecretKey();

            //Generate the certification, and add it to the PublicKey
            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(signingSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                sGen.InitSign(PgpSignature.DefaultCertification, PgpUtilities2.ExtractPrivateKey(signingSecretKey, signingKeyPassword));

                string signedUserId = ResolveUserId(toBeSignedKey, keyUserId);
                PgpSignature certification = sGen.GenerateCertification(signedUserId, toBeSignedKey);
                toBeSignedKey = PgpPublicKey.AddCertification(toBeSignedKey, signedUserId, certification);


            }
            catch (PgpException e)
            {
                // PGPException and PgpException are different types. A PGPException is rethrown
                // unchanged, and any other PgpException is wrapped in one.
                if (e is PGPException)
                    throw e;
                else
                    throw new PGPException("Key sign exception: " + e, e);
            }


            //Remove the original KeyRing, Insert signed KeyRing and save -- Requires PublicKeyRing
            toBeSignedRing = PgpPublicKeyRing.RemovePublicKey(toBeSignedRing, toBeSignedKey);
            toBeSignedRing = PgpPublicKeyRing.InsertPublicKey(toBeSignedRing, toBeSignedKey);
            UpdatePublicKeyRing(toBeSignedRing);
        }




        /// <summary>
        /// Changes the password of all the private keys which match the used id pattern.
        /// </summary>
        /// <param name="userId">The user id to search for private key to change password</param>
        /// <param name="oldPassword">The old password to use to decrypt the private key</param>
        /// <param name="newPassword">The new password to use to encrypt the private key</param>
        /// <returns></returns>
        public bool ChangePrivateKeyPassword(string userId, string oldPassword, string newPassword)
        {
            bool returning = false;

            // The collection is a snapshot list, so changing secretKeyBundle inside the loop does
            // not disturb the enumeration.
            foreach (PgpSecretKeyRing secRing in _getPrivateKey(userId))
            {

                SymmetricKeyAlgorithmTag revokationKeyTag = secRing.GetSecretKey().KeyEncryptionAlgorithm;
                PgpSecretKeyRing newSecRing = null;

                try
                {
                    newSecRing = PgpSecretKeyRing.CopyWithNewPassword(secRing, oldPassword.ToCharArray(), newPassword.ToCharArray(), revokationKeyTag, new SecureRandom());
                }
                catch (PgpException e)
                {
                    if (e.Message.ToLower().StartsWith("checksum mismatch"))
                    {
                        throw new WrongPasswordException("Invalid password", e);
                    }
                    throw e;

                }
                // Only the secret ring is replaced. The public ring and its index entries stay,
                // and the existing keyPairs entry is pointed at the new secret ring.
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, newSecRing);
                ((KeyPairInformation)keyPairs[newSecRing.GetPublicKey().KeyId]).PrivateRing = newSecRing;

                returning = true;
            }
            if (_autoSave)
                Save();

            return returning;
        }

        /// <summary>
        /// Determines whether the specified key store stream has password.
        /// </summary>
        /// <param name="keyStoreStream">The key store stream that contains the keystore</param>
        /// <param name="password">The password to check against</param>
        /// <returns>
        /// true if password valid
        /// </returns>
        public static bool CheckPassword(Stream keyStoreStream, string password)
        {
            using (Stream inputstream = PgpUtilities.GetDecoderStream(keyStoreStream))
            {
                try
                {
                    PgpObjectFactory plainFact = new PgpObjectFactory(inputstream);
                    PgpEncryptedDataList enc = (PgpEncryptedDataList)plainFact.NextPgpObject();
                    PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)enc[0];
                    pbe.GetDataStream(password.ToCharArray());
                    return true;
                }
                catch (PgpException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Determines whether the specified key store stream has password.
        /// </summary>
        /// <param name="keyStoreFileName">Name of the key store file.</param>
        /// <param name="password">The password.</param>
        /// <returns>
        ///   <c>true</c> if the specified key store stream has password; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckPassword(string keyStoreFileName, string password)
        {
            using (Stream file = File.OpenRead(keyStoreFileName))
            {
                return CheckPassword(file, password);
            }
        }

        /// <summary>
        /// Changes the password of the private key that match the specified key Id.
        /// </summary>
        /// <param name="keyId">The key id of the private key in the KeyStore</param>
        /// <param name="oldPassword">The old password to use to decrypt the private key</param>
        /// <param name="newPassword">The new password to use to encrypt the private key</param>
        public void ChangePrivateKeyPassword(long keyId, string oldPassword, string newPassword)
        {
            PgpSecretKeyRing secRing = _getPrivateKeyRingIfPresent(keyId);

            SymmetricKeyAlgorithmTag revokationKeyTag = secRing.GetSecretKey().KeyEncryptionAlgorithm;
            try
            {
                secRing = PgpSecretKeyRing.CopyWithNewPassword(secRing, oldPassword.ToCharArray(), newPassword.ToCharArray(), revokationKeyTag, new SecureRandom());

            }
            catch (PgpException e)
            {
                if (e.Message.ToLower().StartsWith("checksum mismatch"))
                {
                    throw new WrongPasswordException("Invalid password", e);
                }
                throw e;
            }

            secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, secRing);
            ((KeyPairInformation)keyPairs[secRing.GetPublicKey().KeyId]).PrivateRing = secRing;

            if (_autoSave)
                Save();
        }

        /// <summary>
        /// Deletes the keypair matching the user id.
        /// </summary>
        /// <param name="userId">The user id of the key pair to delete</param>
        /// <returns></returns>
        public bool DeleteKeyPair(string userId)
        {
            IEnumerator it_pub = FindPublicKeyRings(userId).GetEnumerator();
            ICollection secRings = _getPrivateKey(userId);
            long lKeyId = -1;

            PgpPublicKeyRing pubRing = null;
            PgpSecretKeyRing secRing = null;

            bool found = false;
            while (it_pub.MoveNext())
            {
                pubRing = (PgpPublicKeyRing)it_pub.Current;
                if (!publicKeyBundle.Contains(pubRing.GetPublicKey().KeyId))
                    continue;
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                RemoveEntries(pubRing);
                keyPairs.Remove(pubRing.GetPublicKey().KeyId);
                lKeyId = pubRing.GetPublicKey().KeyId;
                found = true;
                break;
            }
            if (found)
            {
                // The secret ring is looked up by the deleted public ring's key id, not by user
                // id, so it stays paired with the public key that was removed.
                secRing = _getPrivateKeyRingIfPresent(lKeyId);
                if (secRing != null)
                {
                    secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                    RemoveEntries(secRing);
                }
            }
            else
            {
                //   Look  for the orphan secret key 
                IEnumerator it_sec = secRings.GetEnumerator();
                while (it_sec.MoveNext())
                {
                    secRing = (PgpSecretKeyRing)it_sec.Current;
                    secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                    RemoveEntries(secRing);
                    break;
                }
            }
            if (_autoSave)
                Save();
            return found;
        }

        /// <summary>
        /// add a user if to the public key PGP Key Pair. Use it to add email addresses and other contact details.
        /// </summary>
        /// <param name="keyId">keyid of the public key to which the user id will be added</param>
        /// <param name="privateKeyPassword">The password to decrypt the private key</param>
        /// <param name="newUserId">The contact information to add</param>
        public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            //Retrieve the PublicKeyRing and Public/Secret Key
            PgpPublicKeyRing toBeSignedRing = FindPublicKeyRing(keyId);
            if (toBeSignedRing == null)
            {
                throw new WrongPublicKeyException("Wrong publicKeyId: " + keyId);
            }
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();

            //Generate the certification, and add it to the PublicKey
            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(toBeSignedKey.Algorithm, HashAlgorithmTag.Sha256);
            }
            catch (Exception e)
            {
                throw new PGPException("Exception creating certification: " + e, e);
            }

            //Retrieve Signing Key Information
            PgpSecretKeyRing secRing = _getPrivateKeyRingIfPresent(toBeSignedKey.KeyId);
            if (secRing == null)
            {
                throw new WrongPrivateKeyException("Secret key not exists: " + keyId);
            }

            try
            {
                sGen.InitSign(PgpSignature.PositiveCertification, PgpUtilities2.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));

                PgpSignature certification = sGen.GenerateCertification(newUserId, toBeSignedKey);
                PgpPublicKey signedKey = PgpPublicKey.AddCertification(toBeSignedKey, newUserId, certification);

                //Remove the original KeyRing, Insert signed KeyRing and save -- Requires Public Key Ring
                toBeSignedRing = PgpPublicKeyRing.RemovePublicKey(toBeSignedRing, toBeSignedKey);
                toBeSignedRing = PgpPublicKeyRing.InsertPublicKey(toBeSignedRing, signedKey);
            }
            catch (Exception e)
            {
                throw new PGPException("Exception add User PublicKeyRing: " + newUserId, e);
            }

            UpdatePublicKeyRing(toBeSignedRing);
        }

        /// <summary>
        /// revokes a matched user id from the public key.
        /// </summary>
        /// <param name="keyId">The keyid of the PGP keypair from which to revoke the user id</param>
        /// <param name="userId">User id to revoke(delete)</param>
        public bool DeleteUserId(long keyId, string userId)
        {
            //Retrieve the PublicKeyRing and Public/Secret Key
            PgpPublicKeyRing toBeSignedRing = FindPublicKeyRing(keyId);
            if (toBeSignedRing == null)
            {
                throw new WrongPublicKeyException("Wrong publicKeyId: " + keyId);
            }
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();

            PgpPublicKey tmpToBeSignedKey = PgpPublicKey.RemoveCertification(toBeSignedKey, userId);

            if (tmpToBeSignedKey != null)
            {
                //Remove the original KeyRing, Insert signed KeyRing and save -- Requires Public Key Ring
                toBeSignedRing = PgpPublicKeyRing.RemovePublicKey(toBeSignedRing, toBeSignedKey);
                toBeSignedRing = PgpPublicKeyRing.InsertPublicKey(toBeSignedRing, tmpToBeSignedKey);
                UpdatePublicKeyRing(toBeSignedRing);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Changes the user id of matched by the old user id parameter 
        /// </summary>
        /// <param name="keyId">The keyid from the PGP key pair in which to change the user id</param>
        /// <param name="privateKeyPassword">The password to decrypt the exiting PGP private key</param>
        /// <param name="oldUserId">String that matches the old user id</param>
        /// <param name="newUserId">The user id that will replace the old one</param>        
        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {
            PgpPublicKeyRing toBeSignedRing = FindPublicKeyRing(keyId);
            if (toBeSignedRing == null)
            {
                throw new WrongPublicKeyException("Wrong publicKeyId: " + keyId);
            }
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();
            toBeSignedKey = PgpPublicKey.RemoveCertification(toBeSignedKey, oldUserId);
            if (toBeSignedKey != null)
            {

                //Generate the certification, and add it to the PublicKey
                PgpSignatureGenerator sGen = null;
                try
                {
                    sGen = new PgpSignatureGenerator(toBeSignedKey.Algorithm, HashAlgorithmTag.Sha256);
                }
                catch (Exception e)
                {
                    throw new PGPException("Exception creating certification: " + e, e);
                }

                //Retrieve Signing Key Information
                PgpSecretKeyRing secRing = _getPrivateKeyRingIfPresent(toBeSignedKey.KeyId);
                if (secRing == null)
                {
                    throw new WrongPrivateKeyException("Secret key not exists: " + keyId);
                }

                try
                {
                    sGen.InitSign(PgpSignature.PositiveCertification, PgpUtilities2.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));
                    PgpSignature certification = sGen.GenerateCertification(newUserId, toBeSignedKey);
                    PgpPublicKey signedKey = PgpPublicKey.AddCertification(toBeSignedKey, newUserId, certification);
                    //Remove the original KeyRing, Insert signed KeyRing and save -- Requires Public Key Ring
                    toBeSignedRing = PgpPublicKeyRing.RemovePublicKey(toBeSignedRing, toBeSignedKey);
                    toBeSignedRing = PgpPublicKeyRing.InsertPublicKey(toBeSignedRing, signedKey);
                }
                catch (Exception e)
                {
                    throw new PGPException("Exception add User PublicKeyRing: " + newUserId, e);
                }
                UpdatePublicKeyRing(toBeSignedRing);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Making <paramref name="newUserId"/> the primary one for the specified KeyPair
        /// </summary>
        /// <remarks>
        /// The method uses <see cref="PgpPublicKey.GetUserIds()"/> to find the primary User Id
        /// </remarks>
        /// <param name="keyId">The keyid from the PGP key pair in which to change the user id</param>
        /// <param name="privateKeyPassword">The password to decrypt the exiting PGP private key</param>
        /// <param name="newUserId">The user id that will replace the old one</param>
        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            PgpPublicKeyRing toBeSignedRing = FindPublicKeyRing(keyId);
            if (toBeSignedRing == null)
            {
                throw new WrongPublicKeyException("Wrong publicKeyId: " + keyId);
            }
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();

            IEnumerator it_s = toBeSignedKey.GetUserIds().GetEnumerator();
            String oldUserId = null;
            if (it_s.MoveNext())
            {
                oldUserId = (String)it_s.Current;
            }
            PgpSecretKeyRing secRing = _getPrivateKeyRingIfPresent(toBeSignedKey.KeyId);
            if (secRing == null)
            {
                throw new WrongPrivateKeyException("Secret key not exists: " + keyId);
            }

            // The old primary user id is replaced. The other user ids are taken off with their
            // signatures and added back after the new one, so the new user id comes first and
            // carries the primary flag.
            IList otherIds = PgpUtilities2.CreateArrayList();
            IList otherSigs = PgpUtilities2.CreateArrayList();
            PgpPublicKey signedKey = toBeSignedKey;
            foreach (string id in toBeSignedKey.GetUserIds())
            {
                if (id != oldUserId && id != newUserId)
                {
                    IList sigs = PgpUtilities2.CreateArrayList();
                    foreach (PgpSignature sig in toBeSignedKey.GetSignaturesForId(id))
                    {
                        sigs.Add(sig);
                    }
                    otherIds.Add(id);
                    otherSigs.Add(sigs);
                }
                signedKey = PgpPublicKey.RemoveCertification(signedKey, id);
            }

            try
            {
                PgpSignatureGenerator sGen = new PgpSignatureGenerator(toBeSignedKey.Algorithm, HashAlgorithmTag.Sha256);
                sGen.InitSign(PgpSignature.PositiveCertification, PgpUtilities2.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));
                PgpSignatureSubpacketGenerator hashedPacketGen = new PgpSignatureSubpacketGenerator();
                hashedPacketGen.SetSignatureCreationTime(false, DateTime.UtcNow);
                hashedPacketGen.SetPrimaryUserId(false, true);
                sGen.SetHashedSubpackets(hashedPacketGen.Generate());
                PgpSignature certification = sGen.GenerateCertification(newUserId, signedKey);
                signedKey = PgpPublicKey.AddCertification(signedKey, newUserId, certification);
                for (int i = 0; i < otherIds.Count; i++)
                {
                    foreach (PgpSignature sig in (IList)otherSigs[i])
                    {
                        signedKey = PgpPublicKey.AddCertification(signedKey, (string)otherIds[i], sig);
                    }
                }
                toBeSignedRing = PgpPublicKeyRing.RemovePublicKey(toBeSignedRing, toBeSignedKey);
                toBeSignedRing = PgpPublicKeyRing.InsertPublicKey(toBeSignedRing, signedKey);
            }
            catch (Exception e)
            {
                throw new PGPException("Exception add User PublicKeyRing: " + newUserId, e);
            }
            UpdatePublicKeyRing(toBeSignedRing);
        }

        /// <summary>
        /// Deletes the first private key cataloged with the name passed as parameter
        /// </summary>
        /// <param name="userId">The user id to search for the private key rings</param>
        /// <returns></returns>
        public bool DeletePrivateKey(string userId)
        {
            ICollection keys = _getPrivateKey(userId);
            bool found = false;
            IEnumerator it = ((IEnumerable)keys).GetEnumerator();
            while (it.MoveNext())
            {
                PgpSecretKeyRing secRing = (PgpSecretKeyRing)it.Current;
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                RemoveEntries(secRing);
                found = true;
                break;
            }
            if (_autoSave)
                Save();
            return found;

        }

        /// <summary>
        /// Deletes the public key with the specified user id
        /// </summary>
        /// <param name="userId">public key owner user id</param>
        /// <returns></returns>
        public bool DeletePublicKey(string userId)
        {
            IEnumerator it = FindPublicKeyRings(userId).GetEnumerator();
            bool found = false;
            while (it.MoveNext())
            {
                PgpPublicKeyRing pubRing = (PgpPublicKeyRing)it.Current;
                if (!publicKeyBundle.Contains(pubRing.GetPublicKey().KeyId))
                    continue;
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                RemoveEntries(pubRing);
                keyPairs.Remove(pubRing.GetPublicKey().KeyId);
                long keyId = pubRing.GetPublicKey().KeyId;
                found = true;
                break;
            }
            if (_autoSave)
                Save();
            return found;
        }

        /// <summary>
        /// Deletes the private key with the specified key id
        /// </summary>
        /// <param name="keyId">The key id</param>
        /// <returns></returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool found = false;
            PgpSecretKeyRing secRing = _getPrivateKeyRingIfPresent(keyId);
            if (secRing != null)
            {
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                RemoveEntries(secRing);
                found = true;
            }
            if (_autoSave)
                Save();
            return found;
        }

        /// <summary>
        /// Deletes the public key with the specified key id
        /// </summary>
        /// <param name="keyId">The key id</param>
        /// <returns></returns>
        public bool DeletePublicKey(long keyId)
        {
            bool found = false;

            PgpPublicKeyRing pubRing = publicKeyBundle.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                RemoveEntries(pubRing);
                keyPairs.Remove(pubRing.GetPublicKey().KeyId);
                found = true;
            }

            if (_autoSave)
                Save();
            return found;

        }

        /// <summary>
        /// Deletes a key pair matching the key id from the keystore
        /// </summary>
        /// <param name="keyId">The key id</param>
        /// <returns></returns>
        public bool DeleteKeyPair(long keyId)
        {
            bool found = false;


            PgpSecretKeyRing secRing = _getPrivateKeyRingIfPresent(keyId);
            PgpPublicKeyRing pubRing = publicKeyBundle.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                RemoveEntries(pubRing);
                keyPairs.Remove(pubRing.GetPublicKey().KeyId);
                found = true;
            }
            if (secRing != null)
            {
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                RemoveEntries(secRing);
                found = true;
            }

            if (_autoSave)
            {
                Save();
            }

            return found;
        }

        /// <summary>
        /// Generates PGP Ecc KeyPair with the specified curve and the following default attributes: compression algorithms=ZIP, BZIP2, ZLIB and UNCOMPRESSED, hashing algorithms: SHA256, SHA384, SHA512, SHA224,
        /// cipher algorithms=AES_256, AES_192, AES_128
        /// </summary>
        /// <param name="curve"> the ECC curve to be used for the key </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="password"> the password used for private key encryption </param>
        /// <returns> KeyPairInformation object containing key details
        /// </returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            EcCurve tCurve = curve;
            string tuserId = userId;
            string tpassword = password;
            CompressionAlgorithm[] compressionTypes = new CompressionAlgorithm[]
			{
				CompressionAlgorithm.ZIP,
				CompressionAlgorithm.BZIP2,
				CompressionAlgorithm.ZLIB,
				CompressionAlgorithm.UNCOMPRESSED
			};

            HashAlgorithm[] hasingAlgorithms = new HashAlgorithm[]
			{
				HashAlgorithm.SHA256,
				HashAlgorithm.SHA384,
				HashAlgorithm.SHA512,
				HashAlgorithm.SHA224
			};

            CypherAlgorithm[] cyphersTypes = new CypherAlgorithm[]
			{
				CypherAlgorithm.AES_256,
				CypherAlgorithm.AES_192,
				CypherAlgorithm.AES_128
			};

            return GenerateEccKeyPair(tCurve, tuserId, tpassword, compressionTypes, hasingAlgorithms, cyphersTypes);
        }

        /// <summary>
        /// Generates PGP Ecc KeyPair
        /// </summary>
        /// <param name="curve"> the ECC curve to be used for the key </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="password"> the password used for private key encryption </param>
        /// <param name="compressionTypes"> array containing the allowed algorithms for compression for users which support them </param>
        /// <param name="hashingAlgorithmTypes"> the algorithms that are to be used for hashing by users which support them </param>
        /// <param name="cipherTypes"> the allowed cypher algorithm for encryption/decryption for users that support them </param>
        /// <returns> KeyPairInformation object containing key details
        /// </returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // P-256 is the default for any curve other than P-384 and P-521, so this overload
            // never rejects a curve. The overload that takes a date throws for unknown curves.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            // 0 days means the key never expires.
            return GenerateKeyPair(keySize, userId, KeyStore.EC, password, JoinCompressionNames(compressionTypes), JoinHashNames(hashingAlgorithmTypes), JoinCipherNames(cipherTypes), 0L);
        }

        /// <summary>
        /// Generates PGP Ecc KeyPair
        /// </summary>
        /// <param name="curve"> the ECC curve to be used for the key </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="password"> the password used for private key encryption </param>
        /// <param name="compressionTypes"> array containing the allowed algorithms for compression for users which support them </param>
        /// <param name="hashingAlgorithmTypes"> the algorithms that are to be used for hashing by users which support them </param>
        /// <param name="cipherTypes"> the allowed cypher algorithm for encryption/decryption for users that support them </param>
        /// <param name="validToDate"> the date until the key is valid after which it will expire </param>
        /// <returns> KeyPairInformation object containing key details
        /// </returns>
        /// <exception cref="System.ArgumentException"> if the curve is not supported </exception>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            int keySize = 256;

            if (EcCurve.P256.Equals(curve))
            {
                keySize = 256;
            }
            else if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            else
            {
                throw new System.ArgumentException("Supplied ECC curve is not valid. Only support P-356, P-384, P-521", "curve");
            }

            // Only whole days are counted, rounded toward zero. A date less than a day ahead gives
            // 0 and so a key that never expires, and a past date gives a negative count, which
            // also means no expiry.
            System.TimeSpan exp = validToDate.Subtract(System.DateTime.Now);

            return GenerateKeyPair(keySize, userId, KeyStore.EC, password, JoinCompressionNames(compressionTypes), JoinHashNames(hashingAlgorithmTypes), JoinCipherNames(cipherTypes), exp.Days);
        }

        /// <summary>
        /// Generates PGP RSA KeyPair with the following default attributes:  compression algorithms=ZIP, BZIP2 and UNCOMPRESSED, hashing algorithms: SHA256, SHA384, SHA512, SHA224, 
        /// cipher algorithms=AES_256, AES_192, AES_128
        /// </summary>        
        /// <param name="keySize"> the size of the key in bits </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="password"> the password used for private key encryption
        /// </param>
        /// <returns> KeyPairInformation object containing key details
        /// </returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyStore.RSA, password, "ZIP,BZIP2,UNCOMPRESSED", "SHA256,SHA384,SHA512,SHA224", "AES_256,AES_192,AES_128", 0L);
        }

        /// <summary>
        /// Generates PGP ElGamal KeyPair with the following default attributes:  compression algorithms=ZIP, BZIP2 and UNCOMPRESSED, hashing algorithms: SHA256, SHA384, SHA512, SHA224, 
        /// cipher algorithms=AES_256, AES_192, AES_128
        /// </summary>        
        /// <param name="keySize"> the size of the key in bits </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="password"> the password used for private key encryption </param>
        /// <returns> KeyPairInformation object containing key details </returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyStore.ELGAMAL, password, "ZIP,BZIP2,UNCOMPRESSED", "SHA256,SHA384,SHA512,SHA224", "AES_256,AES_192,AES_128", 0L);
        }

        /// <summary>
        /// Generates PGP RSA KeyPair with the default compression, hashing and cipher preferences
        /// </summary>        
        /// <param name="keySize"> the size of the key in bits </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="password"> the password used for private key encryption
        /// </param>
        /// <returns> KeyPairInformation object containing key details
        /// </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyStore.RSA, password, StringResolver.LookupString(-1537416699), "SHA256,SHA384,SHA512,SHA224", StringResolver.LookupString(-1537416712), 0L);
        }

        /// <summary>
        /// Generates PGP KeyPair
        /// </summary>
        /// <param name="keySize"> the size of the key in bits </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="keyAlgorithm"> the key algorithm to use for key generation </param>
        /// <param name="password"> the password used for private key encryption </param>
        /// <param name="compressionTypes"> array containing the allowed algorithms for compression for users which support them </param>
        /// <param name="hashingAlgorithmTypes"> the algorithms that are to be used for hashing by users which support them </param>
        /// <param name="cipherTypes"> the allowed cypher algorithm for encryption/decryption for users that support them </param>
        /// <returns> KeyPairInformation object containing key details </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, JoinCompressionNames(compressionTypes), JoinHashNames(hashingAlgorithmTypes), JoinCipherNames(cipherTypes), 0L);
        }

        /// <summary>
        /// Generates PGP KeyPair
        /// </summary>
        /// <param name="keySize"> the size of the key in bits </param>
        /// <param name="userId"> the userId to be associated with the key </param>
        /// <param name="keyAlgorithm"> the key algorithm to use for key generation </param>
        /// <param name="password"> the password used for private key encryption </param>
        /// <param name="compressionTypes"> array containing the allowed algorithms for compression for users which support them </param>
        /// <param name="hashingAlgorithmTypes"> the algorithms that are to be used for hashing by users which support them </param>
        /// <param name="cipherTypes"> the allowed cypher algorithm for encryption/decryption for users that support them </param>
        /// <returns> KeyPairInformation object containing key details
        /// </returns>	
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, 0L);
        }

        /// <summary>
        /// Generates PGP Keypair.
        /// </summary>
        /// <param name="keySize">The key size.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="keyAlgorithm">The key algorithm to use for key generation</param>
        /// <param name="password">The password used for private key encryption.</param>
        /// <param name="compressionTypes">Array containing the allowed algorithms for compression for users which support them.</param>
        /// <param name="hashingAlgorithmTypes">The algorithms that are to be used for hashing by users which support them.</param>
        /// <param name="cipherTypes">The allowed cypher algorithm for encryption/decryption for users that support them.</param>
        /// <param name="validToDate">The date until the key is valid after which it will expire</param>
        /// <returns>KeyPairInformation object containing key details</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password, CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, DateTime validToDate)
        {
            TimeSpan exp = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, JoinCompressionNames(compressionTypes), JoinHashNames(hashingAlgorithmTypes), JoinCipherNames(cipherTypes), exp.Days);
        }

        /// <summary>
        /// Generates PGP Keypair.
        /// </summary>
        /// <param name="keySize">The key size.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="keyAlgorithm">The key algorithm to use for key generation</param>
        /// <param name="password">The password used for private key encryption.</param>
        /// <param name="compressionTypes">Array containing the allowed algorithms for compression for users which support them.</param>
        /// <param name="hashingAlgorithmTypes">The algorithms that are to be used for hashing by users which support them.</param>
        /// <param name="cipherTypes">The allowed cypher algorithm for encryption/decryption for users that support them.</param>
        /// <param name="validToDate">The date until the key is valid after which it will expire</param>
        /// <returns>KeyPairInformation object containing key details</returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, DateTime validToDate)
        {
            TimeSpan exp = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, exp.Days);
        }




        /// <summary>
        /// Generates the key pair.
        /// </summary>
        /// <param name="keySize">Size of the key.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="keyAlgorithm">The key algorithm.</param>
        /// <param name="password">The password.</param>
        /// <param name="compressionTypes">The compression types.</param>
        /// <param name="hashingAlgorithmTypes">The hashing algorithm types.</param>
        /// <param name="cipherTypes">The cipher types.</param>
        /// <param name="expirationAfterDays">Count of days from now after which the key will expire. If zero or less, the key will never expire</param>
        /// <returns></returns>
        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, long expirationAfterDays)
        {

            PgpKeyRingGenerator keyRingGen = CreateKeyRingGenerator(keyStore_Changed, keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, expirationAfterDays);

            /****** Generation of Master and client key pairs as well as signatures */
            PgpSecretKeyRing secKeyRing = keyRingGen.GenerateSecretKeyRing();
            PgpPublicKeyRing pubKeyRing = keyRingGen.GeneratePublicKeyRing();

            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, secKeyRing);
            publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pubKeyRing);

            RecalculateCatalog(pubKeyRing);

            // RecalculateCatalog has just created this entry, so the cast result is never null
            // here.
            KeyPairInformation ret = (KeyPairInformation)keyPairs[pubKeyRing.GetPublicKey().KeyId];

            ret.PublicRing = pubKeyRing;
            ret.PrivateRing = secKeyRing;

            // Both rings share the primary key id, so this reassigns the same entry.
            keyPairs[secKeyRing.GetPublicKey().KeyId] = ret;

            if (_autoSave)
            {
                Save();
            }

            return ret;
        }



        /// <summary>
        /// The trust packet is set directly on the primary key object, then the ring is rebuilt
        /// around it. Trust packets are local to the store and carry no signature.
        /// </summary>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingOrThrow(keyId);

            PgpPublicKey key = publicRing.GetPublicKey();

            TrustPacket trust = new TrustPacket((int)trustValue);
            key.trustPk = trust;

            publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, key);
            publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, key);

            UpdatePublicKeyRing(publicRing);
        }

        public void SetTrust(string userId, TrustLevel trustValue)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingByUserId(userId);

            PgpPublicKey key = publicRing.GetPublicKey();

            TrustPacket trust = new TrustPacket((int)trustValue);
            key.trustPk = trust;

            publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, key);
            publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, key);

            UpdatePublicKeyRing(publicRing);
        }

        /// <summary>
        /// Trusted means full trust, or a certification from a key whose secret key is in this
        /// store, or a certification from a key that is itself a trusted introducer.
        /// Self-signatures are ignored. Throws when the key id is unknown.
        /// </summary>
        public bool IsTrusted(long keyId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingOrThrow(keyId);

            PgpPublicKey key = publicRing.GetPublicKey();

            if (_isTrusted(keyId))
                return true;

            IEnumerator it = key.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();

            while (it.MoveNext())
            {
                PgpSignature sig = (PgpSignature)it.Current;

                // _isTrustedIntroducer looks up the signer's public ring and throws when the
                // signer is not in the store, so certifications by unknown keys are skipped first.
                if (sig.KeyId != key.KeyId && FindPublicKeyRing(sig.KeyId) != null && _isTrustedIntroducer(sig.KeyId))
                    return true;
            }


            return false;
        }

        public bool IsTrusted(string userId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingByUserId(userId);

            PgpPublicKey key = publicRing.GetPublicKey();

            if (_isTrusted(key.KeyId))
                return true;

            IEnumerator it = key.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();

            while (it.MoveNext())
            {
                PgpSignature sig = (PgpSignature)it.Current;

                if (sig.KeyId != key.KeyId && FindPublicKeyRing(sig.KeyId) != null && _isTrustedIntroducer(sig.KeyId))
                    return true;
            }


            return false;
        }

        /// <summary>
        /// Certifies the target's first user id with the given secret key. A key without user ids
        /// is certified with the empty string.
        /// </summary>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingOrThrow(keyId);

            PgpPublicKey key = publicRing.GetPublicKey();


            PgpSecretKey signingSecretKey = null;

            try
            {
                signingSecretKey = secretKeyBundle.GetSecretKey(signingKeyId);
            }
            catch (PgpException e)
            {
                throw PgpUtilities2.ConvertException(e);
            }

            if (signingSecretKey == null)
                throw new WrongPrivateKeyException("SigningKey not found: " + signingKeyId);


            string userId = string.Empty;

            IEnumerator it = key.GetUserIds().GetEnumerator();

            while (it.MoveNext())
            {
                userId = (string)it.Current;
                break;
            }

            SignPublicKey(publicRing, key, userId, signingSecretKey, signingPassword);

        }

        /// <summary>
        /// Generates certification indicating that the user which created the signing key trust the key of the user to be third party introducer . By default it indicates that
        /// the recipient may generate signatures on his or her own behalf, and it indicates that the scope of introduction is unconstrained
        /// </summary>
        /// <param name="keyId">The key id of the KeyPair which is asking to be trusted</param>
        /// <param name="signingKeyId">The Keyid of the private key which will sign the public key</param>
        /// <param name="signingKeyPassword">The Password to decrypt the private key</param>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
        {
            PgpPublicKeyRing toBeSignedRing = GetPublicKeyRingOrThrow(keyId);
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();

            PgpSecretKey signingSecretKey = null;

            try
            {
                signingSecretKey = secretKeyBundle.GetSecretKey(signingKeyId);
            }
            catch (PgpException e)
            {
                throw PgpUtilities2.ConvertException(e);
            }

            if (signingSecretKey == null)
                throw new WrongPrivateKeyException("SigningKey not found: " + signingKeyId);


            //generate signature
            string userId = string.Empty;

            IEnumerator it = toBeSignedKey.GetUserIds().GetEnumerator();

            while (it.MoveNext())
            {
                userId = (string)it.Current;
                break;
            }

            SignPublicKeyAsTrustedIntroducer(toBeSignedRing, toBeSignedKey, userId, signingSecretKey, signingKeyPassword);
        }

        /// <summary>
        /// Generates certification indicating that the user which created the signing key trust the key of the user to be third party introducer . By default it indicates that
        /// the recipient may generate signatures on his or her own behalf, and it indicates that the scope of introduction is unconstrained
        /// </summary>
        /// <param name="userId">The user Id of the KeyPair which is asking to be trusted</param>
        /// <param name="signingKeyUserId">The key id of the private key which will sign the public key</param>
        /// <param name="signingKeyPassword">The Password to decrypt the private key</param>
        public void SignPublicKeyAsTrustedIntroducer(string userId, long signingKeyUserId, string signingKeyPassword)
        {
            PgpPublicKeyRing toBeSignedRing = GetPublicKeyRingByUserId(userId);
            PgpPublicKey toBeSignedKey = toBeSignedRing.GetPublicKey();

            PgpSecretKey signingSecretKey = null;

            try
            {
                signingSecretKey = secretKeyBundle.GetSecretKey(signingKeyUserId);
            }
            catch (PgpException e)
            {
                throw PgpUtilities2.ConvertException(e);
            }

            if (signingSecretKey == null)
                throw new WrongPrivateKeyException("SigningKey not found: " + signingKeyUserId);


            //generate signature

            IEnumerator it = toBeSignedKey.GetUserIds().GetEnumerator();

            // The loop reads the first user id into a local that is never used. The certification
            // below is made for the key's own user id that the userId argument matched.
            while (it.MoveNext())
            {
                string toBeSignedUserId = (string)it.Current;
                break;
            }

            SignPublicKeyAsTrustedIntroducer(toBeSignedRing, toBeSignedKey, ResolveUserId(toBeSignedKey, userId), signingSecretKey, signingKeyPassword);
        }

        /// <summary>
        /// Signs the public key.
        /// </summary>
        /// <param name="publicRing">The public ring.</param>
        /// <param name="toBeSignedKey">To be signed key.</param>
        /// <param name="toBeSignedUserId">To be signed user id.</param>
        /// <param name="signingSecretKey">The signing secret key.</param>
        /// <param name="signingKeyPassword">The signing key password.</param>
        private void SignPublicKey(PgpPublicKeyRing publicRing, PgpPublicKey toBeSignedKey, string toBeSignedUserId, PgpSecretKey signingSecretKey, string signingKeyPassword)
        {
            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(signingSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);

                sGen.InitSign(PgpSignature.DefaultCertification, PgpUtilities2.ExtractPrivateKey(signingSecretKey, signingKeyPassword));

                PgpSignature certification = sGen.GenerateCertification(toBeSignedUserId, toBeSignedKey);

                toBeSignedKey = PgpPublicKey.AddCertification(toBeSignedKey, toBeSignedUserId, certification);
            }
            catch (Exception e)
            {
                if (e is PGPException)
                    throw e;
                else
                    throw new PGPException("Key sign exception: " + e, e);
            }


            //Remove the original KeyRing, Insert signed KeyRing and save -- Requires PublicKeyRing

            publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, toBeSignedKey);
            publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, toBeSignedKey);
            UpdatePublicKeyRing(publicRing);
        }

        /// <summary>
        /// Marks the given <paramref name="toBeSignedKey"/> as a trusted introducer
        /// </summary>
        /// <remarks>
        /// This is achieved by adding a <see cref="PgpSignature.DefaultCertification"/> with a trust signature subpacket
        /// and the introducer's KeyId as issuer
        /// </remarks>
        /// <param name="publicRing"></param>
        /// <param name="toBeSignedKey"></param>
        /// <param name="toBeSignedUserId"></param>
        /// <param name="introducerSecretKey"></param>
        /// <param name="signingKeyPassword"></param>
        private void SignPublicKeyAsTrustedIntroducer(PgpPublicKeyRing publicRing, PgpPublicKey toBeSignedKey, string toBeSignedUserId, PgpSecretKey introducerSecretKey, string signingKeyPassword)
        {

            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(introducerSecretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                sGen.InitSign(PgpSignature.DefaultCertification, PgpUtilities2.ExtractPrivateKey(introducerSecretKey, signingKeyPassword));

                //setting the packets
                PgpSignatureSubpacketGenerator hashedPacketGen = new PgpSignatureSubpacketGenerator();

                hashedPacketGen.SetSignatureCreationTime(false, DateTime.UtcNow);

                // The OpenPGP protocol defines the allowed values. From the rfc4880:
                //   Values 1-255 indicate how many levels of key to introduce have
                //   been explicitly granted by this signature.  The introduced keys are
                //   given trust equal to the signed key.  Level 1 means that the signed
                //   key is asked to be a Introducer, level 2 means the signed key is
                //   asked to be a meta-Introducer, etc.
                //
                //   The value of 255 is special and indicates an unconstrained scope of
                //   introduction
                hashedPacketGen.SetTrust(false, 1, 120);
                sGen.SetHashedSubpackets(hashedPacketGen.Generate());

                // setting the unhashed packets (issuer key id is required in V4 ver of the pgp protocol)
                SignatureSubpacketBuilder unhashedPacketGen = new SignatureSubpacketBuilder();

                unhashedPacketGen.AddIssuerKeyId(false, introducerSecretKey.KeyId);
                sGen.SetUnhashedSubpackets(unhashedPacketGen.GenerateVector());

                PgpSignature certification = sGen.GenerateCertification(toBeSignedUserId, toBeSignedKey);

                toBeSignedKey = PgpPublicKey.AddCertification(toBeSignedKey, toBeSignedUserId, certification);
            }
            catch (Exception e)
            {
                throw new PGPException("Key sign exception: " + e, e);
            }

            //Remove the original KeyRing, Insert signed KeyRing and save -- Requires PublicKeyRing

            publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, toBeSignedKey);
            publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, toBeSignedKey);
            UpdatePublicKeyRing(publicRing);
        }

        /// <summary>
        /// Checks if the supplied keyId has complete trust or a signature of a key that has a secret key in the key store.
        /// </summary>
        /// <param name="keyId">the key id</param>
        /// <returns>True if the keyId is fully trusted or has been signed by an author that has a secret key in this store</returns>
        private bool _isTrusted(long keyId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingOrThrow(keyId);
            PgpPublicKey key = publicRing.GetPublicKey();

            KeyPairInformation info = (KeyPairInformation)keyPairs[key.KeyId];

            TrustLevel trustValue = info.Trust;
            if ((int)trustValue >= (int)TrustLevel.COMPLETE)
            {
                return true;
            }

            IEnumerator it3 = key.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (it3.MoveNext())
            {
                PgpSignature sig = (PgpSignature)it3.Current;
                if (sig.KeyId != key.KeyId)
                {
                    try
                    {
                        if (secretKeyBundle.Contains(sig.KeyId))
                        {
                            return true;
                        }
                    }
                    catch (PgpException)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A key counts as an introducer only if some other key certified it with a hashed trust
        /// subpacket, and that certifying key's secret is in this store.
        /// </summary>
        private bool _isTrustedIntroducer(long keyId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRingOrThrow(keyId);
            PgpPublicKey key = publicRing.GetPublicKey();

            IEnumerator it3 = key.GetSignaturesOfType(PgpSignature.DefaultCertification).GetEnumerator();
            while (it3.MoveNext())
            {
                PgpSignature sig = (PgpSignature)it3.Current;
                if (sig.KeyId != key.KeyId && sig.HasSubpackets)
                {
                    PgpSignatureSubpacketVector subpacketVector = sig.GetHashedSubPackets();
                    SignatureSubpacket subpacket = subpacketVector.GetSubpacket(SignatureSubpacketTag.TrustSig);
                    if (subpacket != null)
                    {
                        try
                        {
                            if (secretKeyBundle.Contains(sig.KeyId))
                            {
                                return true;
                            }
                        }
                        catch (PgpException)
                        {
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Forms a keyring generator with the given information
        /// </summary>
        /// <remarks>
        /// The PatnerKeyPair will be added as a sub key of the MasterKeyPair
        /// </remarks>
        /// <param name="autoSave">flag controlling the key flags and the SHA1 usage of the DSA/ElGamal keys</param>
        /// <param name="keySize">Size of the PGP key in bits</param>
        /// <param name="userId">User ID</param>
        ///<param name="keyAlgorithm">The key algorithm to use for key generation</param>
        /// <param name="password">The password that will be used to encrypt the private part of the key</param>
        /// <param name="compressionTypes">The allowed compression algorithms</param>
        /// <param name="hashingAlgorithmTypes">The allowed hashing algorithms</param>
        /// <param name="cipherTypes">The allowed cipher algorithms for encryption</param>
        /// <param name="expirationAfterDays">the expiration time of the key after the given number of days, starting for now</param>
        /// <returns>the generated PGP keyring generator</returns>
        internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool autoSave, int keySize, string userId, string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, long expirationAfterDays)
        {

            PgpKeyRingGenerator _keyRingGenerator = null;

            string[] cipher = cipherTypes.Split(',');
            IList ciphers = PgpUtilities2.CreateArrayList();
            for (int i = 0; i < cipher.Length; i++)
            {
                // Split on "" gives one empty element, so this check is how an empty cipher list
                // is handled. A non-empty list containing an empty element still reaches the
                // unknown-name error.
                if (cipher.Length == 1 && string.Empty.Equals(cipher[0]))
                {
                    break;
                }

                string @string = cipher[i].Trim();
                if (StringResolver.LookupString(-1537416805).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.TripleDes);
                }
                else if (StringResolver.LookupString(-1537416854).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Cast5);
                }
                else if (StringResolver.LookupString(-1537416858).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Blowfish);
                }
                else if ("AES_128".Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Aes128);
                }
                else if ("AES_192".Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Aes192);
                }
                else if ("AES_256".Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Aes256);
                }
                else if (StringResolver.LookupString(-1537416915).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Twofish);
                }
                else if (StringResolver.LookupString(-1537416897).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Des);
                }
                else if (StringResolver.LookupString(-1537416907).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Safer);
                }
                else if (StringResolver.LookupString(-1537416959).Equals(@string, StringComparison.OrdinalIgnoreCase))
                {
                    ciphers.Add(SymmetricKeyAlgorithmTag.Idea);
                }
                else
                {
                    throwUnknownSubpacketType(StringResolver.LookupString(-1537416930), @string, StringResolver.LookupString(-1537416980));
                }
            }
            // The ArrayList holds boxed enum values, which are cast back to int ids for the
            // subpacket generator.
            int[] ciphersA = new int[ciphers.Count];
            for (int i = 0; i < ciphersA.Length; i++)
            {
                ciphersA[i] = (int)ciphers[i];
            }


            string[] hash = hashingAlgorithmTypes.Split(',');
            IList hashing = PgpUtilities2.CreateArrayList();
            if (!string.Empty.Equals(hashingAlgorithmTypes))
            {
                for (int i = 0; i < hash.Length; i++)
                {
                    string @string = hash[i].Trim();
                    hashing.Add(PGPLib.ParseHashAlgorithm(@string));
                }
            }
            int[] hashingA = new int[hashing.Count];
            for (int i = 0; i < hashingA.Length; i++)
            {
                hashingA[i] = (int)hashing[i];
            }

            string[] compression = compressionTypes.Split(',');
            IList compressions = PgpUtilities2.CreateArrayList();
            if (!string.Empty.Equals(compressionTypes))
            {
                for (int i = 0; i < compression.Length; i++)
                {
                    string @string = compression[i].Trim();
                    compressions.Add(PGPLib.ParseCompressionAlgorithm(@string));
                }
            }
            int[] compressionsA = new int[compressions.Count];
            for (int i = 0; i < compressionsA.Length; i++)
            {
                compressionsA[i] = (int)compressions[i];
            }

            if (KeyStore.ELGAMAL.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase) || KeyStore.DSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                DsaParametersGenerator pGen = new DsaParametersGenerator();
                // Fixed 1024-bit DSA parameters with certainty 25 are used here, whatever keySize
                // is. keySize chooses only the ElGamal group.
                pGen.Init(1024, 25, new SecureRandom());
                DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(), pGen.GenerateParameters());

                // Generate the master DSA key-pair
                DsaKeyPairGenerator dsaKpg = new DsaKeyPairGenerator();
                dsaKpg.Init(dsaParams);
                AsymmetricCipherKeyPair dsaKp = dsaKpg.GenerateKeyPair();

                ElGamalKeyGenerationParameters elParams = null;
                SlotGrid groups = new SlotGrid();
                // The group parameters come from a fixed table for the requested size. The first
                // row supplies the prime and the generator, as hex text. Their order in the table
                // decides which one is p and which is g.
                KeyRingEntry[][] pp = groups.GetGroupParameters(keySize);
                BigInteger p = new BigInteger(pp[0][1].Format(16u), 16);
                BigInteger g = new BigInteger(pp[0][0].Format(16u), 16);
                ElGamalParameters elP = new ElGamalParameters(g, p);
                elParams = new ElGamalKeyGenerationParameters(new SecureRandom(), elP);
                // Generate a new El Gamal key-pair for encryption
                ElGamalKeyPairGenerator elKpg = new ElGamalKeyPairGenerator();
                elKpg.Init(elParams);
                AsymmetricCipherKeyPair elKp = elKpg.GenerateKeyPair();

                PgpKeyPair masterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKp, DateTime.UtcNow);
                PgpKeyPair partnerKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, elKp, DateTime.UtcNow);

                // create generator
                PgpSignatureSubpacketGenerator hashedPacketGen = new PgpSignatureSubpacketGenerator();

                //setting the key expiration time
                if (expirationAfterDays > 0)
                {
                    // The value in seconds
                    hashedPacketGen.SetKeyExpirationTime(false, expirationAfterDays * 24L * 60L * 60L);
                }

                if (!autoSave)
                {
                    hashedPacketGen.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
                }

                // A cipher preference is written only when more than one cipher is listed, so a
                // single cipher is left unstated. In this branch hash and compression lists are
                // written with one or more entries, while the RSA and EC branches below need more
                // than one.
                if (ciphersA.Length > 1)
                {
                    hashedPacketGen.SetPreferredSymmetricAlgorithms(false, ciphersA);
                }

                if (hashingA.Length > 0)
                {
                    hashedPacketGen.SetPreferredHashAlgorithms(false, hashingA);
                }

                if (compressionsA.Length > 0)
                {
                    hashedPacketGen.SetPreferredCompressionAlgorithms(false, compressionsA);
                }
                hashedPacketGen.SetPrimaryUserId(false, true);
                // The autoSave flag decides whether the secret key's checksum uses SHA-1, and also
                // whether key flags are written.
                bool hashedEncrypting = true;
                if (autoSave)
                {
                    hashedEncrypting = false;
                }

                // The primary secret key is protected with CAST5 in the DSA and RSA branches and
                // with AES-256 in the EC branch, whatever ciphers were requested.
                _keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, masterKeyPair, userId, SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(), hashedEncrypting, hashedPacketGen.Generate(), null, new SecureRandom());

                // create generator
                PgpSignatureSubpacketGenerator unhashedPacketGen = new PgpSignatureSubpacketGenerator();

                if (!autoSave)
                {
                    unhashedPacketGen.SetKeyFlags(true, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);
                }

                _keyRingGenerator.AddSubKey(partnerKeyPair, unhashedPacketGen.Generate(), null);

            }
            else if (KeyStore.RSA.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                // Generate the master and partner RSA key-pairs
                IAsymmetricCipherKeyPairGenerator rsaKpg = GeneratorUtilities.GetKeyPairGenerator(KeyStore.RSA);
                // Public exponent 65537, certainty 25. The same generator produces both the
                // primary key and the encryption subkey with the same size.
                rsaKpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), keySize, 25));

                // create generator
                PgpSignatureSubpacketGenerator hashedPacketGen = new PgpSignatureSubpacketGenerator();

                //setting the key expiration time

                if (expirationAfterDays > 0)
                {
                    // The value in seconds
                    hashedPacketGen.SetKeyExpirationTime(false, expirationAfterDays * 24L * 60L * 60L);
                }
                hashedPacketGen.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);

                if (ciphersA.Length > 1)
                {
                    hashedPacketGen.SetPreferredSymmetricAlgorithms(false, ciphersA);
                }
                if (hashingA.Length > 1)
                {
                    hashedPacketGen.SetPreferredHashAlgorithms(false, hashingA);
                }
                if (compressionsA.Length > 1)
                {
                    hashedPacketGen.SetPreferredCompressionAlgorithms(false, compressionsA);
                }
                hashedPacketGen.SetPrimaryUserId(false, true);
                PgpSignatureSubpacketVector packetVector = hashedPacketGen.Generate();
                AsymmetricCipherKeyPair rsaKp = rsaKpg.GenerateKeyPair();
                AsymmetricCipherKeyPair sigKp = rsaKpg.GenerateKeyPair();

                PgpKeyPair masterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsaKp, DateTime.UtcNow);
                PgpKeyPair partnerKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, sigKp, DateTime.UtcNow);

                _keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, masterKeyPair, userId, SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(), true, packetVector, null, new SecureRandom());

                // create generator
                PgpSignatureSubpacketGenerator unhashedPacketGen = new PgpSignatureSubpacketGenerator();

                // The subkey's flags go in the signature's hashed area only through this
                // generator's output, which is passed as the hashed subpackets of AddSubKey. That
                // is why the flags are bound by the binding signature.
                unhashedPacketGen.SetKeyFlags(false, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);

                _keyRingGenerator.AddSubKey(partnerKeyPair, unhashedPacketGen.Generate(), null);
            }
            else if (KeyStore.EC.Equals(keyAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator eccKpg = GeneratorUtilities.GetKeyPairGenerator(KeyStore.EC);
                SecureRandom rand = new SecureRandom();
                // keySize picks the curve: up to 256 gives P-256, 257 to 520 gives P-384, and 521
                // or more gives P-521. For example, 384 gives P-384.
                DerObjectIdentifier oid = NistNamedCurves.GetOid("P-256");
                if (keySize > 256 && keySize < 521)
                {
                    oid = NistNamedCurves.GetOid("P-384");
                }
                else if (keySize >= 521)
                {
                    oid = NistNamedCurves.GetOid("P-521");
                }
                eccKpg.Init(new ECKeyGenerationParameters(oid, rand));

                // Create a signature on the partner key-pair
                PgpSignatureSubpacketGenerator hashedPacketGen = new PgpSignatureSubpacketGenerator();

                //setting the key expiration time
                if (expirationAfterDays > 0)
                {
                    // The value in seconds
                    hashedPacketGen.SetKeyExpirationTime(false, expirationAfterDays * 24L * 60L * 60L);
                }

                hashedPacketGen.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);

                if (ciphersA.Length > 1)
                {
                    hashedPacketGen.SetPreferredSymmetricAlgorithms(false, ciphersA);
                }
                if (hashingA.Length > 1)
                {
                    hashedPacketGen.SetPreferredHashAlgorithms(false, hashingA);
                }
                if (compressionsA.Length > 1)
                {
                    hashedPacketGen.SetPreferredCompressionAlgorithms(false, compressionsA);
                }
                hashedPacketGen.SetPrimaryUserId(false, true);

                PgpSignatureSubpacketVector packetVector = hashedPacketGen.Generate();

                AsymmetricCipherKeyPair EcKp = eccKpg.GenerateKeyPair();
                AsymmetricCipherKeyPair ekp = eccKpg.GenerateKeyPair();
                ECPrivateKeyParameters ecSk = (ECPrivateKeyParameters)ekp.Private;
                // The second key pair is reused as an ECDH key with KDF hash id 9 and KEK cipher
                // id 10, fixed in code. The library uses those as the key-wrapping parameters for
                // the encryption subkey.
                ECDHPrivateKeyParameters ecdhSk = new ECDHPrivateKeyParameters(KeyStore.EC, ecSk.D, ecSk.PublicKeyParamSet, (byte)9, (byte)10, new byte[0]);
                AsymmetricCipherKeyPair EcEncKP = new AsymmetricCipherKeyPair(ekp.Public, ecdhSk);

                PgpKeyPair masterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, EcKp, DateTime.UtcNow);
                PgpKeyPair partnerKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, EcEncKP, DateTime.UtcNow);

                _keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, masterKeyPair, userId, SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), true, packetVector, null, rand);

                // create generator
                PgpSignatureSubpacketGenerator unhashedPacketGen = new PgpSignatureSubpacketGenerator();

                unhashedPacketGen.SetKeyFlags(false, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);

                _keyRingGenerator.AddSubKey(partnerKeyPair, unhashedPacketGen.Generate(), null);
            }
            else
            {
                throwUnknownSubpacketType(StringResolver.LookupString(-1537417108), keyAlgorithm, StringResolver.LookupString(-1537417103));
            }

            return _keyRingGenerator;

        }

        /// <summary>
        /// The file is one AES-256 password-encrypted packet, with the integrity check enabled by
        /// the second constructor argument. It holds two literal packets in a fixed order: public
        /// bundle first, secret bundle second. LoadKeysFromKeyStoreStream reads them in that same
        /// order, so neither side can be reordered alone.
        /// </summary>
        private void SaveKeyToStream(Stream outStream, string password)
        {
            PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);
            try
            {
                cPk.AddMethod(password.ToCharArray());
                // The 1024-byte buffer makes the encrypted packet use partial-length chunks, so
                // the total size does not need to be known beforehand. Disposing pOut writes the
                // final chunk and the integrity packet.
                using (Stream pOut = cPk.Open(outStream, new byte[1024]))
                {
                    WriteLiteralData(pOut, StringResolver.LookupString(-1537417126), _keyBundleGenerationTime, GetPublicKeysData());
                    WriteLiteralData(pOut, StringResolver.LookupString(-1537417176), _keyRingGenerationTime, GetSecretKeysData());
                }
            }
            catch (PgpException e)
            {
                // Only PgpException is rewrapped here. Its text is added to the message, but it is
                // not set as the inner exception.
                throw new IOException("Error while trying to save pgp key" + e);
            }
        }

        /// <summary>
        /// Copies the file byte for byte, overwriting any existing backup.
        /// </summary>
        private void CopyToFile(FileInfo src, FileInfo dest)
        {
            using (Stream instream = src.OpenRead())
            {
                using (Stream outstream = File.Create(dest.FullName))
                {
                    PgpUtilities2.PipeAll(instream, outstream);
                }
            }
        }

        /// <summary>
        /// Replaces the stored public key ring (and the public part of the matching secret key ring) with the specified one
        /// </summary>
        /// <param name="key">The key ring to store</param>
        internal void UpdatePublicKeyRing(PgpPublicKeyRing key)
        {
            bool found = false;
            long keyId = key.GetPublicKey().KeyId;
            KeyPairInformation info = new KeyPairInformation();

            if (publicKeyBundle.Contains(keyId))
            {
                found = true;
                // Removal is done with the new ring, which works because only its key id has to
                // match the stored ring.
                publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, key);
                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, key);
                info.PublicRing = key;
                keyPairs[key.GetPublicKey().KeyId] = info;
            }
            if (secretKeyBundle.Contains(keyId))
            {
                found = true;
                PgpSecretKeyRing secRing = secretKeyBundle.GetSecretKeyRing(keyId);
                // ReplacePublicKeys returns a new ring, so the bundle must be rebuilt with it. The
                // old secret ring object is left unchanged.
                secRing = PgpSecretKeyRing.ReplacePublicKeys(secRing, key);
                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, secRing);
                info.PublicRing = key;
                info.PrivateRing = secRing;
                keyPairs[key.GetPublicKey().KeyId] = info;
            }
            if (!found)
            {
                throw new PgpException(StringResolver.LookupString(-1537417191));
            }
            RebuildIndexes();
            if (_autoSave)
            {
                Save();
            }
        }

        /// <summary>
        /// DSA and ElGamal map to the same resolved name. DiffieHellman and ElGamalGeneral are also
        /// grouped with them. Unknown tags return "UNKNOWN" instead of throwing, unlike
        /// ToKeyAlgorithm.
        /// </summary>
        internal static string GetAlgorithmName(PublicKeyAlgorithmTag algTag)
        {
            PublicKeyAlgorithmTag tag = algTag;
            switch (tag)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.RsaSign:
                    return KeyStore.RSA;

                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.Dsa:
                    return StringResolver.LookupString(-1537415169);

                case PublicKeyAlgorithmTag.ECDH:
                case PublicKeyAlgorithmTag.ECDsa:
                    return KeyStore.EC;

                case PublicKeyAlgorithmTag.ElGamalGeneral:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return StringResolver.LookupString(-1537415169);

                default:
                    return "UNKNOWN";
            }
        }

        internal static KeyAlgorithm ToKeyAlgorithm(PublicKeyAlgorithmTag algTag)
        {
            PublicKeyAlgorithmTag tag = algTag;
            switch (tag)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                case PublicKeyAlgorithmTag.RsaEncrypt:
                case PublicKeyAlgorithmTag.RsaSign:
                    return KeyAlgorithm.RSA;
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                case PublicKeyAlgorithmTag.Dsa:
                    return KeyAlgorithm.ELGAMAL;
                case PublicKeyAlgorithmTag.ECDH:
                case PublicKeyAlgorithmTag.ECDsa:
                    return KeyAlgorithm.EC;
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return KeyAlgorithm.ELGAMAL;
                default:
                    throw new System.ArgumentException("PublicKeyAlgorithmTag not supported: " + algTag);
            }
        }

        /// <summary>
        /// Joins with commas and no spaces, for example [ZIP, BZIP2] gives "ZIP,BZIP2". An empty
        /// array gives "", which CreateKeyRingGenerator reads as no preference.
        /// </summary>
        internal static string JoinCompressionNames(CompressionAlgorithm[] compresses)
        {
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < compresses.Length; i++)
            {
                res.Append(compresses[i].ToString());
                if (i < compresses.Length - 1)
                {
                    res.Append(',');
                }
            }
            return res.ToString();
        }

        internal static string JoinHashNames(HashAlgorithm[] compresses)
        {
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < compresses.Length; i++)
            {
                res.Append(compresses[i].ToString());
                if (i < compresses.Length - 1)
                {
                    res.Append(',');
                }
            }
            return res.ToString();
        }

        internal static string JoinCipherNames(CypherAlgorithm[] compresses)
        {
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < compresses.Length; i++)
            {
                res.Append(compresses[i].ToString());
                if (i < compresses.Length - 1)
                {
                    res.Append(',');
                }
            }
            return res.ToString();
        }

        /// <summary>
        /// Adds the secret key ring to the key store.
        /// </summary>
        /// <param name="key">The secret key ring to add.</param>
        internal void AddSecretKeyRing(PgpSecretKeyRing key)
        {
            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, key);
        }

        /// <summary>
        /// Retrieves the public key ring associated with a given userID.
        /// </summary>
        /// <param name="userID">the user ID.
        /// </param>
        /// <returns> The first PGPPublicKeyRing associated with the given user ID
        /// </returns>
        /// <exception cref="WrongPublicKeyException"> if the key does not exist in the KeyStore </exception>
        internal PgpPublicKeyRing GetPublicKeyRingByUserId(string userID)
        {
            ICollection publicStore = FindPublicKeyRings(userID);
            if (publicStore.Count >= 1)
            {

                IEnumerator pkrs = ((IEnumerable)publicStore).GetEnumerator();
                pkrs.MoveNext();
                return (PgpPublicKeyRing)pkrs.Current;
            }
            else
            {
                if (hexUserIdPattern.IsMatch(userID))
                {
                    String keyIdHex = getUserIdKeyIdHexPart(userID);
                    // A hex id that is not in the catalog gives -1, and GetPublicKeyWithKeyId then
                    // throws WrongPublicKeyException for that id.
                    return new PgpPublicKeyRing(GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex)));
                }

                throw new WrongPublicKeyException("No key associated with user ID " + userID);
            }
        }

        /// <summary>
        /// Throws WrongPublicKeyException rather than returning null. The id may come from either
        /// bundle through FindPublicKeyRing.
        /// </summary>
        internal PgpPublicKeyRing GetPublicKeyRingOrThrow(long keyId)
        {
            PgpPublicKeyRing publicStore = FindPublicKeyRing(keyId);
            if (publicStore == null)
            {
                throw new WrongPublicKeyException("No key associated with user/key ID " + keyId);
            }
            return publicStore;
        }

        /// <summary>
        /// Retrieves all the <code>PGPPublicKeyRings</code> associated with the given user ID
        /// </summary>
        /// <param name="userID"> the user ID </param>
        /// <returns> Collection containing all the <code>PGPPublicKeyRings</code> associated with the given user ID </returns>
        internal ICollection FindPublicKeyRings(string userID)
        {
            try
            {
                IList publicStore = PgpUtilities2.CreateArrayList();
                IList foundPublic = PgpUtilities2.CreateArrayList();
                IEnumerator e = publicKeyBundle.GetKeyRings(userID, _partialMatch).GetEnumerator();
                while (e.MoveNext())
                {
                    PgpPublicKeyRing pub = (PgpPublicKeyRing)e.Current;
                    foundPublic.Add(pub.GetPublicKey().KeyId);
                    publicStore.Add(pub);
                }

                IEnumerator it1 = secretKeyBundle.GetKeyRings(userID, _partialMatch).GetEnumerator();
                while (it1.MoveNext())
                {
                    PgpSecretKeyRing sec = (PgpSecretKeyRing)it1.Current;

                    // Duplicates are detected by primary key id, so a key present in both bundles
                    // appears only once, as its stored public ring.
                    if (!foundPublic.Contains(sec.GetPublicKey().KeyId))
                    {
                        MemoryStream bos = new MemoryStream();
                        IEnumerator j = sec.GetSecretKeys().GetEnumerator();
                        while (j.MoveNext())
                        {
                            PgpSecretKey key = (PgpSecretKey)j.Current;
                            // GetEncoded is called twice per key, once for the bytes and once for
                            // the length. Both calls encode the same key.
                            bos.Write(key.PublicKey.GetEncoded(), 0, key.PublicKey.GetEncoded().Length);
                        }
                        publicStore.Add(new PgpPublicKeyRing(bos.ToArray()));
                    }
                }
                // In case the userID is given in the form 0xC4632AB2C321BB0A we need to look up the key id
                if (publicStore.Count == 0 && hexUserIdPattern.IsMatch(userID))
                {
                    String keyIdHex = getUserIdKeyIdHexPart(userID);
                    PgpPublicKeyRing pubring = FindPublicKeyRing(GetKeyIdForKeyIdHex(keyIdHex));
                    if (pubring != null)
                    {
                        publicStore.Add(pubring);
                    }
                }

                return publicStore;
            }
            catch (System.IO.IOException e)
            {
                throw new System.InvalidOperationException("I/O exception building up the certificate bundle behind the scene " + e);
            }
            catch (PgpException e)
            {
                throw new System.InvalidOperationException("PGP exception building up the certificate bundle behind the scene " + e);
            }
        }

        /// <summary>
        /// Looks in the public bundle first. If that has nothing, a public ring is built on demand
        /// from the public halves of the matching secret ring. Each call creates a new object, so
        /// changes to the result are not stored. Returns null when neither bundle knows the id.
        /// </summary>
        internal PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            try
            {
                // GetPublicKey also matches subkey ids, so a subkey id returns the ring that
                // contains it.
                if (publicKeyBundle.GetPublicKey(keyId) != null)
                {
                    return publicKeyBundle.GetPublicKeyRing(keyId);
                }
                else if (secretKeyBundle.GetSecretKey(keyId) != null)
                {
                    // search for key id on the secret key ring, build the public ring on the fly from the secret keys
                    MemoryStream bos = new MemoryStream();
                    IEnumerator i = secretKeyBundle.GetSecretKeyRing(keyId).GetSecretKeys().GetEnumerator();
                    while (i.MoveNext())
                    {
                        PgpSecretKey key = (PgpSecretKey)i.Current;
                        bos.Write(key.PublicKey.GetEncoded(), 0, key.PublicKey.GetEncoded().Length);
                    }
                    return new PgpPublicKeyRing(bos.ToArray());
                }
                return null;
            }
            catch (System.IO.IOException e)
            {
                throw new System.InvalidOperationException("I/O exception building up the certificate bundle behind the scene " + e);
            }
            catch (PgpException e)
            {
                throw new System.InvalidOperationException("PGP exception building up the certificate bundle behind the scene " + e);
            }
        }

        public byte[] GetSecretKeysWithUserId(string userId)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRingByUserId(userId);
            return secRing.GetEncoded();
        }

        /// <summary>
        /// Retrieves the secret key associated with a given userID.
        /// </summary>
        /// <param name="userID">the user ID.
        /// </param>
        /// <returns> The first PGPSecretKeyRing associated with the given user ID
        /// </returns>
        /// <exception cref="WrongPrivateKeyException">if the key with the given user is not found in the key store </exception>
        internal PgpSecretKeyRing GetSecretKeyRingByUserId(string userID)
        {
            ICollection privateStore = _getPrivateKey(userID);
            if (privateStore.Count >= 1)
            {
                IEnumerator skrs = ((IEnumerable)privateStore).GetEnumerator();
                skrs.MoveNext();
                return (PgpSecretKeyRing)skrs.Current;
            }
            else
            {
                if (hexUserIdPattern.IsMatch(userID))
                {
                    String keyIdHex = getUserIdKeyIdHexPart(userID);
                    return new PgpSecretKeyRing(GetSecretKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex)));
                }

                throw new WrongPrivateKeyException("No key associated with user ID " + userID);
            }
        }

        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            PgpSecretKeyRing keyring = GetSecretKeyRingOrThrow(keyId);
            return keyring.GetEncoded();
        }

        /// <summary>
        /// Null is turned into WrongPrivateKeyException, so callers of this method never get null.
        /// </summary>
        internal PgpSecretKeyRing GetSecretKeyRingOrThrow(long keyId)
        {
            PgpSecretKeyRing privateStore = _getPrivateKeyRingIfPresent(keyId);
            if (privateStore == null)
            {
                throw new WrongPrivateKeyException("No secret key associated with user/key ID " + keyId);
            }
            return privateStore;
        }

        /// <summary>
        /// Retrieves all the <code>PGPSecretKeyRings</code> associated with the given user ID
        /// </summary>
        /// <param name="userID"> the user ID </param>
        /// <returns> Collection containing all the <code>PGPSecretKeyRings</code> associated with the given user ID </returns>
        private ICollection _getPrivateKey(string userID)
        {
            IList privateStore = PgpUtilities2.CreateArrayList();

            IEnumerator e = secretKeyBundle.GetKeyRings(userID, _partialMatch).GetEnumerator();
            while (e.MoveNext())
            {
                PgpSecretKeyRing sec = (PgpSecretKeyRing)e.Current;
                privateStore.Add(sec);
            }
            // In case the userID is given in the form 0xC4632AB2C321BB0A we need to look up the key id
            if (privateStore.Count == 0 && hexUserIdPattern.IsMatch(userID))
            {
                String keyIdHex = getUserIdKeyIdHexPart(userID);
                PgpSecretKeyRing keyring = _getPrivateKeyRingIfPresent(GetKeyIdForKeyIdHex(keyIdHex));
                if (keyring != null)
                {
                    privateStore.Add(keyring);
                }
            }

            return privateStore;
        }

        /// <summary>
        /// Retrieves private keyRing from secretKeyBundle using the key id of the key
        /// </summary>
        /// <param name="keyId">The key id</param>
        /// <returns> PGPSecretKeyRing containing the key with the corresponding key id, or null </returns>
        /// <exception cref="WrongPrivateKeyException">if the secret key bundle cannot be searched </exception>
        private PgpSecretKeyRing _getPrivateKeyRingIfPresent(long keyId)
        {
            try
            {
                return secretKeyBundle.GetSecretKeyRing(keyId);
            }
            catch (PgpException e)
            {
                throw new WrongPrivateKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// Imports every ring in the stream and returns one entry per distinct key id. The
        /// dictionary keyed by KeyId collapses a public and a secret ring of the same key into one
        /// result. The store is saved once at the end rather than after each ring.
        /// </summary>
        internal KeyPairInformation[] ImportKeyRingStream(Stream keyRingStream, string password)
        {
            IDictionary imported = PgpUtilities2.CreateHashtable();
            bool endReached = false;
            try
            {
                // The stream is wrapped before decoding, presumably so the decoder's look-ahead
                // does not consume bytes that the reader later needs. That depends on what
                // WrapInputStream does.
                keyRingStream = PgpUtilities2.WrapInputStream(keyRingStream);
                Stream decodedStream = PgpUtilities.GetDecoderStream(keyRingStream);
                if (decodedStream is ArmoredInputStream)
                {
                    ArmoredInputStream armoredStream = (ArmoredInputStream)decodedStream;
                    // An armored file can hold several armor blocks one after another, for example
                    // a public and a private block. The loop keeps reading until the armored
                    // stream reports its end or the reader reports the end of the data.
                    while (!armoredStream.IsEndOfStream())
                    {
                        KeyPairInformation[] infos = ImportKeyRingsFromStream(armoredStream, password, out endReached);
                        foreach (KeyPairInformation info in infos)
                        {
                            imported[info.KeyId] = info;
                        }
                        if (endReached)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    KeyPairInformation[] infos = ImportKeyRingsFromStream(decodedStream, password, out endReached);
                    foreach (KeyPairInformation info in infos)
                    {
                        imported[info.KeyId] = info;
                    }
                }
            }
            catch (IOException e)
            {
                throw e;
            }
            if (_autoSave)
            {
                Save();
            }
            return PgpUtilities2.CollectionToArray<KeyPairInformation>(imported.Values);
        }

        protected virtual IList loadKeyFile(string keyFile, string password)
        {
            using (Stream stream = new FileStream(keyFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return LoadKeyFile(stream, password);
            }
        }

        /// <summary>
        /// Returns the raw rings without changing the store. For armored input the results of all
        /// blocks are concatenated in order, so callers that take "the first public ring" get the
        /// one from the earliest block.
        /// </summary>
        private IList LoadKeyFile(Stream keyStream, string password)
        {
            IList keyrings = PgpUtilities2.CreateArrayList();
            bool endReached = false;
            Stream decodedStream = PgpUtilities.GetDecoderStream(keyStream);
            if (decodedStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredStream = (ArmoredInputStream)decodedStream;
                while (!armoredStream.IsEndOfStream())
                {
                    IList found = ReadKeyRings(armoredStream, password, out endReached);
                    foreach (object entry in found)
                    {
                        keyrings.Add(entry);
                    }
                    if (endReached)
                    {
                        break;
                    }
                }
            }
            else
            {
                keyrings = ReadKeyRings(decodedStream, password, out endReached);
            }
            return keyrings;
        }

        /// <summary>
        /// Makes sure keyPairs has an entry for the ring's primary key id, and adds every user id
        /// and the hex id of every key in the ring, subkeys included, to the lookup catalogs.
        /// Calling it twice for the same ring is harmless because ids are only added when they are
        /// absent.
        /// </summary>
        private KeyPairInformation RecalculateCatalog(PgpPublicKeyRing pubRing)
        {
            KeyPairInformation info = (KeyPairInformation)keyPairs[pubRing.GetPublicKey().KeyId];
            if (info == null)
            {
                info = new KeyPairInformation();
                keyPairs.Add(pubRing.GetPublicKey().KeyId, info);
            }
            info.PublicRing = pubRing;

            foreach (PgpPublicKey key in pubRing.GetPublicKeys())
            {
                foreach (string userId in key.GetUserIds())
                {
                    // Each user id maps to a list of key ids, because several keys can carry the
                    // same user id. GetKeyIdForUserId only ever returns the first entry of that
                    // list.
                    if (userIdCatalog[userId] == null)
                    {
                        IList keyIds = PgpUtilities2.CreateArrayList();
                        keyIds.Add(key.KeyId);
                        userIdCatalog.Add(userId, keyIds);
                    }
                    else
                    {
                        IList keyIds = (IList)userIdCatalog[userId];
                        if (!keyIds.Contains(key.KeyId))
                        {
                            keyIds.Add(key.KeyId);
                        }
                    }
                }

                // Subkey ids are indexed too, each pointing to its own key id rather than to the
                // primary key id. A lookup by a subkey's hex id therefore returns the subkey id.
                string keyIdHex = KeyPairInformation.KeyIdToHex(key.KeyId);
                if (keyIdCatalog[keyIdHex] == null)
                {
                    IList keyIds = PgpUtilities2.CreateArrayList();
                    keyIds.Add(key.KeyId);
                    keyIdCatalog.Add(keyIdHex, keyIds);
                }
                else
                {
                    IList keyIds = (IList)keyIdCatalog[keyIdHex];
                    if (!keyIds.Contains(key.KeyId))
                    {
                        keyIds.Add(key.KeyId);
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Removes one key's id from every user id list it appears in and from the hex id catalog.
        /// A catalog entry is dropped as soon as its list becomes empty, so an empty list never
        /// stays in the catalog.
        /// </summary>
        private void RemoveCatalogEntries(PgpPublicKey key)
        {
            foreach (string userId in key.GetUserIds())
            {
                IList keyIds = (IList)userIdCatalog[userId];
                if (keyIds != null)
                {
                    for (int i = 0; i < keyIds.Count; i++)
                    {
                        if ((long)keyIds[i] == key.KeyId)
                        {
                            keyIds.RemoveAt(i);
                        }
                        if (keyIds.Count == 0)
                        {
                            userIdCatalog.Remove(userId);
                        }
                    }
                }
            }

            {
                string keyIdHex = KeyPairInformation.KeyIdToHex(key.KeyId);
                IList keyIds = (IList)keyIdCatalog[keyIdHex];
                if (keyIds != null)
                {
                    for (int i = 0; i < keyIds.Count; i++)
                    {
                        if ((long)keyIds[i] == key.KeyId)
                        {
                            keyIds.RemoveAt(i);
                        }
                        if (keyIds.Count == 0)
                        {
                            keyIdCatalog.Remove(keyIdHex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The keyPairs entry is removed for the primary key id only. Catalog entries are removed
        /// for every key in the ring.
        /// </summary>
        private void RemoveEntries(PgpPublicKeyRing pubRing)
        {
            keyPairs.Remove(pubRing.GetPublicKey().KeyId);
            foreach (PgpPublicKey key in pubRing.GetPublicKeys())
            {
                RemoveCatalogEntries(key);
            }
        }

        /// <summary>
        /// A secret ring counts as orphaned when any of its keys has no public ring in the bundle.
        /// In that case the catalog entries come only from the secret ring and are removed together
        /// with the whole keyPairs entry. Otherwise the public ring stays indexed and only the
        /// private half of the pair is cleared.
        /// </summary>
        private void RemoveEntries(PgpSecretKeyRing secRing)
        {
            bool orphan = false;
            foreach (PgpSecretKey key in secRing.GetSecretKeys())
            {
                if (!publicKeyBundle.Contains(key.KeyId))
                {
                    orphan = true;
                    RemoveCatalogEntries(key.PublicKey);
                }
            }
            if (orphan)
            {
                keyPairs.Remove(secRing.GetPublicKey().KeyId);
                return;
            }

            {
                // This assumes a keyPairs entry exists whenever the public ring is present.
                // RebuildIndexes and the import paths keep that true.
                KeyPairInformation info = (KeyPairInformation)keyPairs[secRing.GetPublicKey().KeyId];
                info.PrivateRing = null;
            }
        }

        /// <summary>
        /// Discards all three indexes and rebuilds them from the two bundles. Public rings are
        /// indexed first, so a secret ring whose public ring exists reuses that entry. Only secret
        /// rings with no public ring get a public ring made from their own public keys. It must run
        /// after any wholesale replacement of the bundles, as after loading.
        /// </summary>
        internal void RebuildIndexes()
        {
            keyPairs.Clear();
            keyIdCatalog.Clear();
            userIdCatalog.Clear();

            foreach (PgpPublicKeyRing pubRing in publicKeyBundle.GetKeyRings())
            {
                RecalculateCatalog(pubRing);
            }

            foreach (PgpSecretKeyRing secRing in secretKeyBundle.GetKeyRings())
            {
                KeyPairInformation info = null;
                if (!keyPairs.Contains(secRing.GetPublicKey().KeyId))
                {
                    IList publicKeys = PgpUtilities2.CreateArrayList();
                    foreach (PgpSecretKey secretKey in secRing.GetSecretKeys())
                    {
                        // Secret keys without a public part are skipped, so the synthesized ring
                        // contains only the keys that can be encoded.
                        if (secretKey.PublicKey != null)
                        {
                            publicKeys.Add(secretKey.PublicKey);
                        }
                    }

                    MemoryStream ms = new MemoryStream();
                    foreach (PgpPublicKey publicKey in publicKeys)
                    {
                        try
                        {
                            publicKey.Encode(ms);
                        }
                        catch (IOException e)
                        {
                            throw new PGPException(e.Message, e);
                        }
                    }
                    PgpPublicKeyRing pubRing = null;
                    try
                    {
                        pubRing = new PgpPublicKeyRing(ms.ToArray());
                    }
                    catch (IOException e)
                    {
                        throw new PGPException(e.Message, e);
                    }
                    info = new KeyPairInformation();
                    info.PublicRing = pubRing;
                    // The entry is added before RecalculateCatalog runs, so RecalculateCatalog
                    // finds it and updates it instead of adding a duplicate, which Add would
                    // reject.
                    keyPairs.Add(secRing.GetPublicKey().KeyId, info);
                    RecalculateCatalog(pubRing);
                }
                else
                {
                    info = (KeyPairInformation)keyPairs[secRing.GetPublicKey().KeyId];
                }
                info.PrivateRing = secRing;
            }
        }

        /// <summary>
        /// Collects rings without touching the store. It is used by LoadKeyFile so single-key
        /// imports can choose which ring to keep. The password rule is the same as in
        /// ImportKeyRingsFromStream: null skips the check, and a wrong password throws.
        /// </summary>
        internal IList ReadKeyRings(Stream stream, string password, out bool endReached)
        {
            endReached = false;
            object entry;
            IList keyrings = PgpUtilities2.CreateArrayList();
            try
            {
                PgpObjectReader reader = new PgpObjectReader(stream);
                reader.SetLenient(true);
                entry = reader.NextObject();
                while (entry != null)
                {
                    if (entry is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)entry;
                        keyrings.Add(pubRing);
                    }
                    else if (entry is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)entry;
                        if (password == null || CanUnlockSecretKeys(secRing, password.ToCharArray()))
                        {
                            keyrings.Add(secRing);
                        }
                        else
                        {
                            throw new WrongPasswordException(StringResolver.LookupString(-1537415401));
                        }
                    }
                    else if (!(entry is PgpExperimental))
                    {
                        throw new PgpException(StringResolver.LookupString(-1537415473) + entry.GetType().FullName);
                    }
                    entry = reader.NextObject();
                }
            }
            catch (PgpStreamEndException)
            {
                endReached = true;
            }
            return keyrings;
        }

        /// <summary>
        /// Parses one run of key rings from the stream and merges each into the bundles and indexes
        /// as it goes. Rings already merged stay merged even if a later entry throws. endReached is
        /// set only when the reader signals the end of the stream, which lets the armored caller
        /// stop looping.
        /// </summary>
        internal KeyPairInformation[] ImportKeyRingsFromStream(Stream stream, string password, out bool endReached)
        {
            endReached = false;
            object entry;
            IList imported = PgpUtilities2.CreateArrayList();
            PgpObjectReader reader = new PgpObjectReader(stream);
            // Lenient reading lets the reader skip data it cannot classify instead of failing the
            // whole import.
            reader.SetLenient(true);
            try
            {
                entry = reader.NextObject();
                while (entry != null)
                {
                    if (entry is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)entry;
                        // Bundles reject a second ring with the same key id, so the existing ring
                        // is removed first and the imported copy replaces it.
                        if (publicKeyBundle.Contains(pubRing.GetPublicKey().KeyId))
                        {
                            publicKeyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(publicKeyBundle, pubRing);
                        }
                        publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pubRing);
                        RecalculateCatalog(pubRing);

                        // A fresh info object is built first, but when the key id is already
                        // indexed the existing object is reused. References held by earlier
                        // callers therefore see the new public ring.
                        KeyPairInformation info = new KeyPairInformation();
                        if (keyPairs.Contains(pubRing.GetPublicKey().KeyId))
                        {
                            info = (KeyPairInformation)keyPairs[pubRing.GetPublicKey().KeyId];
                            info.PublicRing = pubRing;
                        }
                        else
                        {
                            info.PublicRing = pubRing;
                            keyPairs.Add(pubRing.GetPublicKey().KeyId, info);
                        }
                        imported.Add(info);
                    }
                    else if (entry is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)entry;
                        // A null password means no check at all. Any non-null password, even an
                        // empty one, must open at least one key in the ring, otherwise the whole
                        // import stops with WrongPasswordException.
                        if (password == null || CanUnlockSecretKeys(secRing, password.ToCharArray()))
                        {
                            if (secretKeyBundle.Contains(secRing.GetPublicKey().KeyId))
                            {
                                secretKeyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secretKeyBundle, secRing);
                            }
                            secretKeyBundle = PgpSecretKeyRingBundle.AddSecretKeyRing(secretKeyBundle, secRing);

                            // This public ring is built from the primary public key only. Subkeys
                            // are left out, unlike the ring built in ImportPrivateKey. It is added
                            // only when no public ring with this id exists yet, so an imported
                            // public ring with subkeys is never overwritten by this reduced one.
                            PgpPublicKeyRing pubRing = new PgpPublicKeyRing(secRing.GetPublicKey().GetEncoded());
                            if (!publicKeyBundle.Contains(secRing.GetPublicKey().KeyId))
                            {
                                publicKeyBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(publicKeyBundle, pubRing);
                                RecalculateCatalog(pubRing);
                            }

                            // The info object may already exist from the public branch or from an
                            // earlier import. It is reused so the public and private rings of one
                            // key id share a single entry.
                            KeyPairInformation info = (KeyPairInformation)keyPairs[secRing.GetPublicKey().KeyId];
                            if (info == null)
                            {
                                info = new KeyPairInformation();
                                info.PublicRing = pubRing;
                                keyPairs.Add(secRing.GetPublicKey().KeyId, info);
                            }
                            info.PrivateRing = secRing;
                            imported.Add(info);
                        }
                        else
                        {
                            throw new WrongPasswordException(StringResolver.LookupString(-1537415401));
                        }
                    }
                    else if (!(entry is PgpExperimental))
                    {
                        throw new PgpException(StringResolver.LookupString(-1537415473) + entry.GetType().FullName);
                    }
                    entry = reader.NextObject();
                }
            }
            catch (PgpStreamEndException)
            {
                endReached = true;
            }
            return PgpUtilities2.ToArray<KeyPairInformation>(imported);
        }

        /// <summary>
        /// Returns true as soon as at least one key in the ring decrypts with the password, not
        /// only when all of them do. A ring whose primary key is locked with another passphrase
        /// still passes if one subkey opens. Any exception counts as a failure for that key.
        /// </summary>
        internal bool CanUnlockSecretKeys(PgpSecretKeyRing key, char[] password)
        {
            int correct = 0;
            foreach (PgpSecretKey secretKey in key.GetSecretKeys())
            {
                try
                {
                    // Only the side effect matters here: a successful extraction proves the
                    // password fits this key. The extracted private key is discarded.
                    secretKey.ExtractPrivateKey(password);
                    correct++;
                }
                catch (Exception)
                {
                }
            }
            return !(correct == 0);
        }

        private static void throwUnknownSubpacketType(String enc, String type, String supportedTypes)
        {
            // Builds the message from three resolved fragments around the encoding name, the
            // rejected value and the list of supported values, and always throws an
            // ArgumentException. Callers rely on this never returning, even though the compiler
            // does not know it.
            throw new ArgumentException(StringResolver.LookupString(-1537415515) + enc + StringResolver.LookupString(-1537415548)
                    + type + StringResolver.LookupString(-1537415533) + supportedTypes);
        }

        /// <summary>
        /// Reads the literal data.
        /// </summary>
        /// <param name="literaldata">The literaldata.</param>
        /// <returns></returns>
        internal byte[] ReadLiteralData(PgpLiteralData literaldata)
        {
            // Reads the whole literal body into memory, so the size of the stored bundle is
            // limited by available memory.
            return Streams.ReadAll(literaldata.GetInputStream());
        }

        /// <summary>
        /// The declared length must equal the number of bytes written, which is key.Length. Closing
        /// the literal stream finishes the packet before the next one is written after it.
        /// </summary>
        internal void WriteLiteralData(Stream outStream, string fileName, DateTime time, byte[] key)
        {
            PgpLiteralDataGenerator literalGen = new PgpLiteralDataGenerator();
            Stream data = literalGen.Open(outStream, PgpLiteralData.Binary, fileName, key.Length, time);
            data.Write(key, 0, key.Length);
            data.Close();
        }

        /// <summary>
        /// Expects input that has already matched the "0x" plus 16 hex digits pattern. It strips
        /// the prefix, ignoring case, and upper-cases the rest so the result matches the hex keys
        /// stored in keyIdCatalog. For example, "0xc4632ab2c321bb0a" becomes "C4632AB2C321BB0A".
        /// </summary>
        private string getUserIdKeyIdHexPart(String userId)
        {
            String keyIdHex = userId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? userId.Substring(2) : userId;
            return keyIdHex.ToUpper();
        }

        /// <summary>
        /// Returns the key's own user id for the given search text: the exact id, else the first id
        /// containing the text, else the first id, else the text itself.
        /// </summary>
        private string ResolveUserId(PgpPublicKey key, string userId)
        {
            string match = null, first = null;
            foreach (string id in key.GetUserIds())
            {
                if (id == userId)
                    return id;
                if (first == null)
                    first = id;
                if (match == null && id.Contains(userId))
                    match = id;
            }
            return match ?? first ?? userId;
        }
        #endregion
    }
}
