/*
 * Runs PGP encryption and clear-signing jobs off the calling thread, with one small class per kind
 * of call. The caller fills a class's public fields, then calls its async method. That method
 * checks the cancellation token once, opens the StorageFile inputs as .NET streams, empties any
 * output stream, and hands everything to the owning PgpOperations' pgp object. The token is only
 * checked before any stream is opened, so a call already under way runs to completion.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    internal sealed partial class PgpOperations : IPGPLibRTClass
    {
        private sealed partial class DecryptStringJob
        {
            internal sealed partial class DecryptStringRunner
            {
                /// <summary>
                /// Despite the enclosing names, the result is the string returned by
                /// pgp.EncryptStringPBE for the job's message, public key file and password.
                /// </summary>
                public async Task<string> StartAsync()
                {
                    // Cancellation yields an empty string rather than an exception, so by value
                    // alone a caller cannot tell a cancelled run from an empty result.
                    if (cancellationToken.IsCancellationRequested) return String.Empty;
                    // The key stream is disposed as soon as EncryptStringPBE returns, so that call
                    // must finish reading the key before returning.
                    using (Stream publicKeyStream = await job.publicKeyFile.OpenStreamForReadAsync())
                    {
                        return job.owner.pgp.EncryptStringPBE(job.message, publicKeyStream, job.password);
                    }
                }
            }
        }

        /// <summary>
        /// Caller-filled state for clear-signing a file with a private key file; the signed text
        /// goes to outputFile through ClearSignStreamV3.
        /// </summary>
        private sealed class ClearSignFileContext
        {
            public PgpOperations Owner;
            public StorageFile dataFile;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;
            public StorageFile outputFile;

            public Task ClearSignFileAsync2(CancellationToken cancellationToken)
            {
                // The Task.Run overload for async lambdas unwraps the inner task. The returned
                // Task therefore completes, or faults, only when the signing itself has finished.
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    // The streams open in order: data, then key, then output. If a later open
                    // throws, the streams already opened are still disposed by the enclosing
                    // usings.
                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                    {
                        // OpenStreamForWriteAsync keeps the existing bytes, so the stream is
                        // truncated first. Without this, writing a 600-byte result over a
                        // 1000-byte file would leave 400 stale bytes at its end.
                        outputStream.SetLength(0);
                        Owner.pgp.ClearSignStreamV3(dataStream, privateKeyStream, privateKeyPassword, convertHash(hashingAlgorithm), outputStream);
                    }
                });
            }
        }

        /// <summary>
        /// Caller-filled state for password-only encryption of a file into encryptedFile,
        /// optionally ASCII-armored.
        /// </summary>
        private sealed class EncryptFilePBEOperation
        {
            public PgpOperations Owner;
            public StorageFile dataFile;
            public string password;
            public StorageFile encryptedFile;
            public bool asciiArmor;

            public Task EncryptFileAsync2(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream encryptedStream = await encryptedFile.OpenStreamForWriteAsync())
                    {
                        encryptedStream.SetLength(0);
                        // The source file's name is passed along with its data. withIntegrityCheck
                        // is read from the owner when the task runs, not when the fields are set.
                        Owner.pgp.EncryptStreamPBE(dataStream, dataFile.Name, password, encryptedStream, asciiArmor, Owner.withIntegrityCheck);
                    }
                });
            }
        }

        /// <summary>
        /// Same flow as the password-only class, but it also opens a public key file and passes
        /// that stream to another EncryptStreamPBE overload.
        /// </summary>
        private sealed class EncryptFilePBEWithKeyOperation
        {
            public PgpOperations Owner;
            public StorageFile dataFile;
            public StorageFile publicKeyFile;
            public string password;
            public StorageFile encryptedFile;
            public bool asciiArmor;

            public Task EncryptFileWithKeyAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                    using (Stream encryptedStream = await encryptedFile.OpenStreamForWriteAsync())
                    {
                        encryptedStream.SetLength(0);
                        Owner.pgp.EncryptStreamPBE(dataStream, dataFile.Name, publicKeyStream, password, encryptedStream, asciiArmor, Owner.withIntegrityCheck);
                    }
                });
            }
        }

        /// <summary>
        /// Identical to ClearSignFileContext except that it calls ClearSignStream instead of
        /// ClearSignStreamV3.
        /// </summary>
        private sealed class ClearSignFileLegacyContext
        {
            public PgpOperations Owner;
            public StorageFile dataFile;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;
            public StorageFile outputFile;

            public Task ClearSignFileLegacyAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                    {
                        outputStream.SetLength(0);
                        Owner.pgp.ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, convertHash(hashingAlgorithm), outputStream);
                    }
                });
            }
        }

        /// <summary>
        /// Signs an in-memory string. The key comes from keyStore.Storage and userId rather than
        /// from a key file, so no streams are opened.
        /// </summary>
        private sealed class ClearSignStringContext
        {
            public PgpOperations Owner;
            public string message;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;

            public Task<string> ClearSignStringAsync2(CancellationToken cancellationToken)
            {
                // The lambda is synchronous, so Task.Run simply moves ClearSignStringV3 onto the
                // thread pool.
                return Task.Run<String>(() =>
                {
                    if (cancellationToken.IsCancellationRequested) return string.Empty;
                    else return Owner.pgp.ClearSignStringV3(message, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm));
                });
            }
        }

        private sealed partial class ClearSignFileKeyStoreContext
        {
            public PgpOperations Owner;
            public StorageFile dataFile;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;
            public StorageFile outputFile;

            public Task ClearSignFileKeyStoreAsync(CancellationToken cancellationToken)
            {
                // The handler carries this context and the token into the Func<Task> overload of
                // Task.Run, which unwraps the task that StartAsync returns.
                ClearSignFileHandler handler = new ClearSignFileHandler();
                handler.Owner = this;
                handler.cancellationToken = cancellationToken;
                return Task.Run(new Func<Task>(handler.StartAsync));
            }

            internal sealed partial class ClearSignFileHandler
            {
                /// <summary>
                /// Points back to the context, so Owner.Owner reaches the PgpOperations instance
                /// that holds pgp.
                /// </summary>
                public ClearSignFileKeyStoreContext Owner;
                public CancellationToken cancellationToken;

                public async Task StartAsync()
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    using (Stream dataStream = await Owner.dataFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await Owner.outputFile.OpenStreamForWriteAsync())
                    {
                        outputStream.SetLength(0);
                        // Uses the ClearSignStream overload that takes the key store and a user
                        // id, so only the data and output files are opened.
                        Owner.Owner.pgp.ClearSignStream(dataStream, Owner.keyStore.Storage, Owner.userId, Owner.privateKeyPassword, convertHash(Owner.hashingAlgorithm), outputStream);
                    }
                }
            }
        }
    }
}
