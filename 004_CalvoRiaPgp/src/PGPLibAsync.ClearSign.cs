using System;
using System.Threading.Tasks;
using System.IO;

namespace CalvoRia.Pgp 
{
	/// <summary>
	/// Provides the Asynchronous variants of the standard facade functionality
	/// </summary>
	public partial class PGPLibAsync : PGPLib
	{

        #region Async methods for Sign/Verify routines 

        /// <summary>
        /// Async version of `SignStream(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId,
        ///                   string privateKeyPassword, Stream outputStream, bool asciiArmor)`
        /// </summary> 
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId,
                                          string privateKeyPassword, Stream outputStream,
                                          bool asciiArmor)
        {   
            // Required arguments are checked in parameter order, so when several are null the
            // exception names the first one, here dataStream before keyStore before outputStream.
            if (dataStream == null) 
                throw new ArgumentNullException("dataStream");
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");
            if (outputStream == null) 
                throw new ArgumentNullException("outputStream");

            // The checks above run synchronously, so a null argument throws from this call before
            // a task is started; everything else, including a null key id or password, fails only
            // when the returned task is awaited.
            await Task.Run(() => SignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword,
                                            outputStream, asciiArmor));
        }

        /// <summary>
        /// Async version of `ClearSignStream(Stream dataStream, Stream privateKeyStream,
        ///                   string privateKeyPassword, HashAlgorithm hashAlgorithm,
        ///                   Stream outputStream)`
        /// </summary> 
        public async Task ClearSignStreamAsync(Stream dataStream, Stream privateKeyStream,
                                               string privateKeyPassword, HashAlgorithm hashAlgorithm,
                                               Stream outputStream)
        {   
            if (dataStream == null) 
                throw new ArgumentNullException("dataStream");
            if (privateKeyStream == null) 
                throw new ArgumentNullException("privateKeyStream");
            if (outputStream == null) 
                throw new ArgumentNullException("outputStream");

            // The caller keeps ownership of all three streams; they are read and written on a
            // thread-pool thread, so they must not be used elsewhere until the task completes.
            await Task.Run(() => ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, 
                                                 hashAlgorithm, outputStream));
        }

        /// <summary>
        /// Async version of `ClearSignStream(Stream dataStream, KeyStore keyStore, long keyId,
        ///                   string privateKeyPassword, HashAlgorithm hashAlgorithm,
        ///                   Stream outputStream)`
        /// </summary> 
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId,
                                               string privateKeyPassword, HashAlgorithm hashAlgorithm,
                                               Stream outputStream)
        {   
            if (dataStream == null) 
                throw new ArgumentNullException("dataStream");
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");
            if (outputStream == null) 
                throw new ArgumentNullException("outputStream");

            // The key id is a long, so no null check applies to it; whether it matches a key in
            // the store is found out only on the background task.
            await Task.Run(() => ClearSignStream(dataStream, keyStore, keyId, privateKeyPassword, 
                                                 hashAlgorithm, outputStream));
        }

        /// <summary>
        /// Async version of `ClearSignStream(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId,
        ///                   string privateKeyPassword, HashAlgorithm hashAlgorithm,
        ///                   Stream outputStream)`
        /// </summary> 
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId,
                                               string privateKeyPassword, HashAlgorithm hashAlgorithm,
                                               Stream outputStream)
        {   
            if (dataStream == null) 
                throw new ArgumentNullException("dataStream");
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");
            if (outputStream == null) 
                throw new ArgumentNullException("outputStream");

            // The user id or hex key id is not checked here, so a null or unmatched value fails
            // only when the task is awaited.
            await Task.Run(() => ClearSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, 
                                                 hashAlgorithm, outputStream));
        }

        /// <summary>
        /// Async version of `string ClearSignString(string message, string privateKeyFile,
        ///                                          string privateKeyPassword, HashAlgorithm hashAlgorithm)`
        /// </summary>
        /// <returns>Clear-signed string</returns>
        public async Task<string> ClearSignStringAsync(string message, string privateKeyFile,
                                                       string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            if (privateKeyFile == null) 
                throw new ArgumentNullException("privateKeyFile");
            
            // Only the key file path is checked up front; a null message is passed through
            // unchecked to ClearSignString on the background task.
            return await Task.Run(() => ClearSignString(message, privateKeyFile,
                                                        privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// Async version of `string ClearSignString(string message, KeyStore keyStore, long keyId,
        ///                                          string privateKeyPassword, HashAlgorithm hashAlgorithm)`
        /// </summary>
        /// <returns>Clear-signed string</returns>
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, long keyId,
                                                       string privateKeyPassword, HashAlgorithm hashAlgorithm) 
        {
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");

            // Only the key store is checked before the work starts; the message and key id go
            // unchecked to ClearSignString on the background task.
            return await Task.Run(() => ClearSignString(message, keyStore, keyId, 
                                                        privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// Async version of `string ClearSignString(string message, KeyStore keyStore, string userIdOrHexKeyId,
        ///                                          string privateKeyPassword, HashAlgorithm hashAlgorithm)`
        /// </summary>
        /// <returns>Clear-signed string</returns>
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId,
                                                       string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");

            // Only the key store is checked before the work starts; the message and user id or hex
            // key id go unchecked to ClearSignString on the background task.
            return await Task.Run(() => ClearSignString(message, keyStore, userIdOrHexKeyId, 
                                                        privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// Async version of `ClearSignFile(string dataFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm,
        ///                   string outputFile)`
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm,
                                             string outputFile)
        {
            // The three paths are checked only for null; an empty path or a missing file is
            // reported by ClearSignFile when the task runs.
            if (dataFile == null) 
                throw new ArgumentNullException("dataFile");
            if (privateKeyFile == null) 
                throw new ArgumentNullException("privateKeyFile");
            if (outputFile == null) 
                throw new ArgumentNullException("outputFile");

            await Task.Run(() => ClearSignFile(dataFile, privateKeyFile, privateKeyPassword, hashAlgorithm,
                                               outputFile));
        }

        /// <summary>
        /// Async version of `ClearSignFile(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm,
        ///                   string outputFile)`
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm,
                                             string outputFile)
        {
            if (dataFile == null) 
                throw new ArgumentNullException("dataFile");
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");
            if (outputFile == null) 
                throw new ArgumentNullException("outputFile");

            // The key store and both paths are checked for null; the key id itself is resolved
            // against the store only on the background task.
            await Task.Run(() => ClearSignFile(dataFile, keyStore, keyId, privateKeyPassword, hashAlgorithm,
                                               outputFile));
        }

        /// <summary>
        /// Async version of `ClearSignFile(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm,
        ///                   string outputFile)`
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm,
                                             string outputFile) 
        {
            if (dataFile == null) 
                throw new ArgumentNullException("dataFile");
            if (keyStore == null) 
                throw new ArgumentNullException("keyStore");
            if (outputFile == null) 
                throw new ArgumentNullException("outputFile");

            // The user id or hex key id is not checked for null, unlike the paths and key store,
            // so it fails only when the task is awaited.
            await Task.Run(() => ClearSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm,
                                               outputFile));
        }

        /// <summary>
        /// Async version of `SignatureCheckResult	VerifyString(string signedString, string publicKeyFile)`
        /// </summary>
        /// <returns>
        /// Information about the signature verification result, or null
        /// </returns>  
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, string publicKeyFile)
        {
            // Unlike the other methods here, no argument is checked first, so a null signed string
            // or key file path surfaces only as a fault of the returned task, from whatever
            // VerifyString does with it.
            return await Task.Run(() => VerifyString(signedString, publicKeyFile));
        }

        #endregion
    }
}
