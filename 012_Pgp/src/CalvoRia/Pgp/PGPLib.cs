using System;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp.Logging;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Main class which provide all the functionality of the library like: encrypt/decrypt and create/verify a signature. 
	/// It uses the BouncyCastle C# API that is available at http://www.bouncycastle.org/csharp/index.html, which has OpenPGP implementation. 
	/// </summary>
	public partial class PGPLib
	{
		#region Public

		private HashAlgorithm hashAlgorithm;
		private bool useExpiredKeys;
		private bool useRevokedKeys;
		private string asciiVersionHeader;
		private ContentDataType contentType;
		private EventHandler<CalvoRia.Pgp.Logging.LogEventArgs> logMessageHandler;
		private CompressionAlgorithm compressionAlgorithm;
		private CypherAlgorithm cypherAlgorithm;
		private static bool initialized = false;
		private static int[] codeTable = new int[] { 19, 18, 17, 16 };

		/// <summary>
		/// Initializes a new instance of <see cref="PGPLib"/> class
		/// </summary>
		public PGPLib()
		{
			// Compression and cipher defaults are set here. Hash and content type keep their enum
			// default values.
			Compression = CompressionAlgorithm.ZIP;
			Cypher = CypherAlgorithm.CAST5;
			InitializeDefaults();
			new ArmoredOutputStream(new MemoryStream());
			// The setter stores Bouncy Castle's version string, so the getter first returns the
			// library prefix followed by that version.
			AsciiVersionHeader = ArmoredOutputStream.version;
		}

		/// <summary>
		/// For writing messages to the log. If this is null, there won't be any messages sent to the log
		/// </summary>
		public event EventHandler<CalvoRia.Pgp.Logging.LogEventArgs> LogMessageEvent
		{
			// Handlers are combined on a private delegate. With no subscribers it stays null, and
			// no log messages are sent.
			add { logMessageHandler += value; }
			remove { logMessageHandler -= value; }
		}

		/// <summary>
		/// Constant that leads the library to use the console instead of specified path
		/// when logging
		/// </summary>
		public const string CONSOLE = "_CONSOLE";

		static void InitializeDefaults()
		{
		}

		/// <summary>
		/// Gets or sets the value of the header, that will be inserted in the armored message.
		/// </summary>
		public string AsciiVersionHeader
		{
			get
            {
                // The getter adds a fixed prefix but the setter stores the raw value. Setting "X"
                // therefore reads back as "CalvoRia.Pgp vX".
                return "CalvoRia.Pgp v" + asciiVersionHeader;
            }
			set { asciiVersionHeader = value; }
		}

		/// <summary>
		/// Puts Version header in the armored content header (ArmoredOutputStream)
		/// </summary>
		/// <see cref="AsciiVersionHeader"/>
		/// <param name="outputStream"></param>
		internal void ApplyHeader(Stream outputStream)
		{
		    var stream = outputStream as ArmoredOutputStream;
		    if (stream != null)
		    {
		        // The header is written from the raw field, without the prefix the getter adds. It
		        // is only applied when the target is an armoured stream, and other streams are
		        // left alone.
		        stream.SetHeader(ArmoredOutputStream.HeaderVersion, asciiVersionHeader);
		    }
		}
		
		/// <summary>
		/// Gets or sets the type of the data that will be encrypted.
		/// Defines how the data will be treated by the SDK on encryption - binary/clear text
		/// </summary>
		public ContentDataType ContentType
		{
			get { return contentType; }
			set { contentType = value; }
		}

		/// <summary>
		/// Get or sets the hash algorithm that will be used on encrypt data
		/// </summary>
		public HashAlgorithm Hash
		{
			get { return hashAlgorithm; }
			set { hashAlgorithm = value; }
		}

		/// <summary>
		/// Gets or sets the cypher algorithm that will be used on encrypt data
		/// </summary>
		public CypherAlgorithm Cypher
		{
			get
			{
				return cypherAlgorithm;
			}

			set { cypherAlgorithm = value; }
		}

		/// <summary>
		/// Gets or sets the compression algorithm that will be used on encrypt data
		/// </summary>
		public CompressionAlgorithm Compression
		{
			get
			{
				return compressionAlgorithm;
			}

			set { compressionAlgorithm = value; }
		}

		/// <summary>
		/// Identifies if the component will encrypt data using keys that marked as expired
		/// </summary>
		public bool UseExpiredKeys
		{
			get
			{
				return useExpiredKeys;
			}
			set { useExpiredKeys = value; }
		}

		/// <summary>
		/// Identifies if the component will encrypt data using keys that marked as revoked
		/// </summary>
		public bool UseRevokedKeys
		{
			get
			{
				return useRevokedKeys;
			}
			set { useRevokedKeys = value; }
		}

		/// <summary>
		/// Create clear signed data and write it to the output stream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data we want to sign</param>
		/// <param name="privateKeyStream">Stream, that contain private key</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <param name="outputStream">Stream where the output will be written</param>
		public void ClearSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			// ConvertHashAlgorithmEnum works from the enum's name. A negative tag means that name
			// has no Bouncy Castle match, and signing then uses SHA-256 rather than failing.
			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString()); // convert to BouncyCastle enum

			if (hashAlgorithmTag < 0)
			{
				hashAlgorithmTag = HashAlgorithmTag.Sha256; // if unknown algorithm is used then use SHA256
			}
			ClearSigner clearSigner = new ClearSigner();

			// The password is given twice, once to read the secret key and again to the signer,
			// which needs it to get at the private key for signing.
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			clearSigner.Sign(dataStream: dataStream, key: secretKey, pass: privateKeyPassword, 
			    hashAlgorithm: hashAlgorithmTag, outputStream: outputStream);
		}

		/// <summary>
		/// Create clear signed data and write it to the output stream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data we want to sign</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyUserId">UserId of the key for sigining in the KeyStore</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <param name="outputStream">Stream where the output will be written</param>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public void ClearSignStream(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{

			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString()); // convert to BouncyCastle enum

			if (hashAlgorithmTag < 0)
			{
				hashAlgorithmTag = HashAlgorithmTag.Sha256; // if unknown algorithm is used then use SHA256
			}
			ClearSigner clearSigner = new ClearSigner();

			// GetKeyStream is documented to throw PGPKeyNotFoundException when the user id is not
			// in the store. In that case nothing is signed or written.
			Stream privateKeyStream = GetKeyStream(keyStore, privateKeyUserId);
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			clearSigner.Sign(dataStream: dataStream, key: secretKey, pass: privateKeyPassword,
			    hashAlgorithm: hashAlgorithmTag, outputStream: outputStream);
		}

		/// <summary>
		/// Create clear signed data and write it to the output stream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data we want to sign</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyId">ID of the signing key in the KeyStore - see PGPKey.KeyId</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <param name="outputStream">Stream where the output will be written</param>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{

			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString()); // convert to BouncyCastle enum

			if (hashAlgorithmTag < 0)
			{
				hashAlgorithmTag = HashAlgorithmTag.Sha256; // if unknown algorithm is used then use SHA256
			}
			ClearSigner clearSigner = new ClearSigner();

			// The key is looked up by its numeric key id rather than by user id, and a missing id
			// throws the same way.
			Stream privateKeyStream = GetKeyStream(keyStore, privateKeyId);
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			clearSigner.Sign(dataStream: dataStream, key: secretKey, pass: privateKeyPassword, 
			    hashAlgorithm: hashAlgorithmTag, outputStream: outputStream);
        }

		/// <summary>
		/// Create clear signed data and write it to the output stream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data we want to sign</param>
		/// <param name="privateKeyStream">Stream, that contain private key</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <param name="outputStream">Stream where the output will be written</param>
		public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{
			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString()); // convert to BouncyCastle enum

			if (hashAlgorithmTag < 0)
			{
				hashAlgorithmTag = HashAlgorithmTag.Sha256; // if unknown algorithm is used then use SHA256
			}
			ClearSigner clearSigner = new ClearSigner();

			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			// SignV3 is used where the overloads above call Sign. The key, hash fallback and
			// output handling are the same.
			clearSigner.SignV3(dataStream: dataStream, key: secretKey, pass: privateKeyPassword, 
			    hashAlgorithm: hashAlgorithmTag, outputStream: outputStream);
		}

		/// <summary>
		/// Create clear signed data and write it to the output stream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data we want to sign</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyUserId">UserId of the key for sigining in the KeyStore</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <param name="outputStream">Stream where the output will be written</param>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{

			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString()); // convert to BouncyCastle enum

			if (hashAlgorithmTag < 0)
			{
				hashAlgorithmTag = HashAlgorithmTag.Sha256; // if unknown algorithm is used then use SHA256
			}
			ClearSigner clearSigner = new ClearSigner();

			Stream privateKeyStream = GetKeyStream(keyStore, privateKeyUserId);
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			clearSigner.SignV3(dataStream: dataStream, key: secretKey, pass: privateKeyPassword,
			    hashAlgorithm: hashAlgorithmTag, outputStream: outputStream);
		}

		/// <summary>
		/// Create clear signed data and write it to the output stream
		/// </summary>
		/// <param name="dataStream">Stream that contains the data we want to sign</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyId">ID of the signing key in the KeyStore - see PGPKey.KeyId</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <param name="outputStream">Stream where the output will be written</param>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
		{

			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString()); // convert to BouncyCastle enum

			if (hashAlgorithmTag < 0)
			{
				hashAlgorithmTag = HashAlgorithmTag.Sha256; // if unknown algorithm is used then use SHA256
			}
			ClearSigner clearSigner = new ClearSigner();

			Stream privateKeyStream = GetKeyStream(keyStore, privateKeyId);
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			clearSigner.SignV3(dataStream: dataStream, key: secretKey, pass: privateKeyPassword, 
			    hashAlgorithm: hashAlgorithmTag, outputStream: outputStream);
		}


		public string ClearSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			string result = null;

			// The string overloads do not apply the SHA-256 fallback. The converted tag is passed
			// to the signer as it is.
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString());
			
			ClearSigner clearSigner = new ClearSigner();
            result = clearSigner.Sign(stringToSign, secretKey, privateKeyPassword, hashAlgorithmTag);

			return result;
		}


		/// <summary>
		/// Creates clear-signed body from <source lang="java">String</source> based input 
		/// </summary>
		/// <param name="stringToSign">Data to be signed</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyUserId">UserId of the key for sigining in the KeyStore</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <returns>Clear-signed text</returns>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public string ClearSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			string result = null;

			Stream privateKeyStream = this.GetKeyStream(keyStore, privateKeyUserId);
			// The key stream taken from the store is disposed once the key is read. The key-stream
			// overloads leave the caller's stream open.
			using (privateKeyStream)
			{
				PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
				HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString());

				ClearSigner clearSigner = new ClearSigner();
				result = clearSigner.Sign(stringToSign, secretKey, privateKeyPassword, hashAlgorithmTag);
			}

			return result;
		}

		/// <summary>
		/// Creates clear-signed body from <source lang="java">String</source> based input 
		/// </summary>
		/// <param name="stringToSign">Data to be signed</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyId">ID of the signing key in the KeyStore - see PGPKey.KeyId</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <returns>Clear-signed text</returns>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public string ClearSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			string result = null;

			Stream privateKeyStream = this.GetKeyStream(keyStore, privateKeyId);
			using (privateKeyStream)
			{
				PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
				HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString());

				ClearSigner clearSigner = new ClearSigner();
				result = clearSigner.Sign(stringToSign, secretKey, privateKeyPassword, hashAlgorithmTag);
			}

			return result;
		}


		public string ClearSignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			// The caller owns privateKeyStream, and it is not disposed here.
			PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
			HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString());

			ClearSigner clearSigner = new ClearSigner();
		    return clearSigner.SignV3(stringToSign, secretKey, privateKeyPassword, hashAlgorithmTag);
		}


		/// <summary>
		/// Creates clear-signed body from <source lang="java">String</source> based input 
		/// </summary>
		/// <param name="stringToSign">Data to be signed</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyUserId">UserId of the key for sigining in the KeyStore</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <returns>Clear-signed text</returns>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public string ClearSignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			string result = null;

			Stream privateKeyStream = this.GetKeyStream(keyStore, privateKeyUserId);
			using (privateKeyStream)
			{
				PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
				HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString());

				ClearSigner clearSigner = new ClearSigner();
			    result = clearSigner.SignV3(stringToSign, secretKey, privateKeyPassword, hashAlgorithmTag);
			}

			return result;
		}

		/// <summary>
		/// Creates clear-signed body from <source lang="java">String</source> based input 
		/// </summary>
		/// <param name="stringToSign">Data to be signed</param>
		/// <param name="keyStore">KeyStore from where to get the signing key</param>
		/// <param name="privateKeyId">ID of the signing key in the KeyStore - see PGPKey.KeyId</param>
		/// <param name="privateKeyPassword">Password to private key used for signing the data</param>
		/// <param name="hashingAlgorithm">Algorithm to be used when generating the message digest</param>
		/// <returns>Clear-signed text</returns>
		/// <exception cref="PGPKeyNotFoundException">If specified key doesn't found in specified keyStore.</exception>
		public string ClearSignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
		{
			string result = null;

			Stream privateKeyStream = this.GetKeyStream(keyStore, privateKeyId);
			using (privateKeyStream)
			{
				PgpSecretKey secretKey = ReadSecretKey(privateKeyStream, privateKeyPassword);
				HashAlgorithmTag hashAlgorithmTag = ConvertHashAlgorithmEnum(hashingAlgorithm.ToString());

				ClearSigner clearSigner = new ClearSigner();
			    result = clearSigner.SignV3(stringToSign, secretKey, privateKeyPassword, hashAlgorithmTag);
			}

			return result;
		}




		/// <summary>
		/// Decrypt the PGP inputStream and check the signature and write the output the outputStream.
		/// </summary>
		/// <param name="encryptedStream">A stream with encrypted data</param>
		/// <param name="privateKeyStream">A stream that contains the recipient's private key</param>
		/// <param name="privateKeyPassword">A password for the private key</param>
		/// <param name="senderPublicKeyStream">A stream that contains sender's public key</param>
		/// <param name="outputStream">A stream where the decrypted data will be written</param>
		/// <returns>
		/// If the output was signed, true will be returned if signature was found and could be verified. 
		/// If output wasn't signed, false will be returned  </returns>
		public bool DecryptAndVerifyStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream senderPublicKeyStream, Stream outputStream)
		{
			// The return value means "signed and verified", not "decrypted". It is true only when
			// a signature was found and no SignatureException escaped. Unsigned data that decrypts
			// correctly gives false, and failures other than signature errors are thrown.
			object message;

			// GetDecoderStream picks armoured or binary decoding by looking at the data. The
			// armour check below therefore works on the result, not on the caller's stream.
			Stream @in = PgpUtilities.GetDecoderStream(encryptedStream);

		    ArmoredInputStream armoredInputStream = @in as ArmoredInputStream;
			if (armoredInputStream != null)
			{
                // A clear-signed message is not a packet sequence, so the object factory cannot
                // read it. It is verified here and the method returns without reaching the packet
                // handling below.
                if (armoredInputStream.IsClearText())
                {
                    ClearSigner clearVerifier = new ClearSigner();
                    // The sender's key comes only from the stream here, so null is passed for the
                    // key store.
                    return clearVerifier.Verify(armoredInputStream, null /* KeyStore */, publicKeyStream: senderPublicKeyStream, verifiedTextOutputStream: outputStream);
                }
			}
			try
			{
				PgpObjectFactory pgpFact = new PgpObjectFactory(@in);

				message = null;
				try
				{
					// An IOException on the first object means the input is not a PGP packet
					// stream. It is reported as NonPGPDataException so callers can tell bad input
					// from a failed decryption.
					message = pgpFact.NextPgpObject();
				}
				catch (IOException ex)
				{
					throw new NonPGPDataException("Data is not PGP", ex);
				}

				//
				// if we have the file marker, we seek past it. 
				//
				if (message is PgpMarker)
				{
					// Only one marker packet is skipped. The object after it goes through the same
					// type dispatch as a first object would.
					message = pgpFact.NextPgpObject(); // seek past it. 
				}

				bool signatureFound = false; // signature is not required. If we don't find it we assume that the message is not signed

                if (message is PgpEncryptedDataList)
				{
					PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList) message;
					// verifyRequired is true, so the signature inside the encrypted data is
					// checked against senderPublicKeyStream. Whether one was found comes back
					// through signatureFound.
					InternalDecryptAndVerify(encryptedDataList: encryptedDataList, verifyRequired: true, isSignatureFound: out signatureFound, keyStore: null, keyInputStream: privateKeyStream,
                        keyPass: privateKeyPassword, publicKeyStream: senderPublicKeyStream, outputStream: outputStream);
				}
				else if (message is PgpCompressedData)
				{
					PgpCompressedData compressedDataList = (PgpCompressedData) message;
					// This is data that is compressed but not encrypted. No private key is needed,
					// so only the sender's public key is passed.
					InternalDecrypt(compressedDataList: compressedDataList, verifyRequired: true, isSignatureFound: out signatureFound,
                        keyStore: null, publicKeyStream: senderPublicKeyStream, outputStream: outputStream);

				}
				else if (message is PgpOnePassSignatureList)
				{
                    PgpOnePassSignatureList onePassSignatureList1 = (PgpOnePassSignatureList) message;
					// A one-pass signature list means the message is signed, so the flag is set
					// before verifying. A SignatureException from the check then means "signed but
					// invalid", and false is returned at once.
					signatureFound = true;
					try
					{
						InternalvVerify(onePassSignatureList: onePassSignatureList1, pgpObjectFactory: pgpFact,
                            keyStore: null, senderPublicKeyStream: senderPublicKeyStream, outputStream: outputStream);
					}
					catch (Org.BouncyCastle.Security.SignatureException)
					{

						return false;
					}
				}
				else if (message is PgpSignatureList)
				{
                    PgpSignatureList signatureList1 = (PgpSignatureList)message;
					// Same rule as the one-pass branch. Signature packets ahead of the data mean
					// the message is signed, and a failed check returns false.
					signatureFound = true;
					try
					{
						InternalvVerify(signatureList1, pgpFact, null, senderPublicKeyStream, outputStream);
					}
					catch (Org.BouncyCastle.Security.SignatureException)
					{

						return false;
					}
				}
				else if (message is PgpLiteralData)
				{
                    PgpLiteralData literalData1 = (PgpLiteralData)message;
					// Plain literal data has no signature, so signatureFound stays false and the
					// method returns false even though the data is written out.
					InternalDecrypt(literalData1, outputStream);
				}
				else
				{
					// A null first object also ends up here, and the message text then ends with
					// an empty value.
					throw new NonPGPDataException("Data is not PGP. Found: " + message);
				}


				if (!signatureFound)
				{
					return false;
				}

				return true;
			}
			catch (Org.BouncyCastle.Security.SignatureException)
			{

				return false;
			}
			catch (PgpException e)
			{
				// Bouncy Castle PgpExceptions are turned into the library's own exception types.
				// Other exception types pass through unchanged.
				throw PgpHelper.ToPgpException(e);
			}
		}

		/// <summary>
		/// Decrypt the PGP inputStream and check the signature and write the output the outputStream.
		/// </summary>
		/// <param name="encryptedStream">A stream with encrypted data</param>
		/// <param name="keyStore">A keystore that contains the recipient's private key</param>
		/// <param name="privateKeyPassword">A password for the private key</param>		
		/// <param name="outputStream">A stream where the decrypted data will be written</param>
		/// <returns>
		/// If the output was signed, true will be returned if signature was found and could be verified. 
		/// If output wasn't signed, false will be returned  </returns>
		/// <seealso cref="DecryptAndVerifyStream(Stream, Stream, string, Stream, Stream)"/>
		public bool DecryptAndVerifyStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			// This mirrors the key-stream overload, but both the private key and the sender's
			// public key are looked up in keyStore. The public key stream arguments are therefore
			// always null.
			object message;

			Stream @in = PgpUtilities.GetDecoderStream(encryptedStream);

            if (@in is ArmoredInputStream)
			{
                ArmoredInputStream armoredInputStream = (ArmoredInputStream)@in;
                if (armoredInputStream.IsClearText())
                {
                    ClearSigner clearVerifier = new ClearSigner();
                    // Clear-signed input is verified with keys from keyStore only, and only the
                    // verified text is written to outputStream.
                    return clearVerifier.Verify(armoredInputStream, keyStore,  publicKeyStream: null, verifiedTextOutputStream: outputStream);
                }
			}
			try
			{
				PgpObjectFactory pgpFact = new PgpObjectFactory(@in);

				message = null;
				try
				{
					message = pgpFact.NextPgpObject();
				}
				catch (IOException ex)
				{
					throw new NonPGPDataException("Data is not PGP", ex);
				}

				//
				// if we have the file marker, we seek past it. 
				//
				if (message is PgpMarker)
				{
					message = pgpFact.NextPgpObject(); // seek past it. 
				}

				bool signatureFound = false; // signature is not required. If we don't find it we assume that the message is not signed


                if (message is PgpEncryptedDataList)
				{
					PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList) message;
					// keyInputStream and publicKeyStream are null, so decryption and verification
					// both depend on keyStore holding the needed keys.
					InternalDecryptAndVerify(encryptedDataList: encryptedDataList, verifyRequired: true, isSignatureFound: out signatureFound,
                        keyStore: keyStore, keyInputStream: null, keyPass: privateKeyPassword, publicKeyStream: null, outputStream: outputStream);
				}
				else if (message is PgpCompressedData)
				{
                    PgpCompressedData compressedDataList = (PgpCompressedData)message;
					InternalDecrypt(compressedDataList: compressedDataList, verifyRequired: true, isSignatureFound: out signatureFound,
                        keyStore: keyStore, publicKeyStream: null, outputStream: outputStream);

				}
				else if (message is PgpOnePassSignatureList)
				{
                    PgpOnePassSignatureList onePassSignatureList1 = (PgpOnePassSignatureList)message;
					signatureFound = true;
					try
					{
						InternalvVerify(onePassSignatureList: onePassSignatureList1, pgpObjectFactory: pgpFact, 
						    keyStore:keyStore, senderPublicKeyStream: null, outputStream: outputStream);
					}
					catch (Org.BouncyCastle.Security.SignatureException)
					{

						return false;
					}
				}
				else if (message is PgpSignatureList)
				{
                    PgpSignatureList signatureList1 = (PgpSignatureList) message;
					signatureFound = true;
					try
					{
						InternalvVerify(signatureList1, pgpFact, keyStore, null, outputStream);
					}
					catch (Org.BouncyCastle.Security.SignatureException)
					{

						return false;
					}
				}
				else if (message is PgpLiteralData)
				{
                    PgpLiteralData literalData1 = (PgpLiteralData)message;
					InternalDecrypt(literalData1, outputStream);
				}
				else
				{
					throw new NonPGPDataException("Data is not PGP. Found: " + message);
				}

				if (!signatureFound)
				{
					return false;
				}

				return true;
			}
			catch (Org.BouncyCastle.Security.SignatureException)
			{

				return false;
			}
			catch (PgpException e)
			{
				throw PgpHelper.ToPgpException(e);
			}
		}


		/// <summary>
		/// Decrypt and verify the PGP encrypted ASCII <source lang="java">String</source>
		/// </summary>
		/// <param name="inputString">A String with encrypted data</param>
		/// <param name="privateKeyStream">A stream that contains the recipient's private key</param>
		/// <param name="privateKeyPassword">A password for the private key</param>
		/// <param name="publicKeyStream">A stream that contains sender's public key</param>
		/// <param name="outputString">A string where the decrypted result will be stored. Variable content will be overwritten.</param>
		/// <returns>
		/// If the output was signed, <c>true</c> will be returned if signature was found and could be verified. 
		/// If output wasn't signed, <c>false</c> will be returned.  
		/// </returns>
		public bool DecryptAndVerifyString(string inputString, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, out string outputString)
		{
			// Both key streams are checked up front because this overload has no key store to fall
			// back on.
			if (privateKeyStream == null)
			{
				throw new System.ArgumentNullException("privateKeyStream");
			}

			if (publicKeyStream == null)
			{
				throw new System.ArgumentNullException("senderPublicKeyStream");
			}

			outputString = string.Empty;
			// The input string becomes Latin-1 bytes, one byte per character. Armoured PGP text is
			// ASCII, so that encoding keeps it byte for byte.
			using (MemoryStream inputStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(inputString)))
			{
				// 1024 * 1024 = 1,048,576 bytes is only the starting capacity. A MemoryStream
				// grows past it for larger output.
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					bool clearSigned = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
					// The output is converted even when verification returned false, so
					// outputString still holds whatever was decrypted.
					outputString = PgpHelper.BytesToString(outputStream.ToArray());

					return clearSigned;
				}

			}
		}

		/// <summary>
		/// Decrypt and verify the PGP encrypted ASCII <source lang="java">String</source>
		/// </summary>
		/// <param name="inputString">A String with encrypted data</param>
		/// <param name="keyStore">A keystore that contains the recipient's private key</param>
		/// <param name="privateKeyPassword">A password for the private key</param>
		/// <param name="outputString">A string where the decrypted result will be stored. Variable content will be overwritten.</param>
		/// <returns>
		/// If the output was signed, <c>true</c> will be returned if signature was found and could be verified. 
		/// If output wasn't signed, <c>false</c> will be returned.  
		/// </returns>
		public bool DecryptAndVerifyString(string inputString, KeyStore keyStore, string privateKeyPassword, out string outputString)
		{
			outputString = string.Empty;
			// The rules match the key-stream overload: Latin-1 input and a growable 1 MB output
			// buffer, with the key store supplying all keys.
			using (MemoryStream inputStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(inputString)))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					bool clearSigned = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
					outputString = PgpHelper.BytesToString(outputStream.ToArray());

					return clearSigned;
				}

			}
		}

		/// <summary>
		/// Decrypt the PGP encrypted byte arry to output byte array
		/// </summary>
		/// <param name="encryptedBytes">Encrypted byte array that we need to decrypt</param>
		/// <param name="privateKeyBytes">Recipient's private key</param>
		/// <param name="privateKeyPassword">Private key password</param>
		/// <param name="outputBytes">Decrypted byte array will be written here. Variable content will be overwritten.</param>
		/// <returns>The type of the decrypted data</returns>
		/// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">In case of encoding errors</exception>
		public string DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, string privateKeyPassword, out byte[] outputBytes)
		{
			// All three buffers are disposed on return. outputBytes is copied out with ToArray
			// before that, so it stays valid.
			using (MemoryStream encryptedStream = new MemoryStream(encryptedBytes))
			{
				using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
				{
					using (MemoryStream privateKeyStream = new MemoryStream(privateKeyBytes))
					{
						string result = DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
						outputBytes = outputStream.ToArray();

						return result;
					}
				}
			}
		}

		/// <summary>
		/// Decrypt the PGP encrypted inputStream to outputStream
		/// </summary>
		/// <param name="encryptedStream">Encrypted data that will be decrypted</param>
		/// <param name="privateKeyStream">Recipeint's private key</param>
		/// <param name="privateKeyPassword">Password for recipient's private key</param>
		/// <param name="outputStream">Stream, where the decrypted data will be written</param>
		/// <returns>The type of the decrypted data will be returned</returns>
		/// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">In case of encoding errors</exception>
		public string DecryptStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
		{
			object message;


			try
			{
				// The decoder stream is disposed in the finally block below on every path,
				// including the early return for clear-signed text.
				Stream @in = PgpUtilities.GetDecoderStream(encryptedStream);

				try
				{
                    if (@in is ArmoredInputStream)
				    {
				        ArmoredInputStream armoredInputStream = (ArmoredInputStream)@in;
				        if (armoredInputStream.IsClearText())
				        {
                            ClearSigner clearVerifier = new ClearSigner();
                            // Clear-signed input carries no content type, so the method returns an
                            // empty string for it. This overload passes no key here.
                            clearVerifier.Verify(armoredInputStream, outputStream);
                            return string.Empty;
				        }
				    }

					PgpObjectFactory pgpFact = new PgpObjectFactory(@in);

					message = null;
					try
					{
						message = pgpFact.NextPgpObject();
					}
					catch (IOException ex)
					{
						throw new NonPGPDataException("Data is not PGP", ex);
					}

					//
					// if we have the file marker, we seek past it. 
					//
					if (message is PgpMarker)
					{
						message = pgpFact.NextPgpObject(); // seek past it. 
						LogSuccess("Found PGP Marker");
					}

					bool signatureFound = false; // signature is not required. If we don't find it we assume that the message is not signed

                    string result = string.Empty;
					//handle the data
					if (message is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList) message;
						// verifyRequired is false, so signatures are not enforced. signatureFound
						// is filled in but does not change the result, which is the data type
						// reported by the inner call.
						result = InternalDecryptAndVerify(encryptedDataList, false, out signatureFound, null,
                            keyInputStream: privateKeyStream, keyPass: privateKeyPassword, publicKeyStream: null, outputStream: outputStream);
					}
					else if (message is PgpCompressedData)
					{
                        PgpCompressedData compressedDataList = (PgpCompressedData)message;
                        // Compressed data without encryption needs no private key, so
                        // privateKeyStream is not used on this path.
                        result = InternalDecrypt(compressedDataList, false, out signatureFound, null, publicKeyStream: null, outputStream: outputStream);
					}
					else if (message is PgpOnePassSignatureList)
					{
                        PgpOnePassSignatureList onePassSignatureList1 = (PgpOnePassSignatureList)message;
						// With no key source, null is passed for both the key store and the public
						// key. The data still goes through InternalvVerify to reach the literal
						// content.
						result = InternalvVerify(onePassSignatureList1, pgpFact, null, null, outputStream);
					}
					else if (message is PgpSignatureList)
					{
                        PgpSignatureList signatureList1 = (PgpSignatureList)message;
						result = InternalvVerify(signatureList1, pgpFact, null, null, outputStream);
					}
					else if (message is PgpLiteralData)
					{
                        PgpLiteralData literalData1 = (PgpLiteralData)message;
                        result = InternalDecrypt(literalData1, outputStream);
					}
					else if (message == null)
					{
						throw new NonPGPDataException("Data is not PGP");

					}
					else
					{
						throw new NonPGPDataException("Data is not PGP. Found: " + message);

					}

					return result;

				}
				finally
				{
					if (@in != null)
					{
						@in.Dispose();
					}
				}

			}
			catch (PgpException e)
			{
				throw PgpHelper.ToPgpException(e);
			}
		}

		/// <summary>
		/// Decrypt the PGP encrypted inputStream to outputStream
		/// </summary>
		/// <param name="encryptedStream">Encrypted data that will be decrypted</param>
		/// <param name="keyStore">Recipeint's keystore</param>
		/// <param name="privateKeyPassword">Password for recipient's private key</param>
		/// <param name="outputStream">Stream, where the decrypted data will be written</param>
		/// <returns>The type of the decrypted data will be returned</returns>
		/// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">In case of encoding errors</exception>
		public string DecryptStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			object message;

			try
			{
				Stream @in = PgpUtilities.GetDecoderStream(encryptedStream);

				try
				{
                    if (@in is ArmoredInputStream)
				    {
				        ArmoredInputStream armoredInputStream = (ArmoredInputStream)@in;
				        if (armoredInputStream.IsClearText())
				        {
                            ClearSigner clearVerifier = new ClearSigner();
				            // As in the key-stream overload, clear-signed input is handled without
				            // any key and yields an empty type string.
				            clearVerifier.Verify(armoredInputStream, outputStream);
				            return string.Empty;
				        }
				    }

					PgpObjectFactory pgpFact = new PgpObjectFactory(@in);

					message = null;
					try
					{
						message = pgpFact.NextPgpObject();
					}
					catch (IOException ex)
					{
						throw new NonPGPDataException("Data is not PGP", ex);
					}

					//
					// if we have the file marker, we seek past it. 
					//
					if (message is PgpMarker)
					{
						message = pgpFact.NextPgpObject(); // seek past it. 
				
					}

					bool signatureFound = false; // signature is not required. If we don't find it we assume that the message is not signed

                    string result = string.Empty;
					//handle the data
					if (message is PgpEncryptedDataList)
					{
						PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList) message;
						// Only the decryption key is looked up in keyStore. verifyRequired is
						// false and no public key stream is given.
						result = InternalDecryptAndVerify(encryptedDataList, false, out signatureFound, keyStore,
                            null, privateKeyPassword, publicKeyStream: null, outputStream: outputStream);
					}
					else if (message is PgpCompressedData)
					{
                        PgpCompressedData compressedDataList = (PgpCompressedData)message;
                        // The compressed path passes null for the key store, so no key from
                        // keyStore is used for this kind of input.
                        result = InternalDecrypt(compressedDataList, false, out signatureFound, null, publicKeyStream: null, outputStream: outputStream);
					}
					else if (message is PgpOnePassSignatureList)
					{
                        PgpOnePassSignatureList onePassSignatureList1 = (PgpOnePassSignatureList) message;
                        result = InternalvVerify(onePassSignatureList1, pgpFact, null, null, outputStream);
					}
					else if (message is PgpSignatureList)
					{
                        PgpSignatureList signatureList1 = (PgpSignatureList) message;
                        result = InternalvVerify(signatureList1, pgpFact, null, null, outputStream);
					}
					else if (message is PgpLiteralData)
					{
                        PgpLiteralData literalData1 = (PgpLiteralData)message;
                        result = InternalDecrypt(literalData1, outputStream);
					}
					else if (message == null)
					{
						throw new NonPGPDataException("Data is not PGP");

					}
					else
					{
						throw new NonPGPDataException("Data is not PGP. Found: " + message);

					}

					return result;

				}
				finally
				{
					if (@in != null)
					{
						@in.Dispose();
					}

				}


			}
			catch (PgpException e)
			{
				throw PgpHelper.ToPgpException(e);
			}
		}


		/// <summary>
		/// Decrypt the PGPStream to outputStream (File) ,if message is PGPMessage verify signature with key parameter of OpenPGP.PgpPrivateKey type.
		/// </summary>
		/// <param name="encryptedPGPStream">Encrypted PGP Stream</param>
		/// <param name="keyStore">Recipeint's keystore</param>
		/// <param name="privateKeyPassword">Password for recipient's private key</param>
		/// <param name="outputFolderName">Name of the folder to decrypt the files in</param>
		/// <returns>Decrypted file names</returns>
		/// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">In case of encoding errors</exception>
		public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
		{
			// This returns the names of the files written into outputFolderName.
			return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
		}

		#endregion Public
	}
}
