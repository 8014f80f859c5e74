using System;
using System.Text;
using System.IO;

using Org.BouncyCastle.Bcpg.OpenPgp;

using CalvoRia.BC;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// This class provides OpenPGP encryption, decryption, signing and verification.<br />
	/// The algorithms used to encrypt or decrypt the data are:<br />
	/// Public Key: DSA or RSA<br />
	/// Symmetric: Twofish, CAST5, Blowfish, SAFER, DES, AES-128, AES-192 and AES-256<br />
	/// Compression: ZIP and ZLIB<br />
	/// Hash: MD5, SHA-1, RIPEMD-160, MD2, TIGER, SHA-256, SHA-384 and SHA-512
	/// </summary>
	public partial class PGPLib : IDisposable
	{
		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="publicKeyStream">encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			Stream publicKeyStream,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(publicKeyStream, "publicKeyStream");

			// Only a single key is read from this stream, and it is wrapped in a one-element
			// array, because InternalEncryptStream always takes an array of recipients.
			PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
			// This overload passes false for the integrity check, unlike the string-key overload,
			// which defaults to true.
			InternalEncryptStream(
				dataStream,
				this.defaultFileNameLabel,
				new PgpPublicKey[] { publicKey },
				outputStream,
				asciiArmor,
				false,
				false,
				null);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="publicKeyStream">encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		/// <param name="withIntegrityCheck">whether the data should be integrity protected</param>
		public void EncryptStream
			(Stream dataStream,
			Stream publicKeyStream,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(publicKeyStream, "publicKeyStream");

			PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
			InternalEncryptStream(
				dataStream,
				this.defaultFileNameLabel,
				new PgpPublicKey[] { publicKey },
				outputStream,
				asciiArmor,
				withIntegrityCheck,
				false,
				null);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="publicKeyFile">encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		/// <param name="withIntegrityCheck">whether the data should be integrity protected</param>
		public void EncryptStream
			(Stream dataStream,
			string publicKeyFile,
			Stream outputStream,
			bool asciiArmor = false,
			bool withIntegrityCheck = true)
		{

			// A file path or an armored key string can be given; the stream it yields is disposed
			// here once encryption returns.
			using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
			{
				this.EncryptStream(dataStream, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="publicKeyStreams">array of encryption keys</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		/// <param name="withIntegrityCheck">whether the data should be integrity protected</param>
		public void EncryptStream
			(Stream dataStream,
			Stream[] publicKeyStreams,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			// PGPLib.CONSOLE is passed as the internal file name label, so this overload never
			// uses defaultFileNameLabel.
			this.EncryptStream(
				dataStream,
				PGPLib.CONSOLE,
				publicKeyStreams,
				outputStream,
				asciiArmor,
				withIntegrityCheck);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="publicKeyStreams">array of encryption keys</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		/// <param name="withIntegrityCheck">whether the data should be integrity protected</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			Stream[] publicKeyStreams,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{
			// The array itself is checked, but the elements are not, so a null entry reaches
			// ReadPublicKeyForEncryption.
			CheckEmptyParam(publicKeyStreams, "publicKeyStreams");

			// Keys keep the order of the input streams, so recipient i matches stream i; all
			// streams are read before any output is written.
			PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
			for (int i = 0; i < publicKeys.Length; i++)
			{
				publicKeys[i] = ReadPublicKeyForEncryption(publicKeyStreams[i]);
			}
			InternalEncryptStream(
				dataStream,
				internalFileNameLabel,
				publicKeys,
				outputStream,
				asciiArmor,
				withIntegrityCheck,
				false,
				null);
		}


		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="internalFileName">file name</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="userId">encryption key user id</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileName,
			KeyStore keyStore,
			string userId,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] publicKey = ReadPublicKeysForEncryption(keyStore, userId);
			// The integrity setting comes from the instance field integrityCheck, not from a
			// parameter, so it follows whatever the object was set to.
			InternalEncryptStream(
				dataStream,
				internalFileName,
				publicKey,
				outputStream,
				asciiArmor,
				this.integrityCheck,
				false,
				null);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="internalFileName">file name</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileName,
			KeyStore keyStore,
			string[] userIds,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, userIds);
			InternalEncryptStream(
				dataStream,
				internalFileName,
				publicKeys,
				outputStream,
				asciiArmor,
				this.integrityCheck,
				false,
				null);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="internalFileName">file name</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileName,
			KeyStore keyStore,
			string[] userIds,
			Stream outputStream,
			bool asciiArmor,
			bool integrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, userIds);
			// The integrityCheck parameter hides the instance field of the same name, so the
			// caller's value is the one used.
			InternalEncryptStream(
				dataStream,
				internalFileName,
				publicKeys,
				outputStream,
				asciiArmor,
				integrityCheck,
				false,
				null);
		}


		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="userId">encryption key userId</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		/// <param name="withIntegrityCheck">whether the data should be integrity protected</param>
		public void EncryptStream
			(Stream dataStream,
			KeyStore keyStore,
			string userId,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck = true)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] publicKey = ReadPublicKeysForEncryption(keyStore, userId);
			// This is the only overload here that passes a new Interrupt instead of null.
			InternalEncryptStream(
				dataStream,
				this.defaultFileNameLabel,
				publicKey,
				outputStream,
				asciiArmor,
				withIntegrityCheck,
				false,
				new Interrupt());
		}


		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="internalFileName">file name</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="keyId">keyid of the encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileName,
			KeyStore keyStore,
			long keyId,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] publicKey = ReadPublicKeysForEncryption(keyStore, keyId);
			// The integrityCheck here is the instance field, since this overload has no parameter
			// of that name.
			InternalEncryptStream(
				dataStream,
				internalFileName,
				publicKey,
				outputStream,
				asciiArmor,
				integrityCheck,
				false,
				null);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="internalFileName">file name</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="keyId">keyid of the encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		/// <param name="withIntegrityCheck">whether the data should be integrity protected</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileName,
			KeyStore keyStore,
			long keyId,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] publicKey = ReadPublicKeysForEncryption(keyStore, keyId);
			InternalEncryptStream(
				dataStream,
				internalFileName,
				publicKey,
				outputStream,
				asciiArmor,
				withIntegrityCheck,
				false,
				null);
		}


		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="internalFileName">file name</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="keyIds">keyids of the encryption keys</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			string internalFileName,
			KeyStore keyStore,
			long[] keyIds,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");
			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, keyIds);

			InternalEncryptStream(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, integrityCheck, false, null);
		}


		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="keyId">keyid of the encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			KeyStore keyStore,
			long keyId,
			Stream outputStream,
			bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			// Key store lookup is delegated to the internal-file-name overload with
			// defaultFileNameLabel; the repeated null check happens there as well.
			EncryptStream(dataStream, this.defaultFileNameLabel, keyStore, keyId, outputStream, asciiArmor);
		}

		/// <summary>
		/// Encrypt from sourceData stream into a destStream using public key encryption.
		/// </summary>
		/// <param name="dataStream">stream supplying the data to be encrypted</param>
		/// <param name="keyStore">containing public key</param>
		/// <param name="keyId">keyid of the encryption key</param>
		/// <param name="outputStream">stream where encrypted data will be written</param>
		/// <param name="asciiArmor">whether the data should be ASCII armored</param>
		public void EncryptStream
			(Stream dataStream,
			KeyStore keyStore,
			long keyId,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityProtection)
		{

			CheckEmptyParam(keyStore, "keyStore");
			// Same as the overload above, but the integrity flag comes from the caller instead of
			// the instance field.
			EncryptStream(dataStream, this.defaultFileNameLabel, keyStore, keyId, outputStream, asciiArmor, withIntegrityProtection);
		}

		/// <summary>
		/// Signs the input string with the privateKeyString and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <param name="privateKey">corresponding to file path or PEM encoded string</param>
		/// <param name="password">to unlock the private key</param>
		/// <param name="publicKey">corresponding to file path or PEM encoded string</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptString
			(string inputString,
			string privateKey,
			string password,
			string publicKey)
		{

			// If both arguments name existing files, the key-file overload handles them; otherwise
			// both are taken as armored key text, so one path and one armored key together fall to
			// the text branch.
			if (File.Exists(privateKey) && File.Exists(publicKey))
			{
				return SignAndEncryptString(inputString, new FileInfo(privateKey), password, new FileInfo(publicKey));
			}

			// means we have PEM as input
			bool asciiArmor = true;

			// The input string is encoded as UTF-8, and the result is decoded as UTF-8 too, so the
			// round trip keeps non-ASCII text.
			MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
			// The 1 MB figure is only the initial capacity; a MemoryStream grows past it when the
			// output is larger.
			MemoryStream outputStream = new MemoryStream(1024 * 1024);

			// Key text is converted with BaseLib.AsciiGetBytes, unlike the UTF-8 input data, so
			// armored key text is expected to be plain ASCII.
			using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
			{
				using (Stream publicKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(publicKey)))
				{
					// The literal name "text.txt" is stored as the internal file name;
					// DateTime.Now gives local time here, while the stream overloads pass
					// DateTime.UtcNow.
					InternalSignAndEncryptStream(sourceData, "text.txt", privateKeyStream, password, string.Empty,
						new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor, this.integrityCheck);
				}
			}

			// ToArray copies the whole buffer, so the returned string covers all armored output no
			// matter where the stream position ends.
			return BaseLib.UTF8GetString(outputStream.ToArray());
		}

		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <param name="privateKeyStream">the private key used to sign</param>
		/// <param name="password">to unlock the private key</param>
		/// <param name="publicKeyStream">the public key used to encrypt</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptString
			(string inputString,
			Stream privateKeyStream,
			string password,
			Stream publicKeyStream)
		{

			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");
			bool asciiArmor = true;

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					InternalSignAndEncryptStream(sourceData, "text.txt", privateKeyStream, password, string.Empty,
						new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor, this.integrityCheck);

					return BaseLib.UTF8GetString(outputStream.ToArray());
				}
			}
		}

		/// <summary>
		/// Signs the input string with the privateKeyString and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <param name="privateKeyStream">the private key used to sign</param>
		/// <param name="password">to unlock the private key</param>
		/// <param name="publicKeyStream">the public key used to encrypt</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptStringV3
			(string inputString,
			Stream privateKeyStream,
			string password,
			Stream publicKeyStream)
		{

			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");
			bool asciiArmor = true;

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					// V3 takes no integrity flag, so this path does not read the instance
					// integrityCheck setting.
					InternalSignAndEncryptStreamV3(sourceData, "text.txt", privateKeyStream, password, string.Empty,
						new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor);

					return BaseLib.UTF8GetString(outputStream.ToArray());
				}
			}
		}


		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptString
			(string inputString,
			KeyStore keyStore,
			string privateSigningKeyUserId,
			string privateSigningKeyPassword,
			string publicEncryptionKeyUserId)
		{

			CheckEmptyParam(keyStore, "keyStore");
			bool asciiArmor = true;

			// Recipient keys are resolved before any stream is opened, so a failed lookup throws
			// before the private ring stream is created.
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserId);
			bool containsEmbededFileName = false;

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					// createPrivateRingStream builds a stream holding the signing key picked from
					// the store, so the internal routine can read it in the same way as a key
					// file; it is disposed after signing.
					using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyUserId))
					{
						// containsEmbededFileName is false, and the last argument is a null
						// interrupt, in every key-store string overload.
						InternalSignAndEncryptStream(sourceData, "text.txt", keyOut, privateSigningKeyPassword, string.Empty,
							recipientKeys, outputStream, DateTime.Now, asciiArmor, this.integrityCheck, containsEmbededFileName, null);
						return BaseLib.UTF8GetString(outputStream.ToArray());
					}
				}
			}
		}

		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptString
			(string inputString,
			KeyStore keyStore,
			string privateSigningKeyUserId,
			string privateSigningKeyPassword,
			string[] publicEncryptionKeyUserIds)
		{

			CheckEmptyParam(keyStore, "keyStore");
			bool asciiArmor = true;

			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserIds);
			bool containsEmbededFileName = false;

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyUserId))
					{
						InternalSignAndEncryptStream(sourceData, "text.txt", keyOut, privateSigningKeyPassword, string.Empty,
							recipientKeys, outputStream, DateTime.Now, asciiArmor, this.integrityCheck, containsEmbededFileName, null);
						return BaseLib.UTF8GetString(outputStream.ToArray());
					}
				}
			}
		}

		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptString
			(string inputString,
			KeyStore keyStore,
			string privateSigningKeyUserId,
			string privateSigningKeyPassword,
			long[] publicEncryptionKeyIds)
		{

			CheckEmptyParam(keyStore, "keyStore");
			bool asciiArmor = true;

			bool containsEmbededFileName = false;
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyIds);

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyUserId))
					{
						InternalSignAndEncryptStream(sourceData, "text.txt", keyOut, privateSigningKeyPassword, string.Empty,
							recipientKeys, outputStream, DateTime.Now, asciiArmor, this.integrityCheck, containsEmbededFileName, null);
						return BaseLib.UTF8GetString(outputStream.ToArray());
					}
				}
			}
		}

		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptString
			(string inputString,
			KeyStore keyStore,
			long privateSigningKeyId,
			string privateSigningKeyPassword,
			long publicEncryptionKeyId)
		{

			CheckEmptyParam(keyStore, "keyStore");
			bool asciiArmor = true;

			bool containsEmbededFileName = false;
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyId))
					{
						InternalSignAndEncryptStream(sourceData, "text.txt", keyOut, privateSigningKeyPassword, string.Empty,
							recipientKeys, outputStream, DateTime.Now, asciiArmor, this.integrityCheck, containsEmbededFileName, null);
						// This overload and the V3 ones below pass the MemoryStream itself to
						// BaseLib.UTF8GetString instead of a ToArray copy.
						return BaseLib.UTF8GetString(outputStream);
					}
				}
			}
		}

		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptStringV3
			(string inputString,
			KeyStore keyStore,
			string privateSigningKeyUserId,
			string privateSigningKeyPassword,
			string publicEncryptionKeyUserId)
		{

			CheckEmptyParam(keyStore, "keyStore");

			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserId);
			bool asciiArmor = true;

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyUserId))
					{
						InternalSignAndEncryptStreamV3(sourceData, "text.txt", keyOut, privateSigningKeyPassword, string.Empty,
							recipientKeys, outputStream, DateTime.Now, asciiArmor);
						return BaseLib.UTF8GetString(outputStream);
					}
				}
			}
		}

		/// <summary>
		/// Signs the input string and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="inputString">the data to be signed</param>
		/// <returns>signed-encrypted string (PEM encoded)</returns>
		public string SignAndEncryptStringV3
			(string inputString,
			KeyStore keyStore,
			long privateSigningKeyId,
			string privateSigningKeyPassword,
			long publicEncryptionKeyId)
		{

			CheckEmptyParam(keyStore, "keyStore");
			bool asciiArmor = true;

			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

			using (MemoryStream sourceData = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyId))
					{
						InternalSignAndEncryptStreamV3(sourceData, "text.txt", keyOut, privateSigningKeyPassword, string.Empty,
							recipientKeys, outputStream, DateTime.Now, asciiArmor);
						return BaseLib.UTF8GetString(outputStream);
					}
				}
			}
		}

		/// <summary>
		/// Signs the data in the input stream and stores outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="privateKeyStream">the private key used to sign</param>
		/// <param name="privateKeyPassword">user password for the signing key</param>
		/// <param name="publicKeyStream">the public key used to encrypt</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			Stream privateKeyStream,
			string privateKeyPassword,
			Stream publicKeyStream,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");

			// Stream overloads stamp the signature time with DateTime.UtcNow; the string overloads
			// above use DateTime.Now.
			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
					new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Signs the data in the input stream and stores outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="privateKey">file or PEM private key to be used to sign</param>
		/// <param name="privateKeyPassword">user password for the signing key</param>
		/// <param name="publicKey">file or PEM public key to be used to encrypt</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			string privateKey,
			string privateKeyPassword,
			string publicKey,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(privateKey, "privateKey");
			CheckEmptyParam(publicKey, "publicKey");

			// Both key streams are opened before signing starts and are disposed together when the
			// using block ends, including when an exception is thrown.
			using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKey, "privateKey"))
			using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
			{
				InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
					new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="privateKeyStream">the private key used to sign</param>
		/// <param name="privateKeyPassword">user password for the signing key</param>
		/// <param name="publicKeyStream">the public key used to encrypt</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			Stream privateKeyStream,
			string privateKeyPassword,
			Stream publicKeyStream,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");

			InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
					new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="privateKeyStream">the private key used to sign</param>
		/// <param name="privateKeyPassword">user password for the signing key</param>
		/// <param name="publicKeyStreams">the public keys used to encrypt</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			Stream privateKeyStream,
			string privateKeyPassword,
			Stream[] publicKeyStreams,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStreams, "publicKeyStreams");

			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
					publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="signingPrivateKeyUserId">the user who signs</param>
		/// <param name="signingPrivateKeyPassword">user password for the signing key</param>
		/// <param name="encryptionPublicKeyUserIds">public keyring "userid"</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			string signingPrivateKeyUserId,
			string signingPrivateKeyPassword,
			string encryptionPublicKeyUserIds,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeyUserIds);
			bool containsEmbededFileName = false;

			using (Stream keyOut = createPrivateRingStream(keyStore, signingPrivateKeyUserId))
			{
				InternalSignAndEncryptStream(dataStream, internalFileNameLabel, keyOut, signingPrivateKeyPassword, string.Empty,
					recipientKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, containsEmbededFileName, null);
			}
		}

		/// <summary>
		/// Signs the data in the input stream and stores outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="signingPrivateKeyUserId">the user who signs</param>
		/// <param name="signingPrivateKeyPassword">user password for the signing key</param>
		/// <param name="encryptionPublicKeysUserIds">public keyring "userids"</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			string signingPrivateKeyUserId,
			string signingPrivateKeyPassword,
			string[] encryptionPublicKeysUserIds,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			// This stream is created without a using block, unlike the single-user-id overload
			// above, so it is not disposed here.
			Stream keyOut = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);
			bool containsEmbededFileName = false;

			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, keyOut, signingPrivateKeyPassword, string.Empty,
				recipientKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, containsEmbededFileName, null);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			long privateSigningKeyId,
			string privateKeyPassword,
			long publicEncryptionKeyId,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);
			bool containsEmbededFileName = false;

			using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyId))
			{
				InternalSignAndEncryptStream(dataStream, internalFileNameLabel, keyOut, privateKeyPassword, string.Empty,
					recipientKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, containsEmbededFileName, null);

			}
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			KeyStore keyStore,
			long privateSigningKeyId,
			string privateKeyPassword,
			long publicEncryptionKeyId,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);
			bool containsEmbededFileName = false;

			using (Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyId))
			{
				InternalSignAndEncryptStream(dataStream, defaultFileNameLabel, keyOut, privateKeyPassword, string.Empty,
					recipientKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, containsEmbededFileName, null);
			}
		}

		/// <summary>
		/// Signs the data in the input stream and stores outputs the {signed-encrypted} result.
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="signingKeyId">the id of key who signs</param>
		/// <param name="signingKeyPassword">user password for the signing key</param>
		/// <param name="encryptionKeysIds">key ids of the encryption keys</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		/// <param name="withIntegrityCheck">whether to cryptographically protect the result</param>
		public void SignAndEncryptStream
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			long signingKeyId,
			string signingKeyPassword,
			long[] encryptionKeysIds,
			Stream outputStream,
			bool asciiArmor,
			bool withIntegrityCheck)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			// Here the signing stream is created before the recipient lookup, so a lookup failure
			// throws after the stream already exists.
			Stream keyOut = createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);
			bool containsEmbededFileName = false;

			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, keyOut, signingKeyPassword, string.Empty,
				recipientKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, containsEmbededFileName, null);
		}


		/// <summary>
		/// Signs the data in the input stream and stores outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="privateKeyStream">the private key used to sign</param>
		/// <param name="privateKeyPassword">user password for the signing key</param>
		/// <param name="publicKeyStream">the public key used to encrypt</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		public void SignAndEncryptStreamV3
			(Stream dataStream,
			string internalFileNameLabel,
			Stream privateKeyStream,
			string privateKeyPassword,
			Stream publicKeyStream,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");
			CheckEmptyParam(dataStream, "dataStream");

			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty,
					new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="signingPrivateKeyUserId">the user who signs</param>
		/// <param name="signingPrivateKeyPassword">user password for the signing key</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		public void SignAndEncryptStreamV3
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			string signingPrivateKeyUserId,
			string signingPrivateKeyPassword,
			string encryptionPublicKeyUserIds,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			// The signing ring stream is opened before the recipient keys are read, and this
			// method never disposes it.
			Stream keyOut = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeyUserIds);

			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, keyOut, signingPrivateKeyPassword, string.Empty,
				recipientKeys, outputStream, DateTime.UtcNow, asciiArmor);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="signingPrivateKeyUserId">the user who signs</param>
		/// <param name="signingPrivateKeyPassword">user password for the signing key</param>
		/// <param name="encryptionPublicKeysUserIds">public keyring "userids"</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		public void SignAndEncryptStreamV3
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			string signingPrivateKeyUserId,
			string signingPrivateKeyPassword,
			string[] encryptionPublicKeysUserIds,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			Stream keyOut = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, keyOut, signingPrivateKeyPassword, string.Empty,
				recipientKeys, outputStream, DateTime.UtcNow, asciiArmor);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		public void SignAndEncryptStreamV3
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			long privateSigningKeyId,
			string privateKeyPassword,
			long publicEncryptionKeyId,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			Stream keyOut = createPrivateRingStream(keyStore, privateSigningKeyId);
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyId);

			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, keyOut, privateKeyPassword, string.Empty,
				recipientKeys, outputStream, DateTime.UtcNow, asciiArmor);
		}

		/// <summary>
		/// Signs the data in the input stream and outputs the {signed-encrypted} result.
		/// This function uses the new signed-hash components v3 which can be ignored by some recipients
		/// </summary>
		/// <param name="dataStream">data to be signed</param>
		/// <param name="outputStream">output stream to store the result</param>
		/// <param name="asciiArmor">whether to ASCII Armor the result</param>
		public void SignAndEncryptStreamV3
			(Stream dataStream,
			string internalFileNameLabel,
			KeyStore keyStore,
			long signingKeyId,
			string signingKeyPassword,
			long[] encryptionKeysIds,
			Stream outputStream,
			bool asciiArmor)
		{

			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(dataStream, "dataStream");

			Stream keyOut = createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] recipientKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, keyOut, signingKeyPassword, string.Empty,
				recipientKeys, outputStream, DateTime.UtcNow, asciiArmor);
		}


		/// <summary>
		/// Generates an un-encrypted OpenPGP signed message, containing an OnePassSignature packet, the signed data and a signature packet. 
		/// </summary>
		/// <param name="dataStream">the stream to read the data to be signed</param>
		/// <param name="internalFileName">the name to be stored as signed file name</param>
		/// <param name="privateKeyFile">the private key used to sign the data, as a file path or ASCII armored string</param>
		/// <param name="privateKeyPassword">the password of the private key</param>
		/// <param name="outStream">a stream to receive the output</param>
		/// <param name="asciiArmor">produce ASCII armored output</param>
		public void SignStream
			(Stream dataStream,
			string internalFileName,
			string privateKeyFile,
			string privateKeyPassword,
			Stream outStream,
			bool asciiArmor = false)
		{
			// The private key stream is disposed when the stream overload returns; dataStream and
			// outStream still belong to the caller.
			using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
			{
				this.SignStream(dataStream, internalFileName, privateKey, privateKeyPassword, outStream, asciiArmor);
			}
		}
	}
}
