using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Asynchronous implementations of the most commnon PGP operations.
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Encrypt message with the given public key.
        /// </summary>
        /// <param name="message">The message that will be encrypted.</param>
        /// <param name="keystore">The keystore containing the public key that will encrypt the message.</param>
        /// <param name="userId">The user id of the public key</param>
        /// <returns>A string containing the encrypted message.</returns>        
        public async Task<String> EncryptStringAsync(String message, KeyStore keyStore, String userId)
        {
            // Task<string>.Run reaches the static Task.Run through the derived type, and overload
            // resolution picks Task.Run<string>(Func<string>). The synchronous EncryptString then
            // runs on a thread-pool thread instead of the caller's, such as a UI thread. Any
            // exception it throws is stored in the task and rethrown at this await, so callers see
            // it here rather than at the call.
            return await Task<string>.Run(() => EncryptString(message, keyStore, userId));
        }

        /// <summary>
        /// Encrypt message with the given public key.
        /// </summary>
        /// <param name="message">The message that will be encrypted.</param>
        /// <param name="keystore">The keystore containing the public key that will encrypt the message.</param>
        /// <param name="keyId">The keyId of PGP key that is used to encrypt the message.</param>
        /// <returns>A string containing the encrypted message.</returns>        
        public async Task<String> EncryptStringAsync(String message, KeyStore keyStore, long keyId)
        {
            // Same offloading as the userId overload. The long argument selects the keyId overload
            // of EncryptString, so passing an int literal still binds here and not to the string
            // overload.
            return await Task<string>.Run(() => EncryptString(message, keyStore, keyId));
        }

        /// <summary>
        /// Encrypt message with the given public key.
        /// </summary>
        /// <param name="message">The message that will be encrypted.</param>
        /// <param name="pubicKey">The text of an ASCII armored public key.</param>
        /// <returns>A string containing the encrypted message.</returns>        
        public async Task<String> EncryptStringAsync(String message, String publicKey)
        {
            // The ASCII armored public key text is captured by the lambda and read on the worker
            // thread. Strings are immutable, so nothing the caller does after this call can change
            // what is encrypted.
            return await Task<string>.Run(() => EncryptString(message, publicKey));
        }

        /// <summary>
        /// Encrypt a file with the given public key.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be encrypted.</param>
        /// <param name="publicKey">The text of the ASCII armored public key that will encrypt the file.</param>
        /// <param name="encryptedOutputFile">The path to the file that will contain the encrypted data.</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded.</param>
        public async Task EncryptFileAsync(String dataFile, String publicKey, String encryptedOutputFile, bool asciiArmor)
        {
            // Task.Run(Action) is chosen because EncryptFile returns nothing. File access happens
            // on the worker thread, so the caller should not open, move or delete either path
            // until this task completes.
            await Task.Run(() => EncryptFile(dataFile, publicKey, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// Encrypt a file with the given public key.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be encrypted.</param>
        /// <param name="publicKey">The text of the ASCII armored public key that will encrypt the file.</param>
        /// <param name="encryptedOutputFile">The path to the file that will contain the encrypted data.</param>
        public async Task EncryptFileAsync(String dataFile, String publicKey, String encryptedOutputFile)
        {
            // Same as the overload with asciiArmor, but without that argument. The base
            // EncryptFile decides the armor setting here.
            await Task.Run(() => EncryptFile(dataFile, publicKey, encryptedOutputFile));
        }

        /// <summary>
        /// Encrypt a file with the given public key.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be encrypted.</param>
        /// <param name="keyStore">The key store containing the public key that will encrypt the data file.</param>
        /// <param name="userId">The userId of the public key that will encrypt the file</param>
        /// <param name="encryptedOutputFile">The path to the file that will contain the data.encrypted.</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded.</param>
        public async Task EncryptFileAsync(String dataFile, KeyStore keyStore, String userId, String encryptedOutputFile, bool asciiArmor)
        {
            // The key store object is shared with the worker thread for the whole run. Changing it
            // from another thread before the await finishes would have it read and written
            // concurrently.
            await Task.Run(() => EncryptFile(dataFile, keyStore, userId, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// Encrypt a file with the given public key.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be encrypted.</param>
        /// <param name="keyStore">The key store containing the public key that will encrypt the data file.</param>
        /// <param name="keyId">The keyId of the public key that will encrypt the file.</param>
        /// <param name="encryptedOutputFile">The path to the file that will contain the data.encrypted.</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded.</param>
        public async Task EncryptFileAsync(String dataFile, KeyStore keyStore, long keyId, String encryptedOutputFile, bool asciiArmor)
        {
            // The keyId is a 64-bit value passed through unchanged, so it must match the id as the
            // key store holds it.
            await Task.Run(() => EncryptFile(dataFile, keyStore, keyId, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// Encrypt a data stream with the given public key.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to be encrypted</param>
        /// <param name="publicKey">A stream to the ASCII armored public key </param>
        /// <param name="encryptedOutputStream">A stream containing the encrypted data</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded</param>
        public async Task EncryptStreamAsync(Stream dataStream, Stream publicKey, Stream encryptedOutputStream, bool asciiArmor)
        {
            // All three streams are read and written on the worker thread while the caller awaits.
            // The caller keeps ownership and must not read, write, seek or dispose them until the
            // task completes. Reading the public key stream moves its position, so reusing it
            // later needs a seek back or a fresh stream.
            await Task.Run(() => EncryptStream(dataStream, publicKey, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Encrypt a data stream with the given public key.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to be encrypted</param>
        /// <param name="keys">The key store containing the public key that will encrypt the data stream</param>
        /// <param name="userId">The userId of the public key that will encrypt the file.</param>
        /// <param name="encryptedOutputStream">A stream containing the encrypted data</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded</param>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, String userId, Stream encryptedOutputStream, bool asciiArmor)
        {
            // The data stream and output stream are used from the worker thread, so they must not
            // be touched by the caller until this await returns. The same key store rule as the
            // file overloads applies.
            await Task.Run(() => EncryptStream(dataStream, keyStore, userId, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Encrypt a data stream with the given public key.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to be encrypted</param>
        /// <param name="keys">The key store containing the public key that will encrypt the data stream</param>
        /// <param name="keyId">The keyId of PGP key that is used to encrypt the data.</param>
        /// <param name="encryptedOutputStream">A stream containing the encrypted data</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded</param>
        public async Task EncryptStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, Stream encryptedOutputStream, bool asciiArmor)
        {
            // Same as the userId overload, but the key is selected by keyId through the long
            // overload of EncryptStream.
            await Task.Run(() => EncryptStream(dataStream, keyStore, keyId, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Encrypt message with a given password.
        /// </summary>
        /// <param name="message">The message that will be encrypted</param>
        /// <param name="password">The password that will be used to encrypt the message</param>
        /// <returns>A string containing the PGP encrypted message</returns>
        public async Task<string> EncryptStringWithPasswordAsync(string message, string password)
        {
            // The password string stays referenced by the closure until the task finishes. There
            // is no cancellation token, so once started, the work runs to completion or to an
            // exception.
            return await Task<string>.Run(() => EncryptStringWithPassword(message, password));
        }

        /// <summary>
        /// Encrypt a file with a given password.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be encrypted</param>
        /// <param name="password">The password that will be used to encrypt the data file.</param>
        /// <param name="encryptedOutputFile">The path to the file that will contain the encrypted data</param>
        /// <param name="armor">True if you want the encrypted data to be ASCII encoded</param>
        public async Task EncryptFileWithPasswordAsync(String dataFile, string password, String encryptedOutputFile, bool asciiArmor)
        {
            // File paths are resolved on the worker thread. Relative paths therefore depend on the
            // process working directory at the time the task runs, not at the time of the call.
            await Task.Run(() => EncryptFileWithPassword(dataFile, password, encryptedOutputFile, asciiArmor));
        }

        /// <summary>
        /// Encrypt a data stream with a given password.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to be encrypted</param>
        /// <param name="password">The password that will be used to encrypt the data stream</param>
        /// <param name="encryptedOutputStream">A stream containing the encrypted data</param>
        /// <param name="asciiArmor">True if you want the encrypted data to be ASCII encoded</param>
        public async Task EncryptStreamWithPasswordAsync(Stream dataStream, string password, Stream encryptedOutputStream, bool asciiArmor)
        {
            // The streams follow the same ownership rule as EncryptStreamAsync: they stay
            // untouched by the caller until the await returns.
            await Task.Run(() => EncryptStreamWithPassword(dataStream, password, encryptedOutputStream, asciiArmor));
        }

        /// <summary>
        /// Decrypt a message.
        /// </summary>
        /// <param name="encryptedString">A PGP encrypted message</param>
        /// <param name="privateKey">The text of an ASCII armored private key that will be used to decrypt the file</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the message that was encrypted</returns>
        public async Task<string> DecryptStringAsync(string encryptedString, string privateKey, string privateKeyPassword)
        {
            // A wrong password or an unmatched key makes DecryptString throw on the worker thread.
            // That exception is rethrown here and is not wrapped in an AggregateException, because
            // await unwraps it.
            return await Task<string>.Run(() => DecryptString(encryptedString, privateKey, privateKeyPassword));
        }

        /// <summary>
        /// Decrypt a message with a given key store and key credentials.
        /// </summary>
        /// <param name="encryptedString">A PGP encrypted message</param>
        /// <param name="keyStore">Key store containing the private key that will decrypt the message</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the message that was encrypted</returns>
        public async Task<string> DecryptStringAsync(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            // Offloads DecryptString with a key store, so that the private key lookup and the
            // decryption both run off the calling thread.
            return await Task<string>.Run(() => DecryptString(encryptedString, keyStore, privateKeyPassword));
        }

        /// <summary>
        /// Decrypt an encrypted file.
        /// </summary>
        /// <param name="encryptedFile">The path to the file that will be decrypted</param>
        /// <param name="privateKey">The text of an ASCII armored private key that will be used to decrypt the file</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFile">The path to the file that will contain the decrypted data</param>
        /// <returns>The path of the output file</returns>
        public async Task<string> DecryptFileAsync(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFile)
        {
            // The returned string is whatever DecryptFile returns, passed through unchanged by
            // awaiting the generic Task.Run.
            return await Task<string>.Run(() => DecryptFile(encryptedFile, privateKeyFile, privateKeyPassword, outputFile));
        }

        /// <summary>
        /// Decrypt an encrypted file.
        /// </summary>
        /// <param name="encryptedFile">The path to the file that will be decrypted</param>
        /// <param name="keyStore">The key store containing the private key that will decrypt the encryptedFile</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFile">The path to the file that will contain the decrypted data</param>
        /// <returns>The path to the output file</returns>
        public async Task<string> DecryptFileAsync(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile)
        {
            // The key store overload of DecryptFile. The output file is written on the worker
            // thread, so it may be incomplete until this await completes.
            return await Task<string>.Run(() => DecryptFile(encryptedFile, keyStore, privateKeyPassword, outputFile));
        }

        /// <summary>
        /// Decrypt an encrypted data stream.
        /// </summary>
        /// <param name="encryptedStream">A stream containing the PGP encrypted data</param>
        /// <param name="privateKeyStream">A stream containing the ASCII armored private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputStream">A stream containing the data since it was decrypted</param>
        /// <returns>A string containing the the fingerprint of the public key that encrypted the data</returns>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
        {
            // The output stream is written from the worker thread. The caller should read it only
            // after the await, and may need to seek it back to the start first.
            return await Task<string>.Run(() => DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream));
        }

        /// <summary>
        /// Decrypt an encrypted data stream.
        /// </summary>
        /// <param name="encryptedStream">A stream containing the PGP encrypted data</param>
        /// <param name="keyStore">The key store containing the private key that will decrypt the data</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputStream">A stream containing the the data that was decrypted</param>
        /// <returns>A string containing the fingerprint of the public key that encrypted the data</returns>
        public async Task<string> DecryptStreamAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
        {
            // The same stream ownership rules as the private key stream overload apply. The result
            // string is passed through unchanged.
            return await Task<string>.Run(() => DecryptStream(encryptedStream, keyStore, privateKeyPassword, outputStream));
        }

        /// <summary>
        /// Sign a message if it is V4 OpenPGP compliant. V4 OpenPGP is the most popular OpenPGP specs version
        /// implemented also by PGP version 8 and above.
        /// </summary>
        /// <param name="message">The message that will be signed</param>
        /// <param name="privateKeyFile">The text ASCII armored private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the PGP signed message</returns>
        public async Task<string> SignStringAsync(string message, string privateKeyFile, string privateKeyPassword)
        {
            // The V4 signing overload that takes private key text, run off the calling thread so
            // that unlocking the key and signing do not block it.
            return await Task<string>.Run(() => SignString(message, privateKeyFile, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message if it is V4 OpenPGP compliant. V4 OpenPGP is the most popular OpenPGP specs version
        /// implemented also by PGP version 8 and above.
        /// </summary>
        /// <param name="message">The message that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the message</param>
        /// <param name="keyId">The keyId of the private key that will sign the message</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the PGP signed message</returns>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            // The long keyId selects the keyId overload of SignString. An int argument also binds
            // here, because int converts implicitly to long.
            return await Task<string>.Run(() => SignString(message, keyStore, keyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message if it is V4 OpenPGP compliant. V4 OpenPGP is the most popular OpenPGP specification version
        /// implemented also by PGP version 8 and above.
        /// </summary>
        /// <param name="message">The message that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the message</param>
        /// <param name="userIdOrHexKeyId">The UserId or the HEX representation of the keyId</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the PGP signed message</returns>
        public async Task<string> SignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            // A string argument binds to this overload, and SignString decides whether it is a
            // user id or a hex key id.
            return await Task<string>.Run(() => SignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message if it is V3 OpenPGP compliant. V3 is an older version of the OpenPGP specification not
        /// recommenmded for general use.
        /// </summary>
        /// <param name="message">The message that will be signed</param>
        /// <param name="privateKeyFile">The text of an ASCII armored private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the PGP signed message</returns>
        public async Task<string> SignStringV3Async(string message, string privateKeyFile, string privateKeyPassword)
        {
            // The same offloading as SignStringAsync, but it calls SignStringV3, so the signature
            // is produced in the legacy format.
            return await Task<string>.Run(() => SignStringV3(message, privateKeyFile, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message if it is V3 OpenPGP compliant. V3 is an older version of the OpenPGP specification not
        /// recommended for general use.
        /// </summary>
        /// <param name="message">The message that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the message</param>
        /// <param name="keyId">The keyId of the private key that will sign the message</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the PGP signed message</returns>
        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            // The V3 overload that selects the key by keyId through the long parameter.
            return await Task<string>.Run(() => SignStringV3(message, keyStore, keyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a message if it is V3 OpenPGP compliant. V3 is an older version of the OpenPGP specification not
        /// recommenmded for general use.
        /// </summary>
        /// <param name="message">The message that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the message</param>
        /// <param name="userId">The user id of the private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <returns>A string containing the PGP signed message</returns>
        public async Task<string> SignStringV3Async(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword)
        {
            // The V3 overload that takes a user id or hex key id string and passes it to
            // SignStringV3 unchanged.
            return await Task<string>.Run(() => SignStringV3(message, keyStore, userIdOrHexKeyId, privateKeyPassword));
        }

        /// <summary>
        /// Sign a file with OpenPGP version V4.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be signed</param>
        /// <param name="privateKeyFile">The text of an ASCII armored private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFile">The path to the file that will contain the signed data</param>
        /// <param name="armor">True if you want the signed data to be ASCII encoded</param>
        public async Task SignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // Task.Run(Action) is used because SignFile returns nothing. The output file is only
            // known to be complete after this await.
            await Task.Run(() => SignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a file with OpenPGP version V4.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="keyId">The keyId of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">The password that protect the private key</param>
        /// <param name="outputFile">The path to the file that will contain the signed data</param>
        /// <param name="armor">True if you want the signed data to be ASCII encoded</param>
        public async Task SignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // The V4 file signing overload that selects the key by keyId. The key store and files
            // are used from the worker thread until completion.
            await Task.Run(() => SignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a file with OpenPGP version V4.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="userIdOrHexKeyId">The userId or the HEX representation of the keyId</param>
        /// <param name="privateKeyPassword">The password that protect the private key</param>
        /// <param name="outputFile">The path to the file that will contain the signed data</param>
        /// <param name="armor">True if you want the signed data to be ASCII encoded</param>
        public async Task SignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // The V4 file signing overload that takes a user id or hex key id string.
            await Task.Run(() => SignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a file with OpenPGP version 3.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be signed</param>
        /// <param name="privateKeyFile">The text of an ASCII armored private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFile">The path to the file that will contain the signed data</param>
        /// <param name="armor">True if you want the signed data to be ASCII encoded</param>
        public async Task SignFileV3Async(string dataFile, string privateKeyFile, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // Legacy format file signing. This is the same threading and file access rule as
            // SignFileAsync.
            await Task.Run(() => SignFileV3(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a file with OpenPGP version 3.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="keyId">The keyId of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFile">The path to the file that will contain the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII encoded</param>
        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // The V3 file signing overload that selects the key by keyId.
            await Task.Run(() => SignFileV3(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a file with OpenPGP version 3.
        /// </summary>
        /// <param name="dataFile">The path to the file that will be signed</param>
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="userId">The user id of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outputFile">The path to the file that will contain the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII encoded</param>
        public async Task SignFileV3Async(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, string outputFile, bool asciiArmor)
        {
            // The V3 file signing overload that takes a user id or hex key id string.
            await Task.Run(() => SignFileV3(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor));
        }

        /// <summary>
        /// Sign a data stream with OpenPGP version 3.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to sign</param> 
        /// <param name="privateKeyStream">A stream containing the ASCII armored private key</param>
        /// <param name="privateKeyPassword">A password that protects the private key</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII armored</param>
        public async Task SignStreamV3Async(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // All streams are used from the worker thread. The caller must leave them alone until
            // the await returns.
            await Task.Run(() => SignStreamV3(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Sign a data stream with OpenPGP version 3.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to sign</param> 
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="keyId">The keyId of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">A password that protects the private key</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII armored</param>
        public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // The V3 stream signing overload that selects the key by keyId from the key store.
            await Task.Run(() => SignStreamV3(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Sign a data stream with OpenPGP version 3.
        /// </summary>
        /// <param name="dataStream">A stream containing the data that will be signed</param> 
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="userId">The user id of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">A password that protects the private key</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII armored</param>
        public async Task SignStreamV3Async(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // The V3 stream signing overload that takes a user id or hex key id string.
            await Task.Run(() => SignStreamV3(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Sign a data stream with OpenPGP version 4.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to sign</param> 
        /// <param name="privateKeyStream">A stream containing the ASCII armored private key</param>
        /// <param name="privateKeyPassword">A password that protects the private key</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII armored</param>
        public async Task SignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // The V4 stream signing overload that takes an armored private key stream. Its
            // position advances as the key is read.
            await Task.Run(() => SignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Sign a data stream with OpenPGP version 4.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to sign</param> 
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="keyId">The keyId of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">A password that protects the private key</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII armored</param>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // The V4 stream signing overload that selects the key by keyId.
            await Task.Run(() => SignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Sign a data stream with OpenPGP version 4.
        /// </summary>
        /// <param name="dataStream">A stream containing the data that will be signed</param> 
        /// <param name="keyStore">The key store containing the private key that will sign the file</param>
        /// <param name="userId">The user id of the private key that will sign the file</param>
        /// <param name="privateKeyPassword">A password that protects the private key</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        /// <param name="asciiArmor">True if you want the signed data to be ASCII armored</param>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // The V4 stream signing overload that takes a user id or hex key id string.
            await Task.Run(() => SignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// Sign data with clear signature that is human readable and can be verified with GPG (GnuPG).
        /// </summary>
        /// <param name="dataStream">A stream containing the data that will be signed</param>
        /// <param name="privateKeyStream">A stream containing an ASCII armored private key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="hashAlgorithm">The hash algorithm that will be used to produce the signature</param>
        /// <param name="outputStream">A stream containing the signed data</param>
        public async Task ClearSignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
        {
            // Unlike the other signing methods, this one takes no asciiArmor flag, because a clear
            // signature is text by its nature. The hashAlgorithm value is passed through unchanged
            // to ClearSignStream.
            await Task.Run(() => ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashAlgorithm, outputStream));
        }
    }
}
