using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Tar;
using System.Security;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        #region Encryption API functions

        /// <summary>
        /// Encrypt file with public key, creating .gpg or .asc on the fly. 
        /// </summary>
        /// <param name="dataFileName">the file to be encrypted</param>
        /// <param name="publicKeyStream">a stream pointing to the other's public key</param>
        /// <param name="outputFileName">the name of the encrypted output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        public void EncryptFile(string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
            // The key stream is read but not closed here. The caller keeps ownership of it.
            InternalEncryptFile(new FileInfo(dataFileName), new PgpPublicKey[] { publicKey }, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a file with the given recipient's public key and saves it to the output file. This method is intended for applications that require encryption with a keystore instance and a user id
        /// </summary>
        /// <param name="dataFileName">the file to be encrypted</param>
        /// <param name="keyStore">the KeyStore which will be used to search for the encrypting keys</param>
        /// <param name="userId">a string that represents the other's public key user ID</param>
        /// <param name="outputFileName">the name of the encrypted output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        public void EncryptFile(string dataFileName, KeyStore keyStore, string userId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            PgpPublicKey[] pPubKeys = ReadPublicKeysForEncryption(keyStore, userId);

            InternalEncryptFile(new FileInfo(dataFileName), pPubKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFile(string dataFileName, KeyStore keyStore, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            PgpPublicKey[] pPubKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);

            InternalEncryptFile(new FileInfo(dataFileName), pPubKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a file with the given recipient's public key and saves it to the output file. This method is intended for applications that require encryption with a keystore instance and a key id
        /// </summary>
        /// <param name="dataFileName">the file to be encrypted</param>
        /// <param name="keyStore">the KeyStore which will be used to search for the encrypting keys</param>
        /// <param name="keyId">the ID of the encrypting public key</param>
        /// <param name="outputFileName">the name of the encrypted output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        public void EncryptFile(string dataFileName, KeyStore keyStore, long keyId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            long[] lKeyIds = { keyId };
            // The single id is wrapped in an array so it can share the multi-key lookup.
            PgpPublicKey[] pPubKeys = ReadPublicKeysForEncryption(keyStore, lKeyIds);
            InternalEncryptFile(new FileInfo(dataFileName), pPubKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt file with multiple public keys (encryption will be possible with each one of them), creating .gpg or .asc on the fly. 
        /// </summary>
        /// <param name="dataFileName">the file to be encrypted</param>
        /// <param name="publicKeysStreams">array with streams pointing to the other's public keys</param>
        /// <param name="outputFileName">the name of the encrypted output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        public void EncryptFile(string dataFileName, Stream[] publicKeysStreams, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList publicKeys = BaseLib.CreateArrayList();
            foreach (Stream keyStream in publicKeysStreams)
            {
                // Each stream must contain a usable encryption key. The result keeps the order of
                // the streams, and every key can decrypt the output.
                PgpPublicKey publicKey = ReadPublicKeyForEncryption(keyStream);

                publicKeys.Add(publicKey);
            }

            PgpPublicKey[] pPubKeys = BaseLib.ToArray<PgpPublicKey>(publicKeys);

            InternalEncryptFile(new FileInfo(dataFileName), pPubKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt file with multiple public keys (encryption will be possible with each one of them), creating .gpg or .asc on the fly. 
        /// </summary>
        /// <param name="dataFileName">the file to be encrypted</param>
        /// <param name="publicKeyFiles">array with the files that contain the other's public keys</param>
        /// <param name="outputFileName">the name of the encrypted output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        public void EncryptFile(string dataFileName, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList publicKeys = BaseLib.CreateArrayList();
            foreach (string keyFileName in publicKeyFiles)
            {
                publicKeys.Add(new FileInfo(keyFileName));
            }

            FileInfo[] pPubKeyFiles = BaseLib.ToArray<FileInfo>(publicKeys);

            // Exactly one input file is passed, so EncryptFiles encrypts it directly and builds no
            // TAR archive.
            EncryptFiles(new FileInfo[] { new FileInfo(dataFileName) }, pPubKeyFiles, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);

        }

        /// <summary>
        /// Encrypt a file, the legacy way with 3 parameters, BINARY .gpg output. WITHOUT integrity check. For ASCII armored files use overloaded function to specify ASCII output option. For files with MDC integrity check, use overloaded function to speficy withIntegrityCheck flag.
        /// </summary>
        /// <param name="dataFile">the file to be encrypted</param>
        /// <param name="publicKeyFile">the file with the recipient's public key</param>
        /// <param name="outputFile">the name of the output file</param>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile)
        {
            // The two false values mean binary output and no MDC packet.
            EncryptFile(dataFile, publicKeyFile, outputFile, /* armored (binary) */ false, /* noMDCIntegrityCheck*/ false);
        }

        /// <summary>
        /// Encrypt a file, the legacy way with 4 parameters, you can choose whether to use BINARY .gpg OR ASCII .asc. WITHOUT integrity check. For files with MDC integrity check, use overloaded function to speficy withIntegrityCheck flag.
        /// </summary>
        /// <param name="dataFile">the file to be encrypted</param>
        /// <param name="publicKeyFile">the file with the recipient's public key</param>
        /// <param name="outputFile">the name of the output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <exception cref="ArgumentNullException">Thrown if dataFile, keyFile or outputFile is null.</exception>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            // Integrity check is fixed off in this overload.
            EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
        }

        /// <summary>
        /// Encrypt a file with or without ASCII Armor.
        /// With integrity check (MDC) or not.
        /// </summary>
        /// <param name="dataFile">the file to be encrypted</param>
        /// <param name="publicKeyFile">the file with the recipient's public key</param>
        /// <param name="outputFile">the name of the output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        /// <exception cref="ArgumentNullException">Thrown if dataFile, keyFile or outputFile is null.</exception>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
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

            // A single file goes through the multi-file path. A length of 1 means no archive is
            // built.
            EncryptFiles(new FileInfo[] { dataFile }, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt files with or without ASCII Armor with MDC integrity check.
        /// </summary>
        /// <param name="dataFiles">files to encrypt, if there is only one file it will NOT be placed in TAR file</param>
        /// <param name="publicKeyFiles">an array that contains recipient public keys</param>
        /// <param name="outputFileName">file name for the output</param>
        /// <param name="asciiArmor">true for ASCII Armored (Base64) file, false for Binary (.gpg) file</param>
        /// <param name="withIntegrityCheck">True if you want to include MDC integrity for the output, which makes it tamper-proof, but on the other hand, such output file can not be decrypted with certain software</param>
        public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList publicKeys = BaseLib.CreateArrayList();
            foreach (string keyFileName in publicKeyFiles)
            {
                FileInfo publicKeyFileInfo = new FileInfo(keyFileName);
                publicKeys.Add(publicKeyFileInfo);
            }

            FileInfo[] pPubKeyFiles = BaseLib.ToArray<FileInfo>(publicKeys);

            IList messageFiles = BaseLib.CreateArrayList();
            foreach (string dataFileName in dataFiles)
            {
                messageFiles.Add(new FileInfo(dataFileName));
            }

            FileInfo[] pDataFiles = BaseLib.ToArray<FileInfo>(messageFiles);

            EncryptFiles(pDataFiles, pPubKeyFiles, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt files with or without ASCII Armor with MDC integrity check.
        /// </summary>
        /// <param name="dataFiles">files to encrypt, if there is only one file it will NOT be placed in TAR file</param>
        /// <param name="keyStore">KeyStore that contains the recipients public keys, used to get to them by their user id strings</param>
        /// <param name="outputFileName">file name for the output</param>
        /// <param name="asciiArmor">true for ASCII Armored (Base64) file, false for Binary (.gpg) file</param>
        /// <param name="recipientUserIds">recipient user id strings (use any string that represents them uniquely and allows their location through the KeyStore)</param>
        /// <param name="withIntegrityCheck">True if you want to include MDC integrity for the output, which makes it tamper-proof, but on the other hand, such output file can not be decrypted with certain software</param>
        public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // An empty list is rejected before any key lookup or file creation, so nothing needs
            // cleaning up on this path.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            // Keys are resolved before the archive is written, so a bad user id fails without
            // touching the temp folder.
            PgpPublicKey[] pPublicKeys = ReadPublicKeysForEncryption(keyStore, recipientUserIds);

            // Gather files in FileInfo array
            IList messageFiles = BaseLib.CreateArrayList();
            foreach (string dataFileName in dataFiles)
            {
                messageFiles.Add(new FileInfo(dataFileName));
            }

            FileInfo[] pDataFiles = BaseLib.ToArray<FileInfo>(messageFiles);

            // If we have more than one file, we'll gather them in TAR archive and encrypt the tar output in the end
            bool tarArchive = false;
            // Index 0 is always valid here, because an empty array was rejected above. When
            // several files are given, this is replaced by the archive.
            FileInfo messageFile = pDataFiles[0];

            // Save temporary TAR file name here, to delete it in the end, when the operation has completed
            FileInfo tmpTarFile = null;

            // Only two or more inputs are archived. A single input is encrypted directly and keeps
            // its own name and content type.
            if (dataFiles.Length > 1)
            {
                tarArchive = true;
                // The archive name comes from the output name, without its extension. For example,
                // output "report.pgp" gives "<temp path>/report.tar".
                String tmpTarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
                tmpTarFile = new FileInfo(tmpTarFileName);

                //create tar archive in temp directory
                Stream tarStream = tmpTarFile.Create();
                TarWriter tarOutput = new TarWriter(tarStream);
                try
                {
                    tarOutput.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo fileToBeEncrypted in pDataFiles)
                    {
                        TarEntry entry = new TarEntry(fileToBeEncrypted);
                        tarOutput.writeFileEntry(entry);
                    }
                    tarOutput.close();
                }
                catch
                {
                    tarStream.Dispose();
                    tmpTarFile.Delete();
                    throw;
                }

                messageFile = tmpTarFile;
            }

            // ContentType belongs to this instance and outlives the call, so its value is saved
            // here and restored in the finally block. Without that, a multi-file run would leave
            // later calls on the same PGPLib object encrypting as Binary.
            ContentDataType oldContentType = ContentType;
            try
            {
                if (tarArchive)
                {
                    // The TAR archive is raw bytes, so it must not be treated as text content. The
                    // flag is switched only when an archive was actually built.
                    ContentType = ContentDataType.Binary;
                }

                FileInfo outputFile = new FileInfo(outputFileName);

                // The trailing tarArchive flag tells the encryptor that the payload is an archive
                // of several files and not the file itself.
                InternalEncryptFile(messageFile, pPublicKeys, outputFile, asciiArmor, withIntegrityCheck, tarArchive);
            }
            finally
            {
                // The restore runs before the temp file is deleted, so ContentType is put back
                // even if the Delete call throws.
                ContentType = oldContentType;
                if (tmpTarFile != null)
                {
                    // The temporary archive is removed whether encryption succeeded or threw, so a
                    // failed run leaves no plain-text TAR copy in the temp folder.
                    tmpTarFile.Delete();
                }
            }
        }


        /// <summary>
        /// Encrypt files with or without ASCII Armor with MDC integrity check.
        /// </summary>
        /// <param name="dataFiles">files to encrypt, if there is only one file it will NOT be placed in TAR file</param>
        /// <param name="keyStore">KeyStore that contains the recipients public keys, used to get to them by their IDs</param>
        /// <param name="outputFileName">file name for the output</param>
        /// <param name="asciiArmor">true for ASCII Armored (Base64) file, false for Binary (.gpg) file</param>
        /// <param name="recipientKeyIds">recipient IDs of their public keys</param>
        /// <param name="withIntegrityCheck">True if you want to include MDC integrity for the output, which makes it tamper-proof, but on the other hand, such output file can not be decrypted with certain software</param>
        public void EncryptFiles(string[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            // Keys are resolved before the archive is written, so an unknown key id fails without
            // creating a temp file.
            PgpPublicKey[] pPublicKeys = ReadPublicKeysForEncryption(keyStore, recipientKeyIds);

            // Gather files in FileInfo array
            IList files = BaseLib.CreateArrayList();
            foreach (string dataFileName in dataFiles)
            {
                files.Add(new FileInfo(dataFileName));
            }

            FileInfo[] pDataFiles = BaseLib.ToArray<FileInfo>(files);

            // If we have more than one file, we'll gather them in TAR archive and encrypt the tar output in the end
            bool tarArchive = false;
            FileInfo messageFile = pDataFiles[0];

            // Save temporary TAR file name here, to delete it in the end, when the operation has completed
            FileInfo tmpTarFile = null;

            if (dataFiles.Length > 1)
            {
                tarArchive = true;
                String tmpTarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
                tmpTarFile = new FileInfo(tmpTarFileName);

                //create tar archive in temp directory
                Stream tarStream = tmpTarFile.Create();
                TarWriter tarOutput = new TarWriter(tarStream);
                try
                {
                    tarOutput.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo fileToBeEncrypted in pDataFiles)
                    {
                        TarEntry entry = new TarEntry(fileToBeEncrypted);
                        tarOutput.writeFileEntry(entry);
                    }
                    tarOutput.close();
                }
                catch
                {
                    tarStream.Dispose();
                    tmpTarFile.Delete();
                    throw;
                }

                messageFile = tmpTarFile;
            }

            // Same save and restore as in the user-id overload. ContentType is instance state and
            // must come back unchanged after the call.
            ContentDataType oldContentType = ContentType;
            try
            {
                if (tarArchive)
                {
                    ContentType = ContentDataType.Binary;
                }

                FileInfo outputFile = new FileInfo(outputFileName);

                InternalEncryptFile(messageFile, pPublicKeys, outputFile, asciiArmor, withIntegrityCheck, tarArchive);
            }
            finally
            {
                ContentType = oldContentType;
                if (tmpTarFile != null)
                {
                    // The archive is deleted in finally, so it does not survive an encryption
                    // error.
                    tmpTarFile.Delete();
                }
            }
        }

        /// <summary>
        /// Encrypt files with or without ASCII Armor with MDC integrity check.
        /// </summary>
        /// <param name="dataFiles">files to encrypt, if there is only one file it will NOT be placed in TAR file</param>
        /// <param name="publicKeyFiles">an array that contains recipient public keys</param>
        /// <param name="outputFile">file name for the output</param>
        /// <param name="asciiArmor">true for ASCII Armored (Base64) file, false for Binary (.gpg) file</param>
        /// <param name="withIntegrityCheck">True if you want to include MDC integrity for the output, which makes it tamper-proof, but on the other hand, such output file can not be decrypted with certain software</param>
        public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // An empty array is rejected before dataFiles[0] is read below.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }
            // If we have more than one file, we'll gather them in TAR archive and encrypt the tar output.
            bool tarArchive = false;
            FileInfo messageFile = dataFiles[0];

            FileInfo tmpTarFile = null;
            if (dataFiles.Length > 1)
            {
                tarArchive = true;
                // The temp name is built from the output file's Name. For example, "out.asc"
                // becomes "<temp path>/out.tar".
                String tmpTarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tmpTarFile = new FileInfo(tmpTarFileName);

                //create tar archive in temp directory
                Stream tarStream = tmpTarFile.Create();
                TarWriter tarOutput = new TarWriter(tarStream);
                try
                {
                    tarOutput.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo fileToBeEncrypted in dataFiles)
                    {
                        TarEntry entry = new TarEntry(fileToBeEncrypted);
                        tarOutput.writeFileEntry(entry);
                    }
                    tarOutput.close();
                }
                catch
                {
                    tarStream.Dispose();
                    tmpTarFile.Delete();
                    throw;
                }

                messageFile = tmpTarFile;
            }

            // ContentType is saved so that forcing Binary for the archive does not leak into later
            // calls on this instance.
            ContentDataType oldContentType = ContentType;
            try
            {
                if (tarArchive)
                {
                    ContentType = ContentDataType.Binary;
                }

                // Unlike the key-store overloads, the public keys are passed on still as files, so
                // they are read only after the archive exists.
                InternalEncryptFile(messageFile, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, tarArchive);

            }
            finally
            {
                ContentType = oldContentType;
                if (tmpTarFile != null)
                {
                    // The archive is removed even when reading the key files or encrypting throws.
                    tmpTarFile.Delete();
                }
            }
        }

        /// <summary>
        /// Encrypt a string's content. Useful if you have a string that needs to be sent over text transport mechanism (SOAP, WebServices, HTML, etc.).
        /// </summary>
        /// <param name="stringToEncrypt">the string that has to be encrypted. Normally such string will be the one, that will be sent over transport mechanism</param>
        /// <param name="publicKeyFile"> the target's public key file</param>
        /// <returns>the encrypted string</returns>
        public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // The key file is opened only for reading the key and is closed once the string is
            // encrypted.
            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(publicKeyStream);

                return this.InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { publicKey });
            }
        }

        /// <summary>
        /// Encrypt a string's content with multiple public keys.
        /// </summary>
        public string EncryptString(string stringToEncrypt, FileInfo[] publicKeyFiles)
        {
            IList publicKeys = BaseLib.CreateArrayList();

            int i = 0;
            foreach (FileInfo publicKeyFileInfo in publicKeyFiles)
            {

                if (publicKeyFileInfo == null)
                {
                    // The name reports the position of the null entry. i is incremented only after
                    // the check, so the first entry is index 0.
                    throw new ArgumentNullException("publicKeyFiles[" + i + "]");
                }
                i++;
                // Each key file is closed right after its key is read, before the next one is
                // opened.
                using (Stream keyStream = publicKeyFileInfo.OpenRead())
                {
                    PgpPublicKey pubEncKey = ReadPublicKeyForEncryption(keyStream);
                    publicKeys.Add(pubEncKey);
                }
            }

            PgpPublicKey[] pubKeys = BaseLib.ToArray<PgpPublicKey>(publicKeys);

            return InternalEncryptString(stringToEncrypt, pubKeys);
        }

        /// <summary>
        /// Encrypt a folder, bypassing the need of archiving it.
        /// </summary>
        /// <param name="folder">the folder that has to be encrypted</param>
        /// <param name="keyStore">an instance of the KeyStore class</param>
        /// <param name="userOrKeyHexId">value to identify the key</param>
        /// <param name="outputFile">the output file</param>
        /// <param name="asciiArmor">set to true if you need the armored (ascii) version</param>
        /// <param name="withIntegrityCheck">set to true for MDC support (more secure, less compatible)</param>
        public void EncryptFolder(string folder, KeyStore keyStore, String userOrKeyHexId, string outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folder), keyStore, userOrKeyHexId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt a folder, bypassing the need of archiving it.
        /// </summary>
        /// <param name="folder">the folder that has to be encrypted</param>
        /// <param name="keyStore">an instance of the KeyStore class</param>
        /// <param name="keyId">long id of the encrypting key</param>
        /// <param name="outputFile">the output file</param>
        /// <param name="asciiArmor">set to true if you need the armored (ascii) version</param>
        /// <param name="withIntegrityCheck">set to true for MDC support (more secure, less compatible)</param>
        public void EncryptFolder(string folder, KeyStore keyStore, long keyId, string outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folder), keyStore, keyId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }


        public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt a folder, archiving it in a temporary TAR file first.
        /// </summary>
        /// <param name="folder">the input folder</param>
        /// <param name="publicKeyFile">the file with the recipient's public key</param>
        /// <param name="outputFile">the name of the output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, false);
        }

        /// <summary>
        /// Encrypt a folder, archiving it in a temporary TAR file first.
        /// </summary>
        /// <param name="folderName">the input folder</param>
        /// <param name="publicKeyFileName">the file with the recipient's public key</param>
        /// <param name="outputFileName">the name of the output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor)
        {
            bool withIntegrityCheck = false;

            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt a folder, archiving it in a temporary TAR file first.
        /// </summary>
        /// <param name="folder">the folder that has to be encrypted</param>
        /// <param name="publicKeyFile">the file with the recipient's public key</param>
        /// <param name="outputFile">the name of the output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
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

            bool isDirectory = false;
            FileInfo fileToEncrypt = folder;

            // If it's a folder, create TAR archive
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                isDirectory = true;
                // The temp archive name comes from the output name. For example, "backup.gpg"
                // gives "<temp path>/backup.tar".
                String tmpTarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                fileToEncrypt = new FileInfo(tmpTarFileName);

                //create temporary tar archive of the folder
                Stream tarStream = fileToEncrypt.Create();
                TarWriter tarOutput = new TarWriter(tarStream);
                try
                {
                    tarOutput.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    // Encrypt Folder & BaseFolder Properly
                    tarOutput.writeFileEntry(new TarEntry(folder), includeBaseFolder);
                    tarOutput.close();
                }
                catch
                {
                    tarStream.Dispose();
                    fileToEncrypt.Delete();
                    throw;
                }
            }

            ContentDataType oldContentType = ContentType;
            try
            {
                // Since Folder Encryption includes a Folder in it, it is binary
                ContentType = ContentDataType.Binary;
                // This is true only when an archive was built. It tells the encryptor that the
                // payload is a packed folder.
                bool folderBeingEncryped = isDirectory;

                InternalEncryptFile(fileToEncrypt, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, folderBeingEncryped);
            }
            finally
            {
                ContentType = oldContentType;
                // Only the archive created above is deleted. When a plain file was passed,
                // fileToEncrypt is the caller's own file and must be left alone.
                if (isDirectory)
                {
                    //we don't need the temp tar file anymore
                    fileToEncrypt.Delete();
                }
            }

        }

        /// <summary>
        /// Encrypt a folder, archiving it in a temporary TAR file first.
        /// </summary>
        /// <param name="folder">the folder that has to be encrypted</param>
        /// <param name="keyStore">an instance of the KeyStore class</param>
        /// <param name="userOrKeyHexId">value to identify the key</param>
        /// <param name="outputFile">the output file</param>
        /// <param name="asciiArmor">set to true if you need the armored (ascii) version</param>
        /// <param name="withIntegrityCheck">set to true for MDC support (more secure, less compatible)</param>
        public void EncryptFolder(FileInfo folder, KeyStore keyStore, String userOrKeyHexId, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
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

            bool isDirectory = false;
            FileInfo fileToEncrypt = folder;

            // If it's a folder, create TAR archive
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                isDirectory = true;
                String tmpTarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                fileToEncrypt = new FileInfo(tmpTarFileName);

                //create temporary tar archive of the folder
                Stream tarStream = fileToEncrypt.Create();
                TarWriter tarOutput = new TarWriter(tarStream);
                try
                {
                    tarOutput.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    // Encrypt Folder & BaseFolder Properly
                    tarOutput.writeFileEntry(new TarEntry(folder), includeBaseFolder);
                    tarOutput.close();
                }
                catch
                {
                    tarStream.Dispose();
                    fileToEncrypt.Delete();
                    throw;
                }
            }

            ContentDataType oldContentType = ContentType;
            try
            {
                // Since Folder Encryption includes a Folder in it, it is binary
                ContentType = ContentDataType.Binary;
                bool folderBeingEncryped = isDirectory;

                // Key lookup happens after the archive is built, so if it throws, the finally
                // block still deletes the temp archive.
                PgpPublicKey[] pPubKey = ReadPublicKeysForEncryption(keyStore, userOrKeyHexId);

                InternalEncryptFile(fileToEncrypt, pPubKey, outputFile, asciiArmor, withIntegrityCheck, folderBeingEncryped);
            }
            finally
            {
                ContentType = oldContentType;
                // The isDirectory guard keeps a caller's plain input file from being deleted.
                if (isDirectory)
                {
                    //we don't need the temp tar file anymore
                    fileToEncrypt.Delete();
                }
            }

        }

        /// <summary>
        /// Encrypt a folder, archiving it in a temporary TAR file first.
        /// </summary>
        /// <param name="folder">the folder that has to be encrypted</param>
        /// <param name="keyStore">an instance of the KeyStore class</param>
        /// <param name="keyId">long id of the encrypting key</param>
        /// <param name="outputFile">the output file</param>
        /// <param name="asciiArmor">set to true if you need the armored (ascii) version</param>
        /// <param name="withIntegrityCheck">set to true for MDC support (more secure, less compatible)</param>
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

            bool isDirectory = false;
            FileInfo fileToEncrypt = folder;

            // If it's a folder, create TAR archive
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                isDirectory = true;
                String tmpTarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                fileToEncrypt = new FileInfo(tmpTarFileName);

                //create temporary tar archive of the folder
                Stream tarStream = fileToEncrypt.Create();
                TarWriter tarOutput = new TarWriter(tarStream);
                try
                {
                    tarOutput.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    // Encrypt Folder & BaseFolder Properly
                    tarOutput.writeFileEntry(new TarEntry(folder), includeBaseFolder);
                    tarOutput.close();
                }
                catch
                {
                    tarStream.Dispose();
                    fileToEncrypt.Delete();
                    throw;
                }
            }

            ContentDataType oldContentType = ContentType;
            try
            {
                // Since Folder Encryption includes a Folder in it, it is binary
                ContentType = ContentDataType.Binary;
                bool folderBeingEncryped = isDirectory;

                // Lookup by key id happens after archiving. The finally block below still removes
                // the archive if it fails.
                PgpPublicKey[] pPubKey = ReadPublicKeysForEncryption(keyStore, keyId);

                InternalEncryptFile(fileToEncrypt, pPubKey, outputFile, asciiArmor, withIntegrityCheck, folderBeingEncryped);
            }
            finally
            {
                ContentType = oldContentType;
                // Only the archive made here is deleted, never an input that was already a file.
                if (isDirectory)
                {
                    //we don't need the temp tar file anymore
                    fileToEncrypt.Delete();
                }
            }

        }

        /// <summary>
        /// Some applications require encryption in a symmetric manner, i.e. same password for encryption and decryption. It is far less secure, but if you need to do it, you need to use this function, it bypasses all public keys/pass phrases to encrypt the file, with the given pass phrase.
        /// </summary>
        /// <param name="folder">the input folder</param>
        /// <param name="passphrase">the pass phrase to use for encryption</param>
        /// <param name="outputFile">the name of the output file</param>
        /// <param name="asciiArmor">whether to encode the output with ASCII Armor (Base64/PGP-Message) or save the output in a binary file with .gpg extension</param>
        /// <param name="withIntegrityCheck">whether to add MDC packet - to make the message tamper proof (slower and unnecessary in most cases)</param>
        public void EncryptFolderPBE(FileInfo folder, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // The folder's FileInfo is handed straight to EncryptFilePBE. No TAR archive is built
            // in this method.
            EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
        }
        #endregion

        #region Signing API Functions

        public string ExtractSignedFile(string signedFile, string outputFileName)
        {

            // The output file is created before extraction starts, so it exists even if extraction
            // throws. The second argument names the parameter for error reporting.
            using (Stream inputStream = BaseLib.ReadFileOrAsciiString(signedFile, "signedFile"), outputStream = File.Create(outputFileName))
            {
                return ExtractSignedStream(inputStream, outputStream);
            }

        }

        public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool armor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(dataFile, "dataFile");

            // The input stream is closed when signing finishes. The key streams and outputStream
            // stay open, because they belong to the caller.
            using (Stream epInStream = File.OpenRead(dataFile))
            {
                Debug("Signing file {0}", dataFile);
                String msgEmbeddedFileName = string.Empty;
                // The file's last access time is passed on as the message timestamp. An empty
                // embedded name is passed, so the separate label argument names the data.
                InternalSignAndEncryptStream(epInStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, msgEmbeddedFileName, new Stream[] { publicKeyStream }, outputStream, File.GetLastAccessTime(dataFile), armor, withIntegrityCheck);
            }
        }

        public void SignAndEncryptFile(string dataFile, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream[] publicKeysStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeysStreams, "publicKeysStreams");
            CheckEmptyParam(dataFile, "dataFile");

            FileInfo dataFileObj = new FileInfo(dataFile);

            using (Stream epInStream = dataFileObj.OpenRead())
            {
                String msgEmbeddedFileName = string.Empty;
                InternalSignAndEncryptStream(epInStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, msgEmbeddedFileName, publicKeysStreams, outputStream, dataFileObj.LastAccessTime, asciiArmor, withIntegrityCheck);
            }
        }

        public void SignAndEncryptFileV3(string dataFile, string embeddedFileName, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            FileInfo dataFileObj = new FileInfo(dataFile);

            using (Stream epInStream = dataFileObj.OpenRead())
            {
                String msgEmbeddedFileName = string.Empty;
                InternalSignAndEncryptStreamV3(epInStream, embeddedFileName, privateKeyStream, privateKeyPassword, msgEmbeddedFileName, publicKeyStream, outputStream, dataFileObj.LastAccessTime, asciiArmor);
            }
        }

        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);
            // The private ring stream and the public keys are resolved before the try block. A
            // lookup failure therefore happens before the output file is created, and nothing
            // needs deleting.
            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool writeEmbeddedFileName = false;
            // error is set only when the inner call throws. The finally block uses it so that a
            // finished output is kept and a partial one is removed.
            bool error = false;
            try
            {
                // outputFile.Create truncates any existing file. Because the output is opened
                // before the input, a missing input file still leaves an empty output, which the
                // catch path then deletes.
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    Debug("Signing file {0}", inputFileName);
                    // The input's bare file name is passed as the label. writeEmbeddedFileName is
                    // false, so the embedded name is left out of the message.
                    InternalSignAndEncryptStream(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword, embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, writeEmbeddedFileName);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    // A failed run removes the output so no half-written ciphertext stays behind.
                    // The exception is then passed on to the caller.
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }

        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId, string outputFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);

            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool writeEmbeddedFileName = false;
            bool error = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    Debug("Signing file {0}", inputFileName);
                    // MDC is always off in this overload. Use the overload that takes
                    // withIntegrityCheck to enable it.
                    InternalSignAndEncryptStream(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword, embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false/*noMDCIntegrity*/, writeEmbeddedFileName);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }

        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {

            FileInfo outputFile = new FileInfo(outputFileName);
            // keyStore is not checked for null here, unlike the single-recipient overloads.
            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
            // Every listed user id contributes encryption keys. Each of them can decrypt the
            // result.
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool writeEmbeddedFileName = false;
            bool error = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    InternalSignAndEncryptStream(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword, embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, writeEmbeddedFileName);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }


        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
        {

            FileInfo outputFile = new FileInfo(outputFileName);

            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyId);
            // The encryption key is looked up by numeric id before the output file exists.
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool error = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    Debug("Signing file {0}", inputFileName);
                    // MDC is fixed off. The last false is the same writeEmbeddedFileName switch
                    // used by the user-id overloads.
                    InternalSignAndEncryptStream(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword, embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, /*integrityCheck*/false, false);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }

        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor, bool withIntegrityCheck)
        {

            FileInfo outputFile = new FileInfo(outputFileName);

            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyId);
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool error = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    Debug("Signing file {0}", inputFileName);
                    // The last false leaves the embedded file name out of the message, as in the
                    // user-id overloads.
                    InternalSignAndEncryptStream(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword, embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, false);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }

        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);

            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyId);
            // Every id in the array adds a recipient, and each of them can decrypt the output.
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool error = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    Debug("Signing file {0}", inputFileName);
                    InternalSignAndEncryptStream(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword, embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, false);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }


        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId, string outputFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);
            Stream secretKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] publicKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            String embeddedFileName = string.Empty; // Leave empty for no embedded file name in the message

            bool error = false;
            try
            {
                using (Stream outputStream = outputFile.Create())
                using (Stream inStream = File.OpenRead(inputFileName))
                {
                    // This is the V3 path. It takes no MDC flag and no embedded-name switch, so
                    // only the armor choice is passed on.
                    InternalSignAndEncryptStreamV3(inStream, new FileInfo(inputFileName).Name, secretKeyStream, signingKeyPassword,
                        embeddedFileName, publicKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
                }
            }
            catch (Exception e)
            {
                error = true;
                throw e;
            }
            finally
            {
                if (error)
                {
                    // The partial output is removed before the exception reaches the caller.
                    File.Delete(outputFile.FullName); /* delete the mashed, half-encrypted file */
                }
            }
        }
        #endregion


    }
}
