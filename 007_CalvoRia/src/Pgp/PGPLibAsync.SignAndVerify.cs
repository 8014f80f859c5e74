/*
 * Provides async PGP operations: clear-signing, signature verification, extracting signed content,
 * signing and encrypting, verifying while decrypting, and detached signing. Each public method
 * turns its inputs (text, file paths, streams, or a KeyStore plus a user id, hex key id or numeric
 * key id) into a parameter object through a Create*Parameters call. It then awaits a stream-based
 * overload that takes that object. Text input is UTF-8 encoded into a MemoryStream and text output
 * is UTF-8 decoded from the output buffer. Input files are opened read-only, output files are
 * created or truncated, and all of these streams are disposed once the awaited call completes.
 * Verify overloads with no output destination send the recovered content to a NullStream and keep
 * only the SignatureCheckResult.
 */
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Looks up the signing key in the KeyStore by user id or hex key id. Unlike the string and
        /// file overloads, it takes the armor choice from the caller rather than from
        /// AsciiArmorEnabled.
        /// </summary>
        public async Task ClearSignStreamAsync(Stream dataStream, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm, Stream outputStream, Boolean asciiArmor)
        {
            SignParameters signParameters = CreateSignParameters(keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, true);
            await ClearSignStreamAsync(dataStream, signParameters, outputStream, asciiArmor);
        }
        /// <summary>
        /// Signs a UTF-8 string with a key read from a private key file and returns the
        /// clear-signed result as a string. Armoring follows the instance's AsciiArmorEnabled
        /// setting.
        /// </summary>
        public async Task<string> ClearSignStringAsync(string message, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            String result;
            // The whole message is encoded into memory up front, so memory use grows with message
            // length; for example, a 10 KB message needs a 10 KB input buffer plus the output
            // buffer.
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                // This file-based CreateSignParameters overload takes no trailing flag, unlike the
                // KeyStore overloads, which pass true.
                SignParameters signParameters = CreateSignParameters(privateKeyFile, privateKeyPassword, hashAlgorithm);
                await ClearSignStreamAsync(inputStream, signParameters, outputStream, AsciiArmorEnabled);
                // ToArray copies every byte written, whatever the current stream position, so the
                // whole signed output is decoded even though the stream was never rewound.
                result = Encoding.UTF8.GetString(outputStream.ToArray());                
            }
            return result;
        }
        /// <summary>
        /// Same flow as the file-key variant, except the private key is chosen from the KeyStore by
        /// its numeric key id.
        /// </summary>
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignParameters signParameters = CreateSignParameters(keyStore, keyId, privateKeyPassword, hashAlgorithm, true);
                await ClearSignStreamAsync(inputStream, signParameters, outputStream, AsciiArmorEnabled);
                result = Encoding.UTF8.GetString(outputStream.ToArray());                
            }
            return result;
        }
        /// <summary>
        /// Same flow again, but the key is found in the KeyStore by a user id or a hex key id
        /// string.
        /// </summary>
        public async Task<string> ClearSignStringAsync(string message, KeyStore keyStore, string userIdOrHexKeyId, string privateKeyPassword, HashAlgorithm hashAlgorithm)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignParameters signParameters = CreateSignParameters(keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, true);
                await ClearSignStreamAsync(inputStream, signParameters, outputStream, AsciiArmorEnabled);
                result = Encoding.UTF8.GetString(outputStream.ToArray());                
            }
            return result;
        }

        /// <summary>
        /// Clear-signs a file into another file, taking the key from a private key file and the
        /// armor choice from AsciiArmorEnabled.
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, string privateKeyFile, String privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile)
        {
            // The sign parameters are built before either file is opened. A missing key or a wrong
            // password therefore throws before FileMode.Create truncates or creates the output
            // file.
            SignParameters signParameters = CreateSignParameters(privateKeyFile, privateKeyPassword, hashAlgorithm);
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await ClearSignStreamAsync(fileStream, signParameters, outputStream, AsciiArmorEnabled);
            }
        }
        /// <summary>
        /// KeyStore variant keyed by numeric key id. As above, the parameters are resolved before
        /// the output file is created.
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, long keyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile)
        {
            SignParameters signParameters = CreateSignParameters(keyStore, keyId, privateKeyPassword, hashAlgorithm, true);
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await ClearSignStreamAsync(fileStream, signParameters, outputStream, AsciiArmorEnabled);
            }
        }
        /// <summary>
        /// KeyStore variant keyed by user id or hex key id. It uses the same order: resolve the key
        /// first, then open the input file and create the output file.
        /// </summary>
        public async Task ClearSignFileAsync(string dataFile, KeyStore keyStore, string userIdOrHexKeyId, String privateKeyPassword, HashAlgorithm hashAlgorithm, string outputFile)
        {
            SignParameters signParameters = CreateSignParameters(keyStore, userIdOrHexKeyId, privateKeyPassword, hashAlgorithm, true);
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await ClearSignStreamAsync(fileStream, signParameters, outputStream, AsciiArmorEnabled);
            }
        }

        /// <summary>
        /// Verifies a signed string against a public key file and returns only the check result.
        /// The recovered content goes into a MemoryStream that is discarded when the using block
        /// ends.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, string publicKeyFile)
        {
            SignatureCheckResult checkResult;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                // Here publicKeyFile is a path string, so this resolves to a string-accepting
                // VerifyStreamAsync overload rather than one of the Stream-key overloads below.
                checkResult = await VerifyStreamAsync(inputStream, publicKeyFile, outputStream);                
            }
            return checkResult;
        }
        /// <summary>
        /// KeyStore variant: the verification keys come from the store, and the recovered message
        /// is still thrown away with the MemoryStream.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStringAsync(string signedString, KeyStore keyStore)
        {
            SignatureCheckResult checkResult;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                checkResult = await VerifyStreamAsync(inputStream, keyStore, outputStream);
            }
            return checkResult;
        }

        /// <summary>
        /// Verifies a signed file and writes the recovered content to outputFile. Unlike the sign
        /// methods, the output file is created before verification runs, so it exists (possibly
        /// empty) even if verification throws.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile, string outputFile)
        {
            SignatureCheckResult checkResult;
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                checkResult = await VerifyStreamAsync(fileStream, publicKeyFile, outputStream);                
            }
            return checkResult;
        }
        /// <summary>
        /// Same as the overload above, but without an output path: the recovered content is written
        /// to a NullStream and discarded, so only the result is returned.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, string publicKeyFile)
        {
            SignatureCheckResult checkResult;
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new NullStream())
            {
                checkResult = await VerifyStreamAsync(fileStream, publicKeyFile, outputStream);   
            }
            return checkResult;
        }
        /// <summary>
        /// KeyStore variant that keeps the recovered content in outputFile. The file is created or
        /// truncated before verification starts.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore, string outputFile)
        {
            SignatureCheckResult checkResult;
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                checkResult = await VerifyStreamAsync(fileStream, keyStore, outputStream);   
            }
            return checkResult;
        }
        /// <summary>
        /// KeyStore variant that discards the recovered content through a NullStream and returns
        /// only the check result.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyFileAsync(string dataFile, KeyStore keyStore)
        {
            SignatureCheckResult checkResult;
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new NullStream())
            {
                checkResult = await VerifyStreamAsync(fileStream, keyStore, outputStream);   
            }
            return checkResult;
        }

        /// <summary>
        /// Builds verify parameters from a public key stream and forwards the caller's streams.
        /// Neither stream is disposed here, so the caller keeps ownership of all three.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream, Stream outputStream)
        {
            VerifyParameters verifyParameters = CreateVerifyParameters(publicKeyStream);
            return await VerifyStreamAsync(dataStream, verifyParameters, outputStream);
        }
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, Stream publicKeyStream)
        {
            VerifyParameters verifyParameters = CreateVerifyParameters(publicKeyStream);
            // The NullStream made here is passed straight on and never disposed in this method;
            // only the signature outcome matters to the caller.
            return await VerifyStreamAsync(dataStream, verifyParameters, new NullStream());
        }
        /// <summary>
        /// Same forwarding as the key-stream overload, with the verify parameters built from the
        /// KeyStore.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore, Stream outputStream)
        {
            VerifyParameters verifyParameters = CreateVerifyParameters(keyStore);
            return await VerifyStreamAsync(dataStream, verifyParameters, outputStream);
        }
        /// <summary>
        /// Verifies with KeyStore keys and drops the signed content into a new NullStream.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyStreamAsync(Stream dataStream, KeyStore keyStore)
        {
            VerifyParameters verifyParameters = CreateVerifyParameters(keyStore);
            return await VerifyStreamAsync(dataStream, verifyParameters, new NullStream());
        }

        /// <summary>
        /// Returns the message text carried inside a signed string by passing its UTF-8 bytes to
        /// FindSignedMessageAsync. No key is involved, so the signature itself is not checked on
        /// this path.
        /// </summary>
        public async Task<string> ExtractSignedStringAsync(string signedString)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString)))
            {
                result = await FindSignedMessageAsync(inputStream);
            }
            return result;
        }

        /// <summary>
        /// Opens the signed file for reading and creates or truncates the output file, then hands
        /// both to the stream version below. The output file is created even when that method
        /// writes nothing to it.
        /// </summary>
        public async Task ExtractSignedFileAsync(string signedFile, string outputFile)
        {
            using (var signedFileStream = new FileStream(signedFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await ExtractSignedStreamAsync(signedFileStream, outputStream);
            }
        }
        /// <summary>
        /// Only input that IsArmoredFile recognizes as armored is processed. For other input the
        /// method returns without writing anything to outputStream. Neither stream is disposed
        /// here.
        /// </summary>
        public async Task ExtractSignedStreamAsync(Stream signedStream, Stream outputStream)
        {
            if (PGPException.IsArmoredFile(signedStream))
            {
                // The decoder stream strips the ASCII armor and yields the binary packet data
                // underneath it.
                Stream armouredStream = PGPUtilExtra.GetDecoderStream(signedStream);
                byte[] decoded;

                // The decoded packets are first copied completely into memory, and
                // PgpObjectFactory then parses that in-memory copy. Memory use therefore equals
                // the decoded size.
                using (MemoryStream ms = new MemoryStream())
                {
                    // Reads happen in 1000-byte blocks. For example, 2500 decoded bytes could
                    // arrive as 1000, 1000 and 500, and the next read returning 0 ends the loop.
                    // ReadAsync may also return fewer bytes than asked for, which is why only
                    // bytesRead bytes are written each time.
                    int blockSize = 1000;
                    var buffer = new byte[blockSize];
                    int bytesRead;

                    while ((bytesRead = await armouredStream.ReadAsync(buffer, 0, blockSize)) > 0)
                    {
                        await ms.WriteAsync(buffer, 0, bytesRead);
                    }

                    // ToArray snapshots all collected bytes so that the MemoryStream can be
                    // disposed before parsing starts.
                    decoded = ms.ToArray();
                }
                using (var inputStream = new MemoryStream(decoded))
                {
                    var pgpFactory = new PgpObjectFactory(inputStream);
                    // Compressed data is opened and other packets such as one-pass signatures are
                    // skipped until the literal data packet is reached.
                    var pgpObject = pgpFactory.NextPgpObject();
                    // The loop stops at the first literal data packet, or when NextPgpObject
                    // returns null because the packet sequence has ended.
                    while (pgpObject != null && !(pgpObject is PgpLiteralData))
                    {
                        // Replacing the factory moves the search inside the compressed stream. Any
                        // packets that follow the compressed packet in the outer sequence are not
                        // examined after this.
                        if (pgpObject is PgpCompressedData)
                            pgpFactory = new PgpObjectFactory(((PgpCompressedData)pgpObject).GetDataStream());
                        pgpObject = pgpFactory.NextPgpObject();
                    }
                    // The "as" cast gives null whenever the loop ended without finding a literal
                    // data packet.
                    var literalData = pgpObject as PgpLiteralData;
                    // The literal content is copied as raw bytes, with no text decoding, so binary
                    // payloads come through unchanged.
                    await literalData.GetInputStream().CopyToAsync(outputStream);
                }
            }
        }

        /// <summary>
        /// Signs with the sender's private key file and encrypts for the recipient's public key
        /// file, then returns the output as a UTF-8 string. Armoring follows AsciiArmorEnabled.
        /// </summary>
        public async Task<String> SignAndEncryptStringAsync(String message, String senderPrivateKeyFile, String senderPrivateKeyPassword, String recipientPublicKeyFile)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile);
                await SignAndEncryptStreamAsync(inputStream, signEncryptParameters, outputStream, AsciiArmorEnabled);
                result = Encoding.UTF8.GetString(outputStream.ToArray());                
            }
            return result;
        }
        /// <summary>
        /// KeyStore variant in which both the sender's private key and the recipient's public key
        /// are named by user id or hex key id.
        /// </summary>
        public async Task<String> SignAndEncryptStringAsync(String message, KeyStore keyStore, String senderUserIdOrHexKeyId, String senderPrivateKeyPassword, String recipientUserIdOrHexKeyId)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(keyStore, senderUserIdOrHexKeyId, senderPrivateKeyPassword, recipientUserIdOrHexKeyId);
                await SignAndEncryptStreamAsync(inputStream, signEncryptParameters, outputStream, AsciiArmorEnabled);
                result = Encoding.UTF8.GetString(outputStream.ToArray());
            }
            return result;
        }
        /// <summary>
        /// KeyStore variant in which the sender key and the recipient key are given as numeric key
        /// ids.
        /// </summary>
        public async Task<String> SignAndEncryptStringAsync(String message, KeyStore keyStore, long senderKeyId, String senderPrivateKeyPassword, long recipientKeyId)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(keyStore, senderKeyId, senderPrivateKeyPassword, recipientKeyId);
                await SignAndEncryptStreamAsync(inputStream, signEncryptParameters, outputStream, AsciiArmorEnabled);
                result = Encoding.UTF8.GetString(outputStream.ToArray());
            }
            return result;
        }

        /// <summary>
        /// File version that takes the armor choice from its asciiArmor argument rather than from
        /// AsciiArmorEnabled. The keys are resolved before the output file is created.
        /// </summary>
        public async Task SignAndEncryptFileAsync(String dataFile, String senderPrivateKeyFile, String senderPrivateKeyPassword, String recipientPublicKeyFile, String outputFile, Boolean asciiArmor)
        {
            SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(senderPrivateKeyFile, senderPrivateKeyPassword, recipientPublicKeyFile);
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await SignAndEncryptStreamAsync(fileStream, signEncryptParameters, outputStream, asciiArmor);
            }
        }
        /// <summary>
        /// Same as above, with both keys looked up in the KeyStore by user id or hex key id before
        /// any file is opened.
        /// </summary>
        public async Task SignAndEncryptFileAsync(String dataFile, KeyStore keyStore, String senderPrivateKeyUserIdOrHexKeyId, String senderPrivateKeyPassword, String recipientPublicKeyFileUserIdOrHexKeyId, String outputFile, Boolean asciiArmor)
        {
            SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(keyStore, senderPrivateKeyUserIdOrHexKeyId, senderPrivateKeyPassword, recipientPublicKeyFileUserIdOrHexKeyId);
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await SignAndEncryptStreamAsync(fileStream, signEncryptParameters, outputStream, asciiArmor);
            }
        }
        /// <summary>
        /// Same as above, with both keys looked up in the KeyStore by numeric key id before any
        /// file is opened.
        /// </summary>
        public async Task SignAndEncryptFileAsync(String dataFile, KeyStore keyStore, long senderPrivateKeyId, String senderPrivateKeyPassword, long recipientPublicKeyId, String outputFile, Boolean asciiArmor)
        {
            SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId);
            using (var fileStream = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                await SignAndEncryptStreamAsync(fileStream, signEncryptParameters, outputStream, asciiArmor);
            }
        }

        /// <summary>
        /// Builds the sign-and-encrypt parameters from key streams and forwards to the
        /// parameter-object overload. All streams stay open and remain the caller's to dispose.
        /// </summary>
        public async Task SignAndEncryptSreamAsync(Stream dataStream, Stream senderPrivateKeyStream, String senderPrivateKeyPassword, Stream recipientPublicKeyStream, Stream outputStream, Boolean asciiArmor)
        {
            SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(senderPrivateKeyStream, senderPrivateKeyPassword, recipientPublicKeyStream);
            await SignAndEncryptStreamAsync(dataStream, signEncryptParameters, outputStream, asciiArmor);
        }
        /// <summary>
        /// KeyStore lookup by user id or hex key id; the caller's streams and armor flag are passed
        /// through unchanged.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, String senderPrivateKeyUserIdOrHexKeyId, String senderPrivateKeyPassword, String recipientPublicKeyFileUserIdOrHexKeyId, Stream outputStream, Boolean asciiArmor)
        {
            SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(keyStore, senderPrivateKeyUserIdOrHexKeyId, senderPrivateKeyPassword, recipientPublicKeyFileUserIdOrHexKeyId);
            await SignAndEncryptStreamAsync(dataStream, signEncryptParameters, outputStream, asciiArmor);
        }
        /// <summary>
        /// KeyStore lookup by numeric key ids; otherwise identical to the overload above.
        /// </summary>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, long senderPrivateKeyId, String senderPrivateKeyPassword, long recipientPublicKeyId, Stream outputStream, Boolean asciiArmor)
        {
            SignEncryptParameters signEncryptParameters = this.CreateSignEncryptParameters(keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId);
            await SignAndEncryptStreamAsync(dataStream, signEncryptParameters, outputStream, asciiArmor);
        }


        /// <summary>
        /// Decrypts with the private key file and checks the signature against the sender's public
        /// key file. The decrypted text lands in a MemoryStream that is discarded, so only the
        /// SignatureCheckResult comes back.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStringAsync(String message, String privateKeyFile, String privateKeyPassword, String senderPublicKeyFile)
        {
            SignatureCheckResult result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                VerifyDecryptParameters verifyDecryptParameters = this.CreateVerifyDecryptParameters(privateKeyFile, privateKeyPassword, senderPublicKeyFile);
                result = await VerifyAndDecryptStreamAsync(inputStream, verifyDecryptParameters, outputStream);
            }
            return result;
        }
        /// <summary>
        /// KeyStore variant: it takes only the private key password, so both the decryption key and
        /// the verification key come from the store.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStringAsync(String message, KeyStore keyStore, String privateKeyPassword)
        {
            SignatureCheckResult result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                VerifyDecryptParameters verifyDecryptParameters = this.CreateVerifyDecryptParameters(keyStore, privateKeyPassword);
                result = await VerifyAndDecryptStreamAsync(inputStream, verifyDecryptParameters, outputStream);
            }
            return result;
        }

        /// <summary>
        /// The parameters are built before the encrypted file is opened, so key or password
        /// failures surface first. The decrypted content goes to a NullStream, and only the check
        /// result is returned.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedFileAsync(String encryptedFile, String privateKeyFile, String privateKeyPassword, String senderPublicKeyFile)
        {
            VerifyDecryptParameters verifyDecryptParameters = this.CreateVerifyDecryptParameters(privateKeyFile, privateKeyPassword, senderPublicKeyFile);
            SignatureCheckResult result;
            using (var encryptedStream = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new NullStream())
            {
                result = await VerifyAndDecryptStreamAsync(encryptedStream, verifyDecryptParameters, outputStream);
            }
            return result;
        }
        /// <summary>
        /// File-path variant using KeyStore keys; the decrypted payload is discarded in the same
        /// way.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedAsync(String encryptedFile, KeyStore keyStore, String privateKeyPassword)
        {
            VerifyDecryptParameters verifyDecryptParameters = this.CreateVerifyDecryptParameters(keyStore, privateKeyPassword);
            SignatureCheckResult result;
            using (var encryptedStream = new FileStream(encryptedFile, FileMode.Open, FileAccess.Read))
            using (var outputStream = new NullStream())
            {
                result = await VerifyAndDecryptStreamAsync(encryptedStream, verifyDecryptParameters, outputStream);
            }
            return result;
        }

        /// <summary>
        /// The encrypted stream is left open for the caller. The new NullStream takes the decrypted
        /// output and is not disposed here.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStreamAsync(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword, Stream senderPublicKeyStream)
        {
            VerifyDecryptParameters verifyDecryptParameters = this.CreateVerifyDecryptParameters(privateKeyStream, privateKeyPassword, senderPublicKeyStream);
            return await VerifyAndDecryptStreamAsync(encryptedStream, verifyDecryptParameters, new NullStream());
        }
        /// <summary>
        /// Stream variant that draws both the decryption key and the verification key from the
        /// KeyStore.
        /// </summary>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStreamAsync(Stream encryptedStream, KeyStore keyStore, String privateKeyPassword)
        {
            VerifyDecryptParameters verifyDecryptParameters = this.CreateVerifyDecryptParameters(keyStore, privateKeyPassword);
            return await VerifyAndDecryptStreamAsync(encryptedStream, verifyDecryptParameters, new NullStream());
        }


        #region Detached
        /// <summary>
        /// The hash is fixed at SHA256, and armor is passed as true regardless of
        /// AsciiArmorEnabled, so the returned string is always decoded from armored output.
        /// </summary>
        public async Task<String> DetachedSignStringAsync(String message, String privateKeyFile, String privateKeyPassword)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignParameters signParameters = this.CreateSignParameters(privateKeyFile, privateKeyPassword, CalvoRia.Pgp.HashAlgorithm.SHA256);
                await DetachedSignStreamAsync(inputStream, signParameters, outputStream, true);
                result = Encoding.UTF8.GetString(outputStream.ToArray());                
            }
            return result;
        }
        /// <summary>
        /// KeyStore variant keyed by numeric key id, with the same fixed SHA256 hash and forced
        /// armor as the file-key variant above.
        /// </summary>
        public async Task<String> DetachedStringAsync(String message, KeyStore keyStore, long keyId, String privateKeyPassword)
        {
            String result;
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                // The trailing true matches the other KeyStore CreateSignParameters calls in this
                // class.
                SignParameters signParameters = this.CreateSignParameters(keyStore, keyId, privateKeyPassword, CalvoRia.Pgp.HashAlgorithm.SHA256, true);
                await DetachedSignStreamAsync(inputStream, signParameters, outputStream, true);
                result = Encoding.UTF8.GetString(outputStream.ToArray());                
            }
            return result;
        }
        #endregion
    }
}
