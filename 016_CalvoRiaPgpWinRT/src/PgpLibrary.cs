/*
 * Exposes a PGP engine to Windows Runtime callers by wrapping one PGPLib instance in a class that
 * a Windows Runtime component can export. Property setters push each option into that instance and
 * keep a copy for the getter, so later encrypt, sign and decrypt jobs run against the configured
 * engine. Each job method checks its required arguments at once. It then returns an IAsyncAction
 * or IAsyncOperation built by AsyncInfo.Run around a Task.Run that calls the synchronous engine
 * method on a thread-pool thread. File jobs hand StorageFile.Path strings to the engine, stream
 * jobs wrap Windows Runtime streams as .NET streams, and key-ring jobs pass keyStore.Storage,
 * usually with a user id.
 */
using CalvoRia.Pgp;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;


namespace CalvoRia.Pgp.WinRT
{
    public sealed partial class PgpLibrary : IPGPLibRTClass
    {
        /// <summary>
        /// The single engine instance that every property and job in the class reads and writes. It
        /// is created once in the constructor and never replaced, so all jobs, including ones
        /// running at the same time on thread-pool threads, share it.
        /// </summary>
        private PGPLib pgp;

        /// <summary>
        /// Set through IntegrityProtectArchives and passed to `pgp` by the jobs that take an
        /// integrity-check flag.
        /// </summary>
        private bool withIntegrityCheck;

        /// <summary>
        /// Cached value returned by the Compression getter. It starts at Zip, and pgp receives a
        /// compression setting only when the Compression setter runs.
        /// </summary>
        private InternalCompressionAlgorithm compression = InternalCompressionAlgorithm.Zip;

        /// <summary>
        /// Cached value returned by the Cypher getter. It starts at Cast5, and pgp receives a
        /// cipher setting only when the Cypher setter runs.
        /// </summary>
        private InternalCypherAlgorithm cypher = InternalCypherAlgorithm.Cast5;

        /// <summary>
        /// Cached value for the Hash getter, starting at the enum's default value until the setter
        /// runs. The clear-sign jobs pass a hash chosen per call rather than reading this field.
        /// </summary>
        private InternalHashAlgorithm hash;

        /// <summary>
        /// Cached value for the ContentType getter, starting at the enum's default value. It holds
        /// the caller's enum, not the converted value stored on pgp.
        /// </summary>
        private InternalContentDataType contentType;

        /// <summary>
        /// Cached header text for the AsciiVersionHeader getter. The constructor replaces this
        /// initial empty string with the engine's own value, so the getter reports the engine's
        /// header before any set.
        /// </summary>
        private string asciiVersionHeader = String.Empty;

        /// <summary>
        /// Cached flags for the UseExpiredKeys and UseRevokedKeys getters. Both start false and
        /// reach pgp only through their setters.
        /// </summary>
        private bool useExpiredKeys;
        private bool useRevokedKeys;

        public PgpLibrary()
        {
            // Must happen before anything else, because every property setter and job dereferences
            // pgp without a null check, and the next line already reads from it.
            pgp = new PGPLib();

            // Copies the engine's current header so the getter and the engine agree from
            // construction onward.
            this.asciiVersionHeader = this.pgp.AsciiVersionHeader;
        }

        /// <summary>
        /// Write-through option: the setter assigns pgp first and the cache second. If the engine's
        /// setter throws, the cached value stays as it was, and the getter never disagrees with a
        /// value pgp rejected.
        /// </summary>
        public bool UseExpiredKeys
        {
            get
            {
                return this.useExpiredKeys;
            }
            set
            {
                this.pgp.UseExpiredKeys = value;
                this.useExpiredKeys = value;
            }
        }

        /// <summary>
        /// Same write-through pattern as UseExpiredKeys, applied to revoked keys: engine first,
        /// then the cache read by the getter.
        /// </summary>
        public bool UseRevokedKeys
        {
            get
            {
                return this.useRevokedKeys;
            }
            set
            {
                this.pgp.UseRevokedKeys = value;
                this.useRevokedKeys = value;
            }
        }

        /// <summary>
        /// The setter forwards the text to pgp as given, null or empty included, and then caches
        /// it. The getter returns the cache rather than asking the engine again.
        /// </summary>
        public string AsciiVersionHeader
        {
            get
            {
                return asciiVersionHeader;
            }
            set
            {
                this.pgp.AsciiVersionHeader = value;
                this.asciiVersionHeader = value;
            }
        }

        /// <summary>
        /// The setter translates the Windows Runtime enum with convertContentType before assigning
        /// it to pgp. The cache keeps the untranslated value the caller passed, which is what the
        /// getter hands back.
        /// </summary>
        public InternalContentDataType ContentType
        {
            get
            {
                return this.contentType;
            }
            set
            {
                this.pgp.ContentType = convertContentType(value);
                this.contentType = value;
            }
        }

        /// <summary>
        /// The value stored on pgp is convertHash's result, while the getter returns the caller's
        /// original enum. A conversion that throws leaves the cache unchanged because the
        /// assignment to pgp comes first.
        /// </summary>
        public InternalHashAlgorithm Hash
        {
            get
            {
                return this.hash;
            }
            set
            {
                this.pgp.Hash = convertHash(value);
                this.hash = value;
            }
        }

        /// <summary>
        /// Converted with convertCompression before reaching pgp. Until this setter runs, the
        /// getter reports the field's Zip initializer.
        /// </summary>
        public InternalCompressionAlgorithm Compression
        {
            get
            {
                return this.compression;
            }
            set
            {
                this.pgp.Compression = convertCompression(value);
                this.compression = value;                          
            }
        }

        /// <summary>
        /// Converted with convertCypher before reaching pgp. Until this setter runs, the getter
        /// reports the field's Cast5 initializer.
        /// </summary>
        public InternalCypherAlgorithm Cypher
        {
            get
            {
                return this.cypher;
            }
            set
            {
                this.pgp.Cypher = convertCypher(value);
                this.cypher = value;              
            }
        }

        /// <summary>
        /// Unlike the other options, this setter only updates the field and never touches pgp. The
        /// flag reaches the engine as an argument in the key-ring EncryptFileAsync and in the
        /// EncryptFilePBEAsync overload that takes a public key file. The password-only
        /// EncryptFilePBEAsync does not pass it.
        /// </summary>
        public bool IntegrityProtectArchives
        {
            get
            {
                return withIntegrityCheck;
            }
            set
            {
                withIntegrityCheck = value;
            }
        }


        // Encrypt a file using public key - async
        public IAsyncAction EncryptFileAsync(StorageFile dataFile, StorageFile publicKeyFile, StorageFile encryptedFile)
        {
            // Forwards the three files to the four-argument EncryptFileAsync overload with true as
            // its last argument. This overload adds no argument checks of its own.
            return this.EncryptFileAsync(dataFile, publicKeyFile, encryptedFile, true);
        }


        // Encrypt a stream using public key
        public IAsyncAction EncryptStreamAsync(IInputStream dataStream, string fileNameLabel, IInputStream publicKeyStream, IOutputStream encryptedStream, bool asciiArmor)
        {
            // The null checks run before AsyncInfo.Run, so a bad argument throws straight to the
            // caller instead of faulting the returned action. fileNameLabel is not checked and
            // goes to the engine as given.
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            // AsyncInfo.Run gives the lambda a cancellation token tied to the returned
            // IAsyncAction and adapts the Task the lambda returns into that action.
            return AsyncInfo.Run((cancellationToken) =>
            {                
                // Task.Run moves the synchronous engine call onto a thread-pool thread, so the
                // calling thread gets the action back without waiting for encryption.
                Task task = Task.Run(async () =>
                {
                    // Cancellation is checked only once, before the engine starts. A cancel
                    // request made after this point does not interrupt the running EncryptStream
                    // call.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Each Windows Runtime stream is adapted to a .NET Stream. The data and
                        // public key are read from their adapters, and the engine writes its
                        // output to the write adapter, with asciiArmor and fileNameLabel passed
                        // straight through.
                        pgp.EncryptStream(System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(dataStream), fileNameLabel,
                            System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(publicKeyStream),
                            System.IO.WindowsRuntimeStreamExtensions.AsStreamForWrite(encryptedStream), asciiArmor);    
                        // AsStreamForWrite returns the adapter already created for this Windows
                        // Runtime stream. Flush therefore pushes the bytes the engine left in that
                        // adapter's buffer out to encryptedStream; without it, the end of the
                        // output could stay buffered.
                        System.IO.WindowsRuntimeStreamExtensions.AsStreamForWrite(encryptedStream).Flush();
                    }                                   
                });               

                // Returning the Task, rather than waiting on it, lets AsyncInfo.Run report
                // completion. Any exception thrown by the engine surfaces as the action's error.
                return task;
            }

            );            

        }


        // Encrypt a stream using a key ring 
        public IAsyncAction EncryptStreamAsync(IInputStream dataStream, string fileNameLabel, KeyStoreRT2 keyStore, String userId, IOutputStream encryptedStream, bool asciiArmor)
        {
            // keyStore is checked before the streams here. userId and fileNameLabel are not
            // checked and are left for the engine to handle.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (encryptedStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Instead of a public key stream, the engine receives keyStore.Storage and
                        // userId. The data and output streams are adapted the same way as in the
                        // public-key overload.
                        pgp.EncryptStream(WindowsRuntimeStreamExtensions.AsStreamForRead(dataStream), fileNameLabel,
                        keyStore.Storage, userId,
                        WindowsRuntimeStreamExtensions.AsStreamForWrite(encryptedStream), asciiArmor);
                        // The same flush of the cached write adapter as in the other stream
                        // overloads, so buffered ciphertext reaches encryptedStream before the
                        // action completes.
                        WindowsRuntimeStreamExtensions.AsStreamForWrite(encryptedStream).Flush();
                    }
                });

                return task;
            }

            );

        }


        // Encrypt a stream using public key
        public IAsyncAction EncryptStreamAsync(IInputStream dataStream, IInputStream publicKeyStream, IOutputStream encryptedStream, bool asciiArmor)
        {
            // This four-argument form has no file name label, so the matching engine overload
            // without one is chosen.
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () => {
                    // Same single pre-start cancellation check; if it fails, nothing is read from
                    // or written to any stream.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        pgp.EncryptStream(WindowsRuntimeStreamExtensions.AsStreamForRead(dataStream),
                        WindowsRuntimeStreamExtensions.AsStreamForRead(publicKeyStream),
                        WindowsRuntimeStreamExtensions.AsStreamForWrite(encryptedStream), asciiArmor);
                        // Flushes the write adapter so the engine's buffered output lands in
                        // encryptedStream before the task ends.
                        WindowsRuntimeStreamExtensions.AsStreamForWrite(encryptedStream).Flush();
                    }
                });
                
                return task;
            }

            );            

        }


        // Encrypt a text string using a public key - async
        public IAsyncOperation<String> EncryptStringAsync(String message, StorageFile publicKeyFile)
        {
            // Only the key file is checked. A null message is handed to the engine as is.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    // This empty string is what the delegate returns when cancellation was
                    // requested before the work began.
                    String result = String.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Path is read on the worker thread, and the engine opens the key by that
                        // path itself. The key file must therefore be reachable through the file
                        // system path, not only through the StorageFile object.
                        string publicKeyPath = publicKeyFile.Path;

                        result = this.pgp.EncryptString(message, publicKeyPath);
                    }

                    return result;
                });                

                return task;
            }

            );
        }


        // Encrypt a text string with a key ring - async
        public IAsyncOperation<String> EncryptStringAsync(String message, KeyStoreRT2 keyStore, String userId)
        {
            // Only keyStore is checked; message and userId go to the engine unchecked.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    String result = String.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The recipient is taken from keyStore.Storage by userId, and the engine's
                        // string result becomes the operation's result.
                        result = pgp.EncryptString(message, keyStore.Storage, userId);
                    }

                    return result;
                });
                
                return task;
            }

            );
        }


        // Encrypt a file using a key ring - async
        public IAsyncAction EncryptFileAsync(StorageFile dataFile, KeyStoreRT2 keyStore, String userId, StorageFile encryptedFile, bool asciiArmor)
        {
            // keyStore is checked first, then both files. A missing argument throws synchronously,
            // before any task is scheduled.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    // Both paths are read before the cancellation check. Reading Path alone does
                    // not open or change either file.
                    string dataFilePath = dataFile.Path;
                    string outputPath = encryptedFile.Path;

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Of the key-ring jobs, only this one passes withIntegrityCheck, so the
                        // value set through IntegrityProtectArchives is the one read when the task
                        // runs.
                        this.pgp.EncryptFile(dataFilePath, keyStore.Storage, userId, outputPath, asciiArmor, this.withIntegrityCheck);
                    }
                });               

                return task;
            }

            );
        }


        // PBE encrypt a data file to a file using publicKeyFile and password  - async
        public IAsyncAction EncryptFilePBEAsync(StorageFile dataFile, StorageFile publicKeyFile, string password, StorageFile encryptedFile, bool asciiArmor)
        {
            // The public key file is checked before the data and output files. The password is
            // never checked for null or empty here.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string publicKeyPath = publicKeyFile.Path;
                        string dataFilePath = dataFile.Path;
                        string outputPath = encryptedFile.Path;

                        // Combines the public key and the password in one engine call and passes
                        // the integrity flag. The engine opens the data file and writes the output
                        // file by path.
                        pgp.EncryptFilePBE(dataFilePath, publicKeyPath, password, outputPath, asciiArmor, this.withIntegrityCheck);
                    }
                });            

                return task;
            }

            );

        }


        // PBE encrypt a data file to a file using password  - async
        public IAsyncAction EncryptFilePBEAsync(StorageFile dataFile, string password, StorageFile encryptedFile, bool asciiArmor)
        {           
            // Only the two files are checked; a null password is passed to the engine unchanged.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {                        
                        string dataFilePath = dataFile.Path;
                        string outputPath = encryptedFile.Path;

                        // This engine overload takes no integrity flag, so
                        // IntegrityProtectArchives has no effect on this job.
                        pgp.EncryptFilePBE(dataFilePath, password, outputPath, asciiArmor);
                    }
                });                

                return task;
            }

            );

        }


        // PBE encrypt a text using a public key - async
        public IAsyncOperation<String> EncryptStringPBEAsync(String message, StorageFile publicKeyFile, String password)
        {
            // Only the key file is checked; message and password go through unchanged.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    String result = String.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {                        
                        string publicKeyPath = publicKeyFile.Path;

                        // Unlike the other string jobs, this one opens the key file itself. The
                        // using block closes the stream whether EncryptStringPBE returns or
                        // throws, so no file handle outlives the task.
                        using (Stream publicKeyStream = File.OpenRead(publicKeyPath))
                            result = this.pgp.EncryptStringPBE(message, publicKeyStream, password);
                    }

                    return result;
                });                

                return task;
            }

            );
        }


        // PBE encrypt a text using password
        public IAsyncOperation<String> EncryptStringPBEAsync(String message, String password)
        {        
            // No argument is checked at all, so message and password reach the engine exactly as
            // the caller passed them.
            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(() =>
                {
                    String result = String.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {                        
                        // The engine's result replaces the empty default only when the job was not
                        // cancelled before starting.
                        result = this.pgp.EncryptStringPBE(message,  password);
                    }

                    return result;
                });

                return task;
            }

            );
        }


        // Create clear text signature(v3) using private key - async
        public IAsyncAction ClearSignFileV3Async(StorageFile dataFile, StorageFile privateKeyFile, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, StorageFile outputFile)
        {
            // The key file is checked first here, then the data and output files.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // convertHash maps the caller's hashingAlgorithm for this call alone. It
                        // does not change the Hash property, its cache, or pgp.Hash.
                        pgp.ClearSignFileV3(inputPath, privateKeyPath, privateKeyPassword, convertHash(hashingAlgorithm), outputPath);   
                    }
                });               

                return task;
            }

            );

        }


        // Create clear text signature(v3) using a key ring - async
        public IAsyncAction ClearSignFileV3Async(StorageFile dataFile, KeyStoreRT2 keyStore, String userId, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, StorageFile outputFile)
        {
            // keyStore, dataFile and outputFile are checked. userId and privateKeyPassword are not
            // checked.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // This overload opens the files itself instead of passing paths.
                        // File.OpenRead needs the input to exist, and File.Create creates the
                        // output or truncates an existing one to zero length. Both streams are
                        // disposed when ClearSignStreamV3 returns or throws.
                        using (Stream inputStream = File.OpenRead(inputPath))
                        using (Stream outputStream = File.Create(outputPath))
                            pgp.ClearSignStreamV3(inputStream, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm), outputStream);
                    }
                });                

                return task;
            }

            );

        }


        // Create clear text signature(v3) using private key - async
        public IAsyncOperation<string> ClearSignStringV3Async(String message, StorageFile privateKeyFile, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm)
        {
            // Only the key file is checked; the message, password and hash go to the engine
            // unchecked.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    string result = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;

                        // The per-call hash is converted here, and the engine's string becomes the
                        // operation result; a cancel before starting yields the empty default
                        // instead.
                        result = pgp.ClearSignStringV3(message, privateKeyPath, privateKeyPassword, convertHash(hashingAlgorithm));
                    }
                    return result;
                });

                return task;
            }

            );

        }


        // Create clear text signature(v3) using a key ring - async
        public IAsyncOperation<string> ClearSignStringV3Async(String message, KeyStoreRT2 keyStore, String userId, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm)
        {
            // Only keyStore is checked; userId selects the signing key inside the engine call.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    string result = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The signing key comes from keyStore.Storage by userId, with
                        // privateKeyPassword and the converted per-call hash passed alongside.
                        result = pgp.ClearSignStringV3(message, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm));
                    }
                    return result;
                });

                return task;
            }

            );

        }


        // Create clear text signature using private key - async
        public IAsyncAction ClearSignFileAsync(StorageFile dataFile, StorageFile privateKeyFile, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, StorageFile outputFile)
        {
            // The data file is checked first in this overload, then the key file and the output
            // file.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // This is the non-V3 clear-sign call. The engine opens the input and key
                        // files and writes outputPath itself.
                        pgp.ClearSignFile(inputPath, privateKeyPath, privateKeyPassword, convertHash(hashingAlgorithm), outputPath);
                    }                        
                });

                return task;
            }

            );

        }


        // Create clear text signature using a key ring - async
        public IAsyncAction ClearSignFileAsync(StorageFile dataFile, KeyStoreRT2 keyStore, String userId, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, StorageFile outputFile)
        {
            // dataFile, keyStore and outputFile are checked; userId and the password are not.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // Unlike the key-ring ClearSignFileV3Async, this passes paths and lets the
                        // engine open both files, rather than opening streams here.
                        pgp.ClearSignFile(inputPath, keyStore.Storage,
                            userId, privateKeyPassword, convertHash(hashingAlgorithm), outputPath);
                    }
                        
                });               

                return task;
            }

            );

        }


        // Create clear text signature using private key - async
        public IAsyncOperation<string> ClearSignStringAsync(String message, StorageFile privateKeyFile, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm)
        {
            // Only the key file is checked before the operation starts.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    string result = String.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;

                        // The engine returns the signed text, which becomes the operation's result
                        // unless cancellation came first.
                        result = pgp.ClearSignString(message, privateKeyPath, privateKeyPassword, convertHash(hashingAlgorithm));
                    }
                    return result;
                });                

                return task;
            }

            );

        }


        // Create clear text signature using a key ring - async
        public IAsyncOperation<string> ClearSignStringAsync(String message, KeyStoreRT2 keyStore, String userId, String privateKeyPassword, InternalHashAlgorithm hashingAlgorithm)
        {
            // Only keyStore is checked; userId and the password go through unchecked.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    string result = String.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The same conversion of the per-call hash as the other clear-sign jobs,
                        // with the key taken from keyStore.Storage.
                        result = pgp.ClearSignString(message, keyStore.Storage,
                            userId, privateKeyPassword, convertHash(hashingAlgorithm));
                    }
                    return result;
                });                

                return task;
            }

            );

        }


        // Decrypt a file using the private key
        public IAsyncOperation<string> DecryptFileAsync(StorageFile encryptedFile, StorageFile privateKeyFile, string privateKeyPassword, StorageFile outputFile)
        {
            // All three files are checked before scheduling. privateKeyPassword is not checked.
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
              
                Task<string> task = Task.Run(async () =>
                {
                    // The operation yields whatever string DecryptFile returns, or this empty
                    // default when cancellation preceded the call.
                    string resultFile = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        string inputPath = encryptedFile.Path;
                        string outputFilePath = outputFile.Path;


                        // The engine reads inputPath, uses the key file at privateKeyPath, and
                        // writes outputFilePath itself.
                        resultFile = pgp.DecryptFile(inputPath, privateKeyPath, privateKeyPassword, outputFilePath);
                    }
                    return resultFile;
                });
                  
                return task;
            }

            );

        }

        /// <summary>
        /// Both DecryptFileAsync overloads take four parameters. The Windows Runtime requires one
        /// overload of each such arity to carry DefaultOverload, and callers that pick overloads by
        /// parameter count get this key-ring version.
        /// </summary>
        [DefaultOverload]
        public IAsyncOperation<string> DecryptFileAsync(StorageFile encryptedFile, KeyStoreRT2 keyStore, string privateKeyPassword, StorageFile outputFile)
        {
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<string> task = Task.Run(async () =>
                {
                    string resultFile = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string inputPath = encryptedFile.Path;
                        string outputFilePath = outputFile.Path;

                        // The same engine call as DecryptFileWithKeyStoreAsync; the key comes from
                        // keyStore.Storage instead of a key file.
                        resultFile = pgp.DecryptFile(inputPath, keyStore.Storage, privateKeyPassword, outputFilePath);
                    }
                    return resultFile;

                });                
                    
                return task;
            }

            );

        }

        /// <summary>
        /// Both DecryptStreamAsync overloads have four parameters, so this key-ring version is
        /// marked as the one chosen by callers that select by parameter count.
        /// </summary>
        [DefaultOverload]
        public IAsyncOperation<String> DecryptStreamAsync(IInputStream encryptedStream, KeyStoreRT2 keyStore, string privateKeyPassword, IOutputStream outputStream)
        {
            if (encryptedStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<string> task = Task.Run(async () =>
                    {
                        string resultFile = string.Empty;
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // The encrypted input is adapted for reading and the output for
                            // writing. The key ring supplies the private key, and
                            // privateKeyPassword is passed alongside. The engine's string result
                            // becomes the operation result.
                            resultFile = pgp.DecryptStream(WindowsRuntimeStreamExtensions.AsStreamForRead(encryptedStream),
                                keyStore.Storage, privateKeyPassword,
                                WindowsRuntimeStreamExtensions.AsStreamForWrite(outputStream));
                        }
                        return resultFile;
                    });
               
                return task;
            }

            );

        }


        /// <summary>
        /// This overload reads the private key from a stream. Because it is not the default
        /// overload, callers that resolve by parameter count cannot reach it by arity alone.
        /// </summary>
        public IAsyncOperation<String> DecryptStreamAsync(IInputStream encryptedStream, IInputStream privateKeyStream, string privateKeyPassword, IOutputStream outputStream)
        {
            if (encryptedStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            if (privateKeyStream == null)
            {
                throw new ArgumentNullException("privateKeyStream");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () =>
                {
                    string resultFile = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // All three Windows Runtime streams are adapted to .NET streams, and the
                        // engine's returned string is passed back as the result.
                        resultFile = pgp.DecryptStream(WindowsRuntimeStreamExtensions.AsStreamForRead(encryptedStream),
                            WindowsRuntimeStreamExtensions.AsStreamForRead(privateKeyStream), privateKeyPassword,
                            WindowsRuntimeStreamExtensions.AsStreamForWrite(outputStream));
                    }
                    return resultFile;
                });
              
                return task;
            }

            );

        }


        // Decrypt a file using the key ring
        public IAsyncOperation<string> DecryptFileWithKeyStoreAsync(StorageFile encryptedFile, KeyStoreRT2 keyStore, string privateKeyPassword, StorageFile outputFile)
        {
            // Makes the same engine call as the key-ring DecryptFileAsync. Its distinct name
            // reaches it without relying on overload selection.
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<string> task = Task.Run(async () =>
                {
                    string resultFile = string.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string inputPath = encryptedFile.Path;
                        string outputFilePath = outputFile.Path;

                        // The engine reads and writes both files by path, and its string return
                        // becomes the operation result.
                        resultFile = pgp.DecryptFile(inputPath, keyStore.Storage, privateKeyPassword, outputFilePath);
                    }
                    return resultFile;

                });
                  
                return task;
            }

            );

        }


        //Async
        public IAsyncOperation<string> DecryptStringAsync(String encryptedString,
            StorageFile privateKeyFile, string privateKeyPassword)
        {
            // Only the key file is checked; encryptedString and the password go through unchanged.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<string> task = Task.Run(async () => {
                    string result = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        // The engine opens the private key by path and returns the decrypted text.
                        result = pgp.DecryptString(encryptedString, privateKeyPath, privateKeyPassword);
                    }
                    return result;
                });
                    
                return task;
            }

            );
        }


        //Async
        public IAsyncOperation<string> DecryptStringWithKeyStoreAsync(String encryptedString,
            KeyStoreRT2 keyStore, string privateKeyPassword)
        {
            // Only keyStore is checked before scheduling.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<string> task = Task.Run(async () =>
                {
                    string result = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The private key comes from keyStore.Storage rather than a file; the
                        // decrypted text is the result.
                        result = pgp.DecryptString(encryptedString, keyStore.Storage, privateKeyPassword);
                    }
                    return result;
                });
                  
                return task;
            }

            );
        }


        // PBE decrypt a file using the decryption password
        public IAsyncOperation<String> DecryptFilePBEAsync(StorageFile encryptedFile, string decryptionPassword, StorageFile outputFile)
        {
            // Both files are checked; decryptionPassword is passed on unchecked.
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<string> task = Task.Run(async () =>
                {
                    string resultFile = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string inputPath = encryptedFile.Path;
                        string outputFilePath = outputFile.Path;

                        // Password-based decryption needs no key file; the engine's string return
                        // is passed back to the caller.
                        resultFile = pgp.DecryptFilePBE(inputPath, decryptionPassword, outputFilePath);
                    }                       
                    return resultFile;
                });               
                
                return task;
            }

            );

        }


        /// <summary>
        /// No arguments are checked; message and decryptionPassword reach the engine as given.
        /// </summary>
        public IAsyncOperation<string> DecryptStringPBEAsync(String message, string decryptionPassword)
        {
            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(() =>
                {
                    String result = String.Empty;

                    if (!cancellationToken.IsCancellationRequested)
                    {
                       // Result stays String.Empty if cancellation was requested before the task
                       // ran.
                       result = this.pgp.DecryptStringPBE(message, decryptionPassword);
                    }

                    return result;
                });
                   
                return task;
            }

            );
        }


        /// <summary>
        /// The data, key and output files are checked; the password is not.
        /// </summary>
        public IAsyncAction SignFileAsync(StorageFile dataFile, StorageFile privateKeyFile, string privateKeyPassword, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () => 
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // This is a plain signing call rather than a clear-text one, with
                        // asciiArmor chosen per call. The engine opens all three paths itself.
                        pgp.SignFile(inputPath, privateKeyPath, privateKeyPassword, outputPath, asciiArmor);
                    }
                });
                    
                return task;
            }

            );
        }


        /// <summary>
        /// The same checks as SignFileAsync, in the same order.
        /// </summary>
        public IAsyncAction SignFileV3Async(StorageFile dataFile, StorageFile privateKeyFile, String privateKeyPassword, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // The V3 signing call with the same arguments as SignFileAsync; the engine
                        // reads and writes the files by path.
                        pgp.SignFileV3(inputPath, privateKeyPath, privateKeyPassword, outputPath, asciiArmor);
                    }
                                     
                });
                   
                return task;
            }

            );
        }


        /// <summary>
        /// dataFile, keyStore and outputFile are checked; userId is not.
        /// </summary>
        public IAsyncAction SignFileV3Async(StorageFile dataFile, KeyStoreRT2 keyStore, String userId, string privateKeyPassword, StorageFile outputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task task = Task.Run(async () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string inputPath = dataFile.Path;
                        string outputPath = outputFile.Path;

                        // The signing key is selected from keyStore.Storage by userId, and the
                        // engine writes outputPath itself.
                        pgp.SignFileV3(inputPath, keyStore.Storage, userId,
                            privateKeyPassword, outputPath, asciiArmor);                        
                    }
                });               
                return task;
            }

            );
        }


        // V3 compatibility
        public IAsyncOperation<String> SignStringV3Async(String message, StorageFile privateKeyFile, string privateKeyPassword)
        {
            // Only the key file is checked; message and password go to the engine as given.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () => { 
                    string result = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        string privateKeyPath = privateKeyFile.Path;
                        // The engine loads the key from privateKeyPath and returns the signed text
                        // as the result.
                        result = pgp.SignStringV3(message, privateKeyPath, privateKeyPassword);
                    }
                    return result;
                });
                 
                return task;
            }

            );
        }


        // V3 compatibility
        public IAsyncOperation<String> SignStringV3Async(String message, KeyStoreRT2 keyStore, String userId, string privateKeyPassword)
        {
            // Only keyStore is checked before the operation starts.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return AsyncInfo.Run((cancellationToken) =>
            {
                Task<String> task = Task.Run(async () => { 
                    string result = string.Empty;
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The key comes from keyStore.Storage by userId. If cancellation was
                        // requested first, the empty default is returned instead.
                        result = pgp.SignStringV3(message, keyStore.Storage, userId, privateKeyPassword);
                    }
                    return result;
                });

                return task;
            }

            );
        }

    }
}
