/*
 * Exposes task-returning versions of the signing, clear-signing, verification,
 * signature-extraction and sign-and-encrypt operations inherited from PGPLib. Each method passes
 * its arguments unchanged to the synchronous overload with the same parameters, runs that call on
 * a thread-pool thread through Task.Run, and awaits it. The caller's thread is freed, but the work
 * itself still occupies a pool thread until it finishes. No state is added here; whatever state
 * the operations use belongs to PGPLib. Exceptions thrown by the synchronous call are stored in
 * the returned task and rethrown where the caller awaits it.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// The lambda captures dataStream and outputStream by reference and reads and writes them
        /// on a pool thread after this method has already returned its task. The caller should keep
        /// both streams open and leave them alone until the task completes.
        /// </summary>
        public async Task SignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            // No CancellationToken is taken, so once started the work runs until SignStream
            // returns or throws. Because the await has no ConfigureAwait(false), the continuation
            // resumes on the caller's captured context if there is one.
            await Task.Run(() => SignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor));
        }

        /// <summary>
        /// The ClearSignStreamAsync overloads differ in how the signing key is found: a private key
        /// stream, a KeyStore with a numeric key id, or a KeyStore with a user id or hex key id
        /// string. Only the two KeyStore forms also take asciiArmor. Argument types pick the
        /// overload at compile time, and the values are passed straight through.
        /// </summary>
        public async Task ClearSignStreamAsync(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream)
        {
            await Task.Run(() => ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashAlgorithm, outputStream));
        }

        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => ClearSignStream(dataStream, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputStream, asciiArmor));
        }

        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => ClearSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputStream, asciiArmor));
        }

        /// <summary>
        /// The string returned by ClearSignString becomes the task's result. If ClearSignString
        /// throws, the exception goes into the task instead of escaping this call.
        /// </summary>
        public async Task<string> ClearSignStringAsync(string message, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            return await Task.Run(() => ClearSignString(message, privateKeyFile, privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// The numeric keyId and the userIdOrHexKeyId string in the next overload are handed to
        /// PGPLib as given. Any lookup or parsing, and any failure when no key matches, happens
        /// inside the synchronous method on the pool thread.
        /// </summary>
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            return await Task.Run(() => ClearSignString(message, keyStore, keyId, privateKeyPassword, hashAlgorithm));
        }

        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            return await Task.Run(() => ClearSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm));
        }

        /// <summary>
        /// ClearSignFile opens the file paths on the pool thread, so a missing or locked file is
        /// reported through the awaited task, not at the moment ClearSignFileAsync is called.
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile)
        {
            await Task.Run(() => ClearSignFile(dataFile, privateKeyFile, privateKeyPassword, hashAlgorithm, outputFile));
        }

        /// <summary>
        /// The KeyStore reference itself, not a copy, is handed to the pool thread, so that
        /// instance is in use until the task completes. Concurrent calls that pass the same
        /// KeyStore all work on one shared object.
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile)
        {
            await Task.Run(() => ClearSignFile(dataFile, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputFile));
        }

        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile)
        {
            await Task.Run(() => ClearSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputFile));
        }

        /// <summary>
        /// The SignatureCheckResult from the synchronous verification is returned without being
        /// inspected here. Deciding whether a result counts as valid is left to the caller.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, string publicKeyFile)
        {
            return await Task.Run(() => VerifyString(signedString, publicKeyFile));
        }

        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, KeyStore keyStore)
        {
            return await Task.Run(() => VerifyString(signedString, keyStore));
        }

        /// <summary>
        /// The overloads that take outputFile or outputStream forward it to the matching VerifyFile
        /// or VerifyStream overload. The overloads without it call the shorter synchronous form, so
        /// what gets written, if anything, depends on PGPLib.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile, string outputFile)
        {
            return await Task.Run(() => VerifyFile(dataFile, publicKeyFile, outputFile));
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile)
        {
            return await Task.Run(() => VerifyFile(dataFile, publicKeyFile));
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore, string outputFile)
        {
            return await Task.Run(() => VerifyFile(dataFile, keyStore, outputFile));
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore)
        {
            return await Task.Run(() => VerifyFile(dataFile, keyStore));
        }

        /// <summary>
        /// All three streams are used on the pool thread. The publicKeyStream and outputStream,
        /// like dataStream, must stay usable until the task finishes.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream, Stream outputStream)
        {
            return await Task.Run(() => VerifyStream(dataStream, publicKeyStream, outputStream));
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream)
        {
            return await Task.Run(() => VerifyStream(dataStream, publicKeyStream));
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore, Stream outputStream)
        {
            return await Task.Run(() => VerifyStream(dataStream, keyStore, outputStream));
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore)
        {
            return await Task.Run(() => VerifyStream(dataStream, keyStore));
        }

        /// <summary>
        /// ExtractSignedStringAsync and the file and stream variants below return or write whatever
        /// the synchronous Extract methods produce. They do no verification of their own.
        /// </summary>
        public async Task<string> ExtractSignedStringAsync(string signedString)
        {
            return await Task.Run(() => ExtractSignedString(signedString));
        }

        public async Task ExtractSignedFileAsync(string signedFile, string outputFile)
        {
            await Task.Run(() => ExtractSignedFile(signedFile, outputFile));
        }

        public async Task ExtractSignedStreamAsync(Stream signedStream, Stream outputStream)
        {
            await Task.Run(() => ExtractSignedStream(signedStream, outputStream));
        }

        /// <summary>
        /// This overload names the sender's private key and the recipient's public key by file
        /// path. The next two take them from one KeyStore, either by user id or hex key id strings
        /// or by numeric ids.
        /// </summary>
        public async Task<string> SignAndEncryptStringAsync(string message, string senderPrivateKeyFile, string senderPrivateKeyPassword, string recipientPublicKeyFile)
        {
            return await Task.Run(() => SignAndEncryptString(message, senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile));
        }

        public async Task<string> SignAndEncryptStringAsync(string message, KeyStore keyStore, string senderUserIdOrHexKeyId, string senderPrivateKeyPassword, string recipientUserIdOrHexKeyId)
        {
            return await Task.Run(() => SignAndEncryptString(message, keyStore, senderUserIdOrHexKeyId, senderPrivateKeyPassword, recipientUserIdOrHexKeyId));
        }

        public async Task<string> SignAndEncryptStringAsync(string message, KeyStore keyStore, long senderKeyId, string senderPrivateKeyPassword, long recipientKeyId)
        {
            return await Task.Run(() => SignAndEncryptString(message, keyStore, senderKeyId, senderPrivateKeyPassword, recipientKeyId));
        }

        /// <summary>
        /// The asciiArmor flag is passed through unchanged, so output format selection happens
        /// entirely in SignAndEncryptFile.
        /// </summary>
        public async Task SignAndEncryptFileAsync(string dataFile, string senderPrivateKeyFile, string senderPrivateKeyPassword, string recipientPublicKeyFile, string outputFile, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptFile(dataFile, senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile, outputFile, asciiArmor));
        }

        public async Task SignAndEncryptFileAsync(string dataFile, KeyStore keyStore, string senderPrivateKeyUserIdOrHexKeyId, string senderPrivateKeyPassword, string recipientPublicKeyFileUserIdOrHexKeyId, string outputFile, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptFile(dataFile, keyStore, senderPrivateKeyUserIdOrHexKeyId, senderPrivateKeyPassword, recipientPublicKeyFileUserIdOrHexKeyId, outputFile, asciiArmor));
        }

        public async Task SignAndEncryptFileAsync(string dataFile, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword, long recipientPublicKeyId, string outputFile, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptFile(dataFile, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputFile, asciiArmor));
        }

        /// <summary>
        /// Both keys arrive as streams here. Together with dataStream and outputStream, all four
        /// streams are in use on the pool thread until the task completes.
        /// </summary>
        public async Task SignAndEncryptSreamAsync(Stream dataStream, Stream senderPrivateKeyStream, string senderPrivateKeyPassword, Stream recipientPublicKeyStream, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptStream(dataStream, senderPrivateKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream, outputStream, asciiArmor));
        }

        /// <summary>
        /// The string ids pick the sender key and recipient key from the same KeyStore. The
        /// following overload does the same with long key ids.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, string senderPrivateKeyUserIdOrHexKeyId, string senderPrivateKeyPassword, string recipientPublicKeyFileUserIdOrHexKeyId, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptStream(dataStream, keyStore, senderPrivateKeyUserIdOrHexKeyId, senderPrivateKeyPassword, recipientPublicKeyFileUserIdOrHexKeyId, outputStream, asciiArmor));
        }

        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword, long recipientPublicKeyId, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptStream(dataStream, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputStream, asciiArmor));
        }

        /// <summary>
        /// The private key file and its password, together with the sender's public key file, are
        /// forwarded to VerifyEncryptedAndSignedString. Its SignatureCheckResult becomes the task's
        /// result.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStringAsync(string message, string privateKeyFile, string privateKeyPassword, string senderPublicKeyFile)
        {
            return await Task.Run(() => VerifyEncryptedAndSignedString(message, privateKeyFile, privateKeyPassword, senderPublicKeyFile));
        }
    }
}
