/*
 * Runs PGP sign-and-encrypt, verification and detached-signing calls on the pgp member inside
 * Task.Run, so callers get awaitable tasks while the synchronous work happens off the calling
 * thread. Keys come from one of two places: a WinRTKeyStore, whose Storage is passed along with
 * user ids, or StorageFiles opened as read streams. Each method checks the cancellation token
 * once, before any file is opened. A cancelled call returns String.Empty or a false verification
 * result, or writes nothing. After that check the token is not looked at again.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using CalvoRia.Pgp.WinRT;
using Windows.Storage;
using System.IO;

namespace CalvoRia.Pgp.WinJS
{
    internal sealed partial class PgpOperations : IPGPLibRTClass
    {
        public async Task<string> SignAndEncryptStringV3Async(string message, WinRTKeyStore keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId, CancellationToken cancellationToken)
        {
            // Task.Run gets no token here, so a cancelled call still completes normally with
            // String.Empty and does not end as a cancelled task.
            return await Task.Run<string>(() => !cancellationToken.IsCancellationRequested ? pgp.SignAndEncryptStringV3(message, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId) : String.Empty);
        }

        public async Task<string> SignAndEncryptStringV3Async(string message, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, CancellationToken cancellationToken)
        {
            // Because the lambda is async, Task.Run unwraps the inner Task<string>, and awaiting
            // the outer task yields the string itself.
            return await Task.Run<string>(async () =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Both key streams stay open for the whole synchronous call. The using blocks
                    // dispose them in reverse order of opening, recipient first, whether the call
                    // returns or throws.
                    using ( Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
                    {
                        using ( Stream recipientKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
                        {
                            return pgp.SignAndEncryptStringV3(message, senderKeyStream, senderPrivateKeyPassword, recipientKeyStream);
                        }
                    }
                }
                return String.Empty;
            });
        }


        /// <summary>
        /// Same as the file-key overload below, except that the keys are looked up by user id in
        /// keyStore.Storage and no key files are opened.
        /// </summary>
        public async Task SignAndEncryptStreamV3Async(StorageFile dataFile, WinRTKeyStore keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId, StorageFile outputFile, bool asciiArmor, CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    using (Stream dataStream = await dataFile.OpenStreamForReadAsync()) 
                    { 
                        using ( Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                        {
                            // OpenStreamForWriteAsync opens an existing file at position 0 without
                            // truncating it. Resetting the length stops leftover bytes from
                            // surviving: a 100-byte old file given a 60-byte result would
                            // otherwise keep its last 40 bytes.
                            outputStream.SetLength(0);
                            // Besides the data stream, only the input file's Name is passed, not
                            // its path.
                            pgp.SignAndEncryptStreamV3(dataStream, dataFile.Name, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId, outputStream, asciiArmor);
                        }
                    }
                }
            });
        }

        public async Task SignAndEncryptStreamV3Async(StorageFile dataFile, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, StorageFile outputFile, bool asciiArmor, CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    using ( Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    {
                        using ( Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
                        {
                            using ( Stream recipientKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
                            {
                                using ( Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                                {
                                    // Truncation happens only after all four streams are open. If
                                    // opening any input or key file fails, the existing output
                                    // file is left untouched.
                                    outputStream.SetLength(0);
                                    pgp.SignAndEncryptStreamV3(dataStream, dataFile.Name, senderKeyStream, senderPrivateKeyPassword, recipientKeyStream, outputStream, asciiArmor);
                                }
                            }
                        }
                    }
                }
            });
        }

        public async Task<SignatureVerificationResult> VerifyStringV3Async(string signedString, WinRTKeyStore keyStore, CancellationToken cancellationToken)
        {
            return await Task.Run<SignatureVerificationResult>(() => {
                 // A cancelled verification returns the same shape as a failed one: false with an
                 // empty message.
                 if (cancellationToken.IsCancellationRequested)
                 {
                     return new SignatureVerificationResult(false, String.Empty);
                 }

                 String decryptedMessage;
                 // VerifyString returns the verification flag and fills decryptedMessage through
                 // its out parameter. Both go into the result unchanged.
                 bool isVerified = pgp.VerifyString(signedString, keyStore.Storage, out decryptedMessage);

                 return new SignatureVerificationResult(isVerified, decryptedMessage);
             });            
        }

        public async Task DetachedSignStreamV3Async(StorageFile inputFile, WinRTKeyStore keyStore, string userId, string privateKeyPassword, StorageFile outputFile, bool asciiArmor, CancellationToken cancellationToken)
        {
           await Task.Run(async () =>
           {
               if (!cancellationToken.IsCancellationRequested)
               {
                   // The input is only read. The output receives whatever DetachedSignStream
                   // writes, and the input is not copied into it.
                   using ( Stream inputStream = await inputFile.OpenStreamForReadAsync()) 
                   {
                       using ( Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                       {
                           outputStream.SetLength(0);
                           pgp.DetachedSignStream(inputStream, keyStore.Storage, userId, privateKeyPassword, outputStream, asciiArmor);
                       }
                   }
               }
           });
        }


        /// <summary>
        /// Non-V3 counterpart of the file-key string overload. It has the same open, call and
        /// dispose order but calls pgp.SignAndEncryptString, and unlike the other methods its name
        /// lacks the Async suffix.
        /// </summary>
        public async Task<string> SignAndEncryptString(string message, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, CancellationToken cancellationToken)
        {
            return await Task.Run<string>(async () =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    using ( Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
                    {
                        using ( Stream recipientKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
                        {
                            return pgp.SignAndEncryptString(message, senderKeyStream, senderPrivateKeyPassword, recipientKeyStream);
                        }
                    }
                }
                return String.Empty;
            });
        }

        public async Task<String> SignAndEncryptString(string message, WinRTKeyStore keyStore, string senderUserId, string senderPrivateKeyPassword, string recipientUserId, CancellationToken cancellationToken)
        {
            // Mirrors the key-store V3 string overload above, with the same rule that cancellation
            // yields String.Empty.
            return await Task.Run<string>(() => !cancellationToken.IsCancellationRequested ? pgp.SignAndEncryptString(message, keyStore.Storage, senderUserId, senderPrivateKeyPassword, recipientUserId) : String.Empty);
        }

        public async Task SignAndEncryptStream(StorageFile dataFile, StorageFile senderPrivateKeyFile, string senderPrivateKeyPassword, StorageFile recipientPublicKeyFile, StorageFile outputFile, bool asciiArmor, CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    using ( Stream dataStream = await dataFile.OpenStreamForReadAsync())
                    {
                        using ( Stream senderKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
                        {
                            using ( Stream recipientKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
                            {
                                using ( Stream outputStream = await outputFile.OpenStreamForWriteAsync())
                                {
                                    outputStream.SetLength(0);
                                    // Unlike the V3 stream overloads, no file name is passed to
                                    // the library here, only the streams and the asciiArmor flag.
                                    pgp.SignAndEncryptStream(dataStream, senderKeyStream, senderPrivateKeyPassword, recipientKeyStream, outputStream, asciiArmor);
                                }
                            }
                        }
                    }
                }
            });
        }
    }
}
