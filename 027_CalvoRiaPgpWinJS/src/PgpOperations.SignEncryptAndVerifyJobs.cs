/*
 * Each job here wraps a single call on the owner's shared pgp object in a background task, for
 * signing and encrypting or for verifying files and strings. A job holds its inputs in public
 * fields, which the code that builds it sets before calling its async method. Each method checks
 * the cancellation token once, before any stream is opened. It then opens the storage files it
 * needs, truncates any output file and makes a single synchronous pgp call. Verify jobs return
 * false, or a false result with empty text, when cancelled before they start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace CalvoRia.Pgp.WinJS
{
    /// <summary>
    /// WinJS interface for Javascript access
    /// </summary>
    internal sealed partial class PgpOperations
    {
        private partial class FileOperations
        {
            /// <summary>
            /// Reads a storage file and encrypt it, using the sender's private key for the signing.
            /// </summary>
            public Task RunAsync(CancellationToken cancellationToken)
            {
                // Task.Run keeps the blocking pgp work off the calling thread; the token is not
                // passed to Task.Run, so cancellation is seen only at the check below.
                return Task.Run(async () =>
                {
                    // This is the only cancellation check: once the streams are open, the pgp call
                    // runs to completion even if cancellation is requested.
                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        // The usings dispose in reverse order after the pgp call returns, so the
                        // output stream is closed and flushed before the task completes.
                        using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                        using (Stream senderPrivateKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
                        using (Stream recipientPublicKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
                        using (Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                        {
                            // OpenStreamForWriteAsync keeps the file's existing bytes, so without
                            // truncation a shorter result would leave old content trailing after
                            // the new output.
                            outputStream.SetLength(0);
                            // The file's name is passed with its content, and the integrity-check
                            // setting comes from the owner, so every job of that owner uses it.
                            Owner.pgp.SignAndEncryptStream(dataStream, dataFile.Name, senderPrivateKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream, outputStream, asciiArmor, Owner.withIntegrityCheck);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// This job signs and encrypts like the file-based job above, but takes both keys from the
        /// key store's Storage, chosen by sender and recipient user IDs, rather than from key
        /// files.
        /// </summary>
        private class SignAndEncryptJob
        {
            public PgpOperations owner;
            public StorageFile dataFile;
            /// <summary>
            /// Only its Storage is used, as the key source for the pgp call.
            /// </summary>
            public WinRTKeyStore keyStore;
            public string senderUserId;
            public string senderPrivateKeyPassword;
            public string recipientUserId;
            public StorageFile outputFile;
            public bool asciiArmor;

            public Task SignAndEncryptAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        using (Stream dataStream = await dataFile.OpenStreamForReadAsync())
                        using (Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                        {
                            // The output is truncated for the same reason as in the file-based
                            // job, so earlier content cannot survive past the new end.
                            outputStream.SetLength(0);
                            owner.pgp.SignAndEncryptStream(dataStream, dataFile.Name, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputStream, asciiArmor, owner.withIntegrityCheck);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Verifies a signed storage file and extracts its content.
        /// </summary>
        private class VerifyAndExtractJob
        {
            public PgpOperations owner;
            public StorageFile dataFile;
            public WinRTKeyStore keyStore;
            public StorageFile outputFile;

            public Task<bool> VerifyAndExtractAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        using (Stream inputStream = await dataFile.OpenStreamForReadAsync())
                        using (Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                        {
                            outputStream.SetLength(0);
                            // Returning from inside the usings disposes both streams before the
                            // task's result is available.
                            return owner.pgp.VerifyStream(inputStream, keyStore.Storage, outputStream);
                        }
                    }
                    // Reached only when cancelled before starting, so the caller gets the same
                    // false as for a failed verification.
                    return false;
                });
            }
        }

        /// <summary>
        /// Detaches the verify stoage file task.
        /// </summary>
        private class DetachedVerifyFileWithKeyStoreClosure
        {
            public PgpOperations owner;
            public StorageFile inputFile;
            public StorageFile signatureFile;
            public WinRTKeyStore keyStore;

            /// <summary>
            /// The detached signature is read from its own file, and there is no output stream
            /// because nothing is extracted.
            /// </summary>
            public Task<bool> VerifyFileAsync2(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        using (Stream inputStream = await inputFile.OpenStreamForReadAsync())
                        using (Stream signatureStream = await signatureFile.OpenStreamForReadAsync())
                        {
                            return owner.pgp.DetachedVerifyStream(inputStream, signatureStream, keyStore.Storage);
                        }
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Verifies the string from storage file asynchronously.
        /// </summary>
        private class DetachedVerifyStringClosure
        {
            public PgpOperations owner;
            public string message;
            public string signature;
            public StorageFile publicKeyFile;

            /// <summary>
            /// The message and signature are given as strings; only the public key comes from a
            /// file.
            /// </summary>
            public Task<bool> VerifyDetachedStringWithKeyFileAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                {
                    if (cancellationToken.IsCancellationRequested == false)
                    {
                        using (Stream publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                        {
                            return owner.pgp.DetachedVerifyString(message, signature, publicKeyStream);
                        }
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Verifies the string from KeyStore asynchronously.
        /// </summary>
        private class DetachedVerifyStringWithKeyStoreClosure
        {
            public PgpOperations owner;
            public string message;
            public string signature;
            public WinRTKeyStore keyStore;

            public Task<bool> VerifyDetachedStringAsync(CancellationToken cancellationToken)
            {
                // The lambda is not async because no file is opened; the key store's Storage is
                // passed straight to the pgp call.
                return Task.Run(() =>
               {
                   if (cancellationToken.IsCancellationRequested == false)
                   {
                       return owner.pgp.DetachedVerifyString(message, signature, keyStore.Storage);
                   }
                   return false;
               });
            }
        }

        private class VerifySignedStringJob
        {
            public PgpOperations owner;
            public string signedString;
            public StorageFile publicKeyFile;

            /// <summary>
            /// The pgp call returns a bool and a string, which are wrapped into a result object for
            /// the caller.
            /// </summary>
            public Task<SignatureVerificationResult> VerifySignedStringAsync(CancellationToken cancellationToken)
            {
                return Task.Run(async () =>
                    {
                        if (cancellationToken.IsCancellationRequested == false)
                        {
                            using (Stream publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                            {
                                // Item1 becomes the result's first constructor argument and Item2
                                // its second, keeping the tuple's order.
                                Tuple<bool, string> tres = owner.pgp.VerifyString(signedString, publicKeyStream);
                                return new SignatureVerificationResult(tres.Item1, tres.Item2);
                            }
                        }
                        // Cancellation before start gives false with empty text rather than a
                        // cancelled task.
                        return new SignatureVerificationResult(false, string.Empty);
                    });
            }
        }

        private partial class DecryptStringJob
        {
            /// <summary>
            /// These are public fields set directly by whoever builds the job, as with the other
            /// jobs; no constructor checks them.
            /// </summary>
            public PgpOperations owner;
            public string message;
            public StorageFile publicKeyFile;
            public string password;
        }
    }
}
