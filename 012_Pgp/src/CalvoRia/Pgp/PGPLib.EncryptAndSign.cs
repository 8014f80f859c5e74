namespace CalvoRia.Pgp
{
    using System;
    using System.Linq;
    using System.Text;
    using System.IO;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Security.Certificates;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.Asn1.X509;
    using Pgp;

    /// <summary>
    /// This is the main class that is responsible for all operations with PGP files.
    /// </summary>
    public partial class PGPLib
    {        
        /// <summary>
        /// Encrypt a string using the public key provided. The return value is base64 encoded PGP data.
        /// </summary>
        /// <param name="stringToEncrypt">The string data to encrypt.</param>
        /// <param name="keyStore">An instance of <code>KeyStore</code> that holds the key ring.</param>
        /// <param name="keyId">Recipient identifier</param>
        /// <returns>Base64 encoded PGP data</returns>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
        {
            Stream stream = GetPublicKeyStream(keyStore, keyId); 
            PgpPublicKey recipientPubKey = ReadPublicKey(stream);
            // The single key is wrapped in an array so the multi-recipient string encryption can
            // be reused.
            return EncryptStringForKeys(stringToEncrypt, new PgpPublicKey[] { recipientPubKey });
        }

        /// <summary>
        /// Encrypt an input stream using the public key from the key stream provided as argument and sends the encrypted data to the output stream.
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="internalFileName">this is the cleartext file name that will be embedded into the PGP file and subsequently displayed on the recipient side</param>
        /// <param name="publicKeyStream">The stream of the public key of the recipient</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param> 
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        public void EncryptStream(Stream dataStream, String internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            PgpPublicKey recipientPubKey = ReadPublicKey(publicKeyStream);
            // A single-key overload: the key is read from the stream and passed as a one-element
            // recipient array, without integrity check.
            EncryptStream(dataStream, internalFileName, new PgpPublicKey[] { recipientPubKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt an input stream using the public key from the key stream provided as argument and sends the encrypted data to the output stream.
        /// The output can be additionally protected with a cyclic redundancy check (CRC) integrity check
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="internalFileName">this is the cleartext file name that will be embedded into the PGP file and subsequently displayed on the recipient side</param>
        /// <param name="publicKeyStream">The stream of the public key of the recipient</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param> 
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <param name="withIntegrityCheck">True to check integrity check for the output data</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        public void EncryptStream(Stream dataStream, String internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            PgpPublicKey recipientPubKey = ReadPublicKey(publicKeyStream);
            // This is the same as the overload above, except that withIntegrityCheck is passed
            // through.
            EncryptStream(dataStream, internalFileName, new PgpPublicKey[] { recipientPubKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }


        /// <summary>
        /// Encrypt an input stream using the public key from the key stream provided as third argument and sends the encrypted data to the output stream.
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="publicKeyStream">The stream of the public key of the recipient</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param> 
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            PgpPublicKey recipientPubKey = ReadPublicKey(publicKeyStream);
            // With no file name label given, the default label from the resource strings is
            // embedded as the internal file name.
            EncryptStream(dataStream, ResourceStrings.GetString(881136056), new PgpPublicKey[] { recipientPubKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt an input stream using the public key from the key stream provided as third argument and sends the encrypted data to the output stream.
        /// The output can be additionally protected with a cyclic redundancy check (CRC) integrity check
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="publicKeyStream">The stream of the public key of the recipient</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param> 
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <param name="withIntegrityCheck">True to check integrity check for the output data</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            PgpPublicKey recipientPubKey = ReadPublicKey(publicKeyStream);
            EncryptStream(dataStream, ResourceStrings.GetString(881136056), new PgpPublicKey[] { recipientPubKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }


        /// <summary>
        /// Encrypt an input stream using the public key corresponding to <code>userId</code> provided as third argument and sends the encrypted data to the output stream.
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="keyStore">The <code>KeyStore</code> instance that holds the keys</param>
        /// <param name="userId">The user identifier, the <code>userId</code> given should uniquely identify the public key</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param>
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <exception cref="CalvoRia.Pgp.PGPKeyNotFoundException">If there is no key within the key ring corresponding to the userId specified</exception>
        ///	<exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            // The public key is found by user ID in the key store, then parsed like a key passed
            // as a stream.
            Stream publicKeyStream = GetPublicKeyStream(keyStore, userId);
            PgpPublicKey recipientPubKey = ReadPublicKey(publicKeyStream);
            EncryptStream(dataStream, internalFileName, new PgpPublicKey[] { recipientPubKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt an input stream using the public key corresponding to <code>userId</code> provided as third argument and sends the encrypted data to the output stream.
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="keyStore">The <code>KeyStore</code> instance that holds the keys</param>
        /// <param name="userId">The user identifier, the <code>userId</code> given should uniquely identify the public key</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param>
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <exception cref="CalvoRia.Pgp.PGPKeyNotFoundException">If there is no key within the key ring corresponding to the userId specified</exception>
        ///	<exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            // This forwards with the default internal file name label from the resource strings.
            EncryptStream(dataStream, ResourceStrings.GetString(881136056), keyStore, userId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Encrypt an input stream using the public key corresponding to <code>keyId</code> provided as third argument and sends the encrypted data to the output stream.
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="keyStore">The <code>KeyStore</code> instance that holds the keys</param>
        /// <param name="keyId">The key identifier, the <code>userId</code> given should uniquely identify the public key</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param>
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            // The public key is found by key ID in the key store, then parsed like a key passed as
            // a stream.
            Stream publicKeyStream = GetPublicKeyStream(keyStore, keyId);
            PgpPublicKey recipientPubKey = ReadPublicKey(publicKeyStream);
            EncryptStream(dataStream, internalFileName, new PgpPublicKey[] { recipientPubKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt an input stream using the public key corresponding to <code>keyId</code> provided as third argument and sends the encrypted data to the output stream.
        /// </summary>
        /// <param name="dataStream">The source data stream to encrypt</param>
        /// <param name="keyStore">The <code>KeyStore</code> instance that holds the keys</param>
        /// <param name="keyId">The key identifier, the <code>userId</code> given should uniquely identify the public key</param>
        /// <param name="outputStream">The encrypted data is written to this stream</param>
        /// <param name="asciiArmor">True to make the output to be ASCII armored</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the encryption</exception>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            // This forwards with the default internal file name label from the resource strings.
            EncryptStream(dataStream, ResourceStrings.GetString(881136056), keyStore, keyId, outputStream, asciiArmor);
        }

		#region SignString
        /// <summary>
        /// Signs and encrypts the given string and returns the base64 encoded result.
        /// The data produced (signed and encoded) can be only decrypted with the private key supplied.
        /// The resulting encrypted data can be decrypted only with the private key (corresponding to the public key supplied by "publicKeyStream"),
        /// additionally the data can be verified with the public key corresponding to the private key supplied
        /// </summary>
        /// <param name="inputString">The content to be signed and encrypted</param>
        /// <param name="privateKeyStream">The private key file used for the signature</param>
        /// <param name="password">The password that protects the private key</param>
        /// <param name="publicKeyStream">The recipients public key used for the encryption</param>
        /// <returns>Base64 encoded string of the signed and encrypted input</returns>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public String SignAndEncryptString(String inputString, Stream privateKeyStream, String password, Stream publicKeyStream)
        {
            // The string is encoded as UTF-8 before signing, so the recipient must decode the
            // decrypted bytes as UTF-8 to get the same text back.
            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                // The output buffer starts with 1 MiB of capacity (1048576 bytes); larger results
                // make the MemoryStream grow as needed.
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };

                    // The string overloads always produce armored output (true) and pass false for
                    // the integrity flag. They also pass DateTime.Now (local time), while the
                    // stream overloads pass DateTime.UtcNow.
                    SignAndEncryptStream(inputMemoryStream, ResourceStrings.GetString(881136030), privateKeyStream, password,
                        string.Empty, encryptionRecipientsPublicKeystreams,
                        outputStream, DateTime.Now, true, false);
                    return PgpHelper.BytesToString(outputStream.ToArray());
                }
            }
        }

        
            /// <summary>
            /// Signs and encrypts the given string and returns the base64 encoded result. This method creates V3 compatible PGP output.
            /// The data produced (signed and encoded) can be only decrypted with the private key supplied.
            /// The resulting encrypted data can be decrypted only with the private key (corresponding to the public key supplied by "publicKeyStream"),
            /// additionally the data can be verified with the public key corresponding to the private key supplied
            /// </summary>
            /// <param name="inputString">The content to be signed and encrypted</param>
            /// <param name="privateKeyStream">The private key file used for the signature</param>
            /// <param name="password">The password that protects the private key</param>
            /// <param name="publicKeyStream">The recipients public key used for the encryption</param>
            /// <returns>Base64 encoded string of the signed and encrypted input</returns>
            /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
            public String SignAndEncryptStringV3(String inputString, Stream privateKeyStream, String password, Stream publicKeyStream)
        {
            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };

                    // This call always armors the output. The V3 path takes no integrity flag.
                    SignAndEncryptStreamV3(inputMemoryStream, ResourceStrings.GetString(881136030), privateKeyStream, password,
                        string.Empty, encryptionRecipientsPublicKeystreams,
                        outputStream, DateTime.Now, true);
                    return PgpHelper.BytesToString(outputStream.ToArray());
                }
            }
        }



        /// <summary>
        /// Signs and encrypts the given string and returns the base64 encoded result.
		/// The data produced (signed and encoded) can be only decrypted with the private key supplied.
        /// The resulting encrypted data can be decrypted only with the private key (corresponding to the public key supplied by "publicKeyStream"),
        /// additionally the data can be verified with the public key corresponding to the private key supplied
        /// </summary>
        /// <param name="inputString">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="privateSigningKeyUserId">The sender identifier, the <code>userId</code> given should uniquely identify the signing key in the keyStore</param>
        /// <param name="privateSigningKeyPassword">The password that protects the signing key</param>
        /// <param name="publicEncryptionKeyUserId">The recipients public key user identifier, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <returns>Base64 encoded string of the signed and encrypted input</returns>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public String SignAndEncryptString(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, String publicEncryptionKeyUserId)
        {
            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    // Both key streams are disposed once the nested using blocks end, inner first.
                    // The result is converted before that happens, while the output buffer is
                    // still open.
                    using (Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateSigningKeyUserId))
                    {
                        using (Stream encryptionPublicKeyStream = GetPublicKeyStream(keyStore, publicEncryptionKeyUserId))
                        {
                            Stream[] encryptionRecipientsPublicKeystreams = { encryptionPublicKeyStream };
                            // The single recipient stream is wrapped in an array because the
                            // general overload accepts any number of recipients.
                            SignAndEncryptStream(inputMemoryStream, ResourceStrings.GetString(881136030), privateKeyStream, privateSigningKeyPassword,
                                string.Empty, encryptionRecipientsPublicKeystreams, 
                                outputStream, DateTime.Now, true, false);
                            return PgpHelper.BytesToString(outputStream.ToArray());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts the given string and returns the base64 encoded result.
        /// The data produced (signed and encoded) can be only decrypted with the private key supplied.
        /// The resulting encrypted data can be decrypted only with the private key (corresponding to the public key supplied by "publicKeyStream"),
        /// additionally the data can be verified with the public key corresponding to the private key supplied
        /// </summary>
        /// <param name="inputString">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="privateSigningKeyId">The sender key identifier</param>
        /// <param name="privateSigningKeyPassword">The password that protects the signing key</param>
        /// <param name="publicEncryptionKeyId">The recipients key identifier</param>
        /// <returns>Base64 encoded string of the signed and encrypted input</returns>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public String SignAndEncryptString(String inputString, KeyStore keyStore, long privateSigningKeyId, String privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    using (Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateSigningKeyId))
                    {
                        using (Stream encryptionPublicKeyStream = GetPublicKeyStream(keyStore, publicEncryptionKeyId))
                        {
                            Stream[] encryptionRecipientsPublicKeystreams = { encryptionPublicKeyStream };
                            SignAndEncryptStream(inputMemoryStream, ResourceStrings.GetString(881136030), privateKeyStream, privateSigningKeyPassword,
                                string.Empty, encryptionRecipientsPublicKeystreams, 
                                outputStream, DateTime.Now, true, false);
                            // The result is read from the MemoryStream itself rather than from a
                            // copied byte array.
                            return PgpHelper.MemoryStreamToString(outputStream);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Signs and encrypts the given string and returns the base64 encoded result. This method creates V3 compatible PGP output.
        /// The data produced (signed and encoded) can be only decrypted with the private key supplied.
        /// The resulting encrypted data can be decrypted only with the private key (corresponding to the public key supplied by "publicKeyStream"),
        /// additionally the data can be verified with the public key corresponding to the private key supplied
        /// </summary>
        /// <param name="inputString">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="privateSigningKeyUserId">The sender identifier, the <code>userId</code> given should uniquely identify the signing key in the keyStore</param>
        /// <param name="privateSigningKeyPassword">The password that protects the signing key</param>
        /// <param name="publicEncryptionKeyUserId">The recipients public key user identifier, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <returns>Base64 encoded string of the signed and encrypted input</returns>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public String SignAndEncryptStringV3(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, String publicEncryptionKeyUserId)
        {
            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    using (Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateSigningKeyUserId))
                    {
                        using (Stream encryptionPublicKeyStream = GetPublicKeyStream(keyStore, publicEncryptionKeyUserId))
                        {
                            // This overload passes the single public key stream directly instead
                            // of wrapping it in an array as the user ID overloads of
                            // SignAndEncryptStringV3 and SignAndEncryptStream do.
                            SignAndEncryptStreamV3(inputMemoryStream, ResourceStrings.GetString(881136030), privateKeyStream, privateSigningKeyPassword,
                                string.Empty, encryptionPublicKeyStream, 
                                outputStream, DateTime.Now, true);
                            return PgpHelper.MemoryStreamToString(outputStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts the given string and returns the base64 encoded result. This method creates V3 compatible PGP output.
        /// The data produced (signed and encoded) can be only decrypted with the private key supplied.
        /// The resulting encrypted data can be decrypted only with the private key (corresponding to the public key supplied by "publicKeyStream"),
        /// additionally the data can be verified with the public key corresponding to the private key supplied
        /// </summary>
        /// <param name="inputString">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="privateSigningKeyId">The sender key identifier</param>
        /// <param name="privateSigningKeyPassword">The password that protects the signing key</param>
        /// <param name="publicEncryptionKeyId">The recipients key identifier</param>
        /// <returns>Base64 encoded string of the signed and encrypted input</returns>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public String SignAndEncryptStringV3(String inputString, KeyStore keyStore, long privateSigningKeyId, String privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            using (MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    using (Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateSigningKeyId))
                    {
                        using (Stream encryptionPublicKeyStream = GetPublicKeyStream(keyStore, publicEncryptionKeyId))
                        {
                            // This passes the single key stream directly, as the user ID version
                            // above does, and always armors the output.
                            SignAndEncryptStreamV3(inputMemoryStream, ResourceStrings.GetString(881136030), privateKeyStream, privateSigningKeyPassword,
                                string.Empty, encryptionPublicKeyStream, 
                                outputStream, DateTime.Now, true);
                            return PgpHelper.MemoryStreamToString(outputStream);
                        }
                    }
                }
            }
        }
		#endregion SignString
		
        #region SignEncryptStream
        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> and writes the result to the <code>outputStream</code>.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="privateKeyStream">The private key used for the signature</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="publicKeyStream">The recipients public key used for the encryption</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <param name="withIntegrityCheck">True to make use of integrity check</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, 
            Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // The one recipient is wrapped in an array for the general overload. The signature and
            // literal data use DateTime.UtcNow as the timestamp.
            Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };
            SignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, 
                string.Empty, encryptionRecipientsPublicKeystreams, 
                outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="signingPrivateKeyUserId">The sender identifier, the <code>userId</code> given should uniquely identify the signing key in the keyStore</param>
        /// <param name="signingPrivateKeyPassword">The sender password that protects the signing private key</param>
        /// <param name="encryptionPublicKeyUserIds">The recipients public key user identifier, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <param name="withIntegrityCheck">True to check integrity check for the output data</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId, 
            String signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both key lookups run before the general overload is called. If either lookup throws,
            // nothing has been written to outputStream.
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            Stream publicKeyStream = GetPublicKeyStream(keyStore, encryptionPublicKeyUserIds);
            Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };
            SignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty,
            encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="signingPrivateKeyUserId">The sender identifier, the <code>userId</code> given should uniquely identify the signing key in the keyStore</param>
        /// <param name="signingPrivateKeyPassword">The sender password that protects the signing private key</param>
        /// <param name="encryptionPublicKeysUserIds">The recipients public key user identifiers, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <param name="withIntegrityCheck">True to check integrity check for the output data</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId, 
            String signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            // The stream array has the same length and order as the user ID array. An empty ID
            // array passes zero recipient streams to the general overload.
            Stream[] encryptionRecipientsPublicKeystreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                // Each recipient is looked up separately in the key store. The first lookup that
                // throws stops the method before any output is written.
                encryptionRecipientsPublicKeystreams[i] = GetPublicKeyStream(keyStore, encryptionPublicKeysUserIds[i]);
            }
            SignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty,
            encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }
        
        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="privateSigningKeyId">The sender key identifier to sign the data</param>
        /// <param name="privateKeyPassword">The password for the sender signing key</param>
        /// <param name="publicEncryptionKeyId">The recipients key identifier</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <param name="withIntegrityCheck">True to check integrity check for the output data</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, 
            string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both lookups by key ID happen before any output is written.
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateSigningKeyId);
            Stream publicKeyStream = GetPublicKeyStream(keyStore, publicEncryptionKeyId);
            Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };
            SignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
                encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="signingKeyId">The identifier corresponding to the user to sign the data</param>
        /// <param name="signingKeyPassword">The password for the sender signing key</param>
        /// <param name="encryptionKeysIds">The recipients keys identifiers</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <param name="withIntegrityCheck">True to check integrity check for the output data</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, 
            long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, 
            Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, signingKeyId);
            // There is one stream for each key ID, in the same order; an empty array gives no
            // recipient streams.
            Stream[] encryptionRecipientsPublicKeystreams = new Stream[encryptionKeysIds.Length];
            for (int i = 0; i < encryptionKeysIds.Length; i++)
            {
                encryptionRecipientsPublicKeystreams[i] = GetPublicKeyStream(keyStore, encryptionKeysIds[i]);
            }
            SignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty,
                encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }
        #endregion SignEncryptStream

        #region SignEncryptStreamV3
        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> and writes the result to the <code>outputStream</code>. This method creates V3 compatible PGP output.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="privateKeyStream">The private key used for the signature</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="publicKeyStream">The recipients public key used for the encryption</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream,
            Stream outputStream, bool asciiArmor)
        {
            // The one recipient is wrapped in an array for the general V3 overload, which takes no
            // integrity flag.
            Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };
            SignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword,
                string.Empty, encryptionRecipientsPublicKeystreams,
                outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>. This method creates V3 compatible PGP output.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="signingPrivateKeyUserId">The sender identifier, the <code>userId</code> given should uniquely identify the signing key in the keyStore</param>
        /// <param name="signingPrivateKeyPassword">The sender password that protects the signing private key</param>
        /// <param name="encryptionPublicKeyUserIds">The recipients public key user identifier, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId,
            String signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            Stream publicKeyStream = GetPublicKeyStream(keyStore, encryptionPublicKeyUserIds);
            Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };
            SignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty,
            encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>. This method creates V3 compatible PGP output
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="signingPrivateKeyUserId">The sender identifier, the <code>userId</code> given should uniquely identify the signing key in the keyStore</param>
        /// <param name="signingPrivateKeyPassword">The sender password that protects the signing private key</param>
        /// <param name="encryptionPublicKeysUserIds">The recipients public key user identifier, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId,
            String signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            // The stream array follows the order and length of the user ID array; all lookups
            // finish before signing starts.
            Stream[] encryptionRecipientsPublicKeystreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                encryptionRecipientsPublicKeystreams[i] = GetPublicKeyStream(keyStore, encryptionPublicKeysUserIds[i]);
            }
            SignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty,
            encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>. This method creates V3 compatible PGP output.
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="privateSigningKeyId">The sender key identifier to sign the data</param>
        /// <param name="privateKeyPassword">The password for the sender signing key</param>
        /// <param name="publicEncryptionKeyId">The recipients key identifier</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId,
            string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateSigningKeyId);
            Stream publicKeyStream = GetPublicKeyStream(keyStore, publicEncryptionKeyId);
            Stream[] encryptionRecipientsPublicKeystreams = { publicKeyStream };
            SignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
                encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts the <code>inputStream</code> string and writes the result to the <code>outputStream</code>. This method creates V3 compatible PGP output
        /// </summary>
        /// <param name="dataStream">The content to be signed and encrypted</param>
        /// <param name="keyStore">The PGP keys container that is used for the signing and encryption</param>
        /// <param name="signingKeyId">The identifier corresponding to the user to sign the data</param>
        /// <param name="signingKeyPassword">The password for the sender signing key</param>
        /// <param name="encryptionKeysIds">The recipients keys identifiers, the <code>userId</code> given should uniquely identify the encryption public key in the keyStore</param>
        /// <param name="outputStream">The signed and encrypted data</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore,
            long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds,
            Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, signingKeyId);
            // There is one stream for each key ID, and all are looked up before the general V3
            // overload writes anything.
            Stream[] encryptionRecipientsPublicKeystreams = new Stream[encryptionKeysIds.Length];
            for (int i = 0; i < encryptionKeysIds.Length; i++)
            {
                encryptionRecipientsPublicKeystreams[i] = GetPublicKeyStream(keyStore, encryptionKeysIds[i]);
            }
            SignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty,
                encryptionRecipientsPublicKeystreams, outputStream, DateTime.UtcNow, asciiArmor);
        }
        #endregion SignEncryptStreamV3

        #region SignStream
        /// <summary>
        /// Signs the content of inputStream using <code>privateKeyStream</code>, <code>password</code> and writes the result to the <code>outStream</code>
        /// </summary>
        /// <param name="inputStream">The data to be signed</param>
        /// <param name="internalFileName">The internal file name to be encrypted in the output</param>
        /// <param name="privateKeyStream">The private key used for the signature</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The result of the operation is written in this stream</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignStream(Stream dataStream, string internalFileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // A null or empty file name is replaced with a default label from the resource
            // strings, so the literal packet always carries a non-empty name.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = ResourceStrings.GetString(881136056);
            }

            PgpSecretKey pgpSec = ReadSecretKey(privateKeyStream, privateKeyPassword);

            // A version 3 key is routed to SignStreamV3 before any output is written, so the
            // caller's stream gets nothing from this path. The key stream has already been read,
            // so the secret key is re-encoded into a fresh MemoryStream and parsed again there,
            // with the same password.
            if (pgpSec.PublicKey != null && pgpSec.PublicKey.Version == 3)
            {
                SignStreamV3(dataStream, internalFileName, new MemoryStream(pgpSec.GetEncoded()), privateKeyPassword, outStream, asciiArmor);
                return;
            }

            // When armoring, outStream is replaced by an armored wrapper around the caller's
            // stream, and the rest of the method writes to the wrapper. The caller's stream is
            // kept in ouputStreamToUse.
            Stream ouputStreamToUse = null;
            if (asciiArmor)
            {
                ouputStreamToUse = outStream;
                outStream = new ArmoredOutputStream(ouputStreamToUse);
                // The armor header is applied before any packet is written, because everything
                // after this point goes through the armored stream.
                ApplyHeader(outStream);
            }

            PgpPrivateKey pgpPrivKey = PgpHelper.ExtractPrivateKey(pgpSec, privateKeyPassword);
            // The signature algorithm comes from the signing key, while the hash algorithm comes
            // from the hashAlgorithm field, mapped by its name. The two must be a pair the key
            // type supports.
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, GetEnumAlgorithmByShortName(hashAlgorithm.ToString()));
            // BinaryDocument hashes the bytes as they are, with no line-ending canonicalization,
            // so the input is signed byte for byte.
            sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // Each pass builds a new subpacket set and replaces the one from the previous pass, so
            // the hashed subpackets hold only the signer user ID of the last user ID enumerated. A
            // key with no user IDs leaves the hashed subpackets unset.
            foreach (string userId in pgpSec.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                spGen.SetSignerUserId(false, userId);
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            // Compression follows the preference stored on the signing public key. When that
            // preference is Uncompressed, packets are written straight to the output and the
            // compressed generator is never opened.
            CompressionAlgorithmTag preferedAlgorithm = GetPreferedCompressionMethod(pgpSec.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(preferedAlgorithm);
            BcpgOutputStream signatureOutputStream = null;
            // Both branches give a BcpgOutputStream, so the packet-writing code below does not
            // depend on whether compression is used.
            if (preferedAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                signatureOutputStream = new BcpgOutputStream(outStream);
            }
            else
            {
                signatureOutputStream = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }
            using (signatureOutputStream)
            {
                // The one-pass signature packet goes before the literal data so a reader can hash
                // the content while it streams and check the trailing signature at the end. The
                // false argument marks it as not nested inside another one-pass signature.
                sGen.GenerateOnePassVersion(false).Encode(signatureOutputStream);
                PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
                // The literal data packet is written with the 1 MiB buffer (1048576 = 1024 * 1024
                // bytes), so the content is emitted in partial-length chunks and its total size
                // need not be known in advance. The using block must end before the signature is
                // written, because closing lOut finishes the literal packet.
                using (Stream lOut = lGen.Open(signatureOutputStream, GetLiteralDataFormat(), internalFileName, DateTime.UtcNow, new byte[1048576]))
                {
                    byte[] buffer = new byte[1048576];
                    int numRead = 0;
                    // Every chunk is written to the literal packet and fed to the signature
                    // generator in the same order, so the signed bytes match the stored bytes
                    // exactly. A Read returning 0 ends the loop; empty input yields an empty
                    // literal packet and a signature over zero bytes.
                    while ((numRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lOut.Write(buffer, 0, numRead);
                        sGen.Update(buffer, 0, numRead);
                    }
                }
                // The signature packet is written only after the literal packet is closed, which
                // matches the one-pass layout: header, data, then signature. Moving this line into
                // the using block above would put it inside the literal data.
                sGen.Generate().Encode(signatureOutputStream);
                // Closing the compression generator finishes the compressed packet around the
                // one-pass header, literal data and signature. It runs before the armor wrapper is
                // closed below, so the compressed bytes reach the armored stream before its
                // trailer.
                compressedDataGenerator.Close();
            }
            // Only the armor wrapper created above is closed here; closing it writes the armor
            // trailer. When asciiArmor is false the caller's stream is left open.
            if (asciiArmor)
            {
                PgpHelper.CloseQuietly(outStream);
            }
        }

        /// <summary>
        /// Signs the content of inputStream using the keys stored within the keyStore
        /// </summary>
        /// <param name="inputStream">The data to be signed</param>
        /// <param name="internalFileName">The internal file name to be encrypted in the output</param>
        /// <param name="keyStore">The key ring</param>
        /// <param name="privateKeyUserId">The identifier corresponding for which private key to be used, <code>userId</code>  given should uniquely identify the signing key in the keyRing</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The result of the operation is written in this stream</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPKeyNotFoundException">If there is no key within the key ring corresponding to the privateKeyUserId specified, or this key is not private.</exception>
        ///	<exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key is found by user ID and then signed with exactly as if it were passed as a
            // stream, so a version 3 key still takes the V3 path.
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateKeyUserId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Signs the content of inputStream using the keys stored within the keyStore
        /// </summary>
        /// <param name="inputStream">The data to be signed</param>
        /// <param name="internalFileName">The internal file name to be encrypted in the output</param>
        /// <param name="keyStore">The key ring</param>
        /// <param name="privateKeyId">The identifier corresponding for which private key to be used</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The result of the operation is written in this stream</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPKeyNotFoundException">If there is no key within the key ring corresponding to the privateKeyUserId specified, or this key is not private.</exception>
        ///	<exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key is found by key ID and then handled by the stream overload, including the
            // redirect for version 3 keys.
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateKeyId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }


        /// <summary>
        /// Signs the content of inputStream (V3 protocol) using <code>privateKeyStream</code>, <code>password</code> and writes the result to the <code>outStream</code>
        /// </summary>
        /// <param name="inputStream">The data to be signed</param>
        /// <param name="internalFileName">The internal file name to be encrypted in the output</param>
        /// <param name="privateKeyStream">The private key used for the signature</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The result of the operation is written in this stream</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // A null or empty file name is replaced with a default label from the resource
            // strings, as in SignStream.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = ResourceStrings.GetString(881136056);
            }

            // Here the armor wrapper is set up before the key is read, unlike SignStream, which
            // reads the key first. Everything after this point writes through the wrapper when
            // asciiArmor is true.
            Stream ouputStreamToUse = null;
            if (asciiArmor)
            {
                ouputStreamToUse = outStream;
                outStream = new ArmoredOutputStream(ouputStreamToUse);
                ApplyHeader(outStream);
            }

            PgpSecretKey pgpSec = ReadSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey pgpPrivKey = PgpHelper.ExtractPrivateKey(pgpSec, privateKeyPassword);
            // The signature algorithm comes from the key and the hash from the hashAlgorithm
            // field, as in SignStream.
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, GetEnumAlgorithmByShortName(hashAlgorithm.ToString()));
            sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // Each pass replaces the hashed subpackets, so only the signer user ID of the last
            // user ID enumerated is kept.
            foreach (string userId in pgpSec.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                spGen.SetSignerUserId(false, userId);
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            // Compression follows the signing key's stored preference, as in SignStream;
            // Uncompressed writes packets directly to the output.
            CompressionAlgorithmTag preferedAlgorithm = GetPreferedCompressionMethod(pgpSec.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(preferedAlgorithm);
            BcpgOutputStream signatureOutputStream = null;
            if (preferedAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                signatureOutputStream = new BcpgOutputStream(outStream);
            }
            else
            {
                signatureOutputStream = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }

            // The V3 layout puts the signature before the literal data, so the whole input must be
            // hashed before any content is written. The input is therefore copied into memory
            // first; memory use grows with the size of dataStream.
            MemoryStream dataToSign = new MemoryStream();
            int ch;
            // The input is read one byte at a time, and each byte is both buffered and hashed,
            // keeping dataToSign and the signature in step. Empty input gives an empty buffer and
            // a signature over zero bytes.
            while ((ch = dataStream.ReadByte()) >= 0)
            {
                dataToSign.WriteByte((byte)ch);
                sGen.Update((byte)ch);
            }

            // The signature is encoded before the literal packet, without a one-pass header; a
            // reader must take the signature first and then hash the data that follows.
            sGen.Generate().Encode(signatureOutputStream);

            PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
            // The buffered copy is written out as the literal packet only after the signature is
            // already in the output, so the order here is signature, then data.
            using (Stream lOut = lGen.Open(signatureOutputStream, GetLiteralDataFormat(), internalFileName, DateTime.UtcNow, new byte[1048576]))
            {
                PgpHelper.WriteMemoryStream(lOut, dataToSign);
            }

            // Closing the compression generator finishes the compressed packet before the armor
            // wrapper is closed below, so the armored output holds the complete packet before its
            // trailer.
            compressedDataGenerator.Close();
            if (asciiArmor)
            {
                PgpHelper.CloseQuietly(outStream);
            }
        }

        /// <summary>
        /// Signs the content of inputStream using the keys stored within the keyStore and V3 protocol
        /// </summary>
        /// <param name="inputStream">The data to be signed</param>
        /// <param name="keyStore">The key ring</param>
        /// <param name="internalFileName">The internal file name to be encrypted in the output</param>
        /// <param name="privateKeyUserId">The identifier corresponding for which private key to be used, <code>userId</code>  given should uniquely identify the signing key in the keyRing</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The result of the operation is written in this stream</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPKeyNotFoundException">If there is no key within the key ring corresponding to the privateKeyUserId specified, or this key is not private.</exception>
        ///	<exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key is found by user ID and then handled by the stream-based V3 signing.
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateKeyUserId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Signs the content of inputStream using the keys stored within the keyStore and V3 protocol
        /// </summary>
        /// <param name="inputStream">The data to be signed</param>
        /// <param name="internalFileName">The internal file name to be encrypted in the output</param>
        /// <param name="keyStore">The key ring</param>
        /// <param name="privateKeyId">The identifier corresponding for which private key to be used</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The result of the operation is written in this stream</param>
        /// <param name="asciiArmor">True to make armored/ASCII format of the output</param>
        /// <exception cref="CalvoRia.Pgp.PGPKeyNotFoundException">If there is no key within the key ring corresponding to the privateKeyUserId specified, or this key is not private.</exception>
        ///	<exception cref="CalvoRia.Pgp.PGPException">When PGP exception occurred during the process</exception>
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key is found by key ID and then handled by the stream-based V3 signing.
            Stream privateKeyStream = GetPrivateKeyStream(keyStore, privateKeyId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }
        #endregion SignStream
    }

}
