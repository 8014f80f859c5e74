using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Asynchronous versions of the PGPLib operations. Each method runs the work on a background task,
    /// so the calling application remains responsive while PGPLib encrypts/decrypts.
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// See <see cref="EncryptStream(Stream, Stream, Stream, bool)"/>
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, Stream publicKey, Stream encryptedOutputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            if (publicKey == null)
                throw new ArgumentNullException(nameof(publicKey));

            if (encryptedOutputStream == null)
                throw new ArgumentNullException("encryptedStream");

            // The streams are used on a thread-pool thread, so the caller must not read, write or
            // dispose them until the returned task completes.
            await Task.Run(() => EncryptStream(dataStream, publicKey, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// See <see cref="EncryptStream(Stream, KeyStore, string, Stream, bool)"/>
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, string userId, Stream encryptedOutputStream, bool asciiArmor)
        {

            // Checks run before Task.Run, so a missing argument throws at the call itself, before
            // any work is queued. The userId is not checked here and is passed on as given.
            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            if (encryptedOutputStream == null)
                throw new ArgumentNullException("encryptedStream");

            await Task.Run(() => EncryptStream(dataStream, keyStore, userId, encryptedOutputStream,asciiArmor));
        }

        /// <summary>
        /// See <see cref="EncryptStream(Stream, KeyStore, long, Stream, bool)"/>
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, Stream encryptedOutputStream, bool asciiArmor)
        {
            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            // Unlike the other overloads, the output stream is checked through CheckEmptyParam
            // rather than a direct null test, so the exception type and message come from that
            // helper.
            CheckEmptyParam(encryptedOutputStream, nameof(encryptedOutputStream));

            await Task.Run(() => EncryptStream(dataStream, keyStore, keyId, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Asynchronous version of <see cref="EncryptStringPBE"/>
        /// </summary>
        public async Task<string> EncryptStringPBEAsync(string message, string password)
        {
            // Neither argument is checked before the task starts, so null input fails inside
            // EncryptStringPBE on the background task and surfaces when the returned task is
            // awaited.
            return await Task.Run(() => EncryptStringPBE(message, password));
        }

        /// <summary>
        /// An asynchronous version of <see cref="EncryptFilePBE(string, string, string, bool, bool)"/>
        /// </summary>
        public async Task EncryptFilePBEAsync(string dataFile, string password, string encryptedOutputFile, bool asciiArmor)
        {
            if (dataFile == null)
                throw new ArgumentNullException(nameof(dataFile));

            if (password == null)
                throw new ArgumentNullException("publicKeyFile");

            if (encryptedOutputFile == null)
                throw new ArgumentNullException("encryptedFile");

            // The fifth argument is always true here and cannot be chosen by the caller of this
            // overload.
            await Task.Run(() => EncryptFilePBE(dataFile, password, encryptedOutputFile, asciiArmor,true));
        }

        /// <summary>
        /// Symmetrically encrypts the given stream using the defined password <para />
        /// The stream does NOT hold its file name, so the file name label stored in the encrypted output
        /// is the library's default file name label.
        /// </summary>
        public async Task EncryptStreamPBEAsync(Stream dataStream, string password, Stream encryptedOutputStream, bool asciiArmor)
        {
            if (dataStream == null)
                throw new ArgumentNullException(nameof(dataStream));

            if (password == null)
                throw new ArgumentNullException(nameof(password));

            if (encryptedOutputStream == null)
                throw new ArgumentNullException("encryptedStream");

            // The stream carries no file name, so defaultFileNameLabel is written as the file name
            // label inside the encrypted output; decrypting with a file name from the package
            // yields this label.
            await Task.Run(() => EncryptStreamPBE(dataStream, defaultFileNameLabel, password, encryptedOutputStream, asciiArmor));

        }

        /// <summary>
        /// See <see cref="DecryptString(string, string, string)"/>
        /// </summary>
        public async Task<string> DecryptStringAsync(string encryptedString, string privateKey, string privateKeyPassword)
        {
            if (privateKey == null)
                throw new ArgumentNullException(nameof(privateKey));

            // Only the key is checked before starting; a null encrypted string or password is
            // handed to DecryptString and any failure surfaces when the task is awaited.
            return await Task.Run(() => DecryptString(encryptedString, privateKey, privateKeyPassword));
        }

        /// <summary>
        /// See <see cref="DecryptString(string, KeyStore, string)"/>
        /// </summary>
        public async Task<string> DecryptStringAsync(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            // As with the key string overload, only the key store is checked; the other arguments
            // go through unchecked.
            return await Task.Run(() => DecryptString(encryptedString, keyStore, privateKeyPassword));
        }

        /// <summary>
        /// See <see cref="DecryptFile(string, string, string, string)"/>
        /// </summary>
        public async Task<string> DecryptFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFile)
        {
            if (encryptedFile == null)
                throw new ArgumentNullException(nameof(encryptedFile));

            if (privateKeyFile == null)
                throw new ArgumentNullException(nameof(privateKeyFile));

            if (outputFile == null)
                throw new ArgumentNullException(nameof(outputFile));

            // The result is the string returned by DecryptFile, passed through unchanged once the
            // task completes.
            return await Task.Run(() => DecryptFile(encryptedFile, privateKeyFile, privateKeyPassword, outputFile));
        }

        /// <summary>
        /// See <see cref="DecryptFile(string, KeyStore, string, string)"/>
        /// </summary>
        public async Task<string> DecryptFileAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile)
        {
            if (encryptedFile == null)
                throw new ArgumentNullException(nameof(encryptedFile));

            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            if (outputFile == null)
                throw new ArgumentNullException(nameof(outputFile));

            return await Task.Run(() => DecryptFile(encryptedFile, keyStore, privateKeyPassword, outputFile));
        }

        /// <summary>
        /// See <see cref="DecryptStream(Stream, Stream, string, Stream)"/>
        /// </summary>
        /// <param name="privateKeyStream">is the private key stream (usually extracted from a KeyStore object)</param>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
        {
            if (encryptedStream == null)
                throw new ArgumentNullException(nameof(encryptedStream));

            if (privateKeyStream == null)
                throw new ArgumentNullException(nameof(privateKeyStream));

            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));

           // The streams are read and written on a background thread; leave them open and
           // untouched until the task finishes.
           return await Task.Run(() => DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream));

        }

        /// <summary>
        /// See <see cref="DecryptStream(Stream, KeyStore, string, Stream)"/>
        /// </summary>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
        {
            if (encryptedStream == null)
                throw new ArgumentNullException(nameof(encryptedStream));

            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));

            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));

            return await Task.Run(() => DecryptStream(encryptedStream, keyStore, privateKeyPassword, outputStream));
        }
    }
}
