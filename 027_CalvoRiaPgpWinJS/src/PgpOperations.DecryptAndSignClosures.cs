/*
 * Runs PGP signing and decryption off the calling thread. Each nested class holds one operation's
 * inputs as public fields, and its method wraps a call to Owner.pgp in Task.Run. Every task checks
 * the cancellation token once at the start. If cancellation was already requested, it returns an
 * empty string (or simply returns, for file signing) instead of throwing. File-based variants open
 * their StorageFile streams inside the task, truncate the output, and pass the streams to the pgp
 * object. Key-store variants pass keyStore.Storage where the others pass a key file stream.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    internal sealed partial class PgpOperations
    {
        private sealed partial class SignStreamRequest
        {
            /// <summary>
            /// The token is read only once, before signing starts. A cancellation requested while
            /// SignString is running has no effect.
            /// </summary>
            public Task<string> SignStringAsync2(CancellationToken cancellationToken)
            {
                return Task.Run(() =>
                {
                    // When cancelled, the caller gets string.Empty rather than an
                    // OperationCanceledException.
                    return !cancellationToken.IsCancellationRequested ? Owner.pgp.SignString(message, keyStore.Storage, userId, privateKeyPassword) : string.Empty;
                });
            }
        }

        /// <summary>
        /// The caller must set all fields before DecryptFileAsync2 runs, because the task reads
        /// them when it executes.
        /// </summary>
        private sealed class DecryptFileState
        {
            public PgpOperations Owner;
            public StorageFile encryptedFile;
            public WinRTKeyStore keyStore;
            public string privateKeyPassword;
            public StorageFile outputFile;

            public Task<string> DecryptFileAsync2(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return string.Empty;
                    // The using blocks dispose both streams in reverse order, whether
                    // DecryptStream returns or throws.
                    using (Stream encryptedFileStream = await encryptedFile.OpenStreamForReadAsync())
                    using (Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
                    {
                        // OpenStreamForWriteAsync does not truncate an existing file. Without
                        // this, a shorter result would leave old trailing bytes after the
                        // decrypted data.
                        outputFileStream.SetLength(0);
                        // The decrypted bytes go to outputFileStream, and the string result of
                        // DecryptStream is returned as the task's value.
                        return Owner.pgp.DecryptStream(encryptedFileStream, keyStore.Storage, privateKeyPassword, outputFileStream);
                    }
                });
            }
        }

        private sealed class DecryptFileOperation
        {
            public PgpOperations Owner;
            public StorageFile encryptedFile;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            public StorageFile outputFile;

            /// <summary>
            /// Same flow as DecryptFileState, except the private key is read from privateKeyFile
            /// instead of a key store.
            /// </summary>
            public Task<string> DecryptFileWithKeyAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return string.Empty;
                    using (Stream encryptedFileStream = await encryptedFile.OpenStreamForReadAsync())
                    using (Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
                    using (Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
                    {
                        // Clears any earlier contents so the output file holds only this
                        // decryption's bytes.
                        outputFileStream.SetLength(0);
                        return Owner.pgp.DecryptStream(encryptedFileStream, privateKeyFileStream, privateKeyPassword, outputFileStream);
                    }
                });
            }
        }

        private sealed class DecryptStringOperation
        {
            public PgpOperations Owner;
            public string encryptedString;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;

            public Task<string> DecryptStringAsync3(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return string.Empty;
                    using (Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
                    {
                        // No output file is involved here. The plaintext comes back as the task's
                        // string result, and the key stream is closed afterwards.
                        return Owner.pgp.DecryptString(encryptedString, privateKeyFileStream, privateKeyPassword);
                    }
                });
            }
        }

        private sealed class ClearSignStringOperation
        {
            public PgpOperations Owner;
            public string message;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            /// <summary>
            /// This value is converted with convertHash only when the task runs, not when the field
            /// is set.
            /// </summary>
            public InternalHashAlgorithm hashingAlgorithm;

            public Task<string> ClearSignStringAsync3(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return string.Empty;
                    using (Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
                    {
                        // The signed text is returned as a string. Only the key file is opened as
                        // a stream.
                        return Owner.pgp.ClearSignString(message, privateKeyFileStream, privateKeyPassword, convertHash(hashingAlgorithm));
                    }
                });
            }
        }

        private sealed class ClearSignStringWithKeyStoreOperation
        {
            public PgpOperations Owner;
            public string message;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;

            public Task<string> ClearSignWithKeyStoreAsync(CancellationToken cancellationToken)
            {
                return Task.Run(() =>
                {
                    // No file is opened, so the lambda is synchronous and needs no await.
                    return !cancellationToken.IsCancellationRequested ? Owner.pgp.ClearSignString(message, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm)) : string.Empty;
                });
            }
        }

        private sealed class SignFileOperation
        {
            public PgpOperations Owner;
            public StorageFile dataFile;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            public StorageFile outputFile;
            public bool asciiArmor;

            /// <summary>
            /// Returns a plain Task, so cancellation yields no value and completion alone signals
            /// success.
            /// </summary>
            public Task SignFileAsync2(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    // Returning early leaves outputFile untouched, because it has not been opened
                    // yet.
                    if (cancellationToken.IsCancellationRequested) return;
                    using (Stream dataFileStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
                    using (Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
                    {
                        // Truncating before signing prevents leftover bytes from a larger earlier
                        // output.
                        outputFileStream.SetLength(0);
                        // The data file's Name is passed alongside its stream, and asciiArmor is
                        // forwarded unchanged to choose the output format.
                        Owner.pgp.SignStream(dataFileStream, dataFile.Name, privateKeyFileStream, privateKeyPassword, outputFileStream, asciiArmor);
                    }
                });
            }
        }

        private sealed partial class DecryptFilePBEOperation
        {
            public PgpOperations Owner;
            public StorageFile encryptedFile;
            public string decryptionPassword;
            public StorageFile outputFile;

            public Task<string> DecryptFileWithPasswordAsync(CancellationToken cancellationToken)
            {
                // The closure captures this operation and the token so RunAsync can reach the
                // fields and check for cancellation.
                DecryptFileWithPasswordClosure closure = new DecryptFileWithPasswordClosure();
                closure.Owner = this;
                closure.cancellationToken = cancellationToken;
                // Because Task.Run is given a Func<Task<string>>, it returns a proxy task that
                // completes with the inner task's result, not a Task<Task<string>>.
                return Task.Run<string>(new Func<Task<string>>(closure.RunAsync));
            }

            internal sealed partial class DecryptFileWithPasswordClosure
            {
                /// <summary>
                /// Points back to the operation whose fields RunAsync reads.
                /// </summary>
                public DecryptFilePBEOperation Owner;
                public CancellationToken cancellationToken;
            }
        }
    }
}
