/*
 * Clear-signs, signs and encrypts files and strings with PGP by handing opened StorageFile streams
 * or key-store contents to the shared pgp object of a PgpOperations instance. Each request class
 * holds its inputs as public fields, which the caller sets before calling its async method; that
 * method runs the work through Task.Run. Every task checks the cancellation token once, before any
 * file is opened. If it was set, the task finishes without writing output, or returns an empty
 * string. File outputs are truncated to zero length before writing. The state machine struct
 * clear-signs through the key store by opening the input and then the output, resuming after each
 * pending open and disposing both streams once it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    internal sealed partial class PgpOperations
    {
        private sealed partial class ClearSignFileKeyStoreContext
        {
            internal sealed partial class ClearSignFileHandler
            {
                internal partial struct ClearSignFileKeyStoreStateMachine : IAsyncStateMachine
                {
                    /// <summary>
                    /// State -1 means running from the start, 0 means waiting for the input stream,
                    /// 1 means waiting for the output stream, and -2 means finished. For example,
                    /// if both opens are pending, the calls run -1→0, then 0→1, then 1→-2, and the
                    /// signing happens in the third call.
                    /// </summary>
                    void IAsyncStateMachine.MoveNext()
                    {
                        // This flag is cleared just before each suspending return, so the finally
                        // blocks don't close streams that the resumed call will still need. Each
                        // new call to MoveNext starts with it true again.
                        bool disposeStreams = true;
                        try
                        {
                            TaskAwaiter<Stream> awaiter;
                            // On resume at state 1 the input stream is already kept in the
                            // InputStream field, so the whole input-opening step is skipped.
                            if (State != 1)
                            {
                                if (State == 0)
                                {
                                    awaiter = Awaiter;
                                    // The stored awaiter is copied out and the field is reset, so
                                    // a completed awaiter is never read twice.
                                    Awaiter = default(TaskAwaiter<Stream>);
                                    State = -1;
                                }
                                else
                                {
                                    // Cancellation is checked only here. Once the input open has
                                    // begun, it is not looked at again. A cancelled request
                                    // completes as success, not as a cancelled task.
                                    if (Context.cancellationToken.IsCancellationRequested)
                                    {
                                        State = -2;
                                        Builder.SetResult();
                                        return;
                                    }
                                    awaiter = Context.Owner.dataFile.OpenStreamForReadAsync().GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        State = 0;
                                        Awaiter = awaiter;
                                        // The builder calls MoveNext again when the open
                                        // completes. Passing this by ref lets it keep the struct
                                        // together with its saved fields.
                                        Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        disposeStreams = false;
                                        return;
                                    }
                                }
                                // GetResult rethrows any failure of the open, which goes to the
                                // outer catch and faults the task.
                                InputStream = awaiter.GetResult();
                            }
                            try
                            {
                                // This inner try is also entered on resume at state 1, so the
                                // input stream's finally still guards it while the output stream
                                // is opened.
                                if (State != 1)
                                {
                                    awaiter = Context.Owner.outputFile.OpenStreamForWriteAsync().GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        State = 1;
                                        Awaiter = awaiter;
                                        Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        disposeStreams = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = Awaiter;
                                    Awaiter = default(TaskAwaiter<Stream>);
                                    State = -1;
                                }
                                OutputStream = awaiter.GetResult();
                                // Truncation stops a shorter result from leaving trailing bytes of
                                // an older, longer file.
                                OutputStream.SetLength(0);
                                try
                                {
                                    // The signing runs synchronously over the whole input. The
                                    // hash choice is mapped to the library's type by convertHash.
                                    Context.Owner.Owner.pgp.ClearSignStream(InputStream, Context.Owner.keyStore.Storage, Context.Owner.userId, Context.Owner.privateKeyPassword, PgpOperations.convertHash(Context.Owner.hashingAlgorithm), OutputStream);
                                }
                                finally
                                {
                                    // The output is disposed before the input, which reverses the
                                    // order in which they were opened.
                                    if (disposeStreams && OutputStream != null)
                                    {
                                        OutputStream.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                if (disposeStreams && InputStream != null)
                                {
                                    InputStream.Dispose();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures from opening, signing or disposal all fault the task, and
                            // -2 marks the machine as finished.
                            State = -2;
                            Builder.SetException(ex);
                            return;
                        }
                        State = -2;
                        Builder.SetResult();
                    }

                    [DebuggerHidden]
                    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                    {
                        Builder.SetStateMachine(stateMachine);
                    }
                }
            }
        }

        /// <summary>
        /// Inputs for clear-signing a file with a key from the key store. All fields must be set
        /// before ClearSignFileV3Async2 is called.
        /// </summary>
        private sealed class ClearSignFileV3Request
        {
            public PgpOperations Operations;
            public StorageFile dataFile;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;
            public StorageFile outputFile;

            public Task ClearSignFileV3Async2(CancellationToken cancellationToken)
            {
                // Task.Run unwraps the async lambda, so the returned task completes when signing
                // and disposal are done, not at the lambda's first await.
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // The nested usings dispose the output stream first, then the input, including
                    // when signing throws.
                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                    {
                        // Truncation stops a shorter result from leaving trailing bytes of an
                        // older file.
                        outputStream.SetLength(0);
                        Operations.pgp.ClearSignStreamV3(dataStream, keyStore.Storage, userId, privateKeyPassword, PgpOperations.convertHash(hashingAlgorithm), outputStream);
                    }
                });
            }
        }

        /// <summary>
        /// Inputs for clear-signing a string with a private key read from a file instead of the key
        /// store.
        /// </summary>
        private sealed class ClearSignStringV3Operation
        {
            public PgpOperations Operations;
            public string message;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            public InternalHashAlgorithm hashingAlgorithm;

            public Task<string> ClearSignStringV3Async2(CancellationToken cancellationToken)
            {
                return Task.Run<string>(async () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // On cancellation the result is an empty string, which the caller can't
                        // tell apart from an empty signature.
                        return string.Empty;
                    }
                    using (Stream keyStream = await privateKeyFile.OpenStreamForReadAsync())
                    {
                        // The key stream stays open for the whole signing call and is closed when
                        // the using block ends.
                        return Operations.pgp.ClearSignStringV3(message, keyStream, privateKeyPassword, PgpOperations.convertHash(hashingAlgorithm));
                    }
                });
            }
        }

        /// <summary>
        /// Inputs for encrypting a file to a recipient found in the key store by userId, with
        /// optional ASCII armor.
        /// </summary>
        private sealed class EncryptFileRequest
        {
            public PgpOperations Operations;
            public StorageFile dataFile;
            public WinRTKeyStore keyStore;
            public string userId;
            public StorageFile encryptedFile;
            public bool asciiArmor;

            public Task EncryptFileAsync3(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await encryptedFile.OpenStreamForWriteAsync())
                    {
                        outputStream.SetLength(0);
                        // The source file's name is passed along with its data, and the recipient
                        // key is looked up in the key store's storage.
                        Operations.pgp.EncryptStream(dataStream, dataFile.Name, keyStore.Storage, userId, outputStream, asciiArmor);
                    }
                });
            }
        }

        private sealed class EncryptStringRequest
        {
            public PgpOperations Operations;
            public string message;
            public WinRTKeyStore keyStore;
            public string userId;

            /// <summary>
            /// Nothing here is awaited, so the lambda is synchronous and simply runs on the thread
            /// pool.
            /// </summary>
            public Task<string> EncryptStringAsync2(CancellationToken cancellationToken)
            {
                return Task.Run<string>(() =>
                {
                    // If cancellation was requested, an empty string comes back instead of
                    // ciphertext.
                    return !cancellationToken.IsCancellationRequested ? Operations.pgp.EncryptString(message, keyStore.Storage, userId) : string.Empty;
                });
            }
        }

        /// <summary>
        /// Inputs for encrypting a string to a public key read from a file.
        /// </summary>
        private sealed class EncryptStringOperation
        {
            public PgpOperations Operations;
            public string message;
            public StorageFile publicKeyFile;

            public Task<string> EncryptStringWithKeyFileAsync(CancellationToken cancellationToken)
            {
                return Task.Run<string>(async () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return string.Empty;
                    }
                    using (Stream publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                    using (StreamReader publicKeyReader = new StreamReader(publicKeyStream))
                    {
                        // The whole key file is read as text, and StreamReader detects the
                        // encoding, with UTF-8 as the default. The message is encrypted only after
                        // the read completes.
                        return Operations.pgp.EncryptString(message, await publicKeyReader.ReadToEndAsync());
                    }
                });
            }
        }

        /// <summary>
        /// Inputs for encrypting a file to a public key read from a separate file.
        /// </summary>
        private sealed class EncryptFileOperation
        {
            public PgpOperations Operations;
            public StorageFile dataFile;
            public StorageFile publicKeyFile;
            public StorageFile encryptedFile;
            public bool asciiArmor;

            public Task EncryptFileWithKeyAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // Three streams are opened in turn, and they are disposed in reverse order
                    // when the block ends.
                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    using (Stream publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await encryptedFile.OpenStreamForWriteAsync())
                    {
                        outputStream.SetLength(0);
                        // This overload also passes the owner's withIntegrityCheck setting; the
                        // key-store file encryption doesn't pass it.
                        Operations.pgp.EncryptStream(dataStream, dataFile.Name, publicKeyStream, outputStream, asciiArmor, Operations.withIntegrityCheck);
                    }
                });
            }
        }

        /// <summary>
        /// Inputs for signing a string with a private key from the key store.
        /// </summary>
        private sealed class SignStringV3Request
        {
            public PgpOperations Operations;
            public string message;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;

            public Task<string> SignStringV3Async2(CancellationToken cancellationToken)
            {
                return Task.Run<string>(() =>
                {
                    // If cancellation was requested, an empty string comes back instead of the
                    // signed text.
                    return !cancellationToken.IsCancellationRequested ? Operations.pgp.SignStringV3(message, keyStore.Storage, userId, privateKeyPassword) : string.Empty;
                });
            }
        }

        private sealed partial class SignStringV3Operation
        {
            public PgpOperations Operations;
            public string message;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
        }
    }
}
