using Android.Content;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// And Asynchronous version of the {@link PGPLib} for processing operations conatining large data as streams, for example words documents or pictures
    /// </summary>
    public partial class PGPLibAsync : PGPLib
    {
        #region Async Text Encrypt/ Decrypt operations

        /// <summary>
        /// One of the text encryption methods. 
        /// Encrypts a string message using the public keys of one or many holders (specified in the userIdSecuredTo array).
        /// All of the holders should have keys into the specified keys file
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <param name="message">The string to be encrypted</param>	
        /// <param name="keyStore">The {@link KeyStore} which will be used to look up for the specified userId</param>	
        /// <param name="userId">
        /// The recepient which the message must be first encrypted for, so that only him (who posses the corresponding private key) can read the content. 
        /// This user must have a key into the specified public keys file
        /// </param>
        /// <returns>The encrypted string</returns>	
        public async Task<string> EncryptStringAsync(string message, KeyStore keyStore, String userId)
        {

            // The null check runs on the pool thread, so a null key store shows up as a faulted
            // task when awaited.
            return await Task.Run(() =>
            {
                if (keyStore == null)
                {
                    throw new ArgumentNullException("keyStore");
                }

                // The sync EncryptString does the work; this wrapper only moves it off the calling
                // thread so a UI thread stays responsive.
                return EncryptString(message, keyStore, userId);
            });
           
        }

        /// <summary>
        /// One of the text encryption methods. 
        /// Encrypts a string message using the public keys of one or many holders (specified in the userIdsSecuredTo array).
        /// All of the holders should have keys into the specified keys file
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <param name="message">The string to be encrypted</param>	
        /// <param name="keyStore">The {@link KeyStore} which will be used to look up for the specified userId</param>	
        /// <param name="keyId">The key ID of the correspon</param>
        /// <returns>The encrypted string</returns>	
        public async Task<string> EncryptStringAsync(string message, KeyStore keyStore, long keyId)
        {
            return await Task.Run(() =>
            {
                if (keyStore == null)
                {
                    throw new ArgumentNullException("keyStore");
                }

                return EncryptString(message, keyStore, keyId);

            });
        }

        /// <summary>
        /// One of the text encryption methods. 
        /// Encrypts a string message using the public key provided in RingFile.
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <param name="message">The string to be encrypted</param>	
        /// <param name="publicKey">The recepient's public key, we will encrypt the message for.</param>	
        /// <returns>The encrypted string</returns>	
        public async Task<string> EncryptStringAsync(string message, String publicKey)
        {
            return await Task.Run(() =>
            {
                // No argument checks are made here; any validation is left to EncryptString.
                return EncryptString(message, publicKey);
            });
        }

        /// <summary>
        /// Asynchronously encrypts a file using the public keys of one or many holders (specified in the userIdsSecuredTo array).
        /// All of the holders should have keys into the specified keys file
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <param name="dataFile">The file to be encrypted</param>	
        /// <param name="publicKey">The public keys in ASCII armored text format</param>	
        /// <param name="encryptedOutputFile">The output, encrypted file</param>
        /// <param name="asciiArmor">If the file must be encoded in ASCII armored format, which ensures it is safe to be send by e-mail</param>	
        public async Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile, bool asciiArmor)
        {
            // These checks run before the work is queued. Because the method is async, they still
            // reach the caller through the returned task and do not throw at the call site.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (publicKey == null)
            {
                // The parameter name reported here differs from the actual parameter name,
                // publicKey.
                throw new ArgumentNullException("publicKeyFile");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedFile");
            }

            await Task.Run(() =>
            {
                // The trailing true is passed to the synchronous EncryptFile and is not exposed to
                // callers of this overload.
                EncryptFile(dataFile, publicKey, encryptedOutputFile, asciiArmor, true);
            });

           
        }

        /// <summary>
        /// Asynchronously encrypts a file using the public keys of one or many holders (specified in the userIdsSecuredTo array).
        /// All of the holders should have keys into the specified keys file
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <param name="dataFile">The file to be encrypted</param>	
        /// <param name="publicKey">The public keys</param>	
        /// <param name="encryptedOutputFile">The output, encrypted file</param>
        public async Task EncryptFileAsync(string dataFile, string publicKey, string encryptedOutputFile)
        {
            // This overload always produces ASCII armored output.
            await EncryptFileAsync(dataFile, publicKey, encryptedOutputFile, true);
         
        }

        /// <summary>
        /// Encrypts a file using the public key of the holder specified by userId.
        /// The holder should have a key into the specified key store
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <param name="dataFile">The file to be encrypted</param>	
        /// <param name="keyStore">The {@link KeyStore} which will be used to look up for the specified userId</param>	
        /// <param name="userId">The recepient which the file must be encrypted for</param>	
        /// <param name="encryptedOutputFile">The output, encrypted file</param>
        /// <param name="asciiArmor">If the file must be encoded in ASCII armored format, which ensures it is safe to be send by e-mail</param>	
        public async Task EncryptFileAsync(string dataFile, KeyStore keyStore, String userId, string encryptedOutputFile, bool asciiArmor)
        {
            // All argument checks run inside the background task, and ConfigureAwait(false) means
            // the method does not resume on the caller's context after the await.
            await Task.Run(()=> {
                if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            if (userId == null)
            {
                throw new ArgumentNullException("userId");
            }
            if (encryptedOutputFile == null)
            {
                throw new ArgumentNullException("encryptedOutputFile");
            }
                // The asciiArmor flag is passed through, followed by a fixed true argument.
                EncryptFile(dataFile, keyStore, userId, encryptedOutputFile, asciiArmor, true);
            }).ConfigureAwait(false);

         
        }
        #endregion Text Encrypt/ Decrypt operations

	    #region Async Direct Decrypt operations

        /// <summary>
        /// Asynchronously decrypts an encrypted string and also verify the signature. This is for cases when you  don't want to save the 
        /// decrypted data into a file but simply process it immediatelly(for example sign a PGP login request).
        /// If the decrypted data is a file the GetDecryptedData() could be used to access the result, writing it to a file
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="message">The string to be decrypted</param>	
	    /// <param name="keyStore">The {@link KeyStore} which contains the key material needed to decrypt the message</param>	
	    /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected </param>
        /// <returns>SignatureCheckResult</returns>
	    public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStringAsync(String message, KeyStore keyStore, String privateKeyPassword) 
	    {

		    // The message is turned into bytes with ASCII, since armored PGP text is plain ASCII,
		    // and wrapped in a MemoryStream for the stream overload. A null message throws inside
		    // GetBytes before any task is queued.
		    return await VerifyEncryptedAndSignedStreamAsync(new MemoryStream(Encoding.ASCII.GetBytes(message)), keyStore, privateKeyPassword);
	    }

        /// <summary>
        /// Asynchronously decrypts a PGP encrypted file and in case it is also signed - verifies the signature against the provided public key
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectKeyForMessageException">If none of the provider private keys could be used to decrypt the message (this happens 
        /// when the message is not encrypted to the recipient for whose private key is provided in privateKeyRing param)</exception>	
        /// <exception cref="IncorrectPasswordException">If the password protecting the private key is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
        /// <param name="encryptedFile">The PGP encrypted file</param>	
        /// <param name="keyStore">The {@link KeyStore} which contains the key material needed to decrypt the message</param>		
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <returns>SignatureCheckResult</returns>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedAsync(String encryptedFile, KeyStore keyStore, String privateKeyPassword)
	    {
		    // The key store check happens before the scratch file path is built and the task is
		    // queued.
		    if(keyStore == null)
		    {
			    throw new ArgumentNullException("keyStore");
		    }
		    // The decrypted output goes to a scratch file next to the input, named by adding
		    // ".tmp": "inbox/msg.pgp" becomes "inbox/msg.pgp.tmp". Any file already at that path
		    // is used as the output target and then deleted.
		    string unecryptedOutputFile = encryptedFile + ".tmp";

            return await Task.Run(() =>
            {
                // Only the signature result is returned. The decrypted content is written to the
                // scratch file purely so the file-based verifier has somewhere to put it.
                SignatureCheckResult result = VerifyEncryptedAndSignedFile(encryptedFile, keyStore, privateKeyPassword, unecryptedOutputFile);

                //remove the generated file as it's not needed
                File.Delete(unecryptedOutputFile);

                return result;
            });
		    
	    }

        /// <summary>
        /// Asynchronously decrypts a PGP encrypted file and in case it is also signed - verifies the signature against the provided public key
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectKeyForMessageException">If none of the provider private keys could be used to decrypt the message (this happens 
        /// when the message is not encrypted to the recipient for whose private key is provided in privateKeyRing param)</exception>	
        /// <exception cref="IncorrectPasswordException">If the password protecting the private key is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
        /// <param name="encryptedFile">The PGP encrypted file</param>	
        /// <param name="privateKeyFile">The file containing one private key</param>	
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <param name="senderPublicKeyFile">The public key for signature verification</param>
        /// <returns>SignatureCheckResult</returns>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedFileAsync(String encryptedFile, String privateKeyFile, string privateKeyPassword, String senderPublicKeyFile)
	    {
		    // This starts as an empty MemoryStream so the finally block always has a non-null
		    // stream to close, even if opening the key file throws.
		    Stream _privateKey = new MemoryStream();
            Stream _senderPublicKeyStream = null;
            // A null sender key file is allowed and leaves the sender stream null. Decryption then
            // goes ahead without a separate public key for the signature check.
            if(senderPublicKeyFile != null)
            {
                _senderPublicKeyStream = new MemoryStream();
            }
            try
            {
                // This replaces the placeholder stream. Both key files are opened before any
                // background work starts, so a missing path fails before the task is queued.
                _privateKey = new FileStream(privateKeyFile, FileMode.Open); 
            if(senderPublicKeyFile != null)
            {
                _senderPublicKeyStream = new FileStream(senderPublicKeyFile, FileMode.Open);
            }

                // The await sits inside the try, so the finally block waits until verification on
                // the pool thread has finished with both streams before closing them.
                return await Task.Run(() =>
            {
                // The captured streams are the FileStreams opened above, not the placeholders,
                // because they are assigned before Task.Run captures them.
                return VerifyEncryptedAndSignedFile(encryptedFile, _privateKey, privateKeyPassword, _senderPublicKeyStream);
            }).ConfigureAwait(false);
            }
            finally
            {
                // This closes whichever stream is current. If the FileStream open threw, that is
                // the empty placeholder.
                _privateKey.Close();
                _privateKey.Dispose();
                // The sender stream is null when no sender key file was given, so it is only
                // closed when it exists.
                if(_senderPublicKeyStream != null)
                {
                    _senderPublicKeyStream.Close();
                    _senderPublicKeyStream.Dispose();
                }
            }

            
	    }

        /// <summary>
	    /// Asynchronously decrypts a PGP encrypted stream and in case it is also signed - verifies the signature against the provided public key
	    /// </summary>	
	    /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
	    /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <exception cref="IncorrectKeyForMessageException">If none of the provider private keys could be used to decrypt the message (this happens 
	    /// when the message is not encrypted to the recipient for whose private key is provided in privateKeyRing param)</exception>	
	    /// <exception cref="IncorrectPasswordException">If the password protecting the private key is incorrect</exception>	
	    /// <exception cref="PasswordRequiredException">If missing password</exception>	
	    /// <param name="encryptedStream">The PGP encrypted stream</param>	
	    /// <param name="privateKeyStream">The stream containing one private key</param>	
	    /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <param name="senderPublicKeyStream">The public key for signature verification</param>
        /// <returns>SignatureCheckResult</returns>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStreamAsync(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream senderPublicKeyStream)
	    {
            // No argument checks are made here. The streams are used from a pool thread, so the
            // caller must not touch them until the task completes.
            return await Task.Run(() =>
            {
                return VerifyEncryptedAndSignedStream(encryptedStream, privateKeyStream, privateKeyPassword, senderPublicKeyStream);
            }).ConfigureAwait(false);
	    }

        /// <summary>
        /// Asynchronously decrypts a PGP encrypted stream and in case it is also signed - verifies the signature against the provided public key
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectKeyForMessageException">If none of the provider private keys could be used to decrypt the message (this happens 
        /// when the message is not encrypted to the recipient for whose private key is provided in privateKeyRing param)</exception>	
        /// <exception cref="IncorrectPasswordException">If the password protecting the private key is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
        /// <param name="encryptedStream">The PGP encrypted stream</param>	
        /// <param name="keyStore">The {@link KeyStore} which contains the key material needed to decrypt the message</param>		
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private keys specified in the keyStore param. This could be null if the provided private key is not passphrase protected</param>
        /// <returns>SignatureCheckResult</returns>
        public async Task<SignatureCheckResult> VerifyEncryptedAndSignedStreamAsync(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword)
        {
            // This is a plain background wrapper. The continuation runs without the caller's
            // synchronization context.
            return await Task.Run(() =>
            {
              return VerifyEncryptedAndSignedStream(encryptedStream, keyStore, privateKeyPassword);
            }).ConfigureAwait(false);
            
        }

	    #endregion Async Direct Decrypt operations

      	#region Async Text Sign/ Verify operations

        /// <summary>
        /// One of the text signing methods. Takes an unsigned string and signes it using the private key in the privateKeyFile and its unelying passphrase privateKeyPassword
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
	    /// <param name="message">The string to be signed</param>	
	    /// <param name="privateKeyFile">The file container a single private key</param>	
	    /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <returns>Base64 encoded string containing the signed message. Base64 is used around the signature only, not around the plaintext.</returns>
        public async Task<string> DetachedSignStringAsync(string message, String privateKeyFile, String privateKeyPassword)
        {
            return await Task.Run(() =>
            {
                // The private key file is opened inside the task, so a missing file surfaces as a
                // faulted task.
                return XDroidPGPLib.BlobSignHelper.ProduceMessageSignature(
                   message,
                   File.Open(privateKeyFile, FileMode.Open),
                   privateKeyPassword,
						true);
			});
            
        }

        /// <summary>
        ///  One of the text signing methods. Takes an unsigned string and signes it with the private key and passphrase coresponsing to the specified UserId
        /// </summary> 	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
	    /// <param name="message">The string to be signed</param>	
	    /// <param name="keyStore">The {@link KeyStore} which contains the key material needed to decrypt the message</param>	
        /// <param name="keyId">The key id of the private key to be used for signing</param>
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <returns>Base64 encoded string containing the signed message. Base64 is used around the signature only, not around the plaintext.</returns>
        public async Task<string> DetachedStringAsync(string message, KeyStore keyStore, long keyId, string privateKeyPassword)
        {
            return await Task.Run(() =>
            {
                // The key store is checked on the pool thread before the call.
                if (keyStore == null)
                {
                    throw new ArgumentNullException("keyStore");
                }

                return XDroidPGPLib.BlobSignHelper
                    .detachedSign(
                            Encoding.UTF8.GetBytes(message),
                            keyStore.getInputStreamFor(KeyStoreConstants.TYPE_SECRET, keyId),
                            null,
                            privateKeyPassword,
                            true
                    );
            }).ConfigureAwait(false);

          
        }

        /// <summary>
        /// Asynchronously signs a string message using first found secret key inside the key store
        /// </summary>
        /// <param name="message">The string message to sign</param>
        /// <param name="keyStore">The keys repository containing the first secret key which will be used to sign the message</param>
        /// <param name="userIdOrHexKeyId">An optional UserId or HEX encoded key ID. If more than one secret keys are contained inside the in the key store, the passed value could be used to specify which one should be used for signing the message.</param>
        /// <param name="privateKeyPassword">The passphrase to be used to unlock the private key, if it is encrypted. NULL if the key does not have a passphrase</param>
        /// <returns>String containing the detached signature, without the original message (unlike the {@link PGPLib#SignString(String, KeyStore, String, String)} which contains both in the output)</returns>
        public async Task<string> DetachedSignStringAsync(string message, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword)
        {
            return await Task.Run(() =>
            {
                // Only the secret-key section of the store is streamed to the signer. The message
                // is hashed as UTF-8, as in the verify methods of this class.
                return XDroidPGPLib.BlobSignHelper
                    .detachedSign(
                            Encoding.UTF8.GetBytes(message),
                            keyStore.getInputStreamFor(KeyStoreConstants.TYPE_SECRET),
                            userIdOrHexKeyId,
                            privateKeyPassword,
                            true
                    );
            }).ConfigureAwait(false);
             
               
        }

        #endregion Text Sign/ Verify operations

        #region Async Sign/ Verify operations

        /// <summary>
        ///  Asynchronously Signs a file using the specified detached key and passphrase.. Returns the generated detached signature in a separate file, 
        /// which contains no file data - only the signature 
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
	    /// <param name="dataFile">The file to be signed</param>	
	    /// <param name="privateKeyFile">The file containing a single private key</param>	
	    /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <param name="outputFile">The resulting file, containing the signature</param>
        /// <param name="asciiArmor">If the output file should be encoded in ASCII armored format, which ensures it is safe to be send by e-mail</param>
        public async Task DetachedSignFileAsync(string dataFile, String privateKeyFile, String privateKeyPassword, String outputFile, bool asciiArmor)
        {
            await Task.Run(() =>
            {
             // This is a background wrapper around DetachedSignFile with no extra checks.
             DetachedSignFile(dataFile, privateKeyFile, privateKeyPassword, outputFile, asciiArmor);
            }).ConfigureAwait(false);
    
         
        }

        /// <summary>
        /// Asynchronously signes a file using a secret key from the provided keyRing
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
	    /// <param name="dataFile">The file to be signed</param>	
	    /// <param name="keyStore">The {@link KeyStore} containing the key to be used for signing</param>	
        /// <param name="keyId">The ID of the private key to be used for signing. The respective key should be available into the supplied keyRing</param>
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <returns>The file, containing only the signature (without the plaintext)</returns>
        public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, long keyId, String privateKeyPassword, String outputFile, bool asciiArmor)
        {
            await Task.Run(() =>
            {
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

                // Only the signature is written to the output file, without the data.
                DetachedSignFile(dataFile, keyStore, keyId, privateKeyPassword, outputFile, asciiArmor);
                return;
            }).ConfigureAwait(false);

           
        }

        /// <summary>
        /// Asynchronously signes a file using first found secret key inside the key store
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
	    /// <param name="dataFile">The file to be signed</param>	
	    /// <param name="keyStore">The {@link KeyStore} containing the key to be used for signing</param>	
        /// <param name="userIdOrHexKeyId">An optional UserId or HEX encoded key ID. If more than one secret keys are contained inside the in the key store, the passed value could be used to specify which exact key should be used for signing the message.</param>
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <returns>The file, containing only the signature (without the plaintext)</returns>
        public async Task DetachedSignFileAsync(string dataFile, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword, String outputFile, bool asciiArmor)
        {
            await Task.Run(() =>
            {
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

                // A null userIdOrHexKeyId is not rejected here and is passed through to DetachedSignFile.
                DetachedSignFile(dataFile, keyStore, userIdOrHexKeyId, privateKeyPassword, outputFile, asciiArmor);
                return;
            }).ConfigureAwait(false);

           
        }

        /// <summary>
        /// Asynchronously signes a stream using the supplied private key id and passphrase
        /// </summary>
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>	
        /// <param name="dataStream">The stream to be signed</param>	
        /// <param name="privateKeyStream">The private key for signing</param>	
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <param name="outputStream">The stream, containing only the signature (without the plaintext)</param>
        /// <param name="asciiArmor">If the output stream should be encoded in ASCII armored format, which ensures it is safe to be send by e-mail</param>
        public async Task DetachedSignStreamAsync(Stream dataStream, Stream privateKeyStream, String privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() =>
            {
                // This is a background wrapper. The output stream is written on the pool thread.
                DetachedSignStream(dataStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
            }).ConfigureAwait(false);

        }

        /// <summary>
        /// Asynchronously signes a stream
        /// in the key store
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>		
        /// <param name="dataStream">The stream to be signed</param>	
        /// <param name="keyStore">The keys repository containing the first secret key which will be used to sign the message</param>	
        /// <param name="keyId">The key id of the private key within the key store, which will be used for signing of the stream</param>	
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <param name="outputStream">The stream, containing only the signature (without the plaintext)</param>
        /// <param name="asciiArmor">If the output stream should be encoded in ASCII armored format, which ensures it is safe to be send by e-mail</param>
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, long keyId, String privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() =>
            {
                // These checks run on the pool thread, so they surface as a faulted task when
                // awaited, not at call time.
                if (dataStream == null)
                {
                    throw new ArgumentNullException("dataStream");
                }
                if (keyStore == null)
                {
                    throw new ArgumentNullException("keyStore");
                }
                // A key id of 0 is rejected here as if it were missing, so 0 can never select a
                // key.
                if (keyId == 0)
                {
                    throw new ArgumentNullException("keyId");
                }
                if (outputStream == null)
                {
                    throw new ArgumentNullException("outputStream");
                }

                // The key id has already been checked to be non-zero at this point.
                DetachedSignStream(dataStream, keyStore, keyId, privateKeyPassword, outputStream, asciiArmor);
                return;
            }).ConfigureAwait(false);

           
        }

        /// <summary>
        /// Asynchronously signes a stream using first found secret key
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
        /// <exception cref="IncorrectPasswordException">If the private key is protected and the password is incorrect</exception>	
        /// <exception cref="PasswordRequiredException">If missing password</exception>		
        /// <param name="dataStream">The file to be signed</param>	
        /// <param name="keyStore">The keys repository containing the first secret key which will be used to sign the message</param>	
        /// <param name="userIdOrHexKeyId">An optional UserId or HEX encoded key ID. If more than one secret keys are contained inside the in the key store, the passed value could be used to specify which one should be used for signing the message.</param>	
        /// <param name="privateKeyPassword">The password to unlock passphrase-protected private key specified in the previous param. This could be null if the provided private key is not passphrase protected</param>
        /// <param name="outputStream">The stream, containing only the signature (without the plaintext)</param>
        /// <param name="asciiArmor">If the output stream should be encoded in ASCII armored format, which ensures it is safe to be send by e-mail</param>
        public async Task DetachedSignStreamAsync(Stream dataStream, KeyStore keyStore, String userIdOrHexKeyId, String privateKeyPassword, Stream outputStream, bool asciiArmor)
        {
            await Task.Run(() =>
            {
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

                // A null selector is passed on as-is, together with the other stream arguments.
                DetachedSignStream(dataStream, keyStore, userIdOrHexKeyId, privateKeyPassword, outputStream, asciiArmor);
                return;
            }).ConfigureAwait(false);

           
        }

        #endregion Async Sign/ Verify operations


        #region Async Verify operations

        /// <summary>
        ///  Asynchronously Verifies a string with detached signature. This is applicable for a detached signed text
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="signedString">The string to be verified</param>	
	    /// <param name="detachedSignature">The detached signature</param>	
	    /// <param name="publicKeyFile">The public key file, containing the key to be used for verification</param>
        /// <returns>result of the verification</returns>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, string detachedSignature, string publicKeyFile)
        {
            // The public key file is opened inside the task, so a bad path faults the returned
            // task.
            return await Task.Run(() =>
            {
                // and now validate the detached signature
                return BlobVerifyHelper.VerifyDetachedStringSignature(
                      Encoding.UTF8.GetBytes(signedString),
                      new FileStream(publicKeyFile, FileMode.Open),
                          detachedSignature
                      );
            }).ConfigureAwait(false);

          

        }

        /// <summary>
        /// Asynchronously Verifies a string with detached signature. This is applicable for a detached signed text.
        /// The keys matching the signature if identified by their key ID are then searched for in the provided key store.
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="signedString">The string to be verified</param>	
	    /// <param name="detachedSignature">The detached signature</parm>	
	    /// <param name="keyStore">The {@link KeyStore} containing the key to be used for verification. This key should be respective to the signature which is checked for correctness </param>
        /// <returns>Result of the verification, including information about which key sucesfully validated the signature</returns>
        public async Task<SignatureCheckResult> DetachedVerifyStringAsync(string signedString, String detachedSignature, KeyStore keyStore)
        {
            return await Task.Run(() =>
            {
                // The key ids come from the signature packets, in the order they appear.
                List<long> signatureKeyIds = BlobVerifyHelper.GetSignatureKeyIds(detachedSignature);

                // Only the first id that has a public key in the store is used. Later ids are
                // never tried, even if the first verification fails.
                for (int index = 0; index < signatureKeyIds.Count; index++)
                {
                    Stream publicKeyStream = keyStore.getInputStreamFor(KeyStoreConstants.TYPE_PUBLIC, signatureKeyIds[index]);
                    // A null stream means the store has no public key for this id, so the search
                    // moves on to the next one.
                    if (publicKeyStream != null)
                    {
                        // we've found public key that matches the signatureKeyId
                        // and now validate the detached signature
                        return BlobVerifyHelper.VerifyDetachedStringSignature(Encoding.UTF8.GetBytes(signedString), publicKeyStream, detachedSignature);
                    }
                }

                // This is reached when the signature names no key held in the store, including
                // when the id list is empty. The result then reports a key problem rather than a
                // bad signature.
                return new SignatureCheckResult(SignatureVerification.INVALID_KEY, null, null);

                });

            
        }

        /// <summary>
        ///  Asynchronously Verifies a file with detached signature. This is applicable for a detached signed file.
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="dataFile">The file to be verified</param>	
	    /// <param name="detachedSignatureFile">The detached signature</param>	
	    /// <param name="publicKeyFile">The public key file, containing the key to be used for verification</param>
        /// <returns>Result of the verification</returns>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, string detachedSignatureFile, string publicKeyFile)
        {
            return await Task.Run(() =>
            {
                // This is a background wrapper around the sync file verifier.
                return DetachedVerifyFile(dataFile, detachedSignatureFile, publicKeyFile);
            }).ConfigureAwait(false);



        }

        /// <summary>
        /// Asynchronously Verifies a file with detached signature. This is applicable for a detached signed file.
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="dataFile">The file to be verified</param>	
	    /// <param name="detachedSignatureFile">The detached signature</param>	
	    /// <param name="keyStore">The {@link KeyStore}  containing the key to be used for verification</param>	
	    /// <returns>Result of the verification, including information about which key sucesfully validated the signature</returns>
        public async Task<SignatureCheckResult> DetachedVerifyFileAsync(string dataFile, String detachedSignatureFile, KeyStore keyStore)
        {
            return await Task.Run(() =>
            {
                // Key lookup in the store is done by the sync DetachedVerifyFile.
                return DetachedVerifyFile(dataFile, detachedSignatureFile, keyStore);
            }).ConfigureAwait(false);


        }

        /// <summary>
        /// Asynchronously Verifies a stream with detached signature. This is applicable for a detached signed stream.
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="dataStream">The stream to be verified</param>	
	    /// <param name="detachedSignatureStream">The detached signature</param>	
	    /// <param name="publicKeyStream">The public key, containing the key to be used for verification</param>
        /// <returns>Result of the verification</returns>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream)
        {
            // The verification below reads dataStream to its end, so the stream must be positioned
            // at the start of the signed data.
            return await Task.Run(() =>
            {

                // read the public key and get the PGPPublicKey using the KeyRingHelper
                PGPPublicKey publicKey = KeyRingHelper.ReadPublicKey(publicKeyStream);

                // create signature object and verify the signature with it
                PGPSignature detachedSignature = BlobVerifyHelper.ReadDectachedSignature(detachedSignatureStream);
                // InitVerify must come before any Update call. Otherwise the signature object has
                // no key to hash against.
                detachedSignature.InitVerify(publicKey);

            // Every data chunk is copied into this MemoryStream as it is hashed. A valid result
            // therefore carries the whole signed content in memory, and memory use grows with the
            // size of the input.
            Stream detachedSignatureMessageStream = new MemoryStream();
            byte[] buffer = new byte[BUFFER_SIZE];
            int length;
            // Read returning 0 marks the end of the data. A zero-length input skips the loop and
            // verifies the signature over no bytes.
            while ((length = dataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The copy and the signature update use the same buffer slice and length, so the
                // returned content matches exactly the bytes that were verified.
                detachedSignatureMessageStream.Write(buffer, 0, length);
                detachedSignature.Update(buffer, 0, length);
            }

                // validate signature!
                if (detachedSignature.Verify())
                {
                    // On success the result carries the verifying key's id and the in-memory copy.
                    // Its position is left at the end after writing, so a reader must seek to 0
                    // first.
                    return new SignatureCheckResult(SignatureVerification.VALID_SIGNATURE, publicKey.KeyId, detachedSignatureMessageStream);
                }
                else
                {
                    // On failure no key id and no content are returned, so callers cannot read
                    // unverified data from the result.
                    return new SignatureCheckResult(SignatureVerification.INVALID_SIGNATURE, null, null);
                }
            }).ConfigureAwait(false);




        }

        /// <summary>
        /// Asynchronously Verifies a stream with detached signature. This is applicable for a detached signed stream.
        /// </summary>	
        /// <exception cref="InvalidKeyFormatException">In case of problem with the supplied key(s)</exception>	
        /// <exception cref="PGPException">If any other problem occurs</exception>	
	    /// <param name="dataStream">The stream to be verified</param>	
	    /// <param name="detachedSignatureStream">The detached signature</param>	
	    /// <param name="keyStore">The {@link KeyStore} containing the key to be used for verification</param>	
	    /// <returns>Result of the verification, including information about which key sucesfully validated the signature</returns>
        public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            return await Task.Run(() =>
            {
                // The signature stream is copied into memory so the copy can be read once to
                // collect key ids and then read again by DetachedVerifyStream.
                MemoryStream signatureCopy = new MemoryStream();
                detachedSignatureStream.CopyTo(signatureCopy);
                signatureCopy.Position = 0;
                List<long> signatureKeyIds = BlobVerifyHelper.GetSignatureKeyIds(signatureCopy);

                for (int index = 0; index < signatureKeyIds.Count; index++)
                {
                    // This uses the same first-match rule as the string variant. The first key id
                    // with a stored public key decides the outcome.
                    Stream publicKeyStream = keyStore.getInputStreamFor(KeyStoreConstants.TYPE_PUBLIC, signatureKeyIds[index]);
                    if (publicKeyStream != null)
                    {
                        // we've found public key that matches the signatureKeyId
                        // and now validate the detached signature
                        signatureCopy.Position = 0;
                        return DetachedVerifyStream(dataStream, signatureCopy, publicKeyStream);
                    }
                }

                // When no signature key id matches a stored public key, the result is INVALID_KEY,
                // with no key id and no content.
                return new SignatureCheckResult(SignatureVerification.INVALID_KEY, null, null);
            }).ConfigureAwait(false);
        }

        #endregion Async Verify operations
    }
}
