/*
 * Wraps a KeyStore so it can be opened, changed and exported through Windows Runtime async
 * operations. A store comes from either OpenFileAsync, which loads a StorageFile with a password,
 * or OpenInMemory, which has no backing file. Each instance subscribes its private Save handler to
 * the KeyStore's OnSave event, and Save rewrites the backing file under a semaphore unless the
 * instance is in memory. Most synchronous members forward straight to the KeyStore. The async
 * members wrap Task.Run in AsyncInfo.Run, check cancellation once before starting, and open
 * StorageFile streams for import or export. The static convert helpers map public algorithm enums
 * to the internal ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    public sealed class WinRTKeyStore : IKeyStoreRTClass
    {

        /// <summary>
        /// The wrapped store that every query, edit, import and export goes through; its OnSave
        /// event drives writes back to the backing file.
        /// </summary>
        private KeyStore store = new KeyStore();
		/// <summary>
		/// Backing file for a store opened with OpenFileAsync; it stays null for in-memory stores,
		/// which Save never writes.
		/// </summary>
		private StorageFile file;
		/// <summary>
		/// When true, Save returns at once, so changes live only as long as this object.
		/// </summary>
		private bool inMemory = false;
		/// <summary>
		/// A count of 1 lets only one Save at a time open and rewrite the file, so two quick OnSave
		/// events cannot interleave their writes.
		/// </summary>
		private readonly System.Threading.SemaphoreSlim saveLock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets ImportKeyStore read another instance's KeyStore directly without exposing it
        /// outside the assembly.
        /// </summary>
        internal KeyStore Storage { get { return store;} }

        /// <summary>
        /// Loads the keystore from the given file with the password, binds the file as the save
        /// target, and hooks up saving. Load failures surface through the returned operation.
        /// </summary>
        public static IAsyncOperation<WinRTKeyStore> OpenFileAsync(StorageFile keystoreFile, string keystorePassword) 
		{
            return AsyncInfo.Run<WinRTKeyStore>((cancellation) =>
            {
                return Task.Run(async () =>
                {
                    // Cancellation is checked only here, before any work; a cancelled call
                    // completes with null rather than faulting.
                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    WinRTKeyStore file = new WinRTKeyStore();
                    file.inMemory = false;

                    // The read stream is disposed before the handler is attached, so the file is
                    // no longer held open for reading when the first save opens it for writing.
                    using (Stream skeystream = await keystoreFile.OpenStreamForReadAsync())
                    {
                        file.store.LoadFromStream(skeystream, keystorePassword);
						// The file is recorded only after LoadFromStream returns, so a load that
						// throws leaves no half-built instance.
						file.file = keystoreFile;
                    }

                    // Attached last, once the store is loaded and file is set, so every Save
                    // raised through this instance has a file to write to.
                    file.store.OnSave += file.Save;
                    return file;
                });
            });
        }

		/// <summary>
		/// Forwards to KeyStore.Purge; whether this raises OnSave and rewrites the file depends on
		/// KeyStore.
		/// </summary>
		public void Purge() 
		{
			store.Purge ();
		}

        /// <summary>
        /// Builds an empty store with no file behind it. OnSave is still subscribed, but Save exits
        /// early because inMemory is true.
        /// </summary>
        public static WinRTKeyStore OpenInMemory()
        {
            WinRTKeyStore turnkeystore = new WinRTKeyStore();
			turnkeystore.inMemory = true;
            turnkeystore.store.OnSave += turnkeystore.Save;
            return turnkeystore;
        }

        /// <summary>
        /// Gets the Hex Ids of all the available keys in this store
        /// </summary>
        public string[] HexKeyIds { get { return store.HexKeyIds; } }

        /// <summary>
        /// Gets the value that indicates whether this store is kept only in memory
        /// </summary>
        public bool IsInMemory { get { return inMemory; } }

        /// <summary>
        /// Gets all the user ids in this store
        /// </summary>
        public string[] UserIds { get { return store.UserIds; } }
		
        /// <summary>
        /// Handler for KeyStore.OnSave. It is async void, so the raiser does not wait for the
        /// write, and errors cannot reach the caller. For that reason every exception is caught and
        /// written to debug output only.
        /// </summary>
        private async void Save(KeyStore store, EventArgs e)
        {
            if (inMemory)
                return;

			// Awaited before opening the file, so a second save waits here until the first has
			// released the lock in finally.
			await saveLock.WaitAsync();
			try
			{
			using (Stream sfile = await this.file.OpenStreamForWriteAsync())
			{
				// Opening for write does not shrink the file. If the old content was 2000 bytes
				// and the new content is 1500, then without this truncation 500 stale bytes would
				// remain after the new data.
				sfile.SetLength(0);
				store.SaveToStream(sfile);
			}
			}
			catch (Exception ex)
			{
				// A failed write is only logged, so the file may keep its old or partly written
				// content while the in-memory store already holds the change.
				System.Diagnostics.Debug.WriteLine(ex.Message);
			}
			finally
			{
				// Released in finally, so a failed write does not leave later saves blocked
				// forever.
				saveLock.Release();
			}
        }

        /// <summary>
        /// Tests a password against a keystore file without creating a WinRTKeyStore or keeping the
        /// file open. Cancellation before start yields false, the same result as a wrong password.
        /// </summary>
        public static IAsyncOperation<bool> CheckPasswordAsync(StorageFile keyStoreFile, string password) 
		{
            return AsyncInfo.Run<bool>((cancellation) =>
            {
				return Task.Run (async () => {
					if(cancellation.IsCancellationRequested)
						return false;

					using (Stream instream = await keyStoreFile.OpenStreamForReadAsync ())
					{
						// The stream is disposed after CheckPassword returns, whether it returns
						// true or false.
						return KeyStore.CheckPassword(instream, password);
					}
				});
			});
        }

        /// <summary>
        /// Gets the key Id for a given key Id hex value.
        /// </summary>
        /// <param name="keyIdHex">the hexadecimal value of the key id</param>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            return store.GetKeyIdForKeyIdHex(keyIdHex);
        }

        /// <summary>
        /// Gets the key Id for a given user id.
        /// </summary>
        /// <param name="userId">a user Id to look for</param>
        public long GetKeyIdForUserId(string userId)
        {
            return store.GetKeyIdForUserId(userId);
        }

        /// <summary>
        /// Adds a new user Id to an existing key
        /// </summary>
        public void AddUserId(long keyId, String privateKeyPassword, String newUserId)
        {
            store.AddUserId(keyId, privateKeyPassword, newUserId);
        }

        /// <summary>
        /// Deletes an already existing user Id
        /// </summary>
        public bool DeleteUserId(long keyId, String userId)
        {
            return store.DeleteUserId(keyId, userId);
        }

        /// <summary>
        /// Changes an existing user Id to a new user Id
        /// </summary>
        public bool ChangeUserId(long keyId, String privateKeyPassword, String oldUserId, String newUserId)
        {
            return store.ChangeUserId(keyId, privateKeyPassword, oldUserId, newUserId);
        }

        /// <summary>
        /// Changes the primary user Id for a given key
        /// </summary>
        public void ChangePrimaryUserId(long keyId, String privateKeyPassword, String newUserId)
        {
            store.ChangePrimaryUserId(keyId, privateKeyPassword, newUserId);
        }

        /// <summary>
        /// Checks if a key with a specific user Id exists in this store
        /// </summary>
        public bool ContainsKey(String userId)
        {
            return store.ContainsKey(userId);
        }

        /// <summary>
        /// Checks if a public key with a specific user Id exists in this store
        /// </summary>
        public bool ContainsPublicKey(String userId)
        {
            return store.ContainsPublicKey(userId);
        }

        /// <summary>
        /// Checks if a private key with a specific user Id exists in this store
        /// </summary>
        public bool ContainsPrivateKey(String userId)
        {
            return store.ContainsPrivateKey(userId);
        }

        /// <summary>
        /// Deletes a key pair with a given user ID
        /// </summary>
        public bool DeleteKeyPair(String userId)
        {
            return store.DeleteKeyPair(userId);
        }

        /// <summary>
        /// Forwards to the KeyStore; the returned flag is whatever KeyStore reports for the
        /// deletion.
        /// </summary>
        public bool DeletePrivateKey(String userId)
        {
            return store.DeletePrivateKey(userId);
        }

        /// <summary>
        /// Forwards to the KeyStore; the returned flag is whatever KeyStore reports for the
        /// deletion.
        /// </summary>
        public bool DeletePublicKey(String userId)
        {
            return store.DeletePublicKey(userId);
        }


        /// <summary>
        /// Writes the key ring for userId to toFile, as ASCII armor when asciiArmor is true.
        /// Cancellation before start completes the action without touching the file.
        /// </summary>
        public IAsyncAction ExportKeyRingAsync(StorageFile toFile, String userId, Boolean asciiArmor)
        {
            return AsyncInfo.Run((cancellation) =>
            {
                return Task.Run(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    using (Stream outstream = await toFile.OpenStreamForWriteAsync())
                    {
                        // Truncates first so that a shorter export does not leave trailing bytes
                        // from an earlier, longer file.
                        outstream.SetLength(0);
                        store.ExportKeyRing(outstream, userId, asciiArmor);
                    }
                });
            });
        }

        /// <summary>
        /// Same flow as ExportKeyRingAsync but writes only the private key for userId.
        /// </summary>
        public IAsyncAction ExportPrivateKeyAsync(StorageFile toFile, String userId, Boolean asciiArmor)
        {
            return AsyncInfo.Run((cancellation) =>
            {
                return Task.Run(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    using (Stream outstream = await toFile.OpenStreamForWriteAsync())
                    {
                        // Truncated for the same reason as the key ring export.
                        outstream.SetLength(0);
                        store.ExportPrivateKey(outstream, userId, asciiArmor);
                    }
                });
            });
        }

        /// <summary>
        /// Same flow as ExportKeyRingAsync but writes only the public key for userId.
        /// </summary>
        public IAsyncAction ExportPublicKeyAsync(StorageFile toFile, String userId, Boolean asciiArmor)
        {
            return AsyncInfo.Run((cancellation) =>
            {
                return Task.Run(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    using (Stream outstream = await toFile.OpenStreamForWriteAsync())
                    {
                        // Truncated for the same reason as the key ring export.
                        outstream.SetLength(0);
                        store.ExportPublicKey(outstream, userId, asciiArmor);
                    }
                });
            });
        }

        /// <summary>
        /// Maps the public hash enum to the internal one value by value, for example SHA256 to
        /// Sha256.
        /// </summary>
        internal static InternalHashAlgorithm convertHash(CalvoRia.Pgp.HashAlgorithm hash)
        {
            switch (hash)
            {
                case Pgp.HashAlgorithm.MD2:
                    return InternalHashAlgorithm.Md2;
                case Pgp.HashAlgorithm.MD5:
                    return InternalHashAlgorithm.Md5;
                case Pgp.HashAlgorithm.RipeMD160:
                    return InternalHashAlgorithm.RipeMD160;
                case Pgp.HashAlgorithm.SHA1:
                    return InternalHashAlgorithm.Sha1;
                case Pgp.HashAlgorithm.SHA224:
                    return InternalHashAlgorithm.Sha224;
                case Pgp.HashAlgorithm.SHA256:
                    return InternalHashAlgorithm.Sha256;
                case Pgp.HashAlgorithm.SHA384:
                    return InternalHashAlgorithm.Sha384;
                case Pgp.HashAlgorithm.SHA512:
                    return InternalHashAlgorithm.Sha512;
                // Any value not listed falls back to Sha1 instead of throwing.
                default:
                    return InternalHashAlgorithm.Sha1;
            }
        }

        /// <summary>
        /// Maps the public compression enum to the internal one.
        /// </summary>
        internal static InternalCompressionAlgorithm convertCompression(CalvoRia.Pgp.CompressionAlgorithm comp)
        {
            switch (comp)
            {
                case Pgp.CompressionAlgorithm.BZIP2:
                    return InternalCompressionAlgorithm.Bzip2;
                case Pgp.CompressionAlgorithm.UNCOMPRESSED:
                    return InternalCompressionAlgorithm.Uncompressed;
                case Pgp.CompressionAlgorithm.ZIP:
                    return InternalCompressionAlgorithm.Zip;
                case Pgp.CompressionAlgorithm.ZLIB:
                    return InternalCompressionAlgorithm.Zlib;
            }

            // Reached for any value not matched above, so an unknown value becomes Zip.
            return InternalCompressionAlgorithm.Zip;
        }

        /// <summary>
        /// Maps the public cipher enum to the internal one.
        /// </summary>
        internal static InternalCypherAlgorithm convertCypher(CalvoRia.Pgp.CypherAlgorithm comp)
        {
            switch (comp)
            {
                case Pgp.CypherAlgorithm.AES_128:
                    return InternalCypherAlgorithm.Aes128;
                case Pgp.CypherAlgorithm.AES_192:
                    return InternalCypherAlgorithm.Aes192;
                case Pgp.CypherAlgorithm.AES_256:
                    return InternalCypherAlgorithm.Aes256;
                case Pgp.CypherAlgorithm.BLOWFISH:
                    return InternalCypherAlgorithm.Blowfish;
                case Pgp.CypherAlgorithm.CAST5:
                    return InternalCypherAlgorithm.Cast5;
                case Pgp.CypherAlgorithm.DES:
                    return InternalCypherAlgorithm.Des;
                case Pgp.CypherAlgorithm.IDEA:
                    return InternalCypherAlgorithm.Idea;
                case Pgp.CypherAlgorithm.SAFER:
                    return InternalCypherAlgorithm.Safer;
                case Pgp.CypherAlgorithm.TRIPLE_DES:
                    return InternalCypherAlgorithm.TripleDes;
                case Pgp.CypherAlgorithm.TWOFISH:
                    return InternalCypherAlgorithm.Twofish;
                default:
                    // Any value not listed falls back to Cast5.
                    return InternalCypherAlgorithm.Cast5;
            }
        }

        /// <summary>
        /// Wraps each KeyPairInformation in the same position of a new array. An empty input gives
        /// an empty array, and a null input throws on keys.Length.
        /// </summary>
        internal static KeyPairInformationWrapper[] convertKeyPairInformations(KeyPairInformation[] keys)
        {
            KeyPairInformationWrapper[] res = new KeyPairInformationWrapper[keys.Length];

            for (int i = 0; i < keys.Length; i++)
            {
                res[i] = new KeyPairInformationWrapper(keys[i]);
            }

            return res;
        }

        /// <summary>
        /// Overload with an expiry. The internal enum arrays are converted to CalvoRia.Pgp enums
        /// element by element, keeping their order, and passed to KeyStore.GenerateKeyPair.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateKeyPairAsync(int keySize, String userId, PublicKeyAlgorithm keyAlgorithm, String password, [ReadOnlyArray] InternalCompressionAlgorithm[] compressionTypes, [ReadOnlyArray] InternalHashAlgorithm[] hashingAlgorithmTypes, [ReadOnlyArray] InternalCypherAlgorithm[] cipherTypes, DateTimeOffset validToDate)
        {
            return AsyncInfo.Run<KeyPairInformationWrapper>((cancellation) =>
            {
                return Task.Run(() =>
                {
                    // Cancellation is checked only before generation starts; once GenerateKeyPair
                    // runs it is not interrupted, and a cancelled call yields null.
                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    // The converted arrays have the same length as the inputs, so an empty
                    // preference array passes through as an empty array.
                    var nativeCompressionTypes = new CalvoRia.Pgp.CompressionAlgorithm[compressionTypes.Length];
                    var nativeHashingAlgorithmTypes = new CalvoRia.Pgp.HashAlgorithm[hashingAlgorithmTypes.Length];
                    var nativeCypherTypes = new CalvoRia.Pgp.CypherAlgorithm[cipherTypes.Length];

                    for (int i = 0; i < compressionTypes.Length;i++)
                    {
                        nativeCompressionTypes[i] = PgpOperations.convertCompression(compressionTypes[i]);
                    }

                    for (int i = 0; i < hashingAlgorithmTypes.Length; i++)
                    {
                        nativeHashingAlgorithmTypes[i] = PgpOperations.convertHash(hashingAlgorithmTypes[i]);
                    }

                    for (int i = 0; i < cipherTypes.Length; i++)
                    {
                        nativeCypherTypes[i] = PgpOperations.convertCypher(cipherTypes[i]);
                    }

                    // validToDate.Date keeps only the calendar date, so the time of day and offset
                    // are dropped before the value reaches GenerateKeyPair.
                    return new KeyPairInformationWrapper(store.GenerateKeyPair(keySize, userId, PgpOperations.convertKeyAlgorithm(keyAlgorithm), password, nativeCompressionTypes,
                        nativeHashingAlgorithmTypes, nativeCypherTypes, validToDate.Date));
                });
            });
        }

        /// <summary>
        /// Derives keySize from the curve (P256 gives 256, P384 gives 384, P521 gives 521) and uses
        /// fixed default preference lists with no expiry.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateEccKeyPairAsync(EllipticCurveKind ecCurve, String userId, String password)
        {
            int keySize;
            if (ecCurve == EllipticCurveKind.P256)
            {
                keySize = 256;
            }
            else if (ecCurve == EllipticCurveKind.P384)
            {
                keySize = 384;
            }
            else if (ecCurve == EllipticCurveKind.P521)
            {
                keySize = 521;
            }
            else
            {
                // Thrown synchronously when the curve is none of the three, before any async
                // operation is created, so the caller sees the exception directly rather than
                // through the operation.
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "ecCurve");
            }

            // Default preference lists in the order they are passed on. Compression is Zip, Zlib,
            // Bzip2 then Uncompressed. Hashes start at Sha256, ciphers at Aes128.
            var compressionTypes = new InternalCompressionAlgorithm[] { InternalCompressionAlgorithm.Zip, InternalCompressionAlgorithm.Zlib, InternalCompressionAlgorithm.Bzip2, InternalCompressionAlgorithm.Uncompressed };
            var hashingAlgorithmTypes = new InternalHashAlgorithm[] { InternalHashAlgorithm.Sha256, InternalHashAlgorithm.Sha384, InternalHashAlgorithm.Sha512, InternalHashAlgorithm.Sha1, InternalHashAlgorithm.RipeMD160, InternalHashAlgorithm.Md5 };
            var cipherTypes = new InternalCypherAlgorithm[] { InternalCypherAlgorithm.Aes128, InternalCypherAlgorithm.Aes192, InternalCypherAlgorithm.Aes256, InternalCypherAlgorithm.Cast5, InternalCypherAlgorithm.TripleDes, InternalCypherAlgorithm.Twofish };

            // Goes to the overload without a validToDate, so the key gets no expiry from this
            // call.
            return GenerateKeyPairAsync(keySize, userId, PublicKeyAlgorithm.Ec, password, compressionTypes, hashingAlgorithmTypes, cipherTypes);
        }

        /// <summary>
        /// Same curve-to-size rule as the previous overload, but uses the caller's preference
        /// arrays and sets no expiry.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateEccKeyPairAsync(EllipticCurveKind ecCurve, String userId, String password, [ReadOnlyArray] InternalCompressionAlgorithm[] compressionTypes, [ReadOnlyArray] InternalHashAlgorithm[] hashingAlgorithmTypes, [ReadOnlyArray] InternalCypherAlgorithm[] cipherTypes)
        {
            int keySize;
            if (ecCurve == EllipticCurveKind.P256)
            {
                keySize = 256;
            }
            else if (ecCurve == EllipticCurveKind.P384)
            {
                keySize = 384;
            }
            else if (ecCurve == EllipticCurveKind.P521)
            {
                keySize = 521;
            }
            else
            {
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "ecCurve");
            }

            return GenerateKeyPairAsync(keySize, userId, PublicKeyAlgorithm.Ec, password, compressionTypes, hashingAlgorithmTypes, cipherTypes);
        }

        /// <summary>
        /// Same curve-to-size rule, with caller preferences and an expiry.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateEccKeyPairAsync(EllipticCurveKind ecCurve, String userId, String password, [ReadOnlyArray] InternalCompressionAlgorithm[] compressionTypes, [ReadOnlyArray] InternalHashAlgorithm[] hashingAlgorithmTypes, [ReadOnlyArray] InternalCypherAlgorithm[] cipherTypes, DateTimeOffset validToDate)
        {
            int keySize;
            if (ecCurve == EllipticCurveKind.P256)
            {
                keySize = 256;
            }
            else if (ecCurve == EllipticCurveKind.P384)
            {
                keySize = 384;
            }
            else if (ecCurve == EllipticCurveKind.P521)
            {
                keySize = 521;
            }
            else
            {
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "ecCurve");
            }

            // validToDate.Date is a DateTime and converts back to a DateTimeOffset for the call,
            // and that overload takes .Date again, so only the date part survives.
            return GenerateKeyPairAsync(keySize, userId, PublicKeyAlgorithm.Ec, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, validToDate.Date);
        }

        /// <summary>
        /// Elgamal key of the given size with the same fixed default preference lists as the ECC
        /// and RSA helpers, and no expiry.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateElgamaKeyPairAsync(int keySize, String userId, String password)
        {
            var compressionTypes = new InternalCompressionAlgorithm[] { InternalCompressionAlgorithm.Zip, InternalCompressionAlgorithm.Zlib, InternalCompressionAlgorithm.Bzip2, InternalCompressionAlgorithm.Uncompressed };
            var hashingAlgorithmTypes = new InternalHashAlgorithm[] { InternalHashAlgorithm.Sha256, InternalHashAlgorithm.Sha384, InternalHashAlgorithm.Sha512, InternalHashAlgorithm.Sha1, InternalHashAlgorithm.RipeMD160, InternalHashAlgorithm.Md5 };
            var cipherTypes = new InternalCypherAlgorithm[] { InternalCypherAlgorithm.Aes128, InternalCypherAlgorithm.Aes192, InternalCypherAlgorithm.Aes256, InternalCypherAlgorithm.Cast5, InternalCypherAlgorithm.TripleDes, InternalCypherAlgorithm.Twofish };

            return GenerateKeyPairAsync(keySize, userId, PublicKeyAlgorithm.Elgamal, password, compressionTypes, hashingAlgorithmTypes, cipherTypes);
        }

        /// <summary>
        /// RSA key of the given size with the fixed default preference lists and no expiry.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateRsaKeyPairAsync(int keySize, String userId, String password)
        {
            var compressionTypes = new InternalCompressionAlgorithm[] { InternalCompressionAlgorithm.Zip, InternalCompressionAlgorithm.Zlib, InternalCompressionAlgorithm.Bzip2, InternalCompressionAlgorithm.Uncompressed };
            var hashingAlgorithmTypes = new InternalHashAlgorithm[] { InternalHashAlgorithm.Sha256, InternalHashAlgorithm.Sha384, InternalHashAlgorithm.Sha512, InternalHashAlgorithm.Sha1, InternalHashAlgorithm.RipeMD160, InternalHashAlgorithm.Md5 };
            var cipherTypes = new InternalCypherAlgorithm[] { InternalCypherAlgorithm.Aes128, InternalCypherAlgorithm.Aes192, InternalCypherAlgorithm.Aes256, InternalCypherAlgorithm.Cast5, InternalCypherAlgorithm.TripleDes, InternalCypherAlgorithm.Twofish };

            return GenerateKeyPairAsync(keySize, userId, PublicKeyAlgorithm.Rsa, password, compressionTypes, hashingAlgorithmTypes, cipherTypes);
        }

        /// <summary>
        /// Overload without an expiry. It converts the preference arrays the same way as the dated
        /// overload but calls the GenerateKeyPair form that takes no date.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> GenerateKeyPairAsync(int keySize, String userId, PublicKeyAlgorithm keyAlgorithm, String password, [ReadOnlyArray] InternalCompressionAlgorithm[] compressionTypes, [ReadOnlyArray] InternalHashAlgorithm[] hashingAlgorithmTypes, [ReadOnlyArray] InternalCypherAlgorithm[] cipherTypes)
        {
            return AsyncInfo.Run<KeyPairInformationWrapper>((cancellation) =>
            {
                return Task.Run(() =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    var nativeCompressionTypes = new CalvoRia.Pgp.CompressionAlgorithm[compressionTypes.Length];
                    var nativeHashingAlgorithmTypes = new CalvoRia.Pgp.HashAlgorithm[hashingAlgorithmTypes.Length];
                    var nativeCypherTypes = new CalvoRia.Pgp.CypherAlgorithm[cipherTypes.Length];

                    for (int i = 0; i < compressionTypes.Length; i++)
                    {
                        nativeCompressionTypes[i] = PgpOperations.convertCompression(compressionTypes[i]);
                    }

                    for (int i = 0; i < hashingAlgorithmTypes.Length; i++)
                    {
                        nativeHashingAlgorithmTypes[i] = PgpOperations.convertHash(hashingAlgorithmTypes[i]);
                    }

                    for (int i = 0; i < cipherTypes.Length; i++)
                    {
                        nativeCypherTypes[i] = PgpOperations.convertCypher(cipherTypes[i]);
                    }

                    return new KeyPairInformationWrapper(store.GenerateKeyPair(keySize, userId, PgpOperations.convertKeyAlgorithm(keyAlgorithm), password, nativeCompressionTypes,
                        nativeHashingAlgorithmTypes, nativeCypherTypes));
                });
            });
        }

        /// <summary>
        /// Reads every key in the file into the store and returns one wrapper per imported key, in
        /// the order ImportKeyRing returns them.
        /// </summary>
        public IAsyncOperation<IList<KeyPairInformationWrapper>> ImportKeyRingAsync(StorageFile file)
        {
            return AsyncInfo.Run<IList<KeyPairInformationWrapper>>((cancellation) =>
            {
                return Task.Run<IList<KeyPairInformationWrapper>>(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        // Cancellation yields an empty list here rather than null, so callers can
                        // always iterate the result.
                        return new KeyPairInformationWrapper[0];
                    }

                    using (Stream instream = await file.OpenStreamForReadAsync())
                    {
                        return convertKeyPairInformations(store.ImportKeyRing(instream));
                    }
                });
            });
        }

        /// <summary>
        /// Imports one private key from the file and returns its wrapped information; cancellation
        /// before start yields null.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> ImportPrivateKeyAsync(StorageFile file)
        {
            return AsyncInfo.Run<KeyPairInformationWrapper>((cancellation) =>
            {
                return Task.Run(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    using (Stream instream = await file.OpenStreamForReadAsync())
                    {
                        return new KeyPairInformationWrapper(store.ImportPrivateKey(instream));
                    }
                });
            });
        }

        /// <summary>
        /// Imports one public key from the file and returns its wrapped information; cancellation
        /// before start yields null.
        /// </summary>
        public IAsyncOperation<KeyPairInformationWrapper> ImportPublicKeyAsync(StorageFile file)
        {
            return AsyncInfo.Run<KeyPairInformationWrapper>((cancellation) =>
            {
                return Task.Run(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    using (Stream instream = await file.OpenStreamForReadAsync())
                    {
                        return new KeyPairInformationWrapper(store.ImportPublicKey(instream));
                    }
                });
            });
        }


        /// <summary>
        /// Forwards the trust query for userId to the KeyStore.
        /// </summary>
        public bool IsTrusted(string userId)
        {
            return store.IsTrusted(userId);
        }


        /// <summary>
        /// Copies keys from another WinRTKeyStore into this one through its internal KeyStore. No
        /// file is opened, so this work runs synchronously inside Task.Run.
        /// </summary>
        public IAsyncOperation<IList<KeyPairInformationWrapper>> ImportKeyStore(WinRTKeyStore keyStore)
        {
            return AsyncInfo.Run<IList<KeyPairInformationWrapper>>((cancellation) =>
            {
                return Task.Run<IList<KeyPairInformationWrapper>>(() =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        // As with ImportKeyRingAsync, cancellation gives an empty list rather than
                        // null.
                        return new KeyPairInformationWrapper[0];
                    }

                    // The result lists the KeyPairInformation entries that ImportKeyStore returns,
                    // wrapped one for one.
                    return convertKeyPairInformations(store.ImportKeyStore(keyStore.Storage));
                });
            });
        }
    }
}
