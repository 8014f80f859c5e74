using System;
using System.Text;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Public methods for File and String PGP (OpenPGP) Support.
    /// </summary>
    public partial class PGPLib
    {
        #region Sign and Encrypt

        #region Sign and Encrypt Files

        /// <summary>
        /// Sign and Encrypts a file content
        /// </summary>
        /// <param name="inputFileNames">
        /// Input file names</param>
        /// <param name="signingPrivateKey"></param>
        /// <param name="signingPrivateKeyPassword"></param> 
        /// <param name="encryptionPublicKeys"></param>
        /// <param name="outputFileName">
        /// Output ciphered file </param>
        /// <param name="armor">ASCII Armor</param>
        /// <param name="withIntegrityCheck"></param>
        public void SignAndEncryptFiles(String[] inputFileNames, KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, String[] encryptionPublicKeysUserIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Only the null or empty check happens here. Every name in the array must name an
            // existing file, because each one is opened later for the tar entry or the encryption
            // input.
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(keyStore, "keyStore");

            // The private ring stream is opened before any file is touched, so an unknown signing
            // user id fails before a temporary tar or the output file exists. After this point,
            // the stream is disposed only inside the using block below.
            Stream signingPrivateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] encryptionPublicKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

            FileInfo outputFile = new FileInfo(outputFileName);

            bool isTarred = false;
            // With one input file, that file is encrypted directly, and its own name goes into the
            // literal data packet.
            FileInfo fileForProcessing = new FileInfo(inputFileNames[0]);
            FileInfo tempTarFile = null;
            // we must create tar to preserve the filenames
            if (inputFileNames.Length > 1)
            {
                isTarred = true;
                // The temporary tar takes its name from the output file. For example, an output of
                // "report.pgp" gives "report.tar" in the temp folder. Two calls that run at the
                // same time with the same output name would share this tar path.
                string tempTarName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tempTarFile = new FileInfo(tempTarName);
                // The tar stream is handed to the writer, and close() below has to run before the
                // tar is reopened for reading. Otherwise the archive could be incomplete or still
                // locked.
                TarWriter tarWriter = new CalvoRia.Tar.TarWriter(tempTarFile.Create());
                try
                {
                    tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (string inputFileName in inputFileNames)
                    {
                        TarEntry tarEntry = new TarEntry(new FileInfo(inputFileName));
                        tarWriter.writeFileEntry(tarEntry);
                    }
                }
                catch
                {
                    tarWriter.close();
                    tempTarFile.Delete();
                    throw;
                }
                tarWriter.close();
                fileForProcessing = tempTarFile;
            }

            bool success = false;
            bool outputCreated = false;
            try
            {
                // ContentType is instance state and is changed for the tarred case. The saved
                // value is restored in the inner finally, so later calls on this object see the
                // caller's setting even when encryption throws.
                ContentDataType dataType = this.ContentType;
                try
                {
                    // A tar archive is binary data, so it must not be treated as text. The
                    // isTarred flag is also passed through so the receiving side can recognise the
                    // payload as an archive.
                    if (isTarred)
                    {
                        // to avoid writing the PGP marker data
                        this.ContentType = ContentDataType.Binary;
                    }

                    using (Stream inputFileStream = fileForProcessing.OpenRead())
                    {
                        // This using block disposes the key ring stream that was opened earlier,
                        // on both the success path and the failure path.
                        using (Stream privateKey = signingPrivateKeyStream)
                        {
                            // File.Create truncates any existing file with this name. A failure
                            // after this point therefore loses the old content, because the
                            // finally block deletes the file.
                            using (Stream outputFileStrem = File.Create(outputFileName))
                            {
                                outputCreated = true;
                                // The time written into the literal data is the current UTC time,
                                // not the file's own modification time.
                                InternalSignAndEncryptStream(inputFileStream, fileForProcessing.Name, signingPrivateKeyStream, signingPrivateKeyPassword, String.Empty, encryptionPublicKeys, outputFileStrem, System.DateTime.UtcNow, asciiArmor, withIntegrityCheck, isTarred);
                            }
                        }
                    }
                }
                finally
                {
                    this.ContentType = dataType;
                }
                // success is set only after every using block has disposed its stream. A failure
                // while flushing or closing the output still counts as a failure and removes the
                // output.
                success = true;
            }
            catch (Exception e)
            {
                success = false;
                throw (e);
            }
            finally
            {
                // The temporary tar is deleted whether the encryption succeeded or failed. It
                // exists only when more than one input file was given.
                if (tempTarFile != null)
                {
                    tempTarFile.Delete();
                }

                // Only an output this call created is deleted, so a failure before File.Create
                // leaves a file that already existed in place.
                if (!success && outputCreated)
                {
                    File.Delete(outputFile.FullName);
                }

            }
        }

        /// <summary>
        /// Sign and Encrypts a file content
        /// </summary>
        /// <param name="inputFileNames">
        /// Input file names</param>
        /// <param name="signingPrivateKey"></param>
        /// <param name="signingPrivateKeyPassword"></param>
        /// <param name="encryptionPublicKeys"></param>
        /// <param name="outputFileName">
        /// Output ciphered file </param>
        /// <param name="armor">ASCII Armor</param>
        /// <param name="withIntegrityCheck"></param>
        public void SignAndEncryptFiles(String[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, String signingPrivateKeyPassword, long[] encryptionPublicKeysIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This overload behaves the same as the user id version, but it selects the signing
            // key and the recipient keys by key id.
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(keyStore, "keyStore");

            // The signing key is resolved first, so an unknown key id fails before any temporary
            // or output file is created.
            Stream signingPrivateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyId);
            PgpPublicKey[] encryptionPublicKeys = ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysIds);

            FileInfo outputFile = new FileInfo(outputFileName);

            bool isTarred = false;
            FileInfo fileForProcessing = new FileInfo(inputFileNames[0]);
            FileInfo tempTarFile = null;
            // we must create tar to preserve the filenames
            if (inputFileNames.Length > 1)
            {
                isTarred = true;
                // The tar name is derived from the output name, for example "out.pgp" becomes
                // "out.tar" in the temp folder.
                string tempTarName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tempTarFile = new FileInfo(tempTarName);
                TarWriter tarWriter = new CalvoRia.Tar.TarWriter(tempTarFile.Create());
                try
                {
                    tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (string inputFileName in inputFileNames)
                    {
                        TarEntry tarEntry = new TarEntry(new FileInfo(inputFileName));
                        tarWriter.writeFileEntry(tarEntry);
                    }
                }
                catch
                {
                    tarWriter.close();
                    tempTarFile.Delete();
                    throw;
                }
                tarWriter.close();
                fileForProcessing = tempTarFile;
            }

            bool success = false;
            bool outputCreated = false;
            try
            {
                ContentDataType dataType = this.ContentType;
                try
                {
                    // The tar content must be written as binary. ContentType is restored in the
                    // finally block below.
                    if (isTarred)
                    {
                        // to avoid writing the PGP marker data
                        this.ContentType = ContentDataType.Binary;
                    }

                    using (Stream inputFileStream = fileForProcessing.OpenRead())
                    {
                        using (Stream privateKey = signingPrivateKeyStream)
                        {
                            using (Stream outputFileStrem = File.Create(outputFileName))
                            {
                                outputCreated = true;
                                InternalSignAndEncryptStream(inputFileStream, fileForProcessing.Name, signingPrivateKeyStream, signingPrivateKeyPassword, String.Empty, encryptionPublicKeys, outputFileStrem, System.DateTime.UtcNow, asciiArmor, withIntegrityCheck, isTarred);
                            }
                        }
                    }
                }
                finally
                {
                    this.ContentType = dataType;
                }
                // success is reached only after all streams have been disposed. On any exception
                // after the output file was created, it is deleted.
                success = true;
            }
            catch (Exception e)
            {
                success = false;
                throw (e);
            }
            finally
            {
                // The temporary tar is always removed, whether the operation succeeded or failed.
                if (tempTarFile != null)
                {
                    tempTarFile.Delete();
                }

                if (!success && outputCreated)
                {
                    File.Delete(outputFile.FullName);
                }

            }
        }

        /// <summary>
        /// Sign and encrypt a file using the specified private key and the specified public key.
        /// </summary>
        /// <param name="inFileName">
        /// The input file name
        /// </param>
        /// <param name="privateKeyFile">
        /// The file which contains your private key.
        /// </param>
        /// <param name="password">
        /// The password used to create the private key.
        /// </param>
        /// <param name="publicKeyFile">
        /// The file which contains the public key of the recepient of the message.
        /// </param>
        /// <param name="outputFileName">
        /// The output file name
        /// </param>
        /// <param name="asciiArmor">
        /// Ascii output
        /// </param>      
        public void SignAndEncryptFile(String inputFileName, String privateKeyFile, String password, String publicKeyFile, String outputFileName, bool asciiArmor)
        {
            bool outputCreated = false;
            try
            {
                FileInfo inputFile = new FileInfo(inputFileName);

                // ReadFileOrAsciiString accepts either a path or the key text itself, so the same
                // parameter can carry a key file name or an armored key.
                using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            // Integrity protection is off in this overload. Only the file's short
                            // name goes into the literal data packet.
                            SignAndEncryptFile(inputFileName, inputFile.Name, privateKey, password, publicKey, outputFile, asciiArmor, false);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // The partial output is removed before the exception is passed on. A failure
                // before File.Create, such as a missing key file, leaves an earlier file in place.
                if (outputCreated)
                    File.Delete(outputFileName);
                throw (e);
            }
        }

        /// <summary>
        /// Sign and encrypt a file using the specified private key and the specified public key.
        /// </summary>
        /// <param name="inFileName">
        /// The input file name
        /// </param>
        /// <param name="privateKeyFile">
        /// The file which contains your private key.
        /// </param>
        /// <param name="password">
        /// The password used to create the private key.
        /// </param>
        /// <param name="publicKeyFile">
        /// The file which contains the public key of the recepient of the message.
        /// </param>
        /// <param name="outputFileName">
        /// The output file name
        /// </param>
        /// <param name="asciiArmor">
        /// Ascii output
        /// </param>      
        public void SignAndEncryptFile(String inputFileName, String privateKeyFile, String password, String publicKeyFile, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            bool outputCreated = false;
            try
            {
                FileInfo inputFile = new FileInfo(inputFileName);

                using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            // This is the same as the overload above, except that the caller
                            // chooses the integrity check.
                            SignAndEncryptFile(inputFileName, inputFile.Name, privateKey, password, publicKey, outputFile, asciiArmor, withIntegrityCheck);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(outputFileName);
                throw (e);
            }
        }

        public void SignAndEncryptFileV3(String inputFileName, String privateKeyFile, String password, String publicKeyFile, String outputFileName, bool asciiArmor)
        {
            FileInfo output = new FileInfo(outputFileName);
            bool success = false;
            bool outputCreated = false;
            try
            {
                using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKey"))
                {
                    using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputFile = output.Create())
                        {
                            outputCreated = true;
                            // The name argument here is the full input path as given, not the
                            // file's short name.
                            SignAndEncryptFileV3(inputFileName, inputFileName, privateKey, password, publicKey, outputFile, asciiArmor);
                        }
                    }
                }
                success = true;
            }
            catch (Exception e)
            {

                success = false;
                throw (e);
            }
            finally
            {
                // The output is removed only when success was not reached, so a completed file
                // survives even if later cleanup fails.
                if (!success && outputCreated)
                {
                    File.Delete(output.FullName);
                }

            }
        }

        /// <summary>
        /// Sign and encrypt a file using the specified private key and the specified public key.
        /// </summary>
        /// <param name="inputFileName">
        /// The input file name
        /// </param>
        /// <param name="privateKeyFile">
        /// The file which contains your private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <param name="publicKeyFile">
        /// The file which contains the public key of the recepient of the message.
        /// </param>
        /// <param name="additionalDecryptionPassword">
        /// Additional password to be used when decrypting the file
        /// </param>
        /// <param name="outputFileName">
        /// The output file name
        /// </param>
        /// <param name="asciiArmor">
        /// Ascii output
        /// </param>
        /// <param name="withIntegrityCheck">
        /// Protect the encrypted files with integrity packet
        /// </param>
        public void SignAndEncryptFilePBE(String inputFileName, String privateKeyFile, String privateKeyPassword, String publicKeyFile, String additionalDecryptionPassword, String outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo inputFileInfo = new FileInfo(inputFileName);
            FileInfo outputFileInfo = new FileInfo(outputFileName);
            bool succeeded = false;
            bool outputCreated = false;
            try
            {
                // The input is opened first. A missing input file fails before the output is
                // created, and the finally block then leaves any file at the output path alone.
                using (Stream inputFile = inputFileInfo.OpenRead())
                {
                    using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                        {
                            using (Stream outputFile = outputFileInfo.Create())
                            {
                                outputCreated = true;
                                // The additional password makes the message decryptable with that
                                // password as well as with the recipient's private key. The input
                                // file's last write time is stored as the literal data time.
                                InternalSignAndEncryptStream(inputFile, inputFileName, privateKey, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKey }, outputFile, inputFileInfo.LastWriteTime, armor, withIntegrityCheck);
                            }

                        }

                    }
                }
                succeeded = true;
            }
            catch (Exception ex)
            {
                succeeded = false;
                throw ex;
            }
            finally
            {
                if (!succeeded && outputCreated)
                {
                    File.Delete(outputFileInfo.FullName);
                }
            }
        }

        /// <summary>
        /// Sign and encrypt a file using the specified private key and the specified public key.
        /// </summary>
        /// <param name="inputFile">
        /// The input file 
        /// </param>
        /// <param name="privateKey">
        /// Your private key.
        /// </param>
        /// <param name="password">
        /// The password used to create the private key.
        /// </param>
        /// <param name="publicKey">
        /// The public key of the recepient of the message.
        /// </param>
        /// <param name="outputFile">
        /// The output file 
        /// </param>
        /// <param name="asciiArmor">
        /// ASCII output
        /// </param>
        /// <param name="withIntegrityCheck">
        /// MDC protection
        /// </param>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // The input file is not checked here. A null inputFile fails inside the try block, and
            // the output is then deleted.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");

            bool success = false;
            bool outputCreated = false;
            try
            {
                using (Stream privateKey = privateKeyFile.OpenRead())
                {
                    using (Stream publicKey = publicKeyFile.OpenRead())
                    {
                        using (Stream outputFileStream = outputFile.Create())
                        {
                            outputCreated = true;
                            // The full path is used for reading, and only the short name is stored
                            // in the message.
                            SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKey, password, publicKey, outputFileStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
                success = true;
            }
            catch (Exception e)
            {
                success = false;
                throw (e);
            }
            finally
            {
                if (!success && outputCreated)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Sign and encrypt a file using the specified private key and the specified public keys.
        /// </summary>
        /// <param name="inputFile">
        /// The input file.
        /// </param>
        /// <param name="privateKey">
        /// Your private key.
        /// </param>
        /// <param name="password">
        /// The password used to create the private key.
        /// </param>        
        /// <param name="publicKeys">
        /// The public keys of the recepients of the message.
        /// </param>
        /// <param name="outputFile">
        /// The output file.
        /// </param>
        /// <param name="asciiArmor">
        /// Ascii output
        /// </param>
        /// <param name="withIntegrityCheck">
        /// MDC protection
        /// </param>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            // An empty array passes this check. Whether zero recipients is accepted depends on the
            // callee.
            if (publicKeyFiles == null)
            {
                throw new ArgumentNullException("publicKeyFiles");
            }

            bool success = false;
            bool outputCreated = false;
            try
            {
                // Every recipient key file is opened before any output is written. A missing key
                // file therefore throws before the output file is created.
                Stream[] publicKeys = new Stream[publicKeyFiles.Length];
                for (int i = 0; i < publicKeyFiles.Length; ++i)
                {
                    publicKeys[i] = publicKeyFiles[i].OpenRead();
                }

                using (Stream privateKey = privateKeyFile.OpenRead())
                {
                    using (Stream outputFileStream = outputFile.Create())
                    {
                        outputCreated = true;
                        SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKey, password, publicKeys, outputFileStream, asciiArmor, withIntegrityCheck);
                    }
                }

                // close the temporary key streams
                for (int i = 0; i < publicKeys.Length; ++i)
                {
                    using (publicKeys[i])
                    {
                    }
                }
                success = true;
            }
            catch (Exception e)
            {
                success = false;
                throw (e);
            }
            finally
            {
                if (!success && outputCreated)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");

            bool success = false;
            bool outputCreated = false;
            try
            {
                using (Stream privateKey = privateKeyFile.OpenRead())
                {
                    using (Stream publicKey = publicKeyFile.OpenRead())
                    {
                        using (Stream outputFileStream = outputFile.Create())
                        {
                            outputCreated = true;
                            SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, privateKey, password, publicKey, outputFileStream, asciiArmor);
                        }
                    }
                }
                success = true;
            }
            catch (Exception e)
            {
                success = false;
                throw (e);
            }
            finally
            {
                if (!success && outputCreated)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFiles, "publicKeyFiles");
            CheckEmptyParam(outputFile, "outputFile");

            bool success = false;
            bool outputCreated = false;
            try
            {
                // All recipient key streams are opened up front, in the same order as
                // publicKeyFiles.
                Stream[] publicKeys = new Stream[publicKeyFiles.Length];
                for (int i = 0; i < publicKeyFiles.Length; ++i)
                {
                    publicKeys[i] = publicKeyFiles[i].OpenRead();
                }

                using (Stream inputFileStream = inputFile.OpenRead())
                {
                    using (Stream privateKey = privateKeyFile.OpenRead())
                    {
                        using (Stream outputFileStream = outputFile.Create())
                        {
                            outputCreated = true;
                            // This V3 path stores the input file's last access time as the literal
                            // data time, and sends no additional password.
                            InternalSignAndEncryptStreamV3(inputFileStream, inputFile.Name, privateKey, password, String.Empty, publicKeys, outputFileStream, inputFile.LastAccessTime, asciiArmor);
                        }
                    }
                }

                // close the temporary key streams
                for (int i = 0; i < publicKeys.Length; ++i)
                {
                    using (publicKeys[i])
                    {
                    }
                }
                success = true;
            }
            catch (Exception e)
            {
                success = false;
                throw (e);
            }
            finally
            {
                if (!success && outputCreated)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        #endregion


        #region Sign and Encrypt Strings

        /// <summary>
        /// Sign and Encrypts a string 
        /// </summary>
        /// <param name="inputString">If the string is identical to an existing file name it will be loaded and sign-encrypted
        /// The sign-encrypted value of the string</param>
        /// <param name="privateKey"></param>
        /// <param name="password"></param>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        public string SignAndEncryptString(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // String output is always ASCII armored so that it can be returned as text. Integrity
            // protection is fixed to off in this method.
            bool armor = true;
            bool withIntegrityCheck = false;

            // The input text is encoded as UTF-8. The decrypting side has to decode it with UTF-8
            // to get the same string back.
            MemoryStream plainInputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            // The 1 MB is only the initial capacity. A MemoryStream grows beyond it when the
            // output is larger.
            MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE);
            using (Stream privateKey = privateKeyFile.OpenRead())
            {
                using (Stream publicKey = publicKeyFile.OpenRead())
                {
                    // The fixed name "text.txt" and the local time are written into the literal
                    // data packet.
                    InternalSignAndEncryptStream(plainInputStream, "text.txt", privateKey, password, String.Empty, new Stream[] { publicKey }, outputStream, System.DateTime.Now, armor, withIntegrityCheck);
                }
            }

            // ToArray copies all written bytes, whatever the current stream position is. Armored
            // output is plain ASCII, so UTF-8 decoding reproduces it exactly.
            return BaseLib.UTF8GetString(outputStream.ToArray());
        }

        public string SignAndEncryptStringV3(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");

            bool armor = true;

            MemoryStream plainInputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE);
            string encryptedContent;
            using (Stream privateKey = privateKeyFile.OpenRead())
            {
                using (Stream publicKey = publicKeyFile.OpenRead())
                {
                    // The V3 text variant also always armors its output and passes no additional
                    // password.
                    InternalSignAndEncryptStreamV3(plainInputStream, "text.txt", privateKey, password, String.Empty, new Stream[] { publicKey }, outputStream, System.DateTime.Now, armor);

                    // The result is captured while the key streams are still open. It does not
                    // depend on them, because the output is already complete in memory.
                    encryptedContent = BaseLib.UTF8GetString(outputStream.ToArray());
                }
            }

            return encryptedContent;
        }
        #endregion


        #endregion

        #region Sign

        /// <summary>
        /// Sign the specified content using the specified private key
        /// </summary>
        /// <param name="fileName">
        /// The input file name
        /// </param>        
        /// <param name="privateKey">
        /// The stream with the private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <param name="outStream">
        /// Output opened stream to write signed data
        /// </param>
        /// <param name="asciiArmor">
        /// ASCII output
        /// </param>
        public void SignFileV3(String fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outStream, "outStream");

            // The caller owns privateKeyStream and outStream, and neither is disposed here. Only
            // the input file is opened and closed.
            using (Stream inputFile = File.OpenRead(fileName))
            {
                SignStreamV3(inputFile, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }
        /// <summary>
        /// Sign the specified content using the specified private key
        /// </summary>
        /// <param name="fileName">
        /// The input file name
        /// </param>        
        /// <param name="privateKey">
        /// The stream with the private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <param name="outStream">
        /// Output opened stream to write signed data
        /// </param>
        /// <param name="asciiArmor">
        /// ASCII output
        /// </param>
        public void SignFile(String fileName, String privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            bool outputCreated = false;
            try
            {
                using (Stream inputFile = File.OpenRead(fileName))
                {
                    using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
                    {
                        // Any existing signed file is overwritten. If signing fails, the
                        // finally-free catch block deletes it.
                        using (Stream outputFile = File.Create(signedFileName))
                        {
                            outputCreated = true;
                            SignStream(inputFile, new FileInfo(fileName).Name, privateKey, privateKeyPassword, outputFile, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(signedFileName);
                throw (e);
            }
        }

        public void SignFileV3(String fileName, String privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            bool outputCreated = false;
            try
            {
                using (Stream inputFile = File.OpenRead(fileName))
                {
                    using (Stream privateKey = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
                    {
                        using (Stream outputFile = File.Create(signedFileName))
                        {
                            outputCreated = true;
                            SignStreamV3(inputFile, new FileInfo(fileName).Name, privateKey, privateKeyPassword, outputFile, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(signedFileName);
                throw (e);
            }
        }

        public void SignFile(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            try
            {
                // The output file is created before the key lookup. A user id that is missing from
                // the key store therefore still leaves nothing behind, because the catch block
                // deletes the file.
                using (Stream outputFile = File.Create(signedFileName))
                {
                    using (Stream privateKey = createPrivateRingStream(keyStore, userId))
                    {
                        // This delegates to the stream overload, which opens fileName itself.
                        SignFile(fileName, privateKey, privateKeyPassword, outputFile, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw (e);
            }
        }

        public void SignFile(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            try
            {
                using (Stream outputFile = File.Create(signedFileName))
                {
                    // The key is selected by key id instead of user id. The cleanup is the same as
                    // in the user id overload.
                    using (Stream privateKey = createPrivateRingStream(keyStore, keyId))
                    {
                        SignFile(fileName, privateKey, privateKeyPassword, outputFile, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw (e);
            }
        }

        public void SignFileV3(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            try
            {
                using (Stream outputFile = File.Create(signedFileName))
                {
                    using (Stream privateKey = createPrivateRingStream(keyStore, keyId))
                    {
                        SignFileV3(fileName, privateKey, privateKeyPassword, outputFile, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw (e);
            }
        }

        public void SignFileV3(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");

            try
            {
                using (Stream outputFile = File.Create(signedFileName))
                {
                    using (Stream privateKey = createPrivateRingStream(keyStore, userId))
                    {
                        SignFileV3(fileName, privateKey, privateKeyPassword, outputFile, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw (e);
            }
        }

        /// <summary>
        /// Sign the specified content using the specified private key
        /// </summary>
        /// <param name="dataFile">
        /// The data file
        /// </param>        
        /// <param name="privateKeyFile">
        /// The file with the private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <param name="signedFile">
        /// The signed file
        /// </param>
        /// <param name="asciiArmor">
        /// ASCII output
        /// </param>
        public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            // All three FileInfo arguments are checked before any file is created, so a null
            // argument never leaves an empty output file.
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

            bool outputCreated = false;
            try
            {
                using (Stream privateKey = privateKeyFile.OpenRead())
                {
                    // The output is created before the input is opened. A missing data file
                    // therefore throws after creation, and the catch block deletes the output.
                    using (Stream outputFile = signedFile.Create())
                    {
                        outputCreated = true;
                        using (Stream inputFile = dataFile.OpenRead())
                        {
                            SignStream(inputFile, dataFile.Name, privateKey, privateKeyPassword, outputFile, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(signedFile.FullName);
                throw (e);
            }

        }

        /// <summary>
        /// Sign the specified content using the specified private key
        /// </summary>
        /// <param name="dataFile">
        /// The data file
        /// </param>        
        /// <param name="privateKeyFile">
        /// The file with the private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <param name="signedFile">
        /// The signed file
        /// </param>
        /// <param name="asciiArmor">
        /// ASCII output
        /// </param>
        public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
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

            bool outputCreated = false;
            try
            {
                using (Stream privateKey = privateKeyFile.OpenRead())
                {
                    using (Stream outputFile = signedFile.Create())
                    {
                        outputCreated = true;
                        using (Stream inputFile = dataFile.OpenRead())
                        {
                            SignStreamV3(inputFile, dataFile.Name, privateKey, privateKeyPassword, outputFile, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(signedFile.FullName);
                throw (e);
            }
        }

        /// <summary>
        /// Sign the specified content using the specified private key
        /// </summary>
        /// <param name="fileName">
        /// The input file name
        /// </param>        
        /// <param name="privateKey">
        /// The stream with the private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <param name="outStream">
        /// Output opened stream to write signed data
        /// </param>
        /// <param name="asciiArmor">
        /// ASCII output
        /// </param>
        public void SignFile(String fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");


            // construct the signing context
            PgpSecretKey signingSecretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            using (Stream inputFile = File.OpenRead(fileName))
            {
                // The selected key is re-encoded into a new in-memory stream positioned at zero.
                // SignStream then reads only that single key, independent of how far the caller's
                // stream was consumed.
                using (Stream privateKey = new MemoryStream(signingSecretKey.GetEncoded()))
                {
                    SignStream(inputFile, new FileInfo(fileName).Name, privateKey, privateKeyPassword, outStream, asciiArmor);
                }
            }
        }

        /// <summary>
        /// Sign the specified content using the specified private key file.
        /// </summary>
        /// <param name="stringToSign">
        /// The contents to be signed.
        /// </param>
        /// <param name="privateKeyFile">
        /// The File which contains the private key.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password used to create the private key.
        /// </param>
        /// <returns>
        /// The input as ASCII ArmoredFormat
        /// </returns>
        public string SignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            // The key file is disposed here. The returned string does not depend on the stream
            // remaining open.
            using (Stream privateKey = privateKeyFile.OpenRead())
            {
                return SignString(stringToSign, privateKey, privateKeyPassword);
            }
        }
        #endregion

        #region Verify


        /// <summary>
        /// Verify the specified signed content
        /// </summary>
        /// <param name="signedString">
        /// The signedString to check .
        /// </param>
        /// <param name="publicKeyFile">
        /// The file which contains the public key of the signee.
        /// </param>
        /// <param name="plainText">
        /// The original text that was sent as a message
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns> 
        public CalvoRia.Pgp.SignatureCheckResult VerifyString(string signedString, FileInfo publicKeyFile, out string plainText)
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // signedString may be the armored text itself or the name of a file that holds it.
            using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    using (Stream publicKey = publicKeyFile.OpenRead())
                    {
                        // The signed content is written to the memory stream while the signature
                        // is checked, and it is decoded as UTF-8 into plainText.
                        CalvoRia.Pgp.SignatureCheckResult result = VerifyStream(encryptedStream, publicKey, outputStream);
                        plainText = BaseLib.UTF8GetString(outputStream);
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is not stored.
        /// </summary>
        /// <param name="signedFileName">
        /// The file containing the signedFileName to check .
        /// </param>
        /// <param name="publicKeyFileName">
        /// The file which contains the public key of the signee.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFile(string dataFileName, string publicKeyFileName)
        {
            // This overload never writes the signed content anywhere, and it only forwards to
            // VerifyFileWithoutExtracting.
            return VerifyFileWithoutExtracting(dataFileName, publicKeyFileName);
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is not stored.
        /// </summary>
        /// <param name="signedFileName">
        /// The file containing the signedFileName to check .
        /// </param>
        /// <param name="publicKeyFileName">
        /// The file which contains the public key of the signee.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, string publicKeyFileName)
        {
            using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
            {
                using (Stream data = BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
                {
                    // Both arguments may be file names or the ASCII text itself.
                    return VerifyStream(data, publicKey);
                }
            }
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is not stored.
        /// </summary>
        /// <param name="signedFileName">
        /// The file containing the signedFileName to check .
        /// </param>
        /// <param name="publicKeyFileName">
        /// The file which contains the public key of the signee.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, string publicKeyFileName, string privateKeyFile, string privateKeyPassword)
        {
            using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
            {
                using (Stream data = BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
                {
                    using (Stream privateKeyStrem = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        // The private key lets the data be decrypted when it is also encrypted.
                        // DummyStream receives the content, so nothing is stored.
                        return InternalVerifyStream(data, publicKey, new DummyStream(), privateKeyStrem, privateKeyPassword);
                    }
                }
            }
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is stored in the file system
        /// </summary>
        /// <param name="dataFileName">
        /// The file containing the signed data.
        /// </param>
        /// <param name="publicKeyFileName">
        /// The file which contains the public key with which to verify the signature.
        /// </param>
        /// <param name="outputFileName">
        /// The name of the file where the decrypted version of the signed data will be stored.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing)
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFile(string dataFileName, string publicKeyFileName, string outputFileName)
        {
            bool outputCreated = false;
            try
            {
                using (Stream publicKey = BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
                {
                    using (Stream data = BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
                    {
                        // The output file receives the signed content as it is verified. It is
                        // deleted if verification throws, but it is kept when the method returns
                        // an Invalid result.
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            return VerifyStream(data, publicKey, outputFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(outputFileName);
                throw (e);
            }
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is stored in the file system.
        /// </summary>
        /// <param name="dataFileName">
        /// The file containing the signedData to check .
        /// </param>
        /// <param name="keyStore">
        /// The key store that should contain the public key of the signee.
        /// </param>
        /// <param name="outputFileName">
        /// The name of the file where the decrypted version of the signed data will be stored.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFile(string dataFileName, KeyStore keyStore, string outputFileName)
        {
            bool outputCreated = false;
            try
            {
                using (Stream signedStream = File.OpenRead(dataFileName))
                {
                    using (Stream outputFile = File.Create(outputFileName))
                    {
                        outputCreated = true;
                        return VerifyStream(signedStream, keyStore, outputFile);
                    }
                }
            }
            catch (Exception e)
            {
                // Only exceptions remove the output. A result value that reports a bad signature
                // still leaves the extracted file in place.
                if (outputCreated)
                    File.Delete(outputFileName);
                throw (e);
            }
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is not stored
        /// </summary>
        /// <param name="dataFileName">
        /// The file containing the signedData to check .
        /// </param>
        /// <param name="keyStore">
        /// The key store that should contain the public key of the signee.
        /// </param>
        /// <param name="outputFileName">
        /// The name of the file where the decrypted version of the signed data will be stored.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore keyStore, string privateKeyPassword)
        {
            using (Stream signedStream = File.OpenRead(dataFileName))
            {
                // The password is used when the signed data is also encrypted. The key store must
                // then contain the matching private key.
                return VerifyStreamWithoutExtracting(signedStream, keyStore, privateKeyPassword);
            }
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is stored in the file system
        /// </summary>
        /// <param name="dataFileName">
        /// The file containing the signed data to verify.
        /// </param>
        /// <param name="keyStore">
        /// The keystore that contains the public key of the signee.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing)
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFile(string dataFileName, KeyStore keyStore)
        {
            // This never extracts the content, even though the summary says otherwise. It forwards
            // to VerifyFileWithoutExtracting.
            return VerifyFileWithoutExtracting(dataFileName, keyStore);
        }

        /// <summary>
        /// Verify the specified signed content. The decrypted version is not stored
        /// </summary>
        /// <param name="dataFileName">
        /// The file containing the signedData to check .
        /// </param>
        /// <param name="keyStore">
        /// The key store that should contain the public key of the signee.
        /// </param>
        /// <returns>
        /// SignatureCheckResult enumerator that can be (Trusted,Untrusted,Invalid,KeyMissing )
        /// </returns>
        public CalvoRia.Pgp.SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore keyStore)
        {
            using (Stream signedStream = File.OpenRead(dataFileName))
            {
                try
                {
                    // No password is supplied here. Data that is also encrypted raises
                    // WrongPrivateKeyException, which is reported as FileIsEncryptedException so
                    // the caller knows to use the overload with a password.
                    return VerifyStreamWithoutExtracting(signedStream, keyStore);
                }
                catch (WrongPrivateKeyException we)
                {
                    throw new FileIsEncryptedException(we.Message);
                }
            }
        }
        #endregion

        #region Internal and private functions
        internal void InternalEncryptFile(FileInfo file, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            bool isDirectory = false;
            FileInfo fileForProcessing = file;

            // A directory cannot be read as one stream. It is packed into a tar in the temp
            // folder, named after the output file, for example "out.pgp" becomes "out.tar".
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                // tar it
                isDirectory = true;
                string tempTarName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                fileForProcessing = new FileInfo(tempTarName);
                TarWriter tarWriter = new CalvoRia.Tar.TarWriter(fileForProcessing.Create());
                try
                {
                    tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    // includeBaseFolder decides whether the directory's own name is kept as the
                    // top-level folder inside the archive.
                    tarWriter.writeFileEntry(new TarEntry(file), includeBaseFolder);
                }
                catch
                {
                    tarWriter.close();
                    fileForProcessing.Delete();
                    throw;
                }
                tarWriter.close();
            }
            try
            {
                InternalEncryptFile(fileForProcessing, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isDirectory);
            }
            finally
            {
                if (isDirectory)
                {
                    fileForProcessing.Delete();
                }
            }
        }

        internal void InternalEncryptFile(FileInfo dataFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
        {
            // All recipient key files are read into public keys before anything is encrypted. A
            // bad key file therefore fails before output is written.
            PgpPublicKey[] pgpPublicKeys = ReadPublicKeysFromFiles(publicKeyFiles);

            InternalEncryptFile(dataFile, pgpPublicKeys, outputFile, asciiArmor, withIntegrityCheck, writePgpMarker);
        }
        #endregion
    }
}
