using System;
using System.IO;
using System.Text;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.IO;

using NCiphers.Hashing;

namespace NCiphers.Ciphers
{
	/// <summary>
	/// Des cipher
	/// <para>Key sizes: 8 bytes (56 effective bits)</para>
	/// <para>Block size: 8 bytes (64 bits)</para>
	/// <para>Available Modes are: ECB and CBC</para>
	/// <para>Available Paddings are: None, ZeroBytePadding, Pkcs7 and Iso10126</para>
	/// </summary>	
	public sealed class Des : BaseCipher, ICipher
	{		
		#region "Properties"
		/// <summary>
		/// Returns if the key must be strictly the size specified
		/// </summary> 
		public bool StrictKeys
		{
			// StrictKeys only affects the byte-key overloads. Every password path passes false to
			// Init, so a password digest always goes through FitKey whatever this is set to.
			get { return strictKeys; }
			set { strictKeys = value; }
		}

		/// <summary>
		/// Returns the block size of the algorithm
		/// </summary>
		public int BlockSize
		{
			// Set from DesEngine in the constructor, so it is 8 bytes. With Pkcs7 a 13-byte
			// message encrypts to 16 bytes, and a 16-byte message to 24, because a full block of
			// padding is added.
			get { return blockSize; }
		}
		#endregion

		#region "Constructor"
		/// <summary>
		/// Constructor
		/// </summary> 
		public Des()
		{
			// DES accepts only an 8-byte key. A SHA256 password digest is 32 bytes, so it cannot
			// be used as it is and must pass through FitKey.
			validKeySizes = new[] { 8 };
			Init(validKeySizes, new DesEngine().GetBlockSize());
			// These defaults are read each time Init builds a cipher. Changing Mode or Padding
			// later affects only operations started afterwards.
			Padding = CipherPaddingMode.Pkcs7;
			Mode = CipherBlockMode.CBC;
			// Password-based decryption only succeeds with the same hash function that was
			// selected when encrypting.
			PasswordHashFunction = HashAlgorithms.SHA256;
		}

		/// <summary>
		/// Constructor in which the operating mode can be specified
		/// </summary>
		/// <param name="mode">Operating mode</param>
		public Des(CipherBlockMode mode) : this()
		{
			// This runs after the parameterless constructor, so it replaces the CBC default.
			this.mode = mode;
		}
		#endregion

		#region "String methods"
		/// <summary>
		/// Encrypts a Unicode string. Will hash the password with SHA256 prior to using it
		/// </summary>
		/// <param name="message">Text message</param>
		/// <param name="password">Password to use</param>
		/// <returns>Encrypted text message in Base64 format</returns>
		public string EncryptString(string message, string password)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			// The digest uses whatever PasswordHashFunction is currently set to.
			byte[] key = HashTools.Digest(hash, password);
			// The key is fitted here because EncryptBytes(data, key) fits keys only when
			// StrictKeys is false. With StrictKeys on, the raw 32-byte digest would otherwise
			// reach Init unchanged.
			key = FitKey(key);
			// A 16-byte ciphertext becomes 24 Base64 characters.
			return Convert.ToBase64String(EncryptBytes(data, key));
		}

		/// <summary>
		///Encrypts a Unicode string. Will hash the password with SHA256 prior to using it
		/// </summary>
		/// <param name="message">Text message</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Base64 encoded encrypted text message</returns>
		public string EncryptString(string message, string password, byte[] IV)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			byte[] key = HashTools.Digest(hash, password);
			key = FitKey(key);
			return Convert.ToBase64String(EncryptBytes(data, key, IV));
		}

		/// <summary>
		/// Encrypts a Unicode string
		/// </summary>
		/// <param name="message">Text message</param>
		/// <param name="key">Key to be used</param>
		/// <returns>Base64 encoded encrypted text message</returns>
		public string EncryptString(string message, byte[] key)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			// Without an IV, the vector from ZeroIV() is used. The matching DecryptString must
			// also omit the IV, or pass that same vector.
			return Convert.ToBase64String(EncryptBytes(data, key));
		}

		/// <summary>
		/// Encrypts a Unicode string
		/// </summary>
		/// <param name="message">Text message</param>
		/// <param name="key">Key to be used</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Base64 encoded encrypted text message</returns>
		public string EncryptString(string message, byte[] key, byte[] IV)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			return Convert.ToBase64String(EncryptBytes(data, key, IV));
		}
		#endregion

		#region "File methods"

		/// <summary>
		/// Encrypts the content of a file
		/// </summary>
		/// <param name="file">File to encrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="password">Password to use</param>
		public void EncryptFile(FileInfo file, FileInfo toFile, string password)
		{
			// Password overloads ignore StrictKeys.
			IBufferedCipher cipher = Init(true, password);
			// Both streams are disposed when the using blocks end, even if encryption throws.
			// toFile.Create() truncates an existing destination file.
			using (Stream inputStream = file.OpenRead())
			using (Stream encryptedStream = toFile.Create()) InternalEncryptStream(inputStream, encryptedStream, cipher);
		}

		/// <summary>
		/// Encrypts the content of a file
		/// </summary>
		/// <param name="file">File to encrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		public void EncryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV)
		{
			IBufferedCipher cipher = Init(true, password, IV);
			using (Stream inputStream = file.OpenRead())
			using (Stream encryptedStream = toFile.Create()) InternalEncryptStream(inputStream, encryptedStream, cipher);
		}

		/// <summary>
		/// Encrypts the content of a file
		/// </summary>
		/// <param name="file">File to encrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="key">Key to use</param>
		public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key)
		{
			IBufferedCipher cipher = Init(true, key);
			using (Stream inputStream = file.OpenRead())
			using (Stream encryptedStream = toFile.Create()) InternalEncryptStream(inputStream, encryptedStream, cipher);
		}

		/// <summary>
		/// Encrypts the content of a file
		/// </summary>
		/// <param name="file">File to encrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		public void EncryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
		{
			// The current StrictKeys value is passed through. In ECB mode the IV is not used.
			IBufferedCipher cipher = Init(true, strictKeys, key, IV);
			using (Stream inputStream = file.OpenRead())
			using (Stream encryptedStream = toFile.Create()) InternalEncryptStream(inputStream, encryptedStream, cipher);
		}
		#endregion

		#region "Stream methods"		
		/// <summary>
		/// Encrypts a stream of data
		/// </summary>
		/// <param name="dataStream">Data to encrypt</param>
		/// <param name="encryptedStream">Destination</param>
		/// <param name="key">Key to use</param>
		public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key)
		{
			IBufferedCipher cipher = Init(true, key);
			// The caller's encryptedStream is closed when InternalEncryptStream disposes its
			// CipherStream, so nothing can be appended to it after this returns.
			InternalEncryptStream(dataStream, encryptedStream, cipher);
		}

		/// <summary>
		/// Encrypts a stream of data
		/// </summary>
		/// <param name="dataStream">Data to encrypt</param>
		/// <param name="encryptedStream">Destination</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		public override void EncryptStream(Stream dataStream, Stream encryptedStream, byte[] key, byte[] IV)
		{
			IBufferedCipher cipher = Init(true, strictKeys, key, IV);
			InternalEncryptStream(dataStream, encryptedStream, cipher);
		}

		/// <summary>
		/// Encrypts a stream of data
		/// </summary>
		/// <param name="dataStream">Data to encrypt</param>
		/// <param name="encryptedStream">Destination</param>
		/// <param name="password">Password to use</param>
		public void EncryptStream(Stream dataStream, Stream encryptedStream, string password)
		{
			IBufferedCipher cipher = Init(true, password);
			InternalEncryptStream(dataStream, encryptedStream, cipher);
		}

		/// <summary>
		/// Encrypts a stream of data
		/// </summary>
		/// <param name="dataStream">Data to encrypt</param>
		/// <param name="encryptedStream">Destination</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		public void EncryptStream(Stream dataStream, Stream encryptedStream, string password, byte[] IV)
		{
			IBufferedCipher cipher = Init(true, password, IV);
			InternalEncryptStream(dataStream, encryptedStream, cipher);
		}
		#endregion

		#region "Byte entry"
		/// <summary>
		/// Encrypts raw binary data
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		/// <param name="password">Password to use</param>
		/// <returns>Encrypted data</returns>
		public byte[] EncryptBytes(byte[] data, string password)
		{
			var cipher = Init(true, password);
			return InternalEncryptBytes(data, cipher);
		}

		/// <summary>
		/// Encrypts raw binary data
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		/// <param name="key">Key to use</param>
		/// <returns>Encrypted data</returns>
		public override byte[] EncryptBytes(byte[] data, byte[] key)
		{
			var cipher = Init(true, key);
			return InternalEncryptBytes(data, cipher);
		}

		/// <summary>
		/// Encrypts raw binary data
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Encrypted data</returns>
		public override byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV)
		{
			var cipher = Init(true, strictKeys, key, IV);
			return InternalEncryptBytes(data, cipher);
		}

		/// <summary>
		/// Encrypts raw binary data
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Encrypted data</returns>
		public byte[] EncryptBytes(byte[] data, string password, byte[] IV)
		{
			var cipher = Init(true, password, IV);
			return InternalEncryptBytes(data, cipher);
		}
		#endregion

		#region "File methods"

		/// <summary>
		/// Decrypts the contents of a file
		/// </summary>
		/// <param name="file">File to decrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="key">Key to use</param>
		public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key)
		{
			IBufferedCipher cipher = Init(false, key);

			// Decryption reuses InternalEncryptStream. The direction comes from Init(false, ...),
			// not from the helper.
			using (Stream inputStream = file.OpenRead())
			using (Stream outputStream = toFile.Create()) InternalEncryptStream(inputStream, outputStream, cipher);
		}

		/// <summary>
		/// Decrypts the contents of a file
		/// </summary>
		/// <param name="file">File to decrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		public void DecryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV)
		{
			IBufferedCipher cipher = Init(false, strictKeys, key, IV);

			using (Stream inputStream = file.OpenRead())
			using (Stream outputStream = toFile.Create()) InternalEncryptStream(inputStream, outputStream, cipher);
		}

		/// <summary>
		/// Decrypts the contents of a file
		/// </summary>
		/// <param name="file">File to decrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="password">Password to use</param>
		public void DecryptFile(FileInfo file, FileInfo toFile, string password)
		{
			IBufferedCipher cipher = Init(false, password);

			using (Stream inputStream = file.OpenRead())
			using (Stream outputStream = toFile.Create()) InternalEncryptStream(inputStream, outputStream, cipher);
		}

		/// <summary>
		/// Decrypts the contents of a file
		/// </summary>
		/// <param name="file">File to decrypt</param>
		/// <param name="toFile">Destination file</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		public void DecryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV)
		{
			IBufferedCipher cipher = Init(false, password, IV);

			using (Stream inputStream = file.OpenRead())
			using (Stream outputStream = toFile.Create()) InternalEncryptStream(inputStream, outputStream, cipher);
		}
		#endregion

		#region "Stream methods"		
		/// <summary>
		/// Decrypts a stream of data
		/// </summary>
		/// <param name="encryptedStream">Stream to decrypt</param>
		/// <param name="decryptedStream">Destination stream</param>
		/// <param name="key">Key to use</param>
		public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key)
		{
			IBufferedCipher cipher = Init(false, key);
			InternalEncryptStream(encryptedStream, decryptedStream, cipher);
		}

		/// <summary>
		/// Decrypts a stream of data
		/// </summary>
		/// <param name="encryptedStream">Stream to decrypt</param>
		/// <param name="decryptedStream">Destination stream</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		public override void DecryptStream(Stream encryptedStream, Stream decryptedStream, byte[] key, byte[] IV)
		{
			IBufferedCipher cipher = Init(false, strictKeys, key, IV);
			InternalEncryptStream(encryptedStream, decryptedStream, cipher);
		}

		/// <summary>
		/// Decrypts a stream of data
		/// </summary>
		/// <param name="encryptedStream">Stream to decrypt</param>
		/// <param name="decryptedStream">Destination stream</param>
		/// <param name="password">Password to use</param>
		public void DecryptStream(Stream encryptedStream, Stream decryptedStream, string password)
		{
			IBufferedCipher cipher = Init(false, password);
			InternalEncryptStream(encryptedStream, decryptedStream, cipher);
		}

		/// <summary>
		/// Decrypts a stream of data
		/// </summary>
		/// <param name="encryptedStream">Stream to decrypt</param>
		/// <param name="decryptedStream">Destination stream</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		public void DecryptStream(Stream encryptedStream, Stream decryptedStream, string password, byte[] IV)
		{
			IBufferedCipher cipher = Init(false, password, IV);
			InternalEncryptStream(encryptedStream, decryptedStream, cipher);
		}
		#endregion

		#region "String methods"
		/// <summary>
		/// Decrypts a Base64 encoded string
		/// </summary>
		/// <param name="encryptedMessage">Base64 encoded string to decrypt</param>
		/// <param name="key">Key to use</param>
		/// <returns>Unicode string</returns>
		public string DecryptString(string encryptedMessage, byte[] key)
		{
			// Throws FormatException when the input is not valid Base64.
			byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
			// Every NUL character is removed from the decoded text, not only trailing ones. A
			// message that itself contains NUL characters does not round-trip unchanged.
			return Encoding.UTF8.GetString(DecryptBytes(encryptedData, key)).Replace("\0", string.Empty);
		}

		/// <summary>
		/// Decrypts a Base64 encoded string
		/// </summary>
		/// <param name="encryptedMessage">Base64 encoded string to decrypt</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Unicode string</returns>
		public string DecryptString(string encryptedMessage, byte[] key, byte[] IV)
		{
			byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
			return Encoding.UTF8.GetString(DecryptBytes(encryptedData, key, IV)).Replace("\0", string.Empty);
		}

		/// <summary>
		/// Decrypts a Base64 encoded string
		/// </summary>
		/// <param name="encryptedMessage">Base64 encoded string to decrypt</param>
		/// <param name="password">Password to use</param>
		/// <returns>Unicode string</returns>
		public string DecryptString(string encryptedMessage, string password)
		{
			byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
			return Encoding.UTF8.GetString(DecryptBytes(encryptedData, password)).Replace("\0", string.Empty);
		}

		/// <summary>
		/// Decrypts a Base64 encoded string
		/// </summary>
		/// <param name="encryptedMessage">Base64 encoded string to decrypt</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Unicode string</returns>
		public string DecryptString(string encryptedMessage, string password, byte[] IV)
		{
			byte[] encryptedData = Convert.FromBase64String(encryptedMessage);
			return Encoding.UTF8.GetString(DecryptBytes(encryptedData, password, IV)).Replace("\0", string.Empty);
		}
		#endregion

		#region "Byte entry"
		/// <summary>
		/// Decryptes raw binary data
		/// </summary>
		/// <param name="encryptedData">Encrypted data to decrypt</param>
		/// <param name="key">Key to use</param>
		/// <returns>Decrypted data</returns>
		public override byte[] DecryptBytes(byte[] encryptedData, byte[] key)
		{
			var cipher = Init(false, key);
			return InternalDecryptBytes(encryptedData, cipher);
		}

		/// <summary>
		/// Decryptes raw binary data
		/// </summary>
		/// <param name="encryptedData">Encrypted data to decrypt</param>
		/// <param name="key">Key to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Decrypted data</returns>
		public override byte[] DecryptBytes(byte[] encryptedData, byte[] key, byte[] IV)
		{
			var cipher = Init(false, strictKeys, key, IV);
			return InternalDecryptBytes(encryptedData, cipher);
		}

		/// <summary>
		/// Decryptes raw binary data
		/// </summary>
		/// <param name="encryptedData">Encrypted data to decrypt</param>
		/// <param name="password">Password to use</param>
		/// <returns>Decrypted data</returns>
		public byte[] DecryptBytes(byte[] encryptedData, string password)
		{
			var cipher = Init(false, password);
			return InternalDecryptBytes(encryptedData, cipher);
		}

		/// <summary>
		/// Decryptes raw binary data
		/// </summary>
		/// <param name="encryptedData">Encrypted data to decrypt</param>
		/// <param name="password">Password to use</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Decrypted data</returns>
		public byte[] DecryptBytes(byte[] encryptedData, string password, byte[] IV)
		{
			var cipher = Init(false, password, IV);
			return InternalDecryptBytes(encryptedData, cipher);
		}
		#endregion

		#region "Initialization"

		/// <summary>
		/// Serves both directions; the cipher was already set up for encryption or decryption by
		/// Init. Disposing the CipherStream runs DoFinal, which writes the last, padded block and
		/// closes encryptedStream. Until then the output is incomplete.
		/// </summary>
		void InternalEncryptStream(Stream inputStream, Stream encryptedStream, IBufferedCipher cipher)
		{
			CipherStream cs = new CipherStream(encryptedStream, null, cipher);
			using (cs)
			{
				int read;
				// Read may return fewer bytes than the buffer holds, so only the count read is
				// written, and a return of 0 ends the loop. An empty input still produces one full
				// 8-byte padding block under Pkcs7.
				var buffer = new byte[DEFAULT_BUFFER_SIZE];
				while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0) cs.Write(buffer, 0, read);
			}
		}

		IBufferedCipher Init(bool forEncryption, string password)
		{
			byte[] key = HashTools.Digest(hash, password);
			// Passing false here means the digest is always fitted to the DES key size.
			return Init(forEncryption, false, key, ZeroIV());
		}

		IBufferedCipher Init(bool forEncryption, byte[] key)
		{
			return Init(forEncryption, strictKeys, key, ZeroIV());
		}

		IBufferedCipher Init(bool forEncryption, string password, byte[] IV)
		{
			byte[] key = HashTools.Digest(hash, password);
			return Init(forEncryption, false, key, IV);
		}

		/// <summary>
		/// The strictKeys parameter hides the field of the same name. Key-only overloads pass the
		/// field, while password overloads always pass false.
		/// </summary>
		IBufferedCipher Init(bool forEncryption, bool strictKeys, byte[] key, byte[] IV)
		{
			// In strict mode the key reaches the engine unchanged, so it must already be one of
			// validKeySizes.
			if (!strictKeys) key = FitKey(key);

			IBufferedCipher myCipher = GetCipherInstance(forEncryption);

			// ECB takes no IV, so any IV supplied is dropped. Every other mode receives it through
			// ParametersWithIV.
			if (mode == CipherBlockMode.ECB) myCipher.Init(forEncryption, new KeyParameter(key));
			else myCipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(key), IV));

			return myCipher;
		}
		#endregion		
	
		/// <summary>
		/// Supplies the DES engine to the base class.
		/// </summary>
		internal override IBlockCipher CreateBlockCipher()
		{
			return new DesEngine();
		}
	}
}
