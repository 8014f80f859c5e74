using System;
using System.IO;
using System.Collections;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;

#if WINDOWS_UWP
using Windows.Storage;
#endif

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		private static bool nagged = false;

		private static int[] MASTER_KEY_CERTIFICATION_TYPES = new int[] { PgpSignature.PositiveCertification, PgpSignature.CasualCertification, PgpSignature.NoCertification, PgpSignature.DefaultCertification };

		public void SignFileV3(string fileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
		{
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(outStream, "outStream");

			using (Stream input = File.OpenRead(fileName))
			{
				SignStreamV3(input, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
			}
		}

		public void SignFile(String fileName, String privateKeyFileName, String privateKeyPassword, String signedFileName, bool asciiArmor)
		{
			try
			{
				using (Stream input = File.OpenRead(fileName))
				using (Stream secretKey = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
				using (Stream outStream = File.Create(signedFileName))
				{
					SignStream(input, new FileInfo(fileName).Name, secretKey, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFileName);
				throw ex;
			}

		}

		public void SignFileV3(String fileName, String privateKeyFileName, String privateKeyPassword, String signedFileName, bool asciiArmor)
		{
			try
			{
				using (Stream input = File.OpenRead(fileName))
				using (Stream secretKey = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
				using (Stream outStream = File.Create(signedFileName))
				{
					SignStreamV3(input, new FileInfo(fileName).Name, secretKey, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFileName);
				throw ex;
			}

		}

		public void SignFile(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, String signedFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			try
			{
				using (Stream outStream = File.Create(signedFileName))
				using (Stream privateRing = createPrivateRingStream(keyStore, userId))
				{
					SignFile(fileName, privateRing, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFileName);
				throw ex;
			}
		}

		public void SignFile(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, String signedFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			try
			{
				using (Stream outStream = File.Create(signedFileName))
				using (Stream privateRing = createPrivateRingStream(keyStore, keyId))
				{
					SignFile(fileName, privateRing, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFileName);
				throw ex;
			}
		}

		public void SignFileV3(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, String signedFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			try
			{
				using (Stream outStream = File.Create(signedFileName))
				using (Stream privateRing = createPrivateRingStream(keyStore, keyId))
				{
					SignFileV3(fileName, privateRing, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFileName);
				throw ex;
			}
		}

		public void SignFileV3(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, String signedFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			try
			{
				using (Stream outStream = File.Create(signedFileName))
				using (Stream privateRing = createPrivateRingStream(keyStore, userId))
				{
					SignFileV3(fileName, privateRing, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFileName);
				throw ex;
			}
		}

		public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, String privateKeyPassword, FileInfo signedFile, bool asciiArmor)
		{
			if (dataFile == null)
			{
				throw new ArgumentNullException("dataFile");
			}
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException("privateKeyFile");
			}
			if (signedFile == null)
			{
				throw new ArgumentNullException("signedFile");
			}
			try
			{
				using (Stream secretKeyStream = privateKeyFile.OpenRead())
				using (Stream outStream = signedFile.Create())
				using (Stream dataStream = dataFile.OpenRead())
				{
					SignStream(dataStream, dataFile.Name, secretKeyStream, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFile.FullName);
				throw ex;
			}
		}

		public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, String privateKeyPassword, FileInfo signedFile, bool asciiArmor)
		{
			if (dataFile == null)
			{
				throw new ArgumentNullException("dataFile");
			}
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException("privateKeyFile");
			}
			if (signedFile == null)
			{
				throw new ArgumentNullException("signedFile");
			}
			try
			{
				using (Stream secretKeyStream = privateKeyFile.OpenRead())
				using (Stream outStream = signedFile.Create())
				using (Stream dataStream = dataFile.OpenRead())
				{
					SignStreamV3(dataStream, dataFile.Name, secretKeyStream, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(signedFile.FullName);
				throw ex;
			}
		}

		public void SignFile(String fileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor)
		{
			CheckEmptyParam(privateKeyStream, "privateKeyStream");

			PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
			using (Stream dataFileStream = File.OpenRead(fileName))
			using (Stream ms = new MemoryStream(secretKey.GetEncoded()))
			{
				SignStream(dataFileStream, new FileInfo(fileName).Name, ms, privateKeyPassword, outStream, asciiArmor);
			}
		}

		public String SignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword)
		{
			CheckEmptyParam(privateKeyFile, "privateKeyFile");

			using (Stream s = privateKeyFile.OpenRead())
			{
				return SignString(stringToSign, s, privateKeyPassword);
			}
		}

		public SignatureCheckResult VerifyString(String signedString, FileInfo publicKeyFile, out String plainText)
		{
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException("publicKeyFile");
			}

			using (Stream input = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
			{

				using (MemoryStream plain = new MemoryStream(1024 * 1024))
				{
					using (Stream publicKey = publicKeyFile.OpenRead())
					{

						var result = VerifyStream(input, publicKey, plain);
						plainText = BaseLib.UTF8GetString(plain);

						return result;
					}
				}
			}
		}


		public SignatureCheckResult VerifyFile(String dataFileName, String publicKeyFileName)
		{
			return VerifyFileWithoutExtracting(dataFileName, publicKeyFileName);
		}

		public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, String publicKeyFileName)
		{
			using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
			using (Stream input = BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
			{
				return VerifyStream(input, publicKey);
			}
		}

		public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, String publicKeyFileName, String privateKeyFile, String privateKeyPassword)
		{
			using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
			using (Stream input = BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
			using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
			{
				return InternalVerifyStream(input, publicKey, new DummyStream(), privateKey, privateKeyPassword);
			}
		}

		public SignatureCheckResult VerifyFile(String dataFileName, String publicKeyFileName, String outputFileName)
		{
			bool outputCreated = false;
			try
			{
				using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
				using (Stream input = BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
				using (Stream outStream = File.Create(outputFileName))
				{
					outputCreated = true;
					return VerifyStream(input, publicKey, outStream);
				}
			}
			catch (Exception ex)
			{
				if (outputCreated)
				{
					File.Delete(outputFileName);
				}
				throw ex;
			}
		}

		public SignatureCheckResult VerifyFile(String dataFileName, KeyStore keyStore, String outputFileName)
		{
			bool outputCreated = false;
			try
			{
				using (Stream input = File.OpenRead(dataFileName))
				using (Stream outStream = File.Create(outputFileName))
				{
					outputCreated = true;
					return VerifyStream(input, keyStore, outStream);
				}
			}
			catch (Exception ex)
			{
				if (outputCreated)
				{
					File.Delete(outputFileName);
				}
				throw ex;
			}
		}

		public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, KeyStore keyStore, string privateKeyPassword)
		{
			using (Stream encryptedData = File.OpenRead(dataFileName))
			{
				return VerifyStreamWithoutExtracting(encryptedData, keyStore, privateKeyPassword);
			}
		}

		public SignatureCheckResult VerifyFile(String dataFileName, KeyStore keyStore)
		{
			return VerifyFileWithoutExtracting(dataFileName, keyStore);
		}

		public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore keyStore)
		{

			using (Stream encryptedData = File.OpenRead(dataFileName))
			{
				try
				{
					return VerifyStreamWithoutExtracting(encryptedData, keyStore);
				}
				catch (WrongPrivateKeyException ex)
				{
					throw new FileIsEncryptedException(ex.Message);
				}

			}

		}

		private void InternalEncryptFile(FileInfo file, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			bool isDirectory = (file.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
			if (isDirectory)
			{
				// unfortunately PGP doesn't allow folders so we pack it in a TAR archive
				string tarFileName = Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar";
				String tarFilePath = Path.Combine(Path.GetTempPath(), tarFileName);
				FileInfo tarFileObject = new FileInfo(tarFilePath);
				Stream tarFileStream = tarFileObject.Create();
				TarWriter tarWriter = new TarWriter(tarFileStream);
				tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
				tarWriter.writeFileEntry(new TarEntry(file), includeBaseFolder);
				tarWriter.close();
				file = tarFileObject;
			}

			try
			{
				InternalEncryptFile(file, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isDirectory);
			}
			finally
			{
				if (isDirectory)
				{
					file.Delete();
				}
			}
		}

		private void InternalEncryptFile(FileInfo dataFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
			PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);
			InternalEncryptFile(dataFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, writePgpMarker);
		}

		private void InternalEncryptFile(FileInfo dataFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
			if (pgp2Compatible)
			{
				using (Stream outputStream = outputFile.Create())
				using (Stream dataStream = dataFile.OpenRead())
				{
					InternalEncryptStreamPgp2x(dataStream, dataFile.FullName, publicKeys, outputStream, asciiArmor);
				}
			}
			else
			{
				Stream originalOutputStream = null;
				Stream outputStream = outputFile.Create();

				if (asciiArmor)
				{
					Debug("Output is ASCII armored");
					originalOutputStream = outputStream;
					outputStream = new ArmoredOutputStream(originalOutputStream);
					SetAsciiVersionHeader(outputStream);

				}

				using (originalOutputStream)
				using (outputStream)
				{
					try
					{
						CompressionAlgorithmTag cat = BaseLib.ParseCompressionAlgorithm(Compression.ToString());
						SymmetricKeyAlgorithmTag sct = BaseLib.ParseSymmetricAlgorithm(Cypher.ToString());

						if (publicKeys.Length == 1)
						{
							cat = PreferredCompression(publicKeys[0]);
							sct = PreferredCypher(publicKeys[0]);

							Debug("Compression used is {0}", cat.ToString());
							Debug("Cipher used is {0}", sct.ToString());
						}

						if (writePgpMarker)
						{
							Debug("Writing PGP marker");
							BcpgOutputStream markerOut = new BcpgOutputStream(outputStream);
							writeMarker(markerOut);
							markerOut.Flush();
						}


						PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(
                                    sct, withIntegrityCheck, new SecureRandom());

						foreach (PgpPublicKey publicKey in publicKeys)
						{
							cPk.AddMethod(publicKey);
							Debug("Ecrypting for key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
						}

						foreach (KeyPairInformation keyPair in masterKeysList)
						{

							PgpPublicKey pgpKey = ReadPublicKeyForEncryption(keyPair.PublicRing);
							cPk.AddMethod(pgpKey);
							Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(pgpKey.KeyId));
						}

						using (Stream oc = cPk.Open(outputStream, new byte[1024 * 1024 /* 1 MB */]))  // open it with the final destination
						{

							PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
							using (Stream inputStream = dataFile.OpenRead())
							{
								if (cat.Equals(CompressionAlgorithmTag.Uncompressed))
								{
									using (Stream os1 = lData.Open(
									   oc,                 // the encrypted output stream
									   GetContentType(),
									   dataFile.Name,      // "filename" to store
									   DateTime.UtcNow,    // the modification time
									   new byte[1024 * 1024 /* 1 MB */]))         // our buffer
									{
										BaseLib.PipeAll(inputStream, os1);
									}
								}
								else
								{
									PgpCompressedDataGenerator cData = new PgpCompressedDataGenerator(cat);

									using (Stream os = lData.Open(
										cData.Open(oc),        // open it with the final destination
										GetContentType(),      // the "type" of the stream
										dataFile.Name,       // "filename" to store
										DateTime.UtcNow,    // the modification time
										new byte[1024 * 1024 /* 1 MB */]))  // our buffer
									{
										BaseLib.PipeAll(inputStream, os);
									}
									cData.Close();
								}
							}
						}


					}
					catch (PgpException e)
					{
						throw BaseLib.newPGPException(e);
					}
				}
			}
		}

		private void InternalEncryptStream(Stream dataStream, String fileName, FileInfo[] publicKeyFiles, Stream outputStream, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
			PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);
			InternalEncryptStream(dataStream, fileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, writePgpMarker);
		}

		private PgpPublicKey[] ReadPublicKeysFromFiles(FileInfo[] publicKeyFiles)
		{
			IList publicKeysList = BaseLib.CreateArrayList();
			foreach (FileInfo publicKeyFile in publicKeyFiles)
			{
				Debug("Reading public key form file {0}", publicKeyFile.FullName);
				using (Stream publicKeyStream = publicKeyFile.OpenRead())
				{
					PgpPublicKey key = ReadPublicKeyForEncryption(publicKeyStream);
					publicKeysList.Add(key);
				}
			}

			return BaseLib.ToArray<PgpPublicKey>(publicKeysList);
		}

		private static void WriteFileToLiteralData(Stream outputStream, char fileType, FileInfo file)
		{
			using (Stream inputStream = file.OpenRead())
			{
				PgpLiteralDataGenerator ldataGen = new PgpLiteralDataGenerator();
				using (Stream tmpOut = ldataGen.Open(outputStream, fileType, file.Name, file.Length,
										 file.LastWriteTime))
				{
					BaseLib.PipeAll(inputStream, tmpOut);
				}
			}
		}

		public SignatureCheckResult DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, string publicKeyFileName)
		{
			using (Stream dataFile = File.OpenRead(dataFileName))
			using (Stream signatureFile = File.OpenRead(detachedSignatureFileName))
			using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
			{
				return DetachedVerifyStream(dataFile, signatureFile, publicKey);
			}
		}

		public SignatureCheckResult DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, KeyStore keyStore)
		{
			using (Stream dataFile = File.OpenRead(dataFileName))
			using (Stream signatureFile = File.OpenRead(detachedSignatureFileName))
			{
				return DetachedVerifyStream(dataFile, signatureFile, keyStore);
			}
		}

		public void DetachedSignFile(String fileName, String privateKeyFileName, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)
		{
			Debug("Detached signing file {0}", fileName);
			Debug("Output detached signature file is {0}", detachedSignatureFileName);

			try
			{
				using (Stream input = File.OpenRead(fileName))
				using (Stream secretKey = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
				using (Stream outStream = File.Create(detachedSignatureFileName))
				{
					DetachedSignStream(input, secretKey, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(detachedSignatureFileName);
				throw ex;
			}
		}

		public void DetachedSignFile(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			Debug("Detached signing file {0}", fileName);
			Debug("Output detached signature file is {0}", detachedSignatureFileName);

			try
			{
				using (Stream input = File.OpenRead(fileName))
				using (Stream secretKey = createPrivateRingStream(keyStore, userId))
				using (Stream outStream = File.Create(detachedSignatureFileName))
				{
					DetachedSignStream(input, secretKey, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(detachedSignatureFileName);
				throw ex;
			}
		}

		public void DetachedSignFile(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			Debug("Detached signing file {0}", fileName);
			Debug("Output detached signature file is {0}", detachedSignatureFileName);

			try
			{
				using (Stream input = File.OpenRead(fileName))
				using (Stream secretKey = createPrivateRingStream(keyStore, keyId))
				using (Stream outStream = File.Create(detachedSignatureFileName))
				{
					DetachedSignStream(input, secretKey, privateKeyPassword, outStream, asciiArmor);
				}
			}
			catch (Exception ex)
			{
				File.Delete(detachedSignatureFileName);
				throw ex;
			}
		}
	}
}
