/*
 * Holds the settings of a PGP helper built on Bouncy Castle's OpenPGP classes and implements its
 * clear-signing, decrypt-and-verify, signed-content extraction and decryption entry points. Most
 * overloads take a file name, string, byte array or KeyStore with a user id or key id, open a
 * stream, pass it to a stream overload and dispose the stream they opened. Clear-signing reads the
 * secret key, resolves the hash algorithm and hands off to ClearTextReader along with the armor
 * header fields held by this instance. Decrypting first decodes the input and sends
 * cleartext-signed armor to ClearTextReader. Otherwise it branches on the type of the first PGP
 * object, and the helper for that type fills a shared DecryptionContext whose VerificationResult
 * is returned.
 */
using System;
using System.Collections;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		public const string CONSOLE = "_CONSOLE";

		public event EventHandler<LogEventArgs> LogMessageEvent;

		/// <summary>
		/// Fixed to true; there is no setter.
		/// </summary>
		public bool TrialVersion => true;

		/// <summary>
		/// CheckVersionValidity runs first, so no instance is returned once its cut-off has passed.
		/// Otherwise the version header defaults to Bouncy Castle's ArmoredOutputStream.version,
		/// which keeps asciiVersionHeader non-null unless a caller later assigns null.
		/// </summary>
		public PGPLib()
		{
			CheckVersionValidity();
			new ArmoredOutputStream(new MemoryStream());
			asciiVersionHeader = ArmoredOutputStream.version;
		}

		private static bool wasWarningShown = false;
		private static int[] triggers = { 19, 18, 17, 16 };

		/// <summary>
		/// Compares the local clock with a fixed cut-off and throws a plain Exception, with its
		/// message taken from StringTable, once the clock is later. It is called from the
		/// constructor, so the check repeats on every construction.
		/// </summary>
		private static void CheckVersionValidity()
		{
			if (DateTime.Now.CompareTo(new DateTime(2017, 6, 6)) > 0)
			{
				throw new Exception(StringTable.GetString(1487028763));
			}
		}

		/// <summary>
		/// Has no initializer, so it starts at the enum's default value, while compression and
		/// cypher start as ZIP and CAST5.
		/// </summary>
		private HashAlgorithm hash;
		private CompressionAlgorithm compression = CompressionAlgorithm.ZIP;
		private CypherAlgorithm cypher = CypherAlgorithm.CAST5;
		private bool useExpiredKeys = false;
		private bool useRevokedKeys = false;

		public bool UseADKs { get; set; } = true;

		public bool KeepLineEndingsIntact { get; set; } = true;

		protected string defaultFileNameLabel = StringTable.GetString(1487028747);

		public string DefaultFileNameLabel
		{
			get
			{
				return defaultFileNameLabel;
			}
			set
			{
				defaultFileNameLabel = value;
			}
		}

		/// <summary>
		/// Non-generic list of KeyPairInformation entries in insertion order. Neither duplicates
		/// nor nulls are rejected, and removing an entry shifts every later index down by one.
		/// </summary>
		private IList masterKeys = PgpConversionHelper.CreateList();

		public int GetMasterKeysCount()
		{
			return masterKeys.Count;
		}

		/// <summary>
		/// Returns null instead of throwing for any index outside 0..Count-1. With three keys,
		/// index 2 gives the last key and index 3 or -1 gives null; with an empty list every index
		/// gives null.
		/// </summary>
		public KeyPairInformation GetMasterKey(int masterKeyIndex)
		{
			if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
			{
				return null;
			}

			return (KeyPairInformation)(masterKeys[masterKeyIndex]);
		}

		/// <summary>
		/// The file is opened through OpenKeySource and disposed once the stream overload returns.
		/// The stored entry is built from re-encoded bytes, so it does not depend on the closed
		/// stream.
		/// </summary>
		public KeyPairInformation AddMasterKey(string publicKeyFileName)
		{
			CheckEmptyParam(publicKeyFileName, StringTable.GetString(1487028926));

			using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFileName, StringTable.GetString(1487028926)))
			{
				return AddMasterKey(publicKeyStream);
			}
		}

		public KeyPairInformation AddMasterKey(Stream keyStream)
		{
			CheckEmptyParam(keyStream, StringTable.GetString(1487028950));

			// Only the single key returned by ReadEncryptionKey is re-encoded into a new ring, so
			// any other keys in keyStream are not kept in the stored entry.
			PgpPublicKey publicKey = ReadEncryptionKey(keyStream);

			KeyPairInformation keyPairInformation = new KeyPairInformation(new PgpPublicKeyRing(publicKey.GetEncoded()));
			masterKeys.Add(keyPairInformation);
			return keyPairInformation;
		}

		/// <summary>
		/// Stores the given reference as is, with no null or duplicate check, and returns that same
		/// reference.
		/// </summary>
		public KeyPairInformation AddMasterKey(KeyPairInformation key)
		{
			masterKeys.Add(key);
			return key;
		}

		/// <summary>
		/// Uses the same bounds check as GetMasterKey and returns false rather than throwing when
		/// the index is out of range.
		/// </summary>
		public bool DeleteMasterKey(int masterKeyIndex)
		{
			if (masterKeyIndex < 0 || masterKeyIndex > GetMasterKeysCount() - 1)
			{
				return false;
			}
			masterKeys.RemoveAt(masterKeyIndex);
			return true;
		}

		public bool IncludeBaseFolder { get; set; } = true;

		public bool OverrideKeyAlgorithmPreferences { get; set; } = false;

		private string asciiVersionHeader = null;
		private string asciiCommentHeader = null;

		/// <summary>
		/// The getter prepends a StringTable text to the stored value, so reading the property does
		/// not return exactly what was set. ApplyArmorHeaders and ClearTextReader receive the raw
		/// field instead.
		/// </summary>
		public string AsciiVersionHeader
		{
			get
			{
				return StringTable.GetString(1487039479) + asciiVersionHeader;
			}
			set
			{
				LogFormatted(StringTable.GetString(1487028966), value);
				asciiVersionHeader = value;
			}
		}

		/// <summary>
		/// Follows the same prefixing rule as AsciiVersionHeader, but the setter does not log.
		/// </summary>
		public string AsciiCommentHeader
		{
			get
			{
				return StringTable.GetString(1487038983) + asciiCommentHeader;
			}
			set
			{
				asciiCommentHeader = value;
			}
		}

		/// <summary>
		/// Acts only on an ArmoredOutputStream and silently ignores any other stream type. The
		/// version header is always set from the raw field, while the comment header is skipped
		/// when the field is null or empty.
		/// </summary>
		internal void ApplyArmorHeaders(Stream outputStream)
		{
			if (outputStream is ArmoredOutputStream)
			{
				((ArmoredOutputStream)outputStream).SetHeader(StringTable.GetString(1487037382), asciiVersionHeader);
				if (!string.IsNullOrEmpty(asciiCommentHeader))
				{
					((ArmoredOutputStream)outputStream).SetHeader(StringTable.GetString(1487037364), asciiCommentHeader);
				}
			}
		}

		private ContentDataType contentType;

		public ContentDataType ContentType
		{
			get
			{
				return contentType;
			}
			set
			{
				LogFormatted(StringTable.GetString(1487028488), value.ToString());
				contentType = value;
			}
		}

		private bool pgp2Compatible = false;

		public bool Pgp2Compatible
		{
			get
			{
				return pgp2Compatible;
			}
			set
			{
				LogFormatted(StringTable.GetString(1487028522), value ? StringTable.GetString(1487028574) : StringTable.GetString(1487028560));
				pgp2Compatible = value;
			}
		}

		/// <summary>
		/// Each setter passes the new value's name to LogFormatted before storing it; each getter
		/// returns the raw field.
		/// </summary>
		public HashAlgorithm Hash
		{
			get
			{
				return hash;
			}
			set
			{
				LogFormatted(StringTable.GetString(1487028583), value.ToString());
				hash = value;
			}
		}

		public CompressionAlgorithm Compression
		{
			get
			{
				return compression;
			}
			set
			{
				LogFormatted(StringTable.GetString(1487028615), value.ToString());
				compression = value;
			}
		}

		public CypherAlgorithm Cypher
		{
			get
			{
				return cypher;
			}
			set
			{
				LogFormatted(StringTable.GetString(1487028654), value.ToString());
				cypher = value;
			}
		}

		/// <summary>
		/// These two flags only store a value, with no logging, and both default to false.
		/// </summary>
		public bool UseExpiredKeys
		{
			get
			{
				return useExpiredKeys;
			}
			set
			{
				useExpiredKeys = value;
			}
		}

		public bool UseRevokedKeys
		{
			get
			{
				return useRevokedKeys;
			}
			set
			{
				useRevokedKeys = value;
			}
		}

		/// <summary>
		/// CheckEmptyParam guards the data, key and output streams before any key is read. The
		/// secret key is read once and its id is logged. ClearTextReader.ClearSignStreamBC then
		/// writes the signed result to outputStream.
		/// </summary>
		public void ClearSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
			CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			// The enum is matched by its name. A negative tag means the name was not recognised
			// and is replaced by SHA-256; for example, a value with no matching tag name signs
			// with SHA-256 instead of failing.
			HashAlgorithmTag hashingAlgorithmTag = PgpConversionHelper.ParseHashAlgorithm(hashingAlgorithm.ToString());
			if (hashingAlgorithmTag < 0)
			{
				hashingAlgorithmTag = HashAlgorithmTag.Sha256;
			}

			// The reader is given the raw header fields, not the prefixed property values.
			ClearTextReader pgpSignatureComponents = new ClearTextReader(asciiVersionHeader, asciiCommentHeader);

			PgpSecretKey privateKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

			LogFormatted(StringTable.GetString(1487028235), KeyPairInformation.KeyIdToHex(privateKey.KeyId));
			LogFormatted(StringTable.GetString(1487028264), hashingAlgorithmTag.ToString());
			pgpSignatureComponents.ClearSignStreamBC(dataStream, privateKey, privateKeyPassword, hashingAlgorithmTag, outputStream);
		}

		/// <summary>
		/// Looks up the secret key in keyStore by user id and disposes the returned stream once
		/// signing finishes. privateKeyUserId itself is not checked here.
		/// </summary>
		public void ClearSignStream(Stream dataStream, KeyStore keyStore, string privateKeyUserId,
			string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
			{
				ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
			}
		}

		/// <summary>
		/// Works like the user-id overload, but the key is looked up by numeric key id.
		/// </summary>
		public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId,
			string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
			{
				ClearSignStream(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
			}
		}

		/// <summary>
		/// Repeats the steps of ClearSignStream, including the SHA-256 fallback, but hands off to
		/// ClearTextReader.ClearSignStreamV3 and logs the hash under a different message.
		/// </summary>
		public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
			CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			HashAlgorithmTag hashingAlgorithmTag = PgpConversionHelper.ParseHashAlgorithm(hashingAlgorithm.ToString());
			if (hashingAlgorithmTag < 0)
			{
				hashingAlgorithmTag = HashAlgorithmTag.Sha256;
			}

			ClearTextReader pgpSignatureComponents = new ClearTextReader(asciiVersionHeader, asciiCommentHeader);

			PgpSecretKey privateKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

			LogFormatted(StringTable.GetString(1487028235), KeyPairInformation.KeyIdToHex(privateKey.KeyId));
			LogFormatted(StringTable.GetString(1487028322), hashingAlgorithmTag.ToString());
			pgpSignatureComponents.ClearSignStreamV3(dataStream, privateKey, privateKeyPassword, hashingAlgorithmTag, outputStream);
		}

		public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, string privateKeyUserId,
			string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
			{
				ClearSignStreamV3(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
			}
		}

		public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId,
			string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
			{
				ClearSignStreamV3(dataStream, privateKeyStream, privateKeyPassword, hashingAlgorithm, outputStream);
			}
		}

		/// <summary>
		/// Unlike the stream forms, no SHA-256 fallback is applied: the parsed tag goes to
		/// ClearSignStringBC even when negative. The key is also read before the tag is parsed, so
		/// a bad key fails first.
		/// </summary>
		public string ClearSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));

			PgpSecretKey privateKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
			HashAlgorithmTag hashingAlgorithmTag = PgpConversionHelper.ParseHashAlgorithm(hashingAlgorithm.ToString());

			ClearTextReader pgpSignatureComponents = new ClearTextReader(asciiVersionHeader, asciiCommentHeader);

			LogFormatted(StringTable.GetString(1487028403), KeyPairInformation.KeyIdToHex(privateKey.KeyId));
			LogFormatted(StringTable.GetString(1487028264), hashingAlgorithmTag.ToString());
			return pgpSignatureComponents.ClearSignStringBC(stringToSign, privateKey,
			    privateKeyPassword, hashingAlgorithmTag);
		}

		public string ClearSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId,
			string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

			using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
			{
				return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
			}
		}

		public string ClearSignString(string stringToSign, KeyStore keyStore, long privateKeyId,
			string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

			using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
			{
				return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
			}
		}

		/// <summary>
		/// The file name goes through OpenKeySource with the same label used by DecryptStream, and
		/// the opened stream is disposed after signing.
		/// </summary>
		public string ClearSignString(string stringToSign,
			string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(privateKeyFile, StringTable.GetString(1487028437));

			using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, StringTable.GetString(1487028437)))
			{
				return ClearSignString(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
			}
		}

		public string ClearSignStringV3(string stringToSign,
			string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(privateKeyFile, StringTable.GetString(1487028437));

			using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, StringTable.GetString(1487028437)))
			{
				return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
			}
		}

		/// <summary>
		/// Has the same order and the same missing hash fallback as ClearSignString, but returns
		/// ClearTextReader.ClearSignStringV3's output.
		/// </summary>
		public string ClearSignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));

			PgpSecretKey privateKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
			HashAlgorithmTag hashingAlgorithmTag = PgpConversionHelper.ParseHashAlgorithm(hashingAlgorithm.ToString());

			ClearTextReader pgpSignatureComponents = new ClearTextReader(asciiVersionHeader, asciiCommentHeader);

			LogFormatted(StringTable.GetString(1487028403), KeyPairInformation.KeyIdToHex(privateKey.KeyId));
			LogFormatted(StringTable.GetString(1487028322), hashingAlgorithmTag.ToString());
			return pgpSignatureComponents.ClearSignStringV3(stringToSign, privateKey,
			    privateKeyPassword, hashingAlgorithmTag);
		}

		/// <summary>
		/// Resolves the key by user id in keyStore and disposes the temporary stream after signing.
		/// </summary>
		public string ClearSignStringV3(string stringToSign, KeyStore keyStore,
			string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

			using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId))
			{
				return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
			}
		}

		public string ClearSignStringV3(string stringToSign, KeyStore keyStore,
			long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			CheckEmptyParam(stringToSign, StringTable.GetString(1487028380));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

			using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId))
			{
				return ClearSignStringV3(stringToSign, privateKeyStream, privateKeyPassword, hashingAlgorithm);
			}
		}

		/// <summary>
		/// Decrypts with privateKeyStream and verifies with senderPublicKeyStream; the KeyStore
		/// argument passed to every helper is null. All four parameters must pass CheckEmptyParam.
		/// </summary>
		public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream senderPublicKeyStream, Stream outputStream)
		{
			CheckEmptyParam(encryptedStream, StringTable.GetString(1487028462));
			CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));
			CheckEmptyParam(senderPublicKeyStream, StringTable.GetString(1487030016));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

			// Cleartext-signed armor holds nothing to decrypt, so only the signature is checked
			// against senderPublicKeyStream and the private key is never read.
			Stream encryptedDataStream = PgpConversionHelper.GetDecodedStream(encryptedStream);
			if (encryptedDataStream is ArmoredInputStream)
			{
				ArmoredInputStream armoredDataInputStream = (ArmoredInputStream)encryptedDataStream;
				if (armoredDataInputStream.IsClearText())
				{
					LogMessage(StringTable.GetString(1487030044));

					ClearTextReader pgpComponents = new ClearTextReader();

					return pgpComponents.VerifyClearSignStreamBC(armoredDataInputStream,
						null, senderPublicKeyStream, outputStream);
				}
			}

			// One context is shared by whichever helper runs, and its VerificationResult is what
			// this method returns. WriteLiteralData does not receive the context, so bare literal
			// data returns whatever a new context holds.
			DecryptionContext insideObjects = new DecryptionContext();

			try
			{

				PgpObjectFactory pgpObjectFactory = new PgpObjectFactory(encryptedDataStream);
				object nextObject = null;

				// An IOException on the very first object means the input cannot be parsed as PGP,
				// and it is rethrown as NonPGPDataException with the IOException as inner
				// exception.
				try
				{
					nextObject = pgpObjectFactory.NextPgpObject();
				}
				catch (IOException ioE)
				{
					throw new NonPGPDataException(StringTable.GetString(1487037656), ioE);
				}

				// Only one leading marker packet is skipped, by reading the next object.
				if (nextObject is PgpMarker)
				{
					LogMessage(StringTable.GetString(1487030083));
					nextObject = pgpObjectFactory.NextPgpObject();
				}

				// Encrypted data is decrypted with the private key stream. Compressed data is
				// unpacked, one-pass and plain signature lists are verified, and literal data is
				// written without a signature check. The true flag passed here is false in
				// ExtractSignedStream.
				if (nextObject is PgpEncryptedDataList)
				{
					PgpEncryptedDataList encryptedList = (PgpEncryptedDataList) nextObject;
					DecryptWithKeyStore(encryptedList, true, insideObjects,
						null, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);
				}
				else if (nextObject is PgpCompressedData)
				{
					PgpCompressedData pgpCompressedData = (PgpCompressedData) nextObject;
					ReadCompressedData(pgpCompressedData, true, insideObjects,
						null, senderPublicKeyStream, outputStream);
				}
				else if (nextObject is PgpOnePassSignatureList)
				{
					PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList) nextObject;
					VerifyOnePassSignedData(pgpOnePassSignatureList, pgpObjectFactory,
					    null, senderPublicKeyStream, outputStream, insideObjects);
				}
				else if (nextObject is PgpSignatureList)
				{
					PgpSignatureList signatureList = (PgpSignatureList) nextObject;
					VerifySignedData(signatureList, pgpObjectFactory,
					    null, senderPublicKeyStream, outputStream, insideObjects);
				}
				else if (nextObject is PgpLiteralData)
				{
					PgpLiteralData pgpLiteralData = (PgpLiteralData) nextObject;
					WriteLiteralData(pgpLiteralData, outputStream);
				}
				else
				{
					// Anything else fails with NonPGPDataException naming the object, including
					// null when the stream ends after a marker.
					throw new NonPGPDataException(StringTable.GetString(1487039317) + nextObject);
				}
				return insideObjects.VerificationResult;
			}
			catch (PgpException pgpE)
			{
				throw PgpConversionHelper.ToPgpException(pgpE);
			}
		}

		/// <summary>
		/// Follows the same flow, but keys for both decryption and verification come from keyStore,
		/// so every key stream argument passed to the helpers is null. The unknown-object case is
		/// logged before it is thrown.
		/// </summary>
		public SignatureCheckResult DecryptAndVerifyStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			CheckEmptyParam(encryptedStream, StringTable.GetString(1487028462));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
			CheckEmptyParam(outputStream, StringTable.GetString(1487028724));


			Stream encryptedDataStream = PgpConversionHelper.GetDecodedStream(encryptedStream);
			if (encryptedDataStream is ArmoredInputStream)
			{
				ArmoredInputStream armoredDataInputStream = (ArmoredInputStream)encryptedDataStream;
				if (armoredDataInputStream.IsClearText())
				{
					LogMessage(StringTable.GetString(1487030044));

					ClearTextReader pgpComponents = new ClearTextReader();

					return pgpComponents.VerifyClearSignStreamBC(armoredDataInputStream,
						keyStore, null, outputStream);
				}
			}

			DecryptionContext insideObjects = new DecryptionContext();

			try
			{

				PgpObjectFactory pgpObjectFactory = new PgpObjectFactory(encryptedDataStream);
				object nextObject = null;

				try
				{
					nextObject = pgpObjectFactory.NextPgpObject();
				}
				catch (IOException ioE)
				{
					throw new NonPGPDataException(StringTable.GetString(1487037656), ioE);
				}

				if (nextObject is PgpMarker)
				{
					LogMessage(StringTable.GetString(1487030083));
					nextObject = pgpObjectFactory.NextPgpObject();
				}

				if (nextObject is PgpEncryptedDataList)
				{
					PgpEncryptedDataList encryptedList = (PgpEncryptedDataList) nextObject;
					DecryptWithKeyStore(encryptedList, true, insideObjects, keyStore,
						null, privateKeyPassword, null, outputStream);
				}
				else if (nextObject is PgpCompressedData)
				{
					PgpCompressedData pgpCompressedData = (PgpCompressedData) nextObject;
					ReadCompressedData(pgpCompressedData, true, insideObjects, keyStore,
						null, outputStream);
				}
				else if (nextObject is PgpOnePassSignatureList)
				{
					PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList) nextObject;
					VerifyOnePassSignedData(pgpOnePassSignatureList, pgpObjectFactory,
					    keyStore, null, outputStream, insideObjects);
				}
				else if (nextObject is PgpSignatureList)
				{
					PgpSignatureList signatureList = (PgpSignatureList) nextObject;
					VerifySignedData(signatureList, pgpObjectFactory,
					    keyStore, null, outputStream, insideObjects);
				}
				else if (nextObject is PgpLiteralData)
				{
					PgpLiteralData pgpLiteralData = (PgpLiteralData) nextObject;
					WriteLiteralData(pgpLiteralData, outputStream);
				}
				else
				{
					LogMessage(StringTable.GetString(1487039317) + nextObject);
					throw new NonPGPDataException(StringTable.GetString(1487039317) + nextObject);
				}
				return insideObjects.VerificationResult;
			}
			catch (Org.BouncyCastle.Security.SignatureException secE)
			{
				LogMessage(StringTable.GetString(1487030109) + secE);
				throw;
			}
			catch (PgpException pgpE)
			{
				LogMessage(StringTable.GetString(1487030139) + pgpE);
				throw PgpConversionHelper.ToPgpException(pgpE);
			}
		}

		/// <summary>
		/// The input text is opened through OpenKeySource. The result collects in a memory stream
		/// with a 1 MB starting capacity that grows as needed, and it is decoded as UTF-8 only
		/// after the stream overload returns.
		/// </summary>
		public SignatureCheckResult DecryptAndVerifyString(string inputString, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, out string outputString)
		{
			CheckEmptyParam(inputString, StringTable.GetString(1487030159));
			CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));
			CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

			outputString = string.Empty;
			using (Stream inputStream = PgpConversionHelper.OpenKeySource(inputString, StringTable.GetString(1487030159)))
			{
				using (MemoryStream outputStream = new MemoryStream(1048576)) // 1 MB
				{
					SignatureCheckResult result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
					outputString = PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
					return result;
				}
			}
		}

		/// <summary>
		/// Does the same as the stream-argument string overload, using the KeyStore stream
		/// overload; outputString is empty when the decrypted content is empty.
		/// </summary>
		public SignatureCheckResult DecryptAndVerifyString(string inputString, KeyStore keyStore, string privateKeyPassword, out string outputString)
		{
			CheckEmptyParam(inputString, StringTable.GetString(1487030159));
			CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

			outputString = string.Empty;
			using (Stream inputStream = PgpConversionHelper.OpenKeySource(inputString, StringTable.GetString(1487030159)))
			{
				using (MemoryStream outputStream = new MemoryStream(1048576)) // 1 MB
				{
					SignatureCheckResult result = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
					outputString = PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
					return result;
				}
			}
		}

		/// <summary>
		/// Pulls out signed or literal content with no key supplied, and the context's verification
		/// result is never read. Returns the name reported by the helper, or an empty string for
		/// cleartext-signed input. Encrypted input fails with FileIsEncryptedException because no
		/// key is available.
		/// </summary>
		public string ExtractSignedStream(Stream signedStream, Stream outputStream)
		{
			CheckEmptyParam(signedStream, StringTable.GetString(1487028462));

			string outputName = string.Empty;

			try
			{

				// Unlike the decrypt methods, this one disposes the decoded stream in its own
				// using block.
				using (Stream decodedInputStream = PgpConversionHelper.GetDecodedStream(signedStream))
				{
					if (decodedInputStream is ArmoredInputStream)
					{
						ArmoredInputStream armoredDataInputStream = (ArmoredInputStream)decodedInputStream;
						if (armoredDataInputStream.IsClearText())
						{
							LogMessage(StringTable.GetString(1487030044));

							ClearTextReader pgpComponents = new ClearTextReader();
							pgpComponents.VerifyClearSignStreamBC(armoredDataInputStream, outputStream);

							return string.Empty;
						}
					}

					PgpObjectFactory pgpObjectFactory = new PgpObjectFactory(decodedInputStream);
					object nextObject = null;

					try
					{
						nextObject = pgpObjectFactory.NextPgpObject();
					}
					catch (IOException ioE)
					{
						throw new NonPGPDataException(StringTable.GetString(1487037656), ioE);
					}

					// Skips one marker packet, as DecryptAndVerifyStream does, but logs only after
					// the next object is read.
					if (nextObject is PgpMarker)
					{
						nextObject = pgpObjectFactory.NextPgpObject();
						LogMessage(StringTable.GetString(1487030083));
					}

					DecryptionContext pgpSignatureProcessComponents = new DecryptionContext();

					if (nextObject is PgpEncryptedDataList)
					{
						throw new FileIsEncryptedException(StringTable.GetString(1487030199));
					}
					else if (nextObject is PgpCompressedData)
					{
						PgpCompressedData pgpCompressedData = (PgpCompressedData) nextObject;
						// Passes false where the decrypt methods pass true, together with null
						// keys; the returned name becomes this method's result.
						outputName = ReadCompressedData(pgpCompressedData, false, pgpSignatureProcessComponents,
							null, null, outputStream);
					}
					else if (nextObject is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList) nextObject;
						outputName = VerifyOnePassSignedData(pgpOnePassSignatureList, pgpObjectFactory,
						    null, null, outputStream, pgpSignatureProcessComponents);
					}
					else if (nextObject is PgpSignatureList)
					{
						PgpSignatureList signatureList = (PgpSignatureList) nextObject;
						outputName = VerifySignedData(signatureList, pgpObjectFactory,
						    null, null, outputStream, pgpSignatureProcessComponents);
					}
					else if (nextObject is PgpLiteralData)
					{
						PgpLiteralData pgpLiteralData = (PgpLiteralData) nextObject;
						outputName = WriteLiteralData(pgpLiteralData, outputStream);
					}
					else
					{
						// Null, meaning no object follows any marker, gets the same message as an
						// unreadable first packet.
						if (nextObject == null)
						{
							throw new NonPGPDataException(StringTable.GetString(1487037656));
						}

						throw new NonPGPDataException(StringTable.GetString(1487039317) + nextObject);
					}
				}

			}
			catch (PgpException pgpE)
			{
				LogMessage(StringTable.GetString(1487030139) + pgpE);
				throw PgpConversionHelper.ToPgpException(pgpE);
			}
			return outputName;
		}

		/// <summary>
		/// signedString is not checked by CheckEmptyParam here. The name from ExtractSignedStream
		/// is dropped and only the UTF-8 decoded content is returned.
		/// </summary>
		public string ExtractSignedString(string signedString)
		{
			using (Stream signedStringStream = PgpConversionHelper.OpenKeySource(signedString, StringTable.GetString(1487030261)))
			{
				using (MemoryStream outputStream = new MemoryStream(1048576)) // 1 MB
				{
					ExtractSignedStream(signedStringStream, outputStream);
					return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
				}
			}
		}

		/// <summary>
		/// Both arrays are wrapped in memory streams. outputBytes receives a full copy of the
		/// decrypted content through ToArray, and the return value is the name DecryptStream
		/// reports.
		/// </summary>
		public string DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, string privateKeyPassword, out byte[] outputBytes)
		{
			CheckEmptyParam(encryptedBytes, StringTable.GetString(1487029768));
			CheckEmptyParam(privateKeyBytes, StringTable.GetString(1487029789));

			using (Stream inputStream = new MemoryStream(encryptedBytes))
			{
				using (MemoryStream outputStream = new MemoryStream(1048576)) // 1 MB
				{
					using (Stream keyInputStream = new MemoryStream(privateKeyBytes))
					{
						string outputName = DecryptStream(inputStream, keyInputStream, privateKeyPassword, outputStream);
						outputBytes = outputStream.ToArray();
						return outputName;
					}
				}
			}
		}

		/// <summary>
		/// Unlike ClearSignString's file overload, privateKeyFile is not checked by CheckEmptyParam
		/// first. The opened key stream is disposed once the stream overload returns.
		/// </summary>
		public string DecryptStream(Stream encryptedStream, string privateKeyFile,
			string privateKeyPassword, Stream outputStream)
		{
			using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, StringTable.GetString(1487028437)))
			{
				return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
			}
		}
	}
}
