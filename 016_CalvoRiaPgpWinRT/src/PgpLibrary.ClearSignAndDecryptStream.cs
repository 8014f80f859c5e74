/*
 * Wraps the pgp helper's clear-sign and decrypt calls as WinRT async actions and operations over
 * StorageFile objects, strings or WinRT streams. Each method starts a thread-pool task through
 * AsyncInfo.Run and checks cancellation once, before any stream is opened. It then opens the
 * needed streams, truncates file outputs and hands everything to a synchronous pgp call. The
 * private key comes either from a key file or from a KeyStoreRT2's Storage, where the store
 * overloads that sign pick the key by userId. Cancellation requested after that first check is not
 * observed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace CalvoRia.Pgp.WinRT
{
    sealed partial class PgpLibrary : IPGPLibRTClass
    {
        IAsyncAction IPGPLibRTClass.ClearSignFileAsync(StorageFile dataFile,
                                     StorageFile privateKeyFile,
                                     StorageFile outputFile,
                                     string privateKeyPassword,
                                     InternalHashAlgorithm hashingAlgorithm
                                     )
        {
            // AsyncInfo.Run exposes the Task as the IAsyncAction that WinRT callers see, and
            // Task.Run keeps the file opening and signing off the caller's thread.
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                // This is the only cancellation check. An early return ends the task normally
                // without throwing, and once the streams are open the signing runs to the end.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // The stacked using blocks dispose the three streams in reverse order after the
                // sign call returns, so the output stream is closed last among what was opened
                // first.
                using (var dataStream = await dataFile.OpenStreamForReadAsync())
                using (var privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                using (var outputStream = await outputFile.OpenStreamForWriteAsync())
                {
                    // OpenStreamForWriteAsync keeps a file's existing bytes. If a 10 KB file is
                    // overwritten with a 4 KB signature, the last 6 KB of old data would remain
                    // unless the length is first set to zero.
                    outputStream.SetLength(0);
                    pgp.ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, convertHash(hashingAlgorithm), outputStream);
                }
            }));
        }

        IAsyncAction IPGPLibRTClass.ClearSignFileAsync(StorageFile dataFile,
                                     KeyStoreRT2 keyStore,
                                     string userId,
                                     string privateKeyPassword,
                                     StorageFile outputFile,
                                     InternalHashAlgorithm hashingAlgorithm)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                // No key file is opened here, because the key material comes from
                // keyStore.Storage.
                using (var dataStream = await dataFile.OpenStreamForReadAsync())
                using (var outputStream = await outputFile.OpenStreamForWriteAsync())
                {
                    outputStream.SetLength(0);
                    // The signing key is looked up by userId in the store instead of being read
                    // from a stream.
                    pgp.ClearSignStream(dataStream, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm), outputStream);
                }
            }));
        }


        IAsyncOperation<string> IPGPLibRTClass.ClearSignStringAsync(string message, 
                                         StorageFile privateKeyFile, 
                                         string privateKeyPassword, 
                                         InternalHashAlgorithm hashingAlgorithm)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                // On cancellation, callers get string.Empty instead of a signed message.
                if (cancellationToken.IsCancellationRequested)
                    return string.Empty;

                // Only the key file needs a stream, because the message is passed in memory as a
                // string.
                using (var privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                {
                    return pgp.ClearSignString(message, privateKeyStream, privateKeyPassword, convertHash(hashingAlgorithm));
                }
            }));
        }

        IAsyncOperation<string> IPGPLibRTClass.ClearSignStringAsync(string message, 
                                   KeyStoreRT2 keyStore, 
                                   string userId, 
                                   string privateKeyPassword,
                                   InternalHashAlgorithm hashingAlgorithm)
       {
            // There is nothing to await because no files are opened, so the lambda is synchronous
            // and the check and the signing happen in one expression.
            return AsyncInfo.Run(cancellationToken => Task.Run(() =>
            {
                return !cancellationToken.IsCancellationRequested
                    ? pgp.ClearSignString(message, keyStore.Storage, userId, privateKeyPassword, convertHash(hashingAlgorithm))
                    : string.Empty;
            }));
        }

        IAsyncOperation<string> IPGPLibRTClass.DecryptStreamAsync(StorageFile encryptedFile, 
                                                             StorageFile privateKeyFile,
                                                             StorageFile outputFile,
                                                             string privateKeyPassword)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return string.Empty;

                // The output file is opened last, after both input streams have opened.
                using (var encryptedStream = await encryptedFile.OpenStreamForReadAsync())
                using (var privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                using (var decryptedStream = await outputFile.OpenStreamForWriteAsync())
                {
                    // This truncates earlier content for the same reason as the clear-sign file
                    // overloads.
                    decryptedStream.SetLength(0);
                    // The string returned by pgp.DecryptStream becomes the operation's result, and
                    // the three streams are disposed only after the call returns.
                    return pgp.DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, decryptedStream);
                }
            }));
        }

        IAsyncOperation<string> IPGPLibRTClass.DecryptStreamAsync(StorageFile encryptedFile, 
                                   KeyStoreRT2 keyStore,
                                   string privateKeyPassword,
                                   StorageFile outputFile)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return string.Empty;

                using (var encryptedStream = await encryptedFile.OpenStreamForReadAsync())
                using (var decryptedStream = await outputFile.OpenStreamForWriteAsync())
                {
                    decryptedStream.SetLength(0);
                    return pgp.DecryptStream(encryptedStream, keyStore.Storage, privateKeyPassword, decryptedStream);
                }
            }));
        }

        IAsyncOperation<string> IPGPLibRTClass.DecryptStreamAsync(Windows.Storage.Streams.IInputStream encryptedStream, KeyStoreRT2 keyStore, string privateKeyPassword, Windows.Storage.Streams.IOutputStream outputStream)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return string.Empty;

                // The WinRT streams are wrapped as .NET streams for the pgp call. There is no
                // SetLength here, so what the output already holds stays with the caller, and so
                // does disposing the original WinRT streams.
                return await Task.Run(() => pgp.DecryptStream(System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(encryptedStream),
                                                              keyStore.Storage,
                                                              privateKeyPassword,
                                                              System.IO.WindowsRuntimeStreamExtensions.AsStreamForWrite(outputStream)));
            }));
        }
    }
}
