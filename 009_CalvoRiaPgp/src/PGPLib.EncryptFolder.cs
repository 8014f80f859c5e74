namespace CalvoRia.Pgp
{
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    /// <summary>
    /// Silverlight library for executing PGP functionalities
    /// </summary>
    public partial class PGPLib
    {
        #region Data encryption methods

        /// <summary>
        /// Encrypts List of files - this file names and their content, 
        /// This method is used for encrypting a list of files. Each file in the list 
        /// is encrypted like it was an stand-alone file. If the incoming list has more
        /// than one IO.File encrypted file consists of a file list format which
        /// could be used to for extracting original files from the encrypted file.
        /// </summary>
        /// <param name="dataFiles">IO.File to be encrypted</param>
        /// <param name="keyStore">
        /// KeyStore containing recepient's public keys (key will be automatically
        /// recognized)
        /// </param>
        /// <param name="recipientKeyIds">
        /// Keys ID for the key to be used for message recepients
        /// </param>
        /// <param name="outputFileName">Output file path</param>
        public void EncryptFiles(
            string[] dataFiles,
            KeyStore keyStore,
            long[] recipientKeyIds,
            string outputFileName,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            // An empty array is rejected here, before any key lookup or temp file creation.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException(StringResources.EncryptFilesArgumentsError);
            }

            FileInfo fileList = null;

            var encryptFileList = false;

            // Keys are resolved before the temp file list is built, so a failed lookup leaves
            // nothing behind in the temp folder.
            var pgpPublicKeys = GetPublicKeysByKeyIds(keyStore, recipientKeyIds);

            var files = new List<FileInfo>();

            foreach (var file in dataFiles)
            {
                files.Add(new FileInfo(file));
            }

            var toBeEncrypted = files.ToArray();

            FileInfo outputFile;

            // With one input the file is encrypted as it is, with no file list around it.
            FileInfo fileToBeEncrypted = toBeEncrypted[0];

            if (dataFiles.Length > 1)
            {
                encryptFileList = true;

                // The temp name comes from the output name, e.g. output "report.pgp" gives
                // "<temp>\report.filelist". Two calls with the same output base name share that
                // path.
                fileList = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".filelist"));

                var fileListCreator = new MultiFileWriter(fileList.Create());

                fileListCreator.AddProgressHandler(this.LogFromSource);

                foreach (var file in toBeEncrypted)
                {
                    fileListCreator.AddFile(new ArchiveEntry(file));
                }

                // The list must be finished before it is encrypted, or the encrypted payload would
                // hold an incomplete list.
                fileListCreator.FinishFile();

                fileToBeEncrypted = fileList;
            }

            // ContentType is an instance setting. It is changed only for this call and restored in
            // the finally block, even when encryption throws.
            var initialContentType = this.ContentType;
            try
            {
                if (encryptFileList)
                {
                    // A file list is always written as binary, whatever ContentType the caller
                    // configured.
                    this.ContentType = ContentDataType.Binary;
                }

                outputFile = new FileInfo(outputFileName);
                // The last argument tells the encryptor whether the payload is a file list rather
                // than a single file.
                this.InternalEncryptFile(
                    fileToBeEncrypted,
                    pgpPublicKeys,
                    outputFile,
                    asciiArmor,
                    withIntegrityCheck,
                    encryptFileList);
            }
            finally
            {
                // This is restored before the temp list is deleted, so the setting comes back even
                // if the delete throws.
                this.ContentType = initialContentType;
                // fileList is non-null only when a temp list was created, so a caller's own input
                // file is never deleted here.
                if (fileList != null)
                {
                    fileList.Delete();
                }
            }
        }

        /// <summary>
        /// Encrypts List of IO.Files with the recipients' public keys.
        /// This method is used for encrypting a list of files. Each file in the list
        /// is encrypted like it was an stand-alone file. If the incoming list has more
        /// than one files, an encrypted file consists of a file list format which
        /// could be used to for extracting original files from the encrypted file.
        /// </summary>
        /// <param name="dataFiles">IO.File s to be encrypted</param>
        /// <param name="publicKeyFiles">
        /// IO.Files containing recepients' public keys
        /// </param>
        /// <param name="outputFile">Output file</param>
        public void EncryptFiles(
            FileInfo[] dataFiles,
            FileInfo[] publicKeyFiles,
            FileInfo outputFile,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            // An empty array is rejected before anything is written.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException(StringResources.EncryptFilesArgumentsError);
            }

            FileInfo fileList = null;

            var encryptFileList = false;

            var toBeEncrypted = dataFiles;

            // With one input the file is encrypted as it is, with no file list around it.
            FileInfo fileToBeEncrypted = toBeEncrypted[0];

            if (dataFiles.Length > 1)
            {
                encryptFileList = true;

                // The temp name comes from the output file's name, e.g. "data.gpg" gives
                // "<temp>\data.filelist".
                fileList = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".filelist"));

                var fileListCreator = new MultiFileWriter(fileList.Create());

                fileListCreator.AddProgressHandler(this.LogFromSource);

                foreach (var file in toBeEncrypted)
                {
                    fileListCreator.AddFile(new ArchiveEntry(file));
                }

                // The list must be finished before it is encrypted, or the payload would be an
                // incomplete list.
                fileListCreator.FinishFile();

                fileToBeEncrypted = fileList;
            }

            // ContentType is switched for this call only and restored in finally, even on failure.
            var initialContentType = this.ContentType;
            try
            {
                if (encryptFileList)
                {
                    this.ContentType = ContentDataType.Binary;
                }

                this.EncryptFileWithPublicKeyFiles(
                     fileToBeEncrypted,
                     publicKeyFiles,
                     outputFile,
                     asciiArmor,
                     withIntegrityCheck,
                     encryptFileList);
            }
            finally
            {
                // The setting is restored first. The temp list is removed only if one was created.
                this.ContentType = initialContentType;
                if (fileList != null)
                {
                    fileList.Delete();
                }
            }
        }

        /// <summary>
        /// Encrypts string and returns result as String
        /// </summary>
        /// <param name="stringToEncrypt">String for encryption</param>
        /// <param name="publicKeyFile">IO.File containing the public key used for encryption</param>
        /// <returns>Encrypted string</returns>
        public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
        {
            if (publicKeyFile == null)
            {
                // Checked here so a missing argument is reported before any stream is opened.
                throw new ArgumentNullException(PGPLib.StringResources.PublicKeyFileArgumentIsNull);
            }

            PgpPublicKey publicKey;
            using (var inputReaderStream = publicKeyFile.OpenRead())
            {
                publicKey = ReadEncryptionKey(inputReaderStream);

                // Encryption runs inside the using block, so the key file stays open until the
                // result is returned.
                return EncryptToArmoredKeys(stringToEncrypt, new PgpPublicKey[] { publicKey });
            }
        }

        /// <summary>
        /// Encrypts string and returns result as String
        /// </summary>
        /// <param name="stringToEncrypt">String for encryption</param>
        /// <param name="publicKeyFiles">IO.File s containing the public keys used for encryption</param>
        /// <returns>Encrypted string</returns>
        public string EncryptString(string stringToEncrypt, FileInfo[] publicKeyFiles)
        {
            // Every key file is read before encryption starts, so one unreadable file means no
            // output at all.
            var keys = new List<PgpPublicKey>();

            var n = 0;
            foreach (var publicKeyFile in publicKeyFiles)
            {
                if (publicKeyFile == null)
                {
                    // The zero-based position of the null entry is appended to the message. n is
                    // raised after the check, so a null first entry reports 0.
                    throw new ArgumentNullException(PGPLib.StringResources.PublicKeyFileArgumentIsNull + n + ")");
                }

                n++;

                using (var inputReaderStream = publicKeyFile.OpenRead())
                {
                    var publicKey = ReadEncryptionKey(inputReaderStream);
                    keys.Add(publicKey);
                }
            }

            var publicKeys = keys.ToArray();

            return EncryptToArmoredKeys(stringToEncrypt, publicKeys);
        }

        public void EncryptFolder(
        string folder,
        KeyStore keyStore,
        string userOrKeyHexId,
        string outputFile,
        bool asciiArmor,
        bool withIntegrityCheck)
        {
            // Both paths are wrapped as FileInfo. Whether the folder path is a directory is
            // decided in the overload.
            EncryptFolder(new FileInfo(folder), keyStore, userOrKeyHexId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFolder(
        string folder,
        KeyStore keyStore,
        long keyId,
        string outputFile,
        bool asciiArmor,
        bool withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folder), keyStore, keyId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFolder(
        string folderName,
        string publicKeyFileName,
        string outputFileName,
        bool asciiArmor,
        bool withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a directory(with all files and directories into it) with the
        /// specified public key
        /// </summary>
        /// <param name="folder">IO.File system directory which will be encrypted</param>
        /// <param name="publicKeyFile">IO.File containing the user's public key</param>
        /// <param name="outputFile">Encrypted output IO.File path</param>
        /// <param name="asciiArmor">For ASCII output true for Binary output : false</param>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            // Passes false for the integrity check.
            EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, false);
        }

        /// <summary>
        /// Encrypts a directory(with all files and directories into it) with the
        /// specified public key
        /// </summary>
        /// <param name="folderName">IO.File system directory which will be encrypted</param>
        /// <param name="publicKeyFileName">IO.File containing the user's public key</param>
        /// <param name="outputFileName">Encrypted output IO.File path</param>
        /// <param name="asciiArmor">For ASCII output true for Binary output : false</param>
        public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor)
        {
            // Passes false for the integrity check.
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, false);
        }

        /// <summary>
        /// Encrypts a directory(with all files and directories into it) with the
        /// specified public key
        /// </summary>
        /// <param name="folder">IO.File system directory which will be encrypted</param>
        /// <param name="publicKeyFile">IO.File containing the user's public key</param>
        /// <param name="outputFile">Encrypted output IO.File path</param>
        /// <param name="asciiArmor">For ASCII output true for Binary output : false</param>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // All three arguments are checked before the file system is touched.
            if (folder == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderFolderArgumentIsNull);
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderPublicKeyFileArgumentIsNull);
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderOutputFileArgumentIsNull);
            }

            var deleteFileList = false;

            var folderToEncrypt = folder;

            // Only a directory is bundled into a file list. A plain file passed as "folder" is
            // encrypted as it is.
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                deleteFileList = true;
                // The temp name comes from the output name, e.g. "backup.pgp" gives
                // "<temp>\backup.filelist".
                var fileList = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".filelist"));

                folderToEncrypt = fileList;

                var fileListCreator = new MultiFileWriter(fileList.Create());

                fileListCreator.AddProgressHandler(this.LogFromSource);

                // The whole directory goes in as one entry. deleteInputAfter is passed through to
                // the writer unchanged.
                fileListCreator.AddFile(new ArchiveEntry(folder), deleteInputAfter);
                fileListCreator.FinishFile();
            }

            var initialContentType = this.ContentType;
            try
            {
                // Binary is set even when a plain file is encrypted without a file list.
                this.ContentType = ContentDataType.Binary;
                // deleteFileList also tells the encryptor whether the payload is a file list.
                this.EncryptFileWithPublicKeyFiles(folderToEncrypt, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, deleteFileList);
            }
            finally
            {
                // ContentType is restored whether or not encryption succeeded.
                this.ContentType = initialContentType;
                if (deleteFileList)
                {
                    // folderToEncrypt points at the temp list only when deleteFileList is true, so
                    // the caller's file or folder is never deleted here.
                    folderToEncrypt.Delete();
                }
            }
        }

        public void EncryptFolder(
            FileInfo folder,
            KeyStore keyStore,
            string userOrKeyHexId,
            FileInfo outputFile,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderFolderArgumentIsNull);
            }

            // The key store is checked before a temp list is written for it.
            if (keyStore == null)
            {
                throw new ArgumentNullException(StringResources.KeyStoreIsNull);
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderOutputFileArgumentIsNull);
            }

            bool deleteFileList = false;

            var folderToEncrypt = folder;

            // Only a directory is bundled into a file list. A plain file is encrypted as it is.
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                deleteFileList = true;
                var fileList = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".filelist"));

                folderToEncrypt = fileList;

                var fileListCreator = new MultiFileWriter(fileList.Create());

                fileListCreator.AddProgressHandler(this.LogFromSource);

                // The whole directory goes in as one entry. deleteInputAfter is passed through to
                // the writer unchanged.
                fileListCreator.AddFile(new ArchiveEntry(folder), deleteInputAfter);
                fileListCreator.FinishFile();
            }

            var initialContentType = this.ContentType;
            try
            {

                this.ContentType = ContentDataType.Binary;
                // The lookup runs inside try, so the temp list is still deleted if no key matches.
                var publicKeys = GetPublicKeysByHexId(keyStore, userOrKeyHexId);
                this.InternalEncryptFile(folderToEncrypt, publicKeys, outputFile, asciiArmor, withIntegrityCheck, deleteFileList);
            }
            finally
            {
                // ContentType is restored whether or not encryption succeeded.
                this.ContentType = initialContentType;
                if (deleteFileList)
                {
                    // Only the temp list is deleted, never the caller's input.
                    folderToEncrypt.Delete();
                }
            }
        }

        public void EncryptFolder(
            FileInfo folder,
            KeyStore keyStore,
            long keyId,
            FileInfo outputFile,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderFolderArgumentIsNull);
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException(StringResources.KeyStoreIsNull);
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringResources.EncryptFolderOutputFileArgumentIsNull);
            }

            bool deleteFileList = false;

            var folderToEncrypt = folder;

            // Only a directory is bundled into a file list. A plain file is encrypted as it is.
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                deleteFileList = true;
                var fileList = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".filelist"));

                folderToEncrypt = fileList;

                var fileListCreator = new MultiFileWriter(fileList.Create());

                fileListCreator.AddProgressHandler(this.LogFromSource);

                // The whole directory goes in as one entry. deleteInputAfter is passed through to
                // the writer unchanged.
                fileListCreator.AddFile(new ArchiveEntry(folder), deleteInputAfter);
                fileListCreator.FinishFile();
            }

            var initialContentType = this.ContentType;
            try
            {
                this.ContentType = ContentDataType.Binary;
                // The lookup runs inside try, so the temp list is still deleted if the key ID is
                // not found.
                var publicKeys = GetPublicKeysByKeyId(keyStore, keyId);
                this.InternalEncryptFile(folderToEncrypt, publicKeys, outputFile, asciiArmor, withIntegrityCheck, deleteFileList);
            }
            finally
            {
                this.ContentType = initialContentType;
                if (deleteFileList)
                {
                    // Only the temp list is deleted, never the caller's input.
                    folderToEncrypt.Delete();
                }
            }
        }

        #endregion Data encryption methods

        #region Folder encryption methods

        /// <summary>
        /// Encrypts the whole directory(all it's files and subdirectories) using a given passphrase
        /// </summary>
        /// <param name="folder">IO.File system directory(IO.Folder) for encryption</param>
        /// <param name="passphrase">Passphrase used for encryption key derivation</param>
        /// <param name="outputFile">Encrypted outputfile</param>
        public void EncryptFolderPBE(FileInfo folder, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // No file list is built here. Handling of a directory is left entirely to
            // EncryptFilePBE.
            EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
        }

        #endregion Folder encryption methods

        #region Signed file extracting methods

        /// <summary>
        /// Extracts the original file from the signed stream without verifying the signature
        /// </summary>
        /// <param name="signedFile">Path to the signed file</param>
        /// <param name="outputFileName">Path of the output file, with the extracted content</param>
        public string ExtractSignedFile(string signedFile, string outputFileName)
        {
            // Both streams are disposed when the extraction returns or throws. The output is
            // closed before the input.
            using (var inputStream = PgpConversionHelper.OpenKeySource(signedFile, "Signed file"))
            using (Stream outputStream = File.Create(outputFileName))
            {
                return ExtractSignedStream(inputStream, outputStream);
            }
        }

        #endregion

        #region Sign and encrypt methods

        /// <summary>
        /// Signs and encrypts a data stream with a fixed file name
        /// </summary>
        /// <param name="dataFile">Path to the data file</param>
        /// <param name="internalFileNameLabel">
        /// Name applied in the header of the data file (for windows is better to be empty)
        /// </param> 
        /// <param name="privateKeyStream"><see cref="Stream"/> for reading the secret key</param>
        /// <param name="privateKeyPassword">Passphrase(password) for secret key</param>
        /// <param name="publicKeyStream"><see cref="Stream"/> for reading the public used for public key encryption</param>
        /// <param name="outputStream"><see cref="Stream"/> for writing data</param>
        /// <param name="armor">true if ASCII armor output is required</param>
        public void SignAndEncryptFile(
          string dataFile,
          string internalFileNameLabel,
          Stream privateKeyStream,
          string privateKeyPassword,
          Stream publicKeyStream,
          Stream outputStream,
          bool armor,
          bool withIntegrityCheck)
        {
            // Arguments are checked before the data file is opened.
            CheckEmptyParam(privateKeyStream, StringResources.SecretKeyIsNull);
            CheckEmptyParam(publicKeyStream, StringResources.PublicKeyIsNull);
            CheckEmptyParam(dataFile, StringResources.DataFileIsNull);

            using (var inputReaderStream = File.OpenRead(dataFile))
            {
                // Logged only after the data file opened successfully.
                LogFormatted("Data", dataFile);

                EncryptFileWithOptions(
                    inputReaderStream,
                    internalFileNameLabel,
                    privateKeyStream,
                    privateKeyPassword,
                    string.Empty,
                    new Stream[] { publicKeyStream },
                    outputStream,
                    File.GetLastAccessTime(dataFile),
                    armor,
                    withIntegrityCheck);
            }
        }

        /// <summary>
        /// Signs and encrypts a data stream with a fixed file name
        /// </summary>
        /// <param name="dataFile">Path to the data file</param>
        /// <param name="internalFileNameLabel">
        /// Name applied in the header of the data file (for windows is better to be empty)
        /// </param> 
        /// <param name="privateKeyStream"><see cref="Stream"/> for reading the secret key</param>
        /// <param name="privateKeyPassword">Passphrase(password) for secret key</param>
        /// <param name="publicKeysStreams">
        /// Array of <see cref="Stream"/> for reading the public used for public key encryption
        /// </param>
        /// <param name="outputStream"><see cref="Stream"/> for writing data"</param>
        /// <param name="asciiArmor">true if ASCII armor output is required</param>
        public void SignAndEncryptFile(
          string dataFile,
          string internalFileNameLabel,
          Stream privateKeyStream,
          string privateKeyPassword,
          Stream[] publicKeysStreams,
          Stream outputStream,
          bool asciiArmor,
          bool withIntegrityCheck)
        {
            // Arguments are checked before the data file is opened.
            CheckEmptyParam(privateKeyStream, StringResources.SecretKeyIsNull);
            CheckEmptyParam(publicKeysStreams, StringResources.PublicKeyIsNull);
            CheckEmptyParam(dataFile, StringResources.DataFileIsNull);

            var dataFileInfo = new FileInfo(dataFile);

            using (var inputReaderStream = dataFileInfo.OpenRead())
            {
                EncryptFileWithOptions(
                inputReaderStream,
                internalFileNameLabel,
                privateKeyStream,
                privateKeyPassword,
                string.Empty,
                publicKeysStreams,
                outputStream,
                dataFileInfo.LastAccessTime,
                asciiArmor,
                withIntegrityCheck);
            }
        }

        /// <summary>
        /// Signs and encrypts a data stream with a fixed file name
        /// </summary>
        /// <param name="dataFile">Path to the data file</param>
        /// <param name="embeddedFileName">
        /// Name applied in the header of the data file (for windows is better to be empty)
        /// </param> 
        /// <param name="privateKeyStream"><see cref="Stream"/> for reading the secret key</param>
        /// <param name="privateKeyPassword">Passphrase(password) for secret key</param>
        /// <param name="publicKeyStream">
        /// <see cref="Stream"/> for reading the public used for public key encryption
        /// </param>
        /// <param name="outputStream"><see cref="Stream"/> for writing data"</param>
        /// <param name="asciiArmor">true if ASCII armor output is required</param>
        public void SignAndEncryptFileV3(
          string dataFile,
          string embeddedFileName,
          Stream privateKeyStream,
          string privateKeyPassword,
          Stream publicKeyStream,
          Stream outputStream,
          bool asciiArmor)
        {
            // No argument checks here. A null or missing path fails at FileInfo or OpenRead.
            var dataFileInfo = new FileInfo(dataFile);

            using (var inputReaderStream = dataFileInfo.OpenRead())
            {
                SignAndEncryptSingleKey(
                inputReaderStream,
                embeddedFileName,
                privateKeyStream,
                privateKeyPassword,
                string.Empty,
                publicKeyStream,
                outputStream,
                dataFileInfo.LastAccessTime,
                asciiArmor);
            }
        }

        #endregion Sign and encrypt methods

        #region Sign and encrypt files methods

        /// <summary>
        /// Signs and encrypts a data stream with a fixed file name
        /// </summary>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="keyStore"><see cref="KeyStore"/> containing signing and encryption keys</param>
        /// <param name="signingKeyUserId">
        /// User ID of the signing user. The corresponding private key will be used
        /// for digital signatures
        /// </param>
        /// <param name="signingKeyPassword">
        /// Password protecting the signing key
        /// </param>
        /// <param name="encryptionKeyUserId">
        /// User ID of the user that will receive the encrypted data. This user's public key
        /// will be used for encrypting the data.
        /// </param>
        /// <param name="outputFileName">Output file name</param>
        /// <param name="armor">True for ASCII output, false for Binary</param>
        public void SignAndEncryptFile(
            string inputFileName,
            KeyStore keyStore,
            string signingKeyUserId,
            string signingKeyPassword,
            string encryptionKeyUserId,
            string outputFileName,
            bool armor,
            bool withIntegrityCheck)
        {
            // The key store is checked before any key lookup.
            CheckEmptyParam(keyStore, StringResources.KeyStoreIsNull);
            var outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;

            // Both keys are looked up before the output file is created, so a failed lookup leaves
            // no empty output behind.
            var secretKey = GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            var publicKey = GetPublicKeysByHexId(keyStore, encryptionKeyUserId);
            // This local, not the armor parameter, is passed as the last argument.
            var asciiArmor = false;

            try
            {
                // The output is created before the input is opened. If the input cannot be opened,
                // the catch marks the error and the empty output is removed.
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {
                        LogFormatted("Input", inputFileName);

                        InternalSignAndEncryptStream(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKey,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            armor,
                            withIntegrityCheck,
                            asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                // The flag lets finally delete the partial output only on failure. The exception
                // still reaches the caller.
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // This runs after the using blocks have closed the output stream.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        public void SignAndEncryptFile(
            string inputFileName,
            KeyStore keyStore,
            string signingKeyUserId,
            string signingKeyPassword,
            string encryptionKeyUserId,
            string outputFileName,
            bool asciiArmor)
        {
            CheckEmptyParam(keyStore, StringResources.KeyStoreIsNull);
            var outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;

            // Keys are looked up before the output file is created.
            var secretKey = GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            var publicKey = GetPublicKeysByHexId(keyStore, encryptionKeyUserId);

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {
                        LogFormatted("Input", inputFileName);

                        // Passes false for both trailing flags.
                        InternalSignAndEncryptStream(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKey,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            asciiArmor,
                            false,
                            false);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        public void SignAndEncryptFile(
           string inputFileName,
           KeyStore keyStore,
           string signingKeyUserId,
           string signingKeyPassword,
           string[] encryptionKeysUserIds,
           string outputFileName,
           bool asciiArmor,
           bool withIntegrityCheck)
        {
            // No key store check here. A null store reaches the lookup helpers as it is.
            var outputFile = new FileInfo(outputFileName);
            var errorOccured = false;

            // Keys are looked up before the output file is created.
            var secretKey = GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            var publicKeys = this.GetPublicKeysByHexIds(keyStore, encryptionKeysUserIds);
            // This local, not asciiArmor, is passed as the last argument.
            var armor = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {
                        InternalSignAndEncryptStream(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKeys,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            asciiArmor,
                            withIntegrityCheck,
                            armor);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a file
        /// </summary>
        /// <param name="inputFileName">Path to the input file</param>
        /// <param name="keyStore"><see cref="KeyStore"/> containing signing and encryption keys</param>
        /// <param name="signingKeyId">
        /// Id of the signing key. The corresponding private key will be used
        /// for digital signatures
        /// </param>
        /// <param name="signingKeyPassword">
        /// Password protecting the signing key
        /// </param>
        /// <param name="encryptionKeyId">
        /// Id of the key, containing the public key that will used for session
        /// key encryption
        /// </param>
        /// <param name="outputFileName">Path to the output file, which will store the encrypted content</param>
        /// <param name="asciiArmor">True for ascii encoded output, false for binary</param>
        public void SignAndEncryptFile(
            string inputFileName,
            KeyStore keyStore,
            long signingKeyId,
            string signingKeyPassword,
            long encryptionKeyId,
            string outputFileName,
            bool asciiArmor)
        {
            var outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;

            // Keys are looked up before the output file is created, so a failed lookup leaves no
            // output.
            var secretKey = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            var publicKey = GetPublicKeysByKeyId(keyStore, encryptionKeyId);

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {
                        LogFormatted("Input", inputFileName);

                        InternalSignAndEncryptStream(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKey,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            asciiArmor,
                            false,
                            false);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        public void SignAndEncryptFile(
            string inputFileName,
            KeyStore keyStore,
            long signingKeyId,
            string signingKeyPassword,
            long encryptionKeyId,
            string outputFileName,
            bool armor,
            bool withIntegrityCheck)
        {
            var outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;

            // Keys are looked up before the output file is created.
            var secretKey = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            var publicKey = GetPublicKeysByKeyId(keyStore, encryptionKeyId);

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {
                        LogFormatted("Input", inputFileName);

                        InternalSignAndEncryptStream(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKey,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            armor,
                            withIntegrityCheck,
                            false);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a file
        /// </summary>
        /// <param name="inputFileName">Path to the input file</param>
        /// <param name="keyStore"><see cref="KeyStore"/> containing signing and encryption keys</param>
        /// <param name="signingKeyId">
        /// Id of the signing key. The corresponding private key will be used
        /// for digital signatures
        /// </param>
        /// <param name="signingKeyPassword">
        /// Password protecting the signing key
        /// </param>
        /// <param name="encryptionKeysIds">
        /// Ids of the keys, containing the public keys that will be used for session
        /// key encryption
        /// </param>
        /// <param name="outputFileName">Path to the output file, which will store the encrypted content</param>
        /// <param name="asciiArmor">True for ascii encoded output, false for binary</param>
        public void SignAndEncryptFile(
            string inputFileName,
            KeyStore keyStore,
            long signingKeyId,
            string signingKeyPassword,
            long[] encryptionKeysIds,
            string outputFileName,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, StringResources.KeyStoreIsNull);
            var outputFile = new FileInfo(outputFileName);
            bool errorOccured = false;

            // All recipient keys are resolved before the output file is created.
            var secretKey = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            var publicKeys = this.GetPublicKeysByKeyIds(keyStore, encryptionKeysIds);

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {
                        LogFormatted("Input", inputFileName);

                        InternalSignAndEncryptStream(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKeys,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            asciiArmor,
                            withIntegrityCheck,
                            false);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a file
        /// </summary>
        /// <param name="inputFileName">Path to the input file</param>
        /// <param name="keyStore"><see cref="KeyStore"/> containing signing and encryption keys</param>
        /// <param name="signingKeyUserId">
        /// User ID of the signing key. The corresponding private key will be used
        /// for digital signatures
        /// </param>
        /// <param name="signingKeyPassword">
        /// Password protecting the signing key
        /// </param>
        /// <param name="encryptionKeyUserId">
        /// User ID of the key, containing the public key that will used for session
        /// key encryption
        /// </param>
        /// <param name="outputFileName">Path to the output file, which will store the encrypted content</param>
        public void SignAndEncryptFileV3(
        string inputFileName,
        KeyStore keyStore,
        string signingKeyUserId,
        string signingKeyPassword,
        string encryptionKeyUserId,
        string outputFileName,
        bool asciiArmor)
        {
            CheckEmptyParam(keyStore, StringResources.KeyStoreIsNull);
            var outputFile = new FileInfo(outputFileName);

            bool errorOccured = false;

            // Keys are looked up before the output file is created.
            var secretKey = GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            var publicKey = GetPublicKeysByHexId(keyStore, encryptionKeyUserId);

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {

                        // This goes through InternalSignAndEncryptStreamV3 instead of InternalSignAndEncryptStream, with no
                        // integrity-check argument.
                        InternalSignAndEncryptStreamV3(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKey,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a file
        /// </summary>
        /// <param name="inputFileName">Path to the input file</param>
        /// <param name="keyStore"><see cref="KeyStore"/> containing signing and encryption keys</param>
        /// <param name="signingKeyId">
        /// Id of the signing key. The corresponding private key will be used
        /// for digital signatures
        /// </param>
        /// <param name="signingKeyPassword">
        /// Password protecting the signing key
        /// </param>
        /// <param name="encryptionKeyId">
        /// Id of the key, containing the public key that will used for session
        /// key encryption
        /// </param>
        /// <param name="outputFileName">
        /// Path to the output file, which will store the encrypted content
        /// </param>
        public void SignAndEncryptFileV3(
            string inputFileName,
            KeyStore keyStore,
            long signingKeyId,
            string signingKeyPassword,
            long encryptionKeyId,
            string outputFileName,
            bool asciiArmor)
        {

            CheckEmptyParam(keyStore, StringResources.KeyStoreIsNull);
            var outputFile = new FileInfo(outputFileName);

            bool errorOccured = false;

            // Keys are looked up before the output file is created.
            var secretKey = this.GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            var publicKey = GetPublicKeysByKeyId(keyStore, encryptionKeyId);

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (var inputReaderStream = File.OpenRead(inputFileName))
                    {

                        InternalSignAndEncryptStreamV3(
                            inputReaderStream,
                            new FileInfo(inputFileName).Name,
                            secretKey,
                            signingKeyPassword,
                            string.Empty,
                            publicKey,
                            outputStream,
                            File.GetLastAccessTime(inputFileName),
                            asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured = true;
                throw e;
            }
            finally
            {
                if (errorOccured)
                {
                    // Partial output is deleted only when an exception occurred.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a list of files
        /// </summary>
        /// <param name="inputFileNames">
        /// Array of paths to the files, which will be signed and encrypted (more than one file is stored in a file list format)
        /// </param>
        /// <param name="privateKeyFileName">Path to the file, containing the private key</param>
        /// <param name="password">password for decoding the private key</param>
        /// <param name="publicKeyFileNames">
        /// Array of paths to the files, containing the public key for encryption
        /// </param> 
        /// <param name="outputFileName">Path to the ouput, file which will contain the encrypted content</param>
        public void SignAndEncryptFiles(
            string[] inputFileNames,
            string privateKeyFileName,
            string password,
            string[] publicKeyFileNames,
            string outputFileName,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            CheckEmptyParam(inputFileNames, StringResources.DataFileIsNull);
            CheckEmptyParam(publicKeyFileNames, StringResources.PublicKeyFileArgumentIsNull);

            int i;
            FileInfo fileList = null;
            var encryptFileList = false;
            var privateKeyFile = new FileInfo(privateKeyFileName);
            var outputFile = new FileInfo(outputFileName);
            // One stream per public key file. They are opened before the try and closed in its
            // finally.
            var keyStreams = new Stream[publicKeyFileNames.Length];

            for (i = 0; i < publicKeyFileNames.Length; i++)
            {
                // If opening a later key file throws, the streams already opened are not reached
                // by the finally below.
                keyStreams[i] = File.OpenRead(publicKeyFileNames[i]);
            }

            // With one input the file is signed and encrypted as it is.
            FileInfo toBeEncrypted = new FileInfo(inputFileNames[0]);

            if (inputFileNames.Length > 1)
            {
                encryptFileList = true;
                
                // The temp name comes from the output name, e.g. "out.pgp" gives
                // "<temp>\out.filelist".
                fileList = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".filelist"));
                var fileListCreator = new MultiFileWriter(fileList.Create());

                fileListCreator.AddProgressHandler(this.LogFromSource);

                foreach (var inputFileName in inputFileNames)
                {
                    fileListCreator.AddFile(new ArchiveEntry(new FileInfo(inputFileName)));
                }

                // The list must be finished before it is reopened for reading below.
                fileListCreator.FinishFile();

                toBeEncrypted = fileList;
            }

            // ContentType is switched for this call only and restored in finally.
            var initialContentType = this.ContentType;

            var errorOccured = false;
            try
            {
                if (encryptFileList)
                {
                    this.ContentType = ContentDataType.Binary;
                }

                // The streams are disposed in reverse order, the output first, before finally
                // deletes any file.
                using (Stream inputStream = toBeEncrypted.OpenRead())
                using (Stream keyStream = privateKeyFile.OpenRead())
                using (Stream outputStream = File.Create(outputFileName))
                {
                    // The embedded name is the bare file name. For a list that is the temp name,
                    // e.g. "out.filelist".
                    SignAndEncryptFileForKeyStreams(
                        inputStream,
                        new FileInfo(toBeEncrypted.Name).Name,
                        keyStream,
                        password,
                        string.Empty,
                        keyStreams,
                        outputStream,
                        DateTime.UtcNow,
                        asciiArmor,
                        withIntegrityCheck,
                        encryptFileList);
                }
            }
            catch (Exception ex)
            {
                // The flag lets finally remove the partial output. The exception still reaches the
                // caller.
                errorOccured = true;
                throw ex;
            }
            finally
            {
                // The setting is restored, the temp list deleted and failed output removed, in
                // that order, before the key streams are closed.
                this.ContentType = initialContentType;
                if (fileList != null)
                {
                    fileList.Delete();
                }
                if (errorOccured)
                {
                    File.Delete(outputFile.FullName);
                }
                // CloseQuietly is used here so a failing close does not replace an exception
                // already in flight.
                foreach (var keyStream in keyStreams)
                {
                    PgpConversionHelper.CloseQuietly(keyStream);
                }
            }
        }

        #endregion Sign and encrypt files methods
    }
}
