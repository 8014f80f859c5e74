/*
 * Encrypts files, folders, strings and streams for OpenPGP public keys, and signs and encrypts
 * files and strings, through overloads that normalise their inputs and hand off to shared core
 * routines of the same class. Paths become FileInfo objects, and keys from files, streams, key
 * stores or in-memory text become PgpPublicKey arrays or key-file arrays. These then go to
 * EncryptFileForKeyFiles, EncryptFileToOutput, EncryptDirectoryOrFile, EncryptStreamForKeys,
 * EncryptStreamPBE or SignAndEncryptStreamCore. Several files, or a folder, are first packed into
 * a temporary archive, encrypted, then deleted. While that runs, the instance-wide ContentType is
 * switched to Binary and restored in a finally block. String overloads encode the input as UTF-8,
 * encrypt into a MemoryStream and return the result as a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities;

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
		/// <summary>
		/// With exactly one data file, that file is encrypted as it is. With two or more, they are
		/// all packed in order into one archive in the temp directory, and that archive is what
		/// gets encrypted for every key file in publicKeyFiles. The isArchive flag tells
		/// EncryptFileForKeyFiles which case it received. For example, three inputs and an output
		/// named "out.pgp" produce a temp archive named "out" plus a fixed suffix.
		/// </summary>
		public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// An empty array is rejected here, before dataFiles[0] is read below, which would
			// otherwise throw an index error.
			if (dataFiles.Length <= 0)
			{
				throw new ArgumentException(Messages.LookupString(-1537416071));
			}
			bool isArchive = false;
			FileInfo fileToEncrypt = dataFiles[0];
			FileInfo archiveFile = null;
			if (dataFiles.Length > 1)
			{
				isArchive = true;
				ArchiveWriter archiveWriter = null;
				// The archive name comes only from the output file's base name, so calls that
				// share an output name also share this temp path. FileInfo.Create truncates any
				// file already there.
				string archivePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + Messages.LookupString(-1537416051));
				archiveFile = new FileInfo(archivePath);
				FileStream outputStream = archiveFile.Create();
				archiveWriter = new ArchiveWriter(outputStream);
				foreach (FileInfo dataFile in dataFiles)
				{
					archiveWriter.AddFileOrFolderToArchive(new ArchiveEntry(dataFile));
				}
				// CompleteArchive runs after every entry is added and before the archive file is
				// handed to encryption.
				archiveWriter.CompleteArchive();
				fileToEncrypt = archiveFile;
			}
			// The current ContentType is saved so the Binary override below lasts only for this
			// call. The finally block puts it back even when encryption throws.
			ContentDataType contentType = ContentType;
			try
			{
				if (isArchive)
				{
					// Archive bytes are not text, so they are marked Binary. A single file keeps
					// whatever ContentType the caller set.
					ContentType = ContentDataType.Binary;
				}
				EncryptFileForKeyFiles(fileToEncrypt, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isArchive);
			}
			finally
			{
				ContentType = contentType;
				// The temporary archive is removed whether encryption succeeds or fails. A
				// single-file call never sets archiveFile, so the caller's own file is never
				// deleted.
				if (archiveFile != null)
				{
					archiveFile.Delete();
				}
			}
		}

		/// <summary>
		/// Both path arrays are turned into FileInfo arrays in their original order and passed to
		/// the FileInfo overload. No existence check happens at this stage.
		/// </summary>
		public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			IList<FileInfo> publicKeyFileList = new List<FileInfo>();
			foreach (string path in publicKeyFiles)
			{
				publicKeyFileList.Add(new FileInfo(path));
			}
			FileInfo[] publicKeyFileInfos = Enumerable.ToArray(publicKeyFileList);
			IList<FileInfo> dataFileList = new List<FileInfo>();
			foreach (string dataFile in dataFiles)
			{
				dataFileList.Add(new FileInfo(dataFile));
			}
			FileInfo[] dataFileInfos = Enumerable.ToArray(dataFileList);
			EncryptFiles(dataFileInfos, publicKeyFileInfos, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Resolves each user ID in the key store to a key stream and reads one public key from it.
		/// The same archive-or-single-file logic as the FileInfo overload follows, but the already
		/// parsed keys go to EncryptFileToOutput.
		/// </summary>
		public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			if (dataFiles.Length <= 0)
			{
				throw new ArgumentException(Messages.LookupString(-1537416071));
			}
			IList<PgpPublicKey> publicKeyList = new List<PgpPublicKey>();
			foreach (string userId in recipientUserIds)
			{
				// Each key stream is disposed as soon as its key is read, and also when reading
				// throws. Keys are therefore loaded one at a time and none stay open during
				// encryption.
				Stream publicKeyStream = GetPublicKeyStream(keyStore, userId);
				try
				{
					publicKeyList.Add(ReadPublicKeyFromStream(publicKeyStream));
				}
				finally
				{
					if (publicKeyStream != null)
					{
						publicKeyStream.Dispose();
					}
				}
			}
			PgpPublicKey[] publicKeys = Enumerable.ToArray(publicKeyList);
			IList<FileInfo> dataFileList = new List<FileInfo>();
			foreach (string path in dataFiles)
			{
				dataFileList.Add(new FileInfo(path));
			}
			FileInfo[] dataFileInfos = Enumerable.ToArray(dataFileList);
			bool isArchive = false;
			// Safe to index because the length check above rejected an empty array.
			FileInfo fileToEncrypt = dataFileInfos[0];
			FileInfo archiveFile = null;
			// dataFiles and dataFileInfos always have the same length, so testing the string array
			// decides the archive case just as testing the FileInfo array would.
			if (dataFiles.Length > 1)
			{
				isArchive = true;
				string archivePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + Messages.LookupString(-1537416051));
				archiveFile = new FileInfo(archivePath);
				FileStream outputStream = archiveFile.Create();
				ArchiveWriter archiveWriter = new ArchiveWriter(outputStream);
				foreach (FileInfo dataFile in dataFileInfos)
				{
					archiveWriter.AddFileOrFolderToArchive(new ArchiveEntry(dataFile));
				}
				archiveWriter.CompleteArchive();
				fileToEncrypt = archiveFile;
			}
			ContentDataType contentType = ContentType;
			try
			{
				if (isArchive)
				{
					ContentType = ContentDataType.Binary;
				}
				FileInfo file = new FileInfo(outputFileName);
				EncryptFileToOutput(fileToEncrypt, publicKeys, file, asciiArmor, withIntegrityCheck, isArchive);
			}
			finally
			{
				ContentType = contentType;
				if (archiveFile != null)
				{
					archiveFile.Delete();
				}
			}
		}

		/// <summary>
		/// Same flow as the user-ID overload, except that each recipient is looked up in the key
		/// store by its numeric key ID.
		/// </summary>
		public void EncryptFiles(string[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			if (dataFiles.Length <= 0)
			{
				throw new ArgumentException(Messages.LookupString(-1537416071));
			}
			IList<PgpPublicKey> publicKeyList = new List<PgpPublicKey>();
			foreach (long keyId in recipientKeyIds)
			{
				Stream publicKeyStream = GetPublicKeyStream(keyStore, keyId);
				try
				{
					publicKeyList.Add(ReadPublicKeyFromStream(publicKeyStream));
				}
				finally
				{
					if (publicKeyStream != null)
					{
						publicKeyStream.Dispose();
					}
				}
			}
			PgpPublicKey[] publicKeys = Enumerable.ToArray(publicKeyList);
			IList<FileInfo> dataFileList = new List<FileInfo>();
			foreach (string path in dataFiles)
			{
				dataFileList.Add(new FileInfo(path));
			}
			FileInfo[] dataFileInfos = Enumerable.ToArray(dataFileList);
			bool isArchive = false;
			FileInfo fileToEncrypt = dataFileInfos[0];
			FileInfo archiveFile = null;
			if (dataFiles.Length > 1)
			{
				isArchive = true;
				string archivePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + Messages.LookupString(-1537416051));
				archiveFile = new FileInfo(archivePath);
				FileStream outputStream = archiveFile.Create();
				ArchiveWriter archiveWriter = new ArchiveWriter(outputStream);
				foreach (FileInfo dataFile in dataFileInfos)
				{
					archiveWriter.AddFileOrFolderToArchive(new ArchiveEntry(dataFile));
				}
				archiveWriter.CompleteArchive();
				fileToEncrypt = archiveFile;
			}
			ContentDataType contentType = ContentType;
			try
			{
				if (isArchive)
				{
					ContentType = ContentDataType.Binary;
				}
				FileInfo file = new FileInfo(outputFileName);
				EncryptFileToOutput(fileToEncrypt, publicKeys, file, asciiArmor, withIntegrityCheck, isArchive);
			}
			finally
			{
				ContentType = contentType;
				if (archiveFile != null)
				{
					archiveFile.Delete();
				}
			}
		}

		/// <summary>
		/// Converts the three paths to FileInfo objects and forwards to the FileInfo overload of
		/// EncryptFile.
		/// </summary>
		public void EncryptFile(string dataFileName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			EncryptFile(new FileInfo(dataFileName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Integrity checking is off for this shorter overload. The five-argument version lets the
		/// caller turn it on.
		/// </summary>
		public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor)
		{
			EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, false);
		}

		public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
		{
			EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, false);
		}

		/// <summary>
		/// Despite the name, folder may also be a plain file. Only when its attributes carry the
		/// Directory bit is it archived into a temp file first. Otherwise the file itself is
		/// encrypted and isArchive stays false.
		/// </summary>
		public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			// The three null checks run before any file-system access, so a missing argument fails
			// before a temp archive is created.
			if (folder == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537416159));
			}
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537416130));
			}
			if (outputFile == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537416181));
			}
			bool isArchive = false;
			FileInfo fileToEncrypt = folder;
			if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
			{
				isArchive = true;
				string archivePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + Messages.LookupString(-1537416051));
				fileToEncrypt = new FileInfo(archivePath);
				FileStream outputStream = fileToEncrypt.Create();
				ArchiveWriter archiveWriter = new ArchiveWriter(outputStream);
				// The whole folder goes in as one archive entry, which AddFileOrFolderToArchive
				// receives as a folder.
				archiveWriter.AddFileOrFolderToArchive(new ArchiveEntry(folder));
				archiveWriter.CompleteArchive();
			}
			ContentDataType contentType = ContentType;
			try
			{
				// Unlike EncryptFiles, Binary is forced here even when a plain file was passed
				// rather than a folder.
				ContentType = ContentDataType.Binary;
				EncryptFileForKeyFiles(fileToEncrypt, new FileInfo[1]
				{
					publicKeyFile
				}, outputFile, asciiArmor, withIntegrityCheck, isArchive);
			}
			finally
			{
				ContentType = contentType;
				// Only a temporary archive is deleted. When fileToEncrypt is still the caller's file,
				// isArchive is false and that file is left in place.
				if (isArchive)
				{
					fileToEncrypt.Delete();
				}
			}
		}

		/// <summary>
		/// Wraps the single data path in a one-element array and calls EncryptFiles. Its length-one
		/// path never builds an archive, and publicKeyFiles keeps its order.
		/// </summary>
		public void EncryptFile(string dataFileName, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			IList<FileInfo> publicKeyFileList = new List<FileInfo>();
			foreach (string path in publicKeyFiles)
			{
				publicKeyFileList.Add(new FileInfo(path));
			}
			FileInfo[] publicKeyFileInfos = Enumerable.ToArray(publicKeyFileList);
			EncryptFiles(new FileInfo[1]
			{
				new FileInfo(dataFileName)
			}, publicKeyFileInfos, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// Reads one public key from each stream in order. The streams are not disposed here, so
		/// the caller still owns and closes them. EncryptDirectoryOrFile then receives the parsed
		/// keys.
		/// </summary>
		public void EncryptFile(string dataFileName, Stream[] publicKeysStreams, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			IList<PgpPublicKey> publicKeyList = new List<PgpPublicKey>();
			foreach (Stream inputStream in publicKeysStreams)
			{
				publicKeyList.Add(ReadPublicKeyFromStream(inputStream));
			}
			PgpPublicKey[] publicKeys = Enumerable.ToArray(publicKeyList);
			EncryptDirectoryOrFile(new FileInfo(dataFileName), publicKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		public void EncryptFile(string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// The key is parsed before any file work starts, so a bad key stream fails without
			// touching the output file.
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			EncryptDirectoryOrFile(new FileInfo(dataFileName), new PgpPublicKey[1]
			{
				pgpPublicKey
			}, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// The using block keeps the key-store stream open until encryption returns, then disposes
		/// it.
		/// </summary>
		public void EncryptFile(string dataFileName, KeyStore keyStore, string userId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			using (Stream inputStream = GetPublicKeyStream(keyStore, userId))
			{
				EncryptFile(dataFileName, inputStream, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}

		public void EncryptFile(string dataFileName, KeyStore keyStore, long keyId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			using (Stream inputStream = GetPublicKeyStream(keyStore, keyId))
			{
				EncryptFile(dataFileName, inputStream, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}

		/// <summary>
		/// The key file is opened and read, and encryption runs inside the using block. The stream
		/// is closed once EncryptStringForKeys returns or throws.
		/// </summary>
		public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
		{
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537416192));
			}
			PgpPublicKey pgpPublicKey;
			Stream inputStream;
			string outputAscii;
			using (inputStream = publicKeyFile.OpenRead())
			{
				pgpPublicKey = ReadPublicKeyFromStream(inputStream);
				PgpPublicKey[] publicKeys = new PgpPublicKey[1]
				{
					pgpPublicKey
				};
				outputAscii = EncryptStringForKeys(stringToEncrypt, publicKeys);
			}
			return outputAscii;
		}

		public string EncryptString(string stringToEncrypt, FileInfo[] publicKeyFiles)
		{
			IList<PgpPublicKey> publicKeyList = new List<PgpPublicKey>();
			// index counts entries that have already passed the null check, so the message shows the
			// zero-based position of the bad entry. For example, if the third file is null, the
			// message reports 2.
			int index = 0;
			// A null entry ends the loop with an exception, and keys already read from earlier
			// files are discarded.
			foreach (FileInfo current in publicKeyFiles)
			{
				if (current == null)
				{
					throw new ArgumentNullException(Messages.LookupString(-1537416163) + index + Messages.LookupString(-1537410073));
				}
				index++;
				// Each key file is opened, read and disposed before the next one is opened, so at
				// most one key file is open at a time.
				Stream inputStream = current.OpenRead();
				try
				{
					publicKeyList.Add(ReadPublicKeyFromStream(inputStream));
				}
				finally
				{
					if (inputStream != null)
					{
						inputStream.Dispose();
					}
				}
			}
			PgpPublicKey[] publicKeys = Enumerable.ToArray(publicKeyList);
			return EncryptStringForKeys(stringToEncrypt, publicKeys);
		}

		/// <summary>
		/// Only the key stream is checked for null. The stream is read but not disposed, so it
		/// stays with the caller.
		/// </summary>
		public string EncryptString(string stringToEncrypt, Stream publicKeyStream)
		{
			if (publicKeyStream == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537410049));
			}
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			return EncryptStringForKeys(stringToEncrypt, publicKeys);
		}

		/// <summary>
		/// publicKeyAscii is first tried as a path. If a file exists there, the FileInfo overload
		/// handles it. Otherwise the string itself is turned into bytes by
		/// PgpUtilities2.StringToBytes and parsed as key data. For example, an existing
		/// "keys/pub.asc" is read from disk, while text starting with the armor header "-----BEGIN
		/// PGP PUBLIC KEY BLOCK-----" is parsed in memory.
		/// </summary>
		public string EncryptString(string stringToEncrypt, string publicKeyAscii)
		{
			if (File.Exists(publicKeyAscii))
			{
				return EncryptString(stringToEncrypt, new FileInfo(publicKeyAscii));
			}
			Stream inputStream = new MemoryStream(PgpUtilities2.StringToBytes(publicKeyAscii));
			PgpPublicKey pgpPublicKey;
			string result;
			try
			{
				pgpPublicKey = ReadPublicKeyFromStream(inputStream);
				PgpPublicKey[] publicKeys = new PgpPublicKey[1]
				{
					pgpPublicKey
				};
				result = EncryptStringForKeys(stringToEncrypt, publicKeys);
			}
			finally
			{
				// The in-memory key stream is disposed whether parsing or encryption succeeds.
				inputStream.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Password-based encryption of a UTF-8 string with no public key involved. A fixed
		/// internal file name comes from the message table, and the two trailing flags are fixed at
		/// true and false.
		/// </summary>
		public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
		{
			Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
			try
			{
				// The buffer starts at 1 MiB (1024 × 1024 = 1048576 bytes) of capacity and grows
				// past that if the encrypted output is larger.
				MemoryStream outputStream = new MemoryStream(1048576);
				try
				{
					EncryptStreamPBE(stream, Messages.LookupString(-1537410060), encryptionPassword, outputStream, true, false);
					return PgpUtilities2.StreamToString(outputStream);
				}
				finally
				{
					outputStream.Dispose();
				}
			}
			finally
			{
				stream.Dispose();
			}
		}

		/// <summary>
		/// Same as the password-only overload, but also takes a public key stream, which
		/// EncryptStreamPBE receives along with the password. The key stream is not disposed here.
		/// </summary>
		public string EncryptStringPBE(string stringToEncrypt, Stream publicKeyStream, string encryptionPassword)
		{
			Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
			MemoryStream memoryStream = new MemoryStream(1048576);
			try
			{
				EncryptStreamPBE(stream, Messages.LookupString(-1537410060), publicKeyStream, encryptionPassword, memoryStream, true, false);
				return PgpUtilities2.StreamToString(memoryStream);
			}
			finally
			{
				memoryStream.Dispose();
			}
		}

		/// <summary>
		/// Reads the whole public key ring from the key-store stream instead of a single key and
		/// encrypts through EncryptStringForKeyRings.
		/// </summary>
		public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
		{
			Stream inputStream = GetPublicKeyStream(keyStore, userId);
			PgpPublicKeyRing pgpPublicKeyRing = ReadPublicKeyRingFromStream(inputStream);
			PgpPublicKeyRing[] publicKeyRings = new PgpPublicKeyRing[1]
			{
				pgpPublicKeyRing
			};
			return EncryptStringForKeyRings(stringToEncrypt, publicKeyRings);
		}

		public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
		{
			// This overload gets its key stream through OpenPublicKeyStream, not the
			// GetPublicKeyStream used by the other key-ID overloads.
			Stream publicKeyStream = OpenPublicKeyStream(keyStore, keyId);
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			return EncryptStringForKeys(stringToEncrypt, publicKeys);
		}

		/// <summary>
		/// Checks the key file for null, then passes it as a one-element key-file array to
		/// EncryptStreamForKeyFiles. Integrity checking is off and the last flag is false.
		/// </summary>
		public void EncryptStream(Stream dataStream, string internalFileName, FileInfo publicKeyFile, Stream outputStream, bool asciiArmor)
		{
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537410107));
			}
			EncryptStreamForKeyFiles(dataStream, internalFileName, new FileInfo[1]
			{
				publicKeyFile
			}, outputStream, asciiArmor, false, false);
		}

		/// <summary>
		/// Marked Obsolete. The internal file name is a fixed label from the message table instead
		/// of a caller-supplied one.
		/// </summary>
		[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
		public void EncryptStream(Stream dataStream, FileInfo publicKeyFile, Stream outputStream, bool asciiArmor)
		{
			EncryptStreamForKeyFiles(dataStream, Messages.LookupString(-1537416022), new FileInfo[1]
			{
				publicKeyFile
			}, outputStream, asciiArmor, false, false);
		}

		/// <summary>
		/// Parses a single key from the stream and encrypts through EncryptStreamForKeys with
		/// integrity checking off.
		/// </summary>
		public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
		{
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			EncryptStreamForKeys(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
		}

		/// <summary>
		/// Same as the previous overload, except that the caller's withIntegrityCheck is passed
		/// through as the sixth argument.
		/// </summary>
		public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
		{
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			EncryptStreamForKeys(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, false);
		}

		/// <summary>
		/// Obsolete variant. It uses the same fixed label as the other obsolete overloads and has
		/// integrity checking off.
		/// </summary>
		[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
		public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
		{
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			string file = Messages.LookupString(-1537416022);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			EncryptStreamForKeys(dataStream, file, publicKeys, outputStream, asciiArmor, false, false);
		}

		/// <summary>
		/// Obsolete variant with the fixed label that still passes withIntegrityCheck through.
		/// </summary>
		[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
		public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
		{
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			string file = Messages.LookupString(-1537416022);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			EncryptStreamForKeys(dataStream, file, publicKeys, outputStream, asciiArmor, withIntegrityCheck, false);
		}

		/// <summary>
		/// Looks up the recipient by user ID in the key store, reads one key and encrypts with
		/// integrity checking off.
		/// </summary>
		public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
		{
			Stream publicKeyStream = GetPublicKeyStream(keyStore, userId);
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			EncryptStreamForKeys(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
		}

		/// <summary>
		/// Obsolete. Supplies the fixed label and forwards to the user-ID overload that takes a
		/// file name label.
		/// </summary>
		[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
		public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
		{
			EncryptStream(dataStream, Messages.LookupString(-1537416022), keyStore, userId, outputStream, asciiArmor);
		}

		/// <summary>
		/// Key-ID version of the key-store stream encryption. Integrity checking is off.
		/// </summary>
		public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
		{
			Stream publicKeyStream = GetPublicKeyStream(keyStore, keyId);
			PgpPublicKey pgpPublicKey = ReadPublicKeyFromStream(publicKeyStream);
			PgpPublicKey[] publicKeys = new PgpPublicKey[1]
			{
				pgpPublicKey
			};
			EncryptStreamForKeys(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
		}

		/// <summary>
		/// Obsolete. Supplies the fixed label and forwards to the key-ID overload that takes a file
		/// name label.
		/// </summary>
		[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
		public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
		{
			EncryptStream(dataStream, Messages.LookupString(-1537416022), keyStore, keyId, outputStream, asciiArmor);
		}

		/// <summary>
		/// Opens the private key file, then the public key file, then creates the output file, and
		/// hands all three streams to the stream-based SignAndEncryptFile. Both the input's full
		/// path and its bare file name are passed along.
		/// </summary>
		public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			bool hadError = false;
			try
			{
				using (Stream secretKeyInputStream = privateKeyFile.OpenRead())
				{
					using (Stream publicKeyInputStream = publicKeyFile.OpenRead())
					{
						using (FileStream outputStream = outputFile.Create())
						{
							SignAndEncryptFile(inputFile.FullName, inputFile.Name, secretKeyInputStream, password, publicKeyInputStream, outputStream, asciiArmor, withIntegrityCheck);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The flag lets the finally block know that something failed. The exception is
				// rethrown to the caller either way.
				hadError = true;
				throw ex;
			}
			finally
			{
				if (hadError)
				{
					// On failure the output path is deleted after the using blocks have closed the
					// file. File.Delete does not throw when no file exists at that path.
					File.Delete(outputFile.FullName);
				}
			}
		}

		/// <summary>
		/// Same open, forward and delete-on-failure pattern as SignAndEncryptFile, but it calls the
		/// V3 stream method, which takes no integrity flag.
		/// </summary>
		public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
		{
			bool hadError = false;
			try
			{
				using (Stream secretKeyInputStream = privateKeyFile.OpenRead())
				{
					using (Stream publicKeyInputStream = publicKeyFile.OpenRead())
					{
						using (FileStream outputStream = outputFile.Create())
						{
							SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, secretKeyInputStream, password, publicKeyInputStream, outputStream, asciiArmor);
						}
					}
				}
			}
			catch (Exception ex)
			{
				hadError = true;
				throw ex;
			}
			finally
			{
				if (hadError)
				{
					File.Delete(outputFile.FullName);
				}
			}
		}

		public string SignAndEncryptString(string inputString, string privateKey, string password, string publicKey)
		{
			// Both arguments must exist as files to take the file path. If either one is missing,
			// both are treated as key text, so one real path and one key text do not mix.
			if (File.Exists(privateKey) && File.Exists(publicKey))
			{
				return SignAndEncryptString(inputString, new FileInfo(privateKey), password, new FileInfo(publicKey));
			}
			// String signing here always forces a V3 signature and turns integrity checking off.
			// Both are fixed, not taken from the caller.
			bool forceV3Signature = true;
			bool withIntegrityCheck = false;
			MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
			MemoryStream outputStream = new MemoryStream(1048576);
			Stream secretKeyInputStream = new MemoryStream(PgpUtilities2.StringToBytes(privateKey));
			try
			{
				Stream publicKeyInputStream = new MemoryStream(PgpUtilities2.StringToBytes(publicKey));
				try
				{
					string format = Messages.LookupString(-1537410060);
					string subject = string.Empty;
					Stream[] publicKeyInputStreams = new Stream[1]
					{
						publicKeyInputStream
					};
					// The signature time is DateTime.Now, local time, taken when this call runs.
					// The embedded name is a fixed label from the message table, and the subject
					// is an empty string.
					SignAndEncryptStreamCore(dataStream, format, secretKeyInputStream, password, subject, publicKeyInputStreams, outputStream, DateTime.Now, forceV3Signature, withIntegrityCheck);
				}
				finally
				{
					publicKeyInputStream.Dispose();
				}
			}
			finally
			{
				secretKeyInputStream.Dispose();
			}
			// MemoryStream.ToArray returns the whole buffer no matter where the position is, so no
			// rewind is needed after writing.
			return PgpUtilities2.BytesToString(outputStream.ToArray());
		}

		/// <summary>
		/// Both key files are checked for null before any stream is opened. Settings match the
		/// string overload: V3 signature forced and no integrity check.
		/// </summary>
		public string SignAndEncryptString(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
		{
			if (privateKeyFile == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537410094));
			}
			if (publicKeyFile == null)
			{
				throw new ArgumentNullException(Messages.LookupString(-1537410129));
			}
			bool forceV3Signature = true;
			bool withIntegrityCheck = false;
			MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
			MemoryStream outputStream = new MemoryStream(1048576);
			using (Stream secretKeyInputStream = privateKeyFile.OpenRead())
			{
				using (Stream publicKeyInputStream = publicKeyFile.OpenRead())
				{
					string format = Messages.LookupString(-1537410060);
					string subject = string.Empty;
					Stream[] publicKeyInputStreams = new Stream[1]
					{
						publicKeyInputStream
					};
					SignAndEncryptStreamCore(dataStream, format, secretKeyInputStream, password, subject, publicKeyInputStreams, outputStream, DateTime.Now, forceV3Signature, withIntegrityCheck);
				}
			}
			return PgpUtilities2.BytesToString(outputStream.ToArray());
		}

		/// <summary>
		/// This V3 variant calls SignAndEncryptStreamCore without an integrity argument, unlike the
		/// other string overloads that pass false explicitly.
		/// </summary>
		public string SignAndEncryptStringV3(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
		{
			bool forceV3Signature = true;
			MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
			MemoryStream outputStream = new MemoryStream(1048576);
			Stream secretKeyInputStream = privateKeyFile.OpenRead();
			try
			{
				Stream publicKeyInputStream = publicKeyFile.OpenRead();
				try
				{
					string format = Messages.LookupString(-1537410060);
					string subject = string.Empty;
					Stream[] publicKeyInputStreams = new Stream[1]
					{
						publicKeyInputStream
					};
					SignAndEncryptStreamCore(dataStream, format, secretKeyInputStream, password, subject, publicKeyInputStreams, outputStream, DateTime.Now, forceV3Signature);
					// The result is built inside the inner try, so it is taken before the finally
					// blocks dispose the key streams.
					return PgpUtilities2.BytesToString(outputStream.ToArray());
				}
				finally
				{
					if (publicKeyInputStream != null)
					{
						publicKeyInputStream.Dispose();
					}
				}
			}
			finally
			{
				if (secretKeyInputStream != null)
				{
					secretKeyInputStream.Dispose();
				}
			}
		}

		/// <summary>
		/// The key streams come from the caller and are not disposed here. Only the data and output
		/// buffers created in this method are disposed.
		/// </summary>
		public string SignAndEncryptString(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
		{
			bool forceV3Signature = true;
			bool withIntegrityCheck = false;
			MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
			try
			{
				MemoryStream outputStream = new MemoryStream(1048576);
				try
				{
					string format = Messages.LookupString(-1537410060);
					string subject = string.Empty;
					Stream[] publicKeyInputStreams = new Stream[1]
					{
						publicKeyStream
					};
					SignAndEncryptStreamCore(dataStream, format, privateKeyStream, password, subject, publicKeyInputStreams, outputStream, DateTime.Now, forceV3Signature, withIntegrityCheck);
					// The output bytes are copied out before the finally block disposes
					// outputStream, so the returned string does not depend on the disposed buffer.
					return PgpUtilities2.BytesToString(outputStream.ToArray());
				}
				finally
				{
					outputStream.Dispose();
				}
			}
			finally
			{
				dataStream.Dispose();
			}
		}

		/// <summary>
		/// Stream-based V3 variant with the same ownership rule: the caller's key streams stay
		/// open. As with the FileInfo V3 overload, no integrity argument is passed to the core.
		/// </summary>
		public string SignAndEncryptStringV3(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
		{
			bool forceV3Signature = true;
			MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
			try
			{
				MemoryStream outputStream = new MemoryStream(1048576);
				try
				{
					string format = Messages.LookupString(-1537410060);
					string subject = string.Empty;
					Stream[] publicKeyInputStreams = new Stream[1]
					{
						publicKeyStream
					};
					SignAndEncryptStreamCore(dataStream, format, privateKeyStream, password, subject, publicKeyInputStreams, outputStream, DateTime.Now, forceV3Signature);
					return PgpUtilities2.BytesToString(outputStream.ToArray());
				}
				finally
				{
					outputStream.Dispose();
				}
			}
			finally
			{
				dataStream.Dispose();
			}
		}
	}
}
