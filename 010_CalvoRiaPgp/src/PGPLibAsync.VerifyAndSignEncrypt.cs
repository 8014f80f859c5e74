/*
 * Async wrappers for OpenPGP clear-text signing, signature verification, signed-data extraction,
 * sign-then-encrypt and decrypt-then-verify over strings, files and streams. Overloads fan in
 * toward stream or key-store overloads: key-file paths are opened as read-only FileStreams,
 * strings become ASCII MemoryStreams, and user-id or hex-key-id text is resolved to a long key id.
 * The verify, extract and stream-key methods push the synchronous base-class methods onto the
 * thread pool with Task.Run. The clear-sign and key-store sign-and-encrypt paths chain awaited
 * calls to SignStreamAsync, SignFileAsync and the encrypt methods. The key-store sign-and-encrypt
 * paths sign into a memory buffer first and encrypt that buffer second.
 */
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        #region -= Clear Text Sign =-

        #region Streams

        /// <summary>
        /// Clear-signs by wrapping the data in the helper's canonicalizing stream and passing it to
        /// SignStreamAsync with true before the asciiArmor flag. The key is picked by its numeric
        /// id in the key store.
        /// </summary>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, bool asciiArmor)
        {            
            await SignStreamAsync(InputStreamHelper.NewCanonicalizingInputStream(dataStream), keyStore, keyId, privateKeyPassword, hashAlgorithm, outputStream, true, asciiArmor);
        }

        /// <summary>
        /// Resolves the key text to an id, then signs exactly as the long-id overload does.
        /// </summary>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, bool asciiArmor)
        {
            long keyId = PGPUtil.ParseHexAsKeyId(userIdOrHexKeyId);

            // The code treats a zero from the hex parse as no key id, so the text is then looked
            // up in the key store as a user id, limited to signing keys. A nonzero parse result is
            // used as it is, without being looked up in the store.
            if (keyId == 0)
            {
	            keyId = keyStore.LookupKeyId(userIdOrHexKeyId, PGPKeyType.Sign);
            }
            
            await SignStreamAsync(InputStreamHelper.NewCanonicalizingInputStream(dataStream), keyStore, keyId, privateKeyPassword, hashAlgorithm, outputStream, true, asciiArmor);
        }
        #endregion

        #region Strings

        /// <summary>
        /// Opens the private key file read-only, signs through the overload that takes the key as a
        /// Stream, and closes the file before returning the text.
        /// </summary>
        public async Task<String> ClearSignStringAsync(String message, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            FileStream privateKeyFileStream = new FileStream(privateKeyFile, FileMode.Open, FileAccess.Read);

            String result = await ClearSignStringAsync(message, privateKeyFileStream, privateKeyPassword, hashAlgorithm);

            privateKeyFileStream.Close();

            return result;
        }

        /// <summary>
        /// The message is encoded as ASCII, so any character outside 7-bit ASCII becomes '?' before
        /// it is signed. Armor is forced on, which keeps the output as text that decodes back
        /// through ASCII.
        /// </summary>
        public async Task<String> ClearSignStringAsync(String message, KeyStore keyStore, long keyId, String privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            MemoryStream dataOriginalMemoryStream = new MemoryStream(ASCIIEncoding.ASCII.GetBytes(message));
            MemoryStream outputStream = new MemoryStream();

            await ClearSignStreamAsync(dataOriginalMemoryStream, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputStream, true);

            // ToArray copies every written byte wherever the stream's position is, so no rewind is
            // needed before reading the result.
            String result = ASCIIEncoding.ASCII.GetString(outputStream.ToArray());

            dataOriginalMemoryStream.Close();
            outputStream.Close();

            return result;
        }

        /// <summary>
        /// Resolves the key text to an id in the same way as the stream overload, then delegates to
        /// the long-id string overload.
        /// </summary>
        public async Task<String> ClearSignStringAsync(String message, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            String result;

            long keyId = PGPUtil.ParseHexAsKeyId(userIdOrHexKeyId);

            if (keyId == 0)
            {
                keyId = keyStore.LookupKeyId(userIdOrHexKeyId, PGPKeyType.Sign);
            }

            result = await ClearSignStringAsync(message, keyStore, keyId, privateKeyPassword, hashAlgorithm);

            return result;
        }
        #endregion

        #region Files

        /// <summary>
        /// File clear-signing reuses SignFileAsync with true for both trailing flags, so callers of
        /// these three overloads cannot choose those flags.
        /// </summary>
        public async Task ClearSignFileAsync(String dataFile, String privateKeyFile, String privateKeyPassword, HashAlgorithm hashAlgorithm, String outputFile)
        {
            await SignFileAsync(dataFile, privateKeyFile, privateKeyPassword, hashAlgorithm, outputFile, true, true);
        }

        public async Task ClearSignFileAsync(String dataFile, KeyStore keyStore, long keyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, String outputFile)
        {
            await SignFileAsync(dataFile, keyStore, keyId, privateKeyPassword, hashAlgorithm, outputFile, true, true);
        }

        public async Task ClearSignFileAsync(String dataFile, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, String outputFile)
        {
            await SignFileAsync(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, outputFile, true, true);
        }
        #endregion
        #endregion

        #region -= Clear Text VERIFY =-

        #region Strings
        /// <summary>
        /// Opens the public key file read-only and passes that stream to the overload that takes
        /// the key as a Stream.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStringAsync(String signedString, String publicKeyFile)         
        {
            SignatureCheckResult result = await VerifyStringAsync(signedString, new FileStream(publicKeyFile, FileMode.Open, FileAccess.Read));

            return result;
        }

        /// <summary>
        /// Task.Run moves the synchronous VerifyString onto a thread-pool thread. Any exception it
        /// throws is rethrown at the await.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStringAsync(String signedString, KeyStore keyStore)         
        {
            SignatureCheckResult result = await Task.Run(() => VerifyString(signedString, keyStore));

            return result;
        }
        #endregion

        #region Files
        
        /// <summary>
        /// The key file path becomes a read-only FileStream for the stream-key overload; dataFile
        /// and outputFile pass through unchanged.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(String dataFile, String publicKeyFile, String outputFile)
        {
            SignatureCheckResult result = await VerifyFileAsync(dataFile, new FileStream(publicKeyFile, FileMode.Open, FileAccess.Read),  outputFile);

            return result;
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(String dataFile, String publicKeyFile)
        {
            SignatureCheckResult result = await VerifyFileAsync(dataFile, new FileStream(publicKeyFile, FileMode.Open, FileAccess.Read));

            return result;
        }

        /// <summary>
        /// Each key-store file overload wraps the matching synchronous VerifyFile overload. The one
        /// without outputFile calls the two-argument VerifyFile.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(String dataFile, KeyStore keyStore, String outputFile)         
        {
            SignatureCheckResult result = await Task.Run(() => VerifyFile(dataFile, keyStore, outputFile));

            return result;
        }

        public async Task<SignatureCheckResult> VerifyFileAsync(String dataFile, KeyStore keyStore)        
        {
            SignatureCheckResult result = await Task.Run(() => VerifyFile(dataFile, keyStore));

            return result;
        }
        #endregion

        #region Streams

        /// <summary>
        /// Each stream overload maps one-to-one onto a synchronous VerifyStream overload run
        /// through Task.Run. The passed streams are read on a pool thread, so the caller should
        /// leave them alone until the task completes.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream, Stream outputStream)         
        {
            SignatureCheckResult result = await Task.Run(() => VerifyStream(dataStream, publicKeyStream, outputStream));

            return result;
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream)         
        {
            SignatureCheckResult result = await Task.Run(() => VerifyStream(dataStream, publicKeyStream));

            return result;
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore, Stream outputStream)         
        {
            SignatureCheckResult result = await Task.Run(() => VerifyStream(dataStream, keyStore, outputStream));

            return result;
        }

        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore)         
        {
            SignatureCheckResult result = await Task.Run(() => VerifyStream(dataStream, keyStore));

            return result;
        }
        #endregion
        #endregion

        #region -= Extract signed data (HEX) =-

        #region Strings
        /// <summary>
        /// Runs ExtractSignedString on the thread pool and returns its text.
        /// </summary>
        public async Task<String> ExtractSignedStringAsync(String signedString) 
        {
            String result = await Task.Run(() => ExtractSignedString(signedString));

            return result;
        }
        #endregion

        #region Files

        /// <summary>
        /// The file and stream extraction wrappers return no value; any result is written to the
        /// output file or stream by the synchronous method.
        /// </summary>
        public async Task ExtractSignedFileAsync(String signedFile, String outputFile) 
        {
            await Task.Run(() => ExtractSignedFile(signedFile, outputFile));
        }
        #endregion

        #region Streams
        public async Task ExtractSignedStreamAsync(Stream signedStream, Stream outputStream) 
        {
            await Task.Run(() => ExtractSignedStream(signedStream, outputStream));
        }
        #endregion
        #endregion

        #region -= Sign & Encrypt =-
        #region Strings

        /// <summary>
        /// The message goes in as ASCII bytes. The awaited stream overload yields a value whose
        /// bytes are copied with ToArray and decoded as ASCII.
        /// </summary>
        public async Task<String> SignAndEncryptStringAsync(String message, String senderPrivateKeyFile, String senderPrivateKeyPassword, String recipientPublicKeyFile)
        {
            String result = ASCIIEncoding.ASCII.GetString((await SignAndEncryptStreamAsync(new MemoryStream(ASCIIEncoding.ASCII.GetBytes(message)), senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile)).ToArray());

            return result;
        }

        /// <summary>
        /// Same as the file-key overload, but both keys are named by user id or hex id in the key
        /// store.
        /// </summary>
        public async Task<String> SignAndEncryptStringAsync(String message, KeyStore keyStore, String senderUserIdOrHexKeyId, String senderPrivateKeyPassword, String recipientUserIdOrHexKeyId)        
        {
            String result = ASCIIEncoding.ASCII.GetString((await (SignAndEncryptStreamAsync(new MemoryStream(ASCIIEncoding.ASCII.GetBytes(message)), keyStore, senderUserIdOrHexKeyId, senderPrivateKeyPassword, recipientUserIdOrHexKeyId))).ToArray());

            return result;
        }

        public async Task<String> SignAndEncryptStringAsync(String message, KeyStore keyStore, long senderKeyId, String senderPrivateKeyPassword, long recipientKeyId)
        {
            String result = ASCIIEncoding.ASCII.GetString((await SignAndEncryptStreamAsync(new MemoryStream(ASCIIEncoding.ASCII.GetBytes(message)), keyStore, senderKeyId, senderPrivateKeyPassword, recipientKeyId)).ToArray());

            return result;
        }
        #endregion

        #region Files

        /// <summary>
        /// Opens the sender's private key file and the recipient's public key file read-only and
        /// hands both streams to the Stream-key file overload.
        /// </summary>
        public async Task SignAndEncryptFileAsync(String dataFile, String senderPrivateKeyFile, String senderPrivateKeyPassword, String recipientPublicKeyFile, String outputFile, bool asciiArmor)        
        {
            await SignAndEncryptFileAsync(dataFile, new FileStream(senderPrivateKeyFile, FileMode.Open, FileAccess.Read), senderPrivateKeyPassword, new FileStream(recipientPublicKeyFile, FileMode.Open, FileAccess.Read), outputFile, asciiArmor);
        }

        public async Task SignAndEncryptFileAsync(String dataFile, KeyStore keyStore, String senderPrivateKeyUserIdOrHexKeyId, String senderPrivateKeyPassword, String recipientPublicKeyFileUserIdOrHexKeyId, String outputFile, bool asciiArmor)
        {
            // Unlike the clear-sign overloads, there is no hex parse first; the text goes straight
            // to LookupKeyId. The sender is filtered to signing keys and the recipient to
            // encryption keys. A zero id throws an exception naming the text, before any data file
            // is read.
            long senderPrivateKeyId = keyStore.LookupKeyId(senderPrivateKeyUserIdOrHexKeyId, PGPKeyType.Sign);

            if (senderPrivateKeyId == 0)
            {
                throw new Exception("Unable to find secret key for " + senderPrivateKeyUserIdOrHexKeyId);
            }

            long recipientPublicKeyId = keyStore.LookupKeyId(recipientPublicKeyFileUserIdOrHexKeyId, PGPKeyType.Encrypt);

            if (recipientPublicKeyId == 0)
            {
                throw new Exception("Unable to find public key for " + recipientPublicKeyFileUserIdOrHexKeyId);
            }

            await SignAndEncryptFileAsync(dataFile, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputFile, asciiArmor);
        }

        public async Task SignAndEncryptFileAsync(String dataFile, KeyStore keyStore, long senderPrivateKeyId, String senderPrivateKeyPassword, long recipientPublicKeyId, String outputFile, bool asciiArmor)
        {
            // The whole input file is read into memory, so file size bounds memory use and must
            // fit the int casts below.
            byte[] originalDataBytes = File.ReadAllBytes(dataFile);

            //allocate content storage that is 10% bigger + i.e. the signature
            MemoryStream signedMemoryStream = new MemoryStream((int)(originalDataBytes.Length * 1.1 + 512));
            // The capacities are only starting sizes, since a MemoryStream grows past them. For a
            // 10,000-byte file, the signed buffer starts at 11,512 bytes and this one at 11,000.
            MemoryStream encryptedMemoryStream = new MemoryStream((int)(originalDataBytes.Length * 1.1));

            //create memory stream from the original data
            MemoryStream dataOriginalMemoryStream = new MemoryStream(originalDataBytes);

            //Sign the message
            await SignStreamAsync(dataOriginalMemoryStream, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, signedMemoryStream, asciiArmor);

            // After writing, the signed buffer's position is at its end, so its bytes are copied
            // into a new stream that starts at position zero for the encrypt step. The variable is
            // reused to hold that copy.
            dataOriginalMemoryStream = new MemoryStream(signedMemoryStream.ToArray());

            signedMemoryStream.Close();

            // The asciiArmor flag already applied to the signed message is applied again to the
            // encrypted output. The signed length is passed as an int along with the stream.
            await EncryptFileAsync(outputFile, keyStore, recipientPublicKeyId, dataOriginalMemoryStream, (int)dataOriginalMemoryStream.Length, asciiArmor);
        }

        #endregion

        #region Streams

        /// <summary>
        /// Both keys arrive as streams, so the synchronous SignAndEncryptStream does the work on
        /// the thread pool, with false passed as its last argument.
        /// </summary>
        public async Task SignAndEncryptSreamAsync(Stream dataStream, Stream senderPrivateKeyStream ,String senderPrivateKeyPassword, Stream recipientPublicKeyStream, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() => SignAndEncryptStream(dataStream, senderPrivateKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream, outputStream, asciiArmor, false));
        }

        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, String senderPrivateKeyUserIdOrHexKeyId, String senderPrivateKeyPassword, String recipientPublicKeyFileUserIdOrHexKeyId, Stream outputStream, bool asciiArmor)
        {
            // Same key-store lookups and zero checks as the file overload. Both lookups run before
            // anything is read from dataStream.
            long senderPrivateKeyId = keyStore.LookupKeyId(senderPrivateKeyUserIdOrHexKeyId, PGPKeyType.Sign);
            if (senderPrivateKeyId == 0)
            {
                throw new Exception("Unable to find secret key for " + senderPrivateKeyUserIdOrHexKeyId);
            }

            long recipientPublicKeyId = keyStore.LookupKeyId(recipientPublicKeyFileUserIdOrHexKeyId, PGPKeyType.Encrypt);
            if (recipientPublicKeyId == 0)
            {
                throw new Exception("Unable to find public key for " + recipientPublicKeyFileUserIdOrHexKeyId);
            }

            await SignAndEncryptStreamAsync(dataStream, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputStream, asciiArmor);
        }

        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, long senderPrivateKeyId, String senderPrivateKeyPassword, long recipientPublicKeyId, Stream outputStream, bool asciiArmor)
        {
            // The unsized buffer grows as SignStreamAsync writes the signed message into it.
            MemoryStream signedMemoryStream = new MemoryStream();

            //Sign the message
            await SignStreamAsync(dataStream, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, signedMemoryStream, asciiArmor);

            // ToArray copies the signed bytes into a fresh stream read from position zero, because
            // the writing buffer's position sits at its end.
            MemoryStream signedDataStream = new MemoryStream(signedMemoryStream.ToArray());

            signedMemoryStream.Close();

            // Encryption reads the copied signed bytes and writes to the caller's outputStream.
            // Only the two internal buffers are closed by this method.
            await EncryptStreamAsync(signedDataStream, keyStore, recipientPublicKeyId, outputStream, asciiArmor);

            signedDataStream.Close();
        }
        #endregion 
        #endregion

        #region -= Verify and decrypt =-

        #region Strings

        /// <summary>
        /// The encrypted input is turned into ASCII bytes, so this overload takes encrypted data
        /// carried as text. The key file paths pass through unchanged to the stream overload.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStringAsync(String message, String privateKeyFile, String privateKeyPassword, String senderPublicKeyFile)        
        {
            SignatureCheckResult result = await VerifyEncryptedAndSignedStreamAsync(new MemoryStream(ASCIIEncoding.ASCII.GetBytes(message)), privateKeyFile, privateKeyPassword, senderPublicKeyFile);

            return result;
        }
        
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStringAsync(String message, KeyStore keyStore, String privateKeyPassword)         
        {
            SignatureCheckResult result = await VerifyEncryptedAndSignedStreamAsync(new MemoryStream(ASCIIEncoding.ASCII.GetBytes(message)), keyStore, privateKeyPassword);

            return result;
        }
        #endregion

        #region Files

        /// <summary>
        /// Opens the encrypted file and the sender's public key file read-only, passes the private
        /// key file path on unchanged, and closes both streams once the check returns.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedFileAsync(String encryptedFile, String privateKeyFile, String privateKeyPassword, String senderPublicKeyFile)        
        {
            Stream sourceStream = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read);
            Stream senderPublicKeyStream = new FileStream(senderPublicKeyFile, FileMode.Open, FileAccess.Read);

            SignatureCheckResult result = await VerifyEncryptedAndSignedStreamAsync(sourceStream, privateKeyFile, privateKeyPassword, senderPublicKeyStream);

            sourceStream.Close();
            senderPublicKeyStream.Close();

            return result;
        }

        /// <summary>
        /// Opens the encrypted file, checks it with keys from the store, and closes the file after
        /// the await.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedAsync(String encryptedFile, KeyStore keyStore, String privateKeyPassword)        
        {
            Stream sourceStream = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read);

            SignatureCheckResult result = await VerifyEncryptedAndSignedStreamAsync(sourceStream, keyStore, privateKeyPassword);

            sourceStream.Close();

            return result;
        }
        #endregion

        #region Streams

        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStreamAsync(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword, Stream senderPublicKeyStream)        
        {
            // A new DummyStream is the output of DecryptAndVerifyStream, so the decrypted content
            // is not handed back. Only the SignatureCheckResult reaches the caller.
            return await Task.Run(() => DecryptAndVerifyStream(encryptedStream, privateKeyStream, privateKeyPassword, senderPublicKeyStream, new DummyStream()));
        }

        /// <summary>
        /// Key-store variant: keys come from the store rather than from streams, again with a fresh
        /// DummyStream as the output.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStreamAsync(Stream encryptedStream, KeyStore keyStore, String privateKeyPassword)         
        {
            SignatureCheckResult result = await Task.Run(() => DecryptAndVerifyStream(encryptedStream, keyStore, privateKeyPassword, new DummyStream()));

            return result;
        }
        #endregion
        #endregion
    }
}
