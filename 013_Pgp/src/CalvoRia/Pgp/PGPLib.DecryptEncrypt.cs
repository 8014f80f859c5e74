using System;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
namespace CalvoRia.Pgp {
	public partial class PGPLib {
		/// <summary>
		/// Decrypt encrypted message stream in the specified folder. Returns the name of the decrypted file
		/// </summary>
		/// <param name="encryptedPGPStream">A stream with encrypted PGP data</param>
		/// <param name="decryptionPassword">A password using for decrypting data</param>
		/// <param name="outputFolderName">A name of the folder in which to decrypt embedded files</param>
		/// <returns>A list with the file names of the decrypted files</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptStreamPBEInFolder(System.IO.Stream encryptedPGPStream, string decryptionPassword, string outputFolderName) {
			// Stays empty only if a branch below throws; every successful path overwrites it with
			// the names returned by the helper.
			string[] outputFile_s = new string[0];
			try {
				using (System.IO.Stream encodedInStream = PgpUtilities.GetDecoderStream(encryptedPGPStream)) {
					PgpObjectReader pgpFact = new PgpObjectReader(encodedInStream);
					object pgpObject = null;
					try {
						// A read failure on the first packet means the bytes are not OpenPGP at
						// all, so it is reported as non-PGP data rather than as a generic I/O
						// error.
						pgpObject = pgpFact.NextPgpObject();
					}
					catch (System.IO.IOException e) {
						throw new NonPGPDataException("Input is not a PGP encrypted data.", e);
					}
					// A marker packet carries no content and may precede the real message, so it
					// is skipped and the next object is examined instead.
					if (pgpObject is PgpMarker) {
						pgpObject = pgpFact.NextPgpObject();
					}
					// Password decryption accepts only an encrypted list, compressed data or
					// literal data here; signature lists fall through to the non-PGP error in this
					// overload.
					if (pgpObject is PgpEncryptedDataList) {
						PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpObject;
						// The key store and private key arguments are null because only the
						// password is available on this path.
						outputFile_s = this.decryptPGPEncryptedDataList(encryptedDataList, false, decryptionPassword, (KeyStore)null, null, outputFolderName);
					}
					else if (pgpObject is PgpCompressedData) {
						PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
						// Compressed or literal data at the top level is not encrypted, so it is
						// unpacked without using the password.
						outputFile_s = decryptPGPCompressedData(compressedData, false, null, null, outputFolderName);
					}
					else if (pgpObject is PgpLiteralData) {
						PgpLiteralData literalData = (PgpLiteralData)pgpObject;
						outputFile_s = decryptPgpLiteralData(literalData, null, outputFolderName);
					}
					else if (pgpObject == null) {
						// A null object means the decoder found no packet at all, as with an empty
						// input stream.
						throw new NonPGPDataException("Input is not a PGP encrypted data.");
					}
					else {
						throw new NonPGPDataException("Input is not a PGP encrypted data.:" + pgpObject);
					}
				}
			}
			catch (PgpException e) {
				// Library packet errors are converted to the library's own exception type so
				// callers catch a single kind of failure.
				throw PgpUtilities2.CreatePGPException(e);
			}
			return outputFile_s;
		}
		/// <summary>
		/// Decrypt the encryoted file at the given path in the specified folder. Returns the name of the decrypted file(s)
		/// </summary>
		/// <param name="encryptedFileName">A path to encrypted file</param>
		/// <param name="decryptionPassword">A password using for decryption</param>
		/// <param name="outputFolderName">A name of the folder in which files should be decrypted</param>
		/// <returns>A list with the file names of the decrypted files</returns>/// 
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptFilePBEInFolder(string encryptedFileName, string decryptionPassword, string outputFolderName) {
			System.IO.FileInfo encryptedFile = new System.IO.FileInfo(encryptedFileName);
			// The file stream is closed by this method once decryption returns or throws.
			using (System.IO.Stream encryptedIn = encryptedFile.OpenRead()) {
				return DecryptStreamPBEInFolder(encryptedIn, decryptionPassword, outputFolderName);
			}
		}
		/// <summary>
		/// Decrypt encrypted message stream in the specified folder. Returns the name of the decrypted file
		/// </summary>
		/// <param name="encryptedPGPStream">A stream with encrypted PGP data</param>
		/// <param name="privateKeyStream">A stream containing a private key</param>
		/// <param name="privateKeyPassword">A password using for decrypting data</param>
		/// <param name="outputFolderName">A name of the folder in which to decrypt embedded files</param>
		/// <returns>A list with the file names of the decrypted files</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptTo(System.IO.Stream encryptedPGPStream, System.IO.Stream privateKeyStream, string privateKeyPassword, string outputFolderName) {
			// Kept as a shorter alias; all work is done by DecryptStreamInFolder.
			return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
		}
		/// <summary>
		/// Decrypt encrypted message stream in the specified folder. Returns the name of the decrypted file
		/// </summary>
		/// <param name="encryptedPGPStream">A stream with encrypted PGP data</param>
		/// <param name="privateKeyStream">A stream containing a private key</param>
		/// <param name="privateKeyPassword">A password using for decrypting data</param>
		/// <param name="outputFolderName">A name of the folder in which to decrypt embedded files</param>
		/// <returns>A list with the file names of the decrypted files</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptStreamInFolder(System.IO.Stream encryptedPGPStream, System.IO.Stream privateKeyStream, string privateKeyPassword, string outputFolderName) {
			string[] outputFile_s = new string[0];
			try {
				using (System.IO.Stream encodedInStream = PgpUtilities.GetDecoderStream(encryptedPGPStream)) {
					PgpObjectFactory pgpFact = new PgpObjectFactory(encodedInStream);
					PgpObject pgpObject = null;
					try {
						// Only the first read is guarded; an I/O failure on the read after a
						// marker packet propagates unchanged.
						pgpObject = pgpFact.NextPgpObject();
					}
					catch (System.IO.IOException e) {
						throw new NonPGPDataException("Input is not a PGP encrypted data.", e);
					}
					if (pgpObject is PgpMarker) {
						pgpObject = pgpFact.NextPgpObject();
					}
					// Unlike the password overload, this one also accepts bare one-pass signature
					// and signature lists, so signed-only messages can be unpacked without a key.
					if (pgpObject is PgpEncryptedDataList) {
						PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpObject;
						// The private key comes from the stream; the password argument is null
						// because it unlocks the private key rather than the data.
						outputFile_s = this.decryptPGPEncryptedDataList(encryptedDataList, false, null, privateKeyStream, privateKeyPassword, null, outputFolderName);
					}
					else if (pgpObject is PgpCompressedData) {
						PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
						outputFile_s = decryptPGPCompressedData(compressedData, false, null, null, outputFolderName);
					}
					else if (pgpObject is PgpOnePassSignatureList) {
						PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
						// The factory is passed along so the helper can keep reading the literal
						// data and trailing signature packets that follow the list.
						outputFile_s = decryptPGPOnePassSignature(opsList, pgpFact, null, null, outputFolderName);
					}
					else if (pgpObject is PgpSignatureList) {
						PgpSignatureList sigList = (PgpSignatureList)pgpObject;
						outputFile_s = decryptPgpSignature(sigList, pgpFact, null, null, outputFolderName);
					}
					else if (pgpObject is PgpLiteralData) {
						PgpLiteralData literalData = (PgpLiteralData)pgpObject;
						outputFile_s = decryptPgpLiteralData(literalData, null, outputFolderName);
					}
					else if (pgpObject == null) {
						throw new NonPGPDataException("Input is not a PGP encrypted data.");
					}
					else {
						throw new NonPGPDataException("Input is not a PGP encrypted data.:" + pgpObject);
					}
				}
			}
			catch (PgpException e) {
				throw PgpUtilities2.CreatePGPException(e);
			}
			return outputFile_s;
		}
		/// <summary>
		/// Decrypt the encryoted file at the given path in the specified folder. Returns the name of the decrypted file(s)
		/// </summary>
		/// <param name="encryptedFileName">A path to encrypted file</param>
		/// <param name="privateKeyFileName">A path file containing a private key</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <param name="outputFolderName">A name of the folder in which files should be decrypted</param>
		/// <returns>A list with the file names of the decrypted files</returns>/// 
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptTo(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string outputFolderName) {
			// Both files are opened before decryption starts and are closed in reverse order
			// however decryption ends.
			using (System.IO.Stream encryptedIn = System.IO.File.OpenRead(encryptedFileName)) {
				using (System.IO.Stream privateKeyIn = System.IO.File.OpenRead(privateKeyFileName)) {
					return DecryptStreamInFolder(encryptedIn, privateKeyIn, privateKeyPassword, outputFolderName);
				}
			}
		}
		/// <summary>
		/// Decrypt the encryoted file at the given path in the specified folder. Returns the name of the decrypted file(s)
		/// </summary>
		/// <param name="encryptedFileName">A path to encrypted file</param>
		/// <param name="keyStore">A keystore object which contains the private key using for decryption</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <param name="outputFolderName">A name of the folder in which files should be decrypted</param>
		/// <returns>A list with the file names of the decrypted files</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptTo(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFolderName) {
			using (System.IO.Stream encryptedIn = System.IO.File.OpenRead(encryptedFileName)) {
				return DecryptStreamInFolder(encryptedIn, keyStore, privateKeyPassword, outputFolderName);
			}
		}
		/// <summary>
		/// Decrypt the encryoted file at the given path in the specified folder. Returns the name of the decrypted file(s)
		/// </summary>
		/// <param name="encryptedFileName">A path to encrypted file</param>
		/// <param name="privateKeyFileName">A path file containing a private key</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <param name="outputFolderName">A name of the folder in which files should be decrypted</param>
		/// <returns>A list with the file names of the decrypted files</returns>/// 
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptFileInFolder(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string outputFolderName) {
			System.IO.FileInfo encryptedFile = new System.IO.FileInfo(encryptedFileName);
			System.IO.FileInfo privateKeyFile = new System.IO.FileInfo(privateKeyFileName);
			using (System.IO.Stream encryptedIn = encryptedFile.OpenRead()) {
				using (System.IO.Stream privateKeyIn = privateKeyFile.OpenRead()) {
					return DecryptStreamInFolder(encryptedIn, privateKeyIn, privateKeyPassword, outputFolderName);
				}
			}
		}
		/// <summary>
		/// Decrypt the encryoted file at the given path in the specified folder. Returns the name of the decrypted file(s)
		/// </summary>
		/// <param name="encryptedFileName">A path to encrypted file</param>
		/// <param name="keyStore">A keystore object which contains the private key using for decryption</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <param name="outputFolderName">A name of the folder in which files should be decrypted</param>
		/// <returns>A list with the file names of the decrypted files</returns>/// 
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string[] DecryptFileInFolder(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFolderName) {
			System.IO.FileInfo encryptedFile = new System.IO.FileInfo(encryptedFileName);
			using (System.IO.Stream encryptedIn = encryptedFile.OpenRead()) {
				return DecryptStreamInFolder(encryptedIn, keyStore, privateKeyPassword, outputFolderName);
			}
		}
		/// <summary>
		/// Decrypt the encryoted file at the given path to a file at the specified location. Returns the name of the decrypted file(s)
		/// </summary>
		/// <param name="encryptedFileName">A path to encrypted file</param>
		/// <param name="keyStore">A keystore object which contains the private key using for decryption</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <param name="outputFileName">A name of the file in which the source file should be decrypted</param>
		/// <returns>A stream containing the decrypted data</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string DecryptFile(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFileName) {
			string fileName = null;
			try {
				using (System.IO.Stream encryptedIn = System.IO.File.OpenRead(encryptedFileName)) {
					// Creating the output truncates any existing file of that name before
					// decryption begins.
					using (System.IO.Stream decryptedOut = System.IO.File.Create(outputFileName)) {
						fileName = DecryptStream(encryptedIn, keyStore, privateKeyPassword, decryptedOut);
					}
				}
			}
			catch (PgpException e) {
				// A failed decryption would leave a partial or empty output file, so it is removed
				// before the error is rethrown. Only packet errors trigger this; other exceptions
				// leave the file in place.
				System.IO.File.Delete(outputFileName);
				throw PgpUtilities2.CreatePGPException(e);
			}
			// Holds the name returned by DecryptStream, which may differ from the output path.
			return fileName;
		}
		/// <summary>
		/// Decrypt a string with encrypted content that came from another PGP tool for example
		/// </summary>
		/// <param name="encryptedString">A string containing the encrypted data</param>
		/// <param name="privateKeyAscii">A string containing the private key ASCII ARMORED or a path to key file</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <returns>The unecrypted data in string</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string DecryptString(string encryptedString, string privateKeyAscii, string privateKeyPassword) {
			// if the string is a file name - load the file
			if (System.IO.File.Exists(privateKeyAscii)) {
				// The same argument is accepted either as a path or as armored key text; an
				// existing file at that path always wins, so key text that happens to match a file
				// name is read from the file.
				return DecryptString(encryptedString, new System.IO.FileInfo(privateKeyAscii), privateKeyPassword);
			}
			else {

				// The key text is turned into bytes and read as an in-memory key stream.
				using (System.IO.Stream privateKeyIn = new System.IO.MemoryStream(PgpUtilities2.ToByteArray(privateKeyAscii))) {
					return DecryptString(encryptedString, privateKeyIn, privateKeyPassword);
				}
			}
		}
		/// <summary>
		/// Decrypt a string with encrypted content that came from another PGP tool for example
		/// </summary>
		/// <param name="encryptedString">A string containing the encrypted data</param>
		/// <param name="keyStore">A keystore object which contains the private key ASCII ARMORED or a path to key file</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <returns>The unecrypted data in string</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword) {
			string outputString;
			try {
				using (System.IO.Stream inputStream = new System.IO.MemoryStream(PgpUtilities2.ToByteArray(encryptedString))) {
					using (System.IO.Stream encryptedStream = PgpUtilities.GetDecoderStream(inputStream)) {
						// The 1048576-byte capacity only pre-sizes the buffer; larger output still
						// grows it.
						using (System.IO.MemoryStream bOut = new System.IO.MemoryStream(1048576)) {
							// Clear-signed text is readable without decryption, so it is copied
							// out directly and no key or password is used.
							if (encryptedStream is ArmoredInputStream) {
								ArmoredInputStream armored = (ArmoredInputStream)encryptedStream;
								// Clear-signed text is returned as soon as it is read; the key
								// store is never consulted for it.
								if (armored.IsClearText()) {
									ClearSignedVerifier verifier = new ClearSignedVerifier();
									verifier.ReadClearText(armored, bOut);
									outputString = PgpUtilities2.ToStringFromBytes(bOut.ToArray());
									return outputString;
								}
							}

							PgpObjectFactory pgpFact = new PgpObjectFactory(encryptedStream);

							// Unlike the stream overload, a read failure here is not wrapped as
							// non-PGP data.
							Object pgpObject = pgpFact.NextPgpObject();

							if (pgpObject is PgpMarker) {
								pgpObject = pgpFact.NextPgpObject();
							}

							if (pgpObject is PgpEncryptedDataList) {
								PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpObject;
								// The trust packet flag is required by the helper's signature but
								// is not used when decrypting to a string.
								bool writeTrustPacket;
								decryptPGPEncryptedDataList(encryptedDataList, false, out writeTrustPacket, keyStore, null, privateKeyPassword, null, bOut);
							}
							else if (pgpObject is PgpCompressedData) {
								PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
								bool writeTrustPacket;
								decryptPGPCompressedData(compressedData, false, out writeTrustPacket, keyStore, null, bOut);
							}
							else if (pgpObject is PgpOnePassSignatureList) {
								PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
								decryptPGPOnePassSignature(opsList, pgpFact, null, null, bOut);
							}
							else if (pgpObject is PgpSignatureList) {
								PgpSignatureList sigList = (PgpSignatureList)pgpObject;
								decryptPgpSignature(sigList, pgpFact, null, null, bOut);
							}
							else if (pgpObject is PgpLiteralData) {
								PgpLiteralData literalData = (PgpLiteralData)pgpObject;
								// Literal data is written straight to the buffer because there is
								// no folder to save it to.
								decryptPgpLiteralData(literalData, bOut);
							}
							else if (pgpObject == null) {
								throw new NonPGPDataException("Input is not a PGP encrypted data.");
							}
							else {
								throw new NonPGPDataException("Input is not a PGP encrypted data.:" + pgpObject);
							}
							// The whole decrypted content is held in memory before being
							// converted, so very large messages cost their full size in memory.
							outputString = PgpUtilities2.ToStringFromBytes(bOut.ToArray());
						}
					}
				}
			}
			catch (PgpException e) {
				throw PgpUtilities2.CreatePGPException(e);
			}
			return outputString;
		}
		/// <summary>
		/// Decrypt a string with encrypted content that was encrypted with a symmetric key
		/// </summary>
		/// <param name="encryptedString">The text of the encrypted message</param>
		/// <param name="password">the password used for encryption</param>
		/// <returns>the decrypted message</returns>
		public string DecryptStringPBE(string encryptedString, string password) {
			using (System.IO.Stream inputStream = new System.IO.MemoryStream(PgpUtilities2.ToByteArray(encryptedString))) {
				using (System.IO.MemoryStream output = new System.IO.MemoryStream(1048576)) {
					// Decryption writes into the memory stream, which is then converted to text in
					// full.
					DecryptStreamPBE(inputStream, password, output);
					return PgpUtilities2.ToStringFromBytes(output);
				}
			}
		}
		/// <summary>
		/// Decrypt a string with encrypted content that came from another PGP tool for example
		/// </summary>
		/// <param name="encryptedString">A string containing the encrypted data</param>
		/// <param name="privateKeyStream">A stream containing the private key</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <returns>The unecrypted data in string</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string DecryptString(string encryptedString, System.IO.Stream privateKeyStream, string privateKeyPassword) {
			string outputString;
			try {
				using (System.IO.Stream inputStream = new System.IO.MemoryStream(PgpUtilities2.ToByteArray(encryptedString))) {
					using (System.IO.Stream encryptedStream = PgpUtilities.GetDecoderStream(inputStream)) {
						using (System.IO.MemoryStream bOut = new System.IO.MemoryStream(1048576)) {
							// Clear-signed text is returned as it is, and the private key stream
							// is never read for it.
							if (encryptedStream is ArmoredInputStream) {
								ArmoredInputStream armored = (ArmoredInputStream)encryptedStream;
								if (armored.IsClearText()) {
									ClearSignedVerifier verifier = new ClearSignedVerifier();
									verifier.ReadClearText(armored, bOut);
									outputString = PgpUtilities2.ToStringFromBytes(bOut.ToArray());
									return outputString;
								}
							}

							PgpObjectFactory pgpFact = new PgpObjectFactory(encryptedStream);
							PgpObject pgpObject = null;
							try {
								pgpObject = pgpFact.NextPgpObject();
							}
							catch (System.IO.IOException e) {
								throw new NonPGPDataException("Input is not a PGP encrypted data.", e);
							}
							if (pgpObject is PgpMarker) {
								pgpObject = pgpFact.NextPgpObject();
							}

							if (pgpObject is PgpEncryptedDataList) {
								PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)pgpObject;
								bool writeTrustPacket;
								// The key store argument is null; the key comes only from the
								// supplied stream.
								decryptPGPEncryptedDataList(encryptedDataList, false, out writeTrustPacket, null, privateKeyStream, privateKeyPassword, null, bOut);
							}
							else if (pgpObject is PgpCompressedData) {
								PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
								bool writeTrustPacket;
								decryptPGPCompressedData(compressedData, false, out writeTrustPacket, null, null, bOut);
							}
							else if (pgpObject is PgpOnePassSignatureList) {
								PgpOnePassSignatureList opsList = (PgpOnePassSignatureList)pgpObject;
								decryptPGPOnePassSignature(opsList, pgpFact, null, null, bOut);
							}
							else if (pgpObject is PgpSignatureList) {
								PgpSignatureList sigList = (PgpSignatureList)pgpObject;
								decryptPgpSignature(sigList, pgpFact, null, null, bOut);
							}
							else if (pgpObject is PgpLiteralData) {
								PgpLiteralData literalData = (PgpLiteralData)pgpObject;
								decryptPgpLiteralData(literalData, bOut);
							}
							else if (pgpObject == null) {
								throw new NonPGPDataException("Input is not a PGP encrypted data.");
							}
							else {
								throw new NonPGPDataException("Input is not a PGP encrypted data.:" + pgpObject);
							}
							outputString = PgpUtilities2.ToStringFromBytes(bOut.ToArray());
						}
					}
				}
			}
			catch (PgpException e) {
				throw PgpUtilities2.CreatePGPException(e);
			}
			return outputString;
		}
		/// <summary>
		/// Decrypt a string with encrypted content that came from another PGP tool for example
		/// </summary>
		/// <param name="encryptedString">A string containing the encrypted data</param>
		/// <param name="privateKeyFile">A file containing the private key</param>
		/// <param name="privateKeyPassword">A password using for decryption</param>
		/// <returns>The unecrypted data in string</returns>
		/// <exception cref="PGPException">When has any troubles during decrypting </exception>
		public string DecryptString(string encryptedString, System.IO.FileInfo privateKeyFile, string privateKeyPassword) {
			// The key file is opened for reading only and closed once decryption ends.
			using (System.IO.Stream privateKeyIn = privateKeyFile.OpenRead()) {
				return DecryptString(encryptedString, privateKeyIn, privateKeyPassword);
			}
		}
		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFileName">A path of file which need to be encrypted</param>
		/// <param name="publicKeyFileName">A path to a file which contains a public key. Pass <c>Null</c> or empty string if no keys are used</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFileName">A path where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		[Obsolete("Use EncryptFilePBE instead")]
		public void EncryptFile(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck) {
			// Forwards unchanged; the public key is still used alongside the passphrase.
			EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
		}
		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFileName">A path of file which need to be encrypted</param>
		/// <param name="publicKeyFileName">A path to a file which contains a public key. Pass <c>Null</c> or empty string if no keys are used</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFileName">A path where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFilePBE(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck) {
			// A null or empty file name means no key is used, so no key stream is passed on.
			if (string.IsNullOrEmpty(publicKeyFileName)) {
				EncryptFilePBE(dataFileName, (System.IO.Stream)null, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
				return;
			}
			using (System.IO.Stream publicKeyStream = System.IO.File.OpenRead(publicKeyFileName)) {
				// encrypt
				EncryptFilePBE(dataFileName, publicKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}
		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFileName">A path of file which need to be encrypted</param>
		/// <param name="publicKeyStream">A stream containing the public key. Pass <c>Null</c> or a stream with length 0 if no keys are used</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFileName">A path where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFilePBE(string dataFileName, System.IO.Stream publicKeyStream, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck) {
			try {
				// The output is created before the input is opened, so a missing input still
				// leaves an empty output file behind; only packet errors below delete it.
				using (System.IO.Stream outputStream = System.IO.File.Create(outputFileName)) {
					using (System.IO.Stream dataInput = System.IO.File.OpenRead(dataFileName)) {
						// Only the bare file name, not the full path, is stored as the label
						// inside the encrypted message.
						System.IO.FileInfo inputFile = new System.IO.FileInfo(dataFileName);
						// encrypt

						EncryptStreamPBE(dataInput, inputFile.Name, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
					}
				}
			}
			catch (PgpException e) {
				// Removes the partial output so a failed run does not leave an unreadable file.
				System.IO.File.Delete(outputFileName);
				throw PgpUtilities2.CreatePGPException(e);
			}
		}
		/// <summary>
		/// Encrypts a stream with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphras
		/// </summary>
		/// <param name="dataStream">A stream containing data which need to be encrypted</param>
		/// <param name="fileNameLabel">Сontains the name of the embedded file or "_COMPLEX" for more than one embedded file</param>
		/// <param name="publicKeyStream">A stream containing the public key. Pass <c>Null</c> or empty string if no keys are used</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputStream">A stream where the encrypted data should be written</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptStreamPBE(System.IO.Stream dataStream, string fileNameLabel, System.IO.Stream publicKeyStream, string passphrase, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			// prepare the input data
			if ((fileNameLabel == null) || string.Empty.Equals(fileNameLabel)) {
				// An absent label is replaced by the shared join label so the literal packet
				// always carries a name.
				fileNameLabel = PgpLibConstants.PGPLIB_JOIN_LABEL;
			}
			System.IO.Stream asciiArmoredOut = null;
			if (asciiArmor) {
				// The caller's stream is kept aside and wrapped; only the wrapper is closed in the
				// finally block, and the caller's stream is never closed here.
				asciiArmoredOut = outputStream;
				outputStream = new ArmoredOutputStream(asciiArmoredOut);
				// Headers must be added before any data is written to the armored stream.
				ApplyArmorHeader(outputStream);
			}
			try {
				PgpPublicKey publicKey = null;
				// The configured cipher is used unless a public key is supplied, in which case the
				// key's own preference replaces it.
				SymmetricKeyAlgorithmTag defaultAlgorithm = ParseSymmetricAlgorithm(cypherAlgorithm.ToString());
				// Note that the public key is optional
				if (publicKeyStream != null) {
					publicKey = ReadPublicKey(publicKeyStream);
					defaultAlgorithm = ResolveSymmetricAlgorithm(publicKey);
				}

				// A fresh random source is created for each call, so the session key differs on
				// every encryption.
				PgpEncryptedDataGenerator pk = new PgpEncryptedDataGenerator(defaultAlgorithm, withIntegrityCheck, new Org.BouncyCastle.Security.SecureRandom());
				// if this is a keyless encryption we don't want to add the publick key as option 
				if (publicKey != null) {
					// With a key added, the message can be opened either by the key's owner or by
					// anyone with the passphrase.
					pk.AddMethod(publicKey);
				}

				// The passphrase method is always added, so a null passphrase throws here before
				// anything is written.
				pk.AddMethod(passphrase.ToCharArray());
				// The 1048576-byte buffer makes the generator write fixed-size partial packets, so
				// the total length need not be known beforehand.
				using (System.IO.Stream cOut = pk.Open(outputStream, new byte[1048576])) {

					CompressionAlgorithmTag usedTag = ParseCompressionAlgorithm(compressionAlgorithm.ToString());

					//if we are using passphrace then get the suggestion from the object not the key
					if (publicKey != null) {
						// With a public key, the compression comes from the key's preferences
						// rather than from the configured setting.
						usedTag = ResolveKeyCompressionAlgorithm(publicKey);
					}

					PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(usedTag);
					PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

					// With no compression the literal packet is written directly into the
					// encrypted stream, avoiding an empty compression layer.
					if (usedTag.Equals(CompressionAlgorithmTag.Uncompressed)) {
						using (System.IO.Stream pOut = lData.Open(cOut, GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1048576])) {
							PgpUtilities2.BufferCopyTo(dataStream, pOut);
						}
					}
					else {
						using (System.IO.Stream pOut = lData.Open(comData.Open(cOut), GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1048576])) {
							PgpUtilities2.BufferCopyTo(dataStream, pOut);
						}
					}
					// Closing the compressor before the encrypted stream is disposed flushes the
					// compressed packet first; reversing the order would truncate the message.
					comData.Close();
				}
			}
			catch (PgpException e) {
				throw PgpUtilities2.CreatePGPException(e);
			}
			finally {
				// The armored wrapper must be closed to write the armor footer; without it the
				// text output would be incomplete.
				if (asciiArmor) {
					PgpUtilities2.CloseStream(outputStream);
				}
			}
		}

		/// <summary>
		/// Encrypts a stream with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphras
		/// </summary>
		/// <param name="dataStream">A stream containing data which need to be encrypted</param>
		/// <param name="fileNameLabel">Сontains the name of the embedded file or "_COMPLEX" for more than one embedded file</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputStream">A stream where the encrypted data should be written</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		public void EncryptStreamPBE(System.IO.Stream dataStream, string fileNameLabel, string passphrase, System.IO.Stream outputStream, bool asciiArmor) {
			// Integrity check is off by default in this overload.
			EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
		}
		/// <summary>
		/// Encrypts a stream with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphras
		/// </summary>
		/// <param name="dataStream">A stream containing data which need to be encrypted</param>
		/// <param name="fileNameLabel">Сontains the name of the embedded file or "_COMPLEX" for more than one embedded file</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputStream">A stream where the encrypted data should be written</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptStreamPBE(System.IO.Stream dataStream, string fileNameLabel, string passphrase, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			// prepare the input data
			if ((fileNameLabel == null) || string.Empty.Equals(fileNameLabel)) {
				fileNameLabel = PgpLibConstants.PGPLIB_JOIN_LABEL;
			}
			System.IO.Stream asciiArmoredOut = null;
			if (asciiArmor) {
				asciiArmoredOut = outputStream;
				outputStream = new ArmoredOutputStream(asciiArmoredOut);
				ApplyArmorHeader(outputStream);
			}
			try {
				// This keyless overload always uses the configured cipher and compression, since
				// there is no key preference to follow.
				SymmetricKeyAlgorithmTag defaultAlgorithm = ParseSymmetricAlgorithm(cypherAlgorithm.ToString());
				PgpEncryptedDataGenerator pk = new PgpEncryptedDataGenerator(defaultAlgorithm, withIntegrityCheck, new Org.BouncyCastle.Security.SecureRandom());
				pk.AddMethod(passphrase.ToCharArray());
				using (System.IO.Stream cOut = pk.Open(outputStream, new byte[1048576])) {

					CompressionAlgorithmTag usedTag = ParseCompressionAlgorithm(compressionAlgorithm.ToString());

					PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(usedTag);
					PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

					if (usedTag.Equals(CompressionAlgorithmTag.Uncompressed)) {
						using (System.IO.Stream pOut = lData.Open(cOut, GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1048576])) {
							PgpUtilities2.BufferCopyTo(dataStream, pOut);
						}
					}
					else {
						using (System.IO.Stream pOut = lData.Open(comData.Open(cOut), GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1048576])) {
							PgpUtilities2.BufferCopyTo(dataStream, pOut);
						}
					}
					// The compressor is closed here before the encrypted stream is disposed, so
					// the compressed packet is complete.
					comData.Close();
				}
			}
			catch (PgpException e) {
				throw PgpUtilities2.CreatePGPException(e);
			}
			finally {
				// Closing the wrapper writes the armor footer while the caller's own stream stays
				// open.
				if (asciiArmor) {
					PgpUtilities2.CloseStream(outputStream);
				}
			}
		}
		/// <summary>
		/// Encrypts a stream with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataStream">A stream containing data which need to be encrypted</param>
		/// <param name="publicKeyStream">A stream containing the public key. Pass <c>Null</c> or empty string if no keys are used</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputStream">A stream where the encrypted data should be written</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
		public void EncryptStreamPBE(System.IO.Stream dataStream, System.IO.Stream publicKeyStream, string passphrase, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			// The join label replaces the file name because this overload receives no label.
			EncryptStreamPBE(dataStream, PgpLibConstants.PGPLIB_JOIN_LABEL, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFileName">A path of file which need to be encrypted</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFileName">A path where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>    
		public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor) {
			// Forwards with the integrity check turned off.
			EncryptFilePBE(new System.IO.FileInfo(dataFileName), passphrase, new System.IO.FileInfo(outputFileName), asciiArmor, false);
		}

		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFile">A file which need to be encrypted</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFile">A file where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception> 
		public void EncryptFilePBE(System.IO.FileInfo dataFile, string passphrase, System.IO.FileInfo outputFile, bool asciiArmor) {
			EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, false);
		}

		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFileName">A path of file which need to be encrypted</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFileName">A path where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception> 
		public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck) {
			EncryptFilePBE(new System.IO.FileInfo(dataFileName), passphrase, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="dataFile">A file which need to be encrypted</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFile">A file where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception> 
		public void EncryptFilePBE(System.IO.FileInfo dataFile, string passphrase, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) {
			// Both arguments are checked first, so nothing is created on disk when either one is
			// missing.
			if (outputFile == null) { throw new ArgumentNullException(PgpLibConstants.ExceptionMessages.NO_OUTPUT_FILE); }
			if (dataFile == null) { throw new ArgumentNullException(PgpLibConstants.ExceptionMessages.NO_DATA_FILE); }

			// check if the user tryes to encrypt the folder
			System.IO.FileInfo inFile = dataFile;
			// A directory cannot be streamed directly, so it is first packed into a temporary zip
			// archive that is then encrypted in its place.
			if ((dataFile.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory) {
				// The archive is named after the output file, for example out.pgp gives out.zip in
				// the temp folder; an existing file with that name is overwritten.
				string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".zip");
				System.IO.FileInfo f = new System.IO.FileInfo(tmp);
				ArchiveWriter w = new ArchiveWriter(f.Create());
				w.AddFolder(new ArchiveEntry(dataFile));
				// The archive must be fully saved before it is reopened for reading below.
				w.Save();
				// From here on, the stored label becomes the archive's name, not the folder's.
				inFile = f;
			}
			// preparing for encryption
			try {
				using (System.IO.Stream dataInput = inFile.OpenRead()) {
					using (System.IO.Stream output = outputFile.Create()) {
						// The keyless overload is used, so the result can be opened only with the
						// passphrase.
						EncryptStreamPBE(dataInput, inFile.Name, passphrase, output, asciiArmor, withIntegrityCheck);
					}
				}
			}
			finally {
				// The temporary archive is removed once encryption ends.
				if (inFile != dataFile) {
					inFile.Delete();
				}
			}
		}
		/// <summary>
		/// Encrypts a single file with the PassPhrase based encryption algorithm
		/// This is default PGP algorithm for encrypting messages using passphrase
		/// </summary>
		/// <param name="folder">A folder which need to be encrypted</param>
		/// <param name="passphrase">A password used for encryption/decryption</param>
		/// <param name="outputFile">A file where the encoded file should be stored, this should be a file name not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFolderPBE(System.IO.FileInfo folder, string passphrase, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) {
			// Folder handling is shared with file encryption, which detects the directory
			// attribute itself.
			EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// Encrypts a single file with the PublicKey based encryption algorithm
		/// </summary>
		/// <param name="dataFile">A file which need to be encrypted</param>
		/// <param name="publicKeyFile">A file which contains PublicKey that will be used for encryption. If you want to decrypt the output file(s), you must own the corresponding PrivateKey</param>
		/// <param name="outputFile">A file where the encoded file should be stored, this should be an extension not a directory</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile) {
			EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
		}
		/// <summary>
		/// Encrypts a single file with the PublicKey based encryption algorithm
		/// </summary>
		/// <param name="dataFile">A path of the file which need to be encrypted</param>
		/// <param name="publicKeyFile">A path of file which contains PublicKey that will be used for encryption. If you want to decrypt the output file(s), you must own the corresponding PrivateKey</param>
		/// <param name="outputFile">A path where the encoded file should be stored, this should be an extension not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFile(string dataFile, string publicKeyFile, string outputFile, bool asciiArmor) {
			EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
		}

		/// <summary>
		/// Encrypts a single file with the PublicKey based encryption algorithm
		/// </summary>
		/// <param name="dataFile">A file which need to be encrypted</param>
		/// <param name="publicKeyFile">A file which contains PublicKey that will be used for encryption. If you want to decrypt the output file(s), you must own the corresponding PrivateKey</param>
		/// <param name="outputFile">A file where the encoded file should be stored, this should be an extension not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor) {
			EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
		}

		/// <summary>
		/// Encrypts a single file with the PublicKey based encryption algorithm
		/// </summary>
		/// <param name="dataFile">A path of the file which need to be encrypted</param>
		/// <param name="publicKeyFile">A path of file which contains PublicKey that will be used for encryption. If you want to decrypt the output file(s), you must own the corresponding PrivateKey</param>
		/// <param name="outputFile">A path where the encoded file should be stored, this should be an extension not a directory</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFile(string dataFile, string publicKeyFile, string outputFile) {
			EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
		}
		/// <summary>
		/// Encrypts a single file with the PublicKey based encryption algorithm
		/// </summary>
		/// <param name="dataFile">A file which need to be encrypted</param>
		/// <param name="publicKeyFile">A file which contains PublicKey that will be used for encryption. If you want to decrypt the output file(s), you must own the corresponding PrivateKey</param>
		/// <param name="outputFile">A file where the encoded file should be stored, this should be an extension not a directory</param>
		/// <param name="asciiArmor">Specifies whether the file should be ascii armored</param>
		/// <param name="withIntegrityCheck">Specifies whether you need integrity check</param>
		/// <exception cref="PGPException">when has any problems why encrypting</exception>
		public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) {
			if (dataFile == null) { throw new ArgumentNullException(PgpLibConstants.ExceptionMessages.NO_DATA_FILE); }
			// The parameter name reported for a missing key file comes from a library constant,
			// not from a message.
			if (publicKeyFile == null) { throw new ArgumentNullException(PgpLibConstants.PGPLIB_MEMBER_PUBLIC_KEY_FILE); }
			if (outputFile == null) { throw new ArgumentNullException(PgpLibConstants.ExceptionMessages.NO_OUTPUT_FILE); }

			// A single file and a single key are wrapped in one-element arrays so the multi-file
			// path does the work.
			System.IO.FileInfo[] dataFiles = new System.IO.FileInfo[1] { dataFile };
			System.IO.FileInfo[] publicKeyFiles = new System.IO.
				FileInfo[1] { publicKeyFile };

			// Passing one data file and one key makes this equal to a multi-file encryption with a
			// single entry.
			EncryptFiles(dataFiles, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck);
		}

	}
}
