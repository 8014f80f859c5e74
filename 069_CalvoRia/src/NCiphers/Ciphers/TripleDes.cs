using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.IO;
using NCiphers.Exceptions;
using NCiphers.Hashing;
using System;
using System.IO;

namespace NCiphers.Ciphers
{
    /// <summary>
    /// Implementation of DES 3XEDE cipher (http://en.wikipedia.org/wiki/Triple_DES).
    /// By default:
    /// - the hashing algorithm is "SHA-256"
    /// - the build in padding scheme is PKCS7
    /// - block mode is CBC
    /// - supported key sizes are 128 and 192
    /// </summary>
    public class TripleDes : BaseCipher, ICipher
    {
        /// <summary>
        /// Initalize the cipher with default values
        /// </summary>
        public TripleDes()
        {
            // These byte lengths are the ones DES-EDE accepts: 16 for a two-key key and 24 for a
            // three-key key.
            this.validKeySizes = new int[] { 16, 24 };
            // The block size comes from the engine itself, 8 bytes for DES-EDE, so BlockSize and
            // the expected IV length follow the engine rather than a literal.
            Init(this.validKeySizes, new DesEdeEngine().GetBlockSize());
            this.Padding = CipherPaddingMode.Pkcs7;
            // Mode is read again on every InitCiphers call, so a later change takes effect on the
            // next operation; encryption and decryption must run with the same mode.
            this.Mode = CipherBlockMode.CBC;
            this.PasswordHashFunction = HashAlgorithms.SHA256;
        }

        /// <summary>
        /// Initalize the cipher with custom mode and key size
        /// </summary>
        /// <param name="mode">block mode</param>
        /// <param name="keySize">key size to be used</param>
        public TripleDes(CipherBlockMode mode, int keySize)
            : this()
        {
            // The default constructor runs first, then these two fields are overwritten, so only
            // padding and the hash keep their defaults.
            this.mode = mode;
            this.currentKeySize = keySize;
        }

        #region Properties

        /// <summary>
        /// If the provided at encryption / decryption stage keys should be strictly check for minimal size
        /// if set to true and the key is below the minimal required size an exception will be thrown
        /// if set to false the size of the provided key will not be checked
        /// </summary>
        public new bool StrictKeys
        {
            // This is the same field every raw-key overload hands to InitCiphers; the password
            // overloads ignore it and always fit the key.
            get { return this.strictKeys; }
            set { this.strictKeys = value; }
        }

        /// <summary>
        /// The size of the block of cipher (read-only property)
        /// </summary>
        public int BlockSize
        {
            get { return this.blockSize; }
        }

        #endregion

        #region String encryption / decryption

        /// <summary>
        /// Encrypts a given string with provided password, the result is Base64 encoded string
        /// </summary>
        /// <param name="message">the message to be encrypted</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public string EncryptString(string message, string password)
        {
            // UTF-8 here must match the UTF-8 decoding in DecryptString, or non-ASCII text will
            // not round-trip. A null message throws ArgumentNullException.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);

            // The digest is fitted here, before the raw-key overload, so the key reaches the
            // cipher already sized even when StrictKeys is true. No IV is given, so the result
            // decrypts only with an overload without IV or with an IV equal to ZeroIV().
            byte[] actualKey = FitKey(HashTools.Digest(this.hash, password));
            return Convert.ToBase64String(EncryptBytes(data, actualKey));
        }

        /// <summary>
        /// Encrypts a given string with provided password and explicitly defined initial vector, the result is Base64 encoded string
        /// </summary>
        /// <param name="message">the message to be encrypted</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public string EncryptString(string message, string password, byte[] IV)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);

            // The key is derived the same way as in the overload above; only the IV differs, so
            // decryption needs this exact IV byte for byte.
            byte[] actualKey = FitKey(HashTools.Digest(this.hash, password));
            return Convert.ToBase64String(EncryptBytes(data, actualKey, IV));
        }

        /// <summary>
        /// Encrypts a given string with raw key, the result is Base64 encoded string
        /// </summary>
        /// <param name="message">the message to be encrypted</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public string EncryptString(string message, byte[] key)
        {
            // The raw key goes through StrictKeys handling in InitCiphers; with StrictKeys on, it
            // must already be 16 or 24 bytes or the engine rejects it.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
            return Convert.ToBase64String(EncryptBytes(data, key));
        }

        /// <summary>
        /// Encrypts a given string with raw key and explicitly defined initial vector, the result is Base64 encoded string
        /// </summary>
        /// <param name="message">the message to be encrypted</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public string EncryptString(string message, byte[] key, byte[] IV)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
            // Base64 keeps the ciphertext printable; the DecryptString overloads expect exactly
            // this encoding.
            return Convert.ToBase64String(EncryptBytes(data, key, IV));
        }
        #endregion

        #region File encryption / decryption

        /// <summary>
        /// Encrypts the content of a given file with provided password and places the resutl in to another file
        /// </summary>
        /// <param name="file">the file that has to be encrypted</param>
        /// <param name="toFile">the resulting file - will be overwritten if exists</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void EncryptFile(FileInfo file, FileInfo toFile, String password)
        {
            // The cipher is set up before either file is opened, so a bad key or IV throws before
            // toFile is created or truncated.
            IBufferedCipher encryptCipher = InitCiphers(true, password);
            // toFile.Create() truncates an existing file, and if encryption fails partway,
            // whatever was already written stays on disk.
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, encryptCipher);
            }
        }

        /// <summary>
        /// Encrypts the content of a given file with provided password and explicitly defined initial vector and places the result in to another file
        /// </summary>
        /// <param name="file">the file that has to be encrypted</param>
        /// <param name="toFile">the resulting file - will be overwritten if exists</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void EncryptFile(FileInfo file, FileInfo toFile, String password, byte[] IV)
        {
            // Outside ECB the IV length must equal BlockSize, 8 bytes here; in ECB it is ignored.
            IBufferedCipher encryptCipher = InitCiphers(true, password, IV);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, encryptCipher);
            }
        }

        /// <summary>
        /// Encrypts the content of a given file with provided raw key and places the resutl in to another file
        /// </summary>
        /// <param name="file">the file that has to be encrypted</param>
        /// <param name="toFile">the resulting file - will be overwritten if exists</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key)
        {
            IBufferedCipher encryptCipher = InitCiphers(true, key);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, encryptCipher);
            }
        }

        /// <summary>
        /// Encrypts the content of a given file with provided raw key and explicitly defined initial vector and places the result in to another file
        /// </summary>
        /// <param name="file">the file that has to be encrypted</param>
        /// <param name="toFile">the resulting file - will be overwritten if exists</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
        {
            // This overload calls the four-argument InitCiphers directly and passes the StrictKeys
            // field, so with it set the caller's key is used unchanged.
            IBufferedCipher encryptCipher = InitCiphers(true, this.strictKeys, key, IV);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, encryptCipher);
            }
        }
        #endregion

        #region Stream encryption


        /// <summary>
        /// Encrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="dataStream">the stream that has to be encrypted</param>
        /// <param name="encryptedStream">the steram that will contain the ouput data</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key)
        {
            // DoEncrypt disposes the CipherStream, which also closes encryptedStream, so the
            // caller cannot keep writing to it afterwards.
            IBufferedCipher encryptCipher = InitCiphers(true, key);
            DoEncrypt(dataStream, encryptedStream, encryptCipher);
        }

        /// <summary>
        /// Encrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="dataStream">the stream that has to be encrypted</param>
        /// <param name="encryptedStream">the steram that will contain the ouput data</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param>
        public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key, byte[] IV)
        {
            IBufferedCipher encryptCipher = InitCiphers(true, this.strictKeys, key, IV);
            DoEncrypt(dataStream, encryptedStream, encryptCipher);
        }

        /// <summary>
        /// Encrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="dataStream">the stream that has to be encrypted</param>
        /// <param name="encryptedStream">the steram that will contain the ouput data</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        public void EncryptStream(Stream dataStream, Stream encryptedStream, String password)
        {
            // Password overloads ignore StrictKeys: the digest is always fitted.
            IBufferedCipher encryptCipher = InitCiphers(true, password);
            DoEncrypt(dataStream, encryptedStream, encryptCipher);
        }

        /// <summary>
        /// Encrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="dataStream">the stream that has to be encrypted</param>
        /// <param name="encryptedStream">the steram that will contain the ouput data</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param>
        public void EncryptStream(Stream dataStream, Stream encryptedStream, String password, byte[] IV)
        {
            IBufferedCipher encryptCipher = InitCiphers(true, password, IV);
            DoEncrypt(dataStream, encryptedStream, encryptCipher);
        }
        #endregion

        #region Byte array encryption

        /// <summary>
        /// Encrypts a given data block and returns the encrypted block
        /// </summary>
        /// <param name="data">block of data to be encrypted</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <returns>encrypted block of data</returns>
        public byte[] EncryptBytes(byte[] data, string password)
        {
            // The key and IV come from InitCiphers, so ciphertext from here decrypts with
            // DecryptBytes(byte[], String) under the same Mode and hash.
            IBufferedCipher encryptCipher = InitCiphers(true, password);
            return InternalEncryptBytes(data, encryptCipher);
        }

        /// <summary>
        /// Encrypts a given data block and returns the encrypted block
        /// </summary>
        /// <param name="data">block of data to be encrypted</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <returns>encrypted block of data</returns>
        public override byte[] EncryptBytes(byte[] data, byte[] key)
        {
            IBufferedCipher encryptCipher = InitCiphers(true, key);
            return InternalEncryptBytes(data, encryptCipher);
        }

        /// <summary>
        /// Encrypts a given data block and returns the encrypted block
        /// </summary>
        /// <param name="data">block of data to be encrypted</param>
        /// <param name="key">the raw key that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param> 
        /// <returns>encrypted block of data</returns>
        public override byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV)
        {
            // Passing the StrictKeys field keeps the raw key unchanged when it is set, so its
            // length must already suit DES-EDE.
            IBufferedCipher encryptCipher = InitCiphers(true, this.strictKeys, key, IV);
            return InternalEncryptBytes(data, encryptCipher);
        }

        /// <summary>
        /// Encrypts a given data block and returns the encrypted block
        /// </summary>
        /// <param name="data">block of data to be encrypted</param>
        /// <param name="password">the password that is to be used for encrypting</param>
        /// <param name="IV">the initial vector that should be used for encryption, the length should be equal to the BlockSize</param> 
        /// <returns>encrypted block of data</returns>
        public byte[] EncryptBytes(byte[] data, String password, byte[] IV)
        {
            IBufferedCipher encryptCipher = InitCiphers(true, password, IV);
            return InternalEncryptBytes(data, encryptCipher);
        }
        #endregion

        #region File decryption
        /// <summary>
        /// Decrypts a given input file and places the resutl to an output file
        /// </summary>
        /// <param name="file">the file that contains the encrypted data</param>
        /// <param name="toFile">the resulting file where the decrypted data will be stored</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key)
        {
            // Decryption reuses DoEncrypt; the direction comes only from the forEncryption flag
            // given to InitCiphers.
            IBufferedCipher decryptCipher = InitCiphers(false, key);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, decryptCipher);
            }
        }

        /// <summary>
        /// Decrypts a given input file and places the resutl to an output file
        /// </summary>
        /// <param name="file">the file that contains the encrypted data</param>
        /// <param name="toFile">the resulting file where the decrypted data will be stored</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
        {
            // The IV here must be the same one used to encrypt, or in CBC the first block comes
            // out wrong.
            IBufferedCipher decryptCipher = InitCiphers(false, this.strictKeys, key, IV);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, decryptCipher);
            }
        }

        /// <summary>
        /// Decrypts a given input file and places the resutl to an output file
        /// </summary>
        /// <param name="file">the file that contains the encrypted data</param>
        /// <param name="toFile">the resulting file where the decrypted data will be stored</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void DecryptFile(FileInfo file, FileInfo toFile, String password)
        {
            // The password must be hashed with the same algorithm as at encryption time, or the
            // derived key differs.
            IBufferedCipher decryptCipher = InitCiphers(false, password);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, decryptCipher);
            }
        }

        /// <summary>
        /// Decrypts a given input file and places the resutl to an output file
        /// </summary>
        /// <param name="file">the file that contains the encrypted data</param>
        /// <param name="toFile">the resulting file where the decrypted data will be stored</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        /// <remarks>
        /// This function in contrary to others does not create streams of data because it works on FileSystem level so there is no requreiment for extra memory
        /// and that is why it is faster
        /// </remarks>
        public void DecryptFile(FileInfo file, FileInfo toFile, String password, byte[] IV)
        {
            IBufferedCipher decryptCipher = InitCiphers(false, password, IV);
            using (Stream inputStream = file.OpenRead())
            using (Stream outputStream = toFile.Create())
            {
                DoEncrypt(inputStream, outputStream, decryptCipher);
            }
        }

        #endregion

        #region Stream decryption

        /// <summary>
        /// Decrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="encryptedStream">the steram that contains the encrypted data</param>
        /// <param name="decryptedStream">the stream where the decrypted data will be stored</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key)
        {
            IBufferedCipher decryptCipher = InitCiphers(false, key);
            // As with encryption, decryptedStream is closed when DoEncrypt disposes the
            // CipherStream.
            DoEncrypt(encryptedStream, decryptedStream, decryptCipher);
        }

        /// <summary>
        /// Decrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="encryptedStream">the steram that contains the encrypted data</param>
        /// <param name="decryptedStream">the stream where the decrypted data will be stored</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key, byte[] IV)
        {
            IBufferedCipher decryptCipher = InitCiphers(false, this.strictKeys, key, IV);
            DoEncrypt(encryptedStream, decryptedStream, decryptCipher);
        }

        /// <summary>
        /// Decrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="encryptedStream">the steram that contains the encrypted data</param>
        /// <param name="decryptedStream">the stream where the decrypted data will be stored</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        public void DecryptStream(Stream encryptedStream, Stream decryptedStream, String password)
        {
            IBufferedCipher decryptCipher = InitCiphers(false, password);
            DoEncrypt(encryptedStream, decryptedStream, decryptCipher);
        }

        /// <summary>
        /// Decrypts a given input stream and places the resutl to an output stream
        /// </summary>
        /// <param name="encryptedStream">the steram that contains the encrypted data</param>
        /// <param name="decryptedStream">the stream where the decrypted data will be stored</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        public void DecryptStream(Stream encryptedStream, Stream decryptedStream, String password, byte[] IV)
        {
            IBufferedCipher decryptCipher = InitCiphers(false, password, IV);
            DoEncrypt(encryptedStream, decryptedStream, decryptCipher);
        }
        #endregion

        #region String decryption

        /// <summary>
        /// Decrypts a given base64 encoded encrypted string and returns the decrypted value
        /// </summary>
        /// <param name="encryptedMessage">base64 encoded encrypted string</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <returns>decrypted value</returns>
        public string DecryptString(string encryptedMessage, byte[] key)
        {
            // FromBase64String throws FormatException on text that is not valid Base64, before any
            // key work.
            byte[] data = Convert.FromBase64String(encryptedMessage);
            // Replace removes every occurrence of the padding constant anywhere in the decoded
            // text, not only at its end.
            return System.Text.Encoding.UTF8.GetString(DecryptBytes(data, key)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, string.Empty);
        }

        /// <summary>
        /// Decrypts a given base64 encoded encrypted string and returns the decrypted value
        /// </summary>
        /// <param name="encryptedMessage">base64 encoded encrypted string</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        /// <returns>decrypted value</returns>
        public string DecryptString(string encryptedMessage, byte[] key, byte[] IV)
        {
            byte[] data = Convert.FromBase64String(encryptedMessage);
            return System.Text.Encoding.UTF8.GetString(DecryptBytes(data, key, IV)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, string.Empty);
        }

        /// <summary>
        /// Decrypts a given base64 encoded encrypted string and returns the decrypted value
        /// </summary>
        /// <param name="encryptedMessage">base64 encoded encrypted string</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <returns>decrypted value</returns>
        public string DecryptString(string encryptedMessage, string password)
        {
            byte[] data = Convert.FromBase64String(encryptedMessage);
            // Key derivation for this path runs inside InitCiphers; any change to how
            // EncryptString derives its key must be mirrored there, or existing ciphertext stops
            // decrypting.
            byte[] decryptedData = DecryptBytes(data, password);
            return System.Text.Encoding.UTF8.GetString(decryptedData).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, string.Empty);
        }

        /// <summary>
        /// Decrypts a given base64 encoded encrypted string and returns the decrypted value
        /// </summary>
        /// <param name="encryptedMessage">base64 encoded encrypted string</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        /// <returns>decrypted value</returns>
        public string DecryptString(string encryptedMessage, string password, byte[] IV)
        {
            byte[] data = Convert.FromBase64String(encryptedMessage);
            byte[] decryptedData = DecryptBytes(data, password, IV);
            return System.Text.Encoding.UTF8.GetString(decryptedData).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, string.Empty);
        }

        #endregion

        #region Byte array decryption

        /// <summary>
        /// Decrypts a given encrypted data blog and returns the data block
        /// </summary>
        /// <param name="encryptedData">block of encrypted data</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <returns> decrypted data block</returns>
        public override byte[] DecryptBytes(byte[] encryptedData, byte[] key)
        {
            // The IV comes from ZeroIV(); ciphertext made with an explicit IV needs the IV
            // overload.
            var dataCipher = InitCiphers(false, key);
            return InternalDecryptBytes(encryptedData, dataCipher);
        }

        /// <summary>
        /// Decrypts a given encrypted data blog and returns the data block
        /// </summary>
        /// <param name="encryptedData">block of encrypted data</param>
        /// <param name="key">the raw key that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        /// <returns> decrypted data block</returns>
        public override byte[] DecryptBytes(byte[] encryptedData, byte[] key, byte[] IV)
        {
            var dataCipher = InitCiphers(false, this.strictKeys, key, IV);
            return InternalDecryptBytes(encryptedData, dataCipher);
        }

        /// <summary>
        /// Decrypts a given encrypted data blog and returns the data block
        /// </summary>
        /// <param name="encryptedData">block of encrypted data</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <returns> decrypted data block</returns> 
        public byte[] DecryptBytes(byte[] encryptedData, String password)
        {
            var dataCipher = InitCiphers(false, password);
            return InternalDecryptBytes(encryptedData, dataCipher);
        }

        /// <summary>
        /// Decrypts a given encrypted data blog and returns the data block
        /// </summary>
        /// <param name="encryptedData">block of encrypted data</param>
        /// <param name="password">the password that is to be used for decrypting</param>
        /// <param name="IV">the initial vector that should be used for decryption, the length should be equal to the BlockSize</param>
        /// <returns> decrypted data block</returns> 
        public byte[] DecryptBytes(byte[] encryptedData, String password, byte[] IV)
        {
            var dataCipher = InitCiphers(false, password, IV);
            return InternalDecryptBytes(encryptedData, dataCipher);
        }
        #endregion

        // internal methods

        #region INTERNAL_METHODS
        void DoEncrypt(Stream inputStream, Stream outputStream, IBufferedCipher cipher)
        {
            // Only the write side is wrapped: with a null read cipher, reads pass through
            // untouched, while each Write goes through the cipher before reaching outputStream.
            CipherStream cipherStream = new CipherStream(outputStream, null, cipher);
            try
            {
                int numRead;
                // Only one buffer of input is held at a time, whatever the stream length.
                byte[] buf = new byte[DEFAULT_BUFFER_SIZE];
                // Read may return fewer bytes than asked; only numRead bytes are written, and 0
                // marks the end of input.
                while ((numRead = inputStream.Read(buf, 0, buf.Length)) > 0)
                {
                    cipherStream.Write(buf, 0, numRead);
                }
            }
            finally
            {
                // Disposing the CipherStream runs DoFinal, which writes the final block and then
                // closes outputStream; leaving it out would drop the tail of the data.
                cipherStream.Dispose();
            }
        }

        private IBufferedCipher InitCiphers(bool forEncryption, String password)
        {
            // With SHA-256 the digest is 32 bytes, neither 16 nor 24, so strict checking is forced
            // off and the key always goes through FitKey.
            byte[] key = HashTools.Digest(this.hash, password);
            // Every call without an IV under the same password gets the same key and the same
            // ZeroIV().
            return InitCiphers(forEncryption, false, key, ZeroIV());
        }

        private IBufferedCipher InitCiphers(bool forEncryption, byte[] key)
        {
            // Raw keys without an IV honour StrictKeys but still get ZeroIV().
            return InitCiphers(forEncryption, this.strictKeys, key, ZeroIV());
        }

        private IBufferedCipher InitCiphers(bool forEncryption, String password, byte[] IV)
        {
            byte[] key = HashTools.Digest(this.hash, password);
            return InitCiphers(forEncryption, false, key, IV);
        }

        /// <summary>
        /// The strictKeys parameter shadows the field; callers pass false for password keys and the
        /// field for raw keys.
        /// </summary>
        private IBufferedCipher InitCiphers(bool forEncryption, bool strictKeys, byte[] key, byte[] IV)
        {
            // trancate / pad the key
            if (!strictKeys)
            {
                // FitKey reassigns only this local; the caller's variable still refers to the
                // original array.
                key = FitKey(key);
            }

            IBufferedCipher cipher = GetCipherInstance(forEncryption);

            // ECB takes no IV, so any IV passed in is ignored; other modes pair the key with the
            // IV.
            if (this.Mode == CipherBlockMode.ECB)
            {
                cipher.Init(forEncryption, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key));
            }
            else
            {
                // In CBC, BouncyCastle throws ArgumentException unless the IV is exactly the block
                // size, 8 bytes for DES-EDE.
                cipher.Init(forEncryption, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(
                    new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), IV));
            }

            return cipher;
        }

        #endregion

        internal override IBlockCipher CreateBlockCipher()
        {
            // Each call returns a new engine, so ciphers built from it share no key state.
            return new DesEdeEngine();
        }
    }
}
