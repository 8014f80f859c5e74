/*
 * Turns files, folders and strings into OpenPGP output by collecting inputs, resolving keys and
 * passing one stream or file to this class's internal encrypt and sign-and-encrypt routines. When
 * several files or a whole directory are given, they are first packed into a temporary tar file in
 * the system temp folder, named after the output file. That archive is then encrypted with the
 * compound-archive flag set. The shared ContentType property is switched to Binary while an
 * archive is encrypted and restored in a finally block, so calls on one instance should not
 * overlap. Temporary archives are removed on success and on failure, and the sign-and-encrypt
 * methods that create the output file themselves delete it when an exception escapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Utilities;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;

using CalvoRia.BC;
using CalvoRia.Tar;


namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		#region EncryptFiles

		/// <summary>
		/// Encrypts one or more files for the key-store keys listed in recipientKeyIds and writes
		/// the result to outputFileName. Keys are resolved before any file is read or archived, so
		/// a key lookup that throws leaves no temporary archive or output behind. Archiving and
		/// encryption are left to InternalEncryptFiles.
		/// </summary>
		public void EncryptFiles(string[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// An empty array is rejected here; a null array would throw NullReferenceException on
			// Length instead.
			if (dataFiles.Length == 0)
			{
				throw new ArgumentException("Please specify at least one file to be encrypted.");
			}

			BaseLib.CreateArrayList();

			// The whole id array is resolved in one lookup call into PgpPublicKey objects for
			// InternalEncryptFiles.
			PgpPublicKey[] readPublicKeysResult = ReadPublicKeysForEncryption(keyStore, recipientKeyIds);
			InternalEncryptFiles(dataFiles, readPublicKeysResult, outputFileName, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Shared by callers that already hold resolved public keys. A single path is encrypted as
		/// it is; two or more are packed into one tar so that one encrypted object holds them all.
		/// </summary>
		internal void InternalEncryptFiles(string[] dataFiles, PgpPublicKey[] readPublicKeysResult, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			IList fileDataFiles = BaseLib.CreateArrayList();
			foreach (string file in dataFiles)
			{
				fileDataFiles.Add(new FileInfo(file));
			}
			// FileInfo construction does not check that a path exists, so a missing file only
			// surfaces later, when it is archived or opened for encryption.
			var tempDataFiles = BaseLib.ToArray<FileInfo>(fileDataFiles);

			var compoundArchive = false;
			var inFile = tempDataFiles[0];
			FileInfo tmpOut = null;
			if (dataFiles.Length > 1)
			{
				compoundArchive = true;
				// The temp archive name comes from the output's base name: output
				// "C:\out\report.pgp" gives "report.tar" under Path.GetTempPath(), and
				// FileInfo.Create overwrites any file already there.
				var tmpTarName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
				tmpOut = new FileInfo(tmpTarName);
				var writer = new TarWriter(tmpOut.Create());
				try
				{
					// Tar_Log_Event receives the writer's log messages while the entries are
					// written.
					writer.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
					// Each input becomes its own tar entry, in the order given.
					foreach (var file in tempDataFiles)
					{
						writer.writeFileEntry(new TarEntry(file));
					}
				}
				catch
				{
					// On any archiving error the writer is closed first so its handle is released,
					// then the partial tar is deleted and the original exception is rethrown with
					// its stack intact.
					writer.close();
					tmpOut.Delete();
					throw;
				}
				writer.close();
				// From here on the tar replaces the first data file as the payload to encrypt.
				inFile = tmpOut;
			}

			// ContentType is instance state read during encryption; it is saved so the finally
			// block can restore the caller's setting even if encryption throws.
			var currentContentType = ContentType;
			try
			{
				if (compoundArchive)
				{
					// Only an archive forces Binary; a single file is encrypted under the caller's
					// ContentType.
					ContentType = ContentDataType.Binary;
				}
				var outFile = new FileInfo(outputFileName);
				// compoundArchive tells InternalEncryptFile whether the payload is the temporary
				// tar built above.
				InternalEncryptFile(inFile, readPublicKeysResult, outFile, asciiArmor, withIntegrityCheck, compoundArchive);
			}
			finally
			{
				ContentType = currentContentType;
				if (tmpOut != null)
				{
					// The temp tar is deleted whether encryption succeeded or not; tmpOut stays
					// null for a single input, so the user's own file is never deleted.
					tmpOut.Delete();
				}
			}
		}

		/// <summary>
		/// Same flow as InternalEncryptFiles, but it takes FileInfo inputs and public key files;
		/// the key files go straight to the InternalEncryptFile overload that reads them.
		/// </summary>
		public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			if (dataFiles.Length == 0)
			{
				throw new ArgumentException("Please specify at least one file to be encrypted.");
			}

			var compoundArchive = false;
			var inFile = dataFiles[0];
			FileInfo tmpOut = null;
			if (dataFiles.Length > 1)
			{
				compoundArchive = true;
				// outputFile.Name supplies the base name, so the temp tar is named the same way as
				// in the string-path overload.
				var tmpTarName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
				tmpOut = new FileInfo(tmpTarName);
				var writer = new TarWriter(tmpOut.Create());
				try
				{
					writer.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
					foreach (var file in dataFiles)
					{
						writer.writeFileEntry(new TarEntry(file));
					}
				}
				catch
				{
					writer.close();
					tmpOut.Delete();
					throw;
				}
				writer.close();
				inFile = tmpOut;
			}

			var currentContentType = ContentType;
			try
			{
				if (compoundArchive)
				{
					ContentType = ContentDataType.Binary;
				}
				InternalEncryptFile(inFile, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, compoundArchive);
			}
			finally
			{
				ContentType = currentContentType;
				if (tmpOut != null)
				{
					tmpOut.Delete();
				}
			}
		}

		#endregion

		
		#region EncryptString

		/// <summary>
		/// Reads one encryption key from the file and returns the armored or encoded text produced
		/// by InternalEncryptString. The return sits inside the using block, so the key stream
		/// stays open until encryption finishes and is disposed afterwards.
		/// </summary>
		public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
		{
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException("publicKeyFile");
			}
			PgpPublicKey readPublicKeyForEncryptionResult;
			using (var publicKeyStream = publicKeyFile.OpenRead())
			{
				readPublicKeyForEncryptionResult = ReadPublicKeyForEncryption(publicKeyStream);
				return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { readPublicKeyForEncryptionResult });
			}
		}

		/// <summary>
		/// Collects one encryption key per file in array order, then encrypts once for all of them.
		/// A null entry stops the loop with ArgumentNullException naming its zero-based index: for
		/// {a, null} the parameter name is "publicKeyFiles[1]", because i is only incremented after
		/// the check.
		/// </summary>
		public string EncryptString(string stringToEncrypt, FileInfo[] publicKeyFiles)
		{
			IList publicKeys = BaseLib.CreateArrayList();

			int i = 0;
			foreach (FileInfo publicKeyFile in publicKeyFiles)
			{
				if (publicKeyFile == null)
				{
					throw new ArgumentNullException("publicKeyFiles[" + i + "]");
				}
				i++;

				System.IO.Stream publicKeyStream = publicKeyFile.OpenRead();
				try
				{
					PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
					publicKeys.Add(publicKey);
				}
				finally
				{
					// Each key stream is disposed right after its key is read, even when reading
					// throws, so at most one key file is open at a time.
					if (publicKeyStream != null)
						publicKeyStream.Dispose();
				}
			}

			PgpPublicKey[] publicKeyArray = BaseLib.ToArray<PgpPublicKey>(publicKeys);
			
			return InternalEncryptString(stringToEncrypt, publicKeyArray);
		}

		#endregion

		#region EncryptFolder

		/// <summary>
		/// The string overloads wrap each path in FileInfo and forward. The folder path is passed
		/// as a FileInfo, which the target overload then tests for the Directory attribute.
		/// </summary>
		public void EncryptFolder(string folder, KeyStore keyStore, string userOrKeyHexId, string outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			EncryptFolder(new FileInfo(folder), keyStore, userOrKeyHexId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
		}

		public void EncryptFolder(string folder, KeyStore keyStore, long keyId, string outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			EncryptFolder(new FileInfo(folder), keyStore, keyId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
		}

		public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Forwards with withIntegrityCheck set to false.
		/// </summary>
		public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
		{
			EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, false);
		}

		public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor)
		{
			bool withIntegrity = false;
			EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrity);
		}

		/// <summary>
		/// Encrypts either a single file or a whole directory for the key in publicKeyFile. A
		/// directory is written to a temporary tar in one writeFileEntry call, with the instance's
		/// includeBaseFolder setting passed to the writer, and that tar is then encrypted and
		/// deleted.
		/// </summary>
		public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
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
			
			var compoundArchive = false;

			var archiveFile = folder; // if we have a single file to encrypt

			// Only a path the file system reports as a directory is archived; anything else is
			// encrypted directly as a single file.
			if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory) // if it is a folder
			{
				compoundArchive = true;
				String tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
				archiveFile = new FileInfo(tarFileName);
				TarWriter tarWriter = new TarWriter(archiveFile.Create());
				try
				{
					tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
					// The whole folder is handed over as one entry; the writer walks it, and
					// includeBaseFolder goes along with it.
					tarWriter.writeFileEntry(new TarEntry(folder), includeBaseFolder);
				}
				catch
				{
					tarWriter.close();
					archiveFile.Delete();
					throw;
				}
				tarWriter.close();
			}
			var currentContentType = ContentType;
			try
			{
				// Unlike EncryptFiles, this sets Binary for single files too; the caller's
				// ContentType comes back in the finally block.
				this.ContentType = ContentDataType.Binary;
				InternalEncryptFile(archiveFile, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, compoundArchive);
			}
			finally
			{
				ContentType = currentContentType;
				if (compoundArchive)
				{
					// Only the temporary tar is deleted; when compoundArchive is false,
					// archiveFile is the caller's own file and is left alone.
					archiveFile.Delete();
				}
			}
		}

		/// <summary>
		/// Same directory handling, but the recipients are looked up in the key store by user id or
		/// hex key id. The lookup runs inside the try after the tar is built, so a failed lookup
		/// still restores ContentType and deletes the temporary archive.
		/// </summary>
		public void EncryptFolder(FileInfo folder, KeyStore keyStore, string userOrKeyHexId, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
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
			
			var compoundArchive = false;
			
			var archiveFile = folder; // if we have a single file to encrypt

			if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory) // if it is a folder
			{
				compoundArchive = true;
				String tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
				archiveFile = new FileInfo(tarFileName);
				TarWriter tarWriter = new TarWriter(archiveFile.Create());
				try
				{
					tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
					tarWriter.writeFileEntry(new TarEntry(folder), includeBaseFolder);
				}
				catch
				{
					tarWriter.close();
					archiveFile.Delete();
					throw;
				}
				tarWriter.close();
			}

			var currentContentType = ContentType;
			try
			{
				this.ContentType = ContentDataType.Binary;
				PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, userOrKeyHexId);
				InternalEncryptFile(archiveFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, compoundArchive);
			}
			finally
			{
				ContentType = currentContentType;
				if (compoundArchive)
				{
					archiveFile.Delete();
				}
			}
		}
		
		/// <summary>
		/// Key-id variant of the key-store overload above, with the same archive, ContentType and
		/// cleanup rules.
		/// </summary>
		public void EncryptFolder(FileInfo folder, KeyStore keyStore, long keyId, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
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
			
			var compoundArchive = false;
			
			var archiveFile = folder; // if we have a single file to encrypt

			if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory) // if it is a folder
			{
				compoundArchive = true;
				String tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
				archiveFile = new FileInfo(tarFileName);
				TarWriter tarWriter = new TarWriter(archiveFile.Create());
				try
				{
					tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
					tarWriter.writeFileEntry(new TarEntry(folder), includeBaseFolder);
				}
				catch
				{
					tarWriter.close();
					archiveFile.Delete();
					throw;
				}
				tarWriter.close();
			}

			var currentContentType = ContentType;
			try
			{
				this.ContentType = ContentDataType.Binary;
				PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, keyId);
				InternalEncryptFile(archiveFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, compoundArchive);
			}
			finally
			{
				ContentType = currentContentType;
				if (compoundArchive)
				{
					archiveFile.Delete();
				}
			}
		}


		/// <summary>
		/// Forwards the folder's FileInfo to EncryptFilePBE unchanged; this method makes no
		/// directory check and builds no tar itself.
		/// </summary>
		public void EncryptFolderPBE(FileInfo folder, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
		}

		#endregion

		#region ExtractSignedFile

		/// <summary>
		/// Opens the signed input through BaseLib.ReadFileOrAsciiString, creates or overwrites
		/// outputFileName, and returns whatever ExtractSignedStream returns. Both streams are
		/// disposed on return or on an exception; the output file stays on disk if extraction
		/// fails.
		/// </summary>
		public string ExtractSignedFile(string signedFile, string outputFileName)
		{
			using (Stream signedStream = BaseLib.ReadFileOrAsciiString(signedFile, "signedFile"))
			{
				using (Stream outputFileStream = File.Create(outputFileName))
				{
					return ExtractSignedStream(signedStream, outputFileStream);
				}
			}
		}
		
		#endregion 

		#region SignAndEncryptFile

		/// <summary>
		/// Signs with the key from privateKeyStream and encrypts for the single key in
		/// publicKeyStream, writing into the caller's outputStream. Only the input file stream
		/// opened here is disposed; the three passed-in streams stay with the caller. The label
		/// becomes the embedded name, and the file's last access time is passed as the date.
		/// </summary>
		public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool armor, bool withIntegrityCheck)
		{
			// Arguments are checked before the data file is opened, so a rejected argument leaves
			// no open handle.
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");
			CheckEmptyParam(dataFile, "dataFile");
			
			using (var inputStream = File.OpenRead(dataFile))
			{
				Debug("Signing file {0}", dataFile);
				InternalSignAndEncryptStream(inputStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, File.GetLastAccessTime(dataFile), armor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// Multi-recipient form of the stream overload; the key streams are passed through as given
		/// and remain owned by the caller.
		/// </summary>
		public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream[] publicKeysStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeysStreams, "publicKeysStreams");
			CheckEmptyParam(dataFile, "dataFile");
			
			FileInfo inputFile = new FileInfo(dataFile);
			
			using (var inputStream = inputFile.OpenRead())
			{
				InternalSignAndEncryptStream(inputStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeysStreams, outputStream, inputFile.LastAccessTime, asciiArmor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// Single-recipient V3 form; it takes no integrity-check flag and goes straight to
		/// InternalSignAndEncryptStreamV3 with the file's last access time.
		/// </summary>
		public void SignAndEncryptFileV3(string dataFile, string embeddedFileName, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
		{
			FileInfo inputFile = new FileInfo(dataFile);
			
			using (var inputStream = inputFile.OpenRead())
			{
				InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, privateKeyStream, privateKeyPassword, string.Empty, publicKeyStream, outputStream, inputFile.LastAccessTime, asciiArmor);
			}
		}

		/// <summary>
		/// Resolves the signing key and the recipients from the key store by user id before
		/// creating the output, so a lookup that throws leaves no output file. The embedded name is
		/// the input's file name without its directory.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor, bool withIntegrityCheck)
		{
			CheckEmptyParam(keyStore, "keyStore");
			
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
			PgpPublicKey[] encryptionPublicKey = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);
			
			bool compoundArchive = false;
			
			// Set only in the catch block, so the finally block deletes the output only when
			// signing or encryption threw.
			bool dataFileDeleted = false;
			try
			{
				// The output is created before the input is opened, so a missing input file also
				// reaches the catch and the empty output is removed.
				using (var outputStream = outputFile.Create())
				{
					using (var inputStream = File.OpenRead(inputFileName))
					{
						Debug("Signing file {0}", inputFileName);
						InternalSignAndEncryptStream(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKey, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, compoundArchive);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					// Runs after both using blocks have closed their streams, so no open handle of
					// this method blocks the delete.
					File.Delete(outputFile.FullName);
				}
			}
		}
		
		/// <summary>
		/// Same as the overload above, with withIntegrityCheck fixed to false.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
			PgpPublicKey[] encryptionPublicKey = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);
			
			bool compoundArchive = false;
			
			bool dataFileDeleted = false;
			try
			{
				using (var outputStream = outputFile.Create())
				{
					using (var inputStream = File.OpenRead(inputFileName))
					{
						Debug("Signing file {0}", inputFileName);
						InternalSignAndEncryptStream(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKey, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, compoundArchive);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}
		
		/// <summary>
		/// Multi-recipient user-id variant, with the same create, catch and delete-on-failure
		/// sequence.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
			PgpPublicKey[] encryptionPublicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);
			
			bool compoundArchive = false;
			
			bool dataFileDeleted = false;
			try
			{
				using (Stream outputStream = outputFile.Create())
				{
					using (Stream inputStream = File.OpenRead(inputFileName))
					{
						InternalSignAndEncryptStream(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, compoundArchive);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}
		
		/// <summary>
		/// Key-id variant; the integrity check and compoundArchive are both passed as false.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
		{
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] encryptionPublicKey = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);
			
			bool dataFileDeleted = false;
			try
			{
				using (Stream outputStream = outputFile.Create())
				{
					using (Stream inputStream = File.OpenRead(inputFileName))
					{
						Debug("Signing file {0}", inputFileName);
						InternalSignAndEncryptStream(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKey, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, false);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}
		
		/// <summary>
		/// Key-id variant that passes the caller's integrity flag; compoundArchive stays false
		/// because a single file is signed.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor, bool withIntegrityCheck)
		{
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] encryptionPublicKey = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);
			
			bool dataFileDeleted = false;
			try
			{
				using (Stream outputStream = outputFile.Create())
				{
					using (Stream inputStream = File.OpenRead(inputFileName))
					{
						Debug("Signing file {0}", inputFileName);
						InternalSignAndEncryptStream(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKey, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, false);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}
		
		/// <summary>
		/// Key-id variant for several recipients, with every id resolved from the key store before
		/// the output is created.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(keyStore, "keyStore");
			
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] encryptionPublicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);
			
			bool dataFileDeleted = false;
			try
			{
				using (Stream outputStream = outputFile.Create())
				{
					using (Stream inputStream = File.OpenRead(inputFileName))
					{
						Debug("Signing file {0}", inputFileName);
						InternalSignAndEncryptStream(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, false);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}

		/// <summary>
		/// V3 sign-and-encrypt by user id. Apart from calling InternalSignAndEncryptStreamV3
		/// without an integrity flag, it follows the same delete-on-failure pattern.
		/// </summary>
		public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
			PgpPublicKey[] encryptionPublicKey = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);
			
			bool dataFileDeleted = false;
			try
			{
				using (var outputStream = outputFile.Create())
				{
					using (var inputStream = File.OpenRead(inputFileName))
					{
						InternalSignAndEncryptStreamV3(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKey, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}

		/// <summary>
		/// Key-id form of the V3 overload above.
		/// </summary>
		public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			
			FileInfo outputFile = new FileInfo(outputFileName);
			
			Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] encryptionPublicKey = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);
			
			bool dataFileDeleted = false;
			try
			{
				using (var outputStream = outputFile.Create())
				{
					using (var inputStream = File.OpenRead(inputFileName))
					{
						InternalSignAndEncryptStreamV3(inputStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, encryptionPublicKey, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				if (dataFileDeleted)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}

		#endregion

		#region SignAndEncrypt Files

		/// <summary>
		/// Signs and encrypts one or more files with a private key file and one or more public key
		/// files. All public key files are opened first, several inputs are tarred into a temporary
		/// archive named after the output, and then the archive or single file is signed and
		/// encrypted. Key streams and the temporary tar are released on every exit path.
		/// </summary>
		public void SignAndEncryptFiles(string[] inputFileNames, string privateKeyFileName, string password,
			string[] publicKeyFileNames, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(inputFileNames, "inputFileNames");
			CheckEmptyParam(publicKeyFileNames, "publicKeyFileNames");
			
			FileInfo privateKeyFile = new FileInfo(privateKeyFileName);
			Stream[] publicKeyStreams = new Stream[publicKeyFileNames.Length];
			try
			{
				// If opening a later key file fails, the streams already opened are closed; slots
				// not yet reached are still null, hence the null test.
				for (int i = 0; i < publicKeyFileNames.Length; i++)
				{
					publicKeyStreams[i] = File.OpenRead(publicKeyFileNames[i]);
				}
			}
			catch
			{
				foreach (Stream keyStream in publicKeyStreams)
				{
					if (keyStream != null)
						BaseLib.CloseAsciiStream(keyStream);
				}
				throw;
			}
			FileInfo outputFile = new FileInfo(outputFileName);
			
			bool compoundArchive = false;
			
			// build the file to be encrypted 
			FileInfo inFile = new FileInfo(inputFileNames[0]);
			FileInfo tmpOut = null;
			if (inputFileNames.Length > 1)
			{
				compoundArchive = true;
				string tmpTarName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
				tmpOut = new FileInfo(tmpTarName);
				TarWriter arcWriter = new TarWriter(tmpOut.Create());
				try
				{
					arcWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
					foreach (string file in inputFileNames)
					{
						arcWriter.writeFileEntry(new TarEntry(new FileInfo(file)));
					}
				}
				catch
				{
					arcWriter.close();
					tmpOut.Delete();
					// Every key stream is open by this point, because the opening loop finished,
					// so no null test is needed here.
					foreach (Stream keyStream in publicKeyStreams)
					{
						BaseLib.CloseAsciiStream(keyStream);
					}
					throw;
				}
				arcWriter.close();
				// inFile.Name is used below as the embedded name, so for several inputs it is the
				// temp tar's name, e.g. "report.tar" for output "report.pgp".
				inFile = tmpOut;
			}

			bool dataFileDeleted = false;
			// Set just after File.Create succeeds, so a failure while opening the input or private
			// key does not delete a file already at outputFileName.
			bool outputCreated = false;
			var currentContentType = ContentType;
			try
			{
				if (compoundArchive)
				{
					this.ContentType = ContentDataType.Binary;
				}

				using (var inputStream = inFile.OpenRead())
				{
					using (var privateKeyStream = privateKeyFile.OpenRead())
					{
						using (var outputStream = File.Create(outputFileName))
						{
							outputCreated = true;
							// DateTime.UtcNow is passed as the date here, whereas the single-file
							// overloads pass the input's last access time.
							InternalSignAndEncryptStream(inputStream, inFile.Name, privateKeyStream, password, string.Empty, publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, compoundArchive);
						}
					}
				}
			}
			catch (Exception err)
			{
				dataFileDeleted = true;
				throw err;
			}
			finally
			{
				// Cleanup order: restore ContentType, drop the temp tar, remove a partial output
				// only if this call created it, then close every public key stream.
				ContentType = currentContentType;
			
				if (tmpOut != null)
				{
					tmpOut.Delete();
				}

				if (dataFileDeleted && outputCreated)
				{
					File.Delete(outputFile.FullName);
				}
			
				foreach (Stream keyStream in publicKeyStreams)
				{
					BaseLib.CloseAsciiStream(keyStream);
				}
			}
		}
		#endregion
	}
}
