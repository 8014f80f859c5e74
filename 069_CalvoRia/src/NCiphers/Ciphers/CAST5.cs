/*
 * Wraps the BouncyCastle CAST5 engine behind string, byte-array, stream and file overloads that
 * encrypt or decrypt with either a raw key or a password. Every operation ends with a fresh
 * buffered cipher from the four-argument CreateCipher, which the other three overloads call. That
 * overload sizes the key when strict keys are off and initializes the engine with or without an IV
 * according to Mode. The cipher then goes to InternalEncryptBytes, InternalDecryptBytes or
 * CryptFileStreams. Password overloads first hash the password with the configured hash and pass
 * the digest through FitKey, and strings travel as UTF-8 plaintext and Base64 ciphertext.
 */
namespace NCiphers.Ciphers
{
	using System;
	using Org.BouncyCastle.Crypto;
	using Org.BouncyCastle.Crypto.Modes;
	using Org.BouncyCastle.Crypto.Paddings;
	using Org.BouncyCastle.Crypto.Engines;
	using Org.BouncyCastle.Crypto.Parameters;
	using Org.BouncyCastle.Crypto.IO;
	using System.IO;
	using System.Text;
	using NCiphers.Hashing;
	public class Cast5 : BaseCipher, ICipher
	{
		/// <summary>
		/// Computed once per type from a throwaway engine; CAST5 works on 8-byte blocks, so both
		/// the default IV below and BlockSize are 8 bytes.
		/// </summary>
		private static int blockSize = new Cast5Engine().GetBlockSize();	//64 bits
		/// <summary>
		/// Default IV for every overload that takes none: one zero-filled block, shared by
		/// encryption and decryption so that data encrypted without an IV decrypts without one.
		/// </summary>
		private byte[] initialValue = new byte[blockSize];
		/// <summary>
		/// Reported by GetMinKeySize and GetMaxKeySize only; key sizing in CreateCipher checks
		/// validKeySizes, not these bounds.
		/// </summary>
		private int minKeySize = 5;
		private int maxKeySize = 16;
		public Cast5()
		{
			// Lengths CreateCipher uses as they are when strict keys are off; any other length,
			// e.g. a 7-byte key, is passed to FitKey. Init receives these sizes and the block size
			// before the defaults below are set.
			validKeySizes = new int[] {5, 6, 8, 16 }; // in bytes
			Init(validKeySizes, blockSize);
			Padding = CipherPaddingMode.Pkcs7;
			Mode = CipherBlockMode.CBC;
			PasswordHashFunction = HashAlgorithms.SHA256;
		}

		/// <summary>
		/// Starts from the parameterless defaults, then writes the given mode straight to the
		/// field, so it replaces the CBC default.
		/// </summary>
		public Cast5(CipherBlockMode mode)
			: this()
		{
			this.mode = mode;
		}

		public int GetMinKeySize()
		{
			return minKeySize;
		}

		public int GetMaxKeySize()
		{
			return maxKeySize;
		}

		/// <summary>
		/// When true, the byte-key overloads hand the key to the engine unchanged; when false, a
		/// key whose length is not in validKeySizes is refitted. The CreateCipher overloads that
		/// take a password pass false whatever this is set to.
		/// </summary>
		public bool StrictKeys
		{
			get { return this.strictKeys; }
			set { this.strictKeys = value; }
		}




		public int BlockSize
		{
			get
			{
				return Cast5.blockSize;
			}
		}


		///<summary>Will automatically produce the encryption key and use it to encrypt the message</summary>
		public string EncryptString(string message, string password)
		{
			// The digest is fitted here and then goes through the byte-key EncryptBytes, where
			// StrictKeys applies. With StrictKeys off, that gives the same key DecryptString
			// derives from the password through CreateCipher(false, password), because both paths
			// apply FitKey to the digest and refit only a length not in validKeySizes.
			byte[] data = Encoding.UTF8.GetBytes(message);

			byte[] keyBytes = FitKey(HashTools.Digest(hash, password));
			string messageString = Convert.ToBase64String(EncryptBytes(data, keyBytes)); ;

			return messageString;
		}

		///<summary>Will automatically produce the encryption key and use it to encrypt the message</summary>
		public string EncryptString(string message, string password, byte[] IV)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);

			byte[] keyBytes = FitKey(HashTools.Digest(hash, password));
			// The IV overload of EncryptBytes goes straight to the four-argument CreateCipher with
			// the current StrictKeys value.
			string messageString = Convert.ToBase64String(EncryptBytes(data, keyBytes, IV));

			return messageString;
		}

		/// <summary>
		/// No hashing: the key bytes are used as given, subject to StrictKeys.
		/// </summary>
		public string EncryptString(string message, byte[] key)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			return Convert.ToBase64String(EncryptBytes(data, key));

		}

		public string EncryptString(string message, byte[] key, byte[] IV)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			return Convert.ToBase64String(EncryptBytes(data, key, IV));

		}

		public void EncryptFile(FileInfo file, FileInfo toFile, string password)
		{
			// The cipher is built before either file is opened, so an exception from key setup
			// leaves toFile uncreated and untruncated.
			IBufferedCipher ci = CreateCipher(true, password);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		public void EncryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV)
		{

			IBufferedCipher ci = CreateCipher(true, password, IV);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key)
		{
			IBufferedCipher ci = CreateCipher(true, key);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
		{
			// Like the other byte-key overloads that take an IV, this skips the three-argument
			// CreateCipher and passes StrictKeys explicitly.
			IBufferedCipher ci = CreateCipher(true, strictKeys, key, IV);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		///<summary>Symetrical encryption of the bytes in the input stream</summary>
		public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key)
		{

			// CryptFileStreams disposes its wrapper over encryptedStream, and BouncyCastle's
			// CipherStream disposes the stream it wraps, so the caller's output stream is closed
			// afterward.
			IBufferedCipher ci = CreateCipher(true, key);

			CryptFileStreams(dataStream, encryptedStream, ci);
		}

		public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(true, strictKeys, key, IV);

			CryptFileStreams(dataStream, encryptedStream, ci);
		}

		public void EncryptStream(Stream dataStream, Stream encryptedStream, string password)
		{

			IBufferedCipher ci = CreateCipher(true, password);

			CryptFileStreams(dataStream, encryptedStream, ci);
		}

		public void EncryptStream(Stream dataStream, Stream encryptedStream, string password, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(true, password, IV);

			CryptFileStreams(dataStream, encryptedStream, ci);
		}


		public byte[] EncryptBytes(byte[] data, string password)
		{
			IBufferedCipher ci = CreateCipher(true, password);

			return this.InternalEncryptBytes(data, ci);
		}

		public override byte[] EncryptBytes(byte[] data, byte[] key)
		{
			IBufferedCipher ci = CreateCipher(true, key);

			return this.InternalEncryptBytes(data, ci);
		}


		public override byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(true, strictKeys, key, IV);

			return this.InternalEncryptBytes(data, ci);
		}

		public byte[] EncryptBytes(byte[] data, string password, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(true, password, IV);

			return this.InternalEncryptBytes(data, ci);
		}


		/// <summary>
		/// Key, IV and Mode must match the ones used for encryption; padding is checked when the
		/// final block is processed.
		/// </summary>
		public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key)
		{
			IBufferedCipher ci = CreateCipher(false, key);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(false, strictKeys, key, IV);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		public void DecryptFile(FileInfo file, FileInfo toFile, string password)
		{
			IBufferedCipher ci = CreateCipher(false, password);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}

		public void DecryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(false, password, IV);

			using (Stream fileInStream = file.OpenRead())
			using (Stream fileOutStream = toFile.Create())
				CryptFileStreams(fileInStream, fileOutStream, ci);
		}


		///<summary>Symetrical decryption of the bytes in the input stream</summary>
		public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key)
		{
			IBufferedCipher ci = CreateCipher(false, key);

			CryptFileStreams(encryptedStream, decryptedStream, ci);
		}

		///<summary>Symetrical decryption of the bytes in the input stream</summary>
		public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(false, strictKeys, key, IV);

			CryptFileStreams(encryptedStream, decryptedStream, ci);
		}

		public void DecryptStream(Stream encryptedStream, Stream decryptedStream, string password)
		{
			IBufferedCipher ci = CreateCipher(false, password);

			CryptFileStreams(encryptedStream, decryptedStream, ci);
		}

		public void DecryptStream(Stream encryptedStream, Stream decryptedStream, string password, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(false, password, IV);

			CryptFileStreams(encryptedStream, decryptedStream, ci);
		}

		public string DecryptString(string encryptedMessage, byte[] key)
		{
			byte[] data = Convert.FromBase64String(encryptedMessage);
			// Convert.FromBase64String throws FormatException on text that is not Base64; after
			// UTF-8 decoding, every NUL character is removed, including any that were part of the
			// original message.
			return Encoding.UTF8.GetString(DecryptBytes(data, key)).Replace("\0", string.Empty);
		}

		public string DecryptString(string encryptedMessage, byte[] key, byte[] IV)
		{
			byte[] data = Convert.FromBase64String(encryptedMessage);
			return Encoding.UTF8.GetString(DecryptBytes(data, key, IV)).Replace("\0", string.Empty);
		}

		public string DecryptString(string encryptedMessage, string password)
		{
			byte[] data = Convert.FromBase64String(encryptedMessage);
			return Encoding.UTF8.GetString(DecryptBytes(data, password)).Replace("\0", string.Empty);
		}

		public string DecryptString(string encryptedMessage, string password, byte[] IV)
		{
			byte[] data = Convert.FromBase64String(encryptedMessage);
			return Encoding.UTF8.GetString(DecryptBytes(data, password, IV)).Replace("\0", string.Empty);
		}

		public override byte[] DecryptBytes(byte[] encryptedData, byte[] key)
		{
			IBufferedCipher ci = CreateCipher(false, key);

			return this.InternalDecryptBytes(encryptedData, ci);
		}

		public override byte[] DecryptBytes(byte[] encryptedData, byte[] key, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(false, strictKeys, key, IV);

			return this.InternalDecryptBytes(encryptedData, ci);
		}

		public byte[] DecryptBytes(byte[] encryptedData, string password)
		{
			IBufferedCipher ci = CreateCipher(false, password);

			return this.InternalDecryptBytes(encryptedData, ci);
		}

		public byte[] DecryptBytes(byte[] encryptedData, string password, byte[] IV)
		{
			IBufferedCipher ci = CreateCipher(false, password, IV);

			return this.InternalDecryptBytes(encryptedData, ci);
		}


		/// <summary>
		/// Copies input in DEFAULT_BUFFER_SIZE chunks; only the count Read returned is written, so
		/// a short last read is handled, and a return of 0 ends the loop.
		/// </summary>
		private void CryptFileStreams(Stream input, Stream output, IBufferedCipher ci)
		{
			// Only a write cipher is set, so each Write pushes bytes through ci into output.
			CipherStream st = new CipherStream(output, null, ci);

			try
			{

				int readedBytes;
				byte[] dataForRead = new byte[DEFAULT_BUFFER_SIZE];

				while ((readedBytes = input.Read(dataForRead, 0, dataForRead.Length)) > 0)
				{
					st.Write(dataForRead, 0, readedBytes);
				}
			}
			finally
			{
				// Disposing runs the cipher's final step and writes the last block with its
				// padding, so it sits in finally; without it the output would lack that block.
				st.Dispose();
			}

		}

		private IBufferedCipher CreateCipher(bool forEncryption, string password)
		{

			// The digest is fitted here, and the four-argument overload, called with strictKeys
			// false, refits it only if its length is not in validKeySizes.
			byte[] keyBytes = FitKey(HashTools.Digest(hash, password));

			// No IV given, so the shared zero block is used.
			return CreateCipher(forEncryption, false, keyBytes, initialValue);

		}

		private IBufferedCipher CreateCipher(bool forEncryption, byte[] key)
		{

			return CreateCipher(forEncryption, strictKeys, key, initialValue);

		}

		private IBufferedCipher CreateCipher(bool forEncryption, string password, byte[] iv)
		{

			byte[] keyBytes = FitKey(HashTools.Digest(hash, password));

			return CreateCipher(forEncryption, false, keyBytes, iv);

		}

		/// <summary>You can provide the bytes of the key only, or the bytes of the key plus the initialize value</summary>
		private IBufferedCipher CreateCipher(bool forEncryption, bool strictKeys, byte[] keyBytes, byte[] ivBytes)
		{
			// Array.IndexOf returns -1 for a length not listed: with strict keys off, a 7-byte key
			// is refitted while a 16-byte key is used whole. With strictKeys true, the engine gets
			// the key as is.
			if (!strictKeys && Array.IndexOf(validKeySizes, keyBytes.Length) < 0)
			{
				// match the key to one of the key sizes; a key of an accepted size is used whole
				keyBytes = FitKey(keyBytes);
			}


			IBufferedCipher ci = GetCipherInstance(forEncryption);

			// ECB takes only the key, so ivBytes is ignored in that mode; other modes get the IV,
			// which BouncyCastle's CBC requires to be exactly one block, 8 bytes here.
			if (Mode == CipherBlockMode.ECB)
			{
				ci.Init(forEncryption, new KeyParameter(keyBytes));
			}
			else
			{
				// normal
				ci.Init(forEncryption, new ParametersWithIV(new KeyParameter(keyBytes), ivBytes));
			}


			return ci;

		}




		/// <summary>
		/// Hands the base class a new CAST5 engine on each call.
		/// </summary>
		internal override IBlockCipher CreateBlockCipher()
        {
			return new Cast5Engine();
        }
	}
}
