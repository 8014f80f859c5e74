using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;

namespace NCiphers.Ciphers
{
    /// <summary>
    /// AES (Rijndael with a 16-byte block) with a 16, 24 or 32 byte key, in the given mode and
    /// PKCS7 padding, as <c>OpenSslCipher</c> uses it. A key of another length is fitted to the
    /// chosen size.
    /// </summary>
    public sealed class AES : BaseCipher
    {
        public AES(CipherBlockMode mode, int keySize)
            : base(mode)
        {
            this.Init(new int[] { 16, 24, 32 }, 16);
            this.currentKeySize = keySize;
        }

        public override void EncryptStream(Stream inputStream, Stream encryptedStream, byte[] key)
        {
            CryptData(inputStream, encryptedStream, SetupCipher(true, key, ZeroIV()));
        }

        public override void EncryptStream(Stream inputStream, Stream encryptedStream, byte[] key, byte[] iv)
        {
            CryptData(inputStream, encryptedStream, SetupCipher(true, key, iv));
        }

        public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key)
        {
            CryptData(encryptedStream, decryptedStream, SetupCipher(false, key, ZeroIV()));
        }

        public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key, byte[] iv)
        {
            CryptData(encryptedStream, decryptedStream, SetupCipher(false, key, iv));
        }

        public override byte[] EncryptBytes(byte[] inputData, byte[] key)
        {
            return InternalEncryptBytes(inputData, SetupCipher(true, key, ZeroIV()));
        }

        public override byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV)
        {
            return InternalEncryptBytes(data, SetupCipher(true, key, IV));
        }

        public override byte[] DecryptBytes(byte[] encryptedData, byte[] key)
        {
            return InternalDecryptBytes(encryptedData, SetupCipher(false, key, ZeroIV()));
        }

        public override byte[] DecryptBytes(byte[] encryptedData, byte[] key, byte[] IV)
        {
            return InternalDecryptBytes(encryptedData, SetupCipher(false, key, IV));
        }

        internal override IBlockCipher CreateBlockCipher()
        {
            return new AesEngine();
        }

        private IBufferedCipher SetupCipher(bool forEncryption, byte[] key, byte[] iv)
        {
            if (!strictKeys)
            {
                key = FitKey(key);
            }
            IBufferedCipher cipher = GetCipherInstance(forEncryption);
            if (mode == CipherBlockMode.ECB)
                cipher.Init(forEncryption, new KeyParameter(key));
            else
                cipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(key), FitToBlockSize(iv)));
            return cipher;
        }

        private void CryptData(Stream input, Stream output, IBufferedCipher cipher)
        {
            using (CipherStream cryptor = new CipherStream(output, null, cipher))
            {
                input.CopyTo(cryptor, DEFAULT_BUFFER_SIZE);
            }
        }
    }
}
