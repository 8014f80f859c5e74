using System;
using System.Collections;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

using CalvoRia.BC;
using CalvoRia.Tar;
namespace CalvoRia.Pgp
{

    /// <summary>
    /// The main PGPLib class, This is the only one you will need to use to encrypt or
    /// decrypt documents with openpgp.
    /// It uses CalvoRia Tar component for it's tar operations
    /// </summary>
    public partial class PGPLib : IDisposable
    {
        /// <summary> Decrypt the passed in file password-based encrypted.</summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public String DecryptFilePBE(String encryptedFile, String password, String outputFileName)
        {
            // Both names are checked before any stream is opened, so an empty argument fails
            // before the output file is created or truncated.
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(outputFileName, "outputFileName");

            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFileName);

            try
            {
                // The source goes through ReadFileOrAsciiString instead of File.Open, so it is
                // opened the same way as key sources in this class.
                using (Stream encryptedFileStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                using (Stream outputStream = File.Create(outputFileName))
                {
                    // The output is created before decryption starts, so a wrong password or a
                    // damaged message still leaves a file on disk; the catch block below removes
                    // it.
                    return DecryptStreamPBE(encryptedFileStream, password, outputStream);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure removes the partial output. A failing delete is ignored on purpose,
                // so the decryption error reaches the caller rather than the file system error.
                try
                {
                    File.Delete(outputFileName);
                }
                catch (System.Exception)
                {

                }

                // PGP errors are wrapped by BaseLib.newPGPException, so callers see the library's
                // own exception type. Every other exception is rethrown without wrapping.
                if (ex is PgpException)
                {
                    throw BC.BaseLib.newPGPException((PgpException)ex);
                }
                else
                {
                    throw ex;
                }
            }



        }

        /// <summary>
        /// The key source is opened first and stays open for the whole decryption, because the
        /// overload below reads it as a stream.
        /// </summary>
        public String DecryptFile(String encryptedFile, String privateKeyFile, String privateKeyPassword, String outputFileName)
        {
            using (Stream privateKey = BC.BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                return this.DecryptFile(encryptedFile, privateKey, privateKeyPassword, outputFileName);
            }
        }

        /// <summary>Decrypt the passed in File (the full message including the encrypted signatures, not detached) using the passed in key.
        /// The method will return the passed in file with all opengpg structural information stripped (passphrase
        /// headers, signature and encryption information). This is the real message to be read.
        /// </summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        /// 
        public String DecryptFile(String encryptedFile, Stream privateKeyStream, String privateKeyPassword, String outputFileName)
        {
            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFileName);
            // Both branches share one catch, but cleanup only happens when the caller gave an
            // output name.
            try
            {
                // When no output name is given, the output goes next to the encrypted file, named
                // without its last extension. For example "C:\in\report.txt.pgp" gives
                // "C:\in\report.txt", and "data.pgp" gives "data". A file without an extension
                // needs an explicit output name, because the derived path would be its own.
                if (string.IsNullOrEmpty(outputFileName))
                {
                    FileInfo encryptedFileInfo = new FileInfo(encryptedFile);
                    string derivedOutputFileName = Path.Combine(encryptedFileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(encryptedFileInfo.Name));
                    if (string.Equals(derivedOutputFileName, encryptedFileInfo.FullName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("Please specify an output file name for a file without extension.", "outputFileName");
                    }
                    using (Stream encryptedFileStream = BC.BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                    using (Stream outputStream = File.Create(derivedOutputFileName))
                    {
                        return DecryptStream(encryptedFileStream, privateKeyStream, privateKeyPassword, outputStream);
                    }
                }
                else
                {
                    using (Stream encryptedFileStream = BC.BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        return DecryptStream(encryptedFileStream, privateKeyStream, privateKeyPassword, outputStream);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A derived output name is never deleted on failure. Only an output path given by
                // the caller is cleaned up.
                if (!string.IsNullOrEmpty(outputFileName))
                {
                    // A failing delete is swallowed, so the decryption error is the one that
                    // propagates.
                    try
                    {
                        File.Delete(outputFileName);
                    }
                    catch (System.Exception)
                    {
                    }
                }
                throw ex;
            }
        }

        public String DecryptString(String encryptedString, FileInfo privateKeyFile, String privateKeyPassword)
        {
            // The FileInfo is checked before Open, so a null argument gives a parameter error
            // instead of a NullReferenceException.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            // FileShare.ReadWrite lets the key file be read while another process still holds it
            // open for writing.
            using (Stream privateKey = privateKeyFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return DecryptString(encryptedString, privateKey, privateKeyPassword);
            }
        }

        /// <summary> Encrypt the passed in file(s) with the passed in passphrase.</summary>
        /// <param name="dataFiles">array of file strings that should be archived</param>
        /// <param name="password">passphrase or password</param>
        /// <param name="outputFileName">resulting file name</param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.ArgumentException">Thrown if <code>dataFiles</code>is an empty array</exception>
        public void EncryptFilesWithPassword(String[] dataFiles, String password, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            //the initial state when there are no files to be archived
            if (dataFiles.Length == 0)
            {
                // An empty array is rejected here. A null array throws NullReferenceException on
                // .Length before this check.
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            // A single file is encrypted directly under its own name. Two or more files are first
            // packed into one tar, and the tar's name is the one stored in the message.
            bool isTar = false;
            FileInfo oneFile = new FileInfo(dataFiles[0]);
            FileInfo outputTempTar = null;

            if (dataFiles.Length > 1)
            {
                isTar = true;
                // The temporary tar takes the output's base name in TempFolderLocation. For
                // example, output "out.pgp" gives "<TempFolderLocation>\out.tar". Two calls at the
                // same time with the same output name share this path.
                outputTempTar = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFileName) + ".tar"));
                TarWriter tarOut = new TarWriter(outputTempTar.Create());
                try
                {
                    tarOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (string dataFile in dataFiles)
                    {
                        tarOut.writeFileEntry(new TarEntry(new FileInfo(dataFile)));
                    }
                }
                catch
                {
                    tarOut.close();
                    outputTempTar.Delete();
                    throw;
                }
                // The tar must be closed before it is reopened for reading below, so that all
                // entries are written out.
                tarOut.close();
                oneFile = outputTempTar;
            }

            // ContentType is an instance setting. It is saved here and restored in finally, so
            // forcing Binary for a tar never outlives this call, even when encryption throws.
            ContentDataType temp = this.ContentType;
            try
            {

                if (isTar)
                {
                    // A tar archive is binary data, so it is always encrypted as Binary, whatever
                    // content type the caller set.
                    this.ContentType = ContentDataType.Binary;
                }
                using (Stream outputStream = File.Create(outputFileName))
                using (Stream fileStream = oneFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // isTar is passed through so the encrypted message can mark its content as a
                    // tar archive. The null arguments leave out the public key and the last
                    // option.
                    InternalEncryptStreamPBE(fileStream, oneFile.Name, null, password, outputStream, asciiArmor, withIntegrityCheck, isTar, null);
                }
            }
            catch (PgpException e)
            {
                // Only a PgpException removes the output file. I/O errors keep the partial output
                // and propagate unchanged.
                try
                {
                    File.Delete(outputFileName);
                }
                catch (System.Exception)
                {

                }
                throw BC.BaseLib.newPGPException(e);
            }
            finally
            {
                this.ContentType = temp;
                // The temporary tar exists only when more than one file was given, and it is
                // removed whether encryption succeeded or not.
                if (outputTempTar != null)
                {
                    outputTempTar.Delete();
                }
            }




        }

        /// <summary>
        /// This is the FileInfo version of the method above, with the same steps. The only
        /// difference is that the output FileInfo creates and deletes the file itself.
        /// </summary>
        public void EncryptFilesWithPassword(FileInfo[] dataFiles, String password, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            //the initial state when there are no files to be archived
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            bool isTar = false;
            FileInfo oneFile = dataFiles[0];
            FileInfo outputTempTar = null;

            if (dataFiles.Length > 1)
            {
                isTar = true;
                // The temporary tar name comes from outputFile.Name, so a null outputFile fails
                // here only when several files are given.
                outputTempTar = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
                TarWriter tarOut = new TarWriter(outputTempTar.Create());
                try
                {
                    tarOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo dataFile in dataFiles)
                    {
                        tarOut.writeFileEntry(new TarEntry(dataFile));
                    }
                }
                catch
                {
                    tarOut.close();
                    outputTempTar.Delete();
                    throw;
                }
                tarOut.close();
                oneFile = outputTempTar;
            }

            ContentDataType temp = this.ContentType;
            try
            {

                if (isTar)
                {
                    this.ContentType = ContentDataType.Binary;
                }
                using (Stream outputStream = outputFile.Create())
                using (Stream fileStream = oneFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The stored file name is the data file's own name, or the temporary tar's
                    // name when several files are packed.
                    InternalEncryptStreamPBE(fileStream, oneFile.Name, null, password, outputStream, asciiArmor, withIntegrityCheck, isTar, null);
                }
            }
            catch (PgpException e)
            {
                try
                {
                    // The output is removed only for PGP errors. The original error propagates
                    // even if the delete fails.
                    outputFile.Delete();
                }
                catch (System.Exception)
                {

                }
                throw BC.BaseLib.newPGPException(e);
            }
            finally
            {
                this.ContentType = temp;
                if (outputTempTar != null)
                {
                    outputTempTar.Delete();
                }
            }




        }

        /// <summary> Encrypt the file located at publicKeyFile with the passphrase phrase.</summary>
        /// <param name="dataFileName">input filename</param>
        /// <param name="publicKeyFile">string of publicKeyFile location</param>
        /// <param name="passphrase">passphrase to encrypt with</param>
        /// <param name="outputFileName">output file generated name</param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFilePBE(String dataFileName, String publicKeyFile, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // The key source is opened here and disposed after the overload has read it, so the
            // overload must not keep the stream.
            using (Stream publicKeyFileStream = BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                EncryptFilePBE(dataFileName, publicKeyFileStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        public void EncryptFileWithPassword(String dataFileName, KeyStore keyStore, long keyId, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This is an alias that forwards to the matching EncryptFilePBE overload with the same
            // arguments.
            EncryptFilePBE(dataFileName, keyStore, keyId, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
        }


        public void EncryptFilePBE(String dataFileName, KeyStore keyStore, long keyId, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // The keyStore is checked before a public ring stream is built from it.
            CheckEmptyParam(keyStore, "keyStore");

            // The key with keyId is exported from the store as a public ring stream, so it can go
            // through the same stream-based overload as key files.
            using (Stream publicKeyFileStream = createPublicRingStream(keyStore, keyId))
            {
                EncryptFilePBE(dataFileName, publicKeyFileStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        public void EncryptFileWithPassword(String dataFileName, KeyStore keyStore, String userId, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(dataFileName, keyStore, userId, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
        }

        public void EncryptFilePBE(String dataFileName, KeyStore keyStore, String userId, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");

            // Keys are selected by userId here. The stream is disposed once encryption is done.
            using (Stream publicKeyFileStream = createPublicRingStream(keyStore, userId))
            {
                EncryptFilePBE(dataFileName, publicKeyFileStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Convenient method which does all file existence checks and creates FileInfos if not exists 
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException" />
        public void EncryptFilePBE(String dataFileName, String passphrase, String outputFileName, bool asciiArmor = false)
        {
            // The default for integrity checking is the instance field integrityCheck, not a fixed
            // value.
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, this.integrityCheck);
        }

        /// <summary>
        /// Convenient method which does all file existence checks and creates FileInfos if not exists 
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException" />
        public void EncryptFileWithPassword(String dataFileName, String passphrase, String outputFileName, bool asciiArmor = false)
        {
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, this.integrityCheck);
        }

        /// <summary>
        /// Convenient method which does all file existence checks and creates FileInfos if not exists 
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException" />
        public void EncryptFilePBE(String dataFileName, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Convenient method which does all file existence checks and creates FileInfos if not exists 
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException" />
        public void EncryptFileWithPassword(String dataFileName, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }


        /// <summary> Encrypt the file located at publicKeyFile File with the passphrase phrase.</summary>
        /// <param name="dataFileName">input filename</param>
        /// <param name="publicKeyFile">string of publicKeyFile location</param>
        /// <param name="passphrase">passphrase to encrypt with</param>
        /// <param name="outputFileName">output file generated name</param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFileWithPasword(String dataFileName, Stream publicKeyStream, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(dataFileName, publicKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
        }


        /// <summary> Encrypt the file located at publicKeyFile with the passphrase phrase.</summary>
        /// <param name="dataFileName">input filename</param>
        /// <param name="publicKeyFile">string of publicKeyFile location</param>
        /// <param name="passphrase">passphrase to encrypt with</param>
        /// <param name="outputFileName">output file generated name</param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFilePBE(String dataFileName, Stream publicKeyStream, String passphrase, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // All three arguments are checked before the output file is created, so bad input
            // never truncates an existing output.
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(outputFileName, "outputFileName");

            try
            {
                // The output is created before the input is opened, so a missing input file still
                // leaves an empty output. PgpException cleanup below does not cover that
                // FileNotFoundException.
                using (Stream outputStream = File.Create(outputFileName))
                using (Stream fileStream = File.Open(dataFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the file name without its folder is embedded in the message.
                    FileInfo fileInfo = new FileInfo(dataFileName);
                    // This call gets both the public key stream and the passphrase, so the message
                    // is encrypted for both.
                    EncryptStreamPBE(fileStream, fileInfo.Name, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);

                }
            }
            catch (PgpException e)
            {
                // Cleanup runs only for PgpException. A failing delete is ignored so the PGP error
                // still surfaces.
                try
                {
                    File.Delete(outputFileName);
                }
                catch (System.Exception)
                {

                }
                throw BC.BaseLib.newPGPException(e);
            }


        }

        /// <summary> Encrypt the file located at publicKeyFile with the passphrase phrase.</summary>
        /// <param name="dataFileName">input filename</param>
        /// <param name="publicKeyFile">string of publicKeyFile location</param>
        /// <param name="passphrase">passphrase to encrypt with</param>
        /// <param name="outputFileName">output file generated name</param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFile(String dataFileName, String publicKeyFileName, String passphrase, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            // This forwards to EncryptFilePBE, so this EncryptFile overload also takes a
            // passphrase together with the public key file.
            this.EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);

        }

        /// <summary> Encrypt the file file with the passphrase phrase.</summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFilePBE(FileInfo dataFile, String passphrase, FileInfo outputFile, bool asciiArmor)
        {
            this.EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, this.integrityCheck);
        }

        /// <summary> Encrypt the file file located at dataFileName with the passphrase phrase.</summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFileWithPassword(FileInfo dataFile, String passphrase, FileInfo outputFile, bool asciiArmor = false)
        {
            this.EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, this.integrityCheck);
        }

        /// <summary> 
        /// Encrypt the file file located at dataFileName with the passphrase phrase.
        /// </summary>
        /// <exception cref="System.IO.IOException" />
        /// <exception cref="CalvoRia.Tar.TarException" />
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException" />
        /// <exception cref="System.Security.SecurityException" />
        public void EncryptFileWithPassword(FileInfo dataFile, String passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, withIntegrityCheck);
        }

        /// <summary> Encrypt the file file located at dataFileName with the passphrase phrase.</summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFilePBE(FileInfo dataFile, String passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // The output is checked before the data file, so when both are null the error names
            // outputFile.
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            FileInfo theFile = dataFile;
            // in case of archive we need to tar the entire folder
            if ((dataFile.Attributes & (FileAttributes.Directory)) == FileAttributes.Directory)
            {

                // The folder is packed into a temporary tar named after the output, for example
                // output "docs.pgp" gives "<TempFolderLocation>\docs.tar".
                FileInfo tarFile = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
                TarWriter tarOut = new TarWriter(tarFile.Create());
                try
                {
                    tarOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    // includeBaseFolder controls whether the folder itself becomes the top entry in
                    // the tar, or only its contents.
                    tarOut.writeFileEntry(new TarEntry(dataFile), this.includeBaseFolder);
                }
                catch
                {
                    tarOut.close();
                    tarFile.Delete();
                    throw;
                }
                // The tar is closed before reading, so all entries are written before it is
                // encrypted.
                tarOut.close();
                theFile = tarFile;

            }

            try
            {
                // The input is opened before the output is created, so a missing or locked input
                // never creates or truncates the output file.
                using (Stream fileStream = theFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream outputStream = outputFile.Create())
                {
                    // The tar's name, not the folder name, is stored in the message when a folder
                    // is encrypted. ContentType is not forced to Binary on this path.
                    EncryptStreamPBE(fileStream, theFile.Name, passphrase, outputStream, asciiArmor, withIntegrityCheck);

                }
            }
            finally
            {
                // Reference inequality marks a temporary tar, because theFile is only replaced
                // when a tar was built. The caller's own file is never deleted.
                if (theFile != dataFile)
                {
                    theFile.Delete();
                }
            }
        }

        /// <summary> Encrypt the passed in file armored with the public key readable from the passed in file</summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFile(String dataFileName, String publicKeyFile, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {

            // The key source may be a file path or an ASCII key string, and it stays open only
            // while the overload reads it.
            using (Stream publicKeyFileStream = BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                EncryptFile(dataFileName, publicKeyFileStream, outputFileName, asciiArmor, withIntegrityCheck);
            }

        }

        /// <summary>Encrypt the passed in file armored with the public key readed from the passed in stream</summary>
        public void EncryptFile(String dataFileName, Stream publicKeyStream, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            // Exactly one encryption key is taken from the stream and becomes the single
            // recipient.
            PgpPublicKey encKey = ReadPublicKeyForEncryption(publicKeyStream);

            // The trailing null leaves the last InternalEncryptFile option unset. Input and output
            // are wrapped in FileInfo without any existence check here.
            InternalEncryptFile(
                new FileInfo(dataFileName),
                new PgpPublicKey[] { encKey },
                new FileInfo(outputFileName),
                asciiArmor,
                withIntegrityCheck,
                null);
        }
        public void EncryptFile(String dataFileName, KeyStore keyStore, String userId, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            // Arguments are checked before the key store is searched, so a missing store fails as
            // a parameter error.
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            // All encryption keys matching userId become recipients, so one call can encrypt for
            // several keys.
            PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, userId);

            InternalEncryptFile(
                new FileInfo(dataFileName),
                publicKeys,
                new FileInfo(outputFileName),
                asciiArmor,
                withIntegrityCheck,
                null);
        }

        public void EncryptFile(String dataFileName, KeyStore keyStore, String[] encryptionKeysUserIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            // Each user ID in the array adds its keys to the recipient list.
            PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);

            InternalEncryptFile(
                new FileInfo(dataFileName),
                publicKeys,
                new FileInfo(outputFileName),
                asciiArmor,
                withIntegrityCheck,
                null);


        }

        public void EncryptFile(String dataFileName, KeyStore keyStore, long keyId, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            // The single keyId is wrapped in an array so the multi-key lookup can be reused.
            PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, new long[] { keyId });

            InternalEncryptFile(
                new FileInfo(dataFileName),
                publicKeys,
                new FileInfo(outputFileName),
                asciiArmor,
                withIntegrityCheck,
                null);
        }

        /// <summary> Encrypts file(s) by the multiple public keys, and name it outputFileName</summary>
        /// <param name="dataFileName">input filename</param>
        /// <param name="publicKeysStreams">array of public keys, which will be used for encryption public keys can match the length of data files, however the
        /// preferred approach is only single public key in this array, used to encrypt all data files. </param>
        /// <param name="outputFileName">output filename </param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFile(String dataFileName, Stream[] publicKeysStreams, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            // One encryption key is read from each stream, in order. An empty array gives an empty
            // recipient list here.
            IList encryptKeyRings = BaseLib.CreateArrayList();
            foreach (Stream stream in publicKeysStreams)
            {
                PgpPublicKey encKey = ReadPublicKeyForEncryption(stream);
                encryptKeyRings.Add(encKey);
            }

            // The untyped list is converted to a typed array, because InternalEncryptFile takes
            // PgpPublicKey[].
            PgpPublicKey[] encKeys = BaseLib.ToArray<PgpPublicKey>(encryptKeyRings);


            InternalEncryptFile(
                new FileInfo(dataFileName),
                encKeys,
                new FileInfo(outputFileName),
                asciiArmor,
                withIntegrityCheck, null);
        }



        /// <summary> Encrypts file by the multiple public keys, and name it outputFileName</summary>
        /// <param name="dataFileName">input filename</param>
        /// <param name="publicKeyFiles">array of public keys, which will be used for encryption public keys can match the length of data files, however the
        /// preferred approach is only single public key in this array, used to encrypt all data files. </param>
        /// <param name="outputFileName">output filename </param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFile(String dataFileName, String[] publicKeyFiles, String outputFileName, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            CheckEmptyParam(outputFileName, "outputFileName");

            IList encryptKeyRings = BaseLib.CreateArrayList();
            foreach (string publicKeyFile in publicKeyFiles)
            {
                // The name used in errors is the key source itself, for example
                // "publicKeyFiles[C:\keys\a.asc]", not its index.
                using (Stream publicKeyFileStream = BC.BaseLib.ReadFileOrAsciiString(publicKeyFile, string.Format("publicKeyFiles[{0}]", publicKeyFile)))
                {
                    PgpPublicKey encKey = ReadPublicKeyForEncryption(publicKeyFileStream);

                    encryptKeyRings.Add(encKey);
                }
            }

            PgpPublicKey[] encKeys = BaseLib.ToArray<PgpPublicKey>(encryptKeyRings);

            // The data is read through ReadFileOrAsciiString, like the key sources, rather than
            // with File.Open.
            using (Stream inputFileStream = BC.BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
            using (Stream outputFileStream = File.Create(outputFileName))
            {
                // defaultFileNameLabel is stored as the file name instead of the real one, and the
                // data is never marked as tar.
                InternalEncryptStream(inputFileStream, this.defaultFileNameLabel, encKeys, outputFileStream, asciiArmor, withIntegrityCheck, false, null);
            }

          
        }

        /// <summary> Encrypts file by the multiple public keys, and name it outputFileName</summary>
        /// <param name="dataFile">input file</param>
        /// <param name="publicKeyFile">public key file, which will be used for encryption</param>
        /// <param name="outputFile">output file </param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor = false, bool withIntegrityCheck = true)
        {
            // Null checks run in argument order before anything is read, so the first null
            // argument is the one reported.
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

            // A single file and a single key go through the multi-file path, which skips tar
            // packing when the array has one element.
            this.EncryptFiles(new FileInfo[] { dataFile }, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck);



        }

        /// <summary>
        /// Encrypts file(s) by  multiple public keys, and name it outputFileName
        /// </summary>
        /// <param name="dataFiles">input filenames</param>
        /// <param name="publicKeyFiles">array of public keys, which will be used for encryption public keys can match the length of data files, however the
        /// preferred approach is only single public key in this array, used to encrypt all data files. </param>
        /// <param name="outputFileName">output filename </param>
        /// <param name="asciiArmor">asciiArmor</param>
        /// <param name="withIntegrityCheck">withIntegrityCheck</param>
        /// 
        ///   <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFiles(String[] dataFiles, String[] publicKeyFiles, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Paths are only wrapped in FileInfo here. Missing files surface later, when they are
            // opened.
            IList publicKeyFileList = BaseLib.CreateArrayList();
            foreach (string publicKeyFile in publicKeyFiles)
            {
                FileInfo fileInfo = new FileInfo(publicKeyFile);
                publicKeyFileList.Add(fileInfo);
            }

            FileInfo[] publicKeyFileInfos = BaseLib.ToArray<FileInfo>(publicKeyFileList);

            IList dataFilesList = BaseLib.CreateArrayList();
            foreach (string dataFile in dataFiles)
            {
                dataFilesList.Add(new FileInfo(dataFile));
            }
            FileInfo[] dataFileInfos = BaseLib.ToArray<FileInfo>(dataFilesList);
            // Argument order is kept, so the first data file decides the stored name when no tar
            // is built.
            this.EncryptFiles(dataFileInfos, publicKeyFileInfos, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);


        }

        public void EncryptFiles(String[] dataFiles, KeyStore keyStore, String[] recipientUserIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {

            // An empty data set is rejected before the key store is searched.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }
            // Recipients are resolved before the tar is written, so an unknown user ID fails
            // without creating a temporary file.
            PgpPublicKey[] encryptKeyRings = this.ReadPublicKeysForEncryption(keyStore, recipientUserIds);
            IList dataFilesList = BaseLib.CreateArrayList();
            foreach (string dataFile in dataFiles)
            {
                dataFilesList.Add(new FileInfo(dataFile));
            }
            FileInfo[] dataFileInfos = BaseLib.ToArray<FileInfo>(dataFilesList);

            bool isTar = false;

            FileInfo oneFile = dataFileInfos[0];
            FileInfo outputTempTar = null;

            // Packing uses the same rule as the other overloads: two or more files become a
            // temporary tar, and one file is encrypted as is.
            if (dataFiles.Length > 1)
            {
                isTar = true;
                outputTempTar = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFileName) + ".tar"));
                TarWriter tarOut = new TarWriter(outputTempTar.Create());
                try
                {
                    tarOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo dataFile in dataFileInfos)
                    {
                        tarOut.writeFileEntry(new TarEntry(dataFile));
                    }
                }
                catch
                {
                    tarOut.close();
                    outputTempTar.Delete();
                    throw;
                }
                tarOut.close();
                oneFile = outputTempTar;
            }

            ContentDataType temp = this.ContentType;
            try
            {

                // Binary is forced only for tar content. ContentType is restored in finally.
                if (isTar)
                {
                    this.ContentType = ContentDataType.Binary;
                }

                FileInfo realOutputFile = new FileInfo(outputFileName);

                InternalEncryptFile(
                    oneFile,
                    encryptKeyRings,
                    realOutputFile,
                    asciiArmor,
                    withIntegrityCheck,
                    isTar,
                    null);
            }
            finally
            {
                this.ContentType = temp;
                if (outputTempTar != null)
                {
                    outputTempTar.Delete();
                }
            }



        }

        public void EncryptFiles(String[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            IList dataFilesList = BaseLib.CreateArrayList();
            // Keys are resolved before any tar is written, so lookup failures leave no temporary
            // file.
            PgpPublicKey[] encryptKeyRings = this.ReadPublicKeysForEncryption(keyStore, recipientKeyIds);
            foreach (string dataFile in dataFiles)
            {
                dataFilesList.Add(new FileInfo(dataFile));
            }
            FileInfo[] dataFileInfos = BaseLib.ToArray<FileInfo>(dataFilesList);

            bool isTar = false;

            FileInfo oneFile = dataFileInfos[0];
            FileInfo outputTempTar = null;

            if (dataFiles.Length > 1)
            {
                isTar = true;
                outputTempTar = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFileName) + ".tar"));
                TarWriter tarOut = new TarWriter(outputTempTar.Create());
                try
                {
                    tarOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo dataFile in dataFileInfos)
                    {
                        tarOut.writeFileEntry(new TarEntry(dataFile));
                    }
                }
                catch
                {
                    tarOut.close();
                    outputTempTar.Delete();
                    throw;
                }
                tarOut.close();
                oneFile = outputTempTar;
            }
            ContentDataType temp = this.ContentType;
            try
            {

                if (isTar)
                {
                    this.ContentType = ContentDataType.Binary;
                }

                FileInfo realOutputFile = new FileInfo(outputFileName);

                InternalEncryptFile(
                    oneFile,
                    encryptKeyRings,
                    realOutputFile,
                    asciiArmor,
                    withIntegrityCheck,
                    isTar,
                    null);
            }
            finally
            {
                this.ContentType = temp;
                if (outputTempTar != null)
                {
                    outputTempTar.Delete();
                }
            }

        }


        /// <summary> Encrypt the passed in file armored using public keys readable from the passed in stream</summary>
        /// <exception cref="System.IO.IOException">System.IO.IOException</exception>
        /// <exception cref="CalvoRia.Tar.TarException">CalvoRia.Tar.TarException</exception>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        /// <exception cref="System.Security.SecurityException">System.Security.SecurityException
        /// 	</exception>
        public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {

            // A null outputFile throws here only when a tar name has to be derived, that is, with
            // two or more files.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }
            bool isTar = false;
            FileInfo oneFile = dataFiles[0];
            FileInfo outputTempTar = null;

            if (dataFiles.Length > 1)
            {
                isTar = true;
                outputTempTar = new FileInfo(Path.Combine(this.TempFolderLocation, Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
                TarWriter tarOut = new TarWriter(outputTempTar.Create());
                try
                {
                    tarOut.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    foreach (FileInfo dataFile in dataFiles)
                    {
                        tarOut.writeFileEntry(new TarEntry(dataFile));
                    }
                }
                catch
                {
                    tarOut.close();
                    outputTempTar.Delete();
                    throw;
                }
                tarOut.close();
                oneFile = outputTempTar;
            }
            ContentDataType temp = this.ContentType;
            try
            {

                if (isTar)
                {
                    this.ContentType = ContentDataType.Binary;
                }
                // Each public key file becomes a recipient. isTar tells the encryptor that the
                // content is an archive.
                InternalEncryptFile(oneFile, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isTar);
            }
            finally
            {
                // ContentType is restored and the temporary tar is removed even when encryption
                // throws.
                this.ContentType = temp;
                if (outputTempTar != null)
                {
                    outputTempTar.Delete();
                }
            }

        }
        /// <summary> Encrypt the &lt;paramref name="stringToEncrypt"/&gt; armored using public key readable from the passed in file. Uses <see cref="Encoding.UTF8"/> for the underliying byte array</summary>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        public String EncryptString(String stringToEncrypt, FileInfo publicKeyFile)
        {
            // The key file is opened with FileShare.ReadWrite and disposed once the string has
            // been encrypted.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            using (Stream publicKey = publicKeyFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                PgpPublicKey pubKey = ReadPublicKeyForEncryption(publicKey);

                // UTF-8 turns the string into bytes here. The decrypting side has to use the same
                // encoding to get the text back.
                return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { pubKey }, Encoding.UTF8, null);
            }
        }

        ///<summary> Encrypt the <paramref name="stringToEncrypt"/> armored using public key readable from the passed in file, while converting the string into the byte represetation using the
        /// passed in <paramref name="encoding"/></summary>
        /// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">Org.BouncyCastle.Bcpg.OpenPgp.PgpException
        /// 	</exception>
        public String EncryptString(String stringToEncrypt, FileInfo publicKeyFile, Encoding encoding)
        {
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }
            using (Stream publicKey = publicKeyFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                PgpPublicKey pubKey = ReadPublicKeyForEncryption(publicKey);

                // The caller's encoding decides the bytes that are encrypted. Decrypting with a
                // different encoding changes non-ASCII text.
                return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { pubKey }, encoding, null);
            }
        }

        public String EncryptString(String stringToEncrypt, FileInfo[] publicKeyFiles)
        {
            // UTF-8 is the default encoding when none is given.
            return this.EncryptString(stringToEncrypt, publicKeyFiles, System.Text.Encoding.UTF8);
        }

        public String EncryptString(String stringToEncrypt, FileInfo[] publicKeyFiles, Encoding encoding)
        {
            IList encryptKeyRings = BaseLib.CreateArrayList();
            // count is raised after the null check, so an error names the zero-based position of
            // the null entry. For example, the third entry null gives "publicKeyFiles[2]".
            int count = 0;
            foreach (FileInfo publicKeyFile in publicKeyFiles)
            {
                if (publicKeyFile == null)
                {
                    throw new ArgumentNullException("publicKeyFiles[" + count + "]");
                }
                count++;
                using (Stream publicKey = publicKeyFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Each file gives one encryption key, and the keys become recipients in file
                    // order.
                    PgpPublicKey encKey = ReadPublicKeyForEncryption(publicKey);
                    encryptKeyRings.Add(encKey);
                }
            }
            PgpPublicKey[] encKeys = BaseLib.ToArray<PgpPublicKey>(encryptKeyRings);
            // All recipients can decrypt the same armored string.
            return InternalEncryptString(stringToEncrypt, encKeys, encoding, null);
        }




        /// <summary>
        /// Encrypts a Folder by converting it to a .tar structure and encrypting it
        /// </summary>
        public void EncryptFolder(String folder, KeyStore keyStore, String userOrKeyHexId, String outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // The folder path is wrapped in FileInfo. Whether it is a directory is decided in the
            // FileInfo overload.
            this.EncryptFolder(new FileInfo(folder), keyStore, userOrKeyHexId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFolder(String folder, KeyStore keyStore, String[] recipientsUserIds, String outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptFolder(new FileInfo(folder), keyStore, recipientsUserIds, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFolder(String folder, KeyStore keyStore, long keyId, String outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptFolder(new FileInfo(folder), keyStore, keyId, new FileInfo(outputFile), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a Folder by converting it to a .tar structure and encrypting it
        /// </summary>
        public void EncryptFolder(String folderName, String publicKeyFileName, String outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a Folder by converting it to a .tar structure and encrypting it
        /// </summary>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor = false)
        {
            // When the caller does not choose, integrity checking follows the instance field
            // integrityCheck.
            EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, this.integrityCheck);
        }

        /// <summary>
        /// Encrypts a Folder by converting it to a .tar structure and encrypting it
        /// </summary>
        public void EncryptFolder(String folderName, String publicKeyFileName, String outputFileName, bool asciiArmor)
        {
            this.EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, this.integrityCheck);
        }

    }
}
