using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;

using System;
using System.Collections;
using System.IO;

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		public event EventHandler<LogEventArgs> LogMessageEvent;

		internal const int LEGACY_RSA_KEY = 3;

		/// <summary>
		/// This is 32 MB (32 × 1024 × 1024 = 33,554,432 bytes).
		/// </summary>
		internal const int MAX_INMEMORY_FILE_SIZE = 32 * 1024 * 1024;

		/// <summary>
		/// This sentinel name stands for console output rather than a real file.
		/// </summary>
		public const string CONSOLE = "_CONSOLE";

		// internal variables
		// modifiable by the user

		private CompressionAlgorithm compression = CompressionAlgorithm.ZIP;
		private CypherAlgorithm cypher = CypherAlgorithm.CAST5;
		private HashAlgorithm hash;

		private bool useExpiredKeys;
		private bool useRevokedKeys;

		private string asciiVersionHeader;
		private string asciiCommentHeader;

		private ContentDataType dataType;
		private bool pgp2Compatible;
		private bool overrideKeyAlgorithmPreferences;
		protected string defaultFileNameLabel = "data.file";

		private bool includeBaseFolder = true;
		private bool useAdkKeys = true;
		/// <summary>
		/// This is true by default because the library is mostly used for text files.
		/// </summary>
		private bool keepLineEndings = true; // default value is true - because the library is used mostly for text files

		// lib internals
		private IList masterKeysList = BaseLib.CreateArrayList();

		// default constructor	
		public PGPLib()
		{

			// This runs before anything else in the constructor, so an expired evaluation fails
			// before any BouncyCastle type is touched.
			showNagDialog();

			//Before creating an instance make sure that it has all required dependencies
			new ArmoredOutputStream(new MemoryStream()); //MemoryStream just to silence the warning...
			// The version header starts as BouncyCastle's own armor version string. The
			// AsciiVersionHeader setter replaces the raw value, and the getter prefixes it with
			// "Version: ".
			asciiVersionHeader = ArmoredOutputStream.version;
		}

		public bool TrialVersion
		{
			get { return true; }  // this property tells weather the library is registered or not
		}

		private static void showNagDialog()
		{
			// Any constructor call made after the fixed cutoff throws here, so no instance can be
			// created past that point. The exception is a plain Exception rather than a
			// PGPException.
			if (DateTime.Now.CompareTo(new DateTime(2017, 6, 6)) > 0)
			{
				throw new Exception("Your evaluation period for CalvoRia OpenPGP Library for .NET has expired. You have to purchase a production copy if you want to continue using this product.");
			}
		}

		/// <summary>
		/// Gets ot sets use of ADK keys, if enabled all ADK keys will be loaded from a key (if there are any) and encryption will go for the sub-keys of the master keys instead of using the master keys themselves (BETA)
		/// </summary>
		public bool UseADKs
		{
			get { return useAdkKeys; }
			set { this.useAdkKeys = value; }
		}

		public bool KeepLineEndingsIntact
		{
			get { return keepLineEndings; }
			set { this.keepLineEndings = value; }
		}

		public string DefaultFileNameLabel
		{
			get { return defaultFileNameLabel; }
			set { this.defaultFileNameLabel = value; }
		}

		/// <summary>
		/// A utility method to simplify the task of obtaining the master key count
		/// </summary>
		/// <returns>The number of MASTER keys added to the library as master keys</returns>
		public int GetMasterKeysCount()
		{
			return masterKeysList.Count;
		}

		/// <summary>
		/// Returns the master key at the specified index or null
		/// </summary>
		/// <param name="masterKeyIndex">index of the master key</param>
		/// <returns>Master Key or null</returns>
		public KeyPairInformation GetMasterKey(int masterKeyIndex)
		{
			// Valid indexes run from 0 to Count - 1. With an empty list, Count - 1 is -1, so every
			// index gives null.
			if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
			{
				return null;
			}

			return (KeyPairInformation)masterKeysList[masterKeyIndex];
		}

		/// <summary>
		/// Adds an OpenPGP key (master key) to the list of public keys for encryption. 
		/// The father key fingerprint as well as all valid ADKs will be used
		/// </summary>
		/// <param name="publicKeyFileName">name of the OpenPGP file or the ACII content string of the key that will be added</param>
		/// <returns>KeyPairInformation object containing information about the key that was parsed</returns>
		public KeyPairInformation AddMasterKey(string publicKeyFileName)
		{
			CheckEmptyParam(publicKeyFileName, "publicKeyFileName");

			using Stream s = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName");
			return AddMasterKey(s);
		}

		/// <summary>
		/// Adds an OpenPGP key (master key) to the list of public keys for encryption. 
		/// The father key fingerprint as well as all valid ADKs will be used
		/// </summary>
		/// <param name="keyStream">stream containing an OpenPGP key</param>
		/// <returns>KeyPairInformation object containing information about the key that was parsed</returns>
		public KeyPairInformation AddMasterKey(Stream keyStream)
		{
			CheckEmptyParam(keyStream, "keyStream");

			// This throws if the stream holds no usable encryption key. In that case nothing is
			// added to the master key list.
			PgpPublicKey pubkey = ReadPublicKeyForEncryption(keyStream);
			// create a public key ring with only the encryption key in it//
			PgpPublicKeyRing retVal = new PgpPublicKeyRing(pubkey.GetEncoded());

			KeyPairInformation keyInfo = new KeyPairInformation(retVal);
			masterKeysList.Add(keyInfo);

			return keyInfo;
		}

		/// <summary>
		/// Adds an OpenPGP key (master key) to the list of public keys for encryption. 
		/// </summary>
		/// <param name="key">key that will be added for encryption</param>
		/// <returns>KeyPairInformation</returns>
		public KeyPairInformation AddMasterKey(KeyPairInformation key)
		{
			// The key is added without a null check or duplicate check. The same instance can
			// appear more than once, and each copy counts as a separate master key.
			masterKeysList.Add(key);
			return key;
		}

		/// <summary>
		/// Deletes a master key by its index (starting index is 0)
		/// </summary>
		/// <param name="masterKeyIndex">index of the master key that will be deleted</param>
		/// <returns>True if the key was deleted, false otherwise</returns>
		public bool DeleteMasterKey(int masterKeyIndex)
		{
			// This uses the same bounds rule as GetMasterKey. An out-of-range index returns false
			// instead of throwing, and the list is left unchanged.
			if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
			{
				return false;
			}

			// Removing an entry shifts every later key down by one, so indexes the caller held for
			// those keys now point one place earlier.
			masterKeysList.RemoveAt(masterKeyIndex);

			return true;
		}

		public bool IncludeBaseFolder
		{
			get { return includeBaseFolder; }
			set { this.includeBaseFolder = value; }
		}

		public bool OverrideKeyAlgorithmPreferences
		{
			get { return overrideKeyAlgorithmPreferences; }
			set { this.overrideKeyAlgorithmPreferences = value; }
		}

		public string AsciiVersionHeader
		{
			// The getter returns the header line with its "Version: " label, while the field and
			// the value written to the armor hold only the raw text.
			get { return "Version: " + asciiVersionHeader; }
			set
			{
				Debug("ASCII version header set to {0}", value);
				this.asciiVersionHeader = value;
			}
		}

		public string AsciiCommentHeader
		{
			// The getter adds the label even when no comment is set, giving "Comment: " with
			// nothing after it.
			get { return "Comment: " + asciiCommentHeader; }
			set { this.asciiCommentHeader = value; }
		}

		internal void SetAsciiVersionHeader(Stream s)
		{
			// Headers are set only on an ArmoredOutputStream. For binary output this call does
			// nothing.
			if (s is ArmoredOutputStream)
			{
				((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
				// A null or empty comment is left out, so no empty "Comment:" line is written. The
				// version header is always set, even if its value is null.
				if (!string.IsNullOrEmpty(asciiCommentHeader))
				{
					((ArmoredOutputStream)s).SetHeader("Comment", asciiCommentHeader);
				}
			}
		}

		// modifyable algorithm variables

		public ContentDataType ContentType
		{
			get { return dataType; }
			set
			{
				Debug("Content type set to {0}", value.ToString());
				this.dataType = value;
			}
		}

		/// <summary>
		/// If set to true it will allow encryption in PGP 2.x compatibility mode
		/// </summary>
		public bool Pgp2Compatible
		{
			get { return this.pgp2Compatible; }
			set
			{
				Debug("PGP 2.x Compatibility is turned {0}", (value == true) ? "On" : "Off");
				this.pgp2Compatible = value;

			}
		}

		public HashAlgorithm Hash
		{
			get { return hash; }
			set
			{

				Debug("Preferred hash set to {0}", value.ToString());
				this.hash = value;
			}
		}

		public CompressionAlgorithm Compression
		{
			get { return compression; }
			set
			{

				Debug("Preferred compression set to {0}", value.ToString());
				this.compression = value;
			}
		}

		public CypherAlgorithm Cypher
		{
			get { return cypher; }
			set
			{
				Debug("Preferred cypher set to {0}", value.ToString());
				this.cypher = value;
			}
		}

		public bool UseExpiredKeys
		{
			get { return this.useExpiredKeys; }
			set { this.useExpiredKeys = value; }
		}

		public bool UseRevokedKeys
		{
			get { return this.useRevokedKeys; }
			set { this.useRevokedKeys = value; }
		}

		// cleartext signing section

		/// <summary>
		/// Used to make a clear text signature. This signature is most suitable when the signed content needs to remain readable (see
		/// http://en.wikipedia.org/wiki/Cleartext_signature)
		/// </summary>
		/// <param name="dataStream">The data to sign</param>
		/// <param name="privateKeyStream">Stream containing the private key</param>
		/// <param name="privateKeyPassword">The password for the private key</param>
		/// <param name="hashingAlgorithm">The hashing algorithm to use for signing</param>
		/// <param name="outputStream">The result</param>
		/// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">Raised if any error occurs during clear text signing</exception>
		public void ClearSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, CalvoRia.Pgp.HashAlgorithm hashingAlgorithm, Stream outputStream)
		{

			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(outputStream, "outputStream");

			HashAlgorithmTag hashAlgorithm = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
			// ParseHashAlgorithm may signal an unrecognised name with a negative tag. In that case
			// SHA-256 is used so that signing can still go ahead.
			if (hashAlgorithm < 0)
			{
				hashAlgorithm = HashAlgorithmTag.Sha256; // set a sensible default
			}

			// The configured armor headers are passed to the helper so that the clear-signed
			// output carries them.
			var clearSigned = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader); ;

			PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
			Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
			Debug("Clear text signing with hash {0}", hashAlgorithm.ToString());

			clearSigned.sign(dataStream, secretKey, privateKeyPassword, hashAlgorithm, outputStream);
		}

		public void ClearSignStream(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputStream, "outputStream");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyUserId);
			ClearSignStream(dataStream, signingStream, privateKeyPassword, hashingAlgorithm, outputStream);
		}

		public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputStream, "outputStream");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyId);
			ClearSignStream(dataStream, signingStream, privateKeyPassword, hashingAlgorithm, outputStream);
		}

		/// <summary>
		/// This does the same as ClearSignStream but writes an older, version 3 signature.
		/// </summary>
		public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(outputStream, "outputStream");

			HashAlgorithmTag hashAlgorithm = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
			if (hashAlgorithm < 0)
			{
				hashAlgorithm = HashAlgorithmTag.Sha256; // set a sensible default
			}

			var clearSigned = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);

			PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
			Debug("Clear text signing key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
			Debug("Clear text signing (version 3, old style) with hash {0}", hashAlgorithm.ToString());

			clearSigned.signV3(dataStream, secretKey, privateKeyPassword, hashAlgorithm, outputStream);
		}

		public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputStream, "outputStream");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyUserId);
			ClearSignStreamV3(dataStream, signingStream, privateKeyPassword, hashingAlgorithm, outputStream);
		}

		public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, "dataStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputStream, "outputStream");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyId);
			ClearSignStreamV3(dataStream, signingStream, privateKeyPassword, hashingAlgorithm, outputStream);
		}

		public string ClearSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword, CalvoRia.Pgp.HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");

			PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

			// Unlike the stream overloads, this path does not fall back to SHA-256, so whatever
			// tag ParseHashAlgorithm returns is passed straight to the signer.
			HashAlgorithmTag hashAlgorithm = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
			var clearSigned = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);

			Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
			Debug("Clear text signing with hash {0}", hashAlgorithm.ToString());

			return clearSigned.sign(stringToSign, secretKey, privateKeyPassword, hashAlgorithm);
		}

		public string ClearSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(keyStore, "keyStore");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyUserId);
			return ClearSignString(stringToSign, signingStream, privateKeyPassword, hashingAlgorithm);
		}

		public string ClearSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(keyStore, "keyStore");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyId);
			return ClearSignString(stringToSign, signingStream, privateKeyPassword, hashingAlgorithm);
		}

		public string ClearSignString(string stringToSign, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(privateKeyFile, "privateKeyFile");

			using Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile");
			return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
		}

		public string ClearSignStringV3(string stringToSign, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(privateKeyFile, "privateKeyFile");

			using Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile");
			return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
		}

		public string ClearSignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword, CalvoRia.Pgp.HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");

			PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

			HashAlgorithmTag hashAlgorithm = BaseLib.ParseHashAlgorithm(hashingAlgorithm.ToString());
			var clearSigned = new ClearSignedHelper(asciiVersionHeader, asciiCommentHeader);

			Debug("Clear text signing with key {0}", KeyPairInformation.KeyIdToHex(secretKey.KeyId));
			Debug("Clear text signing (version 3, old style) with hash {0}", hashAlgorithm.ToString());

			return clearSigned.signV3(stringToSign, secretKey, privateKeyPassword, hashAlgorithm);
		}

		public string ClearSignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(keyStore, "keyStore");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyUserId);
			return ClearSignStringV3(stringToSign, signingStream, privateKeyPassword, hashingAlgorithm);
		}

		public string ClearSignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, "stringToSign");
			CheckEmptyParam(keyStore, "keyStore");

			using Stream signingStream = createPrivateRingStream(keyStore, privateKeyId);
			return ClearSignStringV3(stringToSign, signingStream, privateKeyPassword, hashingAlgorithm);
		}

		// Decrypt and/or verify functions section

		/// <summary>
		/// Decrypts and/or verifies a data set. Streaming version decrypts large files using small amounts of system resources.
		/// Every time a verification is requested only the first public key file found for the current signing key id is used for verification.
		/// </summary>
		/// <param name="encryptedStream">A stream containing the data to decrypt and verify</param>
		/// <param name="privateKeyStream">The private key used to decrypt the stream</param>
		/// <param name="privateKeyPassword">The password fro the private key</param>
		/// <param name="senderPublicKeyStream">A stream containing the sender's public key</param>
		/// <param name="outputStream">The result of the decryption</param>
		/// <returns>SignatureVerificationResult - The result of the signature check</returns>
		/// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">Raised if any error occurs during decryption and signing checks</exception>
		public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream senderPublicKeyStream, Stream outputStream)
		{

			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(senderPublicKeyStream, "senderPublicKeyStream");
			CheckEmptyParam(outputStream, "outputStream");

			// This may hand back an ArmoredInputStream when the input is armored. Only then can a
			// clear-text signature be detected before packet parsing begins.
			Stream decoderStream = BaseLib.GetDecoderStream(encryptedStream);

			if (decoderStream is ArmoredInputStream)
			{
				var asciiIn = (ArmoredInputStream)decoderStream;
				// A clear-signed message carries no packets to decrypt, so it is verified straight
				// from the armor, and the private key is not used.
				if (asciiIn.IsClearText()) // we have a clear text signed document
				{
					Debug("Clear text signed data found");
					var clearSigned = new ClearSignedHelper();
					// A null key store tells the helper to take the signer's key from the public
					// key stream.
					return clearSigned.verify(asciiIn, null, senderPublicKeyStream, outputStream);
				}
			}

			var signCheck = new SignatureCheck();

			try
			{

				var pgpObjectFactory = new PgpObjectFactory(decoderStream);
				object pgpObject = null;

				try
				{
					pgpObject = pgpObjectFactory.NextPgpObject();
				}
				catch (IOException e1)
				{
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e1);
				}


				// the first object might be a PGP marker packet.
				if (pgpObject is PgpMarker)
				{
					Debug("Skipping marker packet.");
					pgpObject = pgpObjectFactory.NextPgpObject();
				}

				if (pgpObject is PgpEncryptedDataList)
				{
					var encryptedDataList = (PgpEncryptedDataList)pgpObject;

					// The true argument asks for signature checking, and the results are collected
					// in signCheck. The key store is null because keys come from the streams.
					ParseEncryptedData(encryptedDataList, true, signCheck, null, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);
				}
				else if (pgpObject is PgpCompressedData)
				{
					var compressedData = (PgpCompressedData)pgpObject;

					ParseCompressedData(compressedData, true, signCheck, null, senderPublicKeyStream, outputStream);
				}
				else if (pgpObject is PgpOnePassSignatureList)
				{
					var signatureList = (PgpOnePassSignatureList)pgpObject;

					ParseSignedData(signatureList, pgpObjectFactory, null, senderPublicKeyStream, outputStream, signCheck);
				}
				else if (pgpObject is PgpSignatureList)
				{
					var signatureList = (PgpSignatureList)pgpObject;

					ParseSignedDataVersion3(signatureList, pgpObjectFactory, null, senderPublicKeyStream, outputStream, signCheck);
				}
				else if (pgpObject is PgpLiteralData)
				{
					var literalData = (PgpLiteralData)pgpObject;

					// Plain literal data carries no signature, so signCheck keeps its initial
					// result.
					ParseLiteralData(literalData, outputStream);
				}
				else
				{
					// This is also reached when the first object is null, which happens for empty
					// input.
					throw new NonPGPDataException("Unknown message format: " + pgpObject);
				}
				// signCheck is filled in as a side effect by the Parse* calls above. Its result is
				// read only after parsing has finished.
				return signCheck.result;
			}
			catch (PgpException e)
			{
				// BouncyCastle's PgpException is converted into the library's own exception type.
				// Exceptions of other types pass through unchanged.
				throw BaseLib.newPGPException(e);
			}
		}

		/// <summary>
		/// Decrypts and/or verifies a data set. Streaming version decrypts large files using small amounts of system resources.
		/// </summary>
		/// <param name="encryptedStream">A stream containing the data to decrypt and verify</param>
		/// <param name="keyStore">The keyring to use when locating the private keys for decrypting</param>
		/// <param name="privateKeyPassword">The password fro the private key</param>
		/// <param name="outputStream">The result of the decryption</param>
		/// <returns>SignatureVerificationResult - The result of the signature check</returns>
		/// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">Raised if any error occurs during decryption and signing checks</exception>
		public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			CheckEmptyParam(encryptedStream, "encryptedStream");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputStream, "outputStream");

			Stream decoderStream = BaseLib.GetDecoderStream(encryptedStream);

			if (decoderStream is ArmoredInputStream)
			{
				var asciiIn = (ArmoredInputStream)decoderStream;
				if (asciiIn.IsClearText()) // we have a clear text signed document
				{
					Debug("Clear text signed data found");
					var clearSigned = new ClearSignedHelper();
					// This is the key store counterpart of the stream overload. The signer's
					// public key is looked up in keyStore instead of a stream.
					return clearSigned.verify(asciiIn, keyStore, null, outputStream);
				}
			}

			var signCheck = new SignatureCheck();

			try
			{

				var pgpObjectFactory = new PgpObjectFactory(decoderStream);
				object pgpObject = null;

				try
				{
					pgpObject = pgpObjectFactory.NextPgpObject();
				}
				catch (IOException e1)
				{
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e1);
				}


				// the first object might be a PGP marker packet.
				if (pgpObject is PgpMarker)
				{
					Debug("Skipping marker packet.");
					pgpObject = pgpObjectFactory.NextPgpObject();
				}

				if (pgpObject is PgpEncryptedDataList)
				{
					var encryptedDataList = (PgpEncryptedDataList)pgpObject;

					// The key streams are null here, so both the private key for decryption and
					// the sender's key are resolved from keyStore.
					ParseEncryptedData(encryptedDataList, true, signCheck, keyStore, null, privateKeyPassword, null, outputStream);
				}
				else if (pgpObject is PgpCompressedData)
				{
					var compressedData = (PgpCompressedData)pgpObject;

					ParseCompressedData(compressedData, true, signCheck, keyStore, null, outputStream);
				}
				else if (pgpObject is PgpOnePassSignatureList)
				{
					var signatureList = (PgpOnePassSignatureList)pgpObject;

					ParseSignedData(signatureList, pgpObjectFactory, keyStore, null, outputStream, signCheck);
				}
				else if (pgpObject is PgpSignatureList)
				{
					var signatureList = (PgpSignatureList)pgpObject;

					ParseSignedDataVersion3(signatureList, pgpObjectFactory, keyStore, null, outputStream, signCheck);
				}
				else if (pgpObject is PgpLiteralData)
				{
					var literalData = (PgpLiteralData)pgpObject;

					ParseLiteralData(literalData, outputStream);
				}
				else
				{
					Debug("Unknown message format: " + pgpObject);
					throw new NonPGPDataException("Unknown message format: " + pgpObject);
				}
				return signCheck.result;
			}
			catch (SignatureException e2)
			{
				Debug("SignatureException " + e2);
				throw;
			}
			catch (PgpException e)
			{
				Debug("PGPException " + e);
				throw BaseLib.newPGPException(e);
			}
		}

		/// <summary>
		/// Decrypts and/or verifies a data set which is stored in a string.
		/// Every time a verification is requested only the first public key file found for the current signing key id is used for verification.
		/// </summary>
		/// <param name="inputString">The string containing the data to be decrypted and verified</param>
		/// <param name="privateKeyStream">The private key used to decrypt the string</param>
		/// <param name="privateKeyPassword">The password fro the private key</param>
		/// <param name="publicKeyStream">A stream containing the sender's public key</param>
		/// <param name="outputString">The result of the decryption</param>
		/// <returns>SignatureVerificationResult - The result of the signature check</returns>
		/// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">Raised if any error occurs during decryption and signing checks</exception>
		public SignatureCheckResult DecryptAndVerifyString(string inputString, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, out string outputString)
		{

			CheckEmptyParam(inputString, "inputString");
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");

			// The out value is assigned up front so that it is defined before any call that might
			// throw.
			outputString = string.Empty;

			using Stream inputStream = BaseLib.ReadFileOrAsciiString(inputString, "inputString");
			// The 1 MB capacity is only an initial size. The whole decrypted output is still held
			// in memory, then decoded as UTF-8.
			using var outputStream = new MemoryStream(1024 * 1024);
			var toReturn = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
			// Binary plaintext that is not valid UTF-8 will not round-trip through this string.
			outputString = BaseLib.UTF8GetString(outputStream.ToArray());

			return toReturn;
		}

		/// <summary>
		/// Decrypts and/or verifies a data set which is stored in a string, locating the keys in a key store.
		/// </summary>
		/// <param name="inputString">The string containing the data to be decrypted and verified</param>
		/// <param name="keyStore">The keyring to use when locating the keys</param>
		/// <param name="privateKeyPassword">The password fro the private key</param>
		/// <param name="outputString">The result of the decryption</param>
		/// <returns>SignatureVerificationResult - The result of the signature check</returns>
		/// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">Raised if any error occurs during decryption and signing checks</exception>
		public SignatureCheckResult DecryptAndVerifyString(string inputString, KeyStore keyStore, string privateKeyPassword, out string outputString)
		{
			CheckEmptyParam(inputString, "inputString");
			CheckEmptyParam(keyStore, "keyStore");

			outputString = string.Empty;

			using Stream inputStream = BaseLib.ReadFileOrAsciiString(inputString, "inputString");
			using var outputStream = new MemoryStream(1024 * 1024);
			var checkResult = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
			outputString = BaseLib.UTF8GetString(outputStream.ToArray());

			return checkResult;
		}

		/// <summary>
		/// Extracts data from a signed stream. The signature is not verified.
		/// </summary>
		/// <param name="signedStream">A stream containing combination of a signature and data</param>
		/// <param name="outputStream">The recovered data</param>
		/// <exception cref="IOException"></exception>
		/// <returns>The original file name stored in the signed stream</returns>
		public string ExtractSignedStream(Stream signedStream, Stream outputStream)
		{
			// A null input is reported under the parameter name "encryptedStream".
			CheckEmptyParam(signedStream, "encryptedStream");
			string originalFilename = string.Empty;

			try
			{

				// The decoder stream is disposed when this block ends. That may also close
				// signedStream.
				using (Stream decoderStream = BaseLib.GetDecoderStream(signedStream))
				{

					if (decoderStream is ArmoredInputStream)
					{
						var asciiIn = (ArmoredInputStream)decoderStream;
						if (asciiIn.IsClearText()) // we have a clear text signed document
						{
							Debug("Clear text signed data found");
							var clearSigned = new ClearSignedHelper();
							clearSigned.simpleExtract(asciiIn, outputStream);
							// Clear-signed text stores no file name, so an empty name is returned.
							return string.Empty;
						}
					}

					var pgpObjectFactory = new PgpObjectFactory(decoderStream);
					object pgpObject = null;

					try
					{
						pgpObject = pgpObjectFactory.NextPgpObject();
					}
					catch (IOException e1)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e1);
					}


					// the first object might be a PGP marker packet.
					if (pgpObject is PgpMarker)
					{
						// The next packet is read before the debug message, so an IOException here
						// escapes without the NonPGPDataException wrapping used above.
						pgpObject = pgpObjectFactory.NextPgpObject();
						Debug("Skipping marker packet.");
					}

					var signCheck = new SignatureCheck();

					if (pgpObject is PgpEncryptedDataList)
					{
						// Encrypted input is rejected because this method has no private key to
						// open it with.
						throw new FileIsEncryptedException("Signed or clear text data expected but encrypted data found");
					}
					else if (pgpObject is PgpCompressedData)
					{
						var compressedData = (PgpCompressedData)pgpObject;

						// False turns off signature checking: the data is only unpacked, and
						// signCheck is never read.
						originalFilename = ParseCompressedData(compressedData, false, signCheck, null, null, outputStream);
					}
					else if (pgpObject is PgpOnePassSignatureList)
					{
						var signatureList = (PgpOnePassSignatureList)pgpObject;

						originalFilename = ParseSignedData(signatureList, pgpObjectFactory, null, null, outputStream, signCheck);
					}
					else if (pgpObject is PgpSignatureList)
					{
						var signatureList = (PgpSignatureList)pgpObject;

						originalFilename = ParseSignedDataVersion3(signatureList, pgpObjectFactory, null, null, outputStream, signCheck);
					}
					else if (pgpObject is PgpLiteralData)
					{
						var literalData = (PgpLiteralData)pgpObject;

						originalFilename = ParseLiteralData(literalData, outputStream);
					}
					else if (pgpObject == null)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
					}
					else
					{
						throw new NonPGPDataException("Unknown message format: " + pgpObject);
					}
				}
				return originalFilename;
			}
			catch (PgpException e)
			{
				Debug("PGPException " + e);
				throw BaseLib.newPGPException(e);
			}
		}

		/// <summary>
		/// Extracts data from a string containing a signed data object. The signature is not verified. ASCII-armored string only.
		/// </summary>
		/// <param name="signedString">A string containing the signed data</param>
		/// <returns>The extracted data</returns>
		public string ExtractSignedString(string signedString)
		{
			using Stream inputStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString");
			using var outputStream = new MemoryStream(1024 * 1024);
			// The returned file name is discarded; only the content comes back, decoded as UTF-8.
			ExtractSignedStream(inputStream, outputStream);
			return BaseLib.UTF8GetString(outputStream.ToArray());
		}

		/// <summary>
		/// Decrypts a block of encrypted data
		/// </summary>
		/// <param name="encryptedBytes">The encrypted data</param>
		/// <param name="privateKeyBytes">The private key used for decryption</param>
		/// <param name="privateKeyPassword">The password fro the private key</param>
		/// <param name="outputBytes">The result of the decryption</param>
		/// <exception cref="CalvoRia.Pgp.Exceptions.PGPException">Raised if any error occurs during decryption</exception>
		public string DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, string privateKeyPassword, out byte[] outputBytes)
		{

			CheckEmptyParam(encryptedBytes, "encryptedBytes");
			CheckEmptyParam(privateKeyBytes, "privateKeyBytes");

			using Stream inputStream = new MemoryStream(encryptedBytes);
			using var outputStream = new MemoryStream(1024 * 1024);
			using Stream privateKeyStream = new MemoryStream(privateKeyBytes);
			// The return value is the original file name stored in the message, if there is one.
			string retVal = DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outputStream);
			outputBytes = outputStream.ToArray();
			return retVal;
		}

		/// <summary>
		/// Decrypts and saves an encrypted stream, using a file for the private key
		/// </summary>
		/// <param name="encryptedStream">The encrypted stream</param>
		/// <param name="privateKeyFile">The OpenPGP file containing the private key</param>
		/// <param name="privateKeyPassword">The password for the private key</param>
		/// <param name="outputStream">The decrypted stream</param>
		/// <returns>Original file name if present in the encrypted stream</returns>
		public string DecryptStream(Stream encryptedStream, string privateKeyFile, string privateKeyPassword, Stream outputStream)
		{
			using Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile");
			return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
		}
	}
}
