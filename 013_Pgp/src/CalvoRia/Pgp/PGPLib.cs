using System;
using System.IO;
using System.Security;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Utilities;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Contains the main logic for encryption and decryption of files and streams using PGP
    /// </summary>
    public partial class PGPLib
    {     
        #region Fields
        public const string CONSOLE = "_CONSOLE";
        private HashAlgorithm hashAlgorithm;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates new PGPLib instance, ready to encrypt/decrypt and sign/verify streams and files
        /// </summary>
        public PGPLib()
        {
            // ResetState has an empty body, so this call has no effect on the instance.
            ResetState();
            // The instance built here is discarded. Only the static version string read on the
            // next line is kept, as the default value of the armor Version header.
            new ArmoredOutputStream(new MemoryStream());
            versionHeaderValue = ArmoredOutputStream.version;
        }
        #endregion

        #region Assembly dependency
        static bool initialized = false;
        static int [] hashTagPreferences = { 19, 18, 17, 16 };
        #endregion


        #region Events & Logging
        private EventHandler<LogEventArgs> logHandler;

        public event EventHandler<LogEventArgs> LogMessageEvent
        {
            add { logHandler += value; }
            remove { logHandler -= value; }
        }

        static void ResetState() 
        {
        }
        #endregion

        #region Settings
        private ContentDataType contentDataType;
        public string AsciiVersionHeader 
        {
            get 
            {
                // The getter adds the "Version: " prefix, but the setter stores the value as
                // given. Setting "1.0" therefore reads back as "Version: 1.0", and reading and
                // then writing the property back doubles the prefix.
                return "Version: " + versionHeaderValue;
            }
            set 
            {
                this.versionHeaderValue = value;
            }
        }
        private string versionHeaderValue;

        internal void ApplyArmorHeader(Stream armoredOutputStream) 
        {
            // Binary output has no header block, so a non-armored stream is silently skipped.
            if (armoredOutputStream is ArmoredOutputStream)
            {
                ArmoredOutputStream stream = (ArmoredOutputStream)armoredOutputStream;
                // Only armored output gets the header; any other stream is left untouched. The raw
                // stored value is used here, without the "Version: " prefix the getter adds.
                stream.SetHeader("Version", this.versionHeaderValue);
            }
        }

        /// <summary>
        /// Contains the PGP Content/Data/Inner Type.
        /// </summary>
        /// <remarks>
	    /// PGP stores the type of content of the encrypted file in the ContentType field.
        /// It is customary to set the content type to ".txt" for human (or any type of text) readable content
        /// and ".bin" for binary files. This customary setting does not however affect the encryption/decryption
        /// in any way.
        /// </remarks>
        /// <example>Setting the type of the input file as binary
	    /// <code>
	    /// PGPLib pgpLib = new PGPLib();
	    /// pgpLib.ContentType = ContentDataType.BINARY;
	    /// pgpLib.EncryptFile("bird.bmp", null, "bird.bmp.pgp", "publicKey.pkr");
	    /// </code>
        /// </example>
        public ContentDataType ContentType
        {
            get { return this.contentDataType; }
            set { this.contentDataType = value; }
        }
        /// <summary>
        /// Contains the algorithm that will be used for <i>hashing</i> the content on encrypting and signing 
        /// (validate function is automatic).
        /// </summary>
        /// <example>
        /// Setting the SHA512 as a hashing algorithm
	    /// <code>
	    /// PGPLib pgpLib = new PGPLib();
	    /// pgpLib.Hash = HashAlgorithm.SHA512;
	    /// pgpLib.EncryptFile("bird.bmp", "c:/mykey.ssc", "bird.bmp.pgp", "publicKey.pkr");
	    /// </code>
        /// </example>
        public HashAlgorithm Hash
        {
            get { return this.hashAlgorithm; }
            set { this.hashAlgorithm = value; }
        }
        /// <summary>
        /// Contains the compression algorithm that will be used in the encryption process
        /// </summary>
        private CompressionAlgorithm compressionAlgorithm = CompressionAlgorithm.ZIP;
        public CompressionAlgorithm Compression
        {
            get { return this.compressionAlgorithm; }
            set { this.compressionAlgorithm = value; }
        }
        /// <summary>
        /// Contains the cypher algorithm that will be used in the encryption process
        /// </summary>
        private CypherAlgorithm cypherAlgorithm = CypherAlgorithm.CAST5;
        public CypherAlgorithm Cypher
        {
            get { return this.cypherAlgorithm; }
            set { this.cypherAlgorithm = value; }
        }

        /// <summary>
        /// Both key-acceptance flags default to false, so expired and revoked keys are refused
        /// unless a caller opts in.
        /// </summary>
        private bool expiredKeysEnabled;
        /// <summary>	
        /// Force use of expired keys in operations (e.g. encryption and verify)
        /// </summary>
        public bool UseExpiredKeys 
        {
            get { return expiredKeysEnabled; }
            set { this.expiredKeysEnabled = value; }
        }

        private bool revokedKeysEnabled;
        /// <summary>	
        /// Force use of revoked keys in operations (e.g. encryption and verify)
        /// </summary>
        public bool UseRevokedKeys
        {
            get { return revokedKeysEnabled; }
            set { this.revokedKeysEnabled = value; }
        }
        #endregion

        #region Encryption
        #region ClearSign file

        /// <summary>
        /// Signs a file with the private key in the privateKeyFile, using the given hashing algorithm.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFile">the file that is to be signed.</param>
        /// <param name="privateKeyFile">the key that is used for signing</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong> that is located inside <em>privateKeyFile</em></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing</param>
        /// <param name="outputFile">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            // All three FileInfo arguments are checked before any file is opened, so a null
            // argument never leaves a created output file behind.
            if (privateKeyFile == null)
                throw new ArgumentNullException("Private key file cannot be NULL");

            if (inputFile == null)
                throw new ArgumentNullException("The data file cannot be NULL");

            if (outputFile == null)
                throw new ArgumentNullException("The output file cannot be NULL");

            // The enum is converted to its name so the string overload can parse it
            // case-insensitively.
            ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Signs a file with the private key in the privateKeyFile, using the given hashing algorithm.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFile">the file that is to be signed.</param>
        /// <param name="privateKeyFile">the key that is used for signing</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong> that is located inside <em>privateKeyFile</em></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing</param>
        /// <param name="outputFile">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFile(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            ClearSignFile(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Signs a file with the private key in the privateKeyFile.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFileName">the file that is to be signed</param>
        /// <param name="privateKeyFileName">the key that is used for signing</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong> that is located inside <em>privateKeyFileName</em></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc, the value is case-insensitive</param>
        /// <param name="outputFileName">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFile(string inputFileName, string privateKeyFileName, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            try
            {
                // The inputs are opened before the output is created. A bad input path fails
                // before the output file is created; the catch still attempts the delete, which is
                // harmless for a missing file.
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                using (Stream privateKeyFileStream = File.OpenRead(privateKeyFileName))
                using (Stream signedFileStream = File.Create(outputFileName))
                {
                    // If ParseHashAlgorithm yields a negative tag, signing falls back to SHA-256.
                    HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm);
                    if (hashAlgorithm < 0)
                        hashAlgorithm = HashAlgorithmTag.Sha256; // default value

                    ClearSignedVerifier signer = new ClearSignedVerifier();

                    // The password is used twice: once to read the secret key here, and again by
                    // the signer to extract the private key.
                    PgpSecretKey privateKey = ReadSecretKey(privateKeyFileStream, privateKeyPassword);
                    signer.ClearSignStream(inputFileStream, privateKey, privateKeyPassword, hashAlgorithm, signedFileStream);                  
                }
            }
            catch (Exception e)
            {
                // The streams are already disposed when control reaches here, so the partial
                // output file can be deleted. The exception is then passed on to the caller.
                File.Delete(outputFileName);
                throw e;
            }
        }

        /// <summary>
        /// Signs a file with the private key in the keystore.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFileName">the file that is to be signed</param>
        /// <param name="keyStore">Key Store that will be used for the for the private key</param>
        /// <param name="privateKeyUserId">The ID of the private key in the keystore</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing</param>
        /// <param name="outputFileName">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            try
            {
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                using (Stream privateKeyFileStream = GetSecretKeyStream(keyStore, privateKeyUserId))
                using (Stream signedFileStream = File.Create(outputFileName))
                {
                    // The enum value is turned into its name and parsed, so the enum names must
                    // match what ParseHashAlgorithm accepts. A negative result falls back to
                    // SHA-256.
                    HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                    if (hashAlgorithm < 0)
                        hashAlgorithm = HashAlgorithmTag.Sha256; // default value
                    ClearSignedVerifier signer = new ClearSignedVerifier();

                    PgpSecretKey privateKey = ReadSecretKey(privateKeyFileStream, privateKeyPassword);
                    signer.ClearSignStream(inputFileStream, privateKey, privateKeyPassword, hashAlgorithm, signedFileStream);
                }
            }
            catch (Exception e)
            {
                // The output file is removed on any failure, including a wrong password or a key
                // missing from the store, so no half-signed file is left behind.
                File.Delete(outputFileName);
                throw e;
            }
        }
        /// <summary>
        /// Signs a file with the private key in the keystore.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFileName">the file that is to be signed</param>
        /// <param name="keyStore">Key Store that will be used for the for the private key</param>
        /// <param name="privateKeyId">The ID of the private key in the keystore</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing</param>
        /// <param name="outputFileName">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            try
            {
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                using (Stream privateKeyFileStream = GetSecretKeyStream(keyStore, privateKeyId))
                using (Stream signedFileStream = File.Create(outputFileName))
                {
                    HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                    if (hashAlgorithm < 0)
                        hashAlgorithm = HashAlgorithmTag.Sha256; // default value
                    ClearSignedVerifier signer = new ClearSignedVerifier();

                    PgpSecretKey privateKey = ReadSecretKey(privateKeyFileStream, privateKeyPassword);
                    signer.ClearSignStream(inputFileStream, privateKey, privateKeyPassword, hashAlgorithm, signedFileStream);
                }
            }
            catch (Exception e)
            {
                // The output file is removed on any failure, and the original exception is passed
                // on to the caller.
                File.Delete(outputFileName);
                throw e;
            }
        }
        #endregion

        #region ClearSign V3

        /// <summary>
        /// Signs a file with the private key in the privateKeyFile, using the given hashing algorithm. This method uses v3.x signature.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFile">the file that is to be signed.</param>
        /// <param name="privateKeyFile">the key that is used for signing</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong> that is located inside <em>privateKeyFile</em></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing</param>
        /// <param name="outputFile">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFileV3(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            // All three FileInfo arguments are checked before any file is opened, so a null
            // argument never leaves a created output file behind.
            if (privateKeyFile == null)
                throw new ArgumentNullException("Private key file cannot be NULL");

            if (inputFile == null)
                throw new ArgumentNullException("The data file cannot be NULL");

            if (outputFile == null)
                throw new ArgumentNullException("The output file cannot be NULL");

            ClearSignFileV3(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Signs a file with the private key in the privateKeyFile.  This method uses v3.x signature.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFile">the file that is to be signed.</param>
        /// <param name="privateKeyFile">the key that is used for signing</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong> that is located inside <em>privateKeyFile</em></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing</param>
        /// <param name="outputFile">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFileV3(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            ClearSignFileV3(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }

        /// <summary>
        /// Signs a file with the private key in the privateKeyFile.  This method uses v3.x signature.
        /// </summary>
        /// <remarks>
	    /// The result of this operation is a clearsigned armored file containing the signed message. The original message is not modified and is left in human-readable format.
        /// </remarks>
        /// <param name="inputFileName">the file that is to be signed</param>
        /// <param name="privateKeyFileName">the key that is used for signing</param>
        /// <param name="privateKeyPassword">the password for the <strong>private key</strong> that is located inside <em>privateKeyFileName</em></param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc, the value is case-insensitive</param>
        /// <param name="outputFileName">the name of the signed output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyPasswordException">if <i>privateKeyPassword</i> is incorrect</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.PGPInputOutputException">if any problems occur in the stream processing</exception>
        public void ClearSignFileV3(string inputFileName, string privateKeyFileName, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            try
            {
                using (Stream inputFileStream = File.OpenRead(inputFileName))
                using (Stream privateKeyFileStream = File.OpenRead(privateKeyFileName))
                using (Stream signedFileStream = File.Create(outputFileName))
                {
                    HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm);
                    if (hashAlgorithm < 0)
                        hashAlgorithm = HashAlgorithmTag.Sha256; // default value

                    ClearSignedVerifier signer = new ClearSignedVerifier();

                    PgpSecretKey privateKey = ReadSecretKey(privateKeyFileStream, privateKeyPassword);
                    // This overload produces a v3 signature. Everything else matches the non-V3
                    // file overload, including the SHA-256 fallback.
                    signer.ClearSignStreamV3(inputFileStream, privateKey, privateKeyPassword, hashAlgorithm, signedFileStream);
                }
            }
            catch (Exception e)
            {
                // The partial output is deleted once the using blocks have closed it.
                File.Delete(outputFileName);
                throw e;
            }
        }
        #endregion

        #region ClearSign Stream
        /// <summary>
        /// ClearSigns a stream with a secret key from a stream.
        /// </summary>
        /// <param name="dataStream">a plain text stream that will be signed</param>
        /// <param name="privateKeyStream">a stream, containing the private key file</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>
        /// <param name="outputStream">a output stream in which the clearSigned data will be passed</param>
        public void ClearSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());

            if (hashAlgorithm < 0)
                hashAlgorithm = HashAlgorithmTag.Sha256; // default value

            ClearSignedVerifier signer = new ClearSignedVerifier();

            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);

            signer.ClearSignStream(dataStream, privateKey, privateKeyPassword, hashAlgorithm, outputStream);
        }

        /// <summary>
        /// ClearSigns a stream with a secret key from the provided Keystore.
        /// </summary>
        /// <param name="dataStream">a plain text stream that will be signed</param>
        /// <param name="keyStore">the Keystore containing the keys</param>
        /// <param name="privateKeyUserId">a userID for the secret key from the provided keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>
        /// <param name="outputStream">a output stream in which the clearSigned data will be passed</param>
        public void ClearSignStream(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());

            if (hashAlgorithm < 0)
                hashAlgorithm = HashAlgorithmTag.Sha256; // default value

            ClearSignedVerifier signer = new ClearSignedVerifier();

            // The key stream comes from the store, looked up by user id. The hash falls back to
            // SHA-256 when parsing yields a negative tag.
            Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyUserId);

            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);

            signer.ClearSignStream(dataStream, privateKey, privateKeyPassword, hashAlgorithm, outputStream);
        }

        /// <summary>
        /// ClearSigns a stream with a secret key from the provided Keystore.
        /// </summary>
        /// <param name="dataStream">a plain text stream that will be signed</param>
        /// <param name="keyStore">the Keystore containing the keys</param>
        /// <param name="privateKeyId">the id of the secret key from the provided keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>
        /// <param name="outputStream">a output stream in which the clearSigned data will be passed</param>
        public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());

            if (hashAlgorithm < 0)
                hashAlgorithm = HashAlgorithmTag.Sha256; // default value

            ClearSignedVerifier signer = new ClearSignedVerifier();

            // The key stream comes from the store, looked up by numeric key id.
            Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyId);

            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);

            signer.ClearSignStream(dataStream, privateKey, privateKeyPassword, hashAlgorithm, outputStream);
        }
        #endregion

        #region ClearSign Stream V3
        /// <summary>
        /// ClearSigns a stream with a secret key from a stream
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="dataStream">a plain text stream that will be signed</param>
        /// <param name="privateKeyStream">a stream, containing the private key file</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>
        /// <param name="outputStream">a output stream in which the clearSigned data will be passed</param>
        public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());

            if (hashAlgorithm < 0)
                hashAlgorithm = HashAlgorithmTag.Sha256; // default value

            ClearSignedVerifier signer = new ClearSignedVerifier();

            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);

            signer.ClearSignStreamV3(dataStream, privateKey, privateKeyPassword, hashAlgorithm, outputStream);
        }

        /// <summary>
        /// ClearSigns a stream with the private key from the provided Keystore
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="dataStream">a plain text stream that will be signed</param>
        /// <param name="keyStore">the Keystore containing the keys</param>       
        /// <param name="privateKeyUserId">a userID for the secret key from the provided keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>
        /// <param name="outputStream">a output stream in which the clearSigned data will be passed</param>
        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());

            if (hashAlgorithm < 0)
                hashAlgorithm = HashAlgorithmTag.Sha256; // default value

            ClearSignedVerifier signer = new ClearSignedVerifier();

            Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyUserId);

            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);

            signer.ClearSignStreamV3(dataStream, privateKey, privateKeyPassword, hashAlgorithm, outputStream);
        }

        /// <summary>
        /// ClearSigns a stream with the private key from the provided Keystore
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="dataStream">a plain text stream that will be signed</param>
        /// <param name="keyStore">the Keystore containing the keys</param>       
        /// <param name="privateKeyId">the id of the secret key from the provided keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>
        /// <param name="outputStream">a output stream in which the clearSigned data will be passed</param>
        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());

            if (hashAlgorithm < 0)
                hashAlgorithm = HashAlgorithmTag.Sha256; // default value

            ClearSignedVerifier signer = new ClearSignedVerifier();

            Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyId);

            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);

            signer.ClearSignStreamV3(dataStream, privateKey, privateKeyPassword, hashAlgorithm, outputStream);
        }
        #endregion

        #region ClearSign String

        /// <summary>
        /// ClearSign a string with the secret key from the key stream provided
        /// </summary>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="privateKeyStream">A keystream that contains the private key that will be used for signing</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            string result = null;
            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
            // Unlike the stream and file overloads, this method has no SHA-256 fallback. The
            // parsed tag is passed unchanged to the signer.
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
            ClearSignedVerifier cs = new ClearSignedVerifier();
	        result = cs.ClearSignString(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
  	        return result;	
        }

        /// <summary>
        /// ClearSign a string with the key from the keystore provided
        /// </summary>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="keyStore">A keystore that contains the private key that will be used for signing</param>
        /// <param name="privateKeyUserId">user id of the secret key from the keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            string result = null;

            // The key stream taken from the store is disposed once the key has been read and the
            // string has been signed.
            using (Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyUserId))
            {
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                // The parsed tag is passed unchanged, with no default applied for a negative
                // result.
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignString(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }      
            return result;
        }

        /// <summary>
        /// ClearSign a string with the key from the keystore provided
        /// </summary>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="keyStore">A keystore that contains the private key that will be used for signing</param>       
        /// <param name="privateKeyId">id from the secret key from the keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            string result = null;

            using (Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyId))
            {
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignString(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }          
            return result;
        }

        /// <summary>
        /// ClearSign a string with the private key from the file provided
        /// </summary>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="privateKeyFile">file containing the PGP private key</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            // Only the key file is checked here. A null string to sign is passed on to the signer
            // as it is.
            if (privateKeyFile == null)
                throw new ArgumentNullException("Private key file cannot be NULL");
          
            return ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
        }

        /// <summary>
        /// ClearSign a string with the private key from the file provided
        /// </summary>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="privateKeyFileName">file containing the PGP private key</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignString(string stringToSign, string privateKeyFileName, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            string result = null;
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
            {
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                // The parsed tag is passed unchanged to the signer, with no default applied.
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignString(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }           
            return result;
        }
        #endregion

        #region ClearSign String V3
        /// <summary>
        /// ClearSign a string with the private key from the file provided	  
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="privateKeyFile">file containing the PGP private key</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignStringV3(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            // The key file is opened through FileInfo directly rather than through its full name.
            // The resulting stream is disposed after signing.
            if (privateKeyFile == null)
                throw new ArgumentNullException("Private key file cannot be NULL");

            string result = null;

            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                // The parsed tag is passed unchanged to the signer, with no default applied.
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignStringV3(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }           
            return result;
        }
        
        /// <summary>
        /// ClearSign a string with the private key from the file provided	  
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="privateKeyFileName">file containing the PGP private key</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignStringV3(string stringToSign, string privateKeyFileName, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {          
            // This overload starts from an empty string rather than null. The value is always
            // overwritten on success, and an exception skips the return.
            string result = string.Empty;
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
            {
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignStringV3(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }
             
            return result;
        }

        /// <summary>
        /// ClearSign a string with the secret key from the key stream provided
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="privateKeyStream">A keystream that contains the private key that will be used for signing</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {                 
            // The caller owns privateKeyStream; this method neither closes nor rewinds it.
            PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
            HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
            ClearSignedVerifier cs = new ClearSignedVerifier();
            return cs.ClearSignStringV3(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
        }

        /// <summary>
        /// ClearSign a string with the key from the keystore provided
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="keyStore">A keystore that contains the private key that will be used for signing</param>
        /// <param name="privateKeyUserId">user id of the secret key from the keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>
        public string ClearSignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            string result = null;

            using(Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyUserId))
            {   
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignStringV3(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }
           
            return result;
        }

        /// <summary>
        /// ClearSign a string with the key from the keystore provided
        /// </summary>
        /// <remarks>
	    /// This method uses v3.x signature
        /// </remarks>
        /// <param name="stringToSign">the string that needs to be ClearSigned</param>
        /// <param name="keyStore">A keystore that contains the private key that will be used for signing</param>
        /// <param name="privateKeyId">id from the secret key from the keystore</param>
        /// <param name="privateKeyPassword">a password for the secret key</param>
        /// <param name="hashingAlgorithm">the algorithm used for hashing: MD2, MD5, etc</param>       	    
        /// <returns>a clearsigned string</returns>        
        public string ClearSignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            string result = null;

            using (Stream privateKeyStream = GetSecretKeyStream(keyStore, privateKeyId))
            {
                PgpSecretKey privateKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
                HashAlgorithmTag hashAlgorithm = ParseHashAlgorithm(hashingAlgorithm.ToString());
                ClearSignedVerifier cs = new ClearSignedVerifier();
                result = cs.ClearSignStringV3(stringToSign, privateKey, privateKeyPassword, hashAlgorithm);
            }
            

            return result;
        }
        #endregion
        #endregion

        #region Decryption
        #region Decryption & Verification streams

        /// <summary>
        /// Decrypts a stream, then verifies the stream's signature.
        /// </summary>
        /// <param name="encryptedStream">the input stream, containing the encrypted data</param>
        /// <param name="privateKeyStream">a stream, containing the private key</param>
        /// <param name="privateKeyPassword">the password for the private key</param> 
        /// <param name="senderPublicKeyStream">a stream, containing the public key of the entity that signed the data</param>
        /// <param name="outputStream">the output stream, which will contain the decrypted data</param>
        /// <returns>true - the content was successfully verified; false - the content cannot be verified</returns>
        public bool DecryptAndVerifyStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream senderPublicKeyStream, Stream outputStream)
        {
            // GetDecoderStream detects whether the input is armored text or binary. An armored
            // input comes back as ArmoredInputStream, which is tested next.
            Stream inputStream = PgpUtilities.GetDecoderStream(encryptedStream);

            // A clear-signed armored message carries no encrypted or compressed packets, so it is
            // handed to the clear-text verifier before any packet parsing. Only the sender public
            // key stream is passed; the key store argument is null.
            if (inputStream is ArmoredInputStream)
            {
                ArmoredInputStream aIn = (ArmoredInputStream)inputStream;
                if (aIn.IsClearText())
                {
                    ClearSignedVerifier cs = new ClearSignedVerifier();
                    return cs.ClearVerifyStream(aIn, null, senderPublicKeyStream, outputStream);
                }
            }

            try
            {
                PgpObjectFactory pgpFactory = new PgpObjectFactory(inputStream);
                Object message = null;
                try
                {
                    message = pgpFactory.NextPgpObject();
                }
                catch ( IOException ioe )
                {
                    // An IOException on the first packet read is taken to mean the input is not
                    // PGP data at all. It is reported as NonPGPDataException with the original
                    // exception as the inner one.
                    throw new NonPGPDataException("IOException thrown, means that the stream provided is not PGP data or can't be recognised", ioe);
                }

                // A marker packet carries no content and may come before the real message. Exactly
                // one is skipped; the next object is then examined in its place.
                if (message is PgpMarker)
                {
                    message = pgpFactory.NextPgpObject();
                }

                bool decryptFoundVerif = false;
                if (message is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList enc = (PgpEncryptedDataList)message;
                    DoDecryptAndVerifyStream(enc, true, out decryptFoundVerif, null, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);
                }
                else if (message is PgpCompressedData)
                {
                    PgpCompressedData cData = (PgpCompressedData)message;
                    DoDecryptAndVerifyStream(cData, true, out decryptFoundVerif, null, senderPublicKeyStream, outputStream);
                }
                else if (message is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                    // A bare signature list means the data was only signed, so a signature is
                    // present by definition. Whether it verifies is decided inside the call, which
                    // throws SignatureException on a mismatch.
                    decryptFoundVerif = true;
                    try
                    {
                        DoDecryptAndVerifyStream(p1, pgpFactory, null, senderPublicKeyStream, outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        // A failed signature check is reported as false rather than an exception,
                        // so callers of this method only see exceptions for unreadable or non-PGP
                        // input.
                        return false;
                    }
                }
                else if (message is PgpSignatureList)
                {
                    PgpSignatureList p1 = (PgpSignatureList)message;
                    decryptFoundVerif = true;
                    try
                    {
                        DoDecryptAndVerifyStream(p1, pgpFactory, null, senderPublicKeyStream, outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (message is PgpLiteralData) {

                    PgpLiteralData ld = (PgpLiteralData)message;
                    // Plain literal data has no signature to check. The content is still written
                    // to the output, but decryptFoundVerif stays false, so the method returns
                    // false.
                    this.DoDecryptStreamV3(ld, outputStream);
                }
                else
                {                    
                    // Any other first object, including null at end of stream, is rejected as
                    // non-PGP data.
                    throw new NonPGPDataException("Unknown Object found in PGP stream. Type:" + message);
                }
                
                // decryptFoundVerif is set by the encrypted and compressed branches through their
                // out parameter, and directly by the signature branches. A false value here means
                // no signature was found.
                if (!decryptFoundVerif)
                    return false;

                return true;                        
            }      
            catch(Org.BouncyCastle.Security.SignatureException)
            {
                return false;
            }                              
            catch (PgpException exc)
            {
                // Library PgpException types are converted to this library's exception types, so
                // callers only need to catch one family of exceptions.
                throw PgpUtilities2.BounceCastleToPGPException( exc );
            }
        }

        /// <summary>
        /// Decrypts a stream, then verifies the stream's signature.
        /// </summary>
        /// <param name="encryptedStream">the input stream, containing the encrypted data</param>
        /// <param name="keyStore">a key store that contains the private key</param>
        /// <param name="privateKeyPassword">the password for the private key</param> 
        /// <param name="outputStream">the output stream, which will contain the decrypted data</param>
        /// <returns>true - the content was successfully verified; false - the content cannot be verified</returns>
        public bool DecryptAndVerifyStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
        {
            Stream inputStream = PgpUtilities.GetDecoderStream(encryptedStream); 

            if (inputStream is ArmoredInputStream)
            {
                ArmoredInputStream aIn = (ArmoredInputStream)inputStream;
                if (aIn.IsClearText())
                {
                    ClearSignedVerifier cs = new ClearSignedVerifier();
                    // Same clear-text shortcut as the stream-key overload, but the signer's key is
                    // looked up in the key store. No separate public key stream is used.
                    return cs.ClearVerifyStream(aIn, keyStore, null, outputStream);
                }
            }

            try
            {           
                PgpObjectFactory pgpFactory = new PgpObjectFactory(inputStream);
                Object message = null;
                try
                {
                    message = pgpFactory.NextPgpObject();
                }
                catch (IOException ioe)
                {
                    throw new NonPGPDataException("IOException thrown, means that the stream provided is not PGP data or can't be recognised", ioe);
                }
                
                if (message is PgpMarker)
                {
                    message = pgpFactory.NextPgpObject();                                       
                }

                bool decryptFoundVerif = false;
                if (message is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList enc = (PgpEncryptedDataList)message;
                    DoDecryptAndVerifyStream(enc, true, out decryptFoundVerif, keyStore, null, privateKeyPassword, null, outputStream);
                }
                    
                else if (message is PgpCompressedData)
                {
                    PgpCompressedData cData = (PgpCompressedData)message;
                    DoDecryptAndVerifyStream(cData, true, out decryptFoundVerif, keyStore, null, outputStream);
                }
                else if (message is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;
                    // A signature list means the data was signed, so verification is attempted
                    // against keys from the key store.
                    decryptFoundVerif = true;
                    try
                    {
                        DoDecryptAndVerifyStream(p1, pgpFactory, keyStore, null, outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (message is PgpSignatureList)
                {
                    PgpSignatureList p1 = (PgpSignatureList)message;
                    decryptFoundVerif = true;
                    try
                    {
                        DoDecryptAndVerifyStream(p1, pgpFactory, keyStore, null, outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (message is PgpLiteralData) {

                    PgpLiteralData ld = (PgpLiteralData)message;
                    // Unsigned literal data is written out, but the method then returns false
                    // because no signature was found.
                    this.DoDecryptStreamV3(ld, outputStream);
                } 
                else
                {

                    throw new NonPGPDataException("Unknown Object found in PGP stream. Type:" + message);
                }
                
                // A false value here means the data was decrypted or extracted, but it carried no
                // signature.
                if (!decryptFoundVerif)
                                       return false;

                return true;
            }
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                return false;
            }
            catch (PgpException exc)
            {
                throw PgpUtilities2.BounceCastleToPGPException(exc);
            }          
        }
        #endregion

        #region Decryption & Verification files

        /// <summary>
        /// Decrypts the encrypted file named encryptedFileName and verifies the sender using the public key.
        /// </summary>
        /// <remarks>
	    /// If the operation fails, the output file is deleted and the exception is rethrown.
        /// </remarks>
        /// <param name="encryptedFileName">file that will be decrypted</param>
        /// <param name="privateKeyFileName">the private key file that will be used to decrypt the content</param>
        /// <param name="privateKeyPassword">password for the <b>private key</b> in <i>privateKeyFileName</i></param>
        /// <param name="publicKeyFileName">the file that contains the public key of the sender</param>
        /// <param name="outputFileName">the file that will contain the decrypted data</param>        
        /// <returns>true if the signature verification was successful and false otherwise</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">if the file provided is not PGP data</exception>
        public bool DecryptAndVerifyFile(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string publicKeyFileName, string outputFileName)
        {
            try
            {
                // The key files and the encrypted file are opened before the output is created. A
                // missing input therefore fails before any output file exists.
                using (Stream privateKeyFileStream = File.OpenRead(privateKeyFileName))
                using (Stream publicKeyFileStream = File.OpenRead(publicKeyFileName))
                using (Stream encryptedFileStream = File.OpenRead(encryptedFileName))
                using (Stream outputFileStream = File.Create(outputFileName))
                {
                    return DecryptAndVerifyStream(encryptedFileStream, privateKeyFileStream, privateKeyPassword, publicKeyFileStream, outputFileStream);
                }
            }
            catch (Exception e)
            {
                // The using blocks close every stream before this catch runs, so the partially
                // written output file is no longer held open when it is deleted. File.Delete does
                // not throw for a missing file, so this also works when the failure came before
                // the output was created.
                File.Delete(outputFileName);
                throw e;
            }
        }

        #endregion
        #endregion
    }
}
