/*
 * Runs each synchronous encrypt, decrypt and sign method inherited from PGPLib on a worker task so
 * callers can await it. Every method here has the same shape: it captures its arguments in a
 * lambda, hands the lambda to Task.Factory.StartNew, and awaits the result. The base method's
 * return value or exception comes back to the caller unchanged. No state is kept here. The
 * inherited synchronous methods stay callable on the same instance.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Async API version of <see cref="PGPLib"/>
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {

        /// <summary>
        /// StartNew with no scheduler argument uses TaskScheduler.Current, not always the thread
        /// pool. If this is called from inside a task running on a custom scheduler, the encryption
        /// runs on that scheduler.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, KeyStore keyStore, string userId)
        {
            return await Task.Factory.StartNew(() => EncryptString(message, keyStore, userId));
        }

        /// <summary>
        /// The long keyId argument picks the base overload that takes a key id, while the string
        /// overload above takes a userId. Both are passed through unchanged.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, KeyStore keyStore, long keyId)
        {
            return await Task.Factory.StartNew(() => EncryptString(message, keyStore, keyId));
        }

        /// <summary>
        /// The returned string is whatever the synchronous EncryptString produces. An exception it
        /// throws is stored in the task and rethrown at the await, so callers catch the original
        /// exception type rather than an AggregateException.
        /// </summary>
        public async Task<string> EncryptStringAsync(string message, string publicKey)
        {
            return await Task.Factory.StartNew(() => EncryptString(message, publicKey));
        }

        /// <summary>
        /// The await means the returned Task completes only after EncryptFile has returned, so the
        /// output file is finished once the caller's await resumes.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptFile(dataFile, publicKey, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// With no asciiArmor argument, the choice of armoring is left to the matching
        /// three-argument base overload.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile)
        {
            await Task.Factory.StartNew(() => EncryptFile(dataFile, publicKey, encryptedOutputFile));
        }

        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, string userId, string encryptedOutputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptFile(dataFile, keyStore, userId, encryptedOutputFile, asciiArmor));
        }

        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, long keyId, string encryptedOutputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptFile(dataFile, keyStore, keyId, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// The caller's streams are read and written on another thread. They must not be used or
        /// disposed until the returned Task has completed, or the base method sees a closed or
        /// shifting stream.
        /// </summary>
        public async Task EncryptStreamAsync(System.IO.Stream dataStream, System.IO.Stream publicKey, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptStream(dataStream, publicKey, encryptedOutputStream, asciiArmor));
        }

        public async Task EncryptStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, string userId, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptStream(dataStream, keyStore, userId, encryptedOutputStream, asciiArmor));
        }

        public async Task EncryptStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, long keyId, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptStream(dataStream, keyStore, keyId, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// The password is captured by the lambda and passed to EncryptStringWithPassword as given,
        /// so the plain string lives on in the closure until the task ends.
        /// </summary>
        public async Task<string> EncryptStringWithPasswordAsync(string message, string password)
        {
            return await Task.Factory.StartNew(() => EncryptStringWithPassword(message, password));
        }

        public async Task EncryptFileWithPasswordAsync(string dataFile, string password, string encryptedOutputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptFileWithPassword(dataFile, password, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// As with the other stream methods, nothing here flushes, rewinds or closes the streams;
        /// any such handling happens inside EncryptStreamWithPassword.
        /// </summary>
        public async Task EncryptStreamWithPasswordAsync(System.IO.Stream dataStream, string password, System.IO.Stream encryptedOutputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => EncryptStreamWithPassword(dataStream, password, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// There is no cancellation token. Once started, the decryption runs to completion or
        /// failure even if the caller stops waiting.
        /// </summary>
        public async Task<string> DecryptStringAsync(string encryptedString, string privateKey, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => DecryptString(encryptedString, privateKey, privateKeyPassword));
        }

        public async Task<string> DecryptStringAsync(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => DecryptString(encryptedString, keyStore, privateKeyPassword));
        }


        /// <summary>
        /// The String result comes from the synchronous DecryptFile and is returned as is. This
        /// wrapper adds no meaning to it.
        /// </summary>
        public async Task<String> DecryptFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFile)
        {
            return await Task.Factory.StartNew(() => DecryptFile(encryptedFile, privateKeyFile, privateKeyPassword, outputFile));
        }

        public async Task<String> DecryptFileAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile)
        {
            return await Task.Factory.StartNew(() => DecryptFile(encryptedFile, keyStore, privateKeyPassword, outputFile));
        }

        /// <summary>
        /// Awaiting without ConfigureAwait(false) resumes the caller on a captured synchronization
        /// context, such as a UI thread, after the decryption finishes on the worker.
        /// </summary>
        public async Task<String> DecryptStreamAsync(System.IO.Stream encryptedStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream)
        {
            return await Task.Factory.StartNew(() => DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream));
        }

        /// <summary>
        /// The KeyStore instance is used from the worker thread. Sharing one store between
        /// concurrent calls is only as safe as KeyStore itself.
        /// </summary>
        public async Task<String> DecryptStreamAsync(System.IO.Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, System.IO.Stream outputStream)
        {
            return await Task.Factory.StartNew(() => DecryptStream(encryptedStream, keyStore, privateKeyPassword, outputStream));
        }

        /// <summary>
        /// Each call holds one worker thread for the whole blocking operation, because StartNew is
        /// not given TaskCreationOptions.LongRunning. Many concurrent large jobs can therefore tie
        /// up the thread pool.
        /// </summary>
        public async Task<string> SignStringAsync(string message, string privateKeyFile, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => SignString(message, privateKeyFile, privateKeyPassword));
        }

        public async Task<string> SignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => SignString(message, keyStore, keyId, privateKeyPassword));
        }

        /// <summary>
        /// userIdOrHexKeyId is forwarded unparsed, so how the string is read is decided entirely by
        /// SignString.
        /// </summary>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => SignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
        }

        /// <summary>
        /// The V3 variants differ from SignStringAsync only in which base method the lambda calls.
        /// </summary>
        public async Task<string> SignStringV3Async(string message, string privateKeyFile, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => SignStringV3(message, privateKeyFile, privateKeyPassword));
        }

        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => SignStringV3(message, keyStore, keyId, privateKeyPassword));
        }

        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            return await Task.Factory.StartNew(() => SignStringV3(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
        }

        /// <summary>
        /// A failure in SignFile, such as a wrong privateKeyPassword, surfaces as an exception at
        /// the caller's await, not at the call to SignFileAsync.
        /// </summary>
        public async Task SignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }


        /// <summary>
        /// The keyId selects the signing key from the store; the password is forwarded for that
        /// key.
        /// </summary>
        public async Task SignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }


        public async Task SignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// The output file is only complete once the awaited Task finishes. Reading it earlier may
        /// show partial data.
        /// </summary>
        public async Task SignFileV3Async(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignFileV3(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignFileV3(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }

        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignFileV3(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// The private key is read from privateKeyStream on the worker thread, so that stream is
        /// under the same no-touch rule as the data and output streams until completion.
        /// </summary>
        public async Task SignStreamV3Async(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignStreamV3(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        public async Task SignStreamV3Async(System.IO.Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignStreamV3(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }

        public async Task SignStreamV3Async(System.IO.Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignStreamV3(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Overload resolution between this method and the KeyStore overloads is fixed at compile
        /// time by the argument types. The lambda therefore always calls the base SignStream with
        /// the same parameter list.
        /// </summary>
        public async Task SignStreamAsync(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Like the other methods, this one adds no validation. Null or invalid arguments reach the
        /// synchronous SignStream, and any exception it throws is rethrown at the await.
        /// </summary>
        public async Task SignStreamAsync(System.IO.Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, System.IO.Stream outputStream, bool asciiArmor)
        {
            await Task.Factory.StartNew(() => SignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }
    }

}
