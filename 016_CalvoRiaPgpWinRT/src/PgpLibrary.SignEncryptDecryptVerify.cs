/*
 * Exposes PGP sign-and-encrypt and decrypt-and-verify as Windows Runtime async actions and
 * operations by wrapping synchronous calls on the pgp field. Each method runs its work on the
 * thread pool through Task.Run inside AsyncInfo.Run. It checks the cancellation token once, before
 * any file is opened, then opens the needed StorageFile streams and hands them to pgp. Keys come
 * either from separate key files opened as read streams or from the Storage of a KeyStoreRT2,
 * chosen by user IDs. The using blocks dispose the streams as soon as the synchronous pgp call
 * returns, so pgp must be done with them by then.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace CalvoRia.Pgp.WinRT
{
    public sealed partial class PgpLibrary
    {
        /// <summary>
        /// Signs with the sender's private key from the store and encrypts for the recipient,
        /// writing the result to outputFile. The data file's Name is passed along with its content,
        /// and the instance's withIntegrityCheck value is used, since there is no parameter for it.
        /// </summary>
        public IAsyncAction SignAndEncryptStreamAsync(
            StorageFile dataFile,
            StorageFile outputFile,
            KeyStoreRT2 keyStore,
            string senderUserId,
            string senderPrivateKeyPassword,
            string recipientUserId,
            Boolean asciiArmor)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                // Cancellation is checked only here; once the streams are open, the work runs to
                // completion whatever the token does.
                if (cancellationToken.IsCancellationRequested) return;
                using (Stream inputFileStream = await dataFile.OpenStreamForReadAsync())
                using (Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
                {
                    // OpenStreamForWriteAsync does not truncate an existing file, so without this
                    // a shorter output would leave stale trailing bytes from the file's previous
                    // contents.
                    outputFileStream.SetLength(0);
                    pgp.SignAndEncryptStream(inputFileStream, dataFile.Name, keyStore.Storage,
                        senderUserId, senderPrivateKeyPassword,
                        recipientUserId, outputFileStream, asciiArmor, withIntegrityCheck);
                }
            }));
        }


        /// <summary>
        /// Reads both keys from separate files instead of a key store; the string that pgp produces
        /// is returned as the operation's result.
        /// </summary>
        public IAsyncOperation<string> SignAndEncryptStringAsync(
            string message,
            StorageFile senderPrivateKeyFile,
            StorageFile recipientPublicKeyFile,
            string senderPrivateKeyPassword)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                // A cancelled call completes with an empty string instead of throwing.
                if (cancellationToken.IsCancellationRequested) return String.Empty;
                using (Stream senderPrivateKeyStream = await senderPrivateKeyFile.OpenStreamForReadAsync())
                using (Stream recipientPublicKeyStream = await recipientPublicKeyFile.OpenStreamForReadAsync())
                {
                    return pgp.SignAndEncryptString(message, senderPrivateKeyStream,
                        senderPrivateKeyPassword, recipientPublicKeyStream);
                }
            }));
        }

        public IAsyncOperation<string> SignAndEncryptStringAsync(
            string message,
            KeyStoreRT2 keyStore,
            string senderUserId,
            string senderPrivateKeyPassword,
            string recipientUserId)
        {
            // Nothing is opened or awaited here, so the lambda is synchronous; pgp finds both keys
            // in keyStore.Storage by user ID.
            return AsyncInfo.Run(cancellationToken => Task.Run(() =>
            {
                if (cancellationToken.IsCancellationRequested) return String.Empty;
                return pgp.SignAndEncryptString(message, keyStore.Storage, senderUserId,
                    senderPrivateKeyPassword, recipientUserId);
            }));
        }

        /// <summary>
        /// The bool comes straight from pgp.DecryptAndVerifyStream, which also writes the decrypted
        /// data into outputFile.
        /// </summary>
        public IAsyncOperation<bool> DecryptAndVerifyStreamAsync(
          StorageFile encryptedFile,
          StorageFile privateKeyFile,
          StorageFile senderPublicKeyFile,
          StorageFile outputFile,
          String privateKeyPassword)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                // A cancelled call reports false without opening or touching any of the files.
                if (cancellationToken.IsCancellationRequested) return false;
                using (Stream inputEncryptedFileStream = await encryptedFile.OpenStreamForReadAsync())
                using (Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
                using (Stream senderPublicKeyFileStream = await senderPublicKeyFile.OpenStreamForReadAsync())
                using (Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
                {
                    // Truncated for the same reason as in SignAndEncryptStreamAsync, so the output
                    // holds only the newly decrypted bytes.
                    outputFileStream.SetLength(0);
                    return pgp.DecryptAndVerifyStream(inputEncryptedFileStream,
                        privateKeyFileStream, privateKeyPassword,
                        senderPublicKeyFileStream,
                        outputFileStream);
                }
            }));
        }
 
        /// <summary>
        /// Key-store variant: no user IDs are passed, so pgp has to find both the decryption key
        /// and the sender's public key in keyStore.Storage.
        /// </summary>
        public IAsyncOperation<bool> DecryptAndVerifyStreamAsync(
             StorageFile encryptedFile,
             KeyStoreRT2 keyStore,
             String privateKeyPassword,
             StorageFile outputFile)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested) return false;
                using (Stream inputEncryptedFileStream = await encryptedFile.OpenStreamForReadAsync())
                using (Stream outputFileStream = await outputFile.OpenStreamForWriteAsync())
                {
                    outputFileStream.SetLength(0);
                    return pgp.DecryptAndVerifyStream(inputEncryptedFileStream,
                        keyStore.Storage, privateKeyPassword, outputFileStream);
                }
            }));
        }


        public IAsyncOperation<SignatureVerificationResult> DecryptAndVerifyStringAsync(
            String message,
            StorageFile privateKeyFile,
            StorageFile senderPublicKeyFile,
            String privateKeyPassword)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(async () =>
            {
                // Cancellation yields an unverified result with an empty message.
                if (cancellationToken.IsCancellationRequested) return new SignatureVerificationResult(false, string.Empty);
                using (Stream privateKeyFileStream = await privateKeyFile.OpenStreamForReadAsync())
                using (Stream senderPublicKeyFileStream = await senderPublicKeyFile.OpenStreamForReadAsync())
                {
                    String originalMessage;
                    Boolean verified;
                    // The flag and the out message are packed into one
                    // SignatureVerificationResult, because an IAsyncOperation can carry only a
                    // single result value.
                    verified = pgp.DecryptAndVerifyString(message, privateKeyFileStream, privateKeyPassword,
                        senderPublicKeyFileStream, out originalMessage);
                    return new SignatureVerificationResult(verified, originalMessage);
                }
            }));
        }

        public IAsyncOperation<SignatureVerificationResult> DecryptAndVerifyStringAsync(
            String message,
            KeyStoreRT2 keyStore,
            String privateKeyPassword)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(() =>
            {
                if (cancellationToken.IsCancellationRequested) return new SignatureVerificationResult(false, string.Empty);
                String originalMessage;
                Boolean verified;
                // Same packing as the key-file overload, but both keys come from keyStore.Storage.
                verified = pgp.DecryptAndVerifyString(message, keyStore.Storage, privateKeyPassword, out originalMessage);
                return new SignatureVerificationResult(verified, originalMessage);
            }));
        }
    }
}
