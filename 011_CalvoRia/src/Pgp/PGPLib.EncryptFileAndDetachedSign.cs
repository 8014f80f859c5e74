using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

using Org.BouncyCastle;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using CalvoRia.BC;
using CalvoRia.UtilX;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// A wrapper class encapsulating most commonly used PGP operations in a simple interfaces
	/// </summary> 
	public partial class PGPLib
	{
		private static bool nagged= false;


		/// <summary>
		/// Encrypts a stream with the public keys read from the given key files
		/// </summary>
		/// <param name="dataStream">stream to encrypt</param>
		/// <param name="fileName">file name of the stream to encrypt</param>
		/// <param name="publicKeyFiles">public key files to use for the encryption</param>
		/// <param name="outputStream">stream to write the results to</param>
		/// <param name="asciiArmor">should the output be ASCII armored (ie. you can email it as text) or it should be binary</param>
		private void InternalEncryptStream(Stream dataStream, String fileName, FileInfo[] publicKeyFiles, Stream outputStream, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
			// Each file must yield a key usable for encryption; one bad file fails the whole call
			// before any output is written.
			PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);
			InternalEncryptStream(dataStream, fileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, writePgpMarker);
		}


		/// <summary>
		/// Encrypt the dataFile using the given public keys. Store the results into outputFile
		/// </summary>
		/// <param name="dataFile">file to encrypt</param>
		/// <param name="publicKeys">public keys to encrypt with</param>
		/// <param name="outputFile">file to store the results in</param>
		/// <param name="asciiArmor">should the output file be ASCII armored (readable by email, encoding the output with BASE64)</param>
		internal void InternalEncryptFile(FileInfo dataFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
			// PGP 2.x mode takes a separate path, so the compression, cipher, marker and
			// master-key steps below do not apply to it.
			if (this.pgp2Compatible)
			{
				using (Stream outputStream = outputFile.Create())
				using (Stream dataStream = dataFile.OpenRead()) 
				{					
					InternalEncryptStreamPgp2x(dataStream, dataFile.FullName, publicKeys, outputStream, asciiArmor);
				}
			}
			else 
			{

				Stream encOut = null;
				Stream outputStream = outputFile.Create();
				// When armoring, the raw file stream is kept in encOut so both layers get
				// disposed; encOut stays null otherwise, and a using on null is a no-op.
				if (asciiArmor) 
				{
					Debug("Output is ASCII armored");
					encOut = outputStream;
					outputStream = new ArmoredOutputStream(encOut);
					SetAsciiVersionHeader(outputStream);
				}

				// Disposal runs in reverse order, so the armored stream is closed first and its
				// trailer is written before the underlying file is closed.
				using (encOut)
				using (outputStream) 
				{
					try 
					{
						CompressionAlgorithmTag compressionAlgorithm = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
						SymmetricKeyAlgorithmTag chipherAlgorithm = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());
					
						// If there is only one key override the Compression value
						if (publicKeys.Length == 1) 
						{
							compressionAlgorithm = PreferredCompression(publicKeys[0]);
							chipherAlgorithm = PreferredCypher(publicKeys[0]);

							Debug("Compression used is {0}", compressionAlgorithm.ToString());
							Debug("Cipher used is {0}", chipherAlgorithm.ToString());
						}

						// The marker packet goes out before the encrypted data packet, directly on
						// the (possibly armored) output.
						if (writePgpMarker) 
						{
							Debug("Writing PGP marker");
							BcpgOutputStream _out = new BcpgOutputStream(outputStream);
							writeMarker(_out);
							// Flushing here keeps the marker bytes ahead of anything the
							// encryption generator writes.
							_out.Flush();
						}

						PgpEncryptedDataGenerator encryptedDataGenerator = 
							new PgpEncryptedDataGenerator(chipherAlgorithm, withIntegrityCheck, new SecureRandom());

						foreach (PgpPublicKey publicKey in publicKeys) 
						{
							encryptedDataGenerator.AddMethod(publicKey);
							Debug("Ecrypting for key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
						}

						// Every configured master key is added as an extra recipient, so holders
						// of those keys can also decrypt the output.
						foreach (KeyPairInformation masterKey in masterKeysList) 
						{
							PgpPublicKey masterPublicKey = ReadPublicKeyForEncryption(masterKey.PublicRing);
							encryptedDataGenerator.AddMethod(masterPublicKey);
							Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(masterPublicKey.KeyId));

						}

						// A non-null buffer makes the generator write partial-length packets in
						// chunks of up to 1 << 20 bytes (1 MiB), so the data length need not be
						// known up front.
						using (Stream encryptedOut =  encryptedDataGenerator.Open(outputStream, new byte[1 << 20])) 
						{

							PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
							using (Stream dataOutput = dataFile.OpenRead()) 
							{
								// Uncompressed output writes the literal packet straight into the
								// encrypted stream, with no compressed packet in between.
								if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed)) 
								{
									using (Stream pOut = literalDataGenerator.Open(
                                        encryptedOut, GetContentType(), dataFile.Name, DateTime.UtcNow, new byte[1 << 20])) 
									{
										BaseLib.PipeAll(dataOutput, pOut);
									}
								}
								else 
								{
									PgpCompressedDataGenerator compressDataGen = new PgpCompressedDataGenerator(compressionAlgorithm);
									// Layers nest as encrypted, then compressed, then literal; the
									// literal stream is closed first, and then the compressor.
									Stream pOut = literalDataGenerator.Open(compressDataGen.Open(encryptedOut), GetContentType(), dataFile.Name, DateTime.UtcNow, new byte[1 << 20]);
									using (pOut) {
										BaseLib.PipeAll(dataOutput, pOut);
									}
									// The compressed packet is closed only after the literal
									// stream, and before encryptedOut is disposed, so each layer
									// is finished from the inside outward.
									compressDataGen.Close(); 
								}
							}
						}
					}
					catch (PgpException ex) 
					{
						// BouncyCastle PGP errors are rethrown as this library's exception type;
						// any other exception passes through unchanged.
						throw BaseLib.newPGPException(ex);
					}
				}
			}
		}


		/*
			* 
			* Util methods * 
			* 
			*/

		internal PgpPublicKey[] ReadPublicKeysFromFiles(FileInfo[] publicKeyFiles)
		{
			IList publicKeys = BaseLib.CreateArrayList();
			foreach (FileInfo publicKeyFile in publicKeyFiles) 
			{
				Debug("Reading public key form file {0}", publicKeyFile.FullName);
				using (Stream keyInputStream = publicKeyFile.OpenRead()) 
				{
					PgpPublicKey publicKey = ReadPublicKeyForEncryption(keyInputStream);
					publicKeys.Add(publicKey);
				}

			}
			// Keys come back in the same order as publicKeyFiles; an empty array gives an empty
			// result.
			return BaseLib.ToArray<PgpPublicKey>(publicKeys);
		}

		/// <summary>
		/// Unlike the encrypt path, this literal packet records the file's length and last write
		/// time instead of the current UTC time.
		/// </summary>
		private static void WriteFileToLiteralData(Stream outputStream, char fileType, FileInfo file) 
		{
			using (Stream fIn = file.OpenRead()) 
			{
				PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
				using (Stream pOut = lData.Open(outputStream, fileType, file.Name, file.Length, file.LastWriteTime)) 
				{
					BaseLib.PipeAll(fIn, pOut);
				}
			}
		}


		/// <summary>
		/// Verify digital signature in a separate .pgp file.
		/// </summary>
		/// <param name="dataFileName">source/original .pgp file</param>
		/// <param name="detachedSignatureFileName">digital signature file</param> 
		/// <param name="publicKeyFileName">ring containing public key of the signer (must be the same key used to create the signature)</param>
		public SignatureCheckResult DetachedVerifyFile(String dataFileName, String detachedSignatureFileName, String publicKeyFileName)
		{
			using (Stream sourceFile = File.OpenRead(dataFileName))
			using (Stream signatureFile = File.OpenRead(detachedSignatureFileName))
			using (Stream publicKeyIn = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
			{
				return DetachedVerifyStream(sourceFile, signatureFile, publicKeyIn);
			}
		}

		/// <summary>
		/// Verify digital signature in a separate .pgp file.
		/// </summary>
		/// <param name="dataFileName">source/original .pgp file</param>
		/// <param name="detachedSignatureFileName">digital signature file</param> 
		/// <param name="keyStore">key store containing public key of the signer (must be the same key used to create the signature)</param>
		public SignatureCheckResult DetachedVerifyFile(String dataFileName, String detachedSignatureFileName, KeyStore keyStore)
		{
			using (Stream sourceFile = File.OpenRead(dataFileName))
			using (Stream signatureFile = File.OpenRead(detachedSignatureFileName))
			{
				return DetachedVerifyStream(sourceFile, signatureFile, keyStore);
			}
		}

		/// <summary>
		/// Generate detached digital signature for document.
		/// </summary>
		/// <param name="fileName">file</param>		
		/// <param name="privateKeyFileName">private key that will be used to generate the signature</param>
		/// <param name="privateKeyPassword">password protecting the private key in the private keyring file</param>
		/// <param name="detachedSignatureFileName">resuling detached signature</param>
		///  <param name="asciiArmor">should the detached signature be ASCII armored or binary</param>
		public void DetachedSignFile(String fileName, String privateKeyFileName, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)
		{			
			Debug("Detached signing file {0}", fileName);
			Debug("Output detached signature file is {0}", detachedSignatureFileName);

			bool outputCreated = false;
			try 
			{
				using (Stream inputStream = File.OpenRead(fileName))
				using (Stream privateKeyIn = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
				using (Stream detachedSignatureOut = File.Create(detachedSignatureFileName))
				{					
					outputCreated = true;
					DetachedSignStream(inputStream, privateKeyIn, privateKeyPassword, detachedSignatureOut, asciiArmor);
				}
			}
			catch (Exception ex) 
			{
				if (outputCreated)
					File.Delete(detachedSignatureFileName);
				throw ex;
			}

		}



		/// <summary>
		/// Generate detached digital signature for document.
		/// </summary>
		/// <param name="fileName">file</param>		
		/// <param name="keyStore">store that contains the private key</param>
		///  <param name="userId">the identity (email address) of the private key that will be used to generate the signature</param>
		/// <param name="privateKeyPassword">password protecting the private key in the private keyring</param>
		/// <param name="detachedSignatureFileName">resuling detached signature</param>
		///  <param name="asciiArmor">should the detached signature be ASCII armored or binary</param>
		public void DetachedSignFile(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)
		{
			// keyStore is checked first, so a missing store fails before any file is opened or
			// created.
			CheckEmptyParam(keyStore, "keyStore");
			
			Debug("Detached signing file {0}", fileName);
			Debug("Output detached signature file is {0}", detachedSignatureFileName);

			bool outputCreated = false;
			try 
			{
				using (Stream inputStream = File.OpenRead(fileName))
				using (Stream privateKeyIn = createPrivateRingStream(keyStore, userId))
				using (Stream detachedSignatureOut = File.Create(detachedSignatureFileName))
				{
					outputCreated = true;
					DetachedSignStream(inputStream, privateKeyIn, privateKeyPassword, detachedSignatureOut, asciiArmor);
				}
			}
			catch (Exception ex) 
			{
				if (outputCreated)
					File.Delete(detachedSignatureFileName);
				throw ex;
			}
		}


		/// <summary>
		/// Generate detached digital signature for document.
		/// </summary>
		/// <param name="fileName">file</param>		
		/// <param name="keyStore">store that contains the private key</param>
		///  <param name="keyId">the id of the private key that will be used to generate the signature</param>
		/// <param name="privateKeyPassword">password protecting the private key in the private keyring</param>
		/// <param name="detachedSignatureFileName">resuling detached signature</param>
		///  <param name="asciiArmor">should the detached signature be ASCII armored or binary</param>
		public void DetachedSignFile(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, String detachedSignatureFileName, bool asciiArmor)
		{
			// keyStore is checked first, so a missing store fails before any file is opened or
			// created.
			CheckEmptyParam(keyStore, "keyStore");
			
			Debug("Detached signing file {0}", fileName);
			Debug("Output detached signature file is {0}", detachedSignatureFileName);

			bool outputCreated = false;
			try 
			{
				using (Stream inputStream = File.OpenRead(fileName))
				using (Stream privateKeyIn = createPrivateRingStream(keyStore, keyId))
				using (Stream detachedSignatureOut = File.Create(detachedSignatureFileName))
				{
					outputCreated = true;
					DetachedSignStream(inputStream, privateKeyIn, privateKeyPassword, detachedSignatureOut, asciiArmor);
				}
			}
			catch (Exception ex) 
			{
				if (outputCreated)
					File.Delete(detachedSignatureFileName);
				throw ex;
			}
		}

		/// <summary>
		/// Contains all the presigned types defined by
		/// <a href="http://tools.ietf.org/html/rfc4880#section-5.2.1">RFC4880#section-5.2.1</a> 
		/// </summary>
		private static int[] MASTER_KEY_CERTIFICATION_TYPES 
			= new int[]{
					PgpSignature.PositiveCertification,
					PgpSignature.CasualCertification,
					PgpSignature.NoCertification,
					PgpSignature.DefaultCertification
				};

	}
}
