/*
 * Wraps synchronous detached-signature signing and verification calls on the pgp member in
 * thread-pool tasks, taking keys either from StorageFile objects or from a KeyStoreRT2's Storage.
 * Each method checks the cancellation token once, opens the files it needs as streams, passes them
 * to the matching pgp call and disposes them when that call returns or throws. Cancellation gives
 * a default result (no output, an empty string or false), not a canceled task, because the token
 * is not passed to Task.Run.
 */
using System;
using Windows.Storage;
using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace CalvoRia.Pgp.WinRT
{
    public sealed partial class PgpLibrary: IPGPLibRTClass
    {

        /// <summary>
        /// Writes a detached signature of inputFile into outputFile, using the private key read
        /// from privateKeyFile; asciiArmor chooses armored text output over binary.
        /// </summary>
        public Task DetachedSignFileAsync(
            StorageFile inputFile,
            StorageFile privateKeyFile,
            StorageFile outputFile,
            String privateKeyPassword,
            bool asciiArmor,
            CancellationToken cancellationToken)
        {

            return Task.Run(async () =>
            {

                // The token is checked only here, so a cancel requested after the streams open
                // does not stop signing. An early return leaves outputFile untouched and still
                // completes the task successfully.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                using (var inputStream = await inputFile.OpenStreamForReadAsync())
                using (var privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                using (var outputStream = await outputFile.OpenStreamForWriteAsync())
                {
                    // OpenStreamForWriteAsync keeps an existing file's contents, so truncating
                    // first stops bytes from a longer earlier file from trailing the new
                    // signature.
                    outputStream.SetLength(0);
                    pgp.DetachedSignStream(inputStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
                }

            });

        }

        /// <summary>
        /// Works like DetachedSignFileAsync, but the private key is selected by userId from
        /// keyStore.Storage instead of being read from a file.
        /// </summary>
        public Task DetachedSignFileToKeyStoreAsync(
            StorageFile inputFile,
            StorageFile outputFile,
            KeyStoreRT2 keyStore,
            String userId,
            String privateKeyPassword,
            bool asciiArmor,
            CancellationToken cancellationToken)
        {

            return Task.Run(async () =>
            {

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }


                using (var inputStream = await inputFile.OpenStreamForReadAsync())
                using (var outputStream = await outputFile.OpenStreamForWriteAsync())
                {
                    outputStream.SetLength(0);
                    pgp.DetachedSignStream(inputStream, keyStore.Storage, userId, privateKeyPassword, outputStream, asciiArmor);
                }

            });
        }


        public Task<string> DetachedSignStringAsync(
            String message,
            StorageFile privateKeyFile,
            string privateKeyPassword,
            CancellationToken cancellationToken)
        {

            return Task.Run(async () =>
            {

                if (cancellationToken.IsCancellationRequested)
                {
                    // On cancellation the task still succeeds, and an empty string is the only
                    // sign that no signature was made.
                    return string.Empty;
                }

                using (var privateKeyStream = await privateKeyFile.OpenStreamForReadAsync())
                {
                    return pgp.DetachedSignString(message, privateKeyStream, privateKeyPassword);
                }

            });

        }

        public Task<string> DetachedSignStringToKeyStoreAsync(
            String message,
            KeyStoreRT2 keyStore,
            String userId,
            string privateKeyPassword,
            CancellationToken cancellationToken)
        {
            // No file is opened here, so the lambda is synchronous and Task.Run only moves the
            // signing off the calling thread.
            return Task.Run(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return string.Empty;
                }

                return pgp.DetachedSignString(message, keyStore.Storage, userId, privateKeyPassword);

            });

        }



        public Task<bool> DetachedVerifyFileAsync(
            StorageFile inputFile,
            StorageFile publicKeyFile,
            StorageFile signatureFile,
            CancellationToken cancellationToken)
        {

            return Task.Run(async () =>
            {

                if (cancellationToken.IsCancellationRequested)
                {
                    // A false from cancellation cannot be told apart from a signature that failed
                    // to verify.
                    return false;
                }

                using (var inputStream = await inputFile.OpenStreamForReadAsync())
                using (var publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                using (var signatureStream = await signatureFile.OpenStreamForReadAsync())
                {
                    // The pgp call takes the signature stream before the key stream, which is the
                    // reverse of this method's parameter order, so swapping them would pass the
                    // key where the signature is expected.
                    return pgp.DetachedVerifyStream(inputStream, signatureStream, publicKeyStream);
                }

            });

        }

        public Task<bool> DetachedVerifyFileWithKeyStoreAsync(
            Windows.Storage.StorageFile inputFile,
            Windows.Storage.StorageFile signatureFile,
            KeyStoreRT2 keyStore,
            CancellationToken cancellationToken
            )
        {

            return Task.Run(async () =>
            {

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                using (var inputStream = await inputFile.OpenStreamForReadAsync())
                using (var signatureStream = await signatureFile.OpenStreamForReadAsync())
                {
                    // The public key is taken from keyStore.Storage rather than from a file, so
                    // only the data and signature files are opened.
                    return pgp.DetachedVerifyStream(inputStream, signatureStream, keyStore.Storage);
                }

            });

        }

        public Task<bool> DetachedVerifyStringAsync(
            string message,
            string signature,
            StorageFile publicKeyFile,
            CancellationToken cancellationToken
            )
        {

            return Task.Run(async () =>
            {

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                using (var publicKeyStream = await publicKeyFile.OpenStreamForReadAsync())
                {
                    // The message and the signature are passed as strings, so only the public key
                    // needs a file stream, and that stream is disposed after the call.
                    return pgp.DetachedVerifyString(message, signature, publicKeyStream);
                }

            });

        }

        public Task<bool> DetachedVerifyStringWithKeyStoreAsync(
            String message,
            String signature,
            KeyStoreRT2 keyStore,
            CancellationToken cancellationToken
            )
        {

            return Task.Run(() =>
            {

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // With no file to open this runs synchronously on the pool thread, and as
                // elsewhere false covers both cancellation and a failed check.
                return pgp.DetachedVerifyString(message, signature, keyStore.Storage);

            });

        }
    }
}
