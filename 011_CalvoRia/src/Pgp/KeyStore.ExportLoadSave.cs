using System;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

#if USE_NET || WINRT || WINDOWS_UNIVERSAL || WINDOWS_PHONE || NETCF || WINPHONE || ASYNC_SAVE || NETFX_CORE || ASYNC || SILVERLIGHT
#endif

using CalvoRia.Pgp.Exceptions;


using CalvoRia.BC;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Utilities;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Bcpg.Attr;

#if WINDOWS_PHONE || WINPHONE || NETFX_CORE
using SerializableAttribute = Org.BouncyCastle.Utilities.SerializableAttribute;

using ICloneable = Org.BouncyCastle.Security.ICloneable;
#endif



namespace CalvoRia.Pgp
{
    /// <summary>
	/// Represents a PGP key ring.
	/// KeyStore provides support for import/export keys from/to different sources,
	/// delete/sign keys and save changes to the local file
	/// </summary>
    public partial class KeyStore
    {

        /// <summary>
        /// Exports a public key to file
        /// Uses userId to search a private/public key and export it
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="userId"></param>
        /// <param name="asciiArmored"></param>
        public virtual void ExportKeyRing(string fileName, string userId, bool asciiArmored)
        {
            using (Stream outStream = File.Create(fileName))
            {
                try
                {
                    // Find a public key
                    PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);

                    if (asciiArmored)
                    {
                        using (Stream armoredOut = new ArmoredOutputStream(outStream))
                        {
                            SetAsciiVersionHeader(armoredOut);                           
                            keyRing.Encode(armoredOut);
                        }
                    }
                    else
                    {
                        keyRing.Encode(outStream);
                    }
                }
                catch (WrongPrivateKeyException e)
                {
                    // We do nothing - just trying to export a keypair and suppress the secret key exception if we don't have the secret key
                }

                {
                    // Find a public key
                    PgpPublicKeyRing keyRing = FindPublicKeyRing(userId);
                    // Export it to file

                    if (asciiArmored)
                    {
                        using (Stream armoredOut = new ArmoredOutputStream(outStream))
                        {
                            SetAsciiVersionHeader(armoredOut);                            
                            keyRing.Encode(armoredOut);
                        }
                    }
                    else
                    {
                        keyRing.Encode(outStream);
                    }
                }
            }
        }


        /// <summary>
        ///  Allows to export a Public/Private key by its id i.e. 0x8CD20EA6 or 8CD20EA6
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="keyId"></param>
        /// <param name="asciiArmored"></param>
        public virtual void ExportKeyRing(string fileName, long keyId, bool asciiArmored)
        {
            using (Stream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                this.ExportKeyRing(outStream, keyId, asciiArmored);
            }
        }

        /// <summary>
        /// Allows to export a Public/Private key by its id i.e. 0x8CD20EA6  - the result of this operation is a 
        /// PGP Key block that can be sent by mail, shared publically etc.
        /// </summary>
        /// <param name="keyId">Key Id for private/public key,</param>
        /// <returns>ASCII armored key block</returns>
        public virtual string ExportKeyRingAsString(long keyId)
        {

            using (MemoryStream mem = new MemoryStream())
            {
                bool asciiArmored = true;

                this.ExportKeyRing(mem, keyId, asciiArmored);

                return BaseLib.AsciiGetString(mem);
            }

        }
        /// <summary>
        /// Export a key to string user ID identifies the Public or a private key
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public virtual string ExportKeyRingAsString(string userId)
        {

            using (MemoryStream mem = new MemoryStream())
            {
                bool asciiArmored = true;

                this.ExportKeyRing(mem, userId, asciiArmored);

                return BaseLib.AsciiGetString(mem);
            }

        }
        /// <summary>
        ///  Allows to export a Public/Private key by its id i.e. 0x8CD20EA6
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="keyId"></param>
        public virtual void ExportKeyRing(string fileName, long keyId)
        {
            using (Stream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                bool asciiArmored = true;
                this.ExportKeyRing(outStream, keyId, asciiArmored);
            }
        }

        /// <summary>
        /// Exports a private key to file; If you leave the asciiArmored - the method exports a binary version of the key. If you pass asciiArmored true 
        /// the key is exported encoded as ASCII (see PGP key ring format) 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="userId"></param>
        /// <param name="asciiArmored"></param>
        public virtual void ExportPrivateKey(string fileName, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);
            ExportPrivateKeyRing(keyRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        /// <summary>
        /// Exports a private key to file; If you leave the asciiArmored - the method exports a binary version of the key. If you pass asciiArmored true 
        /// the key is exported encoded as ASCII (see PGP key ring format) 
        /// </summary>
        /// <param name="fileName">File name where the key will be stored</param>
        /// <param name="keyId">The Key ID for the private key</param>
        /// <param name="asciiArmored"></param>
        public virtual void ExportPrivateKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpSecretKeyRing keyRing = this.FindSecretKeyRing(keyId);
            ExportPrivateKeyRing(keyRing, fileName, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        /// <summary>
        /// Exports a private key to file; If you leave the asciiArmored - the method exports a binary version of the key. If you pass asciiArmored true 
        /// the key is exported encoded as ASCII (see PGP key ring format) 
        /// </summary>
        /// <param name="outStream">the stream where the key data will be written</param>
        /// <param name="userId">user id of the key we want to export</param>
        /// <param name="asciiArmored"></param>
        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);
            ExportPrivateKeyRing(keyRing, outStream, asciiArmored, asciiVersionHeader, asciiCommentHeader);
        }

        /// <summary>
        /// Exports a key to stream
        /// You could leave the asciiArmored - the method exports a binary version of the key. If you pass asciiArmored true 
        /// the key is exported encoded as ASCII (see PGP key ring format) 
        /// </summary>
        /// <param name="outStream">the stream where the key data will be written</param>
        /// <param name="keyId">key id of the key we want to export</param>
        /// <param name="asciiArmored">if you wan't to export an ASCII armored version of the key</param>
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
        {
            try
            {
                // Find a private key
                PgpSecretKeyRing keyRing = FindSecretKeyRing(keyId);

                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        SetAsciiVersionHeader(armoredOut);                        
                        keyRing.Encode(armoredOut);
                    }
                }
                else
                {
                    keyRing.Encode(outStream);
                }


            }
            catch (WrongPrivateKeyException e)
            {
                // We do nothing - just trying to export a keypair and suppress the secret key exception if we don't have the secret key
            }
            {
                // Find a public key
                PgpPublicKeyRing keyRing = FindPublicKeyRing(keyId);

                // Export it to file

                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        SetAsciiVersionHeader(armoredOut);                         
                        keyRing.Encode(armoredOut);
                    }
                }
                else
                {
                    keyRing.Encode(outStream);
                }


            }
        }

        /// <summary>
        /// Exports a key to stream
        /// You could leave the asciiArmored - the method exports a binary version of the key. If you pass asciiArmored true 
        /// the key is exported encoded as ASCII (see PGP key ring format) 
        /// </summary>
        /// <param name="outStream">the stream where the key data will be written</param>
        /// <param name="userId">user id of the key we want to export</param>
        /// <param name="asciiArmored">if you wan't to export an ASCII armored version of the key</param>
        public virtual void ExportKeyRing(Stream outStream, string userId, bool asciiArmored)
        {
            try
            {
                // Find a private key
                PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);

                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        SetAsciiVersionHeader(armoredOut);                            
                        keyRing.Encode(armoredOut);
                    }
                }
                else
                {
                    keyRing.Encode(outStream);
                }


            }
            catch (WrongPrivateKeyException e)
            {
                // We do nothing - just trying to export a keypair and suppress the secret key exception if we don't have the secret key
            }
            {
                // Find a public key
                PgpPublicKeyRing keyRing = FindPublicKeyRing(userId);

                // Export it to file

                if (asciiArmored)
                {

                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        SetAsciiVersionHeader(armoredOut);                            
                        keyRing.Encode(armoredOut);
                    }
                }
                else
                {
                    keyRing.Encode(outStream);
                }
            }
        }

        /// <summary>
        /// Allows to export a Public/Private key by its user id using the default settings for Armored PGP key (i.e. with newlines)
        /// </summary>
        /// <param name="userId">the user Id of the key we want to export</param>
        /// <returns>a string containing the exported key</returns>
        public string ExportPrivateKeyAsString(string userId)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);

                using (Stream armoredOut = new ArmoredOutputStream(mem))
                {
                    SetAsciiVersionHeader(armoredOut);                      
                    keyRing.Encode(armoredOut);
                }

                return BaseLib.AsciiGetString(mem);
            }
        }

        /// <summary>
        ///  Allows to export a Public/Private key by its id i.e. 0x8CD20EA6 or 8CD20EA6
        /// </summary>
        /// <param name="keyId"></param>
        public string ExportPrivateKeyAsString(long keyId)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                PgpSecretKeyRing keyRing = this.FindSecretKeyRing(keyId);

                using (Stream armoredOut = new ArmoredOutputStream(mem))
                {
                    SetAsciiVersionHeader(armoredOut);                        
                    keyRing.Encode(armoredOut);
                }

                return BaseLib.AsciiGetString(mem);
            }
        }

        /// <summary>
        /// /// Allows to export a Public/Private key by its user id
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public byte[] ExportPrivateKeyBytes(string userId)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);

            return keyRing.GetEncoded();
        }

        /// <summary>
        /// Allows to export a Public/Private key by its id i.e. 0x8CD20EA6 or 8CD20EA6
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public byte[] ExportPrivateKeyBytes(long keyId)
        {
            PgpSecretKeyRing keyRing = this.FindSecretKeyRing(keyId);

            return keyRing.GetEncoded();
        }

        /// <summary>
        /// Allows to export the private key to Stream
        /// </summary>
        /// <param name="userId">The User Id for the private key</param>
        public Stream ExportPrivateKeyStream(string userId)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(userId);

            return new MemoryStream(keyRing.GetEncoded());


        }

        /// <summary>
        /// Allows to export the private key to Stream
        /// </summary>
        /// <param name="keyId">The Key Id for the private key</param>
        public Stream ExportPrivateKeyStream(long keyId)
        {
            PgpSecretKeyRing keyRing = FindSecretKeyRing(keyId);

            return new MemoryStream(keyRing.GetEncoded());


        }

        /// <summary>
        /// Checks if this key ring contains a key (private or public) with the given user id
        /// </summary>
        /// <param name="userId">User Id or HEX Key Id to search. A HEX Id could be 8CD20EA6 or 0xDE0789FC38609FDB</param>
        /// <returns>True if there is a key in this key ring with the given user ID</returns>
        public bool ContainsKey(string userId)
        {

            // We search for public key rings

            ICollection publicKeyRingCollection = this.GetPublicKeyRingCollection(userId);

            if (publicKeyRingCollection.Count > 0)
            {
                return true;
            }

            // We search for private key rings
            ICollection secretKeyRingCollection = this.GetSecretKeyRingCollection(userId);

            if (secretKeyRingCollection.Count > 0)
            {
                return true;
            }

            // We search for a private/public key ring by its hex id
            if (regexHex.IsMatch(userId))
            {
                string normUserId = this.normalizeHexId(userId);

                return this.keyHexIds.Contains(normUserId);
            }

            // We search for a private/public key ring by its HEX long Id
            if (longRegexHex.IsMatch(userId))
            {
                string normUserId = this.normalizeHexId(userId);
                long keyId = Int64.Parse(normUserId, System.Globalization.NumberStyles.AllowHexSpecifier);

                if (pubCollection.Contains(keyId) || secCollection.Contains(keyId))
                {
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Gets the Key object (KeyPairInformation for a user id
        /// </summary>
        /// <param name="userId">user id or HEX key it, i.e. 0x8CD20EA6</param>
        /// <returns>The key referenced by the given userId; If there is no matching key null is returned</returns>
        public KeyPairInformation GetKey(string userId)
        {
            KeyPairInformation retVal = null;
            foreach (PgpPublicKeyRing keyRing in this.GetPublicKeyRingCollection(userId))
            {
                retVal = (KeyPairInformation)keys[keyRing.GetPublicKey().KeyId];
                break;
            }
            if (retVal != null)
            {
                retVal.AsciiVersionHeader = asciiVersionHeader;
                retVal.AsciiCommentHeader = asciiCommentHeader;
            }

            return retVal;
        }

        /// <summary>
        /// Gets a the Key object (KeyPairInformation) by hey Id
        /// </summary>
        /// <param name="keyId">hex id</param>
        /// <returns>The key referenced by the given hex id; If there is no matching key null is returned</returns>
        public KeyPairInformation GetKey(long keyId)
        {
            KeyPairInformation retVal = null;


            if (keys[keyId] != null)
            {
                retVal = (KeyPairInformation)keys[keyId];
                retVal.AsciiVersionHeader = asciiVersionHeader;
                retVal.AsciiCommentHeader = asciiCommentHeader;
            }
            else
            {
                PgpPublicKeyRing keyRing = pubCollection.GetPublicKeyRing(keyId);
                if (keyRing == null) return null;
                retVal = (KeyPairInformation)keys[keyRing.GetPublicKey().KeyId];
                retVal.AsciiVersionHeader = asciiVersionHeader;
                retVal.AsciiCommentHeader = asciiCommentHeader;
            }
            return retVal;
        }

        /// <summary>
        /// Checks if this key ring contains a public key with the given user id
        /// </summary>
        /// <param name="userId">User Id or HEX Key Id to search. A HEX Id could be 8CD20EA6 or 0xDE0789FC38609FDB</param>
        /// <returns>True if there is a public key in this key ring with the given user ID</returns>
        public bool ContainsPublicKey(string userId)
        {

            // We search for public key rings

            ICollection publicKeyRingCollection = this.GetPublicKeyRingCollection(userId);

            IEnumerator iter = publicKeyRingCollection.GetEnumerator();
            return iter.MoveNext();
        }

        /// <summary>
        /// Checks if this key ring contains a private key with the given user id
        /// </summary>
        /// <param name="userId">User Id or HEX Key Id to search. A HEX Id could be 8CD20EA6 or 0xDE0789FC38609FDB</param>
        /// <returns>True if there is a private key in this key ring with the given user ID</returns>
        public bool ContainsPrivateKey(string userId)
        {

            // We search for private key rings

            ICollection secretKeyRingCollection = this.GetSecretKeyRingCollection(userId);

            if (secretKeyRingCollection.Count > 0)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Checks if this keystore contains a key (public or private) with the given id
        /// </summary>
        public bool ContainsKey(long keyId)
        {
            // We search public keyring
            PgpPublicKeyRing publicKeyRing = this.GetPublicKeyRing(keyId);
            if (publicKeyRing != null)
            {
                return true;
            }

            // We search private keyring
            PgpSecretKeyRing privateKeyRing = null;
            try
            {
                privateKeyRing = this.GetSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException e)
            {
                return false;
            }

            return !(privateKeyRing == null);
        }
        /// <summary>
        /// Checks if this keystore contains a public key with the given id
        /// </summary>
        public bool ContainsPublicKey(long keyId)
        {
            // We search public keyring
            PgpPublicKeyRing publicKeyRing = this.pubCollection.GetPublicKeyRing(keyId);
            if (publicKeyRing != null)
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// Checks if this keystore contains a private key with the given id
        /// </summary>
        public bool ContainsPrivateKey(long keyId)
        {
            // We search private keyring
            PgpSecretKeyRing privateKeyRing = null;
            try
            {
                privateKeyRing = this.GetSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException e)
            {
                return false;
            }

            return !(privateKeyRing == null);
        }


        /// <summary>
        /// Loads this key store from stream - and any(optional) auto save will work against the given stream!
        /// Be sure you don't call LoadFromStream and LoadFromFile for the same key store.
        /// </summary>
        /// <param name="keystoreStream">An unencrypted params stream</param>
        public virtual void LoadFromStream(System.IO.Stream keystoreStream, String password)
        {
            if (!keystoreStream.CanSeek)
            {
                throw new ArgumentException("inputStream must be seek-able", "inputStream");
            }
            // Store the stream position
            long position = keystoreStream.Position;

            // The stream passed to pgp factory in order to  read the key ring -> in that moment the position on parent stream changes
            // so all we need is to make it seek-able (memory stream) and reset the position
            Stream decoderStream = PgpUtilities.GetDecoderStream(keystoreStream);

            if (decoderStream is ArmoredInputStream)
            {
                if (!((ArmoredInputStream)decoderStream).IsEndOfStream())
                {
                    keystoreStream.Position = position;
                    ImportKeyStream(keystoreStream, password);
                    return;
                }
            }
            else
            {
                PgpObjectFactory2 objectFactory = new PgpObjectFactory2(keystoreStream);
                // Read the first pgp object
                Object firstObject = objectFactory.NextPgpObject();
                // Once we've read the PGP object - the position must be reset in order to be read once again by the
                // next calls to LoadFromStreamInternal
                if (firstObject is PgpPublicKeyRing)  // It seems we are loading a public key ring :-)
                {
                    keystoreStream.Position = position;
                    ImportKeyStream(keystoreStream, password);
                }
                else if (firstObject is PgpSecretKeyRing) // It seems we are loading a private key ring :-)
                {
                    keystoreStream.Position = position;
                    ImportKeyStream(keystoreStream, password);
                }
                else if (firstObject is PgpLiteralData) //key storage
                {
                    keystoreStream.Position = position;
                    this.LoadFromStreamInternal(keystoreStream, password);
                }
                else if (firstObject is PgpEncryptedDataList)  //mayby is encrypted
                {
                    keystoreStream.Position = position;
                    this.LoadFromStreamInternal(keystoreStream, password);
                }
                else
                {
                    throw new NonPGPDataException("The provided key storage does not contain valid key data.");
                }

                this.On_LoadKeys();
            }
        }


        private void LoadFromStreamInternal(Stream keystoreStream, String password)
        {
            Stream prn = PgpUtilities.GetDecoderStream(keystoreStream);

            PgpObjectFactory pgpF = new PgpObjectFactory(prn);

            Object o = pgpF.NextPgpObject();

            if (o is PgpLiteralData)
            {
                PgpLiteralData ld = (PgpLiteralData)o;
                if (ld != null)
                {
                    byte[] publicCollectionData = ReadCollection(ld);
                    this.LoadPublicKeysData(publicCollectionData);

                    ld = (PgpLiteralData)pgpF.NextPgpObject();
                    if (ld != null)
                    {
                        byte[] secretCollectionData = ReadCollection(ld);
                        this.LoadSecretKeysData(secretCollectionData);
                    }
                }
            }
            else if (o is PgpEncryptedDataList)
            {
                

                PgpEncryptedDataList encDataList = (PgpEncryptedDataList)o;
                PgpPbeEncryptedData encData = (PgpPbeEncryptedData)encDataList[0];

                Stream clear = null;
                

                try
                {
                    clear = encData.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException pgpDataValidationException)
                {
                    throw new WrongPasswordException("The provided password is incorrect.", pgpDataValidationException.GetBaseException());
                }          
               

                pgpF = new PgpObjectFactory(clear);
				PgpLiteralData pub = (PgpLiteralData) pgpF.NextPgpObject();
				byte[] pubData = ReadCollection(pub);
                var pubDataTime = pub.ModificationTime;


				PgpLiteralData sec = (PgpLiteralData)pgpF.NextPgpObject();
				byte[] secData = ReadCollection(sec);
                var secDataTime = sec.ModificationTime;


                if (!encData.IsIntegrityProtected())
                {
                    throw new PgpDataValidationException("no integrity protection found.");
                }

                if (!encData.Verify())
                {
                    throw new PgpDataValidationException("store failed integrity check.");
                }

                this.LoadPublicKeysData(pubData);
				this.LoadSecretKeysData(secData);

                pubModifiedDate = pubDataTime;
                secModifiedDate = secDataTime;
            }


        }
        /// <summary>
        /// Loads this key store from stream - and any(optional) auto save will work against the given stream!
        /// Be sure you don't call LoadFromStream and LoadFromFile for the same key store.
        /// </summary>
        /// <param name="keystoreStream">An unencrypted params stream</param>
        public void LoadFromStream(System.IO.Stream keystoreStream)
        {
            LoadFromStream(keystoreStream, string.Empty);
        }



        public void SaveToStream(Stream keystoreStream)
        {
            WriteCollection(keystoreStream, "pubring.pkr", DateTime.UtcNow, GetPublicKeysData());
            WriteCollection(keystoreStream, "secring.skr", DateTime.UtcNow, GetSecretKeysData());
        }

        /// <summary>
        /// Saves this key store using PgpEncriptedData to given stream
        /// </summary>
        /// <param name="keyStoreStream"></param>
        /// <param name="keyStorePassword"></param>
        public void SaveToStreamProtected(System.IO.Stream keyStoreStream, System.String keyStorePassword)
        {
            if (keyStoreStream == null)
                throw new ArgumentNullException("keyStoreStream");
            if (keyStorePassword == null)
                throw new ArgumentNullException("keyStorePassword");

            PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);
            try
            {
                encryptedDataGenerator.AddMethod(keyStorePassword.ToCharArray(), HashAlgorithmTag.Sha1);

                using (Stream encryptedDataOut = encryptedDataGenerator.Open(keyStoreStream, new byte[1024]))
                {
                    WriteCollection(encryptedDataOut, "pubring.gpg", pubModifiedDate, GetPublicKeysData());
                    WriteCollection(encryptedDataOut, "secring.gpg", secModifiedDate, GetSecretKeysData());
                }
            }
            catch (PgpException exc)
            {
                throw new System.IO.IOException("unable to store data: " + exc);
            }
        }



        public void SaveToFile(string keyStoreFile)
        {
            using (Stream fileStream = File.Create(keyStoreFile ?? this.keystoreFileName))
            {
                this.SaveToStream(fileStream);
            }
        }

        /// <summary>
        /// Saves the key store to file using a PgpEncriptedData (requires the keystore password)
        /// </summary>
        /// <param name="keyStoreFile"></param>
        /// <param name="keyStorePassword"></param>
        public void SaveToFileProtected(string keyStoreFile, string keyStorePassword)
        {
            using (Stream fileStream = File.Create(keyStoreFile ?? this.keystoreFileName))
            {
                this.SaveToStreamProtected(fileStream, keyStorePassword ?? this.keystorePassword);
            }
        }

        /// <summary>
        /// Allows explicit save; Should be used if the autosave is off. Any Save calls - produced
        /// by this method will not invoke the save handler if the auto save is off.
        /// </summary>
        public virtual void Save()
        {

            Save(true);
        }


        /// <summary>
        /// doSave property does not affect manual Save (performed by calling the Save() method).
        /// </summary>
        /// <param name="mandatorySave">If false the Save method performs the action only if autoSave is 
        /// enabled. If true trhe save is always permformed.
        /// </param>
        private void Save(bool mandatorySave)
        {
            if (!mandatorySave && !autoSave)
            {
                return;
            }

            if (OnSave != null)
            {
                OnSave(this, new EventArgs());
            }

            if (inMemory)
            {
                return;
            }

            if (backupOnSave && File.Exists(keystoreFileName))
            {
                File.Copy(keystoreFileName, keystoreFileName + ".backup", true);
            }
            SaveToFileProtected(keystoreFileName, keystorePassword);
        }

        /// <summary>
        /// Adds a key signature to the specified key (identified by userId)
        /// </summary>
        /// <param name="keyUserId">The user Id for the key that will be signed</param>
        /// <param name="signingKeyUserId">The user Id of the key we will use to sign the first key</param>
        /// <param name="signingKeyPassword">The signing key password (needed to retrieved the private part of the key</param>    
        public void SignPublicKey(string keyUserId, string signingKeyUserId, string signingKeyPassword)
        {
            SignPublicKey(keyUserId, signingKeyUserId, signingKeyPassword, true);
        }

        /// <summary>
        /// Adds a key signature to the specified key (identified by userId)
        /// </summary>
        /// <param name="keyUserId">The user Id for the key that will be signed</param>
        /// <param name="signingKeyUserId">The user Id of the key we will use to sign the first key</param>
        /// <param name="signingKeyPassword">The signing key password (needed to retrievedt the private part of the key</param>       
        /// <param name="exportable">boolean determining whether the certification should be exportable to other parties</param>
        public void SignPublicKey(string keyUserId, string signingKeyUserId, string signingKeyPassword, bool exportable)
        {
            PgpPublicKeyRing keyRing = FindPublicKeyRing(keyUserId);
            PgpPublicKey pKey = keyRing.GetPublicKey();

            PgpSecretKey sKey = null;

            sKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();

            IEnumerator userIds = pKey.GetUserIds().GetEnumerator();
            while (userIds.MoveNext())
            {
                keyUserId = (string)userIds.Current;
                break;
            }
            InternalSignKey(keyRing, pKey, keyUserId, sKey, signingKeyPassword, exportable);
        }




        /// <summary>  
        /// /// Changes the password for the key denoted by the provided UserId
        /// </summary>
        /// <param name="userId">key User ID to identify the key (Private not Public!!!)</param>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>
        public bool ChangePrivateKeyPassword(string userId, string oldPassword, string newPassword)
        {

            // This is not like the InitSigning keys - we iterate through all the private key rings resulting from
            // User ID search
            foreach (PgpSecretKeyRing privateKeyRing in GetSecretKeyRingCollection(userId))
            {
                SymmetricKeyAlgorithmTag alg = privateKeyRing.GetSecretKey().KeyEncryptionAlgorithm;
                try
                {
                    PgpSecretKeyRing modKey = PgpSecretKeyRing.CopyWithNewPassword(privateKeyRing,
                                                                                    oldPassword.ToCharArray(), newPassword.ToCharArray(),
                                                                                    alg, new SecureRandom());
                    // Deletes the old secret key ring and replaces it with a copy of the same 
                    // key ring with a new password
                    ReplaceSecretKeyRing(modKey);
                    return true;
                }
                catch (PgpException e)
                {
                    if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                    {
                        throw new WrongPasswordException("The provided old password is incorrect.", e);
                    }
                    throw e;
                }
            }




            return false;
        }


        /// <summary>
        /// Check if the specified keystore stream is protected with the specified password.
        /// </summary>
        /// <param name="keyStoreStream">KeyManifest stream to check. The caller is responsible to close this stream. The stream position is unchanged.</param>
        /// <param name="password">KeyManifest password</param>
        /// <returns>
        /// true - the keystore password is correct
        /// false - the keystore password is incorrect
        /// </returns>
        public static bool CheckPassword(System.IO.Stream keyStoreStream, string password)
        {
            long position = keyStoreStream.CanSeek ? keyStoreStream.Position : 0;
            Stream encStream = PgpUtilities.GetDecoderStream(keyStoreStream);
            {
                try
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(encStream);
                    PgpEncryptedDataList enc = (PgpEncryptedDataList)pgpF.NextPgpObject();
                    PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)enc[0];

                    pbe.GetDataStream(password.ToCharArray());
                    return true;
                }
                catch (PgpException)
                {
                    return false;
                }
                finally
                {
                    if (keyStoreStream.CanSeek)
                    {
                        keyStoreStream.Position = position;
                    }
                }
            }
        }


        public static bool CheckPassword(string keyStoreFileName, string password)
        {
            if (!File.Exists(keyStoreFileName))
            {
                throw new FileNotFoundException(string.Format("Cannot find the file {0}", keyStoreFileName));
            }

            using (FileStream fileStream = File.OpenRead(keyStoreFileName))
            {
                return CheckPassword(fileStream, password);
            }
        }

        /// <summary>  
        /// /// Changes the password for the key denoted by the provided HEX Key Id
        /// </summary>
        /// <param name="keyId"></param>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>
        public void ChangePrivateKeyPassword(long keyId, string oldPassword, string newPassword)
        {
            PgpSecretKeyRing privateKeyRing = FindSecretKeyRing(keyId);
            SymmetricKeyAlgorithmTag alg = privateKeyRing.GetSecretKey().KeyEncryptionAlgorithm;
            try
            {
                privateKeyRing = PgpSecretKeyRing.CopyWithNewPassword(privateKeyRing,
                                                            oldPassword != null ? oldPassword.ToCharArray() : "".ToCharArray(),
                                                            newPassword != null ? newPassword.ToCharArray() : "".ToCharArray(),
                                                            alg, new SecureRandom());
                // DeleteObject the old secret key ring and replace it with a modified copy of the key ring
                ReplaceSecretKeyRing(privateKeyRing);
            }
            catch (PgpException e)
            {
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException("The provided old password is incorrect.", e);
                }
                throw e;
            }

        }


        /// <summary>
        /// Deletes a keypair (Pulic and/or a Private key for which there is a match regarding the user id)
        /// </summary>
        /// <param name="userId">The user Id of the keypair we want to delete. We could pass a partial user id.
        /// I.e. if the user id is "Jane Sample <jane@mail.example>" we could search for " Jane Sample" " Jane Sample <jane" and it will match successfully.
        /// If multiple user ids are matched only the first one is deleted, so please be specific  and try to specify the full user id.
        /// </param>
        /// <returns></returns>
        public bool DeleteKeyPair(string userId)
        {
            IEnumerator pubIter = this.GetPublicKeyRingCollection(userId).GetEnumerator();
            ICollection secIter = this.GetSecretKeyRingCollection(userId);

            long matchingKeyId = -1;
            bool deleted = false;
            // Search the public keyrings
            while (pubIter.MoveNext())
            {
                PgpPublicKeyRing pubRing = (PgpPublicKeyRing)pubIter.Current;
                if (!pubCollection.Contains(pubRing.GetPublicKey().KeyId))
                    continue;
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);

                this.On_RemovePublicRing(pubRing);
                this.keys.Remove(pubRing.GetPublicKey().KeyId);
                this.Debug("Deleted public key Id {0}", KeyPairInformation.KeyIdToHex(pubRing.GetPublicKey().KeyId));

                matchingKeyId = pubRing.GetPublicKey().KeyId;
                deleted = true;
                break;
                //This means return first matching key ring found!!!
            }

            // Now search for a corresponding secret key ring (no need for matching on userId since the key ids are already unique)
            if (deleted)
            {
                // We have a matching public key ring we searched for the corresponding secret one
                PgpSecretKeyRing privateKeyRing = this.GetSecretKeyRing(matchingKeyId);

                if (privateKeyRing != null)
                {
                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, privateKeyRing);
                    this.On_RemoveSecretRing(privateKeyRing);
                    this.Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(matchingKeyId));
                }

            }
            else
            {
                // No public key ring found for this user
                // Search for a secret key ring for this user
                IEnumerator privateKeyRings = secIter.GetEnumerator();


                while (privateKeyRings.MoveNext())
                {
                    PgpSecretKeyRing privateKeyRing = (PgpSecretKeyRing)privateKeyRings.Current;
                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, privateKeyRing);

                    this.On_RemoveSecretRing(privateKeyRing);

                    this.Debug("Deleted private key Id {0}", KeyPairInformation.KeyIdToHex(privateKeyRing.GetPublicKey().KeyId));

                    deleted = true;
                    break;
                    //This means return first matching key ring found!!!
                }
            }



            this.Save(false);
            return deleted;
        }


        /// <summary>
        /// Deletes the selected ADK (additional decryption key) from a Public/Private key
        /// </summary>
        /// <param name="keyUserId">the User ID of the key</param>
        /// <param name="privateKeyPassword">Password is mandatory since this modifies the private key as well!</param>
        /// <param name="adkIndex">The ADK Index which should be deleted</param>
        /// <returns>The deleted ADK KeyPairInformation - all the other on the keySignature levels are deleted by this  signature</returns>
        public KeyPairInformation DeleteAdkKey(string keyUserId, string privateKeyPassword, int adkIndex)
        {
            PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyUserId);
            return DeleteAdkKey(publicKeyRing.GetPublicKey().KeyId, privateKeyPassword, adkIndex);
        }

        /// <summary>
        /// Deletes the selected ADK (additional decryption key) from a Public/Private key
        /// </summary>
        /// <param name="keyId">the  Key ID of the key (Public)</param>
        /// <param name="privateKeyPassword">Password is mandatory since this modifies the private key as well!</param>
        /// <param name="adkIndex">The ADK Index which should be deleted</param>
        /// <returns>The deleted ADK KeyPairInformation - all the other on the keySignature levels are deleted by this  signature</returns>
        public KeyPairInformation DeleteAdkKey(long keyId, string privateKeyPassword, int adkIndex)
        {
            // Make sure there is a key
            PgpPublicKeyRing keyRing = GetPublicKeyRing(keyId);
            if (keyRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey currentkey = keyRing.GetPublicKey();
            // Make sure that there is the private key as well since this is part of the private key
            PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(currentkey.KeyId);
            if (secretKeyRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }
            int index = 0;
            /* 
            Force the removal of the ADK key for all SubkeyBinding signatures, and not only ADK are not hashed (i.e. generated on the local machine)
            if not an exception is thrown, and IndexOutOfBoundException will be thrown by this method
            */
            foreach (PgpSignature sig in currentkey.GetSignatures())
            {
                int count2 = 0;
                IList aList = BaseLib.CreateArrayList();
                if (sig.GetHashedSubPackets() != null)
                {
                    foreach (SignatureSubpacket packet in sig.GetHashedSubPackets().GetSubpackets(SignatureSubpacketTag.Placeholder))
                    {
                        byte[] data = packet.GetData();
                        // Only remove additional decryption keys and let all other placeholder packets fall
                        //through to the new signature
                        if (sig.KeyId == currentkey.KeyId && data[0] == 128 && data[1] == 17)
                        {
                            // matches a additional decrytion key pattern
                            // we compare the index now
                            if (index != adkIndex)
                            {
                                aList.Add(packet);
                            }
                            index++;
                            count2++;
                            continue;
                        }
                    }

                }

                if (aList.Count != count2)
                {
                    //The current signature contains an additional decrytion key
                    // We want to remove it and resign the key
                    CalvoRia.BC.PgpSignatureSubpacketGeneratorExtended newHashedPackets = this.CopySignatureExcluding(sig.GetHashedSubPackets(), SignatureSubpacketTag.Placeholder);

                    //we add the packets that we are still using, if any
                    foreach (SignatureSubpacket p in aList)
                    {
                        newHashedPackets.SetPlaceholder(false, p.GetData());
                    }

                    PgpSignatureSubpacketVector newHashedVector = newHashedPackets.Generate();
                    PgpSignatureGenerator sGen = new PgpSignatureGenerator(sig.KeyAlgorithm, sig.HashAlgorithm);
                    PgpPublicKey pubKey = PgpPublicKey.RemoveCertification(currentkey, sig);
                    sGen.InitSign(sig.SignatureType, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));
                    sGen.SetHashedSubpackets(newHashedVector);
                    sGen.SetUnhashedSubpackets(sig.GetUnhashedSubPackets());
                    PgpSignature newSig = null;
                    if (newHashedVector.IsPrimaryUserId() || sig.IsCertification())
                    {
                        string userId = null;
                        IEnumerator unum = currentkey.GetUserIds().GetEnumerator();
                        if (unum.MoveNext())
                        {
                            userId = (String)unum.Current;
                        }
                        userId = CertifiedUserId(currentkey, sig) ?? userId;
                        newSig = sGen.GenerateCertification(userId, pubKey);
                        pubKey = PgpPublicKey.AddCertification(pubKey, userId, newSig);
                    }
                    else
                    {
                        newSig = sGen.GenerateCertification(keyRing.GetPublicKey(), pubKey);
                        pubKey = PgpPublicKey.AddCertification(pubKey, newSig);
                    }


                    // Replace the public key in the key ring
                    keyRing = PgpPublicKeyRing.RemovePublicKey(keyRing, currentkey);
                    keyRing = PgpPublicKeyRing.InsertPublicKey(keyRing, pubKey);

                    this.ReplacePublicKeyRing(keyRing);

                    return (KeyPairInformation)this.keys[keyRing.GetPublicKey().KeyId];

                }
                // Next ADk signature - cannot have more than one ADK signature per key except for ADK signer self-sign

            }
            // All the userId/Photos/ self signatures have been passed and there wasn't ANY ADK signature
            // i.e. we do not have ADK entries
            throw new IndexOutOfRangeException("The specified ADK index Id is must be between 0 and (GetAdkKeysCount-1)");

        }



        /// <summary>
        /// Deletes a jpeg image to this public key
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="imageId"></param>
        /// <returns></returns>
        public bool DeleteJpegImage(string userId, int imageId)
        {
            ICollection publicKeyRings = this.GetPublicKeyRingCollection(userId);

            foreach (PgpPublicKeyRing keyRing in publicKeyRings)
            {
                return this.DeleteJpegImage(keyRing.GetPublicKey().KeyId, imageId);
            }

            throw new WrongPublicKeyException("No public key exists with User Id or Hex Key Id:" + userId);


        }
    }
}
