/*
 * Wraps the inherited synchronous signing and detached-verification methods of PGPLib in awaitable
 * versions. Each method checks its required arguments for null, then runs the matching synchronous
 * call on a thread-pool thread through Task.Run and awaits it. The streams and key store are
 * shared with that background work, so the caller should leave them alone until the returned task
 * completes. The class is partial, so other members may be declared in other files.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Null checks cover the data, key and output streams but not privateKeyPassword, which
        /// passes to SignStream unchanged.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword,
            Stream outputStream, bool asciiArmor)
        {
            // Because the method is async, this exception does not escape the call itself; it is
            // stored in the returned task and surfaces when the task is awaited.
            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            if (privateKeyStream == null)
                throw new ArgumentNullException(nameof(privateKeyStream));

            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));

            // The inherited SignStream blocks a thread-pool thread for its whole run, and awaiting
            // it rethrows any exception it raises.
            await Task.Run(() => SignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Picks the signing key by numeric id from the key store, and forwards that id and the
        /// password to DetachedSignStream without checking them.
        /// </summary>
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId,
           string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));

            // The lambda captures the caller's streams rather than copies, so the output is
            // written into the caller's outputStream.
            await Task.Run(() => DetachedSignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Same as the overload above, except the key is chosen by a string, which goes to the
        /// string overload of DetachedSignStream.
        /// </summary>
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId,
            string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {

            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));

            // Overload resolution here follows the string type of userIdOrHexKeyId.
            await Task.Run(() => DetachedSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));

        }

        /// <summary>
        /// Check the signature with the specified public key.
        /// </summary>
        /// <param name="detachedSignature">the signature</param>
        /// <param name="publicKeyFile">public key in ASCII Armored format</param>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, string publicKeyFile)
        {
            // Only the key argument is checked; signedString and detachedSignature reach
            // DetachedVerifyString as given.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(nameof(publicKeyFile));

            }

            // The SignatureCheckResult produced on the worker thread becomes the result of the
            // returned task.
            return await Task.Run(() => DetachedVerifyString(signedString, detachedSignature, publicKeyFile));
        }

        /// <summary>
        /// Check the signature with the specified keyStore
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, KeyStore keyStore)
        {
            // As in the overload above, only the key store is checked here.
            if (keyStore == null)
            {
                throw new ArgumentNullException(nameof(keyStore));
            }

            return await Task.Run(() => DetachedVerifyString(signedString, detachedSignature, keyStore));
        }

        /// <summary>
        ///  Check the signature with the specified public key
        /// </summary>
        /// <param name="publicKeyFile">public key in ASCII Armored format</param>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, string publicKeyFile)
        {
            // Checks run in the order data, key, signature, so the first null argument is the one
            // reported; with both dataFile and detachedSignatureFile null, the exception names
            // dataFile.
            if (dataFile == null)
            {
                throw new ArgumentNullException(nameof(dataFile));

            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(nameof(publicKeyFile));

            }

            if (detachedSignatureFile == null)
            {
                throw new ArgumentNullException(nameof(detachedSignatureFile));

            }

            // The three path strings are handed on unchanged to the synchronous
            // DetachedVerifyFile.
            return await Task.Run(() => DetachedVerifyFile(dataFile, detachedSignatureFile, publicKeyFile));

        }

        /// <summary>
        /// Check the signature with the specified keyStore.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, KeyStore keyStore)
        {
            // Here the key store is checked second, in the slot the public key file takes in the
            // other overload.
            if (dataFile == null)
            {
                throw new ArgumentNullException(nameof(dataFile));

            }

            if (keyStore == null)
            {
                throw new ArgumentNullException(nameof(keyStore));

            }

            if (detachedSignatureFile == null)
            {
                throw new ArgumentNullException(nameof(detachedSignatureFile));
            }

            // Delegates to the KeyStore overload of DetachedVerifyFile.
            return await Task.Run(() => DetachedVerifyFile(dataFile, detachedSignatureFile, keyStore));


        }

        /// <summary>
        /// Check the signature with the specified public key.
        /// </summary>
        /// <param name="publicKeyStream">public key in ASCII Armored format</param>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream)
        {
            // Stream overloads check all three inputs, unlike the string overloads.
            if (dataStream == null)
            {
                throw new ArgumentNullException(nameof(dataStream));
            }

            if (publicKeyStream == null)
            {
                throw new ArgumentNullException(nameof(publicKeyStream));
            }

            if (detachedSignatureStream == null)
            {
                throw new ArgumentNullException(nameof(detachedSignatureStream));
            }

            // Reading the data and signature streams happens on the background thread, not the
            // caller's.
            return await Task.Run(() => DetachedVerifyStream(dataStream, detachedSignatureStream, publicKeyStream));

        }

        /// <summary>
        /// Check the signature with the specified keyStore.
        /// </summary>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            // The check order again puts the data argument first.
            if (dataStream == null)
            {
                throw new ArgumentNullException(nameof(dataStream));
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException(nameof(keyStore));
            }

            if (detachedSignatureStream == null)
            {
                throw new ArgumentNullException(nameof(detachedSignatureStream));
            }

            // Any failure inside DetachedVerifyStream is rethrown to the awaiting caller.
            return await Task.Run(() => DetachedVerifyStream(dataStream, detachedSignatureStream, keyStore));
        }
    }
}
