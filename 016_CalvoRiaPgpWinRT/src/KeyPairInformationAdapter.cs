using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace CalvoRia.Pgp.WinRT
{
    /// <summary>
    /// A WinRT wrapper that contains the key pair information.
    /// </summary>
    public sealed class KeyPairInformationAdapter : IKeyPairInformationRTClass
    {
        /// <summary>
        /// The key info that is the real holder of the information. 
        /// </summary>
        private KeyPairInformation key;

        /// <summary>
        /// The array holds the preferred compression method id
        /// </summary>
        private InternalCompressionAlgorithm[] compressions;

        /// <summary>
        /// The array holds the preferred cipher id
        /// </summary>
        private InternalCypherAlgorithm[] ciphers;

        /// <summary>
        /// The array holds the preferred hash id
        /// </summary>
        private InternalHashAlgorithm[] hashes;

        /// <summary>
        /// The array contains the subkeys of this key pair information
        /// </summary>
        private SubKeyInfo[] subKeys; 

        /// <summary>
        /// Internal constructor. 
        /// </summary>
        /// <param name="keypair">The key pair information.</param>
        internal KeyPairInformationAdapter(KeyPairInformation keypair)
        {
            // The key is kept for the pass-through members below, which read it live on every
            // access. The preferred algorithms and subkeys are instead converted once here, so
            // later changes to those lists in the key do not show up in this adapter.
            key = keypair;

            // convert supported compressions
            compressions = new InternalCompressionAlgorithm[key.PreferredCompressions.Length];
            // Each converted array has exactly the length of its source array and keeps its order.
            // An empty source gives an empty array, never null. Index i of compressions always
            // matches index i of key.PreferredCompressions.
            for (int i = 0; i < key.PreferredCompressions.Length; i++)
            {
                compressions[i] = KeyStoreRT2.convertCompression(key.PreferredCompressions[i]);
            }

            // convert supported hashes
            hashes = new InternalHashAlgorithm[key.PreferredHashes.Length];
            for (int i = 0; i < key.PreferredHashes.Length; i++)
            {
                hashes[i] = KeyStoreRT2.convertHash(key.PreferredHashes[i]);
            }

            // convert supported ciphers
            ciphers = new InternalCypherAlgorithm[key.PreferredCyphers.Length];
            for (int i = 0; i < key.PreferredCyphers.Length; i++)
            {
                ciphers[i] = KeyStoreRT2.convertCypher(key.PreferredCyphers[i]);
            }

            // convert subkeys
            subKeys = new SubKeyInfo[key.PublicSubKeys.Length];
            // Each public subkey gets its own SubKeyInfo wrapper. A key with no subkeys gives a
            // zero-length SubKeys array.
            for (int i = 0; i < key.PublicSubKeys.Length; i++)
            {
                subKeys[i] = new SubKeyInfo(key.PublicSubKeys[i]);
            }
        }
        
        /// <summary>
        /// Sub keys that are acompanied by the key pair information. 
        /// </summary>
        public SubKeyInfo[] SubKeys 
        {
            get
            {
                // This returns the same array instance on every call, so a caller that changes an
                // element changes what every later caller sees. The same holds for the three
                // preferred-algorithm arrays.
                return this.subKeys;
            }
        }
        
        
        /// <summary>
        /// Preferred from the key pair.
        /// </summary>
        public InternalCompressionAlgorithm[] PreferredCompressions 
        {
            get
            {
                return this.compressions;
            }
        }

        /// <summary>
        /// Preferred ciphers 
        /// </summary>
        public InternalCypherAlgorithm[] PreferredCyphers
        {
            get
            {
                return this.ciphers;
            }
        }

        /// <summary>
        /// Preferred hashes. 
        /// </summary>
        public InternalHashAlgorithm[] PreferredHashes 
        {
            get
            {
                return this.hashes;
            }
        }

        /// <summary>
        /// Key ids that signed the keys
        /// </summary>
        public long[] SignedWithKeyIds 
        {
            get
            {
                // Unlike the converted arrays above, this array comes straight from the wrapped
                // key on every access, as do UserIds and the scalar members.
                return this.key.SignedWithKeyIds;
            }
        }

        /// <summary>
        /// The key id
        /// </summary>
        public long KeyId
        {
            get
            {
                return this.key.KeyId;
            }
        }

        /// <summary>
        /// Hex presentation of the key id.
        /// </summary>
        public string KeyIdHex 
        {
            get
            {
                return this.key.KeyIdHex;
            }
        }

        /// <summary>
        /// Fingerprint of the key. 
        /// </summary>
        public string Fingerprint 
        {
            get
            {
                return this.key.Fingerprint;
            }
        }

        /// <summary>
        /// User ids that are accompanied by the key pair
        /// </summary>
        public string[] UserIds
        {
            get
            {
                return this.key.UserIds;
            }
        }

        /// <summary>
        /// The real user id
        /// </summary>
        public string UserId
        {
            get
            {
                return this.key.UserId;
            }
        }
        
        /// <summary>
        /// Key size
        /// </summary>
        public int KeySize
        {
            get
            {
                return this.key.KeySize;
            }
        }

        /// <summary>
        /// Keys algorithm.
        /// </summary>
        public string Algorithm
        {
            get
            {
                return this.key.Algorithm;
            }
        }

        /// <summary>
        /// Time when the key was created.
        /// </summary>
        public System.DateTimeOffset CreationTime 
        {
            get
            {
                return this.key.CreationTime;
            }
        }

        /// <summary>
        /// The key validity in days
        /// </summary>
        public int ValidDays 
        {
            get
            {
                return this.key.ValidDays;
            }
        }

        /// <summary>
        /// Key is legacy implementation (RSA encrypt/sign)
        /// </summary>
        public bool IsLegacyRSAKey
        {
            get
            {
                return this.key.IsLegacyRSAKey;
            }
        }

        /// <summary>
        /// Exporting the public key asynchronously
        /// </summary>
        /// <param name="file">The file to export. </param>
        /// <param name="asciiArmored">Export in asciiArmored format</param>
        /// <returns>Async action to complete.</returns>
        public IAsyncAction ExportPublicKeyAsync(StorageFile file, bool asciiArmored)
        {
            // AsyncInfo.Run turns the task into a WinRT IAsyncAction. The cancellation token is
            // never passed on, so cancelling the action does not stop an export already running.
            // Task.Run moves the synchronous ExportPublicKey call off the caller's thread, so a UI
            // thread is not blocked while the key is written.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((cancelationToken) =>
                Task.Run(async () =>
                {
                    // The using block disposes the stream even when the export throws, so the file
                    // handle is always released and written bytes are flushed on success.
                    using (Stream fileStream = await file.OpenStreamForWriteAsync())
                    {
                        fileStream.SetLength(0);
                        this.key.ExportPublicKey(fileStream, asciiArmored);
                    }
                }));
        }

        /// <summary>
        /// Exports the private key.
        /// </summary>
        /// <param name="file">The file to export. </param>
        /// <param name="asciiArmored">Export in asciiArmored format</param>
        /// <returns>Async action to complete.</returns>
        public IAsyncAction ExportPrivateKey(StorageFile file, bool asciiArmored)
        {
            // This is wrapped the same way as ExportPublicKeyAsync. The token is ignored here too,
            // and the work runs on a pool thread even though the name has no Async suffix.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((cancelationToken) =>
                Task.Run(async () =>
                {
                    // The stream is disposed on both success and failure, as in the public export.
                    using (Stream fileStream = await file.OpenStreamForWriteAsync())
                    {
                        fileStream.SetLength(0);
                        this.key.ExportPrivateKey(fileStream, asciiArmored);
                    }
                }));
        }

        /// <summary>
        /// Checks the password
        /// </summary>
        /// <param name="password">the password to check</param>
        /// <returns>true if it is correct password, false otherwise</returns>
        public bool CheckPassword(string password)
        {
            // The password check is delegated unchanged, so its result for null or empty input is
            // whatever the wrapped key returns.
            return this.key.CheckPassword(password);
        }

        /// <summary>
        /// Indicates if the key is expired
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return this.key.IsExpired;
            }
        }

        /// <summary>
        /// Indicates if the key will be expired on a given day
        /// </summary>
        /// <param name="date">specific day</param>
        /// <returns>true if it will be expired, false otherwise</returns>
        public bool IsExpiredOnDate(System.DateTimeOffset date)
        {
            // The clock time is passed through as given, with no conversion to local or universal
            // time here.
            return this.key.IsExpiredOnDate(date.DateTime);
        }

        /// <summary>
        /// Indicates if the key has private sub key. 
        /// </summary>
        public bool HasPrivateKey 
        {
            get
            {
                return this.key.HasPrivateKey;
            }
        }
    }
}
