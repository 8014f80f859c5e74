using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using NCiphers.Exceptions;
using NCiphers.Hashing;
using DataLengthException = Org.BouncyCastle.Crypto.DataLengthException;

namespace NCiphers.Ciphers
{
    /// <summary>
    /// Base class for any block cipher from <see cref="NCiphers.Ciphers"/> namespace.
    /// </summary>
    public abstract class BaseCipher
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCipher"/> class.
        /// </summary>
        public BaseCipher()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCipher"/> class
        /// with the specified operation mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        public BaseCipher(CipherBlockMode mode)
            : this()
        {
            // Runs after this() and the field initialisers, so the passed mode replaces the CBC
            // default.
            this.mode = mode;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the cipher will produce results
        /// identical to these produced by the a different implementation of the 
        /// same method. This property is introduced as the work-around for the legacy 
        /// "5-char-password" bug. If you are working with a fixed-key-size algorithms like AES,
        /// Blowfish, CAST5... You should not care about this property and use the default value.
        /// A more detailed discussion of the problems this solves may be found 
        /// here: <a href="http://security.stackexchange.com/questions/46287/confirmation-that-openssl-aes-bug-with-supplied-5-byte-key-still-exists-in-versi?rq=1">C# openssl compatibility issue-- 5-char-password bug</a> 
        /// This property does not affect the currently supported algorithms like CAST5, RC2 (with explicit set up for key length). It also 
        /// solves the issue for AES/ Blowfish keys with 5 chars. 
        /// </summary>
        /// <value><c>true</c> if LegacySupport; otherwise, <c>false</c> if SecureMode is used.</value>
        public bool LegacySupport
        {
            get { return legacySupport; }
            set { legacySupport = value; }
        }

        /// <summary>
        /// FitKey checks this first. While it is true, keys follow PadKeyLegacy and currentKeySize
        /// is ignored, so both ends of a message must use the same setting to derive the same key.
        /// </summary>
        private bool legacySupport = false;

        /// <summary>
        /// Encrypts a data stream to an encrypted stream using a key.
        /// </summary>
        /// <param name="inputStream">The data stream.</param>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="key">The key.</param>
        public abstract void EncryptStream(Stream inputStream, Stream encryptedStream, byte[] key);

        /// <summary>
        /// Encrypts a data stream to an encrypted stream using a key and IV.
        /// </summary>
        /// <param name="inputStream">The data stream.</param>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="key">The key.</param>
        /// <param name="iv">The iv.</param>
        public abstract void EncryptStream(Stream inputStream, Stream encryptedStream, byte[] key, byte[] iv);

        /// <summary>
        /// Decrypts a data stream from an encrypted stream using a key.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="decryptedStream">The decrypted stream.</param>
        /// <param name="key">The key.</param>
        public abstract void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key);

        /// <summary>
        /// Decrypts a data stream from an encrypted stream using a key and IV.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="decryptedStream">The decrypted stream.</param>
        /// <param name="key">The key.</param>
        /// <param name="iv">The iv.</param>
        public abstract void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key, byte[] iv);

        /// <summary>
        /// Encrypts the data with a key.
        /// </summary>
        /// <param name="inputData">The data.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public abstract byte[] EncryptBytes(byte[] inputData, byte[] key);

        /// <summary>
        /// Encrypts the data with a key and IV.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="key">The key.</param>
        /// <param name="IV">The iv.</param>
        /// <returns></returns>
        public abstract byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV);

        /// <summary>
        /// Decrypts the data with a key.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public abstract byte[] DecryptBytes(byte[] encryptedData, byte[] key);

        /// <summary>
        /// Decrypts the data with a key and IV.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="key">The key.</param>
        /// <param name="IV">The iv.</param>
        /// <returns></returns>
        public abstract byte[] DecryptBytes(byte[] encryptedData, byte[] key, byte[] IV);

        /// <summary>
        /// Gets the size of the currently set key.
        /// </summary>
        /// <value>The size of the key.</value>
        public int KeySize { get { return currentKeySize; } }

        /// <summary>
        /// Gets the size of the block cipher.
        /// </summary>
        /// <value>The size of the block cipher.</value>
        public int BlockSize { get { return blockSize; } }

        /// <summary>
        /// Returns the valid key sizes for the current algorithm in bytes.
        /// </summary>
        /// <returns></returns>
        public int[] AcceptedKeySizes()
        {

            // Returns the internal array itself, not a copy, so writing into it changes what
            // FitKey and PadKeyLegacy accept. It is null until Init has run.
            return validKeySizes;
        }

        /// <summary>
        /// Returns the valid key sizes for the current algorithm in bits.
        /// </summary>
        /// <returns></returns>
        public int[] AcceptedKeySizesInBits()
        {
            // Init fills this once with each byte size times eight, e.g. 16 becomes 128.
            return validKeySizesBits;
        }


        /// <summary>
        /// Gets the minimum size of the key.
        /// </summary>
        /// <returns></returns>
        public int GetMinKeySize()
        {
            // Relies on validKeySizes being ascending and non-empty, and throws if Init has not
            // run.
            return validKeySizes[0];
        }

        /// <summary>
        /// Gets the maximum size of the key.
        /// </summary>
        /// <returns></returns>
        public int GetMaxKeySize()
        {
            // Takes the last entry as the largest, which again assumes ascending order.
            return validKeySizes[validKeySizes.Length - 1];
        }

        /// <summary>
        /// Gets or sets the padding used during cipher operations.
        /// </summary>
        /// <value>The padding.</value>
        public CipherPaddingMode Padding { get { return padding; } set { padding = value; } }

        /// <summary>
        /// Gets or sets the mode under which the cipher operates.
        /// </summary>
        /// <value>The mode.</value>
        public CipherBlockMode Mode { get { return mode; } set { mode = value; } }

        /// <summary>
        /// Gets or sets the algorithm used to Digest password to encryption key.
        /// </summary>
        /// <value>The algorithm used to Digest password to encryption key.</value>
        public HashAlgorithms PasswordHashFunction
        {
            get { return hash; }
            set { hash = value; }
        }

        /// <summary>
        /// Gets or sets the custom padding lmplementation. This allows you to use custom padding,
        /// other than PKCS7, Zero Byte, ANSIX923.
        /// Used only when <see cref="CipherPaddingMode"/> is set to CUSTOM.
        /// </summary>
        /// <value>The custom padding lmplementation.</value>
        public IBlockCipherPadding CustomPaddinglmplementation { get { return customPaddingImplementation; } set { customPaddingImplementation = value; } }

        #region private part

        /// <summary>
        /// When SetupCipher receives this as true, a caller's byte key goes to the engine unchanged
        /// instead of being fitted.
        /// </summary>
        protected bool strictKeys;

        /// <summary>
        /// 1 MiB (1024 × 1024 bytes) per read. Each streaming or byte-array decrypt call allocates
        /// one such buffer whatever the input size.
        /// </summary>
        protected const int DEFAULT_BUFFER_SIZE = 1048576;

        private KeyHelper keyHelper = new KeyHelper();

        protected CipherPaddingMode padding = CipherPaddingMode.Pkcs7;

        protected CipherBlockMode mode = CipherBlockMode.CBC;

        protected HashAlgorithms hash = HashAlgorithms.SHA256;

        /// <summary>
        /// Read only when Padding is CustomPadding. Replacing it affects ciphers created
        /// afterwards, not ones already returned.
        /// </summary>
        private IBlockCipherPadding customPaddingImplementation = new ZeroBytePadding();

        /// <summary>
        /// Must hold sizes in bytes in ascending order, because FitKey and PadKeyLegacy take the
        /// first size larger than the key.
        /// </summary>
        protected int[] validKeySizes = null;

        protected int[] validKeySizesBits = null;

        /// <summary>
        /// Init sets this to the smallest accepted size. While it is positive, every non-legacy key
        /// is fitted to exactly this length.
        /// </summary>
        protected int currentKeySize;

        /// <summary>
        /// Stays zero until Init runs; before that, FitToBlockSize and ZeroIV produce empty arrays.
        /// </summary>
        protected int blockSize;

        /// <summary>
        /// Bouncy Castle implementation of the cipher.
        /// As we can extend <see cref="BaseCipher"/>,
        /// it is essential to have an access to the original block-cipher
        /// implementation.
        /// </summary>
        /// <returns></returns>
        internal abstract IBlockCipher CreateBlockCipher();

        /// <summary>
        /// The Bouncy Castle cipher for this engine in the chosen <see cref="Mode"/> and
        /// <see cref="Padding"/>, not yet initialised with a key. Stream modes take no padding.
        /// </summary>
        internal IBufferedCipher GetCipherInstance(bool forEncryption)
        {
            // Creates a fresh engine per call, so returned ciphers share no state and each needs
            // its own Init.
            IBlockCipher engine = CreateBlockCipher();
            // Converts the block size from bytes to bits, the unit the CFB and OFB wrappers take;
            // an 8-byte block gives 64.
            int bits = engine.GetBlockSize() * 8;
            switch (mode)
            {
                // Feedback and counter modes run the block cipher as a stream cipher. They return
                // before padding is considered and accept input of any length.
                case CipherBlockMode.CFB: return new BufferedBlockCipher(new CfbBlockCipher(engine, bits));
                // The CFB1 case builds CFB with an 8-bit feedback segment, so it advances one byte
                // per step rather than a full block.
                case CipherBlockMode.CFB1: return new BufferedBlockCipher(new CfbBlockCipher(engine, 8));
                case CipherBlockMode.OFB: return new BufferedBlockCipher(new OfbBlockCipher(engine, bits));
                case CipherBlockMode.CTR:
                // CTR and SIC share one construction and so produce identical output.
                case CipherBlockMode.SIC: return new BufferedBlockCipher(new SicBlockCipher(engine));
                case CipherBlockMode.GOFB: return new BufferedBlockCipher(new GOfbBlockCipher(engine));
                case CipherBlockMode.OPENPGPCFB: return new BufferedBlockCipher(new OpenPgpCfbBlockCipher(engine));
                // Ciphertext stealing over CBC keeps the output as long as the input, so no
                // padding is applied.
                case CipherBlockMode.CTS: return new CtsBlockCipher(new CbcBlockCipher(engine));
            }
            // Every mode not handled above, including any unlisted value, falls back to CBC; only
            // ECB is chosen explicitly.
            IBlockCipherMode blockMode = mode == CipherBlockMode.ECB ? (IBlockCipherMode)new EcbBlockCipher(engine) : new CbcBlockCipher(engine);
            // Padding applies only to the ECB and CBC constructions that reach this point.
            switch (padding)
            {
                // Without padding, the input must be a whole number of blocks, or the final step
                // throws DataLengthException.
                case CipherPaddingMode.NoPadding: return new BufferedBlockCipher(blockMode);
                case CipherPaddingMode.ISO10126: return new PaddedBufferedBlockCipher(blockMode, new ISO10126d2Padding());
                case CipherPaddingMode.ISO7816: return new PaddedBufferedBlockCipher(blockMode, new ISO7816d4Padding());
                case CipherPaddingMode.Tbc: return new PaddedBufferedBlockCipher(blockMode, new TbcPadding());
                case CipherPaddingMode.ANSIX923: return new PaddedBufferedBlockCipher(blockMode, new X923Padding());
                case CipherPaddingMode.ISO9797:
                // ISO9797 and Zeros map to the same zero-byte padding, so they give identical
                // output here.
                case CipherPaddingMode.Zeros: return new PaddedBufferedBlockCipher(blockMode, new ZeroBytePadding());
                // Uses whatever CustomPaddinglmplementation holds at the moment of this call.
                case CipherPaddingMode.CustomPadding: return new PaddedBufferedBlockCipher(blockMode, customPaddingImplementation);
                // Pkcs7 and any unlisted padding value end up here.
                default: return new PaddedBufferedBlockCipher(blockMode, new Pkcs7Padding());
            }
        }

        /// <summary>
        /// Zeros the IV.
        /// </summary>
        /// <returns></returns>
        protected byte[] ZeroIV()
        {
            // Returns a new array on each call, so callers may modify it.
            byte[] iv = new byte[BlockSize];
            return iv;
        }

        /// <summary>
        /// Used when IV is less than block size,
        /// to pad it to the currentBlockSize. If IV length 
        /// is greater, that it truncates it to currentBlockSize.
        /// When IV is not correct, GPG doesn't terminate it with "\n"
        /// fooling the consumer, that everything went ok.
        /// 
        /// !! Be advicent. !!
        /// </summary>
        /// <param name="iv">The iv.</param>
        /// <returns></returns>
        internal byte[] FitToBlockSize(byte[] iv)
        {
            // When the length already matches, the caller's own array is returned uncopied. A null
            // IV throws NullReferenceException here.
            if (iv.Length == this.BlockSize)
                return iv;

            byte[] newIV = new byte[BlockSize];
            // Copies the shorter of the two lengths. With an 8-byte block, a 5-byte IV gets three
            // zero bytes appended and a 12-byte IV keeps only its first 8.
            Array.Copy(iv, newIV, ((newIV.Length > iv.Length) ? iv.Length : newIV.Length));
            return newIV;
        }

        /// <summary>
        /// Fits the key to the current key size, or to the nearest accepted key size.
        /// Keys longer than the largest accepted size are truncated.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        internal byte[] FitKey(byte[] key)
        {
            // Legacy mode ignores currentKeySize and picks a size from validKeySizes instead.
            if (legacySupport)
                return PadKeyLegacy(key);

            // Init sets currentKeySize to the smallest accepted size, so the loops below run only
            // if it has been set to zero or less.
            if (currentKeySize > 0)
            {
                // With currentKeySize 16, a 32-byte digest keeps its first 16 bytes and a 10-byte
                // key gets six zero bytes appended.
                if (key.Length > currentKeySize)
                {
                    byte[] truncated = new byte[currentKeySize];
                    Array.Copy(key, truncated, truncated.Length);
                    return truncated;
                }
                // A key of exactly currentKeySize bytes is still copied into a new array.
                byte[] padded = new byte[currentKeySize];
                Array.Copy(key, padded, key.Length);
                return padded;
            }

            // An exact match is returned as the same array, uncopied.
            foreach (int size in validKeySizes)
            {
                if (key.Length == size)
                    return key;
            }

            // Takes the first size larger than the key, which is the nearest only because
            // validKeySizes is ascending.
            foreach (int size in validKeySizes)
            {
                if (key.Length < size)
                {
                    byte[] padded = new byte[size];
                    Array.Copy(key, padded, key.Length);
                    return padded;
                }
            }

            // Reached only when the key is longer than every accepted size; the leading bytes are
            // kept and the rest dropped.
            byte[] maxKey = new byte[GetMaxKeySize()];
            Array.Copy(key, maxKey, maxKey.Length);
            return maxKey;
        }

        /// <summary>
        /// Pads the key to the nearest accepted key size, the way
        /// legacy implementations do it.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        internal byte[] PadKeyLegacy(byte[] key)
        {
            // Same selection as the tail of FitKey. With the Blowfish sizes, a 20-byte key is
            // zero-padded to 24, a 32-byte key is returned unchanged and a 500-byte key is cut to
            // 448.
            foreach (int size in validKeySizes)
            {
                if (key.Length == size)
                    return key;
            }

            foreach (int size in validKeySizes)
            {
                if (key.Length < size)
                {
                    byte[] padded = new byte[size];
                    Array.Copy(key, padded, key.Length);
                    return padded;
                }
            }

            // Indexes validKeySizes directly, so an empty list throws IndexOutOfRangeException.
            byte[] maxKey = new byte[validKeySizes[validKeySizes.Length - 1]];
            Array.Copy(key, maxKey, maxKey.Length);
            return maxKey;
        }

        /// <summary>
        /// Initializes the specified valid key sizes.
        /// Must be called in constructor.
        /// </summary>
        /// <param name="validKeySizes">The valid key sizes.</param>
        /// <param name="blockSize">Size of the block.</param>
        protected void Init(int[] validKeySizes, int blockSize)
        {
            // Stores the caller's array by reference, so later changes to it show through
            // AcceptedKeySizes and key fitting.
            this.validKeySizes = validKeySizes;
            this.validKeySizesBits = new int[this.validKeySizes.Length];
            for (int i = 0; i < this.validKeySizes.Length; i++)
            {
                this.validKeySizesBits[i] = this.validKeySizes[i] * 8;
            }
            // Throws if the list is empty. Must run before any key or IV fitting.
            this.currentKeySize = this.validKeySizes[0];
            this.blockSize = blockSize;
        }

        /// <summary>
        /// Internals the encrypt bytes.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="cipher">The cipher.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.DataException" />
        protected byte[] InternalEncryptBytes(byte[] data, IBufferedCipher cipher)
        {
            try
            {
                // Disposing cStream also closes this stream, which is why ToArray is read after
                // the using block; ToArray still works on a closed MemoryStream.
                MemoryStream encrypted = new MemoryStream();

                Org.BouncyCastle.Crypto.IO.CipherStream cStream = new Org.BouncyCastle.Crypto.IO.CipherStream(encrypted, null, cipher);
                // Disposal runs the final block and writes the padding, so the output is complete
                // only once this block exits.
                using (cStream)
                {
                    cStream.Write(data, 0, data.Length);
                }
                return encrypted.ToArray();
            }
            catch (DataLengthException ex)
            {
                // Only DataLengthException is wrapped; InvalidCipherTextException and other errors
                // reach the caller unchanged.
                throw new NCiphers.Exceptions.DataException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Internals the decrypt bytes.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="cipher">The cipher.</param>
        /// <returns></returns>
        /// <exception cref="NCiphers.Exceptions.CipherException">Thrown when Invalid cipher text.</exception>
        /// <exception cref="NCiphers.Exceptions.DataException">Thrown when data can not be processed correctly.</exception>
        protected byte[] InternalDecryptBytes(byte[] encryptedData, IBufferedCipher cipher)
        {
            // Wraps the caller's array read-only, without copying it.
            var encrypted = new MemoryStream(encryptedData,false);
            try
            {

                MemoryStream decrypted = new MemoryStream();

                Org.BouncyCastle.Crypto.IO.CipherStream cStream = new Org.BouncyCastle.Crypto.IO.CipherStream(decrypted, null, cipher);


                // Feeds the cipher in chunks of up to 1 MiB, the same chunking the stream paths
                // use.
                byte[] buffer = new byte[BaseCipher.DEFAULT_BUFFER_SIZE];
                int nRead;
                while ((nRead = encrypted.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cStream.Write(buffer, 0, nRead);
                }
                // Close runs the final block, so a padding check failure surfaces on this call
                // rather than inside the loop.
                cStream.Close();
                encrypted.Close();
                return decrypted.ToArray();
            }
            catch (InvalidCipherTextException ex)
            {
                // Padding errors from the final block become CipherException.
                throw new NCiphers.Exceptions.CipherException(ex.Message, ex);
            }
            catch (Org.BouncyCastle.Crypto.DataLengthException ex)
            {
                // In modes that need whole blocks, input that is not a whole number of blocks
                // becomes DataException.
                throw new NCiphers.Exceptions.DataException(ex.Message, ex);
            }
        }

        #endregion
    }
}
