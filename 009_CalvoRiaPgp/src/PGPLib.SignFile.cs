/*
 * Provides the file, string and key-store entry points for signing, sign-and-encrypt and signature
 * verification on top of BouncyCastle OpenPGP. Each public method checks its arguments, opens the
 * key, input and output streams it needs, and passes them to a stream-level worker such as
 * InternalSignAndEncryptStream, SignStream, SignStreamV3, EncryptFileWithOptions,
 * SignAndEncryptForKeyStreams or VerifyStream. Keys come from paths, FileInfo objects or a
 * KeyStore lookup by user ID or numeric key ID. Most methods that create an output file delete it
 * when an exception escapes and then rethrow, so a failed call leaves no partial result. Several
 * inputs, or a directory, are first packed into one temporary archive with MultiFileWriter,
 * processed as binary content and deleted afterwards. The ContentType property is instance state
 * that the multi-file path overrides for one call and then restores.
 */
using System;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.IO;
using System.Text;
using CalvoRia.Pgp.Exceptions;
using System.Resources;
using System.Linq;
using CalvoRia.Pgp.KeyStore;
using CalvoRia.Pgp.KeyStore.LowLevelAPI;
using CalvoRia.Pgp.BouncyCastle.Extensions;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Asn1;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        #region Process Data Structure

        /// <param name="inputFileNames">An array of paths to the files to wrap and process - Note: All files all added in one PGP Message</param>
        /// <param name="signingPrivateKeyUserId">The User ID of the key to use to sign the file</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key</param>
        /// <param name="encryptionPublicKeysUserIds">Array of User IDs for the keys that will be used to encrypt the file</param>
        /// <param name="outputFileName">The output file path</param>
        /// <param name="asciiArmor">Specify if the output data will be encrypted as ASCII armored message</param>
        /// <param name="withIntegrityCheck">Specify if the output data will contain integrity check</param>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore.KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both the input list and the key store pass through CheckEmptyParam before any key
            // lookup or file work, with the resource strings as the error text.
            PGPLib.CheckEmptyParam(inputFileNames, ResourceHelper.GetString("InputDataIsNull"));
            PGPLib.CheckEmptyParam(keyStore, ResourceHelper.GetString("KeyStoreNullException"));

            // The signing key stream is opened here but is only disposed by the using block
            // further down, after signing; the encryption keys are resolved from the given user
            // IDs through GetPublicKeysByHexIds.
            Stream signingKeyStream = GetSecretKeysStreamByUserId(keyStore, signingPrivateKeyUserId);
            PgpPublicKey[] encryptionKeys = GetPublicKeysByHexIds(keyStore, encryptionPublicKeysUserIds);

            FileInfo processedFile = new FileInfo(outputFileName);
            bool isTemporaryFile = false;
            // With a single input path, that file is signed directly and its own name is recorded
            // in the message.
            FileInfo fileToSign = new FileInfo(inputFileNames[0]);
            FileInfo tempFile = null;
            // With two or more paths, all inputs are written into one archive in the temp
            // directory, named after the output's base name plus "___tmpfile"; for example, output
            // "report.pgp" gives "<temp>/report___tmpfile".
            if (inputFileNames.Length > 1)
            {
                isTemporaryFile = true;
                string tmpFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(processedFile.Name) + "___tmpfile");
                tempFile = new FileInfo(tmpFilePath);
                // The archiver writes into the newly created temp file, and its progress events
                // are forwarded to LogFromSource; Save must run after every AddFile so the archive
                // is complete before it is read back.
                MultiFileWriter archiver = new MultiFileWriter(tempFile.Create());
                archiver.ProgressChanged += new EventHandler<ProgressEventArgs>(LogFromSource);
                foreach (string inputFileName in inputFileNames)
                {
                    archiver.AddFile(new ArchiveEntry(new FileInfo(inputFileName)));
                }
                archiver.Save();

                // From here on the archive, not the first input, is what gets signed, and its file
                // name is the one recorded in the message.
                fileToSign = tempFile;
            }

            // Despite its name, this flag is set only in the catch block, so it marks a failed
            // run; finally uses it to remove the output file.
            bool processingWasSuccessful = false;

            // ContentType is read by the signing path, so the caller's value is saved here and put
            // back in finally, even when signing throws.
            ContentDataType originalContentType = this.ContentType;
            try
            {
                if (isTemporaryFile)
                {
                    // An archive is binary data, so the content type is forced to Binary for this
                    // call only.
                    this.ContentType = ContentDataType.Binary;
                }

                using (Stream inputFileStream = fileToSign.OpenRead())
                {
                    using (signingKeyStream)
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Signs and encrypts in one pass. It uses the current UTC time as the
                            // file time and an empty string for the extra password argument.
                            // isTemporaryFile tells the worker that the input is an archive.
                            InternalSignAndEncryptStream(inputFileStream, fileToSign.Name, signingKeyStream, signingPrivateKeyPassword, string.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, isTemporaryFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Marks the failure so that finally deletes the partial output, then rethrows to
                // the caller.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                // Runs on both success and failure, so a multi-file call never leaves ContentType
                // stuck at Binary.
                this.ContentType = originalContentType;

                if (tempFile != null)
                {
                    // The temporary archive is deleted whether or not signing succeeded; tempFile
                    // stays null in the single-file case, so nothing is deleted then.
                    tempFile.Delete();
                }

                if (processingWasSuccessful)
                {
                    // Only reached after an exception; the output created by File.Create is
                    // removed so no half-written message remains.
                    File.Delete(processedFile.FullName);
                }
            }
        }

        /// <param name="inputFileNames">An array of paths to the files to wrap and process - Note: All files all added in one PGP Message</param>
        /// <param name="signingPrivateKeyId">The ID of the key to use to sign the file</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key</param>
        /// <param name="encryptionPublicKeysIds">Array of IDs for the keys that will be used to encrypt the file</param>
        /// <param name="outputFileName">The output file path</param>
        /// <param name="asciiArmor">Specify if the output data will be encrypted as ASCII armored message</param>
        /// <param name="withIntegrityCheck">Specify if the output data will contain integrity check</param>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore.KeyStore keyStore, long signingPrivateKeyId, string signingPrivateKeyPassword, long[] encryptionPublicKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Follows the same flow as the user-ID overload above, but the signing key and the
            // encryption keys are looked up by numeric key ID.
            PGPLib.CheckEmptyParam(inputFileNames, ResourceHelper.GetString("InputDataIsNull"));
            PGPLib.CheckEmptyParam(keyStore, ResourceHelper.GetString("KeyStoreNullException"));

            // Opened before the try block and disposed by the using block below, after signing.
            Stream signingKeyStream = GetSecretKeyStreamByKeyId(keyStore, signingPrivateKeyId);
            PgpPublicKey[] encryptionKeys = GetPublicKeysByKeyIds(keyStore, encryptionPublicKeysIds);

            FileInfo processedFile = new FileInfo(outputFileName);
            bool isTemporaryFile = false;
            FileInfo fileToSign = new FileInfo(inputFileNames[0]);
            FileInfo tempFile = null;
            // Two or more inputs are archived into "<temp>/<output base name>___tmpfile", exactly
            // as in the user-ID overload.
            if (inputFileNames.Length > 1)
            {
                isTemporaryFile = true;
                string tmpFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(processedFile.Name) + "___tmpfile");
                tempFile = new FileInfo(tmpFilePath);
                MultiFileWriter archiver = new MultiFileWriter(tempFile.Create());
                archiver.ProgressChanged += new EventHandler<ProgressEventArgs>(LogFromSource);
                foreach (string inputFileName in inputFileNames)
                {
                    archiver.AddFile(new ArchiveEntry(new FileInfo(inputFileName)));
                }
                archiver.Save();

                fileToSign = tempFile;
            }

            // Set only when an exception is caught; finally then deletes the output file.
            bool processingWasSuccessful = false;

            ContentDataType originalContentType = this.ContentType;
            try
            {
                if (isTemporaryFile)
                {
                    // Archive content is forced to Binary for this call, and the original value is
                    // restored in finally.
                    this.ContentType = ContentDataType.Binary;
                }

                using (Stream inputFileStream = fileToSign.OpenRead())
                {
                    using (signingKeyStream)
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Passes the current UTC time, an empty extra password, and the
                            // isTemporaryFile flag, which marks archive input.
                            InternalSignAndEncryptStream(inputFileStream, fileToSign.Name, signingKeyStream, signingPrivateKeyPassword, string.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, isTemporaryFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Flags the failure for the cleanup in finally and rethrows.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                this.ContentType = originalContentType;

                if (tempFile != null)
                {
                    // The temp archive is removed on both success and failure.
                    tempFile.Delete();
                }

                if (processingWasSuccessful)
                {
                    File.Delete(processedFile.FullName);
                }
            }
        }

        /// <summary>
        /// Path-based overload that always passes withIntegrityCheck as false. It opens both key
        /// sources and creates the output, then hands the input path and its bare file name to the
        /// stream overload.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
        {
            try
            {
                FileInfo inputFile = new FileInfo(inputFileName);
                using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound")))
                {
                    using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound")))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Runs on any failure, including a failure to open a key source before the output
                // exists; File.Delete does not raise an error when the file is absent.
                File.Delete(outputFileName);
                throw e;
            }
        }

        /// <summary>
        /// Same as the overload above, except that the caller's withIntegrityCheck value is passed
        /// through.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            try
            {
                FileInfo inputFile = new FileInfo(inputFileName);
                using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound")))
                {
                    using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound")))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Removes whatever output was written before the failure, then rethrows.
                File.Delete(outputFileName);
                throw e;
            }
        }

        /// <summary>
        /// Path-based V3 variant; the output is created through a FileInfo so that its full path
        /// can be deleted in finally.
        /// </summary>
        public void SignAndEncryptFileV3(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
        {
            FileInfo outputFile = new FileInfo(outputFileName);
            bool processingWasSuccessful = false;
            try
            {
                using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound")))
                {
                    using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound")))
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // The full input path is passed in both the path argument and the name
                            // argument; the FileInfo overload passes inputFile.Name as the name
                            // instead.
                            SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Set only on failure; finally deletes the output when it is true.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                if (processingWasSuccessful)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs a file with <code>privateKeyFile</code> and encrypts it with <code>publicKeyFile</code>, using a password in addition.
        /// </summary>
        public void SignAndEncryptFilePBE(string inputFileName, string privateKeyFile, string privateKeyPassword, string publicKeyFile, string additionalDecryptionPassword, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            // Signs with the private key and encrypts for the public key. EncryptFileWithOptions
            // also receives additionalDecryptionPassword as its extra password.
            FileInfo inputFile = new FileInfo(inputFileName);
            FileInfo outputFile = new FileInfo(outputFileName);
            bool processingWasSuccessful = false;
            try
            {
                using (Stream inputStream = inputFile.OpenRead())
                {
                    using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound")))
                    {
                        using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound")))
                        {
                            using (Stream outputStream = outputFile.Create())
                            {
                                // The single public key stream is wrapped in a one-element array,
                                // and the input's LastWriteTime is used as the file time stored in
                                // the message.
                                EncryptFileWithOptions(inputStream, inputFileName, privateKeyStream, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKeyStream }, outputStream, inputFile.LastWriteTime, armor, withIntegrityCheck);
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Marks the failure for the deletion in finally, then rethrows.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                if (processingWasSuccessful)
                {
                    File.Delete(outputFile.FullName);
                }

            }
        }

        /// <summary>
        /// FileInfo overload; all three file arguments are checked up front, so a null is reported
        /// before any file is opened or created.
        /// </summary>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password,
                                       FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            PGPLib.CheckEmptyParam(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound"));
            PGPLib.CheckEmptyParam(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound"));
            PGPLib.CheckEmptyParam(outputFile, resources.GetString("ErrOutputFileNotFound"));

            bool processingWasSuccessful = false;
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // inputFile.FullName is passed as the path to read and inputFile.Name
                            // as the name recorded in the message.
                            SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Set on failure so that finally deletes the output file.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                if (processingWasSuccessful)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Multi-recipient FileInfo overload that signs once and encrypts for every public key file
        /// given.
        /// </summary>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password,
                                       FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            PGPLib.CheckEmptyParam(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound"));
            PGPLib.CheckEmptyParam(outputFile, resources.GetString("ErrOutputFileNotFound"));

            // A null key array is rejected here with the literal "ErrInputFileNotFound" as the
            // parameter name, not with the resource text.
            if (publicKeyFiles == null)
            {
                throw new ArgumentNullException("ErrInputFileNotFound");
            }

            bool processingWasSuccessful = false;
            try
            {
                // Every public key file is opened before signing starts, and all of these streams
                // stay open until the disposal loop after the call.
                Stream[] publicKeyStreams = new Stream[publicKeyFiles.Length];
                for (int i = 0; i < publicKeyFiles.Length; i++)
                {
                    publicKeyStreams[i] = publicKeyFiles[i].OpenRead();
                }

                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream outputStream = outputFile.Create())
                    {
                        // Passes the whole array of key streams, so the message is encrypted for
                        // each recipient.
                        SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStreams, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }

                // Close streams after finish with operation
                for (int i = 0; i < publicKeyStreams.Length; i++)
                {
                    // Each empty using block just disposes its stream; this loop runs only when
                    // signing returned normally.
                    using (publicKeyStreams[i])
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Flags the failure for the cleanup in finally, then rethrows.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                if (processingWasSuccessful)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// FileInfo V3 overload with a single public key; the checks mirror the non-V3 overload.
        /// </summary>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password,
                                            FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            PGPLib.CheckEmptyParam(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound"));
            PGPLib.CheckEmptyParam(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound"));
            PGPLib.CheckEmptyParam(outputFile, resources.GetString("ErrOutputFileNotFound"));

            bool processingWasSuccessful = false;
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // The full path is used to read the input and the bare name is
                            // recorded in the message.
                            SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Set on failure; finally then removes the output.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                if (processingWasSuccessful)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Multi-recipient V3 overload. Unlike the single-key V3 overload, it opens the input
        /// itself and calls SignAndEncryptForKeyStreams directly.
        /// </summary>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password,
                                            FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor)
        {
            PGPLib.CheckEmptyParam(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound"));
            PGPLib.CheckEmptyParam(publicKeyFiles, resources.GetString("ErrInputFileNotFound"));
            PGPLib.CheckEmptyParam(outputFile, resources.GetString("ErrOutputFileNotFound"));


            bool processingWasSuccessful = false;
            try
            {
                // All public key files are opened before the input, the private key and the
                // output.
                Stream[] publicKeyStreams = new Stream[publicKeyFiles.Length];
                for (int i = 0; i < publicKeyFiles.Length; i++)
                {
                    publicKeyStreams[i] = publicKeyFiles[i].OpenRead();
                }

                using (Stream inputStream = inputFile.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // Uses an empty extra password and the input's LastAccessTime as the
                            // file time stored in the message.
                            SignAndEncryptForKeyStreams(inputStream, inputFile.Name, privateKeyStream, password, string.Empty, publicKeyStreams, outputStream, inputFile.LastAccessTime, asciiArmor);
                        }
                    }
                }

                // Close streams after finish with operation
                for (int i = 0; i < publicKeyStreams.Length; i++)
                {
                    // Disposes each key stream once the operation has returned normally.
                    using (publicKeyStreams[i])
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Marks the failure so that finally deletes the output, then rethrows.
                processingWasSuccessful = true;
                throw e;
            }
            finally
            {
                if (processingWasSuccessful)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        #endregion

        #region Processing Strings and PGPMessages
        /// <summary>
        /// Signs and encrypts a string for one recipient and returns the result as ASCII-armored
        /// text with no integrity check.
        /// </summary>
        public string SignAndEncryptString(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException(ResourceHelper.GetString("ErrPrivateKeyFileNotFound"));
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(ResourceHelper.GetString("ErrPublicKeyFileNotFound"));
            }


            Stream privateKeyStream = null;
            Stream publicKeyStream = null;

            bool asciiArmor = true;
            bool withIntegrityCheck = false;

            // The input is encoded as UTF-8, so the signed data is those bytes and not the
            // string's UTF-16 form.
            MemoryStream inputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString));

            // The initial capacity is 1,048,576 bytes (1024 × 1024); a MemoryStream grows past
            // this when the output is larger.
            MemoryStream outputStream = new MemoryStream(1048576);
            // Opened outside the try block, but it is closed in finally together with the public
            // key stream.
            privateKeyStream = privateKeyFile.OpenRead();

            try
            {
                publicKeyStream = publicKeyFile.OpenRead();
                // The message carries the default file name and the local time from DateTime.Now,
                // with an empty extra password and the one public key wrapped in an array.
                EncryptFileWithOptions(
                    inputStream,
                    GlobalStrings.DefaultPGPMesasgeFileName,
                    privateKeyStream,
                    password,
                    string.Empty,
                    new Stream[] { publicKeyStream },
                    outputStream,
                    DateTime.Now,
                    asciiArmor,
                    withIntegrityCheck);
            }
            finally
            {
                if (publicKeyStream != null)
                {
                    // The null checks matter because publicKeyStream stays null when opening the
                    // public key file throws.
                    publicKeyStream.Close();
                }

                if (privateKeyStream != null)
                {
                    privateKeyStream.Close();
                }
            }

            // Armored output is ASCII text, so decoding its bytes as UTF-8 gives the message
            // string.
            return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
        }

        /// <summary>
        /// V3 counterpart of SignAndEncryptString: UTF-8 input and armored output, produced through
        /// SignAndEncryptForKeyStreams.
        /// </summary>
        public string SignAndEncryptStringV3(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            PGPLib.CheckEmptyParam(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound"));
            PGPLib.CheckEmptyParam(publicKeyFile, resources.GetString("ErrPublicKeyFileNotFound"));

            Stream privateKeyStream = null;
            Stream publicKeyStream = null;

            bool asciiArmor = true;

            MemoryStream inputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString));

            // The initial buffer is 1 MiB; it expands if the armored message is larger.
            MemoryStream outputStream = new MemoryStream(1048576);
            privateKeyStream = privateKeyFile.OpenRead();

            try
            {
                publicKeyStream = publicKeyFile.OpenRead();
                // Uses the default message file name, the local time, an empty extra password and
                // a single-element key array.
                SignAndEncryptForKeyStreams(inputStream, GlobalStrings.DefaultPGPMesasgeFileName, privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor);
            }
            finally
            {
                if (publicKeyStream != null)
                {
                    // Both key streams are closed here on success and on failure; the memory
                    // streams are left to the garbage collector.
                    publicKeyStream.Close();
                }

                if (privateKeyStream != null)
                {
                    privateKeyStream.Close();
                }
            }

            // Converts the armored bytes back into the returned string.
            return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
        }
        #endregion

        #region Signing
        /// <summary>
        /// Signs <code>fileName</code> into <code>outStream</code> by
        /// using yor private key contained in <code>privateKeyStream</code>.
        /// </summary>
        public void SignFileV3(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // Only the key stream and the output stream are checked; the caller keeps ownership of
            // both, and this method disposes only the input file stream it opens itself.
            PGPLib.CheckEmptyParam(privateKeyStream, resources.GetString("ErrPrivateKeyIsNull"));
            PGPLib.CheckEmptyParam(outStream, resources.GetString("ErrOutputStreamIsNull"));

            using (Stream fileStream = File.OpenRead(fileName))
            {
                // The name recorded in the message is the file's bare name, without its directory.
                SignStreamV3(fileStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }

        /// <summary>
        /// Creates a signed copy of <code>fileName</code> in <code>signedFileName</code> by
        /// using yor private key contained in <code>privateKeyFileName</code>.
        /// </summary>
        public void SignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // Opens the input first, then the key source, then the output; a failure at any step
            // is handled by the same catch block.
            try
            {
                using (Stream fileStream = File.OpenRead(fileName))
                {
                    using (Stream keyStream = PgpConversionHelper.OpenKeySource(privateKeyFileName, resources.GetString("ErrPrivateKeyFileNotFound")))
                    {
                        using (Stream signedStream = File.Create(signedFileName))
                        {
                            SignStream(fileStream, new FileInfo(fileName).Name, keyStream, privateKeyPassword, signedStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Deletes the signed file on failure. If the error occurred before File.Create,
                // any existing file at that path is deleted too.
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// Same as SignFile above, but it delegates to SignStreamV3.
        /// </summary>
        public void SignFileV3(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream fileStream = File.OpenRead(fileName))
                {
                    using (Stream keyStream = PgpConversionHelper.OpenKeySource(privateKeyFileName, resources.GetString("ErrPrivateKeyFileNotFound")))
                    {
                        using (Stream signedStream = File.Create(signedFileName))
                        {
                            SignStreamV3(fileStream, new FileInfo(fileName).Name, keyStream, privateKeyPassword, signedStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Removes the output on failure, then rethrows.
                File.Delete(signedFileName);
                throw e;
            }
        }

        public void SignFile(string fileName, KeyStore.KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // The output is created before the key lookup, so a failed lookup still creates the
            // file and then deletes it in the catch block.
            PGPLib.CheckEmptyParam(keyStore, ResourceHelper.GetString("KeyStoreNullException"));

            try
            {
                using (Stream signedStream = File.Create(signedFileName))
                {
                    using (Stream keyStream = GetSecretKeysStreamByUserId(keyStore, userId))
                    {
                        // Delegates to the Stream-based SignFile, which selects the signing key
                        // from keyStream and opens the input itself.
                        SignFile(fileName, keyStream, privateKeyPassword, signedStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                // Deletes the signed file on any failure, including a missing user ID or a wrong
                // password.
                File.Delete(signedFileName);
                throw e;
            }
        }

        public void SignFile(string fileName, KeyStore.KeyStore keyStore, long keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // Same as the user-ID overload, but the secret key is looked up by numeric key ID.
            PGPLib.CheckEmptyParam(keyStore, ResourceHelper.GetString("KeyStoreNullException"));

            try
            {
                using (Stream signedStream = File.Create(signedFileName))
                {
                    using (Stream keyStream = GetSecretKeyStreamByKeyId(keyStore, keyId))
                    {
                        // keyStream is disposed by its using block after signing.
                        SignFile(fileName, keyStream, privateKeyPassword, signedStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        public void SignFileV3(string fileName, KeyStore.KeyStore keyStore, long keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // V3 variant of the key-ID lookup; the output is created before the key lookup.
            PGPLib.CheckEmptyParam(keyStore, ResourceHelper.GetString("KeyStoreNullException"));

            try
            {
                using (Stream signedStream = File.Create(signedFileName))
                {
                    using (Stream keyStream = GetSecretKeyStreamByKeyId(keyStore, keyId))
                    {
                        // Delegates to the Stream-based SignFileV3, which opens the input file and
                        // signs it with SignStreamV3.
                        SignFileV3(fileName, keyStream, privateKeyPassword, signedStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        public void SignFileV3(string fileName, KeyStore.KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // V3 variant of the user-ID lookup; on failure the output is deleted in the same way.
            PGPLib.CheckEmptyParam(keyStore, ResourceHelper.GetString("KeyStoreNullException"));

            try
            {
                using (Stream signedStream = File.Create(signedFileName))
                {
                    using (Stream keyStream = GetSecretKeysStreamByUserId(keyStore, userId))
                    {
                        SignFileV3(fileName, keyStream, privateKeyPassword, signedStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// Creates a signed copy of <code>dataFile</code> in <code>signedFile</code> by
        /// using yor private key contained in <code>privateKeyFile</code>.
        /// </summary>
        public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            // Each FileInfo is checked for null explicitly, with its own resource message.
            if (dataFile == null)
            {
                throw new ArgumentNullException(resources.GetString("ErrInputFileNotFound"));
            }

            if (privateKeyFile == null)
            {
                throw new ArgumentNullException(resources.GetString("ErrPrivateKeyFileNotFound"));
            }

            if (signedFile == null)
            {
                throw new ArgumentNullException(resources.GetString("ErrOutputFileNotFound"));
            }

            try
            {
                // The output is created before the input is opened, so if the input is missing,
                // the empty output is removed by the catch block.
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream signedStream = signedFile.Create())
                    {
                        using (Stream inputStream = dataFile.OpenRead())
                        {
                            // The message records dataFile.Name, which is the name without its
                            // directory.
                            SignStream(inputStream, dataFile.Name, privateKeyStream, privateKeyPassword, signedStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Uses the full path so the deletion targets the file that signedFile.Create
                // wrote.
                File.Delete(signedFile.FullName);
                throw e;
            }
        }

        /// <summary>
        /// Creates a signed copy of <code>dataFile</code> in <code>signedFile</code> by
        /// using yor private key contained in <code>privateKeyFile</code>.
        /// </summary>
        public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            // Same null checks as SignFile, before any file is touched.
            if (dataFile == null)
            {
                throw new ArgumentNullException(resources.GetString("ErrInputFileNotFound"));
            }

            if (privateKeyFile == null)
            {
                throw new ArgumentNullException(resources.GetString("ErrPrivateKeyFileNotFound"));
            }

            if (signedFile == null)
            {
                throw new ArgumentNullException(resources.GetString("ErrOutputFileNotFound"));
            }

            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream signedStream = signedFile.Create())
                    {
                        using (Stream inputStream = dataFile.OpenRead())
                        {
                            // Differs from SignFile only in delegating to SignStreamV3.
                            SignStreamV3(inputStream, dataFile.Name, privateKeyStream, privateKeyPassword, signedStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Removes the output on failure, then rethrows.
                File.Delete(signedFile.FullName);
                throw e;
            }
        }

        /// <summary>
        /// Reads the signing key from the given stream first, so a bad key or password fails before
        /// the input file is opened.
        /// </summary>
        public void SignFile(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            PGPLib.CheckEmptyParam(privateKeyStream, ResourceHelper.GetString("SecretKeyStreamIsNull"));

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            using (Stream fileStream = File.OpenRead(fileName))
            {
                // The chosen secret key is serialized with GetEncoded into a memory stream, so
                // SignStream receives only that one key rather than the original stream.
                Stream secretKeyStream = new MemoryStream(secretKey.GetEncoded());

                try
                {
                    SignStream(fileStream, new FileInfo(fileName).Name, secretKeyStream, privateKeyPassword, outStream, asciiArmor);
                }
                finally
                {
                    // The in-memory key copy is closed even if signing throws; the caller-owned
                    // privateKeyStream and outStream are not closed here.
                    secretKeyStream.Close();
                }
            }
        }

        /// <summary>
        /// Create a signed version of <code>stringToSign</code> using yor private key contained in
        /// <code>privateKeyFile</code>.
        /// </summary>
        public string SignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword)
        {
            // Opens the key file and disposes it once the stream-based SignString has returned.
            PGPLib.CheckEmptyParam(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound"));

            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                return SignString(stringToSign, privateKeyStream, privateKeyPassword);
            }
        }
        #endregion


        #region Verification
        /// <summary>
        /// Verify that <code>signedString</code> is a signed version of some file
        /// using correspondend Public Key contained in <code> publicKeyFile</code>.
        /// In case we have signature, the original file text is stored in <code>plainText</code>.
        /// </summary>
        public SignatureCheckResult VerifyString(string signedString, FileInfo publicKeyFile, out string plainText)
        {
            // The key file is checked for null before the signed text is opened as a stream.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(ResourceHelper.GetString("ErrPublicKeyFileNotFound"));
            }

            // The signed text goes through PgpConversionHelper.OpenKeySource, the same helper used
            // for key paths, with ErrSignedStringIsNull as its error text.
            using (Stream signedStream = PgpConversionHelper.OpenKeySource(signedString, ResourceHelper.GetString("ErrSignedStringIsNull")))
            {
                // The extracted content is collected in this 1 MiB initial buffer, which grows if
                // needed.
                MemoryStream outputStream = new MemoryStream(1048576);
                try
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        SignatureCheckResult result = VerifyStream(signedStream, publicKeyStream, outputStream);
                        // plainText must be read from the buffer before finally disposes it; the
                        // out parameter is assigned only when verification returns normally.
                        plainText = PgpConversionHelper.MemoryStreamWrittenToString(outputStream);
                        return result;
                    }
                }
                finally
                {
                    outputStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Verifies that <code>dataFile</code> is a signed version of some file
        /// using correspondend Public Key contained in <code> publicKeyFileName</code>.
        /// </summary>
        public SignatureCheckResult VerifyFile(string dataFileName, string publicKeyFileName)
        {
            // Delegates directly, so this two-argument VerifyFile checks the signature but writes
            // none of the signed content.
            return VerifyFileWithoutExtracting(dataFileName, publicKeyFileName);
        }

        /// <summary>
        /// Verifies that <code>dataFile</code> is a signed version of some file
        /// using correspondend Public Key contained in <code> publicKeyFileName</code>.
        /// </summary>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, string publicKeyFileName)
        {
            // The public key is opened first, then the data file, and both are disposed when
            // VerifyStream returns.
            using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFileName, resources.GetString("ErrPublicKeyFileNotFound")))
            {
                using (Stream dataStream = PgpConversionHelper.OpenKeySource(dataFileName, resources.GetString("ErrInputFileNotFound")))
                {
                    return VerifyStream(dataStream, publicKeyStream);
                }
            }
        }

        /// <summary>
        /// Verifies that <code>dataFile</code> is a signed version of some file
        /// using correspondend Public Key contained in <code> publicKeyFileName</code>.
        /// </summary>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, string publicKeyFileName, string privateKeyFile, string privateKeyPassword)
        {
            // Takes a private key in addition to the public key and passes both to
            // VerifyStreamCore.
            using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFileName, resources.GetString("ErrPublicKeyFileNotFound")))
            {
                using (Stream dataStream = PgpConversionHelper.OpenKeySource(dataFileName, resources.GetString("ErrInputFileNotFound")))
                {
                    using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, resources.GetString("ErrPrivateKeyFileNotFound")))
                    {
                        // The content is written to a DiscardStream and dropped, so only the check
                        // result is returned.
                        return VerifyStreamCore(dataStream, publicKeyStream, new DiscardStream(), privateKeyStream, privateKeyPassword);
                    }
                }
            }
        }

        /// <summary>
        /// Verifies that <code>dataFile</code> is a signed version of some file
        /// using correspondend Public Key contained in <code> publicKeyFileName</code>.
        /// <code>outputFileName</code> receives the signed content.
        /// </summary>
        public SignatureCheckResult VerifyFile(string dataFileName, string publicKeyFileName, string outputFileName)
        {
            // Tracks whether this call created the output file, so a failure before that point
            // does not delete an unrelated file at the same path.
            bool outputCreated = false;
            try
            {
                using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFileName, resources.GetString("ErrPublicKeyFileNotFound")))
                {
                    using (Stream dataStream = PgpConversionHelper.OpenKeySource(dataFileName, resources.GetString("ErrInputFileNotFound")))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Set right after File.Create succeeds, so the catch block deletes
                            // only a file this call created.
                            outputCreated = true;
                            return VerifyStream(dataStream, publicKeyStream, outputStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                {
                    // Reached only when verification failed after the output existed; the partial
                    // content is removed.
                    File.Delete(outputFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// Verifies that <code>dataFile</code> is a signed version of some file
        /// using correspondend Public Key contained in <code> KeyStore</code>.
        /// <code>outputFileName</code> receives the signed content.
        /// </summary>
        public SignatureCheckResult VerifyFile(string dataFileName, KeyStore.KeyStore keyStore, string outputFileName)
        {
            // Same cleanup rule as the path overload: the output is deleted only if this call
            // created it.
            bool outputCreated = false;
            try
            {
                // The data file is opened with File.OpenRead; the signer's key is resolved from
                // keyStore inside VerifyStream.
                using (Stream dataStream = File.OpenRead(dataFileName))
                {
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        outputCreated = true;
                        // The signed content goes to outputStream, and the result of the signature
                        // check is returned.
                        return VerifyStream(dataStream, keyStore, outputStream);
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                {
                    File.Delete(outputFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// Verifies without keeping the content, using a private key password for the key store.
        /// </summary>
        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore.KeyStore keyStore, string privateKeyPassword)
        {
            using (Stream dataStream = File.OpenRead(dataFileName))
            {
                // The stream is disposed once VerifyStreamWithoutExtracting returns.
                return VerifyStreamWithoutExtracting(dataStream, keyStore, privateKeyPassword);
            }
        }

        public SignatureCheckResult VerifyFile(string dataFileName, KeyStore.KeyStore keyStore)
        {
            // Delegates directly, so no content is written.
            return VerifyFileWithoutExtracting(dataFileName, keyStore);
        }

        public SignatureCheckResult VerifyFileWithoutExtracting(string dataFileName, KeyStore.KeyStore keyStore)
        {
            using (Stream dataStream = File.OpenRead(dataFileName))
            {
                try
                {
                    // Verifies against keys held in the store without writing out the content.
                    return VerifyStreamWithoutExtracting(dataStream, keyStore);
                }
                catch (WrongPrivateKeyException ex)
                {
                    // A WrongPrivateKeyException becomes a FileIsEncryptedException with the same
                    // message, signalling that the input is encrypted and not just signed.
                    throw new FileIsEncryptedException(ex.Message);
                }
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Encrypts a single file as is; a directory is first packed into a temporary archive that
        /// is deleted after encryption.
        /// </summary>
        private void EncryptFileOrDirectory(FileInfo inputFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            bool isTemporaryFile = false;
            FileInfo fileToSign = inputFile;

            // Tests the Directory flag bitwise, because Attributes can carry several flags at
            // once.
            if ((inputFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                isTemporaryFile = true;
                // The archive path is built from the output's base name plus "___tmpfile" in the
                // temp directory, the same scheme SignAndEncryptFiles uses.
                string tmpFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + "___tmpfile");
                fileToSign = new FileInfo(tmpFilePath);
                MultiFileWriter archiver = new MultiFileWriter(fileToSign.Create());
                archiver.ProgressChanged += new EventHandler<ProgressEventArgs>(LogFromSource);

                // Adds the whole directory as one entry and passes the instance's deleteInputAfter
                // setting to AddFile.
                archiver.AddFile(new ArchiveEntry(inputFile), deleteInputAfter);
                archiver.Save();
            }

            try
            {
                // isTemporaryFile tells InternalEncryptFile that the input is an archive and not
                // the user's own file.
                InternalEncryptFile(fileToSign, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTemporaryFile);
            }
            finally
            {
                // The temporary archive, when one was made, is removed once encryption ends.
                if (isTemporaryFile)
                {
                    fileToSign.Delete();
                }
            }
        }

        /// <summary>
        /// Loads every public key file with ReadPublicKeys and encrypts the input for all of them;
        /// isTemporaryFile is passed through unchanged.
        /// </summary>
        private void EncryptFileWithPublicKeyFiles(FileInfo inputFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool isTemporaryFile)
        {
            PgpPublicKey[] publicKeys = ReadPublicKeys(publicKeyFiles);
            InternalEncryptFile(inputFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTemporaryFile);
        }

        #endregion
    }
}
