using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Security.Cryptography;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Utilities.Encoders;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace CalvoRia.Pgp
{   
    public partial class PGPLib
    {
        #region Password Based

        /// <summary>
        /// Encrypts the content of a stream with a symmetric key derived from a password.
        /// Encrypts using a public key from a stream
        /// </summary>
        ///
        /// <param name="dataStream">data to encrypt</param>
        /// <param name="fileNameLabel">the file name embedded in the encrypted message file</param>
        /// <param name="publicKeyStream">public key to encrypt with</param>
        /// <param name="passphrase">passphrase to encrypt with</param>
        /// <param name="outputStream">the stream to write the result of the encryption to</param>
        /// <param name="asciiArmor">wrap in ASCII Armor </param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        /// <exception cref="System.IO.IOException"> the stream is not writable, or is closed</exception>
        public void EncryptStreamPBE(Stream dataStream, String fileNameLabel, Stream publicKeyStream, String passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            ThrowIfNull(dataStream, StringTable.GetString(-543271228));
            ThrowIfNull(publicKeyStream, StringTable.GetString(-543271935));
            ThrowIfNull(outputStream, StringTable.GetString(-543271380));
            // An empty or null label is replaced by a default name, since the literal data packet
            // always carries a file name.
            if (null == fileNameLabel || String.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = StringTable.GetString(-543272248);
            }

            Stream armoredOutput = null;
            // With armor on, all later writes go through the wrapper and the caller's stream is
            // kept in armoredOutput.
            if (asciiArmor)
            {
                RaiseLogEvent(StringTable.GetString(-543272391));
                armoredOutput = outputStream;
                outputStream = new ArmoredOutputStream(armoredOutput);
                PrepareArmoredOutput(outputStream);
            }           

            try
            {
                PgpPublicKey publicKey = null;
                // The configured cipher is only a default; when a public key is given it is
                // replaced by that key's preferred algorithm so the recipient can decrypt.
                SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = PgpHelper.ToSymmetricKeyAlgorithmTag(cipherAlgorithm.ToString());
                
                if (publicKeyStream != null)
                {
                    publicKey = ReadEncryptionPublicKey(publicKeyStream);
                    symmetricKeyAlgorithm = GetPreferredSymmetricAlgorithm(publicKey);
                }

                PgpEncryptedDataGenerator encryptGen = new PgpEncryptedDataGenerator(
                    symmetricKeyAlgorithm,
                    withIntegrityCheck,
                    new SecureRandom()
                );

                if (publicKey != null)
                {
                    RaiseLogEventFormatted(StringTable.GetString(-543272425), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    encryptGen.AddMethod(publicKey);
                }

                // Extra key pairs set on this instance are added to every encryption, so each of
                // them can also decrypt the result.
                foreach (KeyPairInformation p in extraKeyPairs)
                {
                    PgpPublicKey rPublicKey = GetEncryptionKeyFromRing(p.PublicRing);
                    encryptGen.AddMethod(rPublicKey);
                    RaiseLogEventFormatted(StringTable.GetString(-543272330), KeyPairInformation.KeyIdToHex(rPublicKey.KeyId));
                }

                // The password is added as one more method next to the public keys, so either the
                // key holder or anyone knowing the password can decrypt the same message. A null
                // passphrase is not checked in this overload and fails here.
                encryptGen.AddMethod(passphrase.ToCharArray());                

                RaiseLogEvent(StringTable.GetString(-543272353));
                // The session key and every recipient method must be added before Open; the 64 KiB
                // buffer makes the generator write partial-length packets instead of needing the
                // total length up front.
                using (Stream cOut = encryptGen.Open(outputStream, new byte[1 << 16]))
                {

                    CompressionAlgorithmTag compressionAlg = PgpHelper.ToPGPCompAlg(this.compressionAlgorithm.ToString());

                    // we need to try and match our internal public key's compression algorithm
                    if (publicKey != null)
                    {
                        compressionAlg = GetPreferredCompressionAlgorithm(publicKey);
                    }

                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressionAlg);
                    PgpLiteralDataGenerator literalGen = new PgpLiteralDataGenerator();

                    // Uncompressed output skips the compressed data packet entirely; the literal
                    // packet is written straight into the encrypted stream.
                    if (compressionAlg.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        RaiseLogEvent(StringTable.GetString(-543272514));
                        using (Stream pOut = literalGen.Open(cOut, GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1 << 16]))
                        {
                            PgpHelper.Copy(dataStream, pOut);
                        }
                    }
                    else
                    {
                        RaiseLogEventFormatted(StringTable.GetString(-543272556), compressionAlg.ToString());
                        using (Stream pOut = literalGen.Open(comData.Open(cOut), GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1 << 16]))
                        {
                            PgpHelper.Copy(dataStream, pOut);
                        }
                    }

                    // Closing the compressor after the literal stream is disposed, and before the
                    // encrypted stream is disposed, keeps the packets nested in the right order:
                    // literal, compressed, then encrypted.
                    comData.Close();
                }
            }
            catch (PgpException e)
            {
                // The exception is rethrown through the helper so callers see this library's
                // exception type rather than the Bouncy Castle one.
                throw PgpHelper.Copy(e);
            }
            finally
            {
                // The armor wrapper is closed here so its trailer and checksum are written even if
                // encryption failed; the caller's own stream is left open.
                if(asciiArmor)
                    PgpHelper.Close(outputStream);
            }

        }

        /// <summary>
        /// Encrypt a data stream using password
        /// </summary>
        /// <param name="dataStream">data to encrypt</param>
        /// <param name="fileNameLabel">the file name embedded in the encrypted message file</param>
        /// <param name="passphrase">password to use for symmetric encryption</param>
        /// <param name="outputStream">the output stream of the encryption</param>
        /// <param name="asciiArmor">do we want to ASCII Armor the output</param>
        public void EncryptStreamPBE(Stream dataStream, String fileNameLabel, String passphrase, Stream outputStream, bool asciiArmor) 
        {
            // Without an integrity check argument the output has no modification detection packet.
            EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }

        /// <summary>
        /// Encrypt a data stream using password
        /// </summary>
        /// <param name="dataStream">data to encrypt</param>
        /// <param name="fileNameLabel">the file name embedded in the encrypted message file</param>
        /// <param name="passphrase">password to use for symmetric encryption</param>
        /// <param name="outputStream">the output stream of the encryption</param>
        /// <param name="asciiArmor">do we want to ASCII Armor the output</param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        public void EncryptStreamPBE(Stream dataStream, String fileNameLabel, String passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck) 
        {
            ThrowIfNull(dataStream, StringTable.GetString(-543271228));
            ThrowIfNull(passphrase, StringTable.GetString(-543272458));
            ThrowIfNull(outputStream, StringTable.GetString(-543271380));

            if (fileNameLabel == null || String.Empty.Equals(fileNameLabel))
            {
                RaiseLogEvent(StringTable.GetString(-543272475));
                fileNameLabel = StringTable.GetString(-543272248);
            }

            Stream armoredOutput = null;
            if (asciiArmor)
            {
                RaiseLogEvent(StringTable.GetString(-543272391));
                armoredOutput = outputStream;
                outputStream = new ArmoredOutputStream(armoredOutput);
                PrepareArmoredOutput(outputStream);
            }            

            try
            {
                SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = PgpHelper.ToSymmetricKeyAlgorithmTag(cipherAlgorithm.ToString());
                RaiseLogEventFormatted(StringTable.GetString(-543272502), symmetricKeyAlgorithm.ToString());

                PgpEncryptedDataGenerator encryptGen = new PgpEncryptedDataGenerator(
                    symmetricKeyAlgorithm,
                    withIntegrityCheck,
                    new SecureRandom()
                 );

                foreach (KeyPairInformation p in extraKeyPairs)
                {
                    PgpPublicKey rPublicKey = GetEncryptionKeyFromRing(p.PublicRing);
                    encryptGen.AddMethod(rPublicKey);
                    RaiseLogEventFormatted(StringTable.GetString(-543272330), KeyPairInformation.KeyIdToHex(rPublicKey.KeyId));
                }
           
                encryptGen.AddMethod(passphrase.ToCharArray());                
                RaiseLogEvent(StringTable.GetString(-543272671));

                using (Stream encryptOut = encryptGen.Open(outputStream, new byte[1 << 16]))
                {
                    // Unlike the key-based overload, this one never consults a key's preferences:
                    // the configured compression and cipher are used as set.
                    CompressionAlgorithmTag compressionAlg = PgpHelper.ToPGPCompAlg(this.compressionAlgorithm.ToString());
                    PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressionAlg);
                    PgpLiteralDataGenerator literalGen = null;
                    literalGen = new PgpLiteralDataGenerator();

                    if (compressionAlg.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        RaiseLogEvent(StringTable.GetString(-543272514));
                        using (Stream pOut = literalGen.Open(encryptOut, GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1 << 16]))
                        {
                            PgpHelper.Copy(dataStream, pOut);
                        }
                    }
                    else
                    {
                        RaiseLogEventFormatted(StringTable.GetString(-543272556), compressionAlg.ToString());
                        using (Stream pOut = literalGen.Open(comData.Open(encryptOut), GetContentTypeCode(), fileNameLabel, DateTime.UtcNow, new byte[1 << 16]))
                        {
                            PgpHelper.Copy(dataStream, pOut);
                        }
                    }
                    // Closed only after the literal stream is disposed, so the compressed packet
                    // is complete before the encrypted stream ends.
                    comData.Close();
                }
            }
            catch (PgpException e)
            {
                throw PgpHelper.Copy(e);
            }
            finally
            {
                if (asciiArmor)
                    PgpHelper.Close(outputStream);
            }
        }

        /// <summary>
        /// Encrypts a stream with a public key and a password
        /// This is useful if you need to encrypt data to yourself
        /// </summary>
        /// 
        /// <param name="dataStream">data to encrypt</param>
        /// <param name="publicKeyStream">public key to use</param>
        /// <param name="passphrase">password to use in encryption</param>
        /// <param name="outputStream">output stream</param>
        /// <param name="asciiArmor">do we need ascii</param>
        /// <param name="withIntegrityCheck">do we need integrity check</param>
        /// <exception cref="System.IO.IOException">the stream is not readable, or is closed</exception>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(Stream dataStream, Stream publicKeyStream, String passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck) 
        {
            // This keeps old callers working by supplying the default file name label.
            EncryptStreamPBE(dataStream, StringTable.GetString(-543272248), publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }


        public void EncryptFilePBE(String dataFileName, String passphrase, String outputFileName, bool asciiArmor) 
        {
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, false);
        }

        /// <summary>
        /// Encrypt a file into another file with the use of password
        /// </summary>
        /// <param name="dataFile">The data we want to encrypt</param>
        /// <param name="passphrase">The password for the encryption</param>
        /// <param name="outputFile">The output file name</param>
        /// <param name="asciiArmor">If we want the ASCII output</param>
        public void EncryptFilePBE(FileInfo dataFile, String passphrase, FileInfo outputFile, bool asciiArmor) 
        {
            EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, false);
        }


        public void EncryptFilePBE(String dataFileName, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck) 
        {
            
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFilePBE(FileInfo dataFile, String passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            
            if (outputFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272702));
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272689));
            }

            //-prepare the data for encryption----
            FileInfo preparedDataFile = dataFile;
            ArchiveExtractor prepareData = null;
            // A folder is packed into one temporary archive first, because the encrypted message
            // holds exactly one literal data item.
            if ((dataFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                // The temporary archive is named after the output file inside the temp folder, so
                // two runs with the same output name share this path.
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + StringTable.GetString(-543272588));
                FileInfo archiveFolderFile = new FileInfo(path);
                prepareData = new ArchiveExtractor(archiveFolderFile.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));
                prepareData.AddDirectory(new FileEntry(dataFile), keepStructure);
                prepareData.Commit();
                preparedDataFile = archiveFolderFile;
            }
            //----prepare the data for encryption-

            try
            {
                using (Stream dataFStream = preparedDataFile.OpenRead())
                {
                    using (Stream outputFStream = outputFile.Create())
                    {
                        // The archive's own name, not the folder name, becomes the embedded file name
                        // label.
                        EncryptStreamPBE(dataFStream, preparedDataFile.Name, passphrase, outputFStream, asciiArmor, withIntegrityCheck);
                    }
                }
            }
            finally
            {
                if (prepareData != null)
                {
                    preparedDataFile.Delete();
                }
            }
            
        }

        public void EncryptFolderPBE(FileInfo folder, String passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
        }

        #endregion

        #region Public Key Encryption

        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile) 
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
        }

        public void EncryptFile(String dataFile, String publicKeyFile, String outputFile, bool asciiArmor) 
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
        }

        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor) 
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
        }

        public void EncryptFile(String dataFile, String publicKeyFile, String outputFile) 
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
        }

        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272607));
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272594));
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272613));
            }

            EncryptFiles(new FileInfo[] { dataFile }, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck); 
        }

        public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)             
        {
            // An empty list is rejected; a single file is encrypted as it is, and two or more are
            // packed into one archive.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException(StringTable.GetString(-543272640));
            }

            //-prepare the data for encryption----
            FileInfo preparedDataFile = dataFiles[0];
            FileInfo archiveFolderFile = null;

            bool sourceIsArchive = false;

            // For several files the temporary archive path is derived from the output file name,
            // as for folders.
            if (dataFiles.Length > 1)
            {
                sourceIsArchive = true;
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + StringTable.GetString(-543272588));
                archiveFolderFile = new FileInfo(path);
                ArchiveExtractor prepareData = new ArchiveExtractor(archiveFolderFile.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));

                foreach (FileInfo f in dataFiles)
                {
                    prepareData.AddFile(new FileEntry(f));
                }

                prepareData.Commit();

                preparedDataFile = archiveFolderFile;
            }

            // ContentType is changed for archives and restored in finally, so this call never
            // leaves the instance's setting altered even on failure.
            var currentType = ContentType;

            try
            {
                if(dataFiles.Length > 1)
                {
                    // An archive is binary data, so text mode must not be applied to it.
                    ContentType = ContentDataType.Binary;                
                }

                ExtractWithPublicKeyFiles(preparedDataFile, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, sourceIsArchive);
            }
            finally
            {
                ContentType = currentType;
                if (archiveFolderFile != null)
                {
                    // The temporary archive is removed whether encryption succeeded or failed.
                    archiveFolderFile.Delete();                    
                }
            }
        }

        /// <summary>
        /// This methods allows quick encryption of various files with multiple recipients
        /// (recipients are referenced by their public key files)
        /// </summary>
        /// <param name="dataFiles">An string array of path to files we need to encrypt</param>
        /// <param name="publicKeyFiles">An string array of path to the public key files</param>
        /// <param name="outputFileName">The path to the output file</param>
        /// <param name="asciiArmor">if we want to make Base64 from the output</param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        public void EncryptFiles(String[] dataFiles, String[] publicKeyFiles, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // File names are turned into FileInfo objects only; the files are opened later.
            IList pubKeysStreams = new ArrayList();

            foreach (String keyFileName in publicKeyFiles)
            {
                FileInfo keyFile = new FileInfo(keyFileName);
                pubKeysStreams.Add(keyFile);
            }

            FileInfo[] argPublicKeys = (FileInfo[])PgpHelper.ToGenericArray<FileInfo>(pubKeysStreams);

            IList argDataFiles = new ArrayList();
            foreach (String FileName in dataFiles)
            {
                argDataFiles.Add(new FileInfo(FileName));
            }

            FileInfo[] preparetDataFiles = (FileInfo[])PgpHelper.ToGenericArray<FileInfo>(argDataFiles);

            EncryptFiles(preparetDataFiles, argPublicKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
            
        }

        /// <summary>
        /// This methods allows quick encryption of various files with multiple recipients
        /// (recipients are referenced by the User Id they have added onto their public keys)
        /// </summary>
        /// <param name="dataFiles">An string array of path to files we need to encrypt</param>
        /// <param name="keyStore">AN instance of our key store.</param>
        /// <param name="recipientUserIds">A string array of the User Id of the recipients</param>
        /// <param name="outputFileName">The path to the file to write the output to</param>
        /// <param name="asciiArmor">if we want to make Base64 from the output</param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        public void EncryptFiles(String[] dataFiles, KeyStore keyStore, String[] recipientUserIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException(StringTable.GetString(-543272640));
            }

            // Keys are looked up before any archive is built, so an unknown user id fails without
            // creating a temporary file.
            PgpPublicKey[] recipientsPublicKeys = GetPublicKeysForNames(keyStore, recipientUserIds);
            IList argDataFiles = new ArrayList();
            foreach (String FileName in dataFiles)
            {
                argDataFiles.Add(new FileInfo(FileName));
            }

            FileInfo[] preparetDataFiles = (FileInfo[])PgpHelper.ToGenericArray<FileInfo>(argDataFiles);
            
            //-prepare the data for encryption----
            FileInfo preparedDataFile = preparetDataFiles[0];
            FileInfo archiveFolderFile = null;
                           
            bool sourceIsArchive = false;

            if (dataFiles.Length > 1)
            {
                sourceIsArchive = true;
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + StringTable.GetString(-543272588));
                archiveFolderFile = new FileInfo(path);
                ArchiveExtractor prepareData = new ArchiveExtractor(archiveFolderFile.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));

                foreach (FileInfo f in preparetDataFiles)
                {
                    prepareData.AddFile(new FileEntry(f));
                }

                prepareData.Commit();

                preparedDataFile = archiveFolderFile;
            }
            //----prepare the data for encryption-

            var currentType = ContentType;
            try
            {
                if (dataFiles.Length > 1)
                {
                    ContentType = ContentDataType.Binary;
                }

                FileInfo output = new FileInfo(outputFileName);
                EncryptFileForKeys(preparedDataFile, recipientsPublicKeys, output, asciiArmor, withIntegrityCheck, sourceIsArchive);
            }
            finally
            {
                ContentType = currentType;
                if (archiveFolderFile != null)
                {
                    archiveFolderFile.Delete();                    
                }
            }
        }

        /// <summary>
        /// This methods allows quick encryption of various files with multiple recipients
        /// (recipients are referenced by the KeyId of the recipient key)
        /// </summary>
        /// <param name="dataFiles">An string array of path to files we need to encrypt</param>
        /// <param name="keyStore">AN instance of our key store.</param>
        /// <param name="recipientKeyIds">An array of the KeyIds of the recipients</param>
        /// <param name="outputFileName">The path to the file to write the output to</param>
        /// <param name="asciiArmor">if we want to make Base64 from the output</param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        public void EncryptFiles(String[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException(StringTable.GetString(-543272640));
            }

            IList argDataFiles = new ArrayList();

            // Keys are resolved first, so a missing key id fails before the temporary archive
            // exists.
            PgpPublicKey[] recipientsPublicKeys = GetPublicKeysForIds(keyStore, recipientKeyIds);
            foreach (String FileName in dataFiles)
            {
                argDataFiles.Add(new FileInfo(FileName));
            }          

            FileInfo[] preparetDataFiles = (FileInfo[])PgpHelper.ToGenericArray<FileInfo>(argDataFiles);

            //-prepare the data for encryption----
            FileInfo preparedDataFile = preparetDataFiles[0];
            FileInfo archiveFolderFile = null;
             
            bool sourceIsArchive = false;

            if (dataFiles.Length > 1)
            {
                sourceIsArchive = true;
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + StringTable.GetString(-543272588));
                archiveFolderFile = new FileInfo(path);
                ArchiveExtractor prepareData = new ArchiveExtractor(archiveFolderFile.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));

                foreach (FileInfo f in preparetDataFiles)
                {
                    prepareData.AddFile(new FileEntry(f));
                }

                prepareData.Commit();

                preparedDataFile = archiveFolderFile;
            }
            //----prepare the data for encryption-
            var currentType = ContentType;
            try
            {
                if (dataFiles.Length > 1)
                {
                    ContentType = ContentDataType.Binary;
                }

                FileInfo output = new FileInfo(outputFileName);
                EncryptFileForKeys(preparedDataFile, recipientsPublicKeys, output, asciiArmor, withIntegrityCheck, sourceIsArchive);
            }
            finally
            {
                ContentType = currentType;
                if (archiveFolderFile != null)
                {
                    archiveFolderFile.Delete();                    
                }
            }
        }

        /// <summary>       
        /// Encrypt a file
        /// </summary>
        public void EncryptFile(String dataFileName, String publicKeyFile, String outputFileName, bool asciiArmor, bool withIntegrityCheck) 
        {
            // The key file stays open only for the duration of this one encryption.
            using (Stream keyStream = PgpHelper.OpenFileStream(publicKeyFile, StringTable.GetString(-543270660)))
            {
                EncryptFile(dataFileName, keyStream, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        public void EncryptFolder(String folderName, String publicKeyFileName, String outputFileName, bool asciiArmor) 
        {
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, false);
        }

        public void EncryptFolder(String folderName, String publicKeyFileName, String outputFileName, bool asciiArmor, bool withIntegrityCheck) 
        {
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a folder using a public key and writes the output to a file
        /// </summary>
        /// <param name="folder">the folder we want to encrypt</param>
        /// <param name="publicKeyFile"> the public key file to be used for encryption</param>
        /// <param name="outputFile">the output file name</param>
        /// <param name="asciiArmor">If we want to ouput the data as pure text as specified in RFC 2440</param>
        /// <exception cref="System.IO.IOException">the output stream is not writable, or is closed</exception>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor) 
        {
            EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, false);
        }

        /// <summary>
        /// Encrypts a folder using a public key and writes the output to a file
        /// </summary>
        /// <param name="folder">the folder we want to encrypt</param>
        /// <param name="publicKeyFile"> the public key file to be used for encryption</param>
        /// <param name="outputFile">the output file name</param>
        /// <param name="asciiArmor">If we want to ouput the data as pure text as specified in RFC 2440</param>
        /// <param name="withIntegrityCheck">Integrity check should be used while encrypting</param>
        /// <exception cref="System.IO.IOException">the output stream is not writable, or is closed</exception>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            if (folder == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272808));
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272827));
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272718));
            }

            //-prepare the data for encryption - archive the folder
            FileInfo preparedData = folder;
            ArchiveExtractor prepareData = null;
            bool sourceIsArchive = false;
            // Only a directory is archived; a plain file passed here is encrypted as it stands.
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                sourceIsArchive = true;
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + StringTable.GetString(-543272588));
                FileInfo archiveFolderFile = new FileInfo(path);
                prepareData = new ArchiveExtractor(archiveFolderFile.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));
                prepareData.AddDirectory(new FileEntry(folder), keepStructure);
                prepareData.Commit();
                preparedData = archiveFolderFile;
            }
            //-prepare the data for encryption - archive the folder

            var currentType = ContentType;

            try
            {
                // Binary is forced even when a plain file is passed, and restored in finally.
                ContentType = ContentDataType.Binary;

                ExtractWithPublicKeyFiles(preparedData, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, sourceIsArchive);
            }
            finally
            {
                ContentType = currentType;
                // Only the temporary archive is deleted; a plain input file is never removed.
                if (sourceIsArchive)
                {
                    preparedData.Delete();
                }
            }
        }
        
        /// <summary>
        /// Encrypts a folder with a public key
        /// </summary>
        /// <param name="folder">the folder to be encrypted</param>
        /// <param name="keyStore">the key store to take the public key from</param>
        /// <param name="userOrKeyHexId">the user Id or the Hex id of the recipient public key</param>
        /// <param name="outputFile">the result of the encryption</param>
        /// <param name="asciiArmor">if we want to make Base64 from the output</param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        public void EncryptFolder(FileInfo folder, KeyStore keyStore, String userOrKeyHexId, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            if (folder == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272705));
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272732));
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272751));
            }

            bool sourceIsArchive = false;

            FileInfo preparedData = folder;
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                sourceIsArchive = true;
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + StringTable.GetString(-543272588));
                preparedData = new FileInfo(path);
                ArchiveExtractor prepareData = new ArchiveExtractor(preparedData.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));
                prepareData.AddDirectory(new FileEntry(folder), keepStructure);
                prepareData.Commit();              
            }

            var currentType = ContentType;

            try
            {
                ContentType = ContentDataType.Binary;

                //Obtain the publickKey and encrypt the file
                PgpPublicKey[] publicKeys = GetPublicKeysForName(keyStore, userOrKeyHexId);
                EncryptFileForKeys(preparedData, publicKeys, outputFile, asciiArmor, withIntegrityCheck, sourceIsArchive);
            }
            finally
            {
                ContentType = currentType;
                if (sourceIsArchive)
                {
                    preparedData.Delete();
                }
            }

            
        }
        
        /// <summary>
        /// Encrypt a floder with a public key
        /// </summary>
        /// <param name="folder">the folder to be encrypted</param>
        /// <param name="keyStore">the key store to take the public key from</param>
        /// <param name="keyId">the KeyId of the recipient public key</param>
        /// <param name="outputFile">the file to write the result of the encryption to</param>
        /// <param name="asciiArmor">if we want to make Base64 from the output</param>
        /// <param name="withIntegrityCheck">use integrity check</param>
        public void EncryptFolder(FileInfo folder, KeyStore keyStore, long keyId, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            if (folder == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272738));
            }

            if (keyStore == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272757));
            }

            if (outputFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272912));
            }

            bool sourceIsArchive = false;

            FileInfo preparedData = folder;
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                sourceIsArchive = true;
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + StringTable.GetString(-543272588));
                preparedData = new FileInfo(path);
                ArchiveExtractor prepareData = new ArchiveExtractor(preparedData.Create());
                prepareData.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromMessageSource));
                prepareData.AddDirectory(new FileEntry(folder), keepStructure);
                prepareData.Commit();
            }

            var currentType = ContentType;

            try
            {
                ContentType = ContentDataType.Binary;

                //Obtain the public key and encrypt the file
                PgpPublicKey[] p = GetPublicKeysForId(keyStore, keyId);
                EncryptFileForKeys(preparedData, p, outputFile, asciiArmor, withIntegrityCheck, sourceIsArchive);
            }
            finally
            {
                ContentType = currentType;
                if (sourceIsArchive)
                {
                    preparedData.Delete();
                }
            }

        }

        public void EncryptFolder(String folder, KeyStore keyStore, String userOrKeyHexId, String outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folder), keyStore, userOrKeyHexId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFolder(String folder, KeyStore keyStore, long keyId, String outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            EncryptFolder(new FileInfo(folder), keyStore, keyId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFile(String dataFileName, String[] publicKeyFiles, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList keysStreams = new ArrayList();

            foreach (String keyFileName in publicKeyFiles)
            {
                FileInfo keyFile = new FileInfo(keyFileName);
                keysStreams.Add(keyFile);
            }

            FileInfo[] argKeys = (FileInfo[])PgpHelper.ToGenericArray<FileInfo>(keysStreams);

            EncryptFiles(new FileInfo[] { new FileInfo(dataFileName) }, argKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }
        
        /// <summary>
        /// Encrypt a file using multiple recipients
        /// </summary>
        /// <param name="dataFileName">File name of the file we want to encrypt</param>
        /// <param name="publicKeysStreams">All public keys owned by the recipients</param>
        /// <param name="outputFileName">The encrypted output file name</param>
        /// <param name="asciiArmor">If we want to encode the output stream BASE64</param>
        /// <param name="withIntegrityCheck">Use integrity check</param>
        public void EncryptFile(String dataFileName, Stream[] publicKeysStreams, String outputFileName, bool asciiArmor, bool withIntegrityCheck)            
        {
            IList argKeys = new ArrayList();

            foreach (Stream keyStream in publicKeysStreams)
            {
                PgpPublicKey pubKey = ReadEncryptionPublicKey(keyStream);
                argKeys.Add(pubKey);
            }

            PgpPublicKey[] profuksKeyArray = (PgpPublicKey[])PgpHelper.ToGenericArray<PgpPublicKey>(argKeys);

            // The directory check happens inside the helper, so a folder path here is archived
            // too.
            ExtractDirectoryIfNeeded(new FileInfo(dataFileName), profuksKeyArray, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFile(String dataFileName, Stream publicKeyStream, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            PgpPublicKey pubKey = ReadEncryptionPublicKey(publicKeyStream);

            FileInfo fil = new FileInfo(dataFileName);
            ExtractDirectoryIfNeeded(fil, new PgpPublicKey[] { pubKey }, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFile(String dataFileName, KeyStore keyStore, String userId, String outputFileName, bool asciiArmor,
            bool withIntegrityCheck) 
        {
            ThrowIfNull(dataFileName, StringTable.GetString(-543272229));
            ThrowIfNull(keyStore, StringTable.GetString(-543271274));
            ThrowIfNull(outputFileName, StringTable.GetString(-543271155));

            PgpPublicKey[] publicKeyArray = GetPublicKeysForName(keyStore, userId);

            ExtractDirectoryIfNeeded(new FileInfo(dataFileName), publicKeyArray, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFile(String dataFileName, KeyStore keyStore, String[] encryptionKeysUserIds, String outputFileName, bool asciiArmor,
            bool withIntegrityCheck) 
        {
            ThrowIfNull(dataFileName, StringTable.GetString(-543272229));
            ThrowIfNull(keyStore, StringTable.GetString(-543271274));
            ThrowIfNull(outputFileName, StringTable.GetString(-543271155));

            PgpPublicKey[] publicKeys = GetPublicKeysForNames(keyStore, encryptionKeysUserIds);

            ExtractDirectoryIfNeeded(new FileInfo(dataFileName), publicKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }
        
        public void EncryptFile(String dataFileName, KeyStore keyStore, long keyId, String outputFileName, bool asciiArmor, bool withIntegrityCheck) 
        {
            ThrowIfNull(dataFileName, StringTable.GetString(-543272229));
            ThrowIfNull(keyStore, StringTable.GetString(-543271274));
            ThrowIfNull(outputFileName, StringTable.GetString(-543271155));

            PgpPublicKey[] publicKeyArray = GetPublicKeysForId(keyStore, keyId);

            ExtractDirectoryIfNeeded(new FileInfo(dataFileName), publicKeyArray, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }
        
        /// <summary>
        /// Encrypt a string using public key
        /// </summary>
        /// <param name="stringToEncrypt">string text to encrypt</param>
        /// <param name="publicKeyFile">the public key file to use for encryption</param>
        /// <returns>a ascii encrypted block as defined in RFC 2440</returns>
        public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile) 
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272899));
            }

            using (Stream fileStream = publicKeyFile.OpenRead())
            {
                PgpPublicKey pubKey = ReadEncryptionPublicKey(fileStream);
                // String encryption always returns armored text, so the result can be handled as a
                // string.
                return ArmorEncryptForKeys(stringToEncrypt, new PgpPublicKey[] { pubKey });
            }
        }

        public string EncryptString(string stringToEncrypt, FileInfo[] publicKeyFiles)
        {
            int i = 0;
            IList pubKeys = new ArrayList();           
            foreach (FileInfo f in publicKeyFiles)
            {                
                if (f == null)
                {
                    // The message names the position of the null entry, counted from zero, before
                    // the counter moves on.
                    throw new ArgumentNullException(StringTable.GetString(-543272918) + i + StringTable.GetString(-543272932));
                }

                i++;
                // Each key file is closed as soon as its key is read, so no handle stays open
                // while encrypting.
                using (Stream keyStream = f.OpenRead())
                {
                    PgpPublicKey pubKey = ReadEncryptionPublicKey(keyStream);
                    pubKeys.Add(pubKey);
                }
            }

            PgpPublicKey[] profuksKeyArray = (PgpPublicKey[])PgpHelper.ToGenericArray<PgpPublicKey>(pubKeys);

            return ArmorEncryptForKeys(stringToEncrypt, profuksKeyArray);
        }

        /// <summary>
        /// Encrypt a string using a public key
        /// </summary>
        /// <param name="stringToEncrypt">string text to encrypt</param>
        /// <param name="publicKeyStream"> you need to pass a stream to the public key to use for encryption</param>
        /// <returns>a ascii encrypted block as defined in RFC 2440</returns>
        public string EncryptString(string stringToEncrypt, Stream publicKeyStream) 
        {
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException(StringTable.GetString(-543272956));
            }

            PgpPublicKey pubKey = ReadEncryptionPublicKey(publicKeyStream);
            return ArmorEncryptForKeys(stringToEncrypt, new PgpPublicKey[] { pubKey });           
        }

        /// <summary>
        /// Encrypt a string using a public key
        /// </summary>
        /// <param name="stringToEncrypt">text to encrypt</param>
        /// <param name="publicKey"> you need to pass the path to the public key to use for encryption</param>
        /// <returns>a ascii encrypted block as defined in RFC 2440</returns>
        public string EncryptString(string stringToEncrypt, string publicKey) 
        {
            using (Stream fout = PgpHelper.OpenFileStream(publicKey, StringTable.GetString(-543271919)))
            {
                PgpPublicKey pubKey = ReadEncryptionPublicKey(fout);
                return ArmorEncryptForKeys(stringToEncrypt, new PgpPublicKey[] { pubKey });
            }
        }

        #endregion       
    }
}
