using System;
using System.Text;
using System.IO;

using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;


namespace CalvoRia.Pgp
{    
    public partial class PGPLib
    {
        /// <summary>
        /// <para>Signs and encrypts the string</para>
        /// </summary>
        /// <param name="inputString">String to be signed and encrypted</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyUserId">the User Identifier of the Private Key from the Key Store</param>
        /// <param name="privateSigningKeyPassword">the Password of the Private Key</param>
        /// <param name="publicEncryptionKeyIds">the Key identifiers of the Public Keys from the Key Store</param>    
        /// <returns>string the signed and encrypted string</returns>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws IOException if any I/O operation fails

        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, long[] publicEncryptionKeyIds)
        {

            // Only the key store is checked here; a null inputString fails inside
            // Encoding.UTF8.GetBytes instead.
            CheckEmptyParam(keyStore, "Key Store");

            // These string overloads always produce armored text without compression or an
            // integrity check. Armor keeps the result printable so it can be returned as a string.
            bool asciiArmor = true;
            bool withIntegrityCheck = false;
            bool compress = false;
            PgpPublicKey[] pgpPublicKeysForEncryption = GetPublicKeysByKeyIds(keyStore, publicEncryptionKeyIds);
            // The output buffer starts at 1 MiB (1048576 bytes) and grows if the message is
            // larger. Both buffers are released when the method returns.
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)), outStream = new MemoryStream(1048576))
            using (Stream privateKeyStreamForSigning = GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
            {
                // "data" is the literal-packet file name the recipient sees. The empty string is
                // passed in the slot after the signing-key password.
                InternalSignAndEncryptStream(dataStream, "data", privateKeyStreamForSigning, privateSigningKeyPassword, string.Empty, pgpPublicKeysForEncryption, outStream, DateTime.Now, asciiArmor, withIntegrityCheck, compress);
                // The armored output is plain ASCII, so decoding it as UTF-8 gives the armored
                // text unchanged.
                return PgpConversionHelper.DecodeUtf8Bytes(outStream.ToArray());
            }
        }

        /// <summary>
        /// <para>Signs and encrypts the string</para>
        /// </summary>
        /// <param name="inputString">String to be signed and encrypted</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyId">the Key identifier of the Private Key from the Key Store</param>
        /// <param name="privateSigningKeyPassword">the Password of the Private Key</param>
        /// <param name="publicEncryptionKeyId">the Key identifier of the Public Key from the Key Store</param>    
        /// <returns>string the signed and encrypted string</returns>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws IOException if any I/O operation fails
        public string SignAndEncryptString(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            CheckEmptyParam(keyStore, "Key Store");

            bool asciiArmor = true;
            bool withIntegrityCheck = false;
            bool compress = false;
            // A single key id still becomes an array, because the shared routine always takes an
            // array of recipient keys.
            PgpPublicKey[] pgpPublicKeysForEncryption = GetPublicKeysByKeyId(keyStore, publicEncryptionKeyId);
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)), outStream = new MemoryStream(1048576))
            using (Stream privateKeyStreamForSigning = GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStream(dataStream, "data", privateKeyStreamForSigning, privateSigningKeyPassword, string.Empty, pgpPublicKeysForEncryption, outStream, DateTime.Now, asciiArmor, withIntegrityCheck, compress);
                return PgpConversionHelper.MemoryStreamWrittenToString(outStream);
                
            }
        }


        /// <summary>
        /// Signs and encrypts the string
        /// </summary>
        /// <param name="inputString">String to be signed and encrypted</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyUserId">the User Identifier of the Private Key from the Key Store</param>
        /// <param name="privateSigningKeyPassword">the Password of the Private Key</param>
        /// <param name="publicEncryptionKeyUserId">the User Identifier of the Public Key from the Key Store</param>    
        /// <returns> The signed and encrypted string in OpenPGP 3.0 (RFC1991) format</returns>    
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
         /// @throws IOException if any I/O operation fails
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {
            CheckEmptyParam(keyStore, "Key Store");
            // The recipient is looked up by user id through the hex-id lookup, unlike the key-id
            // overload below.
            PgpPublicKey[] pgpPublicKeysForEncryption = GetPublicKeysByHexId(keyStore, publicEncryptionKeyUserId);
            // The flag fills InternalSignAndEncryptStreamV3's last parameter, which the stream overloads fill with
            // asciiArmor. So for this string result, true gives the armored text.
            bool v3Encoding = true;

            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)), outStream = new MemoryStream(1048576))
            using (Stream privateKeyStreamForSigning = GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
            {
                // There is no compression or integrity-check argument here; InternalSignAndEncryptStreamV3 takes
                // only the flag above.
                InternalSignAndEncryptStreamV3(dataStream, "data", privateKeyStreamForSigning, privateSigningKeyPassword, string.Empty, pgpPublicKeysForEncryption, outStream, DateTime.Now, v3Encoding);
                return PgpConversionHelper.MemoryStreamWrittenToString(outStream);
            }
        }

        /// <summary>
        /// <para>Signs and encrypts the string</para>
        /// </summary>
        /// <param name="inputString">String to be signed and encrypted</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyId">the Key identifier of the Private Key from the Key Store</param>
        /// <param name="privateSigningKeyPassword">the Password of the Private Key</param>
        /// <param name="publicEncryptionKeyId">the Key identifier of the Public Key from the Key Store</param>    
        /// <returns> The signed and encrypted string in OpenPGP 3.0 (RFC1991) format</returns>   
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws IOException if any I/O operation fails
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            CheckEmptyParam(keyStore, "Key Store");
            PgpPublicKey[] pgpPublicKeysForEncryption = GetPublicKeysByKeyId(keyStore, publicEncryptionKeyId);
            bool v3Encoding = true;

            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)), outStream = new MemoryStream(1048576))
            using (Stream privateKeyStreamForSigning = GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStreamV3(dataStream, "data", privateKeyStreamForSigning, privateSigningKeyPassword, string.Empty, pgpPublicKeysForEncryption, outStream, DateTime.Now, v3Encoding);
                return PgpConversionHelper.MemoryStreamWrittenToString(outStream);
            }
        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="privateKeyStream">the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="publicKeyStream">the public key for encrypting</param>
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both key streams are checked before any work starts, so a null key fails before the
            // output is touched.
            CheckEmptyParam(privateKeyStream, PGPLibConstants.PRIVATE_KEY_STREAM);
            CheckEmptyParam(publicKeyStream, PGPLibConstants.PUBLIC_KEY_STREAM);
            // The signature creation time is taken in UTC for the stream overloads. The string
            // overloads use local time.
            EncryptFileWithOptions(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt - could not be null</param>        
        /// <param name="privateKeyStream">the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="publicKeyStream">the public key for encrypting</param>
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, PGPLibConstants.PRIVATE_KEY_STREAM);
            CheckEmptyParam(publicKeyStream, PGPLibConstants.PUBLIC_KEY_STREAM);
            // With no label given, the shared default file name is written into the literal
            // packet.
            EncryptFileWithOptions(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="privateKeyStream">the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="publicKeyStreams">the public key for encrypting</param>            
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, PGPLibConstants.PRIVATE_KEY_STREAM);
            // Only the array reference is checked here, not each stream inside it.
            CheckEmptyParam(publicKeyStreams, PGPLibConstants.PUBLIC_KEY_STREAM);
            EncryptFileWithOptions(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="signingPrivateKeyUserId">the User Identifier of the Private Key from the Key Store</param> 
        /// <param name="signingPrivateKeyPassword">the Password of the Private Key</param>
        /// <param name="encryptionPublicKeysUserIds">the User Identifiers of the Public Keys from the Key Store</param>            
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream,string internalFileNameLabel , KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore,PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            // This key stream is neither disposed nor closed here, unlike the key-id overloads
            // that wrap it in using.
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = GetPublicKeysByHexIds(keyStore,encryptionPublicKeysUserIds);

            // The last argument disables compression for key-store signing and encryption.
            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, false);
        }


        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="signingPrivateKeyUserId">the User Identifier of the Private Key from the Key Store</param> 
        /// <param name="signingPrivateKeyPassword">the Password of the Private Key</param> 
        /// <param name="encryptionPublicKeyUserIds">the User Identifier of the Public Key from the Key Store</param>       
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = GetPublicKeysByHexId(keyStore, encryptionPublicKeyUserIds);

            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, false);
        }

        
        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyId">the Key identifier of the Private Key from the Key Store</param> 
        /// <param name="privateKeyPassword">the Password of the Private Key</param> 
        /// <param name="publicEncryptionKeyId">the Key identifier of the Public Key from the Key Store</param>       
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
         
            PgpPublicKey[] publicKeys = GetPublicKeysByKeyId(keyStore, publicEncryptionKeyId);
            bool compress = false;
            
            // The secret-key stream comes from the store and is released when encryption finishes,
            // even if it throws.
            using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, compress);
            }
        }


        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyId">the Key identifier of the Private Key from the Key Store</param> 
        /// <param name="privateKeyPassword">the Password of the Private Key</param> 
        /// <param name="publicEncryptionKeyId">the Key identifier of the Public Key from the Key Store</param>       
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);

            PgpPublicKey[] publicKeys = GetPublicKeysByKeyId(keyStore, publicEncryptionKeyId);
            bool compress = false;

            using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck,compress);
            }
        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="signingKeyId">the Key identifier of the Private Key from the Key Store</param> 
        /// <param name="signingKeyPassword">the Password of the Private Key</param> 
        /// <param name="encryptionKeysIds">the Key identifier of the Public Key from the Key Store</param>       
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">if true - ASCII output will be produced</param>   
        /// <param name="withIntegrityCheck">if true an integrity check will be performed</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStream(Stream dataStream,string internalFileNameLabel , KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            // An empty id array reaches InternalSignAndEncryptStream as an empty recipient list. What
            // happens then depends on that routine.
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            PgpPublicKey[] publicKeys = GetPublicKeysByKeyIds(keyStore, encryptionKeysIds);

            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, false);

        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// /// <para>The signed and encrypted message will be OpenPGP 3.0 (RFC1991) format</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="privateKeyStream">the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="publicKeyStream">the public key for encrypting</param>        
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">out encrypted and signed data - could not be null</param>  
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, PGPLibConstants.PRIVATE_KEY_STREAM);
            CheckEmptyParam(publicKeyStream, PGPLibConstants.PUBLIC_KEY_STREAM);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            // This is the only V3 path fed by raw key streams; the key-store V3 overloads go
            // through InternalSignAndEncryptStreamV3.
            SignAndEncryptForKeyStreams(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// <para>The signed and encrypted message will be OpenPGP 3.0 (RFC1991) format</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="signingPrivateKeyUserId">the User Identifier of the Private Key from the Key Store</param> 
        /// <param name="signingPrivateKeyPassword">the Password of the Private Key</param> 
        /// <param name="encryptionPublicKeyUserIds">the User Identifier of the Public Key from the Key Store</param>       
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">out encrypted and signed data - could not be null</param>  
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = GetPublicKeysByHexId(keyStore, encryptionPublicKeyUserIds);

            // The caller's asciiArmor value is passed straight into InternalSignAndEncryptStreamV3's last
            // parameter.
            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor);
        }

        
        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// <para>The signed and encrypted message will be OpenPGP 3.0 (RFC1991) format</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="signingPrivateKeyUserId">the User Identifier of the Private Key from the Key Store</param> 
        /// <param name="signingPrivateKeyPassword">the Password of the Private Key</param> 
        /// <param name="encryptionPublicKeysUserIds">the User Identifier of the Public Key from the Key Store</param>        
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">out encrypted and signed data - could not be null</param>  
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] publicKeys = GetPublicKeysByHexIds(keyStore, encryptionPublicKeysUserIds);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor);
        }


        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// <para>The signed and encrypted message will be OpenPGP 3.0 (RFC1991) format</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="privateSigningKeyId">the Key identifier of the Private Key from the Key Store</param> 
        /// <param name="privateKeyPassword">the Password of the Private Key</param> 
        /// <param name="publicEncryptionKeyId">the Key identifier of the Public Key from the Key Store</param>        
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">out encrypted and signed data - could not be null</param>  
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId);
            PgpPublicKey[] publicKeys = GetPublicKeysByKeyId(keyStore, publicEncryptionKeyId);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor);
        }

      
        /// <summary>
        /// <para>Signs and encrypts the data from input stream</para>
        /// <para>The signed and encrypted message will be OpenPGP 3.0 (RFC1991) format</para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to encrypt  - could not be null</param>
        /// <param name="internalFileNameLabel">string with internal file name i.e. file name which will be used by recipient to save the file</param>
        /// <param name="keyStore">The key store containing all keys to be used</param>
        /// <param name="signingKeyId">the Key identifier of the Private Key from the Key Store</param> 
        /// <param name="signingKeyPassword">the Password of the Private Key</param> 
        /// <param name="encryptionKeysIds">the Key identifier of the Public Key from the Key Store</param>        
        /// <param name="outputStream">out encrypted and signed data - could not be null</param>
        /// <param name="asciiArmor">out encrypted and signed data - could not be null</param>   
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            PgpPublicKey[] publicKeys = GetPublicKeysByKeyIds(keyStore, encryptionKeysIds);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor);
        }


        /// <summary>
        /// <para>Signs the input data from data in-stream - <b>regular PGP/Mime signing process.</b></para>
        /// 
        /// <para>Warning: 
        /// This method implements <b>regular PGP/Mime signing process</b> of a data stream , which means that the output stream will 
        /// contains the data stream compressed with PGP specific algorithm (implicitly).</para>
        /// <pre>
        /// As consequence: 
        /// After verification you will need to decompress the output stream in order to proceed with the according actions.        
        /// </pre>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param>
        /// <param name="privateKeyFile">private key file for signing.</param>
        /// <param name="privateKeyPassword">password of private key.</param>          
        /// <param name="outStream">out signed data - could not be null.</param>
        /// <param name="asciiArmor">generate output with ascii armor.</param>  
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStream(System.IO.Stream dataStream, string internalFileName, String privateKeyFile, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The file is opened as a key stream and closed once signing ends. The message is used
            // if the file cannot be read.
            using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, "Private key file could not be accessed."))
            {
                SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }


        /// <summary>
        /// <para>Signs the input data from data in-stream - <b>regular PGP/Mime signing process.</b></para>        
        /// 
        /// <para>Warning: 
        /// This method implements <b>regular PGP/Mime signing process</b> of a data stream , which means that the output stream will 
        /// contains the data stream compressed with PGP specific algorithm (implicitly).</para>
        /// <pre>
        /// As consequence: 
        /// After verification you will need to decompress the output stream in order to proceed with the according actions.        
        /// </pre>
        /// 
        /// </summary>
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param>        
        /// <param name="privateKeyStream">private key for signing</param>
        /// <param name="privateKeyPassword">password of private key</param>          
        /// <param name="outStream">out signed data - could not be null</param>
        /// <param name="asciiArmor">generate output with ascii armor</param>  
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStream(Stream dataStream, string internalFileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // Checks run before the stream position is probed or the key is read, so a null
            // argument fails first.
            CheckEmptyParam(privateKeyStream, PGPLibConstants.PRIVATE_KEY_STREAM);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            CheckEmptyParam(outStream, PGPLibConstants.OUTPUT_STREAM);

            ProbeStreamPosition(dataStream);
            // An empty or null name falls back to "data" so the literal packet always carries a
            // file name.
            if (internalFileName == null || String.Empty.Equals(internalFileName))
            {
                internalFileName = "data";
            }

            // The key is read before outStream is wrapped, so a wrong key or password fails before
            // any armor wrapper exists.
            PgpSecretKey pgpSecretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            
            if (asciiArmor)
            {
                LogMessage("Using ASCII armored output stream");
                // outStream now refers to the armor wrapper. Everything below writes through it,
                // and only this wrapper is closed at the end; the caller's stream is not closed by
                // this method.
                outStream = new ArmoredOutputStream(outStream);
                SetArmorHeaders(outStream);
            }

            LogFormatted("Using hash algorithm as defined for this instance of the library:", hashAlgorithm.ToString());

            PgpPrivateKey privateKey = PgpConversionHelper.ExtractPrivateKey(pgpSecretKey, privateKeyPassword);


            // The signature uses the key's own public-key algorithm and this instance's configured
            // hash, parsed from its name.
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(pgpSecretKey.PublicKey.Algorithm, PgpConversionHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));
            // BinaryDocument hashes the bytes exactly as read. No line-ending conversion happens,
            // so the verifier must hash the same raw bytes.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateKey);

            // Each pass builds a fresh subpacket set and replaces the previous hashed subpackets.
            // With several user ids, the signature carries the last one.
            foreach (string userID in pgpSecretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                LogFormatted("Adding user id to signature generator:", userID);
                spGen.SetSignerUserId(false, userID);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());
            }
            
            // Compression follows the key's preferences. When the choice is Uncompressed, the
            // generator is created but never opened.
            CompressionAlgorithmTag cat = GetPreferredCompression(pgpSecretKey.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(cat);
            
            BcpgOutputStream bOut = null;

            // With no compression, packets go straight to outStream (or its armor wrapper) instead
            // of through a compressed-data packet.
            if (cat.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                LogMessage("Using uncompressed output");
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                LogFormatted("Using compression algorithm set as defined for this instance of the library:", cat.ToString());
                bOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }

            using (bOut)
            {
                // The one-pass header must come before the literal data so a verifier can hash the
                // content as it streams past and check the trailing signature without buffering.
                signatureGenerator.GenerateOnePassVersion(false).Encode(bOut);
            
                PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
          
                // The 1 MiB buffer sets the size of the partial-length chunks. The total length is
                // unknown, so the literal packet is written in parts.
                using (Stream pOut = literalDataGenerator.Open(bOut, GetContentTypeCode(), internalFileName, DateTime.UtcNow, new byte[1048576]))
                {
                    byte[] buf = new byte[1048576];

                    int len = 0;

                    // The same bytes go to the packet and to the signature hash, keeping them
                    // equal. An empty input gives an empty literal packet and a signature over
                    // zero bytes.
                    while ((len = dataStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        pOut.Write(buf, 0, len);
                        signatureGenerator.Update(buf, 0, len);
                    }
                }

                // The signature packet follows the literal data, matching the one-pass header
                // written earlier.
                signatureGenerator.Generate().Encode(bOut); //we output it finally

                // Closing the generator finishes the compressed packet. It happens before bOut is
                // disposed so the compressed data is complete.
                compressedDataGenerator.Close();
            }

            // Only the wrapper created here is closed, which writes the armor trailer. With binary
            // output the caller keeps an open, unclosed stream.
            if (asciiArmor)
            {
                PgpConversionHelper.CloseQuietly(outStream);
            }
        }

        /// <summary>
        /// <para>Signs the input data from data in-stream - <b>regular PGP/Mime signing process.</b></para>        
        /// 
        /// <para>Warning: 
        /// This method implements <b>regular PGP/Mime signing process</b> of a data stream , which means that the output stream will 
        /// contains the data stream compressed with PGP specific algorithm (implicitly).</para>
        /// <pre>
        /// As consequence: 
        /// After verification you will need to decompress the output stream in order to proceed with the according actions.        
        /// </pre>
        /// 
        /// </summary>
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param>
        /// <param name="keyStore">The key store</param>
        /// <param name="privateKeyUserId">the identifier of the private key for signing</param>
        /// <param name="privateKeyPassword">password of private key</param>
        /// <param name="outStream">out signed data - could not be null</param>
        /// <param name="asciiArmor">generate output with ascii armor</param>    
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            CheckEmptyParam(outStream, PGPLibConstants.OUTPUT_STREAM);

            // This key stream from the store is passed on but is not disposed here.
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// <para>Signs the input data from data in-stream - <b>regular PGP/Mine signing process.</b></para>
        /// 
        /// <para>Warning: 
        /// This method implements <b>regular PGP/Mime signing process</b> of a data stream , which means that the output stream will 
        /// contains the data stream compressed with PGP specific algorithm (implicitly).</para>
        /// <pre>
        /// As consequence: 
        /// After verification you will need to decompress the output stream in order to proceed with the according actions.        
        /// </pre>
        ///
        /// </summary>
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param>
        /// <param name="keyStore">The key store</param>
        /// <param name="privateKeyId">the identifier of the private key for signing</param>
        /// <param name="privateKeyPassword">password of private key</param>
        /// <param name="outStream">out signed data - could not be null</param>
        /// <param name="asciiArmor">ascii armor</param>    
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            CheckEmptyParam(outStream, PGPLibConstants.OUTPUT_STREAM);

            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

       
        /// <summary>
        /// <para>Signs the input data from data in-stream. Uses the <b>OpenPGP 3.0 (RFC1991) signing process.</b></para>
        /// 
        /// <para>Notes: 
        /// This method implements <b>legacy OpenPGP 3.0 (RFC1991) signing process</b> of a data stream, which means that the output stream will 
        /// contains the data stream without compressing it and includes it as whole - <b>not in parts.</b></para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param> 
        /// <param name="privateKeyStream">the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="outStream">out signed data - could not be null</param>
        /// <param name="asciiArmor">ascii armor</param> 
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, PGPLibConstants.PRIVATE_KEY_STREAM);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);            
            CheckEmptyParam(outStream, PGPLibConstants.OUTPUT_STREAM);
            
            // From here the steps mirror SignStream, but the signature is written before the data,
            // so the whole input is read first.
            ProbeStreamPosition(dataStream);
            if (internalFileName == null || String.Empty.Equals(internalFileName))
            {
                internalFileName = "data";
            }

            if (asciiArmor)
            {                
                // Unlike SignStream, the armor wrapper is created before the key is read. A bad
                // key therefore fails after wrapping.
                outStream = new ArmoredOutputStream(outStream);
                SetArmorHeaders(outStream);
            }

            PgpSecretKey pgpSecretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            PgpPrivateKey privateKey = PgpConversionHelper.ExtractPrivateKey(pgpSecretKey, privateKeyPassword);

            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(pgpSecretKey.PublicKey.Algorithm, PgpConversionHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));

            signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateKey);
           

            foreach (string userID in pgpSecretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                LogFormatted("Adding user id to signature generator:", userID);
                spGen.SetSignerUserId(false, userID);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());
            }
         
            CompressionAlgorithmTag cat = GetPreferredCompression(pgpSecretKey.PublicKey);

            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(cat);

            BcpgOutputStream bOut = null;

            // Despite the legacy format, the key's compression preference is still applied here.
            if (cat.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                LogMessage("Using uncompressed output");
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                LogFormatted("Using compression algorithm set as defined for this instance of the library:", cat.ToString());
                bOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }
            
            // The whole input is copied into memory, because the signature packet must be written
            // before the literal data and needs the complete hash. Memory use grows with the input
            // size.
            MemoryStream tempStream = new MemoryStream();
            int ch = 0;

            // This reads byte by byte. ReadByte returns -1 at end of stream, which ends the loop.
            while ((ch = dataStream.ReadByte()) >= 0)
            {
                
                tempStream.WriteByte((byte)ch);
                signatureGenerator.Update((byte)ch);
            }

            // There is no one-pass header in this format: the full signature packet precedes the
            // literal data.
            signatureGenerator.Generate().Encode(bOut); //we output it finally            

            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

            // The buffered copy is written out after the signature. The 1 MiB buffer again sets
            // the partial-packet size.
            using (Stream pOut = literalDataGenerator.Open(bOut, GetContentTypeCode(), internalFileName, DateTime.UtcNow, new byte[1048576]))
            {
                PgpConversionHelper.WriteMemoryStream(pOut, tempStream);
            }

            // The compressed packet is finished here. bOut is not disposed in this method.
            compressedDataGenerator.Close();

            if (asciiArmor)
            {
                PgpConversionHelper.CloseQuietly(outStream);
            }
        }


        /// <summary>
        /// <para>Signs the input data from data in-stream. Uses the <b>OpenPGP 3.0 (RFC1991) signing process.</b></para>
        /// 
        /// <para>Notes: 
        /// This method implements <b>legacy OpenPGP 3.0 (RFC1991) signing process</b> of a data stream, which means that the output stream will 
        /// contains the data stream without compressing it and includes it as whole - <b>not in parts.</b></para>
        /// </summary>
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param>
        /// <param name="keyStore">The key store</param>
        /// <param name="privateKeyUserId">the identifier of the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="outStream">out signed data - could not be null</param>
        /// <param name="asciiArmor">ascii armor</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            CheckEmptyParam(outStream, PGPLibConstants.OUTPUT_STREAM);

            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }


        /// <summary>
        /// Signs the input data from data in-stream

        /// <para>Notes: 
        /// This method implements <b>Legacy OpenPGP 3.0 (RFC1991) Signing process</b> of a data stream, which means that the output stream will 
        /// contains the data stream without compressing it and includes it as whole - <b>not in parts.</b></para>
        /// </summary>        
        /// <param name="dataStream">stream which content we would like to sign - could not be null</param>
        /// <param name="keyStore">The key store</param>
        /// <param name="privateKeyId">the identifier of the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <param name="outStream">out signed data - could not be null</param>
        /// <param name="asciiArmor">ascii armor</param>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, PGPLibConstants.KEY_STORE);
            CheckEmptyParam(dataStream, PGPLibConstants.INPUT_STREAM);
            CheckEmptyParam(outStream, PGPLibConstants.OUTPUT_STREAM);

            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }


        /// <summary>
        /// <para>Signs a string.</para>
        /// </summary>
        /// <param name="stringToSign">string to be signed</param>
        /// <param name="privateKeyStream">the private key for signing</param>
        /// <param name="privateKeyPassword">the password of private key</param>
        /// <returns>The signed data in ASCII armored string format</returns>
        /// <since>1.7</since>
        /// @throws NullStreamException if an input stream is null
        /// @throws PGPException if a general exceptional condition has occurred
        /// @throws IOException if any I/O operation fails
        public string SignString(string stringToSign, Stream privateKeyStream, String privateKeyPassword)
        {
            // There are no null checks here, so a null key stream fails inside the key reader.
            PgpSecretKey pgpSecretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey privateKey = PgpConversionHelper.ExtractPrivateKey(pgpSecretKey, privateKeyPassword);

            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(pgpSecretKey.PublicKey.Algorithm, PgpConversionHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateKey);
          

            foreach (string userID in pgpSecretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                LogFormatted("Adding user id to signature generator:", userID);
                spGen.SetSignerUserId(false, userID);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());
            }


            // The output is always armored, whatever compression the key prefers.
            CompressionAlgorithmTag cat = GetPreferredCompression(pgpSecretKey.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(cat);

            using (MemoryStream outStream = new MemoryStream())
            {
                // The armor wraps an in-memory buffer, so the result can be returned as text.
                ArmoredOutputStream aarmouroutStream = new ArmoredOutputStream(outStream);
                {
                    try
                    {
                        SetArmorHeaders(aarmouroutStream);

                        BcpgOutputStream bOut = null;
                        if (cat.Equals(CompressionAlgorithmTag.Uncompressed))
                        {
                            LogMessage("Using uncompressed output");
                            bOut = new BcpgOutputStream(aarmouroutStream);
                        }
                        else
                        {
                            LogFormatted("Using compression algorithm set as defined for this instance of the library:", cat.ToString());
                            bOut = new BcpgOutputStream(compressedDataGenerator.Open(aarmouroutStream));
                        }

                        signatureGenerator.GenerateOnePassVersion(false).Encode(bOut);

                        PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                        // The length is known in advance from the UTF-8 byte count, so the literal
                        // packet gets a definite length instead of parts. For example, "héllo" has
                        // 5 characters but 6 bytes. The Text type marks the content as text, while
                        // the signature still hashes the raw bytes.
                        using (Stream pOut = literalDataGenerator.Open(bOut, PgpLiteralData.Text, "data", (long)Encoding.UTF8.GetByteCount(stringToSign), DateTime.Now))
                        using (MemoryStream tempStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
                        {
                            byte[] buf = new byte[1048576];

                            int len = 0;
                            // The input is re-read from a byte copy so the packet and the hash see
                            // identical UTF-8 bytes.
                            while ((len = tempStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                pOut.Write(buf, 0, len);
                                signatureGenerator.Update(buf, 0, len);
                            }
                        }

                        // As in SignStream, the signature follows the one-pass header and the
                        // literal data.
                        signatureGenerator.Generate().Encode(bOut); //we output it finally

                        // Literal, then compressed, are closed innermost first so each packet is
                        // complete before the outer one ends.
                        literalDataGenerator.Close();
                        compressedDataGenerator.Close();
                    }
                    finally
                    {

                        // Disposing the armor stream writes the trailer. It runs even on failure,
                        // and must happen before the buffer is read below.
                        aarmouroutStream.Dispose();
                    }
                    // The buffer is read only after the armor stream has been closed, so the
                    // returned text includes the trailer.
                    return PgpConversionHelper.MemoryStreamToString(outStream);
                }
            }
        }
    }
}
