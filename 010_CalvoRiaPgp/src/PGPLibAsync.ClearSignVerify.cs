using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// This class extends the PGPLib class and adds asynchronous versions of its public methods. It
    /// allows developers to use the PGP ecryption or signing functionality without blocking the calling
    /// thread until an operation is completed (especially useful for server applications). Again, since
    /// this class extends the PGPLib class, it also exposes its properties and methods, thus providing
    /// more functionality than PGPLib. 
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Clear signs a data stream with a private key and asynchronously writes the result to a provided output stream.
        /// This version of the method accepts a KeyStore as parameter. The KeyStore contains asymmetric keys.
        /// Each signing operation will be run in a separate Task.
        /// </summary>
        /// <param name="dataStream">A stream with the data to be signed.</param>
        /// <param name="keyStore">The KeyStore with the secret key</param>
        /// <param name="userIdOrHexKeyId">The userId or hex key id '[A-Z]{8} [A-Z]{8}' of the key </param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <param name="outputStream">A stream where the clear signed data will be written</param>
        /// <returns>A Task that completes when the signed data has been written, or a Task instance with an Exception, if there was an error.</returns>
        /// <exception cref="ArgumentNullException">If a required parameter is null.</exception>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword,
            HashAlgorithm hashAlgorithm, Stream outputStream)
        {
            // In an async method these checks still run before any background work, but an
            // ArgumentNullException thrown here is stored in the returned Task rather than thrown
            // at the call. The caller only sees it when awaiting the Task, so a call that is never
            // awaited fails silently.
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            // ClearSignStream runs on a thread-pool thread and the caller resumes only after it
            // finishes. Both streams are read and written from that thread, so the caller must not
            // use them until the Task completes. Any exception from signing is rethrown at the
            // await.
            await Task.Run(() => ClearSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputStream));
        }

        /// <summary>
        /// Clear signs a message with a secret key and asynchronously returns the signed message.
        /// This version of the method accepts a key file as parameter. The key from the file is asymmetric.
        /// Each signing operation will be run in a separate Task.
        /// </summary>
        /// <param name="message">The message to be signed.</param>
        /// <param name="privateKeyFile">Contains a secret key (for public key cryptography)</param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <returns>A Task returning a string with the clear signed message, or a Task instance with an Exception, if there was an error.</returns>
        /// <exception cref="System.ArgumentNullException">If a required parameter is null.</exception>  
        public async Task<String> ClearSignStringAsync(string message, string privateKeyFile, string privateKeyPassword,
            HashAlgorithm hashAlgorithm)
        {
            // Only privateKeyFile is checked here. A null message or password is passed through as
            // is, so ClearSignString alone decides how such input fails.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            // The await inside Task.Run means an error from ClearSignString reaches the caller
            // through this Task. The signed text is returned only when signing has completed.
            return await Task.Run(() => ClearSignString(message, privateKeyFile, privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// Signs a messaage in an asynchronous way with the provided KeyStore and a key Id, knnown to have an associated private key.
        /// This version of the method accepts a KeyStore as parameter. The KeyStore contains asymmetric keys.
        /// Each signing will be run in a separate Task.
        /// </summary>
        /// <param name="message">The message to be signed.</param>
        /// <param name="keyStore">The KeyStore with the secret key</param>
        /// <param name="keyId">A secret (private) key ID</param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <returns>A Task returning a string with the clear signed message, or a Task instance with an Exception, if there was an error.</returns>
        /// <exception cref="System.ArgumentNullException">If a required parameter is null.</exception>
        public async Task<String> ClearSignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword,
            HashAlgorithm hashAlgorithm)
        {
            // keyId is a long value type and cannot be null. Only the KeyStore reference needs a
            // check before the work is queued.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            // The same KeyStore instance is used on the background thread while this Task is
            // pending. Calls that share one store through overlapping Tasks therefore use it at
            // the same time.
            return await Task.Run(() => ClearSignString(message, keyStore, keyId, privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// Clear signs a message with a secret key and asynchronously returns the signed message.
        /// This version of the method accepts a KeyStore as parameter. The KeyStore contains asymmetric keys.
        /// Each signing operation will be run in a separate Task.
        /// </summary>
        /// <param name="message">The message to be signed.</param>
        /// <param name="keyStore">The KeyStore with the secret key</param>
        /// <param name="userIdOrHexKeyId">The userId or hex key id '[A-Z]{8} [A-Z]{8}' of the key </param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <returns>A Task returning a string with the clear signed message, or a Task instance with an Exception, if there was an error.</returns>
        /// <exception cref="System.ArgumentNullException">If a required parameter is null.</exception>
        public async Task<String> ClearSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword,
            HashAlgorithm hashAlgorithm)
        {
            // userIdOrHexKeyId is not checked here. Whether a null or unmatched id is an error is
            // decided by ClearSignString on the background thread.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            // The signed string comes from the synchronous overload of the same shape, so sync and
            // async callers get the same output for the same input.
            return await Task.Run(() => ClearSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// It uses the secret key at the privateKeyFile to clear sign the data from dataFile and asynchronously writes it to
        /// outputFile.
        /// This version of the method accepts a key file path as a parameter. The key file has an asymmetric key.
        /// Each signing operation will be run in a separate Task.
        /// </summary>
        /// <param name="dataFile">A file with the data to be signed</param>
        /// <param name="privateKeyFile">The secret key file path</param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <param name="outputFile">A file where the clear signed data will be written</param>
        /// <exception cref="System.IO.FileNotFoundException">If a file cannot be found.</exception>
        /// <exception cref="System.ArgumentNullException">If a required parameter is null.</exception>
        public async Task ClearSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword,
            HashAlgorithm hashAlgorithm, string outputFile)
        {
            // The three paths are checked in argument order. When several are null, the Task
            // reports only the first, dataFile.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            
            // File existence is not checked before queuing. A missing data or key file surfaces as
            // a FileNotFoundException from the await, not from these checks.
            await Task.Run(() => ClearSignFile(dataFile, privateKeyFile, privateKeyPassword, hashAlgorithm, outputFile));
        }

        /// <summary>
        /// Asynchronously clear signs the contents of a file with the private key with the specified key ID and writes it to
        /// outputFile.
        /// This version of the method accepts a KeyStore as a parameter. The KeyStore contains asymmetric keys.
        /// Each signing operation will be run in a separate Task.
        /// </summary>
        /// <param name="dataFile">A file with the data to be signed</param>
        /// <param name="keyStore">The KeyStore with the secret key</param>
        /// <param name="keyId">A secret (private) key ID</param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <param name="outputFile">A file where the clear signed data will be written </param>
        /// <exception cref="System.IO.FileNotFoundException">If a file cannot be found.</exception>
        /// <exception cref="System.ArgumentNullException">If a required parameter is null.</exception>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword,
            HashAlgorithm hashAlgorithm, string outputFile)
        {
            // These checks match the userId overload below; only the way the key is chosen
            // differs.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            // outputFile is written by ClearSignFile on the background thread. Reading it before
            // this Task completes can see partial content.
            await Task.Run(() => ClearSignFile(dataFile, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputFile));
        }

        /// <summary>
        /// Asynchronously uses the secret key (the userIdOrHexKeyId should point to a secret key inside the provided KeyStore keyStore) to clear sign the data from dataFile and write it
        /// to outputFile.
        /// This version of the method accepts a KeyStore as a parameter. The KeyStore contains asymmetric keys.
        /// Each signing operation will be run in a separate Task.
        /// </summary>
        /// <param name="dataFile">A file with the data to be signed</param>
        /// <param name="keyStore">The KeyStore with the secret key</param>
        /// <param name="userIdOrHexKeyId">The userId or hex key id '[A-Z]{8} [A-Z]{8}' of the key </param>
        /// <param name="privateKeyPassword">The password required for using the private key</param>
        /// <param name="outputFile">A file where the clear signed data will be written </param>
        /// <exception cref="System.IO.FileNotFoundException">If a file cannot be found.</exception>
        /// <exception cref="System.ArgumentNullException">If a required parameter is null.</exception>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword,
            HashAlgorithm hashAlgorithm, string outputFile)
        {
            // The order of the checks decides which ArgumentNullException the Task carries when
            // several arguments are null.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            // This overload picks the key by user id or hex key id. Which key is used when several
            // match is left to ClearSignFile.
            await Task.Run(() => ClearSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputFile));
        }
   

        /// <summary>
        /// Verifies a signed string with the provided key file (from the public keyrings).
        /// </summary>
        /// <param name="signedString">A signed string</param>
        /// <param name="publicKeyFile">A file containing an public key from a public/private keypair</param>
        /// <returns>SignatureCheckResult object</returns>
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, string publicKeyFile)
        {
            // signedString is not checked here; only the key file path must be non-null before the
            // work is queued.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            // The result describes the outcome of the signature check. A failed check returns a
            // result; only an exception thrown by VerifyString faults the Task.
            return await Task.Run(() => VerifyString(signedString, publicKeyFile));
        }

        /// <summary>
        /// Verifies a signed string with the provided public KeyStore (containing this signer's public key).
        /// </summary>
        /// <param name="signedString">A signed string</param>
        /// <param name="keyStore">A public KeyStore, containing the signer's public key</param>
        /// <returns>SignatureCheckResult object</returns>
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, KeyStore keyStore)
        {
            // Only a null KeyStore is rejected here. A store that does not hold the signer's key
            // is handled by VerifyString.
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            // VerifyString runs on a thread-pool thread, so a UI caller stays responsive while the
            // store is searched and the signature is checked.
            return await Task.Run(() => VerifyString(signedString, keyStore));
        }

        /// <summary>
        /// Uses public key (from the file specified at publicKeyFile) to verify the signature of the data from dataFile
        /// </summary>
        /// <param name="dataFile">A file with signed data</param>
        /// <param name="publicKeyFile">The public key file path</param>
        /// <param name="outputFile">A file where the unsigned data will be written (this file will be created)</param>
        /// <returns>SignatureCheckResult object</returns>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile, string outputFile)
        {
            // All three paths must be non-null before the work is queued, because VerifyFile
            // creates outputFile from the signed data.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            // outputFile is created by VerifyFile during verification. Its presence after the
            // await does not by itself mean the signature was valid; check the returned result.
            return await Task.Run(() => VerifyFile(dataFile, publicKeyFile, outputFile));
        }

        /// <summary>
        /// Uses public key (from the file specified at publicKeyFile) to verify the signature of the data from dataFile
        /// </summary>
        /// <param name="dataFile">A file with signed data</param>
        /// <param name="publicKeyFile">The public key file path</param>
        /// <returns>SignatureCheckResult object</returns>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile)
        {
            // This overload takes no output path, so only the data file and the key file are
            // required.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            // Same check as the three-argument overload, except that no unsigned copy of the data
            // is written.
            return await Task.Run(() => VerifyFile(dataFile, publicKeyFile));
        }

        /// <summary>
        /// Verifies the signature from a file with signed data (which ideally has been decrypted prior to this operation) with the KeyStore specified
        /// </summary>
        /// <param name="dataFile">A file with signed data</param>
        /// <param name="keyStore">A KeyStore that supposedly contains the signer's public key</param>
        /// <param name="outputFile">A file where the unsigned data will be written (this file will be created)</param>
        /// <returns>SignatureCheckResult object</returns>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore, string outputFile)
        {
            // The checks follow argument order: dataFile, keyStore, then outputFile.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            // The KeyStore is read on the background thread until this Task completes, and
            // outputFile is created there as well.
            return await Task.Run(() => VerifyFile(dataFile, keyStore, outputFile));
        }
    }
}
