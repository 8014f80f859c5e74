/*
 * Async wrappers around the synchronous encrypt and decrypt operations that PGPLibAsync inherits
 * from PGPLib. Each method checks its reference arguments for null, then hands the matching
 * synchronous call to the thread pool through Task.Run and awaits it, so the caller's thread is
 * not blocked. Because these methods are async, an ArgumentNullException thrown by a check is not
 * raised at the call site; it is stored in the returned Task and surfaces when that task is
 * awaited. Exceptions from the synchronous work reach the caller the same way.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CalvoRia.Pgp;

namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Encrypts a file for the key that userId selects in keyStore. userId itself is not
        /// checked here, so a null value goes on to EncryptFile.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, string userId, string encryptedOutputFile,
            bool asciiArmor)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            // The lambda captures the arguments, so the synchronous call sees exactly the values
            // that passed the checks above.
            await Task.Run(() => EncryptFile(dataFile, keyStore, userId, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// Same as the userId overload, but the key is chosen by its numeric id. The trailing true
        /// passed to EncryptFile is the only difference in how the synchronous method is called.
        /// </summary>
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, long keyId, string encryptedOutputFile,
            bool asciiArmor)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() => EncryptFile(dataFile, keyStore, keyId, encryptedOutputFile, asciiArmor, true));
        }


        /// <summary>
        /// Encrypts with a public key read from a stream rather than from a key store, so all three
        /// streams are required.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, Stream publicKey, Stream encryptedOutputStream,
            bool asciiArmor)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }

            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            // The streams are used on a pool thread while the caller awaits. The caller must not
            // read, write or dispose them until the task completes.
            await Task.Run(() => EncryptStream(dataStream, publicKey, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Encrypts stream data for the key that userId selects in keyStore. As with the file
        /// version, a null userId is passed on unchecked.
        /// </summary>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, string userId, Stream encryptedOutputStream, bool asciiArmor)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            await Task.Run(() => EncryptStream(dataStream, keyStore, userId, encryptedOutputStream, asciiArmor));
        }

        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, Stream encryptedOutputStream, bool asciiArmor)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            // The output stream is checked with CheckEmptyParam here, not with the inline null
            // test the other overloads use.
            CheckEmptyParam(encryptedOutputStream, "encryptedOutputStream");

            await Task.Run(() => EncryptStream(dataStream, keyStore, keyId, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// No argument checks are made here. A null message or password is handled only by
        /// EncryptStringPBE on the pool thread.
        /// </summary>
        public async Task<string> EncryptStringPBEAsync(string message, string password)
        {
            return await Task.Run(() => EncryptStringPBE(message, password));
        }

        /// <summary>
        /// Password-based encryption of a file. The password is required, since without it no key
        /// can be derived.
        /// </summary>
        public async Task EncryptFilePBEAsync(string dataFile, string password, string encryptedOutputFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() => EncryptFilePBE(dataFile, password, encryptedOutputFile, asciiArmor, true));
        }

        public async Task EncryptStreamPBEAsync(Stream dataStream, string password, Stream encryptedOutputStream, bool asciiArmor)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            if (encryptedOutputStream == null)
            {
                throw new ArgumentNullException("encryptedStream");
            }

            // Streams carry no file name, so defaultFileNameLabel is passed in that argument
            // position.
            await Task.Run(() => EncryptStreamPBE(dataStream, defaultFileNameLabel, password, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Only privateKey is checked. A null encryptedString or privateKeyPassword goes on to
        /// DecryptString unchanged.
        /// </summary>
        public async Task<string> DecryptStringAsync(string encryptedString, string privateKey, string privateKeyPassword)
        {
            if (privateKey == null)
            {
                throw new ArgumentNullException("privateKey");
            }

            return await Task.Run(() => DecryptString(encryptedString, privateKey, privateKeyPassword));
        }

        /// <summary>
        /// Decrypts using the private keys held in keyStore. A null encryptedString or password is
        /// likewise passed through unchecked.
        /// </summary>
        public async Task<string> DecryptStringAsync(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }

            return await Task.Run(() => DecryptString(encryptedString, keyStore, privateKeyPassword));
        }

        /// <summary>
        /// The password may be null here, because only the file paths are checked.
        /// </summary>
        public async Task<string> DecryptFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFile)
        {
            if (encryptedFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            // The task's result is the string that DecryptFile returns; the decrypted content
            // itself is written to outputFile.
            return await Task.Run(() => DecryptFile(encryptedFile, privateKeyFile, privateKeyPassword, outputFile));
        }
    }
}
