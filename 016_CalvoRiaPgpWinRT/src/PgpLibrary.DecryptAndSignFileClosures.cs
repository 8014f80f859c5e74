/*
 * Runs the library's PGP decrypt and sign calls on the thread pool for WinRT callers. Each state
 * class holds one call's arguments and a PgpLibrary reference. Its async method builds a worker
 * that carries that state and a cancellation token, then passes the worker's async method to
 * Task.Run, which unwraps the inner task so callers receive the result directly. A worker checks
 * the token once, opens the StorageFile streams it needs, truncates any output file and makes one
 * synchronous call on Library.pgp. A cancelled token yields string.Empty for decrypts and a plain
 * return for signs, and no file is opened.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CalvoRia.Pgp.WinRT
{
    public sealed partial class PgpLibrary : IPGPLibRTClass
    {
        private sealed partial class DecryptStreamWorker
        {
            /// <summary>
            /// Checks the token once, then runs the synchronous decrypt on the thread pool. The
            /// token is not passed to Task.Run or to the decrypt, so cancelling after this check
            /// has no effect.
            /// </summary>
            internal async Task<string> RunStringOperationAsync()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return string.Empty;
                }
                // The delegate is built on first use and stored back in Args.DecryptFunc, so a
                // later call on the same context reuses it instead of allocating a new one.
                return await Task.Run<string>(Args.DecryptFunc ?? (Args.DecryptFunc = new Func<string>(Args.DecryptStreamSync)));
            }
        }

        /// <summary>
        /// Arguments for a decrypt between WinRT streams, where the private key is read from a
        /// stream rather than from a key store.
        /// </summary>
        private sealed class DecryptStreamContext
        {
            public IInputStream encryptedStream;
            public IInputStream privateKeyStream;
            public string privateKeyPassword;
            public IOutputStream outputStream;
            public PgpLibrary Library;
            public Func<string> DecryptFunc;

            /// <summary>
            /// The work passes through Task.Run twice: once here for the worker's async method, and
            /// once inside that method for DecryptStreamSync.
            /// </summary>
            internal Task<string> DecryptStreamAsync3(CancellationToken cancellationToken)
            {
                DecryptStreamWorker worker = new DecryptStreamWorker();
                worker.Args = this;
                worker.cancellationToken = cancellationToken;
                return Task.Run<string>(new Func<Task<string>>(worker.RunStringOperationAsync));
            }

            /// <summary>
            /// Adapts the WinRT streams to .NET Stream objects and returns the string from the
            /// library's DecryptStream. None of the streams is disposed here, so the caller still
            /// owns them.
            /// </summary>
            internal string DecryptStreamSync()
            {
                return Library.pgp.DecryptStream(encryptedStream.AsStreamForRead(), privateKeyStream.AsStreamForRead(), privateKeyPassword, outputStream.AsStreamForWrite());
            }
        }

        private sealed class FileDecryptWorker
        {
            public CancellationToken cancellationToken;
            public DecryptFileWithKeyStoreState Context;

            /// <summary>
            /// Decrypts one file into another with a key taken from a key store rather than from a
            /// key file.
            /// </summary>
            internal async Task<string> RunFileDecrypt()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return string.Empty;
                }
                // The input is opened before the output, and the nested using blocks dispose them
                // in reverse order, so the output file is closed first.
                using (Stream inputStream = await Context.encryptedFile.OpenStreamForReadAsync())
                {
                    using (Stream outputStream = await Context.outputFile.OpenStreamForWriteAsync())
                    {
                        // OpenStreamForWriteAsync opens an existing file without clearing it.
                        // Setting the length to zero stops shorter output from leaving stale
                        // bytes. For example, writing 40 bytes over a 100-byte file would
                        // otherwise leave bytes 40 to 99 in place.
                        outputStream.SetLength(0);
                        // The key comes from the key store's Storage, so no key stream is opened
                        // or disposed here.
                        return Context.Library.pgp.DecryptStream(inputStream, Context.keyStore.Storage, Context.privateKeyPassword, outputStream);
                    }
                }
            }
        }

        private sealed class DecryptFileWithKeyStoreState
        {
            public StorageFile encryptedFile;
            public StorageFile outputFile;
            public KeyStoreRT2 keyStore;
            public string privateKeyPassword;
            public PgpLibrary Library;

            internal Task<string> DecryptFileAsync2(CancellationToken cancellationToken)
            {
                FileDecryptWorker worker = new FileDecryptWorker();
                worker.Context = this;
                worker.cancellationToken = cancellationToken;
                return Task.Run<string>(new Func<Task<string>>(worker.RunFileDecrypt));
            }
        }

        private sealed class KeyFileStringDecryptWorker
        {
            public CancellationToken cancellationToken;
            public DecryptStringState Context;

            /// <summary>
            /// Only the private key is a file here. The ciphertext and the result are strings, so
            /// no output file is involved.
            /// </summary>
            internal async Task<string> RunKeyFileStringDecrypt()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return string.Empty;
                }
                // The key stream is disposed as soon as DecryptString returns, so the key can be
                // read only during that call.
                using (Stream privateKeyStream = await Context.privateKeyFile.OpenStreamForReadAsync())
                {
                    return Context.Library.pgp.DecryptString(Context.encryptedString, privateKeyStream, Context.privateKeyPassword);
                }
            }
        }

        private sealed class DecryptStringState
        {
            public StorageFile privateKeyFile;
            public string encryptedString;
            public string privateKeyPassword;
            public PgpLibrary Library;

            internal Task<string> DecryptStringWithKeyFileAsync(CancellationToken cancellationToken)
            {
                KeyFileStringDecryptWorker worker = new KeyFileStringDecryptWorker();
                worker.Context = this;
                worker.cancellationToken = cancellationToken;
                return Task.Run<string>(new Func<Task<string>>(worker.RunKeyFileStringDecrypt));
            }
        }

        private sealed class DecryptStringWithKeyStoreState
        {
            public string encryptedString;
            public KeyStoreRT2 keyStore;
            public string privateKeyPassword;
            public PgpLibrary Library;

            /// <summary>
            /// This state needs no separate worker class, because the lambda captures the token and
            /// fields directly. The token is still checked only once, on the thread-pool thread,
            /// before decrypting.
            /// </summary>
            internal Task<string> DecryptStringWithKeyStoreAsync2(CancellationToken cancellationToken)
            {
                return Task.Run<string>(new Func<string>(() =>
                {
                    return !cancellationToken.IsCancellationRequested ? Library.pgp.DecryptString(encryptedString, keyStore.Storage, privateKeyPassword) : string.Empty;
                }));
            }
        }

        private sealed class FileDecryptPbeWorker
        {
            public CancellationToken cancellationToken;
            public DecryptFilePbeState Context;

            /// <summary>
            /// Password-based decrypt: only the passphrase is needed, with no key file or key
            /// store.
            /// </summary>
            internal async Task<string> RunFileDecryptPbe()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return string.Empty;
                }
                using (Stream inputStream = await Context.encryptedFile.OpenStreamForReadAsync())
                {
                    using (Stream outputStream = await Context.outputFile.OpenStreamForWriteAsync())
                    {
                        // Same truncation as in the key-store file decrypt, so leftover bytes from
                        // an older, longer output file are removed.
                        outputStream.SetLength(0);
                        return Context.Library.pgp.DecryptStreamPBE(inputStream, Context.decryptionPassword, outputStream);
                    }
                }
            }
        }

        private sealed class DecryptFilePbeState
        {
            public StorageFile encryptedFile;
            public StorageFile outputFile;
            public string decryptionPassword;
            public PgpLibrary Library;

            internal Task<string> DecryptFilePbeAsync(CancellationToken cancellationToken)
            {
                FileDecryptPbeWorker worker = new FileDecryptPbeWorker();
                worker.Context = this;
                worker.cancellationToken = cancellationToken;
                return Task.Run<string>(new Func<Task<string>>(worker.RunFileDecryptPbe));
            }
        }

        private sealed class SignFileWorker
        {
            public CancellationToken cancellationToken;
            public SignFileContext Context;

            /// <summary>
            /// Opens the data, key and output files in that order. If opening a later file throws,
            /// the streams already opened are still disposed by their using blocks.
            /// </summary>
            internal async Task RunSignFile()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                using (Stream dataStream = await Context.dataFile.OpenStreamForReadAsync())
                {
                    using (Stream privateKeyStream = await Context.privateKeyFile.OpenStreamForReadAsync())
                    {
                        using (Stream outputStream = await Context.outputFile.OpenStreamForWriteAsync())
                        {
                            outputStream.SetLength(0);
                            // Passes the data file's Name together with its content, and forwards
                            // asciiArmor unchanged. Nothing is returned, so the signed bytes exist
                            // only in the output file.
                            Context.Library.pgp.SignStream(dataStream, Context.dataFile.Name, privateKeyStream, Context.privateKeyPassword, outputStream, Context.asciiArmor);
                        }
                    }
                }
            }
        }

        private sealed class SignFileContext
        {
            public StorageFile dataFile;
            public StorageFile privateKeyFile;
            public StorageFile outputFile;
            public string privateKeyPassword;
            public bool asciiArmor;
            public PgpLibrary Library;

            /// <summary>
            /// Returns a plain Task, so callers learn of completion or a thrown error but receive
            /// no value.
            /// </summary>
            internal Task SignFileAsync3(CancellationToken cancellationToken)
            {
                SignFileWorker worker = new SignFileWorker();
                worker.Context = this;
                worker.cancellationToken = cancellationToken;
                return Task.Run(new Func<Task>(worker.RunSignFile));
            }
        }

        private sealed class SignFileV3Worker
        {
            public CancellationToken cancellationToken;
            public SignFileV3Context Context;

            /// <summary>
            /// Follows the same steps as RunSignFile, except that the final call is SignStreamV3
            /// instead of SignStream.
            /// </summary>
            internal async Task RunSignFileV3()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                using (Stream dataStream = await Context.dataFile.OpenStreamForReadAsync())
                {
                    using (Stream privateKeyStream = await Context.privateKeyFile.OpenStreamForReadAsync())
                    {
                        using (Stream outputStream = await Context.outputFile.OpenStreamForWriteAsync())
                        {
                            // Clears the existing output before signing, so a smaller signature
                            // does not keep the tail of an older file.
                            outputStream.SetLength(0);
                            Context.Library.pgp.SignStreamV3(dataStream, Context.dataFile.Name, privateKeyStream, Context.privateKeyPassword, outputStream, Context.asciiArmor);
                        }
                    }
                }
            }
        }

        private sealed class SignFileV3Context
        {
            public StorageFile dataFile;
            public StorageFile privateKeyFile;
            public StorageFile outputFile;
            public string privateKeyPassword;
            public bool asciiArmor;
            public PgpLibrary Library;

            /// <summary>
            /// Built like SignFileAsync3. The worker's task is unwrapped by Task.Run, so waiting on
            /// the result also waits for the file streams to close.
            /// </summary>
            internal Task SignFileV3Async2(CancellationToken cancellationToken)
            {
                SignFileV3Worker worker = new SignFileV3Worker();
                worker.Context = this;
                worker.cancellationToken = cancellationToken;
                return Task.Run(new Func<Task>(worker.RunSignFileV3));
            }
        }

        private sealed partial class PendingFileWorker
        {
            /// <summary>
            /// Same layout as the other workers: the token checked at the start of the run and the
            /// state object it reads its arguments from.
            /// </summary>
            public CancellationToken cancellationToken;
            public PendingFileContext Context;
        }
    }
}
