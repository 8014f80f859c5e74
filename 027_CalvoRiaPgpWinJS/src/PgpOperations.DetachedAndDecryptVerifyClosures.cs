/*
 * Runs PGP signing, verification and decryption on thread-pool tasks for WinRT callers. Each
 * closure class holds the inputs of one call, such as files, a key store or a password, plus an
 * Owner reference to the PgpOperations whose pgp object does the work. Its entry method stores
 * itself and the cancellation token in a capture object and passes that object's StartAsync to
 * Task.Run. StartAsync checks the token once, opens the StorageFiles as .NET streams, empties any
 * output file and then makes one synchronous pgp call while every stream is open.
 */
using System;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;

namespace CalvoRia.Pgp.WinJS
{
    internal sealed partial class PgpOperations : IPGPLibRTClass
    {
        private sealed partial class DetachedSignFileClosure
        {
            internal sealed partial class DetachedSignRunner
            {
                public async Task StartAsync()
                {
                    // The token is checked only here, so a cancellation requested after the files
                    // are opened does not stop the pgp call.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The three streams are disposed in reverse order when the block ends, after
                    // DetachedSignStream has returned.
                    using (Stream inputStream = await Owner.inputFile.OpenStreamForReadAsync())
                    using (Stream privateKeyStream = await Owner.privateKeyFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await Owner.outputFile.OpenStreamForWriteAsync())
                    {
                        // OpenStreamForWriteAsync does not truncate an existing file. Without this
                        // call, a 60-byte signature written over a 100-byte file would leave 40
                        // stale bytes at the end.
                        outputStream.SetLength(0);
                        Owner.Owner.pgp.DetachedSignStream(inputStream, privateKeyStream, Owner.privateKeyPassword, outputStream, Owner.asciiArmor);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the inputs for decrypting a file with keys taken from a WinRTKeyStore instead of a
        /// key file.
        /// </summary>
        private sealed class DecryptFileOperation2
        {
            public PgpOperations Owner;
            public StorageFile encryptedFile;
            public WinRTKeyStore keyStore;
            public string privateKeyPassword;
            public StorageFile outputFile;

            public Task<bool> DecryptFileAsync3(CancellationToken cancellationToken)
            {
                DecryptFileCapture capture = new DecryptFileCapture();
                capture.Owner = this;
                capture.cancellationToken = cancellationToken;
                // Task.Run with a Func<Task<bool>> unwraps the inner task, so the returned task
                // completes only when StartAsync's awaits and the decryption have finished.
                return Task.Run<bool>(new Func<Task<bool>>(capture.StartAsync));
            }

            internal sealed class DecryptFileCapture
            {
                public DecryptFileOperation2 Owner;
                public CancellationToken cancellationToken;

                public async Task<bool> StartAsync()
                {
                    // On cancellation it returns false without opening either file, so the output
                    // file is left as it was.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    using (Stream inputStream = await Owner.encryptedFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await Owner.outputFile.OpenStreamForWriteAsync())
                    {
                        // Empties the output before writing, so a shorter plaintext cannot leave
                        // earlier bytes behind.
                        outputStream.SetLength(0);
                        // The result comes from DecryptAndVerifyStream and is returned inside the
                        // using block, so both streams are disposed before the task completes.
                        return Owner.Owner.pgp.DecryptAndVerifyStream(inputStream, Owner.keyStore.Storage, Owner.privateKeyPassword, outputStream);
                    }
                }
            }
        }

        /// <summary>
        /// Like DecryptFileOperation2, but it takes the private key and the sender's public key as
        /// separate files.
        /// </summary>
        private sealed class DecryptVerifyFileClosure
        {
            public PgpOperations Owner;
            public StorageFile encryptedFile;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;
            public StorageFile senderPublicKeyFile;
            public StorageFile outputFile;

            public Task<bool> DecryptAndVerifyAsync(CancellationToken cancellationToken)
            {
                DecryptVerifyFileCapture capture = new DecryptVerifyFileCapture();
                capture.Owner = this;
                capture.cancellationToken = cancellationToken;
                return Task.Run<bool>(new Func<Task<bool>>(capture.StartAsync));
            }

            internal sealed class DecryptVerifyFileCapture
            {
                public DecryptVerifyFileClosure Owner;
                public CancellationToken cancellationToken;

                public async Task<bool> StartAsync()
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Four streams are open at once, and each must open without failing before the
                    // pgp call runs. Any that are already open are disposed if a later one throws.
                    using (Stream inputStream = await Owner.encryptedFile.OpenStreamForReadAsync())
                    using (Stream privateKeyStream = await Owner.privateKeyFile.OpenStreamForReadAsync())
                    using (Stream senderKeyStream = await Owner.senderPublicKeyFile.OpenStreamForReadAsync())
                    using (Stream outputStream = await Owner.outputFile.OpenStreamForWriteAsync())
                    {
                        outputStream.SetLength(0);
                        // This overload takes separate private-key and sender-key streams, unlike
                        // the key-store overload used by DecryptFileCapture.
                        return Owner.Owner.pgp.DecryptAndVerifyStream(inputStream, privateKeyStream, Owner.privateKeyPassword, senderKeyStream, outputStream);
                    }
                }
            }
        }

        /// <summary>
        /// Signs a string with a key chosen by userId from a key store, so no file stream is
        /// opened.
        /// </summary>
        private sealed class DetachedSignStringWithKeyStoreClosure
        {
            public PgpOperations Owner;
            public string message;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;

            public Task<string> SignAsync(CancellationToken cancellationToken)
            {
                // Because the delegate is a synchronous Func<string>, Task.Run runs the whole
                // signing on a pool thread with nothing to await.
                return Task.Run<string>(new Func<string>(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A cancelled call yields an empty string rather than a cancelled task.
                        return string.Empty;
                    }
                    return Owner.pgp.DetachedSignString(message, keyStore.Storage, userId, privateKeyPassword);
                }));
            }
        }

        /// <summary>
        /// Holds the data file, the detached signature file and the public key file needed to check
        /// a detached signature.
        /// </summary>
        private sealed class DetachedVerifyFileClosure
        {
            public PgpOperations Owner;
            public StorageFile inputFile;
            public StorageFile signatureFile;
            public StorageFile publicKeyFile;

            public Task<bool> VerifyAsync(CancellationToken cancellationToken)
            {
                VerifyFileCapture capture = new VerifyFileCapture();
                capture.Owner = this;
                capture.cancellationToken = cancellationToken;
                return Task.Run<bool>(new Func<Task<bool>>(capture.StartAsync));
            }

            internal sealed class VerifyFileCapture
            {
                public DetachedVerifyFileClosure Owner;
                public CancellationToken cancellationToken;

                /// <summary>
                /// Nothing is written here, so unlike the other captures no output file is opened
                /// or truncated.
                /// </summary>
                public async Task<bool> StartAsync()
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // The streams are opened in the order input, public key, signature, but they
                    // are passed to DetachedVerifyStream in the order input, signature, key.
                    using (Stream inputStream = await Owner.inputFile.OpenStreamForReadAsync())
                    using (Stream publicKeyStream = await Owner.publicKeyFile.OpenStreamForReadAsync())
                    using (Stream signatureStream = await Owner.signatureFile.OpenStreamForReadAsync())
                    {
                        return Owner.Owner.pgp.DetachedVerifyStream(inputStream, signatureStream, publicKeyStream);
                    }
                }
            }
        }

        /// <summary>
        /// Signs a string in memory with a private key read from a file, returning the signature as
        /// a string.
        /// </summary>
        private sealed class ArmoredSignOperation
        {
            public PgpOperations Owner;
            public string message;
            public StorageFile privateKeyFile;
            public string privateKeyPassword;

            public Task<string> SignAsync(CancellationToken cancellationToken)
            {
                ArmoredSignCapture capture = new ArmoredSignCapture();
                capture.Owner = this;
                capture.cancellationToken = cancellationToken;
                return Task.Run<string>(new Func<Task<string>>(capture.StartAsync));
            }

            internal sealed class ArmoredSignCapture
            {
                public ArmoredSignOperation Owner;
                public CancellationToken cancellationToken;

                public async Task<string> StartAsync()
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return string.Empty;
                    }

                    // Only the key is read from disk, and its stream is closed after
                    // DetachedSignString returns.
                    using (Stream keyStream = await Owner.privateKeyFile.OpenStreamForReadAsync())
                    {
                        // This overload takes a key stream and password with no userId, unlike the
                        // key-store variant.
                        return Owner.Owner.pgp.DetachedSignString(Owner.message, keyStream, Owner.privateKeyPassword);
                    }
                }
            }
        }

        private sealed partial class DetachedSignFileWithKeyStoreClosure
        {
            /// <summary>
            /// These fields are read by DetachedSignTasks after Task.Run starts, so changing them
            /// before the returned task completes would affect the running operation.
            /// </summary>
            public PgpOperations Owner;
            public StorageFile inputFile;
            public WinRTKeyStore keyStore;
            public string userId;
            public string privateKeyPassword;
            public StorageFile outputFile;
            public bool asciiArmor;

            public Task SignFileAsync3(CancellationToken cancellationToken)
            {
                DetachedSignTasks tasks = new DetachedSignTasks();
                tasks.Owner = this;
                tasks.cancellationToken = cancellationToken;
                // The non-generic Task.Run(Func<Task>) also unwraps, so callers awaiting the
                // result wait for the signing itself.
                return Task.Run(new Func<Task>(tasks.StartAsync));
            }

            internal sealed partial class DetachedSignTasks
            {
                /// <summary>
                /// The back-reference through which DetachedSignTasks reaches the closure's files,
                /// key store and password.
                /// </summary>
                public DetachedSignFileWithKeyStoreClosure Owner;
                public CancellationToken cancellationToken;
            }
        }
    }
}
