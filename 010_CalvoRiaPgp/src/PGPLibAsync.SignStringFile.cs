using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Signs a message using the the keys in a specified keystore 
        /// </summary>
        /// <param name="encryptedStream">the stream to sign</param>
        /// <param name="keyStore">a keystore whith a private key to use for the signature</param>
        /// <param name="privateKeyPassword">a password for the private key</param>
        /// <param name="outputStream">the output of the signing.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
        {
            // encryptedStream is read on a thread-pool thread after this method returns to its
            // caller, so the caller must keep it and outputStream open and unshared until the
            // returned task completes.
            if (encryptedStream == null) { throw new ArgumentNullException("encryptedStream"); }
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }
            if (outputStream == null) { throw new ArgumentNullException("outputStream"); }

            // The argument checks run before Task.Run so a null reaches the caller as a
            // synchronous ArgumentNullException from this call, not as a fault inside the returned
            // task. privateKeyPassword is not checked here; whatever SignStream does with a null
            // password applies unchanged.
            return await Task.Run(() => this.SignStream(encryptedStream, keyStore, privateKeyPassword, outputStream));
        }

        /// <summary>
        /// Sign a message using a private key from a key file. If no matching key is found - an Exception will be thrown
        /// </summary>
        /// <param name="privateKeyFile">private key file</param>
        /// <param name="message">the string containing the data for signing.</param>
        /// <param name="privateKeyPassword">a password for the private key.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringAsync(string message, string privateKeyFile, string privateKeyPassword)
        {
            // Only the key file path is guarded; a path that does not exist or holds no matching
            // key fails inside SignString and the exception is rethrown at the await.
            if (privateKeyFile == null) { throw new ArgumentNullException("privateKeyFile"); }

            // message is passed through unchecked, so a null message is handled, or rejected, by
            // SignString on the worker thread and surfaces when the task is awaited, not at this
            // call.
            return await Task.Run(() => this.SignString(message, privateKeyFile, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message using a private key from a KeyStore with specified key id If no matching key is found - an Exception will be thrown
        /// </summary>
        /// <param name="message">the string containing the data for signing.</param>
        /// <param name="keyStore">With a private key to use for the signature</param>
        /// <param name="keyId">key id - 64-bit hex number</param>
        /// <param name="privateKeyPassword">a password for the private key.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            // keyId is a value type and needs no check; a key id with no matching private key in
            // the store fails inside SignString and surfaces when the task is awaited.
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }

            // The key store is used from a worker thread, so it should not be modified by other
            // code while this task is running.
            return await Task.Run(() => this.SignString(message, keyStore, keyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message using a private key from a KeyStore with specified userid or hex keyid. If no matching key is found - an Exception will be thrown
        /// </summary>
        /// <param name="message">the string containing the data for signing.</param>
        /// <param name="keyStore">With a private key to use for the signature</param>
        /// <param name="userIdOrHexKeyId">userid or hex keyId to search</param>
        /// <param name="privateKeyPassword">a password for the private key.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            // userIdOrHexKeyId is not checked here, so null or an empty value reaches the key
            // search in SignString unchanged.
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }

            return await Task.Run(() => this.SignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message using a private key from a key file. If no matching key is found - an Exception will be thrown
        /// </summary>
        /// <param name="message">the string containing the data for signing.</param>
        /// <param name="privateKeyFile">private key file</param>
        /// <param name="privateKeyPassword">a password for the private key.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringV3Async(string message, string privateKeyFile, string privateKeyPassword)
        {
            if (privateKeyFile == null) { throw new ArgumentNullException("privateKeyFile"); }

            // Same argument rules as SignStringAsync with a key file, but the work is delegated to
            // SignStringV3, which produces a version-3 signature.
            return await Task.Run(() => this.SignStringV3(message, privateKeyFile, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message using a private key from a KeyStore with specified key id If no matching key is found - an Exception will be thrown
        /// </summary>
        /// <param name="message">the string containing the data for signing.</param>
        /// <param name="keyStore">With a private key to use for the signature</param>
        /// <param name="keyId">key id - 64-bit hex number</param>
        /// <param name="privateKeyPassword">a password for the private key.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }

            // Mirrors the key-id overload of SignStringAsync; only the signature version differs.
            return await Task.Run(() => this.SignStringV3(message, keyStore, keyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message using a private key from a KeyStore with specified userid or hex keyid. If no matching key is found - an Exception will be thrown
        /// </summary>
        /// <param name="message">the string containing the data for signing.</param>
        /// <param name="keyStore">With a private key to use for the signature</param>
        /// <param name="userIdOrHexKeyId">userid or hex keyId to search</param>
        /// <param name="privateKeyPassword">a password for the private key.</param>
        /// <returns>base64 encoded string</returns>
        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }

            // Mirrors the user-id overload of SignStringAsync; only the signature version differs.
            return await Task.Run(() => this.SignStringV3(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a local data file. The private key file path must be specified. By default ASCII armor is used, can be turned off using "asciiArmor" flag
        /// </summary>
        /// <param name="dataFile">file to sign</param>
        /// <param name="privateKeyFile">private key</param>
        /// <param name="privateKeyPassword">password</param>
        /// <param name="outputFile">where to save the signature</param>
        /// <param name="asciiArmor">true to use ASCII armor for outputting the signature, false - to produce raw binary</param>
        public async Task SignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // All three path arguments are checked before any work starts, so a null path never
            // leaves a partly written output file behind.
            if (dataFile == null) { throw new ArgumentNullException("dataFile"); }
            if (privateKeyFile == null) { throw new ArgumentNullException("privateKeyFile"); }
            if (outputFile == null) { throw new ArgumentNullException("outputFile"); }

            // The file paths are only checked for null here; missing files or an output path that
            // cannot be written fail inside SignFile and are rethrown at the await. The returned
            // task carries no result, so awaiting it is the only way to observe such failures.
            await Task.Run(() => this.SignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a local data file using a key store and a specified key id
        /// </summary>
        /// <param name="dataFile">file to sign</param>
        /// <param name="keyStore">the key store to use to find the private key</param>
        /// <param name="keyId">id of the private key used to sign</param>
        /// <param name="privateKeyPassword">passphrase of the private key</param>
        /// <param name="outputFile">where to save the signature</param>
        /// <param name="asciiArmor">true to use ASCII armor for outputting the signature, false - to produce raw binary</param>
        public async Task SignFileAsync(string dataFile, KeyStore keyStore, Int64 keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            if (dataFile == null) { throw new ArgumentNullException("dataFile"); }
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }
            if (outputFile == null) { throw new ArgumentNullException("outputFile"); }

            // keyId is Int64, the same type as long in the other overloads, so both resolve to the
            // same key-id lookup.
            await Task.Run(() => this.SignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a local data file using a key store and a user id or hex key id
        /// </summary>
        /// <param name="dataFile">file to sign</param>
        /// <param name="keyStore">the key store to use to find the private key</param>
        /// <param name="userIdOrHexKeyId">user id or hex encoded key id to search</param>
        /// <param name="privateKeyPassword">passphrase of the private key</param>
        /// <param name="outputFile">where to save the signature</param>
        /// <param name="asciiArmor">true to use ASCII armor for outputting the signature, false - to produce raw binary</param>
        public async Task SignFileAsync(String dataFile, KeyStore keyStore, string userIdOrHexKeyId, String privateKeyPassword, String outputFile, bool asciiArmor)
        {
            if (dataFile == null) { throw new ArgumentNullException("dataFile"); }
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }
            if (outputFile == null) { throw new ArgumentNullException("outputFile"); }

            // userIdOrHexKeyId and privateKeyPassword pass through unchecked, as in the
            // string-signing overloads.
            await Task.Run(() => this.SignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a local data file. The private key file path must be specified. By default ASCII armor is used, can be turned off using "AsciiArmor" flag
        /// </summary>
        /// <remarks>Function signs file using signature v3 that contains only essential signature fields. This variant of the signature is compatible with PHP extensions up to the current version and frameworks such as ZF, <see href="https://stackoverflow.com/questions/45160144/gnupg-unable-to-read-signature-v3-header-packet">i.e.</see></remarks>
        /// <param name="dataFile">file to sign</param>
        /// <param name="privateKeyFile">private key</param>
        /// <param name="privateKeyPassword">password</param>
        /// <param name="outputFile">where to save the signature</param>
        /// <param name="asciiArmor">true to use ASCII armor for outputting the signature, false - to produce raw binary</param>
        public async Task SignFileV3Async(String dataFile, String privateKeyFile, String privateKeyPassword, String outputFile, bool asciiArmor)
        {
            if (dataFile == null) { throw new ArgumentNullException("dataFile"); }
            if (privateKeyFile == null) { throw new ArgumentNullException("privateKeyFile"); }
            if (outputFile == null) { throw new ArgumentNullException("outputFile"); }

            // Same argument rules as SignFileAsync with a key file; SignFileV3 writes a version-3
            // signature, with armouring chosen by asciiArmor.
            await Task.Run(() => this.SignFileV3(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a local data file using a key store and a specified key id
        /// </summary>
        /// <remarks>Function signs file using signature v3 that contains only essential signature fields. This variant of the signature is compatible with PHP extensions up to the current version and frameworks such as ZF, <see href="https://stackoverflow.com/questions/45160144/gnupg-unable-to-read-signature-v3-header-packet">i.e.</see></remarks>
        /// <param name="dataFile">file to sign</param>
        /// <param name="keyStore">the key store to use to find the private key</param>
        /// <param name="keyId">id of the private key used to sign</param>
        /// <param name="privateKeyPassword">passphrase of the private key</param>
        /// <param name="outputFile">where to save the signature</param>
        /// <param name="asciiArmor">true to use ASCII armor for outputting the signature, false - to produce raw binary</param>
        public async Task SignFileV3Async(String dataFile, KeyStore keyStore, Int64 keyId, String privateKeyPassword, String outputFile, bool asciiArmor)
        {
            if (dataFile == null) { throw new ArgumentNullException("dataFile"); }
            if (keyStore == null) { throw new ArgumentNullException("keyStore"); }
            if (outputFile == null) { throw new ArgumentNullException("outputFile"); }

            // Same argument rules as the key-id overload of SignFileAsync; only the signature
            // version differs.
            await Task.Run(() => this.SignFileV3(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }
    }
}
