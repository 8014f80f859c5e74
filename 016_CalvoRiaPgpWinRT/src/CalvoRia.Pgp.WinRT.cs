using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Pgp;
using Windows.Foundation;
using Windows.Storage;
using Windows.Foundation.Metadata;

namespace CalvoRia.Pgp.WinRT
{
    /// <summary>
    /// Represents KeyStore that can accommodate all your PGP keys. The hosting class for all OpenPGP operations like generation, import/export, querying, and modification
    /// @preliminary
    /// </summary>
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.Version(17760265u)]
    [Windows.Foundation.Metadata.Activatable(17760265u)]
    [Windows.Foundation.Metadata.Static(typeof(CalvoRia.Pgp.WinRT.IKeyStoreRTStatic), 17760265u)]
    public sealed class KeyStoreRT2 : CalvoRia.Pgp.WinRT.IKeyStoreRTClass
    {
        /// <summary>
        /// Null unless the instance came from OpenFileAsync. Save reads it only when inMemory is
        /// false.
        /// </summary>
        private StorageFile file;
        /// <summary>
        /// Decides whether Save writes to the file. It is set by the two factory methods, not by
        /// the constructor.
        /// </summary>
        private bool inMemory;
        /// <summary>
        /// Every public member delegates to this one store. Storage exposes the same instance to
        /// other classes in the assembly.
        /// </summary>
        private KeyStore store = new KeyStore();
        /// <summary>
        /// Lets only one Save write to the file at a time.
        /// </summary>
        private readonly SemaphoreSlim saveLock = new SemaphoreSlim(1, 1);

        public KeyStoreRT2()
        {
        }

        //
        // IKeyStoreRTClass Members
        //

        /// <summary>
        /// Gets or sets how many marginals are needed to consider this key valid.
        /// WARNING: Recommended value is 3, valid values in dough source are 1..256 but we wanted to point out that in practice the value is in the range 1..32
        /// </summary>
        public byte MarginalsNeeded
        {
            get
            {
                // Passed straight through. This class does no range check, so any byte value
                // reaches the store.
                return this.store.MarginalsNeeded;
            }
            set
            {
                this.store.MarginalsNeeded = value;
            }
        }

        /// <summary>
        /// Gets or sets what is the maximum trust depth (length of the trust chain) which we are prepared to trace.
        /// WARNING: Recommended value is 5, valid values are 1..256 but we wanted to point out that in practice the value is in the range 1..10
        /// </summary>
        public byte MaxTrustDepth
        {
            get
            {
                // Passed straight through without a range check.
                return this.store.MaxTrustDepth;
            }
            set
            {
                this.store.MaxTrustDepth = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to assume that we (the local user) own all keys in this keystore which have a secret key. If so then when signing a second user ID to a public key which is in this keystore (and for which the current user also have secret keys) we assume that the action is performed by owner and thus when calculating keyValidity we assume that they are valid.
        /// WARNING: We recommend setting that to <code>true</code> if you have multiple identities stored inside the same keyStore.
        /// </summary>
        public bool TreatPrivateKeysAsUltimatelyTrusted
        {
            get
            {
                // Passed straight through. The store decides how this affects validity.
                return this.store.TreatPrivateKeysAsUltimatelyTrusted;
            }
            set
            {
                this.store.TreatPrivateKeysAsUltimatelyTrusted = value;
            }
        }

        /// <summary>
        /// Asynchronously opens the key ring stored inside the provided StorageFile. If the key cannot be opened (because of wrong password, or because the file is corrupted or isn't actually a PGP storage),
        /// the Task will throw exception.
        /// </summary>
        /// <param name="keystoreFile">The StorageFile representing the key ring.</param>
        /// <param name="keystorePassword">The password for this key ring.</param>
        /// <returns> IAsyncOperation of KeyStore, which throws an exception in case of error.
        /// </returns>
        public static IAsyncOperation<KeyStoreRT2> OpenFileAsync(
            StorageFile keystoreFile, 
            string keystorePassword)
        {
            // AsyncInfo.Run exposes the Task as a Windows Runtime IAsyncOperation and supplies the
            // cancellation token. Task.Run moves the file read and the decryption off the calling
            // thread.
            return AsyncInfo.Run<KeyStoreRT2>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<KeyStoreRT2>(async delegate
                {
                    // Cancellation is checked once, before any work starts. A cancel that arrives
                    // later does not stop the load. An early cancel completes the operation with
                    // null rather than as cancelled, so callers must test for null.
                    if (cancelationToken.IsCancellationRequested) return null;

                    KeyStoreRT2 result = new KeyStoreRT2();
                    // Marks the instance as file-backed, which lets Save write it back to
                    // keystoreFile.
                    result.inMemory = false;
                    // The read stream is closed when loading ends, whether it succeeds or fails.
                    // The store keeps only what it parsed, not the stream.
                    using (Stream readStream = await keystoreFile.OpenStreamForReadAsync())
                    {
                        result.store.LoadFromStream(readStream, keystorePassword);
                        // The file is recorded only after LoadFromStream returns. If the password
                        // is wrong or the content cannot be parsed, the exception ends the task
                        // and the half-built instance is dropped without ever being bound to the
                        // file.
                        result.file = keystoreFile;

                    }
                    // The save handler is attached only after loading has finished and the file is
                    // known, so any save the store raises is written to the file that was just
                    // read.
                    result.store.OnSave += result.Save;
                    return result;
                });
            });

        }

        /// <summary>
        /// Clears the underlying data structure from all keys, making the KeyStore ready to open new keyRing without the need of creating new KeyStoreRT2 object.
        /// </summary>
        public void Purge()
        {
            // Storage returns the same object as store. Purge clears the keys but leaves the file
            // binding and the save handler in place.
            this.Storage.Purge();
        }

        /// <summary>
        /// Creates a new, empty in-memory KeyStore, which won't be saved to disk unless explicitly saved to a file.
        /// This can be used to store signing/verifying/encryption and decryption keys inside the application that could then be exported using methods like,
        ///  <see cref="M:CalvoRia.Pgp.KeyStore.ExportPrivateKey(System.IO.Stream,System.String,System.Boolean)"/>
        /// </summary>
        /// <returns>A ready to use in-memory keyStore</returns>

        public static KeyStoreRT2 OpenInMemory()
        {
            KeyStoreRT2 storeObj = new KeyStoreRT2();
            storeObj.inMemory = true;
            // The handler is attached here too, so the store raises saves the same way as for a
            // file-backed store. Because inMemory is true, Save ignores them.
            KeyStore.SaveHandler sHandler = storeObj.Save;
            storeObj.store.OnSave += sHandler;
            return storeObj;
        }

        /// <summary>
        /// Gets the KeyIds of all keys.
        /// </summary>
        public string[] HexKeyIds
        {
            get
            {
                return this.store.HexKeyIds;
            }
        }

        /// <summary>
        /// Gets whether the <see cref="T:CalvoRia.Pgp.KeyStore">KeyStore</see> instance is initialized from (and has its contents saved to) a file, or created in 
        /// the memory only, with the intent to be saved to disk by developer.
        /// </summary>
        public bool IsInMemory
        {
            get
            {
                return this.inMemory;
            }
        }

        /// <summary>
        /// Gets the underlying KeyStore.
        /// </summary>
        /// <value>The storage.</value>
        internal KeyStore Storage
        {
            get
            {
                return this.store;
            }
        }

        /// <summary>
        /// The store's public key rings followed by its secret key rings, for the library calls
        /// that read keys from a stream.
        /// </summary>
        internal byte[] Buffer
        {
            get
            {
                return this.store.GetPublicKeysData().Concat(this.store.GetSecretKeysData()).ToArray();
            }
        }

        /// <summary>
        /// Gets list of all user IDs in this key store.
        /// </summary>
        /// <value>The user IDs.</value>
        public string[] UserIds
        {
            get
            {
                return this.store.UserIds;
            }
        }

        /// <summary>
        /// Checks the password of the provided keyring ignoring all errors.
        /// </summary>
        /// <param name="keyStoreFile">The key store file.</param>
        /// <param name="password">The password that will be checked.</param>
        /// <returns>Returns whether the password for this keyStore is correct </returns>
        public static IAsyncOperation<bool> CheckPasswordAsync(StorageFile keyStoreFile, string password)
        {
            return AsyncInfo.Run<bool>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<bool>(async delegate
                {
                    // An early cancel returns false, which looks the same as a wrong password to
                    // the caller.
                    if (cancelationToken.IsCancellationRequested) return false;

                    using (Stream readStream = await keyStoreFile.OpenStreamForReadAsync())
                    {
                        // Any exception from opening the file fails the operation instead of
                        // returning false. Only what CheckPassword itself reports becomes the
                        // boolean result.
                        return KeyStore.CheckPassword(readStream, password);
                    }
                });
            });
        }

        /// <summary>
        /// Enables you to retrieve a key by key user ID. Each public/private key inside the keyring can have single or multiple user IDs
        /// usually composed of firstName, lastName and email. This method is generic and will return the first key from the
        /// keyring that contains the specified user ID.
        /// </summary>
        /// <param name="userId">    User for which we are trying to find the matching key pair in this store</param>
        ///
        /// <returns>
        /// A <see cref="T:CalvoRia.Pgp.WinRT.KeyPairInformationAdapter"/> describing the matched key pair.
        /// </returns>
        public CalvoRia.Pgp.WinRT.KeyPairInformationAdapter GetKey(string userId)
        {
            // The store chooses which key matches when several share the userId. The adapter wraps
            // its result unchecked.
            return new KeyPairInformationAdapter(this.store.GetKey(userId));
        }

        /// <summary>
        /// Returns a keyID for specific hex keyIds.
        /// </summary>
        /// <param name="keyIdHex">Hex key Id.</param>
        /// <returns>int64 value representing specific key Id.</returns>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            return this.store.GetKeyIdForKeyIdHex(keyIdHex);
        }

        /// <summary>
        /// Returns keyID for specific userId.
        /// </summary>
        /// <param name="userId">User Id.</param>
        /// <returns>int64 value representing specific key Id.</returns>
        public long GetKeyIdForUserId(string userId)
        {
            return this.store.GetKeyIdForUserId(userId);
        }

        /// <summary>
        /// Adds the jpeg image to the set of user attributes. The input byte array MUST be JPEG (any revision of the JPEG standard)
        /// or PNG format image.  You may add more than one image to the set of user attributes. Each must be in his own image slot.
        /// </summary>
        /// <param name="keyId">Key identifier.</param>
        /// <param name="privateKeyPassword">The password used to encrypt this key</param>
        /// <param name="jpegImageData">The byte array containing the JPEG image.  The image MUST be in JPEG
        /// (any revision of the JPEG standard) or PNG format.  Currently, other attribute types are not
        /// well-documented and may not be supported by all OpenPGP applications.</param>
        public void AddJpegImage(long keyId, string privateKeyPassword, [ReadOnlyArray()] byte[] jpegImageData)
        {
            // The image bytes and the password go to the store unchanged. ReadOnlyArray tells the
            // Windows Runtime that the array is not written back.
            this.store.AddJpegImage(keyId, privateKeyPassword, jpegImageData);
        }

        /// <summary>
        /// Deletes the jpeg image from the set of user attributes with the given identifier.
        /// </summary>
        /// <param name="keyId">The key identifier of the key from which to delete the attribute.</param>
        /// <param name="imageId">The image identifier of the attribute that is going to be deleted.</param>
        public bool DeleteJpegImage(long keyId, int imageId)
        {
            return store.DeleteJpegImage(keyId, imageId);
        }

        /// <summary>
        /// Gets the jpeg image data by key identifier and image identifier. The images identifiers are auto-generated by the
        /// Bouncy Castle library. You can query the image IDs by calling <see cref="T:Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature"/>.GetHashedSubPackets.
        /// </summary>
        /// <returns>The jpeg image data from the attribute set with the given identifiers.</returns>
        /// <param name="keyId">Key identifier of the key for which we want to get the images.</param>
        /// <param name="imageId">Image identifier of the jpegImage that we want to get.</param>
        public byte[] GetJpegImageData(long keyId, int imageId)
        {
            return store.GetJpegImageData(keyId, imageId);
        }

        /// <summary>
        /// Gets the jpeg images count.
        /// </summary>
        /// <returns>The jpeg images count.</returns>
        /// <param name="keyId">Key identifier.</param>
        public int GetJpegImagesCount(long keyId)
        {
            return store.GetJpegImagesCount(keyId);
        }

        /// <summary>
        /// Adds a new userID to this key. Note that if this key has subordinate key structure below it then
        /// this won't be exported unless explicitly supported by the other client. Instead we will export key
        /// without the subordinate key and if we make private key export then we will can this this key with the Primary
        /// User id flag and the subordinate keys. If you want to change the Primary User Id you need to call <see cref="M:CalvoRia.Pgp.KeyStore.ChangePrimaryUserId(System.Int64,System.String,System.String)"/>
        /// and provide the private key password for this key ring along with the new primary user Id. You can't change the primary user id after generation without providing the password.
        /// </summary>
        /// <param name="keyId">Identifier of the public key to which to add user Id </param>
        /// <param name="privateKeyPassword">Password for the private key</param>
        /// <param name="newUserId">New user identifier</param>
        public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            this.store.AddUserId(keyId, privateKeyPassword, newUserId);
        }

        /// <summary>
        /// Deletes a specific userId from the provided public key ring.
        /// </summary>
        /// <param name="keyId">Identifier of the public key from which to delete particular User Id.</param>
        /// <param name="userId">The user identifier to delete</param>
        public bool DeleteUserId(long keyId, string userId)
        {
            return store.DeleteUserId(keyId, userId);
        }

        /// <summary>
        /// Allows you to change the userID of specific public key.
        /// </summary>
        /// <param name="keyId">Identifier of the public key for which to change user Id</param>
        /// <param name="privateKeyPassword">Password to unlock the private key</param>
        /// <param name="oldUserId">The user identifier for which to change the primary status.</param>
        /// <param name="newUserId">The new user identifier that will be primary</param>
        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {
            return store.ChangeUserId(keyId, privateKeyPassword, oldUserId, newUserId);
        }

        /// <summary>
        /// Allows you to change the primary status of particular user identifier.
        /// </summary>
        /// <param name="keyId">Identifier of the key for which to change primary userId</param>
        /// <param name="privateKeyPassword">Password to unlock the primary key</param>
        /// <param name="newUserId">The new Primary user identifier</param>
        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            this.store.ChangePrimaryUserId(keyId, privateKeyPassword, newUserId);
        }

        /// <summary>
        /// Checks whether key with particular user identifier exists in the key ring.
        /// </summary>
        /// <param name="userId">The user identifier to check</param>
        /// <returns>Returns whether this keyring contains public or secret key with <code>userId</code> identifier as a user ID</returns>
        public bool ContainsKey(string userId)
        {
            return this.store.ContainsKey(userId);
        }

        /// <summary>
        /// Checks whether the provided key ring contains any public keys with the specified user identifier.
        /// </summary>
        /// <param name="userId">The user identifier to check.</param>
        /// <returns>Returns whether this keyring contains public key with <code>userId</code> identifier as a user ID</returns>
        public bool ContainsPublicKey(string userId)
        {
            return this.store.ContainsPublicKey(userId);
        }

        /// <summary>
        /// Checks whether the provided key ring contains any private keys with the specified user identifier.
        /// </summary>
        /// <param name="userId">The user identifier to check.</param>
        /// <returns>Returns whether this keyring contains secret key with <code>userId</code> identifier as a user ID</returns>
        public bool ContainsPrivateKey(string userId)
        {
            return this.store.ContainsPrivateKey(userId);
        }

        /// <summary>
        /// Deletes a <see cref="T:Org.BouncyCastle.Pgp.PgpPublicKey">PgpPublicKey</see> and its associated 
        /// <see cref="T:Org.BouncyCastle.Pgp.PgpPrivateKey">PgpPrivateKey</see> from the <see cref="T:CalvoRia.Pgp.KeyStore">KeyStore</see>, by its associated user ID.
        /// The deletion is permanent and will not be undone.
        /// </summary>
        /// <param name="userId">The user identifier of the keyPair</param>
        /// <returns> Returns whether the keyPair was found and deleted.
        /// </returns>
        public bool DeleteKeyPair(string userId)
        {
            return this.store.DeleteKeyPair(userId);
        }

        /// <summary>
        /// Deletes a <see cref="T:Org.BouncyCastle.Pgp.PgpPrivateKey">PgpPrivateKey</see> from the KeyStore, by its associated user ID.
        /// The deletion is permanent and will not be undone.
        /// </summary>
        /// <param name="userId">The user identifier of the private key</param>
        /// <returns> Returns whether the private key was found and deleted.
        /// </returns>
        public bool DeletePrivateKey(string userId)
        {
            return this.store.DeletePrivateKey(userId);
        }

        /// <summary>
        /// Deletes a <see cref="T:Org.BouncyCastle.Pgp.PgpPublicKey">PgpPublicKey</see> from the KeyStore, by its associated user ID.
        /// The deletion is permanent and will not be undone.
        /// </summary>
        /// <param name="userId">The user identifier od the public key</param>
        /// <returns>Returns whether the public key was found and deleted.
        /// </returns>
        public bool DeletePublicKey(string userId)
        {
            return this.store.DeletePublicKey(userId);
        }

        /// <summary>
        /// Asynchronously exports a PGP key ring from this key store that contains public and private key data of the specified pair.
        /// </summary>
        /// <param name="userId">The user identifier of the key pair to export.</param>
        /// <param name="asciiArmor">whether to export as ASCII armor (base64 encoded with header and footer)?</param>
        /// <param name="toFile">The destination file to store the exported key pair into.</param>
        /// <returns> IAsync Action object, that throws exception in case of error
        /// </returns>
        public IAsyncAction ExportKeyRingAsync(StorageFile toFile, string userId, bool asciiArmor)
        {
            return AsyncInfo.Run(delegate(CancellationToken cancelationToken)
            {
                return Task.Run(async delegate
                {
                    // A cancelled export returns before the destination file is opened, so the
                    // file is left as it was.
                    if (cancelationToken.IsCancellationRequested) return;

                    using (Stream writeStream = await toFile.OpenStreamForWriteAsync())
                    {
                        // The write stream is closed when the export ends, even if ExportKeyRing
                        // throws.
                        writeStream.SetLength(0);
                        this.store.ExportKeyRing(writeStream, userId, asciiArmor);
                    }
                });
            });

        }

        /// <summary>
        /// Asynchronously exports specific private key by providing proper filename and user identifier.
        /// </summary>
        /// <param name="userId">The user identifier of the key that's supposed to be exported.</param>
        /// <param name="asciiArmor">whether to export as ASCII armor (base64 encoded with header and footer)?</param>
        /// <param name="toFile">The destination file to store the private key in</param>
        /// <returns> IAsyncAction, that throws exception in case of error
        /// </returns>
        public IAsyncAction ExportPrivateKeyAsync(StorageFile toFile, string userId, bool asciiArmor)
        {
            return AsyncInfo.Run(delegate(CancellationToken cancelationToken)
            {
                return Task.Run(async delegate
                {
                    // A cancelled export returns before the destination file is opened.
                    if (cancelationToken.IsCancellationRequested) return;

                    using (Stream writeStream = await toFile.OpenStreamForWriteAsync())
                    {
                        writeStream.SetLength(0);
                        this.store.ExportPrivateKey(writeStream, userId, asciiArmor);
                    }
                });
            });

        }

        /// <summary>
        /// Asynchronously exports specific public key (identified with the user ID).
        /// </summary>
        /// <param name="userId">The user identifier of the key that's supposed to be exported.</param>
        /// <param name="asciiArmor">whether to export as ASCII armor (base64 encoded with header and footer)?</param>
        /// <param name="toFile">The stream where to store the  public key</param>
        /// <returns> IAsyncAction, that throws exception in case of error
        /// </returns>
        public IAsyncAction ExportPublicKeyAsync(StorageFile toFile, string userId, bool asciiArmor)
        {
            return AsyncInfo.Run(delegate(CancellationToken cancelationToken)
            {
                return Task.Run(async delegate
                {
                    // A cancelled export returns before the destination file is opened.
                    if (cancelationToken.IsCancellationRequested) return;

                    using (Stream writeStream = await toFile.OpenStreamForWriteAsync())
                    {
                        writeStream.SetLength(0);
                        this.store.ExportPublicKey(writeStream, userId, asciiArmor);
                    }
                });
            });

        }

        /// <summary>
        /// Asynchronously generates a new key pair using the specified parameters. The generated key pair is automatically
        /// added to this key store and saved to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="cipherTypes">The set of preferred key ciphers that can be used with the new key.</param>
        /// <param name="hashingAlgorithmTypes">The set of preferred hashing algorithms to be used with the new key.</param>
        /// <param name="compressionTypes">The set of preferred compression algorithms to be used with the new key.</param>
        /// <param name="validToDate">The date until which the new key will be valid, provide DateTime.MaxValue or DateTime(0) for infinity validity</param>
        /// <param name="keySize">The size of the key in bits, for example 4096 bits for RSA4096</param>
        /// <param name="userId">The userId for this key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="keyAlgorithm">The algorithm used for this new key, one of DSA, RSA, ElGamal, EllipticCurve</param>
        /// <param name="password">The password used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <returns> IAsyncOperation which containins the newly generated PgpKeyPair
        /// </returns>
        public IAsyncOperation<CalvoRia.Pgp.WinRT.KeyPairInformationAdapter> GenerateKeyPairAsync(
            int keySize, 
            string userId, 
            CalvoRia.Pgp.WinRT.InternalKeyAlgorithm keyAlgorithm, 
            string password, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm[] 
            compressionTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalHashAlgorithm[] hashingAlgorithmTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCypherAlgorithm[] cipherTypes, 
            DateTimeOffset validToDate)
        {
            return AsyncInfo.Run<KeyPairInformationAdapter>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<KeyPairInformationAdapter>(delegate
                {
                    // Same single early check as in the other async methods. A cancelled call
                    // completes with null, and no key is generated or saved.
                    if (cancelationToken.IsCancellationRequested) return null;

                    // Each preference list is converted element by element into an array of the
                    // same length and order. The order the caller gives is the order handed to the
                    // store. An empty array gives an empty list, and a null array throws inside
                    // the task, which fails the operation.
                    CalvoRia.Pgp.CompressionAlgorithm[] comp = new CalvoRia.Pgp.CompressionAlgorithm[compressionTypes.Length];
                    CalvoRia.Pgp.HashAlgorithm[] hash = new CalvoRia.Pgp.HashAlgorithm[hashingAlgorithmTypes.Length];
                    CalvoRia.Pgp.CypherAlgorithm[] cipher = new CalvoRia.Pgp.CypherAlgorithm[cipherTypes.Length];
                    for (int i = 0; i < compressionTypes.Length; i++)
                    {
                        // The PgpLibrary converters map the Windows Runtime enums to library
                        // enums. This is the opposite direction from the convert* methods at the
                        // end of this class.
                        comp[i] = PgpLibrary.convertCompression(compressionTypes[i]);
                    }

                    for (int i = 0; i < hashingAlgorithmTypes.Length; i++)
                    {
                        hash[i] = PgpLibrary.convertHash(hashingAlgorithmTypes[i]);
                    }

                    for (int i = 0; i < cipherTypes.Length; i++)
                    {
                        cipher[i] = PgpLibrary.convertCypher(cipherTypes[i]);
                    }

                    // validToDate.Date keeps only the calendar date in the value's own offset. A
                    // value at 18:30 on some day becomes 00:00 of that same day, so the key's
                    // validity is set at whole-day precision.
                    return new KeyPairInformationAdapter(this.store.GenerateKeyPair(keySize, userId, PgpLibrary.convertKeyAlgorithm(keyAlgorithm), password, comp, hash, cipher, validToDate.Date));
                });
            });
        }

        /// <summary>
        /// Asynchronously generates Elliptic Curve key pair with the default algorithm preferences and no expiration date. The generated key pair is automatically
        /// added to this key store and saved to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="ecCurve">Defines what curve shall we use for the generation of the elliptic Curve key.
        /// <list type="bullet">P256 (NIST Standard) Generally used by the NSA for SECRET level information (128 bit security)</list>
        /// <list type="bullet">P384 (NIST Standard) Generally used by the NSA for TOP SECRET level information (192 bit security)</list>
        /// <list type="bullet">P521 (NIST standard) Used after 2013 for Top Secret information (256-bit security)</list>
        /// </param>
        /// <param name="userId">The userId for the generated  key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="password">The encryption key used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <returns> IAsyncOperation which containins the newly generated EC Curve PgpKeyPair
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> GenerateEccKeyPairAsync(
            CalvoRia.Pgp.WinRT.EllipticCurve ecCurve, 
            string userId, 
            string password)
        {
            // 256 is only an initial value. Every path below either replaces it or throws.
            int keySize = 256;
            // P256, P384 and P521 map to key sizes of 256, 384 and 521 bits. P521 is 521, not 512,
            // because the keySize must match the curve's bit length.
            if (EllipticCurve.P256.Equals(ecCurve))
            {
                keySize = 256;
            }
            else
            {
                if (EllipticCurve.P384.Equals(ecCurve))
                {
                    keySize = 384;
                }
                else
                {
                    if (EllipticCurve.P521.Equals(ecCurve))
                    {
                        keySize = 521;
                    }
                    else
                    {
                        // The exception is thrown synchronously by this method, before any async
                        // operation exists. Callers see it on the call itself, not when awaiting.
                        throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "ecCurve");
                    }
                }
            }

            // These default preference lists are repeated exactly in GenerateElgamaKeyPairAsync
            // and GenerateRsaKeyPairAsync, so a change to one set should be made to all three. No
            // validity date is passed, so the key gets the store's default expiry.
            return this.GenerateKeyPairAsync(keySize, userId, InternalKeyAlgorithm.Ec, password, new InternalCompressionAlgorithm[]{
                    InternalCompressionAlgorithm.Zip, 
                    InternalCompressionAlgorithm.Zlib, 
                    InternalCompressionAlgorithm.Bzip2, 
                    InternalCompressionAlgorithm.Uncompressed}, new InternalHashAlgorithm[]{
                    InternalHashAlgorithm.Sha256, 
                    InternalHashAlgorithm.Sha384, 
                    InternalHashAlgorithm.Sha512, 
                    InternalHashAlgorithm.Sha1, 
                    InternalHashAlgorithm.RipeMD160, 
                    InternalHashAlgorithm.Md5}, new InternalCypherAlgorithm[]{
                    InternalCypherAlgorithm.Aes128, 
                    InternalCypherAlgorithm.Aes192, 
                    InternalCypherAlgorithm.Aes256, 
                    InternalCypherAlgorithm.Cast5, 
                    InternalCypherAlgorithm.TripleDes, 
                    InternalCypherAlgorithm.Twofish});

        }

        /// <summary>
        /// Asynchronously generates Elliptic Curve key pair with specified encryption, hashing and compression algorihtms, still the key will have no expiration
        /// date. The generated key pair is automatically added to this key store and saved
        /// to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="ecCurve">Defines what curve shall we use for the generation of the elliptic Curve key.
        /// <list type="bullet">P256 (NIST Standard) Generally used by the NSA for SECRET level information (128 bit security)</list>
        /// <list type="bullet">P384 (NIST Standard) Generally used by the NSA for TOP SECRET level information (192 bit security)</list>
        /// <list type="bullet">P521 (NIST standard) Used after 2013 for Top Secret information (256-bit security)</list>
        /// </param>
        /// <param name="userId">The userId for the generated  key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="password">The encryption key used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <param name="compressionTypes">The set of preferred compression algorithms used to encrypt the private key</param>
        /// <param name="hashingAlgorithmTypes">The set of preferred hashing algorithms used to encrypt the private key</param>
        /// <param name="cipherTypes">The set of preferred ciphers used to encrypt the private key</param>
        /// <returns> IAsyncOperation which containins the newly generated EC Curve PgpKeyPair
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> GenerateEccKeyPairAsync(
            CalvoRia.Pgp.WinRT.EllipticCurve ecCurve, 
            string userId, 
            string password, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm[] compressionTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalHashAlgorithm[] hashingAlgorithmTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCypherAlgorithm[] cipherTypes)
        {
            // Same curve-to-size mapping as in the other EC overloads: 256, 384 or 521, otherwise
            // a synchronous ArgumentException.
            int keySize = 256;
            if (EllipticCurve.P256.Equals(ecCurve))
            {
                keySize = 256;
            }
            else
            {
                if (EllipticCurve.P384.Equals(ecCurve))
                {
                    keySize = 384;
                }
                else
                {
                    if (EllipticCurve.P521.Equals(ecCurve))
                    {
                        keySize = 521;
                    }
                    else
                    {
                        throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "ecCurve");
                    }
                }
            }

            // Forwards to the overload without a date, so the caller's algorithm lists are used
            // but no expiry is set here.
            return this.GenerateKeyPairAsync(keySize, userId, InternalKeyAlgorithm.Ec, password, compressionTypes, hashingAlgorithmTypes, cipherTypes);

        }

        /// <summary>
        /// Asynchronously generates Elliptic Curve key pair with specified encryption, hashing and compression algorihtms, and specified validity date of the key
        /// The generated key pair is automatically added to this key store and saved
        /// to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="ecCurve">Defines what curve shall we use for the generation of the elliptic Curve key.
        /// <list type="bullet">P256 (NIST Standard) Generally used by the NSA for SECRET level information (128 bit security)</list>
        /// <list type="bullet">P384 (NIST Standard) Generally used by the NSA for TOP SECRET level information (192 bit security)</list>
        /// <list type="bullet">P521 (NIST standard) Used after 2013 for Top Secret information (256-bit security)</list>
        /// </param>
        /// <param name="userId">The userId for the generated  key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="password">The encryption key used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <param name="compressionTypes">The set of preferred compression algorithms used to encrypt the private key</param>
        /// <param name="hashingAlgorithmTypes">The set of preferred hashing algorithms used to encrypt the private key</param>
        /// <param name="cipherTypes">The set of preferred ciphers used to encrypt the private key</param>
        /// <param name="validToDate">The date until which the new key will be valid, provide DateTime.Max for infinity validity</param>
        /// <returns> IAsyncOperation which containins the newly generated EC Curve PgpKeyPair
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> GenerateEccKeyPairAsync(
            CalvoRia.Pgp.WinRT.EllipticCurve ecCurve, 
            string userId, 
            string password, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm[] compressionTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalHashAlgorithm[] hashingAlgorithmTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCypherAlgorithm[] cipherTypes, 
            DateTimeOffset validToDate)
        {
            // Same curve-to-size mapping as in the other EC overloads: 256, 384 or 521, otherwise
            // a synchronous ArgumentException.
            int keySize = 256;
            if (EllipticCurve.P256.Equals(ecCurve))
            {
                keySize = 256;
            }
            else
            {
                if (EllipticCurve.P384.Equals(ecCurve))
                {
                    keySize = 384;
                }
                else
                {
                    if (EllipticCurve.P521.Equals(ecCurve))
                    {
                        keySize = 521;
                    }
                    else
                    {
                        throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "ecCurve");
                    }
                }
            }

            // Only the date part is forwarded. The general overload applies .Date again, so the
            // time of day never reaches the store.
            return this.GenerateKeyPairAsync(keySize, userId, InternalKeyAlgorithm.Ec, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, validToDate.Date);
        }

        /// <summary>
        /// Asynchronously generates ElGama key pair with the default algorithm preferences and no expiration date. The generated key pair is automatically
        /// added to this key store and saved to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="keySize">The size of the ElGamal key in bits, for example 4096 bits</param>
        /// <param name="userId">The userId for the generated  key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="password">The encryption key used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <returns> IAsyncOperation which containins the newly generated ElGamal PgpKeyPair
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> GenerateElgamaKeyPairAsync(
            int keySize, 
            string userId, 
            string password)
        {
            // Same default preference lists as the EC and RSA variants. Only the algorithm and the
            // caller's key size differ.
            return this.GenerateKeyPairAsync(keySize, userId, InternalKeyAlgorithm.ElGamal, password, new InternalCompressionAlgorithm[]{
                    InternalCompressionAlgorithm.Zip, 
                    InternalCompressionAlgorithm.Zlib, 
                    InternalCompressionAlgorithm.Bzip2, 
                    InternalCompressionAlgorithm.Uncompressed}, new InternalHashAlgorithm[]{
                    InternalHashAlgorithm.Sha256, 
                    InternalHashAlgorithm.Sha384, 
                    InternalHashAlgorithm.Sha512, 
                    InternalHashAlgorithm.Sha1, 
                    InternalHashAlgorithm.RipeMD160, 
                    InternalHashAlgorithm.Md5}, new InternalCypherAlgorithm[]{
                    InternalCypherAlgorithm.Aes128, 
                    InternalCypherAlgorithm.Aes192, 
                    InternalCypherAlgorithm.Aes256, 
                    InternalCypherAlgorithm.Cast5, 
                    InternalCypherAlgorithm.TripleDes, 
                    InternalCypherAlgorithm.Twofish});
        }

        /// <summary>
        /// Asynchronously generates RSA key pair with the default algorithm preferences and no expiration date. The generated key pair is automatically
        /// added to this key store and saved to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="keySize">The size of the RSA key in bits, for example 4096 bits</param>
        /// <param name="userId">The userId for the generated  key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="password">The encryption key used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <returns> IAsyncOperation which containins the newly generated RSA PgpKeyPair
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> GenerateRsaKeyPairAsync(int keySize, string userId, string password)
        {
            // Same default preference lists as the EC and ElGamal variants. Only the algorithm and
            // the caller's key size differ.
            return this.GenerateKeyPairAsync(keySize, userId, InternalKeyAlgorithm.Rsa, password, new InternalCompressionAlgorithm[]{
                    InternalCompressionAlgorithm.Zip, 
                    InternalCompressionAlgorithm.Zlib, 
                    InternalCompressionAlgorithm.Bzip2, 
                    InternalCompressionAlgorithm.Uncompressed}, new InternalHashAlgorithm[]{
                    InternalHashAlgorithm.Sha256, 
                    InternalHashAlgorithm.Sha384, 
                    InternalHashAlgorithm.Sha512, 
                    InternalHashAlgorithm.Sha1, 
                    InternalHashAlgorithm.RipeMD160, 
                    InternalHashAlgorithm.Md5}, new InternalCypherAlgorithm[]{
                    InternalCypherAlgorithm.Aes128, 
                    InternalCypherAlgorithm.Aes192, 
                    InternalCypherAlgorithm.Aes256, 
                    InternalCypherAlgorithm.Cast5, 
                    InternalCypherAlgorithm.TripleDes, 
                    InternalCypherAlgorithm.Twofish});
        }

        /// <summary>
        /// Asynchronously generates a new key pair using the specified parameters. The generated key pair is automatically
        /// added to this key store and saved to the underlying keyStore file. The key store file is opened once the instance is created.
        /// If you haven't opened any keyStore, or have opened it as an in memory keyStore, then the key won't be saved anywhere.
        /// </summary>
        /// <param name="cipherTypes">The set of preferred key ciphers that can be used with the new key.</param>
        /// <param name="hashingAlgorithmTypes">The set of preferred hashing algorithms to be used with the new key.</param>
        /// <param name="compressionTypes">The set of preferred compression algorithms to be used with the new key.</param>
        /// <param name="keySize">The size of the key in bits, for example 4096 bits for RSA4096</param>
        /// <param name="userId">The userId for this key, usually provided in format "John Doe <email@example.com>"</param>
        /// <param name="keyAlgorithm">The algorithm used for this new key, one of DSA, RSA, ElGamal, EllipticCurve</param>
        /// <param name="password">The password used to encrypt the generated keys, the default is an empty string (no password)</param>
        /// <returns> IAsyncOperation which containins the newly generated PgpKeyPair
        /// </returns>
        public IAsyncOperation<CalvoRia.Pgp.WinRT.KeyPairInformationAdapter> GenerateKeyPairAsync(
            int keySize, 
            string userId, 
            CalvoRia.Pgp.WinRT.InternalKeyAlgorithm keyAlgorithm, 
            string password, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm[] compressionTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalHashAlgorithm[] hashingAlgorithmTypes, 
            [ReadOnlyArray()] CalvoRia.Pgp.WinRT.InternalCypherAlgorithm[] cipherTypes)
        {
            return AsyncInfo.Run<KeyPairInformationAdapter>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<KeyPairInformationAdapter>(delegate
                {
                    // Same single early check. A cancelled call completes with null, and no key is
                    // generated or saved.
                    if (cancelationToken.IsCancellationRequested) return null;

                    CalvoRia.Pgp.CompressionAlgorithm[] comp = new CalvoRia.Pgp.CompressionAlgorithm[compressionTypes.Length];
                    CalvoRia.Pgp.HashAlgorithm[] hash = new CalvoRia.Pgp.HashAlgorithm[hashingAlgorithmTypes.Length];
                    CalvoRia.Pgp.CypherAlgorithm[] cipher = new CalvoRia.Pgp.CypherAlgorithm[cipherTypes.Length];
                    for (int i = 0; i < compressionTypes.Length; i++)
                    {
                        comp[i] = PgpLibrary.convertCompression(compressionTypes[i]);
                    }

                    for (int i = 0; i < hashingAlgorithmTypes.Length; i++)
                    {
                        hash[i] = PgpLibrary.convertHash(hashingAlgorithmTypes[i]);
                    }

                    for (int i = 0; i < cipherTypes.Length; i++)
                    {
                        cipher[i] = PgpLibrary.convertCypher(cipherTypes[i]);
                    }

                    // This overload passes no validity date to GenerateKeyPair, so the expiry is
                    // whatever that overload of the store applies.
                    return new KeyPairInformationAdapter(this.store.GenerateKeyPair(keySize, userId, PgpLibrary.convertKeyAlgorithm(keyAlgorithm), password, comp, hash, cipher));
                });
            });
        }

        /// <summary>
        /// Imports PGP key ring from a file. It tries to import the keys contained inside and if succeeds returns newly imported
        /// key pairs information. If the imported file contains also the password of the key ring, the key contained inside the storage file
        /// remains intact.
        /// </summary>
        /// <param name="file">The reader containing the keys that need to be imported</param>
        /// <returns> IAsyncOperation which containins a list of <see cref="T:CalvoRia.Pgp.WinRT.KeyPairInformationAdapter">KeyPairInformationAdapter</see> with the imported keys
        /// </returns>
        public IAsyncOperation<IList<KeyPairInformationAdapter>> ImportKeyRingAsync(StorageFile file)
        {
            return AsyncInfo.Run<IList<KeyPairInformationAdapter>>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<IList<KeyPairInformationAdapter>>(async delegate
                {
                    // A cancelled import returns an empty list rather than null, so callers can
                    // always enumerate the result.
                    if (cancelationToken.IsCancellationRequested) return new KeyPairInformationAdapter[0];

                    using (Stream readStream = await file.OpenStreamForReadAsync())
                    {
                        // The result keeps the order and count of what the store reports as
                        // imported. The stream is closed when the import ends.
                        return convertKeyPairInformations(this.store.ImportKeyRing(readStream));
                    }
                });
            });
        }

        /// <summary>
        /// Imports PGP key ring from a file, containing private key. It tries to import the key contained inside and if 
        /// succeeds returns newly imported PgpSecretKey object.
        /// </summary>
        /// <param name="file">The file containing the key that need to be imported</param>
        /// <returns> IAsyncOperation which containins a serializable instance of <see cref="T:CalvoRia.Pgp.WinRT.KeyPairInformationAdapter">KeyPairInformationAdapter</see> with the imported key
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> ImportPrivateKeyAsync(StorageFile file)
        {
            return AsyncInfo.Run<KeyPairInformationAdapter>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<KeyPairInformationAdapter>(async delegate
                {
                    // A cancelled import completes with null, unlike ImportKeyRingAsync, which
                    // returns an empty list.
                    if (cancelationToken.IsCancellationRequested) return null;

                    using (Stream readStream = await file.OpenStreamForReadAsync())
                    {
                        // The adapter wraps whatever the store returns. Errors inside
                        // ImportPrivateKey fail the operation.
                        return new KeyPairInformationAdapter(this.store.ImportPrivateKey(readStream));
                    }
                });
            });
        }
        /// <summary>
        /// Imports PGP key ring from a file, containing only public key. It tries to import the key contained inside and if 
        /// succeeds returns newly imported PgpPublicKey object.
        /// </summary>
        /// <param name="file">The reader containing the key that need to be imported</param>
        /// <returns> IAsyncOperation which containins a serializable instance of <see cref="T:CalvoRia.Pgp.WinRT.KeyPairInformationAdapter">KeyPairInformationAdapter</see> with the imported key
        /// </returns>
        public IAsyncOperation<KeyPairInformationAdapter> ImportPublicKeyAsync(StorageFile file)
        {
            return AsyncInfo.Run<KeyPairInformationAdapter>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<KeyPairInformationAdapter>(async delegate
                {
                    // A cancelled import completes with null.
                    if (cancelationToken.IsCancellationRequested) return null;

                    using (Stream readStream = await file.OpenStreamForReadAsync())
                    {
                        return new KeyPairInformationAdapter(this.store.ImportPublicKey(readStream));
                    }
                });
            });
        }

        /// <summary>
        /// Determines whether the public key that is signed with this user ID has a trust value of anything
        /// other than no trust.
        /// </summary>
        /// <param name="userId">The user ID of the user.</param>
        /// <returns> Returns whether the public key is trusted
        /// </returns>
        public bool IsTrusted(string userId)
        {
            return this.store.IsTrusted(userId);
        }

        /// <summary>
        /// Merges the present keys inside the provided keyStore file into the current keyRing. This method doesn't
        /// modify the current keyStore, but only reads the contents, so any later changes won't affect the current keyRing.
        /// </summary>
        /// <param name="keyStore">The keyStore to be imported.</param>
        /// <returns> List with the imported keys returned as an asynchronous operation.</returns>
        public IAsyncOperation<IList<KeyPairInformationAdapter>> ImportKeyStore(KeyStoreRT2 keyStore)
        {
            // Reads keyStore.Storage directly. The source instance's file and save handler are not
            // touched here.
            return AsyncInfo.Run<IList<KeyPairInformationAdapter>>(delegate(CancellationToken cancelationToken)
            {
                return Task.Run<IList<KeyPairInformationAdapter>>(delegate
                {
                    // When cancelled, the result is an empty list and the source store is not
                    // read.
                    return (! cancelationToken.IsCancellationRequested)
                        ? convertKeyPairInformations(this.store.ImportKeyStore(keyStore.Storage))
                        : new KeyPairInformationAdapter[0];
                });
            });
        }

        /// <summary>
        /// Handler for the store's OnSave event. It is attached in OpenFileAsync and OpenInMemory,
        /// so every save the store raises rewrites the whole file from the start. It is async void,
        /// so the store does not wait for the write, and an exception here does not reach the code
        /// that made the change.
        /// </summary>
        private async void Save(KeyStore store, EventArgs e)
        {
            // In-memory stores have no file, so a save request is ignored and the keys stay only
            // in memory until they are exported.
            if (!this.inMemory)
            {
                // this.file is set only by OpenFileAsync, which is also the only path that leaves
                // inMemory false together with a file.
                await this.saveLock.WaitAsync();
                try
                {
                    using (Stream writeStream = await this.file.OpenStreamForWriteAsync())
                    {
                        // OpenStreamForWriteAsync opens the existing file without cutting it short.
                        // The length is reset before writing so that a store that shrank, for example
                        // after a key was deleted, does not leave the tail of the older and longer
                        // content after the new data.
                        writeStream.SetLength(0);
                        store.SaveToStream(writeStream);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
                finally
                {
                    this.saveLock.Release();
                }
            }
        }

        /// <summary>
        /// Marks a public key as trusted by updating the <see cref="T:CalvoRia.Pgp.TrustLevel">TrustLevel</see> assigned to this public key.
        ///
        /// The key should be imported inside this KeyStore prior to invocation, otherwise nothing happens.
        /// </summary>
        /// <param name="userId">.User ID with which to search for the key</param>
        /// <param name="trustValue">The <see cref="T:CalvoRia.Pgp.TrustLevel">TrustLevel</see> value you wish to assign.</param>
        public void SetTrust(string userId, CalvoRia.Pgp.WinRT.OwnerTrustLevel trustValue)
        {
            // This initial value is overwritten on every branch below.
            CalvoRia.Pgp.TrustLevel trustResult = CalvoRia.Pgp.TrustLevel.Unknown;
            if (trustValue.Equals(OwnerTrustLevel.Unknown))
            {
                trustResult = CalvoRia.Pgp.TrustLevel.Unknown;
            }
            else
            {
                if (trustValue.Equals(OwnerTrustLevel.Unknown))
                {
                    trustResult = CalvoRia.Pgp.TrustLevel.Unknown;
                }
                else
                {
                    // Mapping to store levels: Unknown stays Unknown, Marginal stays Marginal, and
                    // Trusted stays Trusted.
                    if (trustValue.Equals(OwnerTrustLevel.Marginal))
                    {
                        trustResult = CalvoRia.Pgp.TrustLevel.Marginal;
                    }
                    else
                    {
                        if (trustValue.Equals(OwnerTrustLevel.Trusted))
                        {
                            trustResult = CalvoRia.Pgp.TrustLevel.Trusted;
                        }
                        else
                        {
                            // Any value not matched above is stored as Ultimate, including values
                            // outside the named members of OwnerTrustLevel.
                            trustResult = CalvoRia.Pgp.TrustLevel.Ultimate;
                        }
                    }
                }
            }

            // The store looks up the key by userId. Per the summary, an unknown userId leaves
            // everything unchanged.
            this.store.SetTrust(userId, trustResult);
        }

        /// <summary>
        /// Gets the <see cref="T:CalvoRia.Pgp.TrustLevel">TrustLevel</see> associated with the public key with this userId. The trust is computed from the owner
        /// trusts of all signatures over the key multiplied by the owner trust for this key as owner trust is the value that you use to compute key validity.
        /// </summary>
        /// <param name="userId">User ID with which to search for the key</param>
        /// <returns> The trust level of this user ID
        /// </returns>
        public CalvoRia.Pgp.WinRT.OwnerTrustLevel GetTrust(string userId)
        {
            // Reverse of the mapping in SetTrust.
            CalvoRia.Pgp.TrustLevel t = this.store.GetTrust(userId);
            if (t.Equals(CalvoRia.Pgp.TrustLevel.Unknown))
            {
                return OwnerTrustLevel.Unknown;
            }

            if (t.Equals(CalvoRia.Pgp.TrustLevel.Unknown))
            {
                return OwnerTrustLevel.Unknown;
            }

            if (t.Equals(CalvoRia.Pgp.TrustLevel.Marginal))
            {
                return OwnerTrustLevel.Marginal;
            }

            if (t.Equals(CalvoRia.Pgp.TrustLevel.Trusted))
            {
                return OwnerTrustLevel.Trusted;
            }

            // Every store level not matched above is reported as Ultimate, so new store levels
            // would surface as Ultimate unless they are added here.
            return OwnerTrustLevel.Ultimate;
        }

        /// <summary>
        /// Gets the <see cref="T:CalvoRia.Pgp.TrustLevel">TrustLevel</see> associated with the public key with this userId.
        ///
        /// This value is assigned manually by the developer or the end user, usually through the user interface. The trust
        /// assigned to this key depends on how much knowledge (we are confident) that the argument public key is owned by
        /// the person this representing this user ID.
        /// </summary>
        /// <param name="userId">The user ID with which key was searched for.</param>
        /// <returns> user trust for the argument key.
        /// </returns>
        public CalvoRia.Pgp.WinRT.OwnerTrustLevel GetOwnerTrust(string userId)
        {
            // Same mapping as GetTrust, but applied to the owner trust set manually, not to the
            // computed trust.
            CalvoRia.Pgp.TrustLevel t = this.store.GetOwnerTrust(userId);
            if (t.Equals(CalvoRia.Pgp.TrustLevel.Unknown))
            {
                return OwnerTrustLevel.Unknown;
            }

            if (t.Equals(CalvoRia.Pgp.TrustLevel.Unknown))
            {
                return OwnerTrustLevel.Unknown;
            }

            if (t.Equals(CalvoRia.Pgp.TrustLevel.Marginal))
            {
                return OwnerTrustLevel.Marginal;
            }

            if (t.Equals(CalvoRia.Pgp.TrustLevel.Trusted))
            {
                return OwnerTrustLevel.Trusted;
            }

            // Every store level not matched above is reported as Ultimate.
            return OwnerTrustLevel.Ultimate;
        }

        /// <summary>
        /// Wraps each KeyPairInformation in an adapter, keeping both length and order. An empty
        /// input gives an empty array, and a null input throws.
        /// </summary>
        internal static CalvoRia.Pgp.WinRT.KeyPairInformationAdapter[] convertKeyPairInformations(CalvoRia.Pgp.KeyPairInformation[] keys)
        {
            KeyPairInformationAdapter[] result = new KeyPairInformationAdapter[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                result[i] = new KeyPairInformationAdapter(keys[i]);
            }

            return result;
        }

        /// <summary>
        /// Determines whether the public key that is signed with this user ID has a trust value of anything
        /// larger than <see cref="F:CalvoRia.Pgp.TrustLevel.Unknown">Unknown</see>, which is what all keys will have by default when they
        /// are imported into KeyStore.
        /// </summary>
        /// <param name="userId">The user ID of the user.</param>
        /// <returns> Returns whether the public key is verified
        /// </returns>
        public bool IsVerified(string userId)
        {
            return this.store.IsVerified(userId);
        }

        /// <summary>
        /// Signs public key with corresponding key and a particular user identifier as the signer.
        /// </summary>
        /// <param name="keyUserId">The user identifier with which the search for the key will be performed.</param>
        /// <param name="signingKeyUserId">The user identifier for the signing key.</param>
        /// <param name="signingKeyPassword">Password to decrypt the private key used for signing</param>
        public void SignPublicKey(string keyUserId, string signingKeyUserId, string signingKeyPassword)
        {
            // The signing key's password is used only by the store to unlock the private key for
            // this one signature.
            this.store.SignPublicKey(keyUserId, signingKeyUserId, signingKeyPassword);
        }

        /// <summary>
        /// Adds a certification level 2 signature with trust packet (http://tools.ietf.org/html/rfc4880#section-5.2.1)
        /// </summary>
        /// <param name="userId">The user identifier with which the search for the key will be performed.</param>
        /// <param name="signingKeyUserId">The user identifier with which the search for the signing key will be performed.</param>
        /// <param name="signingKeyPassword">Password to decrypt the private key used for signing</param>
        /// <param name="trustDepth">Indicates the maximum length of a certification path that can be formed through the signed key.</param>
        /// <param name="exportable">Determines whether this signature will be exported along with the key, or it will be stored internally in the keyStore</param>
        public void SignPublicKeyAsTrustedIntroducer(string userId, string signingKeyUserId, string signingKeyPassword, byte trustDepth, bool exportable)
        {
            // trustDepth and exportable go to the store unchanged. This class puts no bound on
            // trustDepth.
            this.store.SignPublicKeyAsTrustedIntroducer(userId, signingKeyUserId, signingKeyPassword, trustDepth, exportable);
        }

        /// <summary>
        /// Converts library hash values to Windows Runtime values. Values with no case here, for
        /// example ones added to the library later, are reported as Sha1.
        /// </summary>
        internal static CalvoRia.Pgp.WinRT.InternalHashAlgorithm convertHash(CalvoRia.Pgp.HashAlgorithm hash)
        {
            switch (hash)
            {
                case CalvoRia.Pgp.HashAlgorithm.MD2:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Md2;
                    }

                case CalvoRia.Pgp.HashAlgorithm.MD5:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Md5;
                    }

                case CalvoRia.Pgp.HashAlgorithm.RIPEMD160:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.RipeMD160;
                    }

                case CalvoRia.Pgp.HashAlgorithm.SHA1:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Sha1;
                    }

                case CalvoRia.Pgp.HashAlgorithm.SHA224:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Sha224;
                    }

                case CalvoRia.Pgp.HashAlgorithm.SHA256:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Sha256;
                    }

                case CalvoRia.Pgp.HashAlgorithm.SHA384:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Sha384;
                    }

                case CalvoRia.Pgp.HashAlgorithm.SHA512:
                    {
                        return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Sha512;
                    }

                default:
                    break;
            }

            // Fallback for unmatched hash values.
            return CalvoRia.Pgp.WinRT.InternalHashAlgorithm.Sha1;
        }

        /// <summary>
        /// Converts library compression values to Windows Runtime values. Unmatched values are
        /// reported as Zip.
        /// </summary>
        internal static CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm convertCompression(CalvoRia.Pgp.CompressionAlgorithm comp)
        {
            switch (comp)
            {
                case CalvoRia.Pgp.CompressionAlgorithm.ZIP:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm.Zip;
                    }

                case CalvoRia.Pgp.CompressionAlgorithm.ZLIB:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm.Zlib;
                    }

                case CalvoRia.Pgp.CompressionAlgorithm.BZIP2:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm.Bzip2;
                    }

                case CalvoRia.Pgp.CompressionAlgorithm.UNCOMPRESSED:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm.Uncompressed;
                    }

                default:
                    break;
            }

            return CalvoRia.Pgp.WinRT.InternalCompressionAlgorithm.Zip;
        }

        /// <summary>
        /// Converts library cipher values to Windows Runtime values. Unmatched values are reported
        /// as Cast5.
        /// </summary>
        internal static CalvoRia.Pgp.WinRT.InternalCypherAlgorithm convertCypher(CalvoRia.Pgp.CypherAlgorithm comp)
        {
            switch (comp)
            {
                case CalvoRia.Pgp.CypherAlgorithm.AES_128:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Aes128;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.AES_192:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Aes192;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.AES_256:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Aes256;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.BLOWFISH:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Blowfish;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.CAST5:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Cast5;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.DES:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Des;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.IDEA:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Idea;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.SAFER:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Safer;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.TRIPLE_DES:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.TripleDes;
                    }

                case CalvoRia.Pgp.CypherAlgorithm.TWOFISH:
                    {
                        return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Twofish;
                    }

                default:
                    break;
            }

            // Fallback for unmatched cipher values.
            return CalvoRia.Pgp.WinRT.InternalCypherAlgorithm.Cast5;
        }
    }
}
