using System;
using System.IO;
using System.Collections;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities;
using CalvoRia.BC;
using CalvoRia.Tar;

namespace CalvoRia.Pgp
{

	/// <summary>
	/// Implements PGP encryption and decryption functionality.
	/// </summary>
	public partial class PGPLib
	{

		/// <summary>
		/// Returns the original encrypted file name.
		/// </summary>
		/// <param name="encryptedFile"></param>
		/// <param name="keyStore"></param>
		/// <param name="privateKeyPassword"></param>
		/// <param name="outputFileName"></param>
		/// <returns></returns>
		public string DecryptFile(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFileName)
		{
			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(keyStore, "keyStore");

			Debug("Decrypting file {0}", encryptedFile);
			Debug("Decrypting to {0}", outputFileName);
			string retVal = null;

			try
			{
				using (Stream encFileStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
				{
					// The output file is created, or emptied, before decryption starts, which is
					// why the catch block deletes it.
					using (Stream fout = System.IO.File.Create(outputFileName))
					{
						retVal = this.DecryptStream(encFileStream, keyStore, privateKeyPassword, fout);
					}
				}

			} catch (PgpException pgpErrorInstance)
			{
				// A partly written output file is removed when PGP processing fails. The
				// PgpException is then wrapped by BaseLib.newPGPException. Other exception types
				// propagate without this cleanup.
				System.IO.File.Delete(outputFileName);
				throw BaseLib.newPGPException(pgpErrorInstance);
			}

			return retVal;
		}


		/// <summary>
		/// Decrypts a Pgp encrypted file.
		/// </summary>
		/// <param name="encryptedFile">The FileInfo object of the encrypted file</param>
		/// <param name="privateKeyFile">The private key file</param>
		/// <param name="privateKeyPassword">The private key password</param>
		/// <param name="outputFile">The decrypted file</param>
		/// <returns>The original file name of the encrypted file</returns>
		public string DecryptFile(System.IO.FileInfo encryptedFile, System.IO.FileInfo privateKeyFile, string privateKeyPassword, System.IO.FileInfo outputFile)
		{
			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(privateKeyFile, "privateKeyFile");
			CheckEmptyParam(outputFile, "outputFile");

			Debug("Decrypting file {0}", encryptedFile.FullName);
			Debug("Decrypting to {0}", outputFile.FullName);

			try
			{
				using (Stream encFileStream = encryptedFile.OpenRead())
				{
					using (Stream keyIn = privateKeyFile.OpenRead())
					{
						// The output file is created, or emptied, before decryption starts. The
						// catch block relies on it existing.
						using (Stream fout = outputFile.Create())
						{
							return this.DecryptStream(encFileStream, keyIn, privateKeyPassword, fout);
						}
					}
				}
			} catch (Exception ex)
			{
				// Any failure removes the output file, which was already created before decryption
				// began.
				System.IO.File.Delete(outputFile.FullName);
				throw ex;
			}
		}


		/// <summary>
		/// Decrypts the given file with PBE encryption
		/// </summary>
		/// <param name="encryptedFile">The name of the encrypted file</param>
		/// <param name="password">The password</param>
		/// <param name="outputFileName">The name of the file with the decrypted content</param>
		/// <returns>The original file name</returns>
		public string DecryptFilePBE(string encryptedFile, string password, string outputFileName)
		{

			CheckEmptyParam(encryptedFile, "encryptedFile");
			CheckEmptyParam(outputFileName, "outputFileName");

			Debug("Decrypting file {0}", encryptedFile);
			Debug("Decrypting to {0}", outputFileName);

			try
			{
				using (Stream encFileStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
				{
					// The output file is created, or emptied, before decryption starts, which is
					// why the catch block deletes it.
					using (Stream fout = System.IO.File.Create(outputFileName))
					{
						return this.DecryptStreamPBE(encFileStream, password, fout);
					}
				}
			}
			catch (Exception ex)
			{

				// The output file is removed for every failure. Only a PgpException is wrapped,
				// and other exceptions are rethrown as they are.
				System.IO.File.Delete(outputFileName);
				if (ex is PgpException)
				{
					throw BaseLib.newPGPException((PgpException) ex);
				}
				else
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// Decrypts a file with a provided private key.
		/// </summary>
		/// <param name="encryptedFile">The encrypted file</param>
		/// <param name="privateKeyFile">The private key file</param>
		/// <param name="privateKeyPassword">The private key password</param>
		/// <param name="outputFileName">The filename where to write the decrypted content</param>
		/// <returns>The original file name</returns>
		public string DecryptFile(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFileName)
		{
			// The key stream stays open until decryption finishes and is closed afterwards.
			using (Stream keyIn = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
			{
				return this.DecryptFile(encryptedFile, keyIn, privateKeyPassword, outputFileName);
			}
		}

		/// <summary>
		/// Decrypts a file with a provided private key.
		/// </summary>
		/// <param name="encryptedFile">The encrypted file</param>
		/// <param name="privateKeyStream">The private key stream</param>
		/// <param name="privateKeyPassword">The private key password</param>
		/// <param name="outputFileName">The filename where to write the decrypted content.
		/// If there is no filename, the encrypted file name without its extension will be used in the encrypted file's folder.</param>
		/// <returns>The original file name</returns>
		public string DecryptFile(string encryptedFile, Stream privateKeyStream, string privateKeyPassword, string outputFileName)
		{
			Debug("Decrypting file {0}", encryptedFile);
			Debug("Decrypting to {0}", outputFileName);

			try
			{
				// With no output name, the output goes next to the encrypted file with its last
				// extension dropped, e.g. "C:\in\data.txt.pgp" gives "C:\in\data.txt".
				if (string.IsNullOrEmpty(outputFileName))
				{
					System.IO.FileInfo sourceFile = new System.IO.FileInfo(encryptedFile);

					using (Stream encFileStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
					{
						using (Stream fout = System.IO.File.Create(System.IO.Path.Combine(sourceFile.Directory.FullName, System.IO.Path.GetFileNameWithoutExtension(sourceFile.Name))))
						{

							return DecryptStream(encFileStream, privateKeyStream, privateKeyPassword, fout);
						}
					}
				}
				else
				{
					using (Stream encFileStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
					{
						using (Stream fout = System.IO.File.Create(outputFileName))
						{

							return DecryptStream(encFileStream, privateKeyStream, privateKeyPassword, fout);
						}
					}
				}

			}
			catch (Exception ex)
			{
				// Removal only targets an explicitly named output file.
				if (!string.IsNullOrEmpty(outputFileName))
				{
					System.IO.File.Delete(outputFileName);
				}
				throw ex;
			}
		}


		/// <summary>
		/// Decrypts a string with a private key file
		/// </summary>
		/// <param name="encryptedString"></param>
		/// <param name="privateKeyFile"></param>
		/// <param name="privateKeyPassword"></param>
		/// <returns></returns>
		public string DecryptString(string encryptedString, System.IO.FileInfo privateKeyFile, string privateKeyPassword)
		{
			CheckEmptyParam(privateKeyFile, "privateKeyFile");

			// The key file is closed after the string is decrypted.
			using (Stream keyIn = privateKeyFile.OpenRead())
			{
				return this.DecryptString(encryptedString, keyIn, privateKeyPassword);
			}
		}


		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// </summary>
		/// <param name="dataFileName">Source filename</param>
		/// <param name="outputFileName">Filename for encrypted output</param>
		/// <param name="passphrase">The passphrase</param>
		/// <param name="asciiArmor">Enables/disables ascii armor for output</param>
		public void EncryptFilePBE(string dataFileName, string publicKeyFile, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{

			// The key stream stays open for the whole encryption and is closed afterwards.
			using (Stream keyIn = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
			{
				this.EncryptFilePBE(dataFileName, keyIn, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}


		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// </summary>
		/// <param name="dataFileName">Source filename</param>
		/// <param name="outputFileName">Filename for encrypted output</param>
		/// <param name="passphrase">The passphrase</param>
		/// <param name="asciiArmor">Enables/disables ascii armor for output</param>
		public void EncryptFilePBE(string dataFileName, KeyStore keyStore, long keyId, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(keyStore, "keyStore");

			// A public key stream is built from the store entry for keyId and is closed after
			// encryption.
			using (Stream keyStream = this.createPublicRingStream(keyStore, keyId))
			{
				this.EncryptFilePBE(dataFileName, keyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}


		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// </summary>
		/// <param name="dataFileName">Source filename</param>
		/// <param name="outputFileName">Filename for encrypted output</param>
		/// <param name="passphrase">The passphrase</param>
		/// <param name="asciiArmor">Enables/disables ascii armor for output</param>
		public void EncryptFilePBE(string dataFileName, KeyStore keyStore, string userId, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(keyStore, "keyStore");

			// A public key stream is built from the store entry for userId and is closed after
			// encryption.
			using (Stream keyStream = this.createPublicRingStream(keyStore, userId))
			{
				this.EncryptFilePBE(dataFileName, keyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}


		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// <P>
		/// Does not make integrity check
		/// </summary>
		/// <param name="dataFileName">Source filename</param>
		/// <param name="outputFileName">Filename for encrypted output</param>
		/// <param name="passphrase">The passphrase</param>
		public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor)
		{
			// This overload always turns the integrity check off.
			this.EncryptFilePBE(dataFileName, passphrase, outputFileName, asciiArmor, false);
		}


		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// </summary>
		/// <param name="dataFileName">Source filename</param>
		/// <param name="outputFileName">Filename for encrypted output</param>
		/// <param name="passphrase">The passphrase</param>
		/// <param name="withIntegrityCheck">perform integrity check</param>
		public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			this.EncryptFilePBE(new System.IO.FileInfo(dataFileName), passphrase, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// Filename to filename PBE encryption with a public key stream.
		/// </summary>
		public void EncryptFilePBE(string dataFileName, Stream publicKeyStream, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(dataFileName, "dataFileName");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");
			CheckEmptyParam(outputFileName, "outputFileName");

			try
			{
				// The output is created before the source is opened, so a missing source file
				// throws after the output already exists.
				using (Stream out1 = System.IO.File.Create(outputFileName))
				{
					using (Stream compInput = System.IO.File.OpenRead(dataFileName))
					{
						// Only the file name, without its folder, is passed on as the name stored
						// with the encrypted data.
						System.IO.FileInfo objFile = new System.IO.FileInfo(dataFileName);
						EncryptStreamPBE(compInput, objFile.Name, publicKeyStream, passphrase, out1, asciiArmor, withIntegrityCheck);
					}
				}
			}
			catch (PgpException pgpErrorInstance)
			{
				// A partly written output file is removed when PGP processing fails, and the
				// PgpException is then wrapped.
				System.IO.File.Delete(outputFileName);
				throw BaseLib.newPGPException(pgpErrorInstance);
			}
		}



		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// </summary>
		/// <param name="dataFileName">Source filename</param>
		/// <param name="publicKeyFileName">The public key</param>
		/// <param name="passphrase">The passphrase</param>
		/// <param name="outputFileName">Filename for encrypted output</param>
		/// <param name="asciiArmor">Enables/disables ascii armor for output</param>
		/// <param name="withIntegrityCheck">Enables/disables integrity check</param>
		[Obsolete("Use EncryptFilePBE instead")]
		public void EncryptFile(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			this.EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
		}
		/// <summary>
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// <P>
		/// Does not support integrity check
		/// </summary>
		/// <example>
		/// using System;
		/// using System.IO;
		/// using CalvoRia.Pgp;
		/// 
		/// namespace CalvoRia.Pgp
		/// {
		/// 
		///		/// <summary>
		///		/// Summary description for PBEEncryptExample.
		///		/// </summary>
		///		public class PBEEncryptExample
		///		{
		///		
		///			public void RunExample()
		///			{				
		///				PGPLib pgp = new PGPLib();
		///				
		///				FileInfo dataFile = new FileInfo("test.doc");
		///				
		///				FileInfo encryptedFile = new FileInfo("test_encrypted.pgp");
		///				
		///				pgp.EncryptFilePBE(dataFile,"verysecret",encryptedFile,true);			
		///			}
		///			
		///		}
		///	}
		/// 
		/// </example>
		/// <param name="dataFile">File to be encrypted</param>
		/// <param name="passphrase">Passphrase</param>
		/// <param name="outputFile">Output file for encrypted data</param>
		/// <param name="asciiArmor">Enables/disables ascii armor</param>
		public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor)
		{
			// This overload always turns the integrity check off.
			this.EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, false);
		}


		/// <summary>
		/// Filename to filename PBE encryption.
		/// PBE (passphrase based encryption) allows to encrypt and decrypt data
		/// with single passphrase, not with PublicKey/PrivateKey pair
		/// </summary>
		public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// Both arguments are checked before any file is touched, so a null argument leaves the
			// file system unchanged.
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}
			if (dataFile == null)
			{
				throw new ArgumentNullException("dataFile");
			}

			FileInfo encFile = dataFile;

			// A folder is packed into a tar in the temp folder first, and that archive is what
			// gets encrypted.
			if ((dataFile.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
			{
				// create a tar archive
				System.IO.FileInfo tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

				TarWriter twOut = new TarWriter(tarFile.Create());

				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

				// write the source folder to the archive
				twOut.writeFileEntry(new TarEntry(dataFile), includeBaseFolder);

				twOut.close();

				// From here on the archive name, not the folder name, is the name stored with the
				// encrypted data.
				encFile = tarFile;
			}

			// encFile is either the caller's file or the tar built above.
			try
			{
				using (Stream outFileStream = encFile.OpenRead())
				{
					using (Stream pubKeyStream = outputFile.Create())
					{
						EncryptStreamPBE(outFileStream, encFile.Name, passphrase, pubKeyStream, asciiArmor, withIntegrityCheck);
					}
				}
			}
			finally
			{
				// Only the temporary tar is deleted. A plain file passed by the caller is never
				// removed.
				if (encFile != dataFile)
				{
					encFile.Delete();
				}
			}
		}


		/// <summary>
		/// Encrypts an input file with a public key inside the file. The file can be the
		/// exported public key or a public keyring ( created with CalvoRia.OpenPGP, GnuPG can create a public
		/// keyring ).
		/// </summary>
		/// <param name="dataFile">File to be encrypted</param>
		/// <param name="publicKeyFile">The public key/keyring</param>
		/// <param name="outputFile">Output file with encrypted data</param>
		/// <param name="asciiArmor">Enable/disable ascii armor</param>
		public void EncryptFile(string dataFile, string publicKeyFile, string outputFile, bool asciiArmor)
		{
			// This overload always turns the integrity check off.
			this.EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
		}


		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		public void EncryptFile(string dataFile, string publicKeyFile, string outputFile)
		{
			// This overload turns off both ASCII armor and the integrity check.
			this.EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
		}


		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		/// <param name="asciiArmor">Enables/disables ascii armor</param>
		/// <param name="withIntegrityCheck">Perform integrity check</param>
		public void EncryptFile(string dataFileName, string publicKeyFile, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			using (Stream keyIn = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
			{
				this.EncryptFile(dataFileName, keyIn, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}


		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		public void EncryptFile(string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{

			// Only one key is taken from the stream, the one that ReadPublicKeyForEncryption picks
			// for encryption.
			PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(publicKeyStream);

			this.InternalEncryptFile(new System.IO.FileInfo(dataFileName), new PgpPublicKey[]
			{
				publicKey
			}, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);

		}


		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		public void EncryptFile(string dataFileName, KeyStore keyStore, string userId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(dataFileName, "dataFileName");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputFileName, "outputFileName");

			// The user id may match more than one key, so an array is passed on.
			PgpPublicKey[] keysForEncryption = this.ReadPublicKeysForEncryption(keyStore, userId);
			this.InternalEncryptFile(new System.IO.FileInfo(dataFileName), keysForEncryption, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="dataFileName"></param>
		/// <param name="keyStore"></param>
		/// <param name="encryptionKeysUserIds">an array containing User IDs</param>
		/// <param name="outputFileName"></param>
		/// <param name="asciiArmor"></param>
		/// <param name="withIntegrityCheck"></param>
		public void EncryptFile(string dataFileName, KeyStore keyStore, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(dataFileName, "dataFileName");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputFileName, "outputFileName");

			PgpPublicKey[] keysForEncryption = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);
			this.InternalEncryptFile(new System.IO.FileInfo(dataFileName), keysForEncryption, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="dataFileName"></param>
		/// <param name="keyStore"></param>
		/// <param name="keyId"></param>
		/// <param name="outputFileName"></param>
		/// <param name="asciiArmor"></param>
		/// <param name="withIntegrityCheck"></param>
		public void EncryptFile(string dataFileName, KeyStore keyStore, long keyId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(dataFileName, "dataFileName");
			CheckEmptyParam(keyStore, "keyStore");
			CheckEmptyParam(outputFileName, "outputFileName");

			// The single id is wrapped in an array so the multi-key lookup can be reused.
			PgpPublicKey[] keysForEncryption = this.ReadPublicKeysForEncryption(keyStore, new long[]
			{
				keyId
			});
			this.InternalEncryptFile(new System.IO.FileInfo(dataFileName), keysForEncryption, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="dataFileName"></param>
		/// <param name="publicKeysStreams"></param>
		/// <param name="outputFileName"></param>
		/// <param name="asciiArmor"></param>
		/// <param name="withIntegrityCheck"></param>
		public void EncryptFile(string dataFileName, Stream[] publicKeysStreams, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// Each stream yields one key, the one that ReadPublicKeyForEncryption picks from it.
			// The list keeps the order of the streams.
			IList publicKeys = BaseLib.CreateArrayList();
			foreach (Stream keyIn in publicKeysStreams)
			{
				PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(keyIn);
				publicKeys.Add(publicKey);
			}

			// The recipient order matches publicKeysStreams.
			PgpPublicKey[] publicKeyArray = (PgpPublicKey[]) BaseLib.ToArray<PgpPublicKey>(publicKeys);

			this.InternalEncryptFile(new System.IO.FileInfo(dataFileName), publicKeyArray, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		public void EncryptFile(string dataFileName, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// Key files are only wrapped as FileInfo here. They are opened later, in the
			// encryption step.
			IList publicKeys = BaseLib.CreateArrayList();
			foreach (string keyFile in publicKeyFiles)
			{
				System.IO.FileInfo pso = new System.IO.FileInfo(keyFile);
				publicKeys.Add(pso);
			}

			System.IO.FileInfo[] publicKeyFilesInfo = (System.IO.FileInfo[]) BaseLib.ToArray<System.IO.FileInfo>(publicKeys);

			// This goes through EncryptFiles with one data file, so no tar is created.
			this.EncryptFiles(new System.IO.FileInfo[]
			{
				new System.IO.FileInfo(dataFileName)
			}, publicKeyFilesInfo, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile)
		{
			// This overload turns off both ASCII armor and the integrity check.
			this.EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
		}

		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		/// <example>
		/// using System;
		/// using System.IO;
		/// using CalvoRia.OpenPGP;
		/// 
		/// namespace CalvoRia.OpenPGP
		/// {
		/// 
		///		/// <summary>
		///		/// Summary description for EncryptFileExample.
		///		/// </summary>
		///		public class EncryptFileExample
		///		{
		///		
		///			public void RunExample()
		///			{
		///				PGPLib pgp = new PGPLib();				
		///				
		///				FileInfo inputFileInfo = new FileInfo("");
		///				
		///				FileInfo outputFileInfo = new FileInfo("");
		///				
		///				FileInfo publicKeyFileInfo = new FileInfo("");
		///				
		///				pgp.EncryptFile(inputFileInfo,publicKeyFileInfo,outputFileInfo,true);				
		///				
		///			}
		///			
		///		}
		///	}
		/// </example>
		public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor)
		{
			this.EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
		}


		/// <summary>
		/// File to file encryption.
		/// <p></p>
		/// This method uses a public keyring to extract and use the first public key, which is suitable for encryption.
		/// </summary>
		/// <param name="dataFile">The file that is going to be encrypted</param>
		/// <param name="publicKeyFile">The public key / public keyring file</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		/// <example>
		/// using System;
		/// using System.IO;
		/// using CalvoRia.Pgp;
		/// 
		/// namespace CalvoRia.Pgp
		/// {
		/// 
		///		/// <summary>
		///		/// Summary description for EncryptFileExample.
		///		/// </summary>
		///		public class EncryptFileExample
		///		{
		///		
		///			public void RunExample()
		///			{
		///				PGPLib pgp = new PGPLib();				
		///				
		///				FileInfo inputFileInfo = new FileInfo("");
		///				
		///				FileInfo outputFileInfo = new FileInfo("");
		///				
		///				FileInfo publicKeyFileInfo = new FileInfo("");
		///				
		///				pgp.EncryptFile(inputFileInfo,publicKeyFileInfo,outputFileInfo,true);				
		///				
		///			}
		///			
		///		}
		///	}
		/// </example>
		public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// Arguments are checked before any array is built, so the exception names the
			// parameter that was null.
			if (dataFile == null)
			{
				throw new ArgumentNullException("dataFile");
			}
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException("publicKeyFile");
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}

			// This goes through EncryptFiles with one data file, so no tar is created and the file
			// is encrypted directly.
			this.EncryptFiles(new System.IO.FileInfo[]
			{
				dataFile
			}, new System.IO.FileInfo[]
			{
				publicKeyFile
			}, outputFile, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Note: Basically this method is the same as EncryptFile, but is added for clarity. 
		/// We can use both EncryptFile and EncryptFiles to encrypt a single file.
		/// </summary>
		/// <param name="dataFiles">The files that are going to be encrypted</param>
		/// <param name="publicKeyFiles">The public key / public keyring files</param>
		/// <param name="outputFileName">The file that will contain the encrypted data</param>
		/// <param name="asciiArmor">Enables/disables ascii armor.</param>
		/// <param name="withIntegrityCheck">Enables/disables integrity check.</param>
		public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// Key files are wrapped as FileInfo in the order given, and recipients keep that
			// order.
			IList publicKeys = BaseLib.CreateArrayList();
			foreach (string publicKeyFile in publicKeyFiles)
			{
				System.IO.FileInfo pso = new System.IO.FileInfo(publicKeyFile);
				publicKeys.Add(pso);
			}

			System.IO.FileInfo[] publicKeyFilesInfo = (System.IO.FileInfo[]) BaseLib.ToArray<System.IO.FileInfo>(publicKeys);

			// Data files keep their order. With more than one, they become tar entries in that
			// order.
			IList sourceFiles = BaseLib.CreateArrayList();
			foreach (string inputFile in dataFiles)
			{
				sourceFiles.Add(new System.IO.FileInfo(inputFile));
			}

			System.IO.FileInfo[] sourceFilesInfo = (System.IO.FileInfo[]) BaseLib.ToArray<System.IO.FileInfo>(sourceFiles);

			this.EncryptFiles(sourceFilesInfo, publicKeyFilesInfo, new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// Note: Basically this method is the same as EncryptFile, but is added for clarity. 
		/// We can use both EncryptFile and EncryptFiles to encrypt a single file.
		/// </summary>
		/// <remarks>
		/// Encrypts all files from <paramref name="dataFiles"/> with the provided public keys. 
		/// Output file is <paramref name="outputFileName"/>.
		/// Encrypted content is readable by the desired recipients.
		/// </remarks>
		public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// An empty list is rejected early because dataFilesInfo[0] below needs at least one
			// entry.
			if (dataFiles.Length == 0)
			{
				throw new ArgumentException("Please specify at least one file to be encrypted.");
			}

			// read the public keys
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, recipientUserIds);

			// read the data files
			IList dataFilesList = BaseLib.CreateArrayList();
			foreach (string dataFile in dataFiles)
			{
				dataFilesList.Add(new System.IO.FileInfo(dataFile));
			}
			System.IO.FileInfo[] dataFilesInfo = (System.IO.FileInfo[]) BaseLib.ToArray<System.IO.FileInfo>(dataFilesList);

			bool isTar = false;
			System.IO.FileInfo sourceFileInfo = dataFilesInfo[0];
			System.IO.FileInfo tarFile = null;
			// Only two or more files are packed into a tar. A single file is encrypted directly
			// and keeps its own name inside the encrypted data.
			if (dataFiles.Length > 1)
			{
				// we need to create tar
				isTar = true;
				// The archive goes in the temp folder and takes the base name of the output file,
				// e.g. output "report.pgp" gives "<temp>\report.tar". File.Create replaces any
				// existing file with that name.
				tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFileName) + ".tar"));

				TarWriter twOut = new TarWriter(tarFile.Create());

				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

				foreach (System.IO.FileInfo dataFile in dataFilesInfo)
				{
					twOut.writeFileEntry(new TarEntry(dataFile));
				}
				twOut.close();
				sourceFileInfo = tarFile;
			}

			// The instance ContentType is saved here and put back in the finally block, so forcing
			// Binary for a tar archive never changes the setting for later calls on this object.
			ContentDataType originalContentType = this.ContentType;

			try
			{
				if (isTar)
				{
					// A tar archive is binary data, so it is never written as text content,
					// whatever ContentType the caller chose.
					this.ContentType = ContentDataType.Binary;
				}

				// create output file
				System.IO.FileInfo outputFile = new System.IO.FileInfo(outputFileName);

				this.InternalEncryptFile(sourceFileInfo, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTar);
			}
			finally
			{
				this.ContentType = originalContentType;

				// The temporary tar is removed whether encryption succeeds or throws. tarFile
				// stays null when only one file is given, so a caller's own source file is never
				// deleted here.
				if (tarFile != null)
				{
					tarFile.Delete();
				}
			}
		}



		/// <summary>
		/// Note: Basically this method is the same as EncryptFile, but is added for clarity. 
		/// We can use both EncryptFile and EncryptFiles to encrypt a single file.
		/// </summary>
		/// <remarks>
		/// Encrypts all files from <paramref name="dataFiles"/> with the provided public keys. 
		/// Output file is <paramref name="outputFileName"/>.
		/// Encrypted content is readable by the desired recipients.
		/// </remarks>
		public void EncryptFiles(string[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// An empty list is rejected early because dataFilesInfo[0] below needs at least one
			// entry.
			if (dataFiles.Length == 0)
			{
				throw new ArgumentException("Please specify at least one file to be encrypted.");
			}

			// read the public keys
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, recipientKeyIds);

			// read the data files
			IList dataFilesList = BaseLib.CreateArrayList();
			foreach (string dataFile in dataFiles)
			{
				dataFilesList.Add(new System.IO.FileInfo(dataFile));
			}
			System.IO.FileInfo[] dataFilesInfo = (System.IO.FileInfo[]) BaseLib.ToArray<System.IO.FileInfo>(dataFilesList);

			bool isTar = false;
			System.IO.FileInfo sourceFileInfo = dataFilesInfo[0];
			System.IO.FileInfo tarFile = null;
			if (dataFiles.Length > 1)
			{
				// we need to create tar
				isTar = true;
				tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFileName) + ".tar"));

				TarWriter twOut = new TarWriter(tarFile.Create());

				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

				foreach (System.IO.FileInfo dataFile in dataFilesInfo)
				{
					twOut.writeFileEntry(new TarEntry(dataFile));
				}
				twOut.close();
				sourceFileInfo = tarFile;
			}

			// The instance ContentType is saved here and put back in the finally block, so forcing
			// Binary for a tar archive never changes the setting for later calls on this object.
			ContentDataType originalContentType = this.ContentType;

			try
			{
				if (isTar)
				{
					// A tar archive is binary data, so it is never written as text content.
					this.ContentType = ContentDataType.Binary;
				}
				// create output file
				System.IO.FileInfo outputFile = new System.IO.FileInfo(outputFileName);

				this.InternalEncryptFile(sourceFileInfo, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTar);
			}
			finally
			{
				this.ContentType = originalContentType;

				// The temporary tar is removed on success and on failure. tarFile is null for a
				// single input file, so that file is left alone.
				if (tarFile != null)
				{
					tarFile.Delete();
				}
			}
		}


		/// <summary>
		/// File to file encrypting multiple files.
		/// All files in the <paramref name="dataFiles" /> array are included in a 
		/// Tar container and the output file is the encrypted container.
		/// </summary>
		/// <param name="dataFiles">An array of <see cref="FileInfo "/> objects containing the source files.</param>
		/// <param name="publicKeyFiles">An array of <see cref="FileInfo "/> objects containing the public keys / keyrings.</param>
		/// <param name="outputFile">The file that will contain the encrypted data</param>
		public void EncryptFiles(System.IO.FileInfo[] dataFiles, System.IO.FileInfo[] publicKeyFiles, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// validate provided parameters

			if (dataFiles.Length == 0)
			{
				throw new ArgumentException("Please specify at least one file to be encrypted.");
			}

			// here we handle the creation of a Tar, thus the encryption of multiple files
			bool isTar = false;
			// With one file this is the file itself. With several, it is replaced below by the
			// tar.
			System.IO.FileInfo sourceFileInfo = dataFiles[0];
			System.IO.FileInfo tarFile = null;
			if (dataFiles.Length > 1)
			{
				// we need to create tar
				isTar = true;
				// The tar is named after the output file, e.g. "secret.pgp" gives
				// "<temp>\secret.tar".
				tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

				TarWriter twOut = new TarWriter(tarFile.Create());

				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
				foreach (System.IO.FileInfo dataFile in dataFiles)
				{
					twOut.writeFileEntry(new TarEntry(dataFile));
				}
				twOut.close();
				sourceFileInfo = tarFile;
			}

			// The instance ContentType is saved and put back in finally, so forcing Binary for the
			// tar does not change the setting for later calls.
			ContentDataType originalContentType = this.ContentType;

			try
			{
				if (isTar)
				{
					// A tar archive is binary data, so it is never written as text content.
					this.ContentType = ContentDataType.Binary;
				}
				this.InternalEncryptFile(sourceFileInfo, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isTar);
			}
			finally
			{
				this.ContentType = originalContentType;

				if (tarFile != null)
				{
					// The temporary tar is removed on success and on failure. tarFile is null for
					// a single input file, so the caller's file is never deleted.
					tarFile.Delete();
				}
			}
		}


		/// <summary>
		/// Pgp encrypts a string and returns the final encrypted string
		/// </summary>
		/// <param name="stringToEncrypt">The string to encrypt</param>
		/// <param name="publicKeyFile">The public key/keyring file</param>
		/// <returns>The encrypted string (armored)</returns>
		public string EncryptString(string stringToEncrypt, System.IO.FileInfo publicKeyFile)
		{
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException("publicKeyFile");
			}
			using (Stream fileStream = publicKeyFile.OpenRead())
			{
				PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(fileStream);
				// A single recipient is wrapped in a one-element array for the shared string
				// encryption path.
				return this.InternalEncryptString(stringToEncrypt, new PgpPublicKey[]
				{
					publicKey
				});
			}
		}



		/// <summary>
		/// Encrypts a string with multiple public keys and returns the final encrypted string
		/// </summary>
		/// <param name="stringToEncrypt">The string to encrypt</param>
		/// <param name="publicKeyFiles">The public key/keyring files</param>
		/// <returns>The encrypted string (armored)</returns>
		public string EncryptString(string stringToEncrypt, System.IO.FileInfo[] publicKeyFiles)
		{
			IList publicKeys = BaseLib.CreateArrayList();
			// The index is recorded before it is incremented, so the first null entry is reported
			// as publicKeyFiles[0].
			int pkIterator = 0;
			foreach (System.IO.FileInfo fileInfo in publicKeyFiles)
			{
				if (fileInfo == null)
				{
					throw new ArgumentNullException("publicKeyFiles[" + pkIterator + "]");
				}
				pkIterator += 1;
				// Each key file is closed as soon as its key has been read, before the next file
				// is opened.
				using (Stream fileStream = fileInfo.OpenRead())
				{
					PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(fileStream);
					publicKeys.Add(publicKey);
				}
			}

			// Keys keep the order of publicKeyFiles.
			PgpPublicKey[] publicKeyArray = (PgpPublicKey[]) BaseLib.ToArray<PgpPublicKey>(publicKeys);
			return this.InternalEncryptString(stringToEncrypt, publicKeyArray);
		}


		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar container and then the Tar container is encrypted.
		/// </summary>
		/// <param name="folder">The folder to encrypt</param>
		/// <param name="outputFile">The output file</param>
		public void EncryptFolder(string folder, KeyStore keyStore, string userOrKeyHexId, string outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// The folder path is wrapped as FileInfo. The overload then checks the Directory
			// attribute to decide whether to pack it into a tar.
			this.EncryptFolder(new System.IO.FileInfo(folder), keyStore, userOrKeyHexId, new System.IO.FileInfo(outputFile), asciiArmor, withIntegrityCheck);
		}



		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar container and then the Tar container is encrypted.
		/// </summary>
		/// <param name="folder">The folder to encrypt</param>
		/// <param name="outputFile">The output file</param>
		public void EncryptFolder(string folder, KeyStore keyStore, long keyId, string outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			this.EncryptFolder(new System.IO.FileInfo(folder), keyStore, keyId, new System.IO.FileInfo(outputFile), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar file and then the Tar file is encrypted.
		/// </summary>
		/// <param name="folderName">The folder name that needs to be encrypted</param>
		/// <param name="publicKeyFileName">The public key/keyring file</param>
		/// <param name="outputFileName">The encrypted output file</param>
		/// <param name="asciiArmor">Enable/disable ascii armor</param>
		/// <param name="withIntegrityCheck">Enable/disable integrity check</param>		
		public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// The folder path is wrapped as FileInfo. A path to a plain file is encrypted without
			// a tar.
			this.EncryptFolder(new System.IO.FileInfo(folderName), new System.IO.FileInfo(publicKeyFileName), new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}


		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar file and then the Tar file is encrypted.
		/// </summary>
		/// <param name="folder">The folder to encrypt <c>System.IO.FileInfo</c></param>
		/// <param name="publicKeyFile">The public key/keyring file <c>System.IO.FileInfo</c></param>
		/// <param name="outputFile">The encrypted output file <c>System.IO.FileInfo</c></param>
		/// <param name="asciiArmor">Enable/disable ascii armor</param>
		public void EncryptFolder(System.IO.FileInfo folder, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor)
		{
			// This overload always turns the integrity check off.
			this.EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, false);
		}


		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar file and then the Tar file is encrypted.
		/// </summary>
		/// <param name="folderName">The folder name that needs to be encrypted</param>
		/// <param name="publicKeyFileName">The public key/keyring file</param>
		/// <param name="outputFileName">The encrypted output file</param>
		public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor)
		{
			var withIntegrityCheck = false;
			this.EncryptFolder(new System.IO.FileInfo(folderName), new System.IO.FileInfo(publicKeyFileName), new System.IO.FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}
		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar file and then the Tar file is encrypted.
		/// </summary>
		/// <param name="folder">The folder to encrypt <c>System.IO.FileInfo</c></param>
		/// <param name="publicKeyFile">The public key/keyring file <c>System.IO.FileInfo</c></param>
		/// <param name="outputFile">The encrypted output file <c>System.IO.FileInfo</c></param>
		/// <param name="asciiArmor">Enable/disable ascii armor</param>
		/// <param name="withIntegrityCheck">Enable/disable integrity check</param>	
		public void EncryptFolder(System.IO.FileInfo folder, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			if (folder == null)
			{
				throw new ArgumentNullException("folder");
			}
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException("publicKeyFile");
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}
			bool isFolder = false;
			System.IO.FileInfo tarFile = folder;

			// A FileInfo built from a folder path reports the Directory attribute. A plain file
			// path skips the tar step and is encrypted as it is.
			if ((folder.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
			{
				isFolder = true;
				// we need to create a tar file containing the folder
				// create a tar file
				tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

				// create a tar object with this file as an output
				TarWriter twOut = new TarWriter(tarFile.Create());
				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

				// write the source folder to the archive
				twOut.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);

				// close the tar file
				twOut.close();
			}

			// The instance ContentType is saved and put back in finally, so this call leaves the
			// setting unchanged.
			ContentDataType originalContentType = this.ContentType;

			try
			{
				// Binary is forced here even when a plain file was passed, not only for a folder.
				this.ContentType = ContentDataType.Binary;
				// This tells the encryption step that the content is a tar archive only when a
				// folder was packed.
				bool isTar = isFolder;
				// encrypt the folder
				this.InternalEncryptFile(tarFile, new System.IO.FileInfo[]
				{
					publicKeyFile
				}, outputFile, asciiArmor, withIntegrityCheck, isTar);
			}
			finally
			{
				this.ContentType = originalContentType;

				// Only the temporary tar is deleted. When a plain file was passed, tarFile is the
				// caller's own file, and isFolder keeps it safe.
				if (isFolder)
				{
					tarFile.Delete();
				}
			}
		}


		public void EncryptFolder(System.IO.FileInfo folder, KeyStore keyStore, string userOrKeyHexId, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			if (folder == null)
			{
				throw new ArgumentNullException("folder");
			}
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}
			bool isFolder = false;
			System.IO.FileInfo tarFile = folder;

			// A FileInfo built from a folder path reports the Directory attribute. A plain file
			// path is encrypted as it is.
			if ((folder.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
			{
				isFolder = true;
				// we need to create a tar file containing the folder
				// create a tar file
				tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

				TarWriter twOut = new TarWriter(tarFile.Create());

				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

				// write the source folder to the archive
				twOut.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);

				// close the tar file
				twOut.close();
			}

			// The instance ContentType is saved and put back in finally, so this call leaves the
			// setting unchanged.
			ContentDataType originalContentType = this.ContentType;

			try
			{
				this.ContentType = ContentDataType.Binary;
				bool isTar = isFolder;

				// Keys are looked up inside try, so a failed lookup still restores ContentType and
				// removes the temporary tar.
				PgpPublicKey[] keysForEncryption = this.ReadPublicKeysForEncryption(keyStore, userOrKeyHexId);

				// encrypt the folder
				this.InternalEncryptFile(tarFile, keysForEncryption, outputFile, asciiArmor, withIntegrityCheck, isTar);
			}
			finally
			{
				this.ContentType = originalContentType;

				// Only the temporary tar is deleted. A plain file passed by the caller is never
				// removed.
				if (isFolder)
				{
					tarFile.Delete();
				}
			}
		}


		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar file and then the Tar file is encrypted.
		/// </summary>
		/// <param name="folder">The folder to encrypt <c>System.IO.FileInfo</c></param>
		/// <param name="keyStore">The key store holding the public key</param>
		/// <param name="keyId">The public key id</param>
		/// <param name="outputFile">The encrypted output file <c>System.IO.FileInfo</c></param>
		/// <param name="asciiArmor">Enable/disable ascii armor</param>
		/// <param name="withIntegrityCheck">Enable/disable integrity check</param>	
		public void EncryptFolder(System.IO.FileInfo folder, KeyStore keyStore, long keyId, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			if (folder == null)
			{
				throw new ArgumentNullException("folder");
			}
			if (keyStore == null)
			{
				throw new ArgumentNullException("keyStore");
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException("outputFile");
			}
			bool isFolder = false;
			System.IO.FileInfo tarFile = folder;

			// A FileInfo built from a folder path reports the Directory attribute. A plain file
			// path is encrypted as it is.
			if ((folder.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
			{
				isFolder = true;
				// we need to create a tar file containing the folder
				// create a tar file
				tarFile = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

				TarWriter twOut = new TarWriter(tarFile.Create());

				// we set the event handler for notification
				twOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

				// write the source folder to the archive
				twOut.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);

				// close the tar file
				twOut.close();
			}

			// The instance ContentType is saved and put back in finally, so this call leaves the
			// setting unchanged.
			ContentDataType originalContentType = this.ContentType;

			try
			{
				this.ContentType = ContentDataType.Binary;
				bool isTar = isFolder;

				// read the public keys
				PgpPublicKey[] keysForEncryption = this.ReadPublicKeysForEncryption(keyStore, keyId);

				// encrypt the folder
				this.InternalEncryptFile(tarFile, keysForEncryption, outputFile, asciiArmor, withIntegrityCheck, isTar);
			}
			finally
			{
				this.ContentType = originalContentType;

				// Only the temporary tar is deleted. A plain file passed by the caller is never
				// removed.
				if (isFolder)
				{
					tarFile.Delete();
				}
			}
		}



		/// <summary>
		/// Encrypts a folder and its contents.
		/// The folder is converted to a Tar file and then the Tar file is encrypted.
		/// </summary>
		/// <param name="folder">The folder to encrypt <c>System.IO.FileInfo</c></param>
		/// <param name="passphrase">The pass phrase</param>
		/// <param name="outputFile">The encrypted output file <c>System.IO.FileInfo</c></param>
		/// <param name="asciiArmor">Enable/disable ascii armor</param>
		/// <param name="withIntegrityCheck">Enable/disable integrity check</param>	
		public void EncryptFolderPBE(System.IO.FileInfo folder, string passphrase, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// A folder path is packed into a tar by EncryptFilePBE. A plain file path is encrypted
			// directly.
			this.EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
		}


		public string ExtractSignedFile(string signedFile, string outputFileName)
		{
			// read the data file
			using (Stream signedFileStream = BaseLib.ReadFileOrAsciiString(signedFile, "signedFile"))
			{
				// The output file is created, or emptied, before the signed data is read. The
				// return value is whatever ExtractSignedStream returns.
				using (Stream outStream = System.IO.File.Create(outputFileName))
				{
					return this.ExtractSignedStream(signedFileStream, outStream);
				}
			}
		}

	}
}
