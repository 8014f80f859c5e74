using System;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using System.IO;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// PGP library.
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Signs and encrypts given string (ASCII armored).
        /// </summary>
        /// <param name="inputString">the string to be encrypted and signed; the string is UTF-8 encoded</param>
        /// <param name="keyStore">publickKeys collection</param>
        /// <param name="privateSigningKeyUserId">the user Id of the secret signing private key in the key store</param>
        /// <param name="privateSigningKeyPassword">password of the secret signing key</param>
        /// <param name="publicEncryptionKeyIds">the key Id of the Public encryption Keys in the keystore</param>
        /// <returns>ASCII armored (Radix-64) ecrypted (& signed) string; containing the encrypted text in Base64</returns>
        /// @since V2.2 
        public String SignAndEncryptString(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, long[] publicEncryptionKeyIds)
        {
            CheckEmptyParam(keyStore, "keyStore");

            bool asciiArmor = true;
            bool withIntegrityCheck = true;
            bool detailedDebugInfo = false;
            // The recipient keys are resolved before any stream is opened, so an unknown key id
            // fails before any work is done.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyIds);
            // The input is encoded as UTF-8, and the armored result is decoded as UTF-8 again,
            // which is valid because armor is ASCII.
            using (Stream dataIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                // The 1048576-byte value is only the starting capacity, and the stream grows past
                // it for larger output.
                using (MemoryStream cipherOut = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    // construct stream for the provided private key
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        // The literal name is fixed as "text.txt", and the local time is used as
                        // the literal date, unlike the stream overloads, which use UTC.
                        InternalSignAndEncryptStream(dataIn, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, cipherOut, DateTime.Now, asciiArmor, withIntegrityCheck, detailedDebugInfo);
                        // ToArray copies the whole buffer regardless of the current position, so
                        // the stream does not need to be rewound.
                        return BaseLib.UTF8GetString(cipherOut.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// <para>Signs and encrypts given string (ASCII armored).</para>
        /// </summary>
        /// <param name="inputString">the string to be encrypted and signed; the string is UTF-8 encoded</param>
        /// <param name="keyStore">publickKeys collection (keyring)</param>
        /// <param name="privateSigningKeyId">Id of the secret private key in the provided key store</param>
        /// <param name="privateSigningKeyPassword">password of the secret private key (we use the collection of public and private keys as one Key store)</param>
        /// <param name="publicEncryptionKeyId">Id of the public encryption key inside the provied key store (keyring)</param>
        /// <returns>ASCII armored (Radix-64) ecrypted & signed string; containing the encrypted text in Base64</returns>
        /// @since V2.0, backward compatible 2.2.1
        public String SignAndEncryptString(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            CheckEmptyParam(keyStore, "keyStore");

            bool asciiArmor = true;
            bool withIntegrityCheck = true;
            bool detailedDebugInfo = false;
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);
            using (Stream dataIn = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream cipherOut = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    // construct stream for the provided private key
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
                    {
                        // An empty string is passed for the fifth argument, as in every overload
                        // here.
                        InternalSignAndEncryptStream(dataIn, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, cipherOut, DateTime.Now, asciiArmor, withIntegrityCheck, detailedDebugInfo);
                        return BaseLib.UTF8GetString(cipherOut);
                    }
                }
            }
        }

        /// <summary>
        /// <para>Version 3 signature and encryption. </para>
        /// <para>Signs and encrypts given string (ASCII armored).</para>
        /// <para>In order to use this function, you need to have integrity check before decryption.</para>
        /// </summary>
        /// <param name="inputString">the string to be encrypted and signed (UTF-8 encoded)</param>
        /// <param name="keyStore">publickKeys collection</param>
        /// <param name="privateSigningKeyUserId">the user Id of the secret signing private key in the key store</param>
        /// <param name="privateSigningKeyPassword">password of the secret key</param>
        /// <param name="publicEncryptionKeyUserId">the user Id of the Public encryption Key from the key store</param>
        /// <returns>ASCII armored (Radix-64) ecrypted (& signed) string; containing the encrypted text in Base64</returns>
        /// @since V2.2
        public String SignAndEncryptStringV3(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, String publicEncryptionKeyUserId)
        {
            CheckEmptyParam(keyStore, "keyStore");

            // The recipients are looked up by user id. The V3 variant always armors the output.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserId);
            bool asciiArmor = true;
            using (Stream dataIn = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream cipherOut = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    // construct stream for the provided private key
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        // The V3 path takes no integrity-check flag, so the output carries no MDC.
                        InternalSignAndEncryptStreamV3(dataIn, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, cipherOut, DateTime.Now, asciiArmor);
                        return BaseLib.UTF8GetString(cipherOut);
                    }
                }
            }
        }

        /// <summary>
        /// <para>Version 3 signature and encryption. </para>
        /// <para>Signs and encrypts given string (ASCII armored).</para>
        /// <para>In order to use this function, you need to have integrity check before decryption.</para>
        /// </summary>
        /// <param name="inputString">the string to be encrypted and signed; the string is UTF-8 encoded</param>
        /// <param name="keyStore">publickKeys collection (keyring)</param>
        /// <param name="privateSigningKeyId">Id of the secret private key in the provided key store</param>
        /// <param name="privateSigningKeyPassword">password of the secret private key (we use the collection of public and private keys as one Key store)</param>
        /// <param name="publicEncryptionKeyId">Id of the public encryption key inside the provied key store (keyring)</param>
        /// <returns>ASCII armored (Radix-64) ecrypted & signed string; containing the encrypted text in Base64</returns>
        /// @since V2.2
        public String SignAndEncryptStringV3(String inputString, KeyStore keyStore, long privateSigningKeyId, String privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            CheckEmptyParam(keyStore, "keyStore");

            bool asciiArmor = true;

            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

            using (Stream dataIn = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream cipherOut = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    // construct stream for the provided private key
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
                    {
                        InternalSignAndEncryptStreamV3(dataIn, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, cipherOut, DateTime.Now, asciiArmor);
                        return BaseLib.UTF8GetString(cipherOut);
                    }
                }
            }
        }


        /// <summary>
        /// <para>To be used with User ID.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="privateKeyStream">"secret" signing key</param>
        /// <param name="privateKeyPassword">password for "secret" signing key</param>
        /// <param name="publicKeyStream">public encrypt key</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">
        /// <para>whether to use Integrity check</para></param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStream(System.IO.Stream dataStream, String internalFileNameLabel, System.IO.Stream privateKeyStream, String privateKeyPassword, System.IO.Stream publicKeyStream, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            // The single public key stream is wrapped in a one-element array so that the
            // multi-recipient path can be shared. Stream overloads stamp the data with UTC time.
            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[1] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// <para>To be used with User ID.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="privateKeyStream">"secret" signing key</param>
        /// <param name="privateKeyPassword">password for "secret" signing key</param>
        /// <param name="publicKeyStream">public encrypt key</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">whether to use Integrity check</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1 
        public void SignAndEncryptStream(System.IO.Stream dataStream, System.IO.Stream privateKeyStream, String privateKeyPassword, System.IO.Stream publicKeyStream, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            // defaultFileNameLabel is used as the internal name when the caller gives none.
            InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[1] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// <para>To be used with User ID.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="privateKeyStream">"secret" signing key</param>
        /// <param name="privateKeyPassword">password for "secret" signing key</param>
        /// <param name="publicKeyStreams">array of public keys</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        ///<param name="withIntegrityCheck">whether to use Integrity check</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStream(System.IO.Stream dataStream, String internalFileNameLabel, System.IO.Stream privateKeyStream, String privateKeyPassword, System.IO.Stream[] publicKeyStreams, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            // The array reference is checked, but its elements are not checked here.
            CheckEmptyParam(publicKeyStreams, "publicKeyStreams");

            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// <para>Uses key store to store our keys.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys if provided in parameters)</param>
        /// <param name="signingPrivateKeyUserId">Private Key userId is required</param>
        /// <param name="signingPrivateKeyPassword">password for "Private Key"</param>
        ///<param name="encryptionPublicKeyUserIds">list with comma separated public key userIds</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">whether to use Integrity check</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStream(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, String encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // The key store and the data are validated before the private ring stream is built
            // from the key store.
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            Stream privateKey = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            // The comma-separated user id list is resolved into key objects before encryption
            // starts.
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeyUserIds);
            bool detailedDebugInfo = false;

            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, detailedDebugInfo);
        }

        /// <summary>
        /// <para>Uses key store to store our keys.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys if provided in parameters)</param>
        /// <param name="signingPrivateKeyUserId">Private Key userId is required</param>
        /// <param name="signingPrivateKeyPassword">password for "Private Key"</param>
        ///<param name="encryptionPublicKeysUserIds">array for public keys userIds</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">whether to use Integrity check</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStream(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, String[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            Stream privateKey = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);
            bool detailedDebugInfo = false;

            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, detailedDebugInfo);
        }

        /// <summary>
        /// <para>Uses key store to store our keys.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys if provided in parameters)</param>
        ///<param name="privateSigningKeyId">key id for the private signing key (we use the same keyCollection for both)</param>
        ///<param name="privateKeyPassword">password for "Private Key"</param>
        /// <param name="publicEncryptionKeyId">key Id for the public encryption key from the key collection</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">whether to use Integrity check</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStream(System.IO.Stream dataStream, String internalFileNameLabel, KeyStore keyStore, Int64 privateSigningKeyId, String privateKeyPassword, Int64 publicEncryptionKeyId, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);
            bool detailedDebugInfo = false;
            // The private ring stream is disposed once signing and encryption have finished.
            using (System.IO.Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, detailedDebugInfo);
            }
        }

        /// <summary>
        /// <para>Uses key store to store our keys, with the default internal file name label.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys)</param>
        /// <param name="privateSigningKeyId">key id for the private signing key</param>
        /// <param name="privateKeyPassword">password for "Private Key"</param>
        /// <param name="publicEncryptionKeyId">key Id for the public encryption key from the key collection</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">whether to use Integrity check</param>
        public void SignAndEncryptStream(System.IO.Stream dataStream, KeyStore keyStore, Int64 privateSigningKeyId, String privateKeyPassword, Int64 publicEncryptionKeyId, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);
            bool detailedDebugInfo = false;
            using (System.IO.Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
            {
                InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, detailedDebugInfo);
            }
        }

        /// <summary>
        /// <para>Second category method when signature and encryption is done as three blocks, instead of all being included in one block. </para>
        /// <para>To be used with User ID.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (keyRing)</param>
        ///<param name="signingKeyId">signing key Id from the private ring(which we also hold in the keyRing)</param>
        ///<param name="signingKeyPassword">password for "Private Key"</param>
        ///<param name="encryptionKeysIds">the key Ids of the public encryption keys from the keyRing</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <param name="withIntegrityCheck">whether to use Integrity check</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStream(System.IO.Stream dataStream, String internalFileNameLabel, KeyStore keyStore, Int64 signingKeyId, String signingKeyPassword, Int64[] encryptionKeysIds, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            Stream privateKey = createPrivateRingStream(keyStore, signingKeyId);
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);
            bool detailedDebugInfo = false;

            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKey, signingKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, detailedDebugInfo);
        }

        /// <summary>
        /// <para>Version 3 signature and encryption. For ease of use with 3rd party softwares that do not support the 
        /// MDC method. Includes Version and Compression packages in the signature, has an UNKNOWN data type and File Name is empty.</para>
        /// <para>This function does not provide integrity check during the decryption.</para>
        /// <para>To be used with User ID</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="privateKeyStream">"secret" signing key</param>
        /// <param name="privateKeyPassword">password for "secret" signing key</param>
        /// <param name="publicKeyStream">public encrypt key index ([0] or [1] or [2] etc.)</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, Stream privateKeyStream, String privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(dataStream, "dataStream");

            // The V3 form writes signature, compression and literal blocks without an integrity
            // packet, for readers that lack MDC support.
            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[1] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// <para>Uses key store to store our keys.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys if provided in parameters)</param>
        /// <param name="signingPrivateKeyUserId">Private Key userId is required</param>
        /// <param name="signingPrivateKeyPassword">password for "Private Key"</param>
        ///<param name="encryptionPublicKeyUserIds">list with comma separated public key userIds</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, String encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");

            Stream privateKey = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeyUserIds);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// <para>Uses key store to store our keys.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys if provided in parameters)</param>
        /// <param name="signingPrivateKeyUserId">Private Key userId is required</param>
        /// <param name="signingPrivateKeyPassword">password for "Private Key"</param>
        ///<param name="encryptionPublicKeysUserIds">array for public keys userIds</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, String[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");

            Stream privateKey = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKey, signingPrivateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// <para>Version 3 signature and encryption using key Ids from the key store.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (used with both encryption & signing keys)</param>
        /// <param name="privateSigningKeyId">key id for the private signing key</param>
        /// <param name="privateKeyPassword">password for "Private Key"</param>
        /// <param name="publicEncryptionKeyId">key Id for the public encryption key from the key collection</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, Int64 privateSigningKeyId, String privateKeyPassword, Int64 publicEncryptionKeyId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId);
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// <para>Second category method when signature and encryption is done as three blocks, instead of all being included in one block.</para>
        /// </summary>
        /// <param name="dataStream">input data which will be signed and encrypted</param>
        /// <param name="internalFileNameLabel">used only when PGP_BINARY_DOCUMENT flag is used</param>
        /// <param name="keyStore">pulicKeys collection (keyRing)</param>
        ///<param name="signingKeyId">signing key Id from the private ring(which we also hold in the keyRing)</param>
        ///<param name="signingKeyPassword">password for "Private Key"</param>
        ///<param name="encryptionKeysIds">the key Ids of the public encryption keys from the keyRing</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">whether to use ASCII armor</param>
        /// <exception cref="PGPException"></exception>
        /// <exception cref="PGPLibException"></exception>
        /// @since V2.1
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, Int64 signingKeyId, string signingKeyPassword, Int64[] encryptionKeysIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");

            Stream privateKey = createPrivateRingStream(keyStore, signingKeyId);
            PgpPublicKey[] encryptionsString = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKey, signingKeyPassword, string.Empty, encryptionsString, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// <para>For ease of use with 3rd party softwares that do not support the MDC method. Includes Version and Compression packages
        /// in the signature, has an UNKNOWN data type and File Name is empty. The MDC method maintains 
        /// integrity check data through the decryption, which can be skipped by other parties using it on a
        /// GNUPG/PGP with no MDC support, resulting in the error: <i>message was not integrity protected</i>.
        /// This method solves the problem with integrity check because no inegrity hash is generated by our software.</para>
        /// </summary> 
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="privateKeyStream">key to sign data</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream with signature</param>
        /// <param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since vFtv-1.0
        public void SignStreamV3(Stream dataStream, String internalFileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outStream, "outStream");

            // A MemoryStream that has already been written is rewound, so that signing starts from
            // the first byte.
            RewindMemoryStream(dataStream);

            // A null or empty name is replaced by CONSOLE, so the literal packet always carries a
            // file name.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = CONSOLE;
            }

            Stream outStreamTemp = null;
            // When armor is on, outStream is rebound to the armored wrapper, and every later write
            // goes through it. outStreamTemp keeps the caller's stream, which is not closed here.
            if (asciiArmor)
            {
                outStreamTemp = outStream;
                outStream = new ArmoredOutputStream(outStreamTemp);
                SetAsciiVersionHeader(outStream);
            }

            // Reading the secret key and extracting the private key both need the password, and a
            // wrong password makes the extraction fail.
            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(hash.ToString()));

            // The signature type is BinaryDocument, so the hash covers the exact input bytes with
            // no line-ending canonicalisation.
            sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                Debug("Signing with User Id {0}", userId);
                spGen.SetSignerUserId(false, userId);

                // Each call replaces the hashed subpackets set by the previous pass, so only the
                // signer user id from the last enumerated user id is kept in the signature.
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            // The compression is taken from the signing key's own preferences, not from any
            // recipient.
            CompressionAlgorithmTag preferedCompression = PreferredCompression(secretKey.PublicKey);

            PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(preferedCompression);
            BcpgOutputStream bOut = null;
            // With Uncompressed there is no compressed packet, so packets go straight to
            // outStream. cGen stays unopened, and closing it later writes nothing.
            if (preferedCompression.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                Debug("No compression used");
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                Debug("Compression used is {0}", preferedCompression.ToString());
                bOut = new BcpgOutputStream(cGen.Open(outStream));
            }

            using (MemoryStream memStream = new MemoryStream())
            {
                int ch;
                // The input is read one byte at a time so that each byte goes into both the
                // signature hash and the buffered copy in the same order. On an empty stream, an
                // empty literal packet is signed.
                while ((ch = dataStream.ReadByte()) >= 0)
                {
                    memStream.WriteByte((Byte)ch);
                    sGen.Update((byte)ch);
                }
                // In this V3 layout the complete signature packet is written before the literal
                // data, so the whole input must be hashed first; that is why the bytes are copied
                // into memStream while sGen is updated.
                sGen.Generate().Encode(bOut);

                PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();

                // The 1048576-byte buffer makes the literal packet use partial-length chunks of up
                // to 1 MiB, so the total length does not have to be known in advance.
                using (Stream lOut = lGen.Open(bOut, GetContentType(), internalFileName, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                {
                    BaseLib.WriteLiteralData(lOut, memStream);
                }

                cGen.Close();

                // Closing the armored stream writes the armor footer. This must happen after
                // cGen.Close so that all packet bytes are inside the armor.
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outStream);
                }
            }
        }

        /// <summary>
        /// <para>Compatibility Version 3 method using KeyStore.</para>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// For ease of use with 3rd party softwares that do not support the MDC method. Includes Version and Compression packages
        /// in the signature, has an UNKNOWN data type and File Name is empty. The MDC method maintains 
        /// integrity check data through the decryption, which can be skipped by other parties using it on a
        /// GNUPG/PGP with no MDC support, resulting in the error: <i>message was not integrity protected</i>.
        /// This method solves the problem with integrity check because no inegrity hash is generated by our software.</para>
        /// </summary>    
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="keyStore">key to sign data</param>
        /// <param name="privateKeyUserId">the user Id of the secret key in the keyStore</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream with signature</param>
        /// <param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since V2.0
        public void SignStreamV3(Stream dataStream, String internalFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outStream, "outStream");
            // This delegates to the stream overload, which performs the null checks and the rewind
            // again.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// <para>Compatibility Version 3 method using KeyStore.</para>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// For ease of use with 3rd party softwares that do not support the MDC method. Includes Version and Compression packages
        /// in the signature, has an UNKNOWN data type and File Name is empty. The MDC method maintains 
        /// integrity check data through the decryption, which can be skipped by other parties using it on a
        /// GNUPG/PGP with no MDC support, resulting in the error: <i>message was not integrity protected</i>.
        /// This method solves the problem with integrity check because no inegrity hash is generated by our software.</para>
        /// </summary>    
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="keyStore">key to sign data</param>
        ///<param name="privateKeyId">id of the secret private key in the KeyStore used for signing</param>     
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream with signature</param>
        ///<param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since V2.0
        public void SignStreamV3(Stream dataStream, String internalFileName, KeyStore keyStore, Int64 privateKeyId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outStream, "outStream");
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// </summary> 
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="privateKeyFile">private sign key file path or ASCII string</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream holding the output data</param>
        /// <param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since vFtv-1.0
        public void SignStream(Stream dataStream, String internalFileName, String privateKeyFile, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The argument may be a path or an armored key string. The opened stream is disposed
            // after signing.
            using (Stream inStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                SignStream(dataStream, internalFileName, inStream, privateKeyPassword, outStream, asciiArmor);
            }
        }

        /// <summary>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// </summary> 
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="privateKeyStream">key to sign data</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream holding the output data</param>
        /// <param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since vFtv-1.0
        public void SignStream(Stream dataStream, String internalFileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outStream, "outStream");

            // A MemoryStream that has just been written is rewound, so that the whole content is
            // signed.
            RewindMemoryStream(dataStream);

            // A null or empty internal name falls back to CONSOLE.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = CONSOLE;
            }

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            Stream outStreamTemp = null;
            // From here on outStream refers to the armored wrapper, not the caller's stream.
            if (asciiArmor)
            {
                Debug("Output is ASCII armored");
                outStreamTemp = outStream;
                outStream = new ArmoredOutputStream(outStreamTemp);
                SetAsciiVersionHeader(outStream);
            }

            Debug("Signature with hash algorithm {0}", hash.ToString());

            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(hash.ToString()));

            // BinaryDocument signs the raw bytes, even when the literal data is given a text
            // content type.
            sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                Debug("Signing for user Id {0}", userId);
                spGen.SetSignerUserId(false, userId);

                // Each pass replaces the previous hashed subpackets, so the signer user id comes
                // from the last user id of the key.
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            // The compression algorithm comes from the signer's public key preferences.
            CompressionAlgorithmTag preferedCompression = PreferredCompression(secretKey.PublicKey);

            PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(preferedCompression);
            BcpgOutputStream bOut = null;
            // With Uncompressed, packets go straight to the output and cGen is never opened.
            // Otherwise every packet is nested inside one compressed packet.
            if (preferedCompression.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                Debug("No Compression");
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                Debug("Compression algorithm is {0}", preferedCompression.ToString());
                bOut = new BcpgOutputStream(cGen.Open(outStream));
            }

            using (bOut)
            {
                // The one-pass header has to come before the literal data so a reader can hash the
                // content while it streams. The final signature packet then follows at line 713,
                // after lOut is closed.
                sGen.GenerateOnePassVersion(false).Encode(bOut);
                PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();

                // Partial-length encoding with a 1 MiB buffer lets data of unknown length be
                // streamed.
                using (Stream lOut = lGen.Open(bOut, GetContentType(), internalFileName, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                {
                    int ch;
                    byte[] buffer = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                    // Each chunk is written to the literal packet and also hashed, so the
                    // signature covers exactly the bytes stored.
                    while ((ch = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lOut.Write(buffer, 0, ch);
                        sGen.Update(buffer, 0, ch);
                    }
                }
                // This must come after the literal stream is disposed, because the signature
                // closes the one-pass sequence and has to follow the completed literal packet.
                sGen.Generate().Encode(bOut);
                // cGen is closed after the signature so that the compressed packet contains both
                // the one-pass header and the signature. When no compression is used, cGen was
                // never opened.
                cGen.Close();
            }

            // The armor is closed last, after the compressed and literal packets are complete.
            if (asciiArmor)
            {
                BaseLib.CloseAsciiStream(outStream);
            }
        }

        /// <summary>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// </summary> 
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="keyStore">key to sign data</param>
        /// <param name="privateKeyUserId">user ID of the secret key in the keyStore</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream holding the output data</param>
        /// <param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since vFtv-1.5
        public void SignStream(Stream dataStream, String internalFileName, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outStream, "outStream");
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// <para>Uses ONLY the Signature part of library - standard OpenPGP signature.</para>
        /// </summary> 
        /// <param name="dataStream">data to be signed</param>
        /// <param name="internalFileName">name of the file inside PGP signature packet</param>
        /// <param name="keyStore">key to sign data</param>
        /// <param name="privateKeyId">id of the secret key in the keyStore</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <param name="outStream">stream holding the output data</param>
        /// <param name="asciiArmor">whether the output should be ASCII armored</param>
        /// @since vFtv-1.5
        public void SignStream(Stream dataStream, String internalFileName, KeyStore keyStore, Int64 privateKeyId, String privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(outStream, "outStream");
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// <para>Produces ASCII armored output.</para>
        /// </summary>
        /// <param name="stringToSign">the string to sign</param>
        /// <param name="privateKeyStream">Stream holding the private key used to sign the string</param>
        /// <param name="privateKeyPassword">password for the private key</param>
        /// <returns>Signed String</returns>
        public String SignString(String stringToSign, Stream privateKeyStream, String privateKeyPassword)
        {

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(hash.ToString()));

            // BinaryDocument hashes the UTF-8 bytes as they are, even though the literal packet is
            // marked as Text.
            sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                Debug("Signing with User Id {0}", userId);
                spGen.SetSignerUserId(false, userId);

                // Each pass overwrites the hashed subpackets, so the last user id of the key
                // becomes the signer user id.
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            CompressionAlgorithmTag preferedCompression = PreferredCompression(secretKey.PublicKey);

            PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(preferedCompression);

            using (MemoryStream outStream = new MemoryStream())
            {
                // Disposing armoredOutputStream at the end of this block finishes the armor before
                // outStream is read.
                using (ArmoredOutputStream armoredOutputStream = new ArmoredOutputStream(outStream))
                {
                    SetAsciiVersionHeader(armoredOutputStream);

                    BcpgOutputStream bOut = null;
                    // This works like the stream overloads, except that the target here is the
                    // armored wrapper, not the raw memory stream.
                    if (preferedCompression.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        Debug("No compression used");
                        bOut = new BcpgOutputStream(armoredOutputStream);
                    }
                    else
                    {
                        Debug("Compression used is {0}", preferedCompression.ToString());
                        bOut = new BcpgOutputStream(cGen.Open(armoredOutputStream));
                    }

                    sGen.GenerateOnePassVersion(false).Encode(bOut);
                    PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();

                    // The string is signed as UTF-8 bytes, and the reader must decode it the same
                    // way.
                    byte[] stringBytes = Encoding.UTF8.GetBytes(stringToSign);
                    // Here the length is known ahead of time, so a definite-length literal packet
                    // is used. The file name "text.txt" and the local time are fixed for string
                    // input.
                    using (Stream lOut = lGen.Open(bOut, PgpLiteralData.Text, "text.txt", stringBytes.Length, DateTime.Now))
                    using (Stream strIn = new MemoryStream(stringBytes))
                    {
                        int ch;
                        byte[] bufferLib = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                        while ((ch = strIn.Read(bufferLib, 0, bufferLib.Length)) > 0)
                        {
                            lOut.Write(bufferLib, 0, ch);
                            sGen.Update(bufferLib, 0, ch);
                        }
                    }
                    // The signature packet is encoded only after the using block has closed lOut
                    // and strIn, so that it follows the whole literal packet.
                    sGen.Generate().Encode(bOut);
                    // lGen and cGen are closed before armoredOutputStream is disposed, so that the
                    // armor footer is written after all packet data.
                    lGen.Close();
                    cGen.Close();
                }
                // The armored text is read only after the inner using block has disposed the
                // armored stream, which writes the armor tail. Reading it earlier would give
                // incomplete output.
                return BaseLib.AsciiGetString(outStream);
            }
        }
    }
}
