using System;
using System.IO;
using System.Threading.Tasks;


namespace CalvoRia.Pgp
{
    public partial class PGPLibAsync : PGPLib
    {
        /// <summary>
        /// Signs and encrypts a stream
        /// </summary>
        /// <param name="dataStream">the stream with the cleartext, that the resulting PGP message will contain</param>
        /// <param name="keyStore">the key store holding the sender's private key and the recipient's public key</param>
        /// <param name="senderPrivateKeyUserIdOrHexKeyId">user id or hex key id of the sender's private key</param>
        /// <param name="senderPrivateKeyPassword">sender's private key password</param>
        /// <param name="recipientPublicKeyFileUserIdOrHexKeyId">user id or hex key id of the recipient's public key</param>
        /// <param name="outputStream"> the output stream for the PGP encrypted message</param>
        /// <param name="asciiArmor">Use ASCII armor: in the resulting file will contain text. If this is false, the resulting file will be binary.</param>
        /// <returns>awaitable Task</returns>
        public async Task SignAndEncryptStreamAsync(
            Stream dataStream,
            KeyStore keyStore,
            string senderPrivateKeyUserIdOrHexKeyId,
            string senderPrivateKeyPassword,
            string recipientPublicKeyFileUserIdOrHexKeyId,
            Stream outputStream, 
            bool asciiArmor = false) 
        {
            // The streams are checked before the key store. When several arguments are null, the
            // exception names dataStream first, then outputStream.
            if (null == dataStream) { throw new ArgumentNullException("dataStream"); }            
            if (null == outputStream) { throw new ArgumentNullException("outputStream"); }            
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }
            
            // The check above does not throw at the call site. In an async method, the
            // ArgumentNullException is stored in the returned Task, so the caller sees it only on
            // await. This also holds for every other argument check in this class.
            await Task.Run(() =>    
                {
                    // Exceptions from the sync call, such as a wrong password or a missing key,
                    // end up in the Task. The await then rethrows them to the caller.
                    this.SignAndEncryptStream(dataStream, keyStore, senderPrivateKeyUserIdOrHexKeyId, senderPrivateKeyPassword, recipientPublicKeyFileUserIdOrHexKeyId, outputStream, asciiArmor);
                }
            );
        }
        
        /// <summary>
        /// Signs and encrypts a stream
        /// </summary>
        /// <param name="dataStream">the stream with the cleartext, that the resulting PGP message will contain</param>
        /// <param name="keyStore">the key store holding the sender's private key and the recipient's public key</param>
        /// <param name="senderPrivateKeyId">key id of the sender's private key</param>
        /// <param name="senderPrivateKeyPassword">sender's private key password</param>
        /// <param name="recipientPublicKeyId">key id of the recipient's public key</param>
        /// <param name="outputStream"> the output stream for the PGP encrypted message</param>
        /// <param name="asciiArmor">Use ASCII armor: in the resulting file will contain text. If this is false, the resulting file will be binary.</param>
        /// <returns>awaitable Task</returns>
        public async Task SignAndEncryptStreamAsync(Stream dataStream, KeyStore keyStore, long senderPrivateKeyId, string senderPrivateKeyPassword, long recipientPublicKeyId, Stream outputStream, bool asciiArmor = false)
        {
            // This overload selects keys by numeric id rather than by user id or hex string. The
            // password is not checked here.
            if (null == dataStream) { throw new ArgumentNullException("dataStream"); }
            if (null == outputStream) { throw new ArgumentNullException("outputStream"); }
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }            

            await Task.Run(() =>
            {
                // The trailing false is fixed here, so callers of this overload cannot set that
                // last option.
                this.SignAndEncryptStream(dataStream, keyStore, senderPrivateKeyId, senderPrivateKeyPassword, recipientPublicKeyId, outputStream, asciiArmor, false);
            }
            );
        }


        /// <summary>
        /// Decrypt a PGP message (cipher text string) and verify its signature. 
        /// </summary>
        /// <param name="message">PGP encrypted message</param>
        /// <param name="privateKeyFile">the private key file</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="senderPublicKeyFile">the sender's public key file (in order to verify the signature)</param>        
        /// <returns>the signature check result</returns> 
        public async Task<SignatureCheckResult> DecryptAndVerifyStringAsync(
            String message,
            String privateKeyFile,
            String privateKeyPassword,
            String senderPublicKeyFile)
        {
            // message and privateKeyPassword are passed on unchecked. A null for either is handled
            // by the synchronous call inside the task, and any exception it raises comes back
            // through the await.
            if (null == privateKeyFile) { throw new ArgumentNullException("privateKeyFile");  }            
            if (senderPublicKeyFile == null) { throw new ArgumentNullException("senderPublicKeyFile");  }          

            // Awaiting without ConfigureAwait(false) resumes on the captured context. On the UI
            // thread, the result is delivered back there.
            return await Task.Run(() =>
            {
                // The decrypted text is written only to this local and then dropped. Callers get
                // the signature check result and never the plaintext. To get the plaintext, call
                // the synchronous DecryptAndVerifyString with an out argument.
                String decryptedPlain = String.Empty; 
                return this.DecryptAndVerifyString(message, privateKeyFile, privateKeyPassword, senderPublicKeyFile, out decryptedPlain);
            }
            );
        }


        /// <summary>
        /// Decrypt a PGP message (cipher text string) and verify its signature. 
        /// </summary>
        /// <param name="message">PGP encrypted message</param>
        /// <param name="keyStore">the key store holding the private key and the sender's public key</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <returns>the signature check result</returns> 
        public async Task<SignatureCheckResult> DecryptAndVerifyStringAsync(
            String message,
            KeyStore keyStore,
            String privateKeyPassword)
        {            
            // Both the private key and the sender's public key come from keyStore, so one null
            // check covers both key sources.
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }
            
            return await Task.Run(() =>
            {
                // As in the file-based overload, the decrypted text stays in this local and only
                // the signature check result is returned.
                String decryptedPlain = String.Empty;
                return this.DecryptAndVerifyString(message, keyStore, privateKeyPassword, out decryptedPlain);
            }
            );
        }

        /// <summary>
        /// Verify a previously signed PGP file. 
        /// </summary>
        /// <param name="encryptedFile">file containing the _combination_ of both encrypted AND signed message</param>
        /// <param name="privateKeyFile">your own private key file, the file that was used to sign the message</param>
        /// <param name="privateKeyPassword">password for your private key file</param>
        /// <param name="senderPublicKeyFile">the public key of the person who signed the message</param>        
        /// <returns>the signature check result</returns> 
        public async Task<SignatureCheckResult> VerifyFileWithoutExtractingAsync(
            String encryptedFile,
            String privateKeyFile,
            string privateKeyPassword, 
            string senderPublicKeyFile)
        {
            // All three file paths are required. privateKeyPassword is not checked here and goes
            // to the sync call as given.
            if(null == encryptedFile) { throw new ArgumentNullException("encryptedFile"); }            
            if (null == privateKeyFile) { throw new ArgumentNullException("privateKeyFile"); }            
            if (null == senderPublicKeyFile) { throw new ArgumentNullException("senderPublicKeyFile"); }            

            return await Task.Run(() =>
            {                
                return this.VerifyFileWithoutExtracting(encryptedFile, privateKeyFile, privateKeyPassword, senderPublicKeyFile);
            }
            );
        }


        /// <summary>
        /// Verify a previously signed PGP file. 
        /// </summary>
        /// <param name="encryptedFile">file containing the _combination_ of both encrypted AND signed message</param>
        /// <param name="keyStore">the key store holding your private key and the signer's public key</param>
        /// <param name="privateKeyPassword">password for your private key</param>
        /// <returns>the signature check result</returns> 
        public async Task<SignatureCheckResult> VerifyFileWithoutExtractingAsync(String encryptedFile, KeyStore keyStore, string privateKeyPassword)
        {
            if (null == encryptedFile) { throw new ArgumentNullException("encryptedFile"); }                        
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }
            
            return await Task.Run(() =>
            {
                return this.VerifyFileWithoutExtracting(encryptedFile, keyStore, privateKeyPassword);
            }
            );
        }

        /// <summary>
        /// Verify a previously signed PGP stream. 
        /// </summary>
        /// <param name="encryptedStream">stream containing the _combination_ of both encrypted AND signed message</param>
        /// <param name="privateKeyStream">your own private key stream</param>
        /// <param name="privateKeyPassword">password for your private key</param>
        /// <param name="senderPublicKeyStream">the public key of the person who signed the message</param>        
        /// <returns>the signature check result</returns> 
        public async Task<SignatureCheckResult> VerifyStreamWithoutExtractingAsync(
            Stream encryptedStream,
            Stream privateKeyStream,
            string privateKeyPassword, 
            Stream senderPublicKeyStream)
        {
            // All three streams are required, and they are all read on the worker thread. Leave
            // them open and unused until the task completes.
            if(null == encryptedStream) { throw new ArgumentNullException("encryptedStream"); }            
            if (null == privateKeyStream) { throw new ArgumentNullException("privateKeyStream"); }            
            if (null == senderPublicKeyStream) { throw new ArgumentNullException("senderPublicKeyStream"); }            

            return await Task.Run(() =>
            {                
                // The sync call takes the sender's public key stream before the private key
                // stream, which is the reverse of this method's parameter order. Both are Streams,
                // so swapping them back would still compile. Keep this order when editing.
                return this.VerifyStreamWithoutExtracting(encryptedStream, senderPublicKeyStream, privateKeyStream, privateKeyPassword);
            }
            );
        }

        /// <summary>
        /// Verify a previously signed PGP stream. 
        /// </summary>
        /// <param name="encryptedStream">stream containing the _combination_ of both encrypted AND signed message</param>        
        /// <returns>the signature check result</returns> 
        public async Task<SignatureCheckResult> VerifyStreamWithoutExtractingAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            // Only the stream and the key store are required. privateKeyPassword is passed on as
            // given.
            if(null == encryptedStream) { throw new ArgumentNullException("encryptedStream"); }
                                                            
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }

            return await Task.Run(() =>
            {
                return this.VerifyStreamWithoutExtracting(encryptedStream, keyStore, privateKeyPassword);
            });
        }


        /// <summary>
        /// Sign a string (using signer's private key) for detached verification. In this case the message itself will not be part of the result.
        /// </summary>
        /// <param name="message">the message to sign</param>        
        /// <param name="privateKeyFile">the private key file</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <returns>detached signature</returns>
        public async Task<string> DetachedSignStringAsync(String message, String privateKeyFile, String privateKeyPassword)
        {
            // message is not checked here. A null message reaches DetachedSignString inside the
            // task, so the outcome depends on that method. The returned string holds only the
            // signature, not the message.
            if (null == privateKeyFile) { throw new ArgumentNullException("privateKeyFile"); }
                                                            


            return await Task.Run(() =>
            {
                return this.DetachedSignString(message, privateKeyFile, privateKeyPassword);
            });
        }


        /// <summary>
        /// Sign a string (using signer's private key) for detached verification. In this case the message itself will not be part of the result.
        /// </summary>
        /// <param name="message">the message to sign</param>        
        /// <param name="keyStore">the key store holding the private key</param>
        /// <param name="keyId">key id of the private key</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <returns>detached signature</returns>
        public async Task<string> DetachedSignStringAsync(String message, KeyStore keyStore, long keyId, String privateKeyPassword)
        {            
            // keyId selects the private key inside keyStore. A key id not present in the store is
            // handled by the sync call, and any exception it raises comes back through the await.
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }                        


            return await Task.Run(() =>
            {
                return this.DetachedSignString(message, keyStore, keyId, privateKeyPassword);
            }
            );
        }

        /// <summary>
        /// Sign a string (using signer's private key) for detached verification. In this case the message itself will not be part of the result.
        /// </summary>
        /// <param name="message">the message to sign</param>        
        /// <param name="keyStore">the key store holding the private key</param>
        /// <param name="userIdOrHexKeyId">user id or hex key id of the private key</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <returns>detached signature</returns>
        public async Task<string> DetachedSignStringAsync(String message, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword)
        {            
            // userIdOrHexKeyId is passed on unchecked. The sync call resolves it as either a user
            // id or a hex key id within keyStore.
            if (null == keyStore) { throw new ArgumentNullException("keyStore"); }
                                                            


            return await Task.Run(() =>
            {
                return this.DetachedSignString(message, keyStore, userIdOrHexKeyId, privateKeyPassword);
            }
            );
        }
    }
}
