using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Date;
using System;
using System.IO;
using System.Text;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Get or set the type of content embedded in the encrypted file
        /// </summary>
        /// <note>
        /// This does not affect the way the data is encrypted. The property value is used only internally to construct correct OpenPGP message.
        /// When encrypting play only with Binary/Text. Those are the one that specify the file name.
        /// To encrypt the file name use the EncryptAndSignAndEncryptStream methods. This way you don't have to add anything more to the message.
        /// </note>
        public ContentDataType ContentType { get; set; } = ContentDataType.Binary;

        /// <summary>
        /// Encrypts data file.
        /// <p>The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. </p>
        /// <note>
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// </note>
        /// </summary>
        /// <param name="dataFile">File to be encrypted.</param>
        /// <param name="internalFileNameLabel">The name attribute written to the internal literal label. This name is not verified and/or set when the file is decrypted.
        /// It is reccomended name for the decrypted file, but upon decryption this might be a different name.</param>
        /// <param name="privateKeyStream">Stream with our private ring file used to create signature.</param>
        /// <param name="privateKeyPassword">Password of the secret key.</param>
        /// <param name="publicKeyStream">Stream with public ring file with the public key with which the <code>dataFile</code> will be encrypted.</param>
        /// <param name="outputStream">Stream, which will be written the encrypted signed data.</param>
        /// <param name="armor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// <param name="withIntegrityCheck">Specify whenever to apply integrity packet in the encryption result.</param>
        /// <exception cref="ArgumentNullException">One of the paramers is <code>null</code>.</exception>
        /// <exception cref="FileNotFoundException">The file <code>dataFile</code> doesn't exist.</exception>
        /// <exception cref="IOException">IO exception occur.</exception>
        /// <exception cref="PGPKeyValidationException">This is not a signing key.</exception>
        /// <exception cref="ArgumentException">This is not encryption key.</exception>
        /// <exception cref="IncorrectPasswordException">Password for the signing key is incorrect.</exception>
        /// <exception cref="PGPException">PGP Exception related to the BouncyCastle library.</exception>
        /// <exception cref="PGPKeyValidationException">The key is invalid by some means.</exception>
        public void SignAndEncryptFile(String dataFile, string internalFileNameLabel, Stream privateKeyStream, String privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool armor, bool withIntegrityCheck)
        {
            // Null or empty key streams and data path are rejected before the data file is opened,
            // so a bad argument never leaves a file handle open.
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(dataFile, "dataFile");
            // The data file is held open only for the signing call, and the using block closes it
            // even when signing throws.
            using (Stream dataFin = File.OpenRead(dataFile))
            {
                Debug("Signing file {0}", dataFile);
                // The single public key stream is wrapped in a one-element array so the
                // multi-recipient routine serves both overloads. The empty string passed as the
                // extra password selects key-only encryption here. The time stamp written into the
                // message is the file's last access time.
                InternalSignAndEncryptStream(dataFin, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new Stream[] { publicKeyStream },
                                        outputStream, File.GetLastAccessTime(dataFile), armor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts for every public key stream in the array, so any one of those recipients can
        /// decrypt. The caller owns the key streams and the output stream; this method closes only
        /// the data file it opens.
        /// </summary>
        public void SignAndEncryptFile(String dataFile, string internalFileNameLabel, Stream privateKeyStream, String privateKeyPassword, Stream[] publicKeysStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeysStreams, "publicKeysStreams");
            CheckEmptyParam(dataFile, "dataFile");
            // The FileInfo supplies both the stream to read and the time stamp, so both refer to
            // the same path.
            FileInfo dataFIle = new FileInfo(dataFile);
            using (Stream dataFin = dataFIle.OpenRead())
            {
                InternalSignAndEncryptStream(dataFin, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, publicKeysStreams,
                                        outputStream, dataFIle.LastAccessTime, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Single-recipient variant that goes through the V3 signing routine. No integrity-check
        /// flag is taken, and no null checks run before the data file is opened.
        /// </summary>
        public void SignAndEncryptFileV3(String dataFile, string embeddedFileName, Stream privateKeyStream, String privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            // A missing data file surfaces as FileNotFoundException from OpenRead, before any key
            // stream is read.
            FileInfo dataFileInfo = new FileInfo(dataFile);
            using (Stream dataFin = dataFileInfo.OpenRead())
            {
                InternalSignAndEncryptStreamV3(dataFin, embeddedFileName, privateKeyStream, privateKeyPassword, String.Empty, publicKeyStream,
                                        outputStream, dataFileInfo.LastAccessTime, asciiArmor);
            }
        }

        /// <summary>
        /// 
        /// WITH INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// 
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeyUserId">User Id of the public key with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="armor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// <param name="withIntegrityCheck">Specify whenever to apply integrity packet in the encryption result.</param>
        /// 
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId, String outputFileName, bool armor, bool withIntegrityCheck)
        {
            // The key store is checked before the output file is created, so a null store never
            // leaves an empty output file behind.
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outFile = new FileInfo(outputFileName);
            // Both keys are resolved before the output file is created. A user id with no matching
            // key fails here, with nothing yet on disk.
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            // Set only in the catch block, so the finally block deletes the output only when the
            // run failed. A successful run keeps the file.
            bool deleteFileOnError = false;
            try
            {
                // Create truncates an existing file of the same name. Once this line runs, any
                // earlier content is gone even if the run later fails.
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file {0}", inputFileName);
                        // The plain file name, without its directory, is what gets written into
                        // the message as the recommended name for the decrypted file.
                        InternalSignAndEncryptStream(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, deleteFileOnError);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marked before rethrowing, so the finally block, which runs after the using
                // blocks have closed the output stream, can delete the file.
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                // Deletion happens here rather than in the catch block because the output stream
                // is closed only after the using block unwinds.
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// 
        /// WITHOUT INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// 
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeyUserId">User Id of the public key with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="asciiArmor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// 
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId, String outputFileName, bool asciiArmor)
        {

            // Same flow as the integrity-check overload, except that integrity protection is
            // always off.
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file {0}", inputFileName);
                        // Passing false disables the integrity packet regardless of any setting on
                        // the instance.
                        InternalSignAndEncryptStream(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, deleteFileOnError);

                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
            
        }

        /// <summary>
        /// 
        /// WITH INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// 
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeysUserIds">User Ids of the public keys with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="asciiArmor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// <param name="withIntegrityCheck">Specify whenever to apply integrity packet in the encryption result.</param>
        /// 
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String[] encryptionKeysUserIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This overload does not check the key store for null before using it, so a null store
            // fails inside the key lookup, before the output file exists.
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyUserId);
            // Every user id in the array must resolve to an encryption key, and all resolved keys
            // become recipients of one message.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        InternalSignAndEncryptStream(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, deleteFileOnError);
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// 
        /// WITHOUT INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// 
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeyId">Id of the public key with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="asciiArmor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// 
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId, String outputFileName, bool asciiArmor)
        {
            // Keys are looked up by numeric key id instead of user id; the rest of the flow
            // matches the user-id overloads.
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyId);
            // The lookup runs before the output file is created, so an unknown id leaves no
            // partial output.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file {0}", inputFileName);
                        InternalSignAndEncryptStream(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, deleteFileOnError);

                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// 
        /// WITH INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// 
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeyId">Id of the public key with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="armor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// <param name="withIntegrityCheck">Specify whenever to apply integrity packet in the encryption result.</param>
        /// 
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId, String outputFileName, bool armor, bool withIntegrityCheck)
        {
            // Same as the preceding key-id overload, but it takes the armor and integrity flags
            // from the caller.
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyId);
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file {0}", inputFileName);
                        InternalSignAndEncryptStream(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, deleteFileOnError);
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// Multi-recipient key-id variant. Every id in the array must resolve, or the call fails
        /// before any file is written.
        /// </summary>
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long[] encryptionKeysIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyId);
            // Resolved keys keep the order of the ids; each becomes a recipient of the same
            // session key.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file {0}", inputFileName);
                        InternalSignAndEncryptStream(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, deleteFileOnError);
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// 
        /// WITHOUT INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// 
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeyUserId">User Id of the public key with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="asciiArmor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// 
        public void SignAndEncryptFileV3(String inputFileName, KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId, String outputFileName, bool asciiArmor)
        {
            // V3 variant that resolves both keys from the store and writes with the V3 signing
            // routine. It has no integrity option.
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyUserId);
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        // The plain input file name is embedded as the recommended name, as in the
                        // non-V3 overloads.
                        InternalSignAndEncryptStreamV3(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// 
        /// WITHOUT INTEGRITY Check
        /// 
        /// Encrypts data file.
        /// The data stream of the source data is written in compressed and encrypted format to the <code>outputStream</code>. 
        /// 
        /// Takes the <code>lastModified</code> attribute from the source data stream and the name attribute to 
        /// be written to the output stream. This parameters are sent to the receiving side and can be used in the internal
        /// signature (This should NOT be confused with the classic digital signatures). 
        /// The file name attribute is not the file name as file system object, it is the RECOMMENDED name for the file produced 
        /// after decryption. Use <code>EncryptAndSignStream</code> if you have to set different file name.
        /// </summary>
        /// <param name="inputFileName">File to be encrypted.</param>
        /// <param name="keyStore">Store with OpenPGP-compatible keys, used to resolve the Signing and Encryption keys</param>
        /// <param name="encryptionKeyId">Id of the public key with which the <code>inputFileName</code> will be encrypted.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="asciiArmor">Specify whenever to apply ASCII armor to the output stream.</param>
        /// 
        public void SignAndEncryptFileV3(String inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId, String outputFileName, bool asciiArmor)
        {
            // Key-id form of the V3 key-store variant; the failure handling is the same.
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outFile = new FileInfo(outputFileName);
            Stream privateRingStream = createPrivateRingStream(keyStore, signingKeyId);
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            bool deleteFileOnError = false;
            try
            {
                using (Stream outputStream = outFile.Create())
                {
                    using (Stream dataFin = File.OpenRead(inputFileName))
                    {
                        InternalSignAndEncryptStreamV3(dataFin, new FileInfo(inputFileName).Name, privateRingStream, signingKeyPassword, String.Empty, encryptionKeys,
                                                outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// Signs and encrypts one or more files into a single output. Two or more inputs are first
        /// bundled into a tar archive, and that archive is what gets encrypted.
        /// </summary>
        public void SignAndEncryptFiles(String[] inputFileNames, String privateKeyFileName, String password, String[] publicKeyFileNames, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // An empty input array is rejected here. Without this check, reading the first element
            // below would throw IndexOutOfRangeException.
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(publicKeyFileNames, "publicKeyFileNames");
            FileInfo privateKeyFileInfo = new FileInfo(privateKeyFileName);
            // One stream per public key file, opened up front. They are closed in the finally
            // block through the library helper, whether or not the run succeeds.
            Stream[] publicRingStreams = new Stream[publicKeyFileNames.Length];
            for (int i = 0; i < publicKeyFileNames.Length; i++)
            {
                publicRingStreams[i] = File.OpenRead(publicKeyFileNames[i]);
            }

            FileInfo outFile = new FileInfo(outputFileName);
            // Records whether the signed payload is a temporary archive. This drives the
            // content-type switch and the cleanup below.
            bool tarFile = false;

            // With a single input, that file is signed directly and no archive is built.
            FileInfo fileToSign = new FileInfo(inputFileNames[0]);
            FileInfo tempFile = null;

            // do we have more than 1 file?
            if (inputFileNames.Length > 1)
            {
                tarFile = true;
                // The temporary archive is named after the output file. For example, an output of
                // "out.pgp" gives "out.tar" in the system temp folder.
                tempFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outFile.Name) + ".tar"));

                // Each input becomes one entry, in the order given. The writer must be closed
                // before the archive is reopened for reading below.
                CalvoRia.Tar.TarWriter tarWriter = new CalvoRia.Tar.TarWriter(tempFile.Create());
                tarWriter.LogMessageEvent += new EventHandler<Tar.TarEventArgs>(Tar_Log_Event);
                foreach (String fileName in inputFileNames)
                {
                    tarWriter.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(fileName)));
                }

                // Closing flushes the archive's final blocks; reading it before this would give a
                // truncated archive.
                tarWriter.close();

                // From here on, the archive stands in for the input list, and its name becomes the
                // recommended file name.
                fileToSign = tempFile;
            }

            bool deleteFileOnError = false;
            // ContentType is an instance property, so it is saved here and restored in the finally
            // block, leaving the caller's setting unchanged after the call.
            ContentDataType prevContentType = ContentType;
            try
            {
                /*
                 * if we have more than 1 file then
                 * - set the output type to Binary, so that 
                 * we can use the standard file name and last modified date
                 */
                if (tarFile) ContentType = ContentDataType.Binary;

                // The payload is opened first and the output file last, so a missing input or key
                // file fails before the output file is created or truncated.
                using (Stream dataFin = fileToSign.OpenRead())
                {
                    using (Stream privateKeyIn = privateKeyFileInfo.OpenRead())
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // The time stamp is the current UTC time rather than any single input
                            // file's time, because an archive has no one source file.
                            InternalSignAndEncryptStream(dataFin, new FileInfo(fileToSign.FullName).Name, privateKeyIn, password, String.Empty, publicRingStreams,
                                                    outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, tarFile);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                // The content type is restored before any cleanup that could itself throw.
                ContentType = prevContentType;
                // remove temp file if any
                if (tempFile != null) tempFile.Delete();
                // The temp archive has already been removed above; only a failed run also removes
                // the output file.
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);

                // Public key streams are closed on every path. They were opened outside the try
                // block, so an open failure there leaves the earlier ones to this block only if
                // the try was reached.
                foreach (Stream publicRingfile in publicRingStreams) CalvoRia.BC.BaseLib.CloseAsciiStream(publicRingfile);
            }
        }

        /// <summary>
        /// Key-store version of the multi-file method. The signing key is exported to a stream and
        /// the recipients are resolved before anything is written.
        /// </summary>
        public void SignAndEncryptFiles(String[] inputFileNames, KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, String[] encryptionPublicKeysUserIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(keyStore, "keyStore");
            Stream privateRingStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            // Every user id must resolve to an encryption key before the archive or the output
            // file is created.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

            bool deleteFileOnError = false;
            FileInfo outFile = new FileInfo(outputFileName);

            bool tarFile = false;

            FileInfo fileToSign = new FileInfo(inputFileNames[0]);
            FileInfo tempFile = null;

            // do we have more than 1 file?
            if (inputFileNames.Length > 1)
            {
                tarFile = true;
                // Same naming rule as the file-based version: the output's base name plus ".tar"
                // in the temp folder.
                tempFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outFile.Name) + ".tar"));

                CalvoRia.Tar.TarWriter tarWriter = new CalvoRia.Tar.TarWriter(tempFile.Create());
                tarWriter.LogMessageEvent += new EventHandler<Tar.TarEventArgs>(Tar_Log_Event);
                foreach (String fileName in inputFileNames)
                {
                    tarWriter.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(fileName)));
                }

                tarWriter.close();

                fileToSign = tempFile;
            }

            // Saved so that the Binary override used for archives never outlives this call.
            ContentDataType prevContentType = ContentType;
            try
            {
                /*
                 * if we have more than 1 file then
                 * - set the output type to Binary, so that 
                 * we can use the standard file name and last modified date
                 */
                if (tarFile) ContentType = ContentDataType.Binary;

                using (Stream dataFin = fileToSign.OpenRead())
                {
                    // The ring stream created from the key store is owned by this method and is
                    // disposed once signing finishes.
                    using (privateRingStream)
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // The archive name or the single file's name is embedded as the
                            // recommended name, with the current UTC time.
                            InternalSignAndEncryptStream(dataFin, new FileInfo(fileToSign.FullName).Name, privateRingStream, signingPrivateKeyPassword, String.Empty, encryptionKeys,
                                                    outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, tarFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                // Runs on both success and failure, so a failed call also leaves ContentType as
                // the caller set it.
                ContentType = prevContentType;
                // remove temp file
                if (tempFile != null) tempFile.Delete();
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// Key-id version of the multi-file method; only the key lookup differs from the user-id
        /// version.
        /// </summary>
        public void SignAndEncryptFiles(String[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, String signingPrivateKeyPassword, long[] encryptionPublicKeysIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(keyStore, "keyStore");
            Stream privateRingStream = createPrivateRingStream(keyStore, signingPrivateKeyId);
            // All ids must resolve before any file is touched, so an unknown id leaves neither an
            // archive nor an output file.
            PgpPublicKey[] encryptionKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysIds);

            bool deleteFileOnError = false;
            FileInfo outFile = new FileInfo(outputFileName);

            bool tarFile = false;

            FileInfo fileToSign = new FileInfo(inputFileNames[0]);
            FileInfo tempFile = null;

            // do we have more than 1 file?
            if (inputFileNames.Length > 1)
            {
                tarFile = true;
                tempFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outFile.Name) + ".tar"));

                CalvoRia.Tar.TarWriter tarWriter = new CalvoRia.Tar.TarWriter(tempFile.Create());
                tarWriter.LogMessageEvent += new EventHandler<Tar.TarEventArgs>(Tar_Log_Event);
                foreach (String fileName in inputFileNames)
                {
                    tarWriter.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(fileName)));
                }

                tarWriter.close();

                fileToSign = tempFile;
            }

            ContentDataType prevContentType = ContentType;
            try
            {
                /*
                 * if we have more than 1 file then
                 * - set the output type to Binary, so that 
                 * we can use the standard file name and last modified date
                 */
                if (tarFile) ContentType = ContentDataType.Binary;

                using (Stream dataFin = fileToSign.OpenRead())
                {
                    // Disposes the exported signing key stream after use, as in the user-id
                    // version.
                    using (privateRingStream)
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            InternalSignAndEncryptStream(dataFin, new FileInfo(fileToSign.FullName).Name, privateRingStream, signingPrivateKeyPassword, String.Empty, encryptionKeys,
                                                    outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, tarFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                // The caller's content type is restored whether the run succeeded or failed.
                ContentType = prevContentType;
                // remove temp file
                if (tempFile != null) tempFile.Delete();
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// Encrypts data file. This method uses default value for <code>withIntegrityCheck</code>- false.
        /// Note that no password additional password is applied to encrypt the output stream - the password of the private key
        /// will be used to decrypt the output stream.
        /// </summary>
        /// <param name="inputFileName">File, which will be encrypted and signed.</param>
        /// <param name="privateKeyFile">Private ring file with the key used to create the signature.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">File with public key used to encrypt and sign the file.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <exception cref="ArgumentNullException">One paramer is null.</exception>
        public void SignAndEncryptFile(String inputFileName, String privateKeyFile, String password, String publicKeyFile, String outputFileName, bool asciiArmor)
        {
            // The whole body sits in the try block, so a failure while reading a key also deletes
            // the output path. If no file exists there, File.Delete does nothing.
            try
            {
                FileInfo inFile = new FileInfo(inputFileName);
                // The argument may be a key file path or the key text itself; the helper returns a
                // stream in either case.
                using (Stream privIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    using (Stream pubIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {

                            // Integrity protection is fixed off in this overload. The input file's
                            // plain name is embedded as the recommended name.
                            SignAndEncryptFile(inputFileName, inFile.Name, privIn, password, pubIn, outputStream, asciiArmor, false);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The output is deleted in the catch block, after the using blocks have closed it,
                // so the file is not locked when deleted.
                File.Delete(outputFileName);
                throw ex;
            }
        }

        /// <summary>
        /// Encrypts data file.
        /// Note that no password additional password is applied to encrypt the output stream - the password of the private key
        /// will be used to decrypt the output stream.
        /// </summary>
        /// <param name="inputFileName">File, which will be encrypted and signed.</param>
        /// <param name="privateKeyFile">Private ring file with the key used to create the signature.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">File with public key used to encrypt and sign the file.</param>
        /// <param name="outputFileName">File, which will be written the encrypted signed data.</param>
        /// <param name="asciiArmor">Specify whether to apply ASCII armor. The data written to the output stream
        /// will be in pgp compatible format. This however increases the stream size by about 30%.</param>
        /// <exception cref="ArgumentNullException">One paramer is null.</exception>
        public void SignAndEncryptFile(String inputFileName, String privateKeyFile, String password, String publicKeyFile, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Same as the preceding overload, but the integrity flag comes from the caller.
            try
            {
                FileInfo inFile = new FileInfo(inputFileName);
                using (Stream privIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    using (Stream pubIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {

                            // Delegates to the stream overload, which opens the data file itself
                            // and checks the key streams for null.
                            SignAndEncryptFile(inputFileName, inFile.Name, privIn, password, pubIn, outputStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFileName);
                throw ex;
            }
        }

        public void SignAndEncryptFileV3(String inputFileName, String privateKeyFile, String password, String publicKeyFile, String outputFileName, bool asciiArmor)
        {
            // Set only in the catch block, so output is removed on failure and kept on success.
            bool deleteFileOnError = false;
            FileInfo outFile = new FileInfo(outputFileName);
            try
            {
                // Accepts a key path or key text, as in the non-V3 string overloads.
                using (Stream privIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKey"))
                {
                    using (Stream pubIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputStream = outFile.Create())
                        {

                            // The full input path, not just the file name, is passed as the
                            // embedded name here, so the recommended name carries the directory.
                            SignAndEncryptFileV3(inputFileName, inputFileName, privIn, password, pubIn, outputStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// Encrypts for the public key and, when a non-empty extra password is given, also for that
        /// password, so the recipient can decrypt with either.
        /// </summary>
        public void SignAndEncryptFilePBE(String inputFileName, String privateKeyFile, String privateKeyPassword, String publicKeyFile, String additionalDecryptionPassword, String outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo inFile = new FileInfo(inputFileName);
            FileInfo outFile = new FileInfo(outputFileName);

            bool deleteFileOnError = false;
            bool outputCreated = false;
            try
            {
                // The data file is opened before the output is created, so a missing input never
                // truncates an existing output.
                using (Stream dataFin = inFile.OpenRead())
                {
                    using (Stream privateKeyIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream publicKeyIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                        {
                            using (Stream outputStream = outFile.Create())
                            {
                                outputCreated = true;
                                // The full input path is embedded as the recommended name, and the
                                // time stamp is the last write time, unlike the other file
                                // overloads, which use access time.
                                InternalSignAndEncryptStream(dataFin, inputFileName, privateKeyIn, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKeyIn },
                                                        outputStream, inFile.LastWriteTime, armor, withIntegrityCheck);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError && outputCreated)
                    File.Delete(outFile.FullName);
            }
        }

        /// <summary>
        /// FileInfo form of the single-recipient call. Null FileInfo arguments are rejected before
        /// any stream is opened.
        /// </summary>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, String password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            bool deleteFileOnError = false;
            try
            {
                using (Stream privIn = privateKeyFile.OpenRead())
                {
                    using (Stream pubIn = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {

                            // The full path is used to read the data, and only the plain name is
                            // embedded in the message.
                            SignAndEncryptFile(inputFile.FullName, inputFile.Name, privIn, password, pubIn, outputStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                // The output is deleted through the same FileInfo that created it, so the path
                // matches exactly.
                if (deleteFileOnError)
                    File.Delete(outputFile.FullName);
            }
        }

        /// <summary>
        /// Multi-recipient FileInfo form. A null key array is rejected, while an empty array
        /// reaches the signing routine, which decides how zero recipients are handled.
        /// </summary>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, String password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            if (publicKeyFiles == null) throw new ArgumentNullException("publicKeyFiles");
            bool deleteFileOnError = false;
            try
            {
                // All public key files are opened before the output is created, so a missing key
                // file fails before the output is truncated.
                Stream[] inputStreams = new Stream[publicKeyFiles.Length];
                for (int i = 0; i < publicKeyFiles.Length; i++)
                {
                    inputStreams[i] = publicKeyFiles[i].OpenRead();
                }

                using (Stream privIn = privateKeyFile.OpenRead())
                {
                    using (Stream outputStream = outputFile.Create())
                    {

                        // Each opened stream is passed in the same order as the FileInfo array.
                        SignAndEncryptFile(inputFile.FullName, inputFile.Name, privIn, password, inputStreams, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }

                // An empty using block disposes each key stream. This runs only after signing
                // succeeds.
                for (int i = 0; i < inputStreams.Length; i++)
                {
                    using (inputStreams[i]) { }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outputFile.FullName);
            }
        }

        /// <summary>
        /// FileInfo form of the V3 single-recipient call.
        /// </summary>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, String password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            bool deleteFileOnError = false;
            try
            {
                using (Stream privIn = privateKeyFile.OpenRead())
                {
                    using (Stream pubIn = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {

                            // The plain file name is embedded, unlike the string-path V3 overload,
                            // which embeds the full path.
                            SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, privIn, password, pubIn, outputStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outputFile.FullName);
            }
        }

        /// <summary>
        /// Multi-recipient V3 form. It calls the V3 routine directly with the opened streams
        /// instead of going through another overload.
        /// </summary>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, String password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFiles, "publicKeyFiles");
            CheckEmptyParam(outputFile, "outputFile");
            bool deleteFileOnError = false;
            try
            {
                // Key streams are opened first, in the order of the FileInfo array.
                Stream[] inputStreams = new Stream[publicKeyFiles.Length];
                for (int i = 0; i < publicKeyFiles.Length; i++)
                {
                    inputStreams[i] = publicKeyFiles[i].OpenRead();
                }

                using (Stream dataFin = inputFile.OpenRead())
                {
                    using (Stream privateKeyIn = privateKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // The time stamp is the input file's last access time, and no extra
                            // password is used.
                            InternalSignAndEncryptStreamV3(dataFin, inputFile.Name, privateKeyIn, password, String.Empty, inputStreams,
                                                    outputStream, inputFile.LastAccessTime, asciiArmor);
                        }
                    }
                }

                // Key streams are disposed only on the success path, after the output has been
                // closed.
                for (int i = 0; i < inputStreams.Length; i++)
                {
                    using (inputStreams[i]) { }
                }
            }
            catch (Exception ex)
            {
                deleteFileOnError = true;
                throw ex;
            }
            finally
            {
                if (deleteFileOnError)
                    File.Delete(outputFile.FullName);
            }
        }

        /// <summary>
        /// Encrypts and then sign the string using the specified keys. 
        /// This method uses default value for <code>withIntegrityCheck</code>- false.
        /// </summary>
        /// <param name="inputString">Text to be encrypted and signed.</param>
        /// <param name="privateKeyFile">Private ring file with the key used to create the signature.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">File with public key used to encrypt and sign the file.</param>
        /// <returns>The encrypted signed data. The 
        /// format is ASCII armored compatible with PGP software.</returns>
        /// <exception cref="ArgumentNullException">One paramer is null.</exception>
        /// <exception cref="CalvoRia.Pgp.IncorrectPasswordException">Incorrect password for the private key.</exception>
        /// <exception cref="PGPException">PGP Exception related to the BouncyCastle library.</exception>
        /// <exception cref="System.IO.IOException">IO error occured.</exception>
        public String SignAndEncryptString(String inputString, FileInfo privateKeyFile, String password, FileInfo publicKeyFile)
        {
            // Explicit null checks keep a missing key file from failing later with a less clear
            // exception.
            if (privateKeyFile == null) throw new ArgumentNullException("privateKeyFile");
            if (publicKeyFile == null) throw new ArgumentNullException("publicKeyFile");
            // Armor is always on, so the encrypted bytes are 7-bit text and can safely be returned
            // as a string.
            bool asciiArmor = true;       // to be used as pgp compatible ASCII armored text
            bool withIntegrityCheck = false;
            // The text is encoded as UTF-8; the recipient gets UTF-8 bytes inside the literal
            // data.
            MemoryStream dataIn = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            // The 1 MiB figure (1024 * 1024 = 1,048,576 bytes) is only an initial capacity.
            // MemoryStream grows past it for larger output.
            MemoryStream outputStream = new MemoryStream(1024 * 1024);
            using (Stream privateKeyIn = privateKeyFile.OpenRead())
            {
                using (Stream pubIn = publicKeyFile.OpenRead())
                {
                    // A fixed name, "text.txt", is embedded because a string has no file name, and
                    // local time is used as the time stamp.
                    InternalSignAndEncryptStream(dataIn, "text.txt", privateKeyIn, password, String.Empty, new Stream[] { pubIn },
                                            outputStream, DateTime.Now, asciiArmor, withIntegrityCheck);
                }
            }

            // ToArray copies the whole buffer. Because the output is armored, decoding it as UTF-8
            // gives the armored text unchanged.
            return CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
        }

        /// <summary>
        /// V3 form of the string method; it uses the same fixed embedded name and armor setting.
        /// </summary>
        public String SignAndEncryptStringV3(String inputString, FileInfo privateKeyFile, String password, FileInfo publicKeyFile)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            // Armor is forced on so the result can be returned as text.
            bool asciiArmor = true;       // to be used as pgp compatible ASCII armored text
            MemoryStream dataIn = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            MemoryStream outputStream = new MemoryStream(1024 * 1024);
            using (Stream privateKeyIn = privateKeyFile.OpenRead())
            {
                using (Stream pubIn = publicKeyFile.OpenRead())
                {
                    // No integrity flag is passed; the V3 routine is called with the single key
                    // stream wrapped in an array.
                    InternalSignAndEncryptStreamV3(dataIn, "text.txt", privateKeyIn, password, String.Empty, new Stream[] { pubIn },
                                            outputStream, DateTime.Now, asciiArmor);
                    // The result is read inside the using blocks, after the signing call has
                    // finished writing to the memory stream.
                    return CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                }
            }
        }
    }
}
