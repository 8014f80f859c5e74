/*
 * Packs folders or several input files into a temporary tar archive and then hands one stream to
 * the shared PGP encryption or sign-and-encrypt routines, which take public keys from key files,
 * key streams or a KeyStore. Every tar-producing path uses the same steps: build the temp file in
 * TempFolderLocation, close the writer, encrypt, then delete the tar in a finally block. Where a
 * tar is produced, the instance-wide ContentType is switched to Binary for the call and restored
 * afterwards. The single-file sign-and-encrypt overloads look up the keys first, then create the
 * output file, and in most of them a failed run deletes that partial output before rethrowing.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;
using CalvoRia.Tar;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Main PGP class
	/// </summary>
	public partial class PGPLib : IDisposable
	{
    	/// <summary>
    	/// Encrypts a folder or a single file for the one recipient whose public key is in
    	/// publicKeyFile. A directory is first written to a temporary tar, and a plain file is
    	/// passed through unchanged. In both cases the data is encrypted as Binary content.
    	/// </summary>
    	public void EncryptFolder(
    		FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile,
    		bool asciiArmor, bool withIntegrityCheck)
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
    
    		// Records whether a temporary tar was created. The finally block below uses it to
    		// decide whether there is a temp file to delete.
    		bool folderTarred = false;
    		// A path that is not a directory is encrypted directly, so inputFile starts out as the
    		// caller's path.
    		FileInfo inputFile = folder;
    		
    		// it is a folder, tar it first
    		if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
    		{
    			// The temp tar is named after the output file without its extension. For example,
    			// an output named backup.pgp gives TempFolderLocation\backup.tar, and an existing
    			// file at that path is truncated by Create.
    			folderTarred = true;
    			
    			// generate temp file
    			inputFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    			
    			// writerTar
    			TarWriter tarWriter = new TarWriter(inputFile.Create());
    			// Only the event subscription and the entry writing are guarded here. A failure
    			// part way through leaves a partial tar, which the catch removes before the error
    			// propagates.
    			try
    			{
    			// Log messages raised by the tar writer are forwarded to this instance's
    			// Tar_Log_Event handler.
    			tarWriter.LogMessageEvent += Tar_Log_Event;
    			
    			// add folder contents
    			tarWriter.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);
    			}
    			catch
    			{
    				// The writer is closed before the delete so its file handle is released first;
    				// otherwise the delete could fail on the still-open file.
    				tarWriter.close();
    				inputFile.Delete();
    				// A bare throw rethrows the original exception after the cleanup.
    				throw;
    			}
    			
    			// close tar
    			tarWriter.close();
    		}
    		
    		// ContentType is instance state that InternalEncryptFile reads. It is saved here so
    		// the Binary override below lasts only for this call.
    		ContentDataType backupContentType = this.ContentType;
    		try
    		{
    			// write binary data
    			this.ContentType = ContentDataType.Binary;
    			
    			// isTarred tells the encryption routine that the input is a tar archive produced
    			// here, not the caller's own file.
    			bool isTarred = folderTarred;
    			// The single key file is wrapped in a one-element array to match the
    			// multi-recipient signature of InternalEncryptFile.
    			this.InternalEncryptFile(inputFile, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, isTarred);
    		}
    		finally
    		{
    			// Restoring ContentType and deleting the temp tar both happen whether or not
    			// encryption threw, so neither the Binary setting nor the tar outlives the call.
    			this.ContentType = backupContentType;
    			if (folderTarred)
    			{
    				inputFile.Delete();
    			}
    		}
    	}
    	/// <summary>
    	/// Same tar-then-encrypt flow, but recipients come from a KeyStore and are selected by
    	/// userOrKeyHexId. The lookup runs inside the try, after tarring.
    	/// </summary>
    	public void EncryptFolder(
    		FileInfo folder, KeyStore keyStore, string userOrKeyHexId, FileInfo outputFile,
    		bool asciiArmor, bool withIntegrityCheck)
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
    
    		bool folderTarred = false;
    		FileInfo inputFile = folder;
    
    		// it is a folder, tar it first
    		if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
    		{
    			folderTarred = true;
    
    			// generate temp file
    			inputFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    
    			// writerTar
    			TarWriter tarWriter = new TarWriter(inputFile.Create());
    			try
    			{
    			tarWriter.LogMessageEvent += Tar_Log_Event;
    
    			// add folder contents
    			tarWriter.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);
    			}
    			catch
    			{
    				tarWriter.close();
    				inputFile.Delete();
    				throw;
    			}
    
    			// close tar
    			tarWriter.close();
    		}
    
    		ContentDataType backupContentType = this.ContentType;
    		try
    		{
    			// write binary data
    			this.ContentType = ContentDataType.Binary;
    
    			bool isTarred = folderTarred;
    			// The key lookup runs after the tar is built. If no matching key is found, the
    			// finally block still deletes the tar and restores ContentType.
    			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, userOrKeyHexId);
    
    			// The trailing null fills the last parameter of the longer InternalEncryptFile
    			// overload.
    			this.InternalEncryptFile(inputFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTarred, null);
    		}
    		finally
    		{
    			this.ContentType = backupContentType;
    			if (folderTarred)
    			{
    				inputFile.Delete();
    			}
    		}
    	}
    	/// <summary>
    	/// Same flow as the other KeyStore overloads, encrypting once for all keys found for the
    	/// listed recipient user ids.
    	/// </summary>
    	public void EncryptFolder(
    		FileInfo folder, KeyStore keyStore, string[] recipientUserIds, FileInfo outputFile,
    		bool asciiArmor, bool withIntegrityCheck)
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
    
    		bool folderTarred = false;
    		FileInfo inputFile = folder;
    
    		// it is a folder, tar it first
    		if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
    		{
    			folderTarred = true;
    
    			// generate temp file
    			inputFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    
    			// writerTar
    			TarWriter tarWriter = new TarWriter(inputFile.Create());
    			try
    			{
    			tarWriter.LogMessageEvent += Tar_Log_Event;
    
    			// add folder contents
    			tarWriter.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);
    			}
    			catch
    			{
    				tarWriter.close();
    				inputFile.Delete();
    				throw;
    			}
    
    			// close tar
    			tarWriter.close();
    		}
    
    		ContentDataType backupContentType = this.ContentType;
    		try
    		{
    			// write binary data
    			this.ContentType = ContentDataType.Binary;
    
    			bool isTarred = folderTarred;
    			// Every user id in recipientUserIds is resolved through the KeyStore before any
    			// output is written.
    			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, recipientUserIds);
    			this.InternalEncryptFile(inputFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTarred, null);
    		}
    		finally
    		{
    			this.ContentType = backupContentType;
    			if (folderTarred)
    			{
    				inputFile.Delete();
    			}
    		}
    	}
    	/// <summary>
    	/// Same flow as the other KeyStore overloads, with the single recipient chosen by numeric
    	/// key id.
    	/// </summary>
    	public void EncryptFolder(
    		FileInfo folder, KeyStore keyStore, long keyId, FileInfo outputFile,
    		bool asciiArmor, bool withIntegrityCheck)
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
    
    		bool folderTarred = false;
    		FileInfo inputFile = folder;
    
    		// it is a folder, tar it first
    		if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
    		{
    			folderTarred = true;
    
    			// generate temp file
    			inputFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    
    			// writerTar
    			TarWriter tarWriter = new TarWriter(inputFile.Create());
    			try
    			{
    			tarWriter.LogMessageEvent += Tar_Log_Event;
    
    			// add folder contents
    			tarWriter.writeFileEntry(new TarEntry(folder), this.includeBaseFolder);
    			}
    			catch
    			{
    				tarWriter.close();
    				inputFile.Delete();
    				throw;
    			}
    
    			// close tar
    			tarWriter.close();
    		}
    
    		ContentDataType backupContentType = this.ContentType;
    		try
    		{
    			// write binary data
    			this.ContentType = ContentDataType.Binary;
    
    			bool isTarred = folderTarred;
    			// The numeric key id is resolved to a public key array here, after the tar has
    			// been written.
    			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, keyId);
    			this.InternalEncryptFile(inputFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTarred, null);
    		}
    		finally
    		{
    			this.ContentType = backupContentType;
    			if (folderTarred)
    			{
    				inputFile.Delete();
    			}
    		}
    	}

    	/// <summary>
    	/// Delegates without change to EncryptFilePBE. No tarring and no ContentType switch happen
    	/// in this method itself.
    	/// </summary>
    	public void EncryptFolderPBE(FileInfo folder, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
    	{
    		EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
    	}
    	/// <summary>
    	/// Strips the signature wrapper from signedFile and writes the embedded data to
    	/// outputFileName, which File.Create creates or truncates. It returns the string produced
    	/// by ExtractSignedStream, and both streams are disposed when it returns, including on
    	/// failure.
    	/// </summary>
    	public string ExtractSignedFile(string signedFile, string outputFileName)
    	{
    		using (Stream signedFileStream = BaseLib.ReadFileOrAsciiString(signedFile, "signedFile"))
    		{
    			using (Stream originalFile = File.Create(outputFileName))
    			{
    				return this.ExtractSignedStream(signedFileStream, originalFile);
    			}
    		}
    	}

		/// <summary>
		/// Signs with the key in privateKeyStream and encrypts for the single key in
		/// publicKeyStream, reading the data from dataFile and writing to a stream the caller owns.
		/// internalFileNameLabel is the name stored inside the message.
		/// </summary>
		public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool armor, bool withIntegrityCheck)
		{
            // The parameters are checked before the data file is opened, so an invalid argument
            // fails without touching the file system.
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeyStream, "publicKeyStream");
			CheckEmptyParam(dataFile, "dataFile");
			// FileShare.ReadWrite lets the file be read even while another process has it open for
			// writing.
			using (Stream fileStream = File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				Debug("Signing file {0}", dataFile);
				// The file's last access time, not its write time, is passed as the message
				// timestamp, and the one public key stream is wrapped in a one-element array.
				this.InternalSignAndEncryptStream(fileStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, File.GetLastAccessTime(dataFile), armor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// Multi-recipient variant of the stream overload, with one public key stream per
		/// recipient. The caller keeps ownership of all the key streams and of outputStream.
		/// </summary>
		public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream[] publicKeysStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
		{
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
			CheckEmptyParam(publicKeysStreams, "publicKeysStreams");
			CheckEmptyParam(dataFile, "dataFile");

			FileInfo fileToSign = new FileInfo(dataFile);
			using (Stream fileStream = fileToSign.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite) )
			{
				// The timestamp again comes from the file's last access time, read through the
				// same FileInfo that opened the stream.
				this.InternalSignAndEncryptStream(fileStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeysStreams, outputStream, fileToSign.LastAccessTime, asciiArmor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// V3 variant of the stream overload, taking a single public key stream. It has no
		/// parameter checks and no integrity-check flag.
		/// </summary>
		public void SignAndEncryptFileV3(string dataFile, string embeddedFileName, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
		{
			FileInfo fileToSign = new FileInfo(dataFile);
			using (Stream fileStream = fileToSign.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				this.InternalSignAndEncryptStreamV3(fileStream, embeddedFileName, privateKeyStream, privateKeyPassword, string.Empty, publicKeyStream, outputStream, fileToSign.LastAccessTime, asciiArmor);
			}
		}
		/// <summary>
		/// Looks up the signing key by user id and the encryption keys by user id in keyStore, then
		/// signs and encrypts inputFileName into outputFileName.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor, bool withIntegrityCheck)
		{
			CheckEmptyParam(keyStore, "keyStore");
			FileInfo fileToCreate = new FileInfo(outputFileName);

			// Both key lookups run before the output file is created. A missing key therefore
			// throws before any output exists, and the delete-on-error cleanup is not involved.
			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

			// corruptOnError is fixed at false and passed unchanged to
			// InternalSignAndEncryptStream.
			bool corruptOnError = false;
			bool errorOccurred = false;
			try
			{
				// Create truncates an existing output file, so from this point a failure leaves a
				// partial file, which the finally block removes.
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						Debug("Signing file {0}", inputFileName);
						// The embedded name is only the file name part of inputFileName, with no
						// directory.
						this.InternalSignAndEncryptStream(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, corruptOnError, null);
					}
				}
			}
			catch (Exception e)
			{
				// Setting the flag before rethrowing is what makes the finally block delete the
				// output file.
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						// Any error from this delete is swallowed, so the exception that is
						// propagating is the one from signing or encryption.
						File.Delete(outputFileName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Same as the KeyStore user-id overload above, except that false is always passed for the
		/// integrity check.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

			bool corruptOnError = false;
			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						Debug("Signing file {0}", inputFileName);
						// The first false is the integrity-check flag and the second is
						// corruptOnError.
						this.InternalSignAndEncryptStream(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, corruptOnError, null);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Multi-recipient KeyStore overload by user ids. Unlike the single-recipient user-id
		/// overloads, it does not call CheckEmptyParam on keyStore before use.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
			// All recipient user ids are resolved before the output file is created.
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);

			bool corruptOnError = false;
			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						this.InternalSignAndEncryptStream(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, corruptOnError, null);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Signs and encrypts using numeric key ids. asciiArmor defaults to false, and both the
		/// integrity-check and corruptOnError arguments are passed as false.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor = false)
		{
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						Debug("Signing file {0}", inputFileName);
						// Both trailing false arguments are fixed here, whatever the caller's
						// settings.
						this.InternalSignAndEncryptStream(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, false, null);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Key-id overload that forwards the caller's armor and integrity-check choices, with
		/// corruptOnError fixed at false.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor, bool withIntegrityCheck)
		{
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						Debug("Signing file {0}", inputFileName);
						this.InternalSignAndEncryptStream(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, false, null);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Signs with one key id and encrypts for every key id in encryptionKeysIds, with the same
		/// delete-on-error cleanup as the single-recipient overloads.
		/// </summary>
		public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(keyStore, "keyStore");
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			// Every key id in the array is resolved before the output file is opened.
			PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						Debug("Signing file {0}", inputFileName);
						this.InternalSignAndEncryptStream(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, false, null);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// V3 signing and encryption with keys chosen by user id from keyStore. The output file is
		/// deleted if the call fails.
		/// </summary>
		public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// The V3 routine takes no integrity-check or corruptOnError arguments,
						// only the armor flag.
						this.InternalSignAndEncryptStreamV3(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// V3 signing and encryption with keys chosen by numeric key id, otherwise identical to the
		/// user-id V3 overload.
		/// </summary>
		public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
		{
			CheckEmptyParam(keyStore, "keyStore");
			FileInfo fileToCreate = new FileInfo(outputFileName);

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

			bool errorOccurred = false;
			try
			{
				using (Stream outputStream = fileToCreate.Create())
				{
					using (Stream fileStream = File.Open(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						this.InternalSignAndEncryptStreamV3(fileStream, new FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally
			{
				if (errorOccurred)
				{
					try
					{
						File.Delete(fileToCreate.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Signs and encrypts one or more files into outputFileName, using key files given by path.
		/// With more than one input, the files are packed into a temporary tar, and that tar is
		/// what gets signed and encrypted.
		/// </summary>
		public void SignAndEncryptFiles(string[] inputFileNames, string privateKeyFileName, string password, string[] publicKeyFileNames, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(inputFileNames, "inputFileNames");
			CheckEmptyParam(publicKeyFileNames, "publicKeyFileNames");

    		FileInfo privateKeyFile = new FileInfo(privateKeyFileName);
    		// One read stream is opened per public key file before any tarring. They are closed
    		// through BaseLib.CloseAsciiStream in the finally block at the end.
    		Stream[] publicKeyStreams = new Stream[publicKeyFileNames.Length];
			for (int i = 0; i < publicKeyFileNames.Length; i++)
			{
			    publicKeyStreams[i] = File.Open(publicKeyFileNames[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
    		FileInfo outputFile = new FileInfo(outputFileName);

    		bool inputFilesAlreadyTarred = false;
    		
    		// With exactly one input, that file is signed and encrypted directly, with no tar and
    		// no ContentType change.
    		FileInfo inputFile = new FileInfo(inputFileNames[0]);
    		FileInfo tarFile = null;
    		// For example, three inputs with output out.pgp produce TempFolderLocation\out.tar,
    		// holding one entry per input.
    		if (inputFileNames.Length > 1) 
    		{
    			inputFilesAlreadyTarred = true;
    			// generate temp file
    			tarFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    			// writerTar
    			TarWriter tarWriter = new TarWriter(tarFile.Create());
    			try
    			{
    			tarWriter.LogMessageEvent += Tar_Log_Event;
				foreach(string filePath in inputFileNames)
				{
    				// Each path becomes its own top-level entry. The includeBaseFolder setting
    				// used by EncryptFolder is not passed here.
    				tarWriter.writeFileEntry(new TarEntry(new FileInfo(filePath)));
				}
    			}
    			catch
    			{
    				tarWriter.close();
    				tarFile.Delete();
    				throw;
    			}
    			// close tar
    			tarWriter.close();
    			
    			// From here on the tar stands in for the inputs, so the name embedded in the
    			// message is the tar's file name.
    			inputFile = tarFile;
    		}

    		bool errorOccurred = false;
    		ContentDataType backupContentType = this.ContentType;
    		try 
    		{
    			// Binary content type is forced only for the tar case. A single input keeps
    			// whatever ContentType the instance already had.
    			if (inputFilesAlreadyTarred)
    			{
    				this.ContentType = ContentDataType.Binary;
    			}
    			
				using (Stream fileStream = inputFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite) )
				using (Stream privateKeyStream = privateKeyFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (Stream outputStream = File.Create(outputFileName))
				{
					// Unlike the single-file overloads, the timestamp is the current UTC time, and
					// inputFilesAlreadyTarred is passed as the flag that was fixed at false
					// elsewhere.
					InternalSignAndEncryptStream(fileStream, inputFile.Name, privateKeyStream, password, 
					    string.Empty, publicKeyStreams, outputStream, DateTime.UtcNow, asciiArmor, 
					    withIntegrityCheck, inputFilesAlreadyTarred, null);
				}
			}
			catch (Exception e) 
			{
				errorOccurred = true;
				throw e;
			}
			finally 
			{
    			// The cleanup order is: restore ContentType, delete the temp tar, delete the
    			// output after a failure, then close the key streams.
    			this.ContentType = backupContentType;

    			// delete tar file
				if (tarFile != null)
				{
					tarFile.Delete();
				}
				
				if (errorOccurred)
				{
					try
					{
						File.Delete(outputFile.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
				
				// Each opened public key stream is closed through BaseLib.CloseAsciiStream here.
				foreach(Stream publicKeyStream in publicKeyStreams)
				{
					BaseLib.CloseAsciiStream(publicKeyStream);
				}
			}
		}

		/// <summary>
		/// KeyStore variant of SignAndEncryptFiles. The signing key stream comes from
		/// createPrivateRingStream, and this method is responsible for disposing it.
		/// </summary>
		public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(inputFileNames, "inputFileNames");
			CheckEmptyParam(keyStore, "keyStore");

			// Both lookups run before any tarring, so a missing key throws before the temp tar or
			// the output file is created.
			Stream privateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);
    		FileInfo outputFile = new FileInfo(outputFileName);

    		bool inputFilesAlreadyTarred = false;
    		
    		FileInfo inputFile = new FileInfo(inputFileNames[0]);
    		FileInfo tarFile = null;
    		if (inputFileNames.Length > 1) 
    		{
    			inputFilesAlreadyTarred = true;
    			// generate temp file
    			tarFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    			// writerTar
    			TarWriter tarWriter = new TarWriter(tarFile.Create());
    			try
    			{
    			tarWriter.LogMessageEvent += Tar_Log_Event;
				foreach(string filePath in inputFileNames)
				{
    				tarWriter.writeFileEntry(new TarEntry(new FileInfo(filePath)));
				}
    			}
    			catch
    			{
    				tarWriter.close();
    				tarFile.Delete();
    				// The using block that would normally dispose the private key stream is never
    				// reached on this path, so it is disposed here before rethrowing.
    				privateKeyStream.Dispose();
    				throw;
    			}
    			// close tar
    			tarWriter.close();
    			
    			inputFile = tarFile;
    		}

    		bool errorOccurred = false;
    		ContentDataType backupContentType = this.ContentType;
    		try 
    		{
    			if (inputFilesAlreadyTarred)
    			{
    				this.ContentType = ContentDataType.Binary;
    			}
    			
    			// The using on privateKeyStream disposes the stream returned by
    			// createPrivateRingStream once signing finishes or fails.
    			using (Stream fileStream = inputFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite) )
				using (privateKeyStream)
				using (Stream outputStream = File.Create(outputFileName))
				{
					InternalSignAndEncryptStream(fileStream, inputFile.Name, privateKeyStream, signingPrivateKeyPassword, 
					    string.Empty, publicKeys, outputStream, DateTime.UtcNow, asciiArmor, 
					    withIntegrityCheck, inputFilesAlreadyTarred, null);
				}
			}
			catch (Exception e) 
			{
				errorOccurred = true;
				throw e;
			}
			finally 
			{
    			this.ContentType = backupContentType;

    			// delete tar file
				if (tarFile != null)
				{
					tarFile.Delete();
				}

				if (errorOccurred)
				{
					try
					{
						File.Delete(outputFile.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Same as the KeyStore SignAndEncryptFiles overload above, but the signing key and the
		/// recipients are chosen by numeric key ids.
		/// </summary>
		public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, string signingPrivateKeyPassword, long[] encryptionPublicKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			CheckEmptyParam(inputFileNames, "inputFileNames");
			CheckEmptyParam(keyStore, "keyStore");

			Stream privateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyId);
			PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysIds);
    		FileInfo outputFile = new FileInfo(outputFileName);

    		bool inputFilesAlreadyTarred = false;
    		
    		FileInfo inputFile = new FileInfo(inputFileNames[0]);
    		FileInfo tarFile = null;
    		if (inputFileNames.Length > 1) 
    		{
    			inputFilesAlreadyTarred = true;
    			// generate temp file
    			tarFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
    			// writerTar
    			TarWriter tarWriter = new TarWriter(tarFile.Create());
    			try
    			{
    			tarWriter.LogMessageEvent += Tar_Log_Event;
				foreach(string filePath in inputFileNames)
				{
    				tarWriter.writeFileEntry(new TarEntry(new FileInfo(filePath)));
				}
    			}
    			catch
    			{
    				tarWriter.close();
    				tarFile.Delete();
    				// As in the user-id variant, a failed tar disposes the private key stream here
    				// because the later using is skipped.
    				privateKeyStream.Dispose();
    				throw;
    			}
    			// close tar
    			tarWriter.close();
    			
    			inputFile = tarFile;
    		}

    		bool errorOccurred = false;
    		ContentDataType backupContentType = this.ContentType;
    		try 
    		{
    			if (inputFilesAlreadyTarred)
    			{
    				this.ContentType = ContentDataType.Binary;
    			}
    			
    			using (Stream fileStream = inputFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite) )
				using (privateKeyStream)
				using (Stream outputStream = File.Create(outputFileName))
				{
					InternalSignAndEncryptStream(fileStream, inputFile.Name, privateKeyStream, signingPrivateKeyPassword, string.Empty, 
					    publicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, inputFilesAlreadyTarred, null);
				}
			}
			catch (Exception e) 
			{
				errorOccurred = true;
				throw e;
			}
			finally 
			{
    			this.ContentType = backupContentType;

    			// delete tar file
				if (tarFile != null)
				{
					tarFile.Delete();
				}

				if (errorOccurred)
				{
					try
					{
						File.Delete(outputFile.FullName);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}
		/// <summary>
		/// Signs and encrypts a plain FileName using PublicKeyFileName for encryption and PrivateKey for signing. 
		/// The output will be created at OutputFileName.
		/// </summary>
		/// <param name = "inputFileName">The path and name of the file that will be signed and encrypted.</param>
		/// <param name="privateKeyFile">The FileName of the private key that will be used to create signature.</param>
		/// <param name="password">The password of the private key.</param>
		/// <param name="publicKeyFile">The FileName to the public key for the encryption.</param>
		/// <param name="outputFileName">The FileName and path where the encrypted file will be placed.</param>
		public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor = false)
		{
            // Opens both keys through BaseLib.ReadFileOrAsciiString, creates the output file, and
            // delegates to the stream overload, using the input's file name as the embedded label.
            try
			{
				FileInfo inputFile = new FileInfo(inputFileName);
				using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
				{
					using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
					{
						using (Stream outputStream = File.Create(outputFileName))
						{
							// The integrity-check argument is fixed at false in this overload.
							this.SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, false);
						}
					}
				}
			}
			catch (Exception e)
			{
                // The partial output is removed with any delete error ignored, and then the
                // original exception is rethrown.
                try
                {
                    File.Delete(outputFileName);
                }
                catch (Exception) {}
                
				throw e;
			}
		}
		/// <summary>
		/// Signs and encrypts a plain FileName using PublicKeyFileName for encryption and PrivateKey for signing. 
		/// The output will be created at OutputFileName.
		/// </summary>
		/// <param name = "inputFileName">The path and name of the file that will be signed and encrypted.</param>
		/// <param name="privateKeyFile">The FileName of the private key that will be used to create signature.</param>
		/// <param name="password">The password of the private key.</param>
		/// <param name="publicKeyFile">The FileName to the public key for the encryption.</param>
		/// <param name="outputFileName">The FileName and path where the encrypted file will be placed.</param>
		public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// Same as the overload above, but forwards the caller's withIntegrityCheck.
			try
			{
				FileInfo inputFile = new FileInfo(inputFileName);
				using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
				{
					using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
					{
						using (Stream outputStream = File.Create(outputFileName))
						{
							this.SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
						}
					}
				}
			}
			catch (Exception e) 
			{
			    // On any failure the output file is deleted before the exception is rethrown.
			    File.Delete(outputFileName);
				throw e;
			}
		}

		/// <summary>
		/// Signs and encrypts a plain FileName using PublicKeyFileName for encryption and PrivateKey for signing. 
		/// The output will be created at OutputFileName.
		/// </summary>
		/// <param name = "inputFileName">The path and name of the file that will be signed and encrypted.</param>
		/// <param name="privateKeyFile">The FileName of the private key that will be used to create signature.</param>
		/// <param name="password">The password of the private key.</param>
		/// <param name="publicKeyFile">The FileName to the public key for the encryption.</param>
		/// <param name="outputFileName">The FileName and path where the encrypted file will be placed.</param>
		public void SignAndEncryptFileV3(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
		{
			// Path-based V3 overload. It opens both keys, creates the output file and delegates to
			// the V3 stream overload.
			FileInfo outputFile = new FileInfo(outputFileName);
			bool errorOccurred = false;
			try 
			{
				using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKey"))
				{
					using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
					{
						using (Stream outputStream = outputFile.Create())
						{
							// inputFileName is passed both as the path to read and as the embedded
							// file name, so the embedded name is the path exactly as the caller
							// gave it.
							this.SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
						}
					}
				}
			}
			catch (Exception e)
			{
				errorOccurred = true;
				throw e;
			}
			finally 
			{
				if (errorOccurred)
				{
					// Deletes the output file after a failure.
					outputFile.Delete();
				}
			}
		}
	}
}
