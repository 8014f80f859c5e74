/*
 * Exposes asynchronous versions of the sign-and-encrypt and signed-data extraction operations by
 * running the matching synchronous PGPLib methods on the thread pool through Task.Run. Each
 * wrapper checks some of its arguments for null, then passes every argument unchanged to the
 * synchronous overload of the same shape: key files, a KeyStore with user IDs or hex key IDs, a
 * KeyStore with numeric key IDs, or streams. No state is added here; all work and any state belong
 * to the inherited synchronous methods.
 */
namespace CalvoRia.Pgp
{
    using Org.BouncyCastle.Openssl;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Utilities;
    using System;
    using System.IO;
    using System.Threading.Tasks;

    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Because the method is async, an ArgumentNullException thrown here is stored in the
        /// returned Task and raised at the await, not when the method is called. The message and
        /// password are not checked and go straight to the synchronous method.
        /// </summary>
        public async Task<string> SignAndEncryptStringAsync(string message, string senderPrivateKeyFile, string senderPrivateKeyPassword, string recipientPublicKeyFile)
        {
            if (senderPrivateKeyFile == null)
            {
                throw new ArgumentNullException("senderPrivateKeyFile");
            }
            if (recipientPublicKeyFile == null)
            {
                throw new ArgumentNullException("recipientPublicKeyFile");
            }
            return await Task.Run<string>(() => SignAndEncryptString(message, senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile));
        }

        /// <summary>
        /// Only the key store is checked; the user ID or hex key ID strings are handed on
        /// unchecked, so any lookup failure comes from the synchronous overload when the task is
        /// awaited.
        /// </summary>
        public async Task<string> SignAndEncryptStringAsync(string message, KeyStore keyStore, string senderUserIdOrHexKeyId, string senderPrivateKeyPassword, string recipientUserIdOrHexKeyId)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run<string>(() => SignAndEncryptString(message, keyStore, senderUserIdOrHexKeyId, senderPrivateKeyPassword, recipientUserIdOrHexKeyId));
        }

        /// <summary>
        /// Same as the string-ID overload, but the sender and recipient keys are chosen by numeric
        /// key ID.
        /// </summary>
        public async Task<string> SignAndEncryptStringAsync(string message, KeyStore keyStore, long senderKeyId, string senderPrivateKeyPassword, long recipientKeyId)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            return await Task.Run<string>(() => SignAndEncryptString(message, keyStore, senderKeyId, senderPrivateKeyPassword, recipientKeyId));
        }

        /// <summary>
        /// The data, output and both key file paths are checked before the thread-pool task starts,
        /// so a missing path fails without queuing work. The password is not checked. asciiArmor
        /// passes through unchanged.
        /// </summary>
        public async Task SignAndEncryptFileAsync(string dataFile, string senderPrivateKeyFile, string senderPrivateKeyPassword, string recipientPublicKeyFile, string outputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (senderPrivateKeyFile == null)
            {
                throw new ArgumentNullException("senderPrivateKeyFile");
            }
            if (recipientPublicKeyFile == null)
            {
                throw new ArgumentNullException("recipientPublicKeyFile");
            }
            await Task.Run(() => SignAndEncryptFile(dataFile, senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile, outputFile, asciiArmor));
        }

        /// <summary>
        /// The key store replaces both key file paths, so it is checked in their place; the sender
        /// and recipient identifier strings are not.
        /// </summary>
        public async Task SignAndEncryptFileAsync(string dataFile, KeyStore keyStore, string senderPrivateKeyUserIdOrHexKeyId, string senderPrivateKeyPassword, string recipientPublicKeyFileUserIdOrHexKeyId, string outputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            await Task.Run(() => SignAndEncryptFile(dataFile, keyStore, senderPrivateKeyUserIdOrHexKeyId, senderPrivateKeyPassword, recipientPublicKeyFileUserIdOrHexKeyId, outputFile, asciiArmor));
        }

        /// <summary>
        /// Numeric key IDs are value types and cannot be null, so only the file paths and key store
        /// are checked.
        /// </summary>
        public async Task SignAndEncryptFileAsync(string dataFile, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword, long recipientPublicKeyId, string outputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            await Task.Run(() => SignAndEncryptFile(dataFile, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputFile, asciiArmor));
        }

        /// <summary>
        /// All four streams are checked. Stream positions and disposal are left to the synchronous
        /// method.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, Stream senderPrivateKeyStream, string senderPrivateKeyPassword, Stream recipientPublicKeyStream, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            if (senderPrivateKeyStream == null)
            {
                throw new ArgumentNullException("senderPrivateKeyStream");
            }
            if (recipientPublicKeyStream == null)
            {
                throw new ArgumentNullException("recipientPublicKeyStream");
            }
            // A stream has no file name of its own, so the inherited defaultFileNameLabel is
            // passed in that argument. A fixed false is passed as the last argument, which callers
            // of this overload cannot change.
            await Task.Run(() => SignAndEncryptStream(dataStream, defaultFileNameLabel, senderPrivateKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream, outputStream, asciiArmor, false));
        }

        public async Task ExtractSignedFileAsync(string signedFile, string outputFile)
        {
            // Neither path is checked here. The string that ExtractSignedFile returns is dropped,
            // so callers get only completion or the exception.
            await Task.Run<string>(() => ExtractSignedFile(signedFile, outputFile));
        }

        public async Task ExtractSignedStreamAsync(Stream signedStream, Stream outputStream)
        {
            // As with the file overload, the string result of ExtractSignedStream is discarded and
            // the streams are passed on unchecked.
            await Task.Run<string>(() => ExtractSignedStream(signedStream, outputStream));
        }
    }
}
