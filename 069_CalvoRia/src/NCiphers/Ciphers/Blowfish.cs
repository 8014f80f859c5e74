using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using NCiphers.Hashing;
using System.Linq;
using Org.BouncyCastle.Crypto;

namespace NCiphers.Ciphers
{
    /// <summary>
    /// Implementation of Blowfish cipher.
    /// Blowfish is a symmetric key 64-bit block cipher designed by Bruce Schneier in 1993.
    /// It is a 16-round Feistel cipher and unlike many other ciphers uses extremely complex key scheduling algorithm. 
    /// Blowfish's inner complexities prevent newly generated subkeys from being predicted, 
    /// even when the key being used is similar to a previously used key.
    /// </summary>
    public sealed class Blowfish : BaseCipher,
                                   ICipher
    {
        #region private part

        /// <summary>
        /// Static so that the savedIV initialiser can size its array before any constructor runs.
        /// BlowfishEngine reports 8 bytes.
        /// </summary>
        private static int blockSize = new BlowfishEngine().GetBlockSize();

        /// <summary>
        /// The IV for every overload that takes none. Nothing in this class writes to it, so on one
        /// instance all those overloads use the same IV, and decryption must go through an IV-less
        /// overload too.
        /// </summary>
        private byte[] savedIV = new byte[blockSize];

        /// <summary>
        /// Only GetMinKeySize returns this; key fitting works from validKeySizes instead.
        /// </summary>
        private int min = 4;

        /// <summary>
        /// The bound SetupCipher checks: with strict keys off, any byte key longer than this is
        /// fitted.
        /// </summary>
        private int max = 56;

        #endregion

        #region public

        /// <summary>
        /// Creates new instance of Blowfish cipher with default parameters:
        /// Padding mode : PKCS7
        /// Operation mode: Cipher-Block-Chaining
        /// Password hashing algorithm : SHA256
        /// Strict keys = false
        /// </summary>
        public Blowfish()
        {
            // Ascending order matters, because FitKey, PadKeyLegacy and the base GetMinKeySize and
            // GetMaxKeySize all read this by position. Only entries up to 48 are within max, so a
            // key of 64 or more bytes is never used whole by SetupCipher when strict keys are off.
            this.validKeySizes = new int[] { 16, 24, 32, 48, 64, 128, 192, 256, 384, 448 };
            // Must run before anything reads BlockSize or the key sizes. It also sets
            // currentKeySize to 16, so non-legacy FitKey returns 16-byte keys.
            this.Init(this.validKeySizes, blockSize);
            // Repeats the base field defaults, so this constructor sets these values itself rather
            // than depending on the base initialisers.
            this.Padding = CipherPaddingMode.Pkcs7;
            this.Mode = CipherBlockMode.CBC;
            this.PasswordHashFunction = HashAlgorithms.SHA256;
        }


        /// <summary>
        /// Creates new instance of <see cref="Blowfish"/> cipher 
        /// with specified operation mode.
        /// </summary>
        /// <param name="mode"></param>
        public Blowfish(CipherBlockMode mode)
            : this()
        {
            // Overrides the CBC set by this(), which is why the assignment follows the chained
            // constructor.
            this.mode = mode;
        }

        /// <summary>
        /// Gets the minimum size of the key. Currently Blowfish supports from 4 to 56 byte long keys.
        /// </summary>
        /// <returns>
        /// Usually 4 bytes or <see cref="NCiphers.Ciphers.ICipher.GetMinKeySize"/>
        /// </returns>
        public int GetMinKeySize()
        {
            // This hides the base method rather than overriding it. A call through a BaseCipher
            // reference returns validKeySizes[0], which is 16, instead of this value.
            return this.min;
        }

        /// <summary>
        /// Gets the maximum size of the key. Currently Blowfish supports from 4 to 56 byte long keys.
        /// </summary>
        /// <returns>
        /// Usually 56 bytes or <see cref="NCiphers.Ciphers.ICipher.GetMaxKeySize"/>
        /// </returns>
        public int GetMaxKeySize()
        {
            // Also hidden: through a BaseCipher reference the answer is the last entry of
            // validKeySizes, 448.
            return this.max;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the cipher will proccess key that are shorter then Min supported key length. 
        /// Blowfish Min key length is 4
        /// </summary>
        /// <value><c>true</c> if [strict keys]; otherwise, <c>false</c>.</value>
        public bool StrictKeys
        {
            // Only the byte-key overloads pass this on; password overloads always fit the derived
            // key.
            get { return strictKeys; }
            set { strictKeys = value; }
        }

        /// <summary>
        /// Gets the size of the block cipher.
        /// </summary>
        /// <value>The size of the block cipher.</value>
        public new int BlockSize { get { return blockSize; } }

        /// <summary>
        /// Encrypts the string with SAME options as OpenSSL by default.
        /// When the result is decrypted the use must use same password and 
        /// Check <see cref="PasswordHashFunction"/> . By default it is SHA256, 
        /// however, OpenSSL uses by default hash function for key derivation.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public string EncryptString(string message, string password)
        {
            // Encode to UTF-8 before passing to Org.BouncyCastle.Crypto 
            byte[] data = Encoding.UTF8.GetBytes(message);
            
            //We need to always hash the password because can be of
            // all types and sizes
            byte[] key = this.FitKey(HashTools.Digest(this.hash,password)); 

            // The key is fitted here and checked again in SetupCipher; a fitted key already has an
            // accepted length, so the second check leaves it alone. No IV is passed, so decryption
            // must use an overload without an IV as well.
            return Convert.ToBase64String(this.EncryptBytes(data,key));
        }

        /// <summary>
        /// Encrypts the string with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same password and <see cref="PasswordHashFunction"/> 
        /// and different salts should be used per message to prevent key disclosed.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="password">The password.</param>
        /// <param name="salt">The string to be used as salt.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public string EncryptString(string message, string password, string salt)
        {
            // Encoding.UTF8.GetBytes throws ArgumentNullException for a null message.
            byte[] data = Encoding.UTF8.GetBytes(message);
            //We need to always hash the password because can be of
            //all types and sizes
            byte[] key = this.FitKey(HashTools.Digest(this.hash, password));
            // The salt bytes serve as the IV and are fitted to the 8-byte block. "abc" gives 3
            // bytes plus five zeros, only the first 8 bytes of a longer salt count, and a
            // multi-byte character counts once per byte.
            byte[] saltData = Encoding.UTF8.GetBytes(salt);
            // Decrypt with the DecryptString overload that takes the same salt string, which
            // rebuilds the same IV.
            return Convert.ToBase64String(this.EncryptBytes(data, key, saltData));
        }

        /// <summary>
        /// Encrypts the string with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same password and <see cref="PasswordHashFunction"/> 
        /// and different IVs should be used per message to prevent key disclosed.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="password">The password.</param>
        /// <param name="IV">The bytes to be used as Initialization Vector.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public string EncryptString(string message, string password, byte[] IV)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            //We need to always hash the password because can be of
            //all types and sizes
            byte[] key = this.FitKey(HashTools.Digest(this.hash, password));
            // The IV is fitted to 8 bytes inside SetupCipher; its length is never rejected.
            return Convert.ToBase64String(this.EncryptBytes(data, key, IV));
        }

        /// <summary>
        /// Encrypts the string with SAME options as OpenSSL by default.
        /// When the result is decrypted the use must use same key!
        /// By default it is SHA256.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public string EncryptString(string message, byte[] key)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            // The byte key goes through SetupCipher with StrictKeys. With strict keys off, a key
            // of a listed size up to 48 bytes is used as is, and any other length is fitted to 16
            // bytes.
            return Convert.ToBase64String(this.EncryptBytes(data, key));
        }

        /// <summary>
        /// Encrypts the string with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same key and IV should be used per message to prevent key disclosed.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="key">The key to be used.</param>
        /// <param name="IV">Initialization Vector to be used.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public string EncryptString(string message, byte[] key, byte[] IV)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            return Convert.ToBase64String(this.EncryptBytes(data, key, IV));
        }

        /// <summary>
        /// Encrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same password and <see cref="PasswordHashFunction"/> 
        /// and different IVs should be used per message to prevent key disclosed.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Message to encrypt.</param>
        /// <param name="toFile">File to store the encrypted message.</param>
        /// <param name="password">Password to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public void EncryptFile(FileInfo file, FileInfo toFile, string password)
        {
            // The cipher is built before either file is opened, so a bad key or IV fails without
            // creating or truncating toFile.
            IBufferedCipher cipher = this.SetupCipher(true, password);
            using (Stream original = file.OpenRead())
            {
                // Create truncates an existing target, and it runs only after the source has
                // opened successfully.
                using (Stream encrypted = toFile.Create())
                {
                    this.EncryptCryptData(original, encrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Encrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same password and <see cref="PasswordHashFunction"/> 
        /// and different IVs should be used per message to prevent key disclosed.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Message to encrypt.</param>
        /// <param name="toFile">File to store the encrypted message.</param>
        /// <param name="password">Password to be used.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public void EncryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(true, password, IV);
            using (Stream original = file.OpenRead())
            {
                using (Stream encrypted = toFile.Create())
                {
                    this.EncryptCryptData(original, encrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Encrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same key!
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Message to encrypt.</param>
        /// <param name="toFile">File to store encrypted message.</param>
        /// <param name="key">Key to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key)
        {
            IBufferedCipher cipher = this.SetupCipher(true, key);
            using (Stream original = file.OpenRead())
            {
                using (Stream encrypted = toFile.Create())
                {
                    this.EncryptCryptData(original, encrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Encrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same key and different IVs should be used per message to prevent key disclosed.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Message to encrypt.</param>
        /// <param name="toFile">File to store the encrypted message.</param>
        /// <param name="key">Key to be used.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
        {
            // Uses StrictKeys, like the other byte-key overloads.
            IBufferedCipher cipher = this.SetupCipher(true, this.strictKeys, key, IV);
            using (Stream original = file.OpenRead())
            {
                using (Stream encrypted = toFile.Create())
                {
                    this.EncryptCryptData(original, encrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Encrypts a data stream to an encrypted stream using a password.
        /// We strongly suggest not using direct 
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="key">The key to be used.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key)
        {
            // Disposing the CipherStream inside EncryptCryptData also closes encryptedStream, so
            // the caller cannot write to it afterwards.
            IBufferedCipher cipher = this.SetupCipher(true, key);
            this.EncryptCryptData(dataStream, encryptedStream, cipher);
        }

        /// <summary>
        /// Encrypts a data stream to an encrypted stream using a key and IV.
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="key">The key.</param>
        /// <param name="iv">The IV.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key, byte[] iv)
        {
            IBufferedCipher cipher = this.SetupCipher(true, this.strictKeys, key, iv);
            this.EncryptCryptData(dataStream, encryptedStream, cipher);
        }
        
        /// <summary>
        /// Encrypts a data stream to an encrypted stream using a password.
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="password">The password.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public void EncryptStream(Stream dataStream, Stream encryptedStream, string password)
        {
            // Password keys are fitted whatever StrictKeys says.
            IBufferedCipher cipher = this.SetupCipher(true, password);
            this.EncryptCryptData(dataStream, encryptedStream, cipher);
        }

        /// <summary>
        /// Encrypts a data stream to an encrypted stream using a password.
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="password">The password.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public void EncryptStream(Stream dataStream, Stream encryptedStream, string password, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(true, password, IV);
            this.EncryptCryptData(dataStream, encryptedStream, cipher);
        }

        /// <summary>
        /// Encrypts a message with a single method call, instead of initializing cipher, reset etc. This
        /// method may be used for small data sizes up to Integer.MAX_VALUE.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public byte[] EncryptBytes(byte[] data, string password)
        {
            // InternalEncryptBytes wraps DataLengthException as DataException; other errors pass
            // through.
            IBufferedCipher cipher = this.SetupCipher(true, password);
            return base.InternalEncryptBytes(data, cipher);
        }

        /// <summary>
        /// Encrypts a message with a single method call, instead of initializing cipher, reset etc. This
        /// method may be used for small data sizes up to Integer.MAX_VALUE.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="key">The encryption key.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public override byte[] EncryptBytes(byte[] data, byte[] key)
        {
            IBufferedCipher cipher = this.SetupCipher(true, key);
            return base.InternalEncryptBytes(data, cipher);
        }

        /// <summary>
        /// Encrypts a message with a single method call, instead of initializing cipher, reset etc. This
        /// method may be used for small data sizes up to Integer.MAX_VALUE.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="key">The encryption key.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public override byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(true, this.strictKeys, key, IV);
            return base.InternalEncryptBytes(data, cipher);
        }

        /// <summary>
        /// Encrypts a message with a single method call, instead of initializing cipher, reset etc. This
        /// method may be used for small data sizes up to Integer.MAX_VALUE.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public byte[] EncryptBytes(byte[] data, string password, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(true, password, IV);
            return base.InternalEncryptBytes(data, cipher);
        }

        /// <summary>
        /// Decrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same key.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Encrypted message file.</param>
        /// <param name="toFile">Plain message file.</param>
        /// <param name="key">Key to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when Invalid cipher text.</exception>
        public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key)
        {
            // EncryptCryptData only pumps bytes. The direction is fixed here by passing false, so
            // the same helper decrypts.
            IBufferedCipher cipher = this.SetupCipher(false, key);
            using (Stream encrypted = file.OpenRead())
            {
                using (Stream decrypted = toFile.Create())
                {
                    // Errors from the final block, such as bad padding, reach the caller as Bouncy
                    // Castle exceptions rather than NCiphers ones, and toFile keeps whatever was
                    // written before the failure.
                    this.EncryptCryptData(encrypted, decrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Decrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// When the result is decrypted the use must use same key.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">The encrypted file.</param>
        /// <param name="toFile">Plain message file.</param>
        /// <param name="key">The key to be used.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when Invalid cipher text.</exception>
        public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(false, this.strictKeys, key, IV);
            using (Stream encrypted = file.OpenRead())
            {
                using (Stream decrypted = toFile.Create())
                {
                    this.EncryptCryptData(encrypted, decrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Decrypts the file with BouncyCastle implementation provided from <see cref="ICipher"/> 
        /// interface.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Encrypted file.</param>
        /// <param name="toFile">Plain message file.</param>
        /// <param name="password">Password to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        public void DecryptFile(FileInfo file, FileInfo toFile, string password)
        {
            // Must use the same PasswordHashFunction and LegacySupport as the encrypting side, or
            // a different key is derived.
            IBufferedCipher cipher = this.SetupCipher(false, password);
            using (Stream encrypted = file.OpenRead())
            {
                using (Stream decrypted = toFile.Create())
                {
                    this.EncryptCryptData(encrypted, decrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Decrypts the file.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="file">Encrypted file.</param>
        /// <param name="toFile">Plain message file.</param>
        /// <param name="password">Password to be used.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when Invalid cipher text.</exception>
        public void DecryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(false, password, IV);
            using (Stream encrypted = file.OpenRead())
            {
                using (Stream decrypted = toFile.Create())
                {
                    this.EncryptCryptData(encrypted, decrypted, cipher);
                }
            }
        }

        /// <summary>
        /// Decrypts a data stream from encrypted stream using a password.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="decryptedStream">The decrypted stream.</param>
        /// <param name="key">The key to be used.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key)
        {
            IBufferedCipher cipher = this.SetupCipher(false, key);
            this.EncryptCryptData(encryptedStream, decryptedStream, cipher);
        }

        /// <summary>
        /// Decrypts a data stream from encrypted stream using a password.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="decryptedStream">The decrypted stream.</param>
        /// <param name="key">The key used.</param>
        /// <param name="iv">The iv.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key, byte[] iv)
        {
            IBufferedCipher cipher = this.SetupCipher(false, this.strictKeys, key, iv);
            this.EncryptCryptData(encryptedStream, decryptedStream, cipher);
        }

        /// <summary>
        /// Decrypts a data stream from encrypted stream using a password.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="decryptedStream">The decrypted stream.</param>
        /// <param name="password">The password used to decipher the encryptedStream.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public void DecryptStream(Stream encryptedStream, Stream decryptedStream, string password)
        {
            IBufferedCipher cipher = this.SetupCipher(false, password);
            this.EncryptCryptData(encryptedStream, decryptedStream, cipher);
        }

        /// <summary>
        /// Decrypts a data stream from encrypted stream using a password.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="decryptedStream">The decrypted stream.</param>
        /// <param name="password">The password used to decipher the encryptedStream.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.EncodingException">Thrown if the cipher or the stream couldnt be ciphered correctly.</exception>
        public void DecryptStream(Stream encryptedStream, Stream decryptedStream, string password, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(false, password, IV);
            this.EncryptCryptData(encryptedStream, decryptedStream, cipher);
        }

        /// <summary>
        /// Decrypts cipher text (Base64 encoded string). Encrypted as OpenSSL.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or cipher text are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when Invalid cipher text.</exception>
        public string DecryptString(string encryptedMessage, byte[] key)
        {
            byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
            // Replace removes every occurrence of the constant anywhere in the decoded text, not
            // only at the end. FromBase64String throws FormatException for malformed input.
            return Encoding.UTF8.GetString(this.DecryptBytes(encryptedData, key)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, String.Empty);
        }

        /// <summary>
        /// Decrypts cipher text (Base64 encoded string). Encrypted as OpenSSL.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="key">The key.</param>
        /// <param name="IV">IV to be used.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or cipher text are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when Invalid cipher text.</exception>
        public string DecryptString(string encryptedMessage, byte[] key, byte[] IV)
        {
            byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
            return Encoding.UTF8.GetString(this.DecryptBytes(encryptedData, key, IV)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, String.Empty);
        }

        /// <summary>
        /// Decrypts cipher text (Base64 encoded string). Encrypted as OpenSSL.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or cipher text are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        ///  properly (invalid key length etc.)</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when Invalid cipher text.</exception>
        public string DecryptString(string encryptedMessage, string password)
        {
            byte[] encryptedData = Convert.FromBase64String(encryptedMessage);

            return Encoding.UTF8.GetString(this.DecryptBytes(encryptedData, password)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, String.Empty);
        }

        /// <summary>
        /// Decrypts the salted string with salt provided by message creator. 
        /// 
        /// NOTE : It is strongly recommended to use this method for Salted strings, 
        /// because the protection level is higher than <see cref="DecryptString(string,string)"/> method.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="password">The password.</param>
        /// <param name="salt">The salt.</param>
        /// <returns></returns>
        public string DecryptString(string encryptedMessage, string password, string salt)
        {
            byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
            byte[] saltData = Encoding.UTF8.GetBytes(salt);
            // The salt must match the encrypting call byte for byte after UTF-8 encoding, because
            // it becomes the IV.
            return Encoding.UTF8.GetString(this.DecryptBytes(encryptedData, password, saltData)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, String.Empty);
        }

        /// <summary>
        /// Decrypts the string with IV provided from <see cref="ICipher"/> 
        /// interface.
        /// </summary>
        /// <param name="encryptedMessage">The encrypted message.</param>
        /// <param name="password">The password.</param>
        /// <param name="IV">IV to be used.</param>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when message or password are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Cipher is not initialized
        /// properly (invalid key length etc.)</exception>
        public string DecryptString(string encryptedMessage, string password, byte[] IV)
        {
            byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
            return Encoding.UTF8.GetString(this.DecryptBytes(encryptedData, password, IV)).Replace(StringConstants.BOUNCY_CASTLE_STRING_PADDING, String.Empty);
        }

        /// <summary>
        /// Decrypts the bytes with a key.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when Streams or Data are null.</exception>
        public override byte[] DecryptBytes(byte[] encryptedData, byte[] key)
        {
            // InternalDecryptBytes turns padding failures into CipherException and length failures
            // into DataException.
            IBufferedCipher cipher = this.SetupCipher(false, key);
            return base.InternalDecryptBytes(encryptedData, cipher);
        }

        /// <summary>
        /// Decrypts the bytes with a key + IV.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="key">The key.</param>
        /// <param name="IV">IV to be used.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when Streams or Data are null.</exception>
        public override byte[] DecryptBytes(byte[] encryptedData, byte[] key, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(false, this.strictKeys, key, IV);
            return base.InternalDecryptBytes(encryptedData, cipher);
        }

        /// <summary>
        /// Decrypts the bytes with a password.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when Streams or Data are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Invalid cipher text.</exception>
        public byte[] DecryptBytes(byte[] encryptedData, string password)
        {
            IBufferedCipher cipher = this.SetupCipher(false, password);
            return base.InternalDecryptBytes(encryptedData, cipher);
        }

        /// <summary>
        /// Decrypts the bytes with a password + IV.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when Streams or Data are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Invalid cipher text.</exception>
        public byte[] DecryptBytes(byte[] encryptedData, string password, byte[] IV)
        {
            IBufferedCipher cipher = this.SetupCipher(false, password, IV);
            return base.InternalDecryptBytes(encryptedData, cipher);
        }

        /// <summary>
        /// Encrypts one input stream to another using a NCipher implementation 
        /// provided from <see cref="IBufferedCipher"/> 
        /// interface.
        /// By default it is SHA256.
        /// </summary>
        /// <param name="original">The original.</param>
        /// <param name="encrypted">The encrypted.</param>
        /// <param name="cipher">The cipher.</param>
        private void EncryptCryptData(Stream original, Stream encrypted, IBufferedCipher cipher)
        {
            // Disposing cryptor runs the final block and also closes encrypted, which the file
            // overloads' using blocks then dispose a second time.
            Org.BouncyCastle.Crypto.IO.CipherStream cryptor = new Org.BouncyCastle.Crypto.IO.CipherStream(encrypted, null, cipher);
            using (cryptor)
            {
                int nRead;
                // Allocates a fresh 1 MiB buffer on every call.
                byte[] buffer = new byte[DEFAULT_BUFFER_SIZE];
                // An empty source still reaches disposal; with PKCS7 that writes one 8-byte
                // padding block.
                while ((nRead = original.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cryptor.Write(buffer, 0, nRead);
                }
            }
        }

        /// <summary>
        /// Setups the cipher.
        /// </summary>
        /// <param name="forEncryption">if set to <c>true</c> [for encryption].</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when password is <c>null</c></exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when invalid key length</exception>
        private IBufferedCipher SetupCipher(bool forEncryption, string password)
        {
            //we do need to hash the password because it can be ANY length ANY type
            byte[] key = this.FitKey(HashTools.Digest(this.hash, password));
            // Passes false for strict keys because the digest is already fitted, and uses the
            // shared savedIV.
            return SetupCipher(forEncryption, false, key, savedIV);
        }

        /// <summary>
        /// Setups the cipher.
        /// </summary>
        /// <param name="forEncryption">if set to <c>true</c> [for encryption].</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown when key is <c>null</c></exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when invalid key length</exception>
        private IBufferedCipher SetupCipher(bool forEncryption, byte[] key)
        {
            // Unlike the password path, this overload honours StrictKeys.
            return SetupCipher(forEncryption, this.strictKeys, key, savedIV);
        }

        /// <summary>
        /// Setups the cipher with the speciefied password and iv.
        /// </summary>
        /// <param name="forEncryption">if set to <c>true</c> [for encryption].</param>
        /// <param name="password">The password.</param>
        /// <param name="IV">The iv.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown if <c>password</c> or IV are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when cipher cannot be initialized correctly.</exception>
        private IBufferedCipher SetupCipher(bool forEncryption, string password, byte[] IV)
        {
            //we do need to hash the password because it can be ANY length ANY type
            byte[] key = this.FitKey(HashTools.Digest(this.hash, password));
            // Strict keys stay off here for the same reason as in the password-only overload.
            return SetupCipher(forEncryption, false, key, IV);
        }

        /// <summary>
        /// Setups the cipher.
        /// </summary>
        /// <param name="forEncryption">if set to <c>true</c> [for encryption].</param>
        /// <param name="strictKeys">if set to <c>true</c> [strict keys].</param>
        /// <param name="key">The key.</param>
        /// <param name="IV">The iv.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.ArgumentException">Thrown if <c>key</c> or IV are null.</exception>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when cipher cannot be initialized correctly.</exception>
        private IBufferedCipher SetupCipher(bool forEncryption, bool strictKeys, byte[] key, byte[] IV)
        {
            // A key of an accepted size up to the largest Blowfish key is used whole.
            if (!strictKeys && (key.Length > max || Array.IndexOf(validKeySizes, key.Length) < 0))
            {
                // With strict keys off, a 20-byte key becomes its first 16 bytes, a 10-byte key is
                // zero-padded to 16 and a 64-byte key is cut to 16; under LegacySupport the
                // 20-byte key is padded to 24 instead. With strict keys on, the key reaches the
                // engine at whatever length it has.
                key = this.FitKey(key); 
            }
            // Runs in every mode, so even ECB needs a non-null IV.
            IV = this.FitToBlockSize(IV);
            // Builds a new cipher on each call, so separate calls share no cipher state, only the
            // settings read here.
            IBufferedCipher cipher = GetCipherInstance(forEncryption);

            // ECB takes no IV, so only the key parameter is passed; every other mode receives the
            // fitted IV.
            if (this.Mode == CipherBlockMode.ECB)
                cipher.Init(forEncryption, new KeyParameter(key));
            else
                cipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(key), IV));

            return cipher;
        }
        /// <summary>
        /// Bouncy Castle implementation of the cipher.
        /// As we can extend <see cref="BaseCipher" />,
        /// it is essential to have an access to the original block-cipher
        /// implementation.
        /// </summary>
        /// <returns></returns>
        internal override IBlockCipher CreateBlockCipher()
        {
            // Returns a new engine on each call, which GetCipherInstance wraps in the chosen mode
            // and padding.
            return new BlowfishEngine();
        }


        #endregion
    }
}
