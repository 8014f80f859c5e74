/*
 * Exposes PGP encryption, decryption, signing, clear-signing and verification to Windows Runtime
 * callers as async actions and operations over StorageFile and string inputs, all backed by one
 * PGPLib instance per object. Setting a property such as Hash, Cypher, Compression or ContentType
 * converts the value when needed, writes it to pgp, and then caches the caller's value so the
 * getter can return it. Most entry points null-check their StorageFile and WinRTKeyStore
 * arguments, copy their arguments and this instance into a new per-call object, and give one of
 * that object's methods to AsyncInfo.Run, which supplies a cancellation token and wraps the
 * returned task. The two password-only string methods skip the per-call object and call pgp
 * directly on a thread-pool task. Keys come either from StorageFile key files or from a
 * WinRTKeyStore, often with a user id, so many operations have an overload for each source.
 */
namespace CalvoRia.Pgp.WinJS {
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.VersionAttribute(17235968u)]
    [Windows.Foundation.Metadata.ActivatableAttribute(17235968u)]
    internal sealed partial class PgpOperations : IPGPLibRTClass {

        /// <summary>
        /// Library object owned by this instance, created in the constructor and not reassigned
        /// anywhere in this class. Every property setter except IntegrityProtectArchives writes
        /// into it, and EncryptStringPBEAsync and DecryptStringPBEAsync call it directly from their
        /// thread-pool tasks.
        /// </summary>
        private PGPLib pgp;

        /// <summary>
        /// Backing value for IntegrityProtectArchives. Within this class it is read only by
        /// get_IntegrityProtectArchives and written only by put_IntegrityProtectArchives.
        /// </summary>
        private bool withIntegrityCheck;

        /// <summary>
        /// Like contentType below, this starts at its enum's default value, and pgp receives a hash
        /// value only through put_Hash. Until that setter runs, the getter reports this default
        /// whatever pgp itself holds.
        /// </summary>
        private InternalHashAlgorithm hash;
        private InternalContentDataType contentType;
        /// <summary>
        /// useExpiredKeys and useRevokedKeys start false and are never read back from pgp. They
        /// change only through their put_ methods, which also push the new value to pgp.
        /// </summary>
        private bool useExpiredKeys;
        private bool useRevokedKeys;
        /// <summary>
        /// The Zip and Cast5 defaults exist only in these fields. pgp.Compression and pgp.Cypher
        /// are assigned only in put_Compression and put_Cypher.
        /// </summary>
        private InternalCompressionAlgorithm compression = InternalCompressionAlgorithm.Zip;
        private InternalCypherAlgorithm cypher = InternalCypherAlgorithm.Cast5;
        /// <summary>
        /// This empty initial value is replaced in the constructor by the library's own header, so
        /// the empty string is never what the getter reports on a fresh instance.
        /// </summary>
        private string asciiVersionHeader = string.Empty;

        /// <summary>
        /// Creates the library first, because the next line reads from it. Each PgpOperations
        /// therefore has its own independent library state.
        /// </summary>
        public PgpOperations() {
            pgp = new PGPLib();
            // Copies pgp's current header so that get_AsciiVersionHeader matches the library
            // before any caller sets one. Later header changes made through put_AsciiVersionHeader
            // keep the two in step.
            asciiVersionHeader = pgp.AsciiVersionHeader;
        }

        /// <summary>
        /// The get_/put_ pairs follow the Windows Runtime accessor naming, where put_ is the
        /// setter. Each getter returns the cached field and does not query pgp.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool get_UseExpiredKeys() {
            return useExpiredKeys;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_UseExpiredKeys(bool value) {
            // pgp is written before the field. If assigning to pgp throws, the cached value keeps
            // its previous setting, so the getter still reports the last value pgp accepted.
            pgp.UseExpiredKeys = value;
            useExpiredKeys = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool get_UseRevokedKeys() {
            return useRevokedKeys;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_UseRevokedKeys(bool value) {
            // Same write order as put_UseExpiredKeys: pgp first, then the cached flag that
            // get_UseRevokedKeys returns.
            pgp.UseRevokedKeys = value;
            useRevokedKeys = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string get_AsciiVersionHeader() {
            return asciiVersionHeader;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_AsciiVersionHeader(string value) {
            // The value reaches pgp and the cache unchanged. No null or empty check is made here,
            // so a null header is stored as given and returned by the getter.
            pgp.AsciiVersionHeader = value;
            asciiVersionHeader = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public InternalContentDataType get_ContentType() {
            return contentType;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_ContentType(InternalContentDataType value) {
            // convertContentType maps the caller-facing enum to the type pgp.ContentType takes.
            // The conversion and the assignment to pgp both run before contentType is updated, so
            // the field changes only after both succeed.
            pgp.ContentType = convertContentType(value);
            contentType = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public InternalHashAlgorithm get_Hash() {
            return hash;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_Hash(InternalHashAlgorithm value) {
            // Same convert-then-cache order as ContentType. get_Hash returns the caller's
            // InternalHashAlgorithm rather than a value read back from pgp, so the two agree only
            // as long as pgp.Hash changes through this setter alone.
            pgp.Hash = convertHash(value);
            hash = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public InternalCompressionAlgorithm get_Compression() {
            return compression;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_Compression(InternalCompressionAlgorithm value) {
            // Once this runs, pgp.Compression holds the converted value and get_Compression
            // returns the caller's original enum. Before that, the getter reports the Zip default
            // from the field initializer.
            pgp.Compression = convertCompression(value);
            compression = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public InternalCypherAlgorithm get_Cypher() {
            return cypher;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_Cypher(InternalCypherAlgorithm value) {
            // Converted through convertCypher before caching, in the same order as the other enum
            // setters. Until it is first called, get_Cypher reports the Cast5 field default.
            pgp.Cypher = convertCypher(value);
            cypher = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool get_IntegrityProtectArchives() {
            return withIntegrityCheck;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void put_IntegrityProtectArchives(bool value) {
            // Unlike the other setters, this one updates only the field and does not assign
            // anything on pgp.
            withIntegrityCheck = value;
        }

        /// <summary>
        /// Convenience overload that forwards with asciiArmor set to true, so callers who omit the
        /// flag get armored output.
        /// </summary>
        public Windows.Foundation.IAsyncAction EncryptFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile publicKeyFile, Windows.Storage.StorageFile encryptedFile) {
            return EncryptFileAsync(dataFile, publicKeyFile, encryptedFile, true);
        }

        public Windows.Foundation.IAsyncAction EncryptFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile publicKeyFile, Windows.Storage.StorageFile encryptedFile, bool asciiArmor) {

            // The checks run synchronously before any async work is created. A null therefore
            // throws ArgumentNullException straight from this call instead of arriving later
            // through the returned IAsyncAction.
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (publicKeyFile == null) {
                throw new System.ArgumentNullException("publicKeyFile");
            }

            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            // A new per-call object holds this call's arguments together with this instance.
            // Concurrent calls therefore never share per-call fields, although they all reach back
            // to the same PgpOperations.
            EncryptFileOperation operation = new EncryptFileOperation {
                dataFile = dataFile,
                publicKeyFile = publicKeyFile,
                encryptedFile = encryptedFile,
                asciiArmor = asciiArmor,
                Operations = this
            };
            // AsyncInfo.Run calls the method group with a CancellationToken that is signalled when
            // the caller cancels the IAsyncAction, and it exposes the resulting Task as that
            // action. EncryptFileWithKeyAsync must therefore take a CancellationToken and return a
            // Task.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.EncryptFileWithKeyAsync);
        }

        /// <summary>
        /// Only the key file is checked. message goes into the operation object as given, null
        /// included.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> EncryptStringAsync(string message, Windows.Storage.StorageFile publicKeyFile) {

            if (publicKeyFile == null) {
                throw new System.ArgumentNullException("publicKeyFile");
            }

            EncryptStringOperation operation = new EncryptStringOperation {
                message = message,
                publicKeyFile = publicKeyFile,
                Operations = this
            };
            // The generic Run<string> produces an IAsyncOperation<string> whose result is the
            // string the task completes with.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.EncryptStringWithKeyFileAsync);
        }

        /// <summary>
        /// Key-store variant of string encryption. userId is copied through without a null or empty
        /// check, as it is in every key-store overload here.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> EncryptStringAsync(string message, WinRTKeyStore keyStore, string userId) {

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            EncryptStringRequest operation = new EncryptStringRequest {
                message = message,
                keyStore = keyStore,
                userId = userId,
                Operations = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.EncryptStringAsync2);
        }

        /// <summary>
        /// The null checks run in a different order from the key-file overload. If keyStore and
        /// dataFile are both null, the exception names keyStore, because that check comes first.
        /// </summary>
        public Windows.Foundation.IAsyncAction EncryptFileAsync(Windows.Storage.StorageFile dataFile, WinRTKeyStore keyStore, string userId, Windows.Storage.StorageFile encryptedFile, bool asciiArmor) {

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            EncryptFileRequest operation = new EncryptFileRequest {
                dataFile = dataFile,
                keyStore = keyStore,
                userId = userId,
                encryptedFile = encryptedFile,
                asciiArmor = asciiArmor,
                Operations = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.EncryptFileAsync3);
        }

        /// <summary>
        /// Takes both a public key file and a password. The three file arguments are checked, in
        /// the order publicKeyFile, dataFile, encryptedFile, but the password is passed on
        /// unchecked.
        /// </summary>
        public Windows.Foundation.IAsyncAction EncryptFilePBEAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile publicKeyFile, string password, Windows.Storage.StorageFile encryptedFile, bool asciiArmor) {
            if (publicKeyFile == null) {
                throw new System.ArgumentNullException("publicKeyFile");
            }

            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            // This helper receives the instance through a property named Owner rather than
            // Operations. The per-call types use different property names for the same
            // back-reference.
            EncryptFilePBEWithKeyOperation operation = new EncryptFilePBEWithKeyOperation {
                dataFile = dataFile,
                publicKeyFile = publicKeyFile,
                password = password,
                encryptedFile = encryptedFile,
                asciiArmor = asciiArmor,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.EncryptFileWithKeyAsync);
        }

        /// <summary>
        /// Password-only file encryption. No key file is involved, so only the data and output
        /// files are checked.
        /// </summary>
        public Windows.Foundation.IAsyncAction EncryptFilePBEAsync(Windows.Storage.StorageFile dataFile, string password, Windows.Storage.StorageFile encryptedFile, bool asciiArmor) {

            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            EncryptFilePBEOperation operation = new EncryptFilePBEOperation {
                dataFile = dataFile,
                password = password,
                encryptedFile = encryptedFile,
                asciiArmor = asciiArmor,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.EncryptFileAsync2);
        }

        /// <summary>
        /// Combines a public key file and a password for a single string. Only publicKeyFile is
        /// null-checked; message and password are forwarded as given.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> EncryptStringPBEAsync(string message, Windows.Storage.StorageFile publicKeyFile, string password) {

            if (publicKeyFile == null) {
                throw new System.ArgumentNullException("publicKeyFile");
            }

            DecryptStringJob operation = new DecryptStringJob {
                message = message,
                publicKeyFile = publicKeyFile,
                password = password,
                owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.DecryptStringAsync2);
        }

        /// <summary>
        /// Only two entry points build no per-call object: this one and DecryptStringPBEAsync.
        /// Neither one validates message or password.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> EncryptStringPBEAsync(string message, string password) {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(delegate (System.Threading.CancellationToken cancellationToken) {
                // Task.Run moves the library call onto the thread pool, so the Windows Runtime
                // caller gets an operation back at once instead of waiting for the encryption to
                // finish.
                return System.Threading.Tasks.Task.Run(delegate () {
                    // Cancellation is checked only once, before the work starts. A request already
                    // cancelled completes normally with an empty string instead of entering a
                    // cancelled state, and a cancel that arrives once EncryptStringPBE is running
                    // is not observed.
                    if (cancellationToken.IsCancellationRequested) {
                        return string.Empty;
                    }
                    // The lambda reads the pgp field when the task runs. The call therefore sees
                    // the library state at that moment, including any setter calls made after this
                    // method returned but before the task started.
                    return pgp.EncryptStringPBE(message, password);
                });
            });
        }

        /// <summary>
        /// The hash algorithm arrives as a per-call argument, not from the Hash property. This
        /// method does not change the hash field or pgp.Hash.
        /// </summary>
        public Windows.Foundation.IAsyncAction ClearSignFileV3Async(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, Windows.Storage.StorageFile outputFile) {
            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            ClearSignFileContext operation = new ClearSignFileContext {
                dataFile = dataFile,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                outputFile = outputFile,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ClearSignFileAsync2);
        }

        /// <summary>
        /// Key-store form of ClearSignFileV3Async. The same arguments are passed, except that
        /// keyStore and userId replace privateKeyFile.
        /// </summary>
        public Windows.Foundation.IAsyncAction ClearSignFileV3Async(Windows.Storage.StorageFile dataFile, WinRTKeyStore keyStore, string userId, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, Windows.Storage.StorageFile outputFile) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            ClearSignFileV3Request operation = new ClearSignFileV3Request {
                dataFile = dataFile,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                outputFile = outputFile,
                Operations = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ClearSignFileV3Async2);
        }

        /// <summary>
        /// String clear-sign with a key file. Only the key file is null-checked, while message,
        /// password and hash choice are copied as given.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> ClearSignStringV3Async(string message, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm) {
            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            ClearSignStringV3Operation operation = new ClearSignStringV3Operation {
                message = message,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                Operations = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.ClearSignStringV3Async2);
        }

        /// <summary>
        /// Key-store counterpart of the overload above. The per-call object receives this through
        /// Owner, and its ClearSignStringAsync2 produces the returned string.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> ClearSignStringV3Async(string message, WinRTKeyStore keyStore, string userId, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            ClearSignStringContext operation = new ClearSignStringContext {
                message = message,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.ClearSignStringAsync2);
        }

        /// <summary>
        /// Takes the same argument set as ClearSignFileV3Async, but it creates a different per-call
        /// type and runs a different method. Its null checks start with dataFile instead of
        /// privateKeyFile.
        /// </summary>
        public Windows.Foundation.IAsyncAction ClearSignFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, Windows.Storage.StorageFile outputFile) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            ClearSignFileLegacyContext operation = new ClearSignFileLegacyContext {
                dataFile = dataFile,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                outputFile = outputFile,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ClearSignFileLegacyAsync);
        }

        /// <summary>
        /// Key-store form of ClearSignFileAsync. It checks dataFile, keyStore and outputFile in
        /// that order before building the per-call object.
        /// </summary>
        public Windows.Foundation.IAsyncAction ClearSignFileAsync(Windows.Storage.StorageFile dataFile, WinRTKeyStore keyStore, string userId, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm, Windows.Storage.StorageFile outputFile) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            ClearSignFileKeyStoreContext operation = new ClearSignFileKeyStoreContext {
                dataFile = dataFile,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                outputFile = outputFile,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ClearSignFileKeyStoreAsync);
        }

        /// <summary>
        /// Non-V3 string clear-sign with a key file. The hashingAlgorithm argument again stays
        /// local to this call rather than changing the Hash property.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> ClearSignStringAsync(string message, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm) {
            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            ClearSignStringOperation operation = new ClearSignStringOperation {
                message = message,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.ClearSignStringAsync3);
        }

        /// <summary>
        /// Key-store form of ClearSignStringAsync. It runs ClearSignWithKeyStoreAsync on a
        /// ClearSignStringWithKeyStoreOperation.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> ClearSignStringAsync(string message, WinRTKeyStore keyStore, string userId, string privateKeyPassword, InternalHashAlgorithm hashingAlgorithm) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            ClearSignStringWithKeyStoreOperation operation = new ClearSignStringWithKeyStoreOperation {
                message = message,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                hashingAlgorithm = hashingAlgorithm,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.ClearSignWithKeyStoreAsync);
        }

        /// <summary>
        /// Although the decrypted data targets outputFile, the operation still yields a string.
        /// That string is whatever DecryptFileWithKeyAsync's task completes with.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> DecryptFileAsync(Windows.Storage.StorageFile encryptedFile, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, Windows.Storage.StorageFile outputFile) {
            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            DecryptFileOperation operation = new DecryptFileOperation {
                encryptedFile = encryptedFile,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                outputFile = outputFile,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.DecryptFileWithKeyAsync);
        }

        /// <summary>
        /// Unlike the key-store encrypt and sign overloads, this one takes no userId. Only the
        /// store and the password are handed to the per-call object for the key.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> DecryptFileWithKeyStoreAsync(Windows.Storage.StorageFile encryptedFile, WinRTKeyStore keyStore, string privateKeyPassword, Windows.Storage.StorageFile outputFile) {
            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            DecryptFileState operation = new DecryptFileState {
                encryptedFile = encryptedFile,
                keyStore = keyStore,
                privateKeyPassword = privateKeyPassword,
                outputFile = outputFile,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.DecryptFileAsync2);
        }

        /// <summary>
        /// String decryption with a key file. encryptedString is not null-checked before it is
        /// copied into the operation object.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> DecryptStringAsync(string encryptedString, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword) {
            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            DecryptStringOperation operation = new DecryptStringOperation {
                encryptedString = encryptedString,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.DecryptStringAsync3);
        }

        public Windows.Foundation.IAsyncOperation<string> DecryptStringWithKeyStoreAsync(string encryptedString, WinRTKeyStore keyStore, string privateKeyPassword) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            // Here the back-reference to this instance is set through a property named Library.
            DecryptStringContext operation = new DecryptStringContext {
                encryptedString = encryptedString,
                keyStore = keyStore,
                privateKeyPassword = privateKeyPassword,
                Library = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.DecryptStringAsync4);
        }

        /// <summary>
        /// Password-only file decryption. Only the two files are checked, and decryptionPassword is
        /// forwarded as given.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> DecryptFilePBEAsync(Windows.Storage.StorageFile encryptedFile, string decryptionPassword, Windows.Storage.StorageFile outputFile) {
            if (encryptedFile == null) {
                throw new System.ArgumentNullException("encryptedFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            DecryptFilePBEOperation operation = new DecryptFilePBEOperation {
                encryptedFile = encryptedFile,
                decryptionPassword = decryptionPassword,
                outputFile = outputFile,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.DecryptFileWithPasswordAsync);
        }

        /// <summary>
        /// Follows the same pattern as EncryptStringPBEAsync. A cancellation seen before the task
        /// starts yields an empty string, which callers cannot tell apart from a decryption that
        /// really produced an empty string.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> DecryptStringPBEAsync(string message, string decryptionPassword) {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(delegate (System.Threading.CancellationToken cancellationToken) {
                return System.Threading.Tasks.Task.Run(delegate () {
                    if (cancellationToken.IsCancellationRequested) {
                        return string.Empty;
                    }
                    // Calls the library directly with the caller's message and password, on the
                    // shared pgp object, and the result becomes the operation's string.
                    return pgp.DecryptStringPBE(message, decryptionPassword);
                });
            });
        }

        /// <summary>
        /// Non-V3 file signing from a key file. The asciiArmor flag is passed through as given,
        /// with no default applied here.
        /// </summary>
        public Windows.Foundation.IAsyncAction SignFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, Windows.Storage.StorageFile outputFile, bool asciiArmor) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            SignFileOperation operation = new SignFileOperation {
                dataFile = dataFile,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                outputFile = outputFile,
                asciiArmor = asciiArmor,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.SignFileAsync2);
        }

        /// <summary>
        /// V3 file signing from a key file. The instance reaches FileSignWithKeyFileV3Operation
        /// through a property named Service.
        /// </summary>
        public Windows.Foundation.IAsyncAction SignFileV3Async(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword, Windows.Storage.StorageFile outputFile, bool asciiArmor) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            FileSignWithKeyFileV3Operation operation = new FileSignWithKeyFileV3Operation {
                dataFile = dataFile,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                outputFile = outputFile,
                asciiArmor = asciiArmor,
                Service = this
            };
            // Several per-call types expose a method called ExecuteAsync. Which work runs depends
            // on the type created above.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ExecuteAsync);
        }

        /// <summary>
        /// Key-store V3 file signing. dataFile is checked before keyStore here, which is the
        /// reverse of EncryptFileAsync's key-store overload.
        /// </summary>
        public Windows.Foundation.IAsyncAction SignFileV3Async(Windows.Storage.StorageFile dataFile, WinRTKeyStore keyStore, string userId, string privateKeyPassword, Windows.Storage.StorageFile outputFile, bool asciiArmor) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            FileSignV3Operation operation = new FileSignV3Operation {
                dataFile = dataFile,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                outputFile = outputFile,
                asciiArmor = asciiArmor,
                Service = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ExecuteAsync);
        }

        /// <summary>
        /// V3 string signing from a key file. The result string comes from
        /// SignStringV3Operation.ExecuteAsync.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> SignStringV3Async(string message, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword) {
            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            SignStringV3Operation operation = new SignStringV3Operation {
                message = message,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                Operations = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.ExecuteAsync);
        }

        /// <summary>
        /// Key-store form of SignStringV3Async. userId and the password are copied without checks.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> SignStringV3Async(string message, WinRTKeyStore keyStore, string userId, string privateKeyPassword) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            SignStringV3Request operation = new SignStringV3Request {
                message = message,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                Operations = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.SignStringV3Async2);
        }

        /// <summary>
        /// Non-V3 key-store file signing. It runs FileSignOperation.ExecuteAsync with the same
        /// argument set as the V3 key-store overload.
        /// </summary>
        public Windows.Foundation.IAsyncAction SignFileAsync(Windows.Storage.StorageFile dataFile, WinRTKeyStore keyStore, string userId, string privateKeyPassword, Windows.Storage.StorageFile outputFile, bool asciiArmor) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            FileSignOperation operation = new FileSignOperation {
                dataFile = dataFile,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                outputFile = outputFile,
                asciiArmor = asciiArmor,
                Service = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.ExecuteAsync);
        }

        /// <summary>
        /// Non-V3 string signing from a key file. Only privateKeyFile is validated.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> SignStringAsync(string message, Windows.Storage.StorageFile privateKeyFile, string privateKeyPassword) {
            if (privateKeyFile == null) {
                throw new System.ArgumentNullException("privateKeyFile");
            }

            SignStringOperation operation = new SignStringOperation {
                message = message,
                privateKeyFile = privateKeyFile,
                privateKeyPassword = privateKeyPassword,
                Service = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.ExecuteAsync);
        }

        /// <summary>
        /// Key-store string signing. The per-call type here is SignStreamRequest, and its
        /// SignStringAsync2 produces the returned string.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> SignStringAsync(string message, WinRTKeyStore keyStore, string userId, string privateKeyPassword) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            SignStreamRequest operation = new SignStreamRequest {
                message = message,
                keyStore = keyStore,
                userId = userId,
                privateKeyPassword = privateKeyPassword,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(operation.SignStringAsync2);
        }

        /// <summary>
        /// Returns IAsyncOperation&lt;bool&gt; built from VerifyAsync. outputFile is required and
        /// null-checked even though the result is a bool.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<bool> VerifyFileAsync(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile publicKeyFile, Windows.Storage.StorageFile outputFile) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (publicKeyFile == null) {
                throw new System.ArgumentNullException("publicKeyFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            FileVerifyOperation operation = new FileVerifyOperation {
                dataFile = dataFile,
                publicKeyFile = publicKeyFile,
                outputFile = outputFile,
                Service = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<bool>(operation.VerifyAsync);
        }

        /// <summary>
        /// Key-store form of file verification. The instance reaches VerifyAndExtractJob through a
        /// lower-case owner property.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<bool> VerifyFileWithKeyStoreAsync(Windows.Storage.StorageFile dataFile, WinRTKeyStore keyStore, Windows.Storage.StorageFile outputFile) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            VerifyAndExtractJob operation = new VerifyAndExtractJob {
                dataFile = dataFile,
                keyStore = keyStore,
                outputFile = outputFile,
                owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<bool>(operation.VerifyAndExtractAsync);
        }

        /// <summary>
        /// String verification yields a SignatureVerificationResult rather than a bool.
        /// signedString is forwarded without a null check.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<SignatureVerificationResult> VerifyStringAsync(string signedString, Windows.Storage.StorageFile publicKeyFile) {
            if (publicKeyFile == null) {
                throw new System.ArgumentNullException("publicKeyFile");
            }

            VerifySignedStringJob operation = new VerifySignedStringJob {
                signedString = signedString,
                publicKeyFile = publicKeyFile,
                owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<SignatureVerificationResult>(operation.VerifySignedStringAsync);
        }

        /// <summary>
        /// Key-store form of VerifyStringAsync. Only keyStore is validated before VerifyStringJob
        /// is created.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<SignatureVerificationResult> VerifyStringWithKeyStoreAsync(string signedString, WinRTKeyStore keyStore) {
            if (keyStore == null) {
                throw new System.ArgumentNullException("keyStore");
            }

            VerifyStringJob operation = new VerifyStringJob {
                signedString = signedString,
                keyStore = keyStore,
                Owner = this
            };
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<SignatureVerificationResult>(operation.VerifyStringAsync2);
        }

        /// <summary>
        /// This is the only method here that takes both a sender private key and a recipient public
        /// key. The four files are checked in the order dataFile, senderPrivateKeyFile,
        /// recipientPublicKeyFile, outputFile, so the first null among them decides the exception's
        /// parameter name.
        /// </summary>
        public Windows.Foundation.IAsyncAction SignAndEncryptFileV3Async(Windows.Storage.StorageFile dataFile, Windows.Storage.StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, Windows.Storage.StorageFile recipientPublicKeyFile, Windows.Storage.StorageFile outputFile, bool asciiArmor) {
            if (dataFile == null) {
                throw new System.ArgumentNullException("dataFile");
            }

            if (senderPrivateKeyFile == null) {
                throw new System.ArgumentNullException("senderPrivateKeyFile");
            }

            if (recipientPublicKeyFile == null) {
                throw new System.ArgumentNullException("recipientPublicKeyFile");
            }

            if (outputFile == null) {
                throw new System.ArgumentNullException("outputFile");
            }

            SignAndEncryptFileV3Operation operation = new SignAndEncryptFileV3Operation {
                dataFile = dataFile,
                senderPrivateKeyFile = senderPrivateKeyFile,
                senderPrivateKeyPassword = senderPrivateKeyPassword,
                recipientPublicKeyFile = recipientPublicKeyFile,
                outputFile = outputFile,
                asciiArmor = asciiArmor,
                Owner = this
            };
            // The action wraps SignAndEncryptFilesAsync, so one IAsyncAction covers both the
            // signing and the encryption for this call.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(operation.SignAndEncryptFilesAsync);
        }
    }
}
