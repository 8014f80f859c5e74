using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;
using CalvoRia.Pgp.Utils;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Main class providing basis OpenPGP support (allows you to create/read data encrypted in OpenPGP format)
    /// </summary>
    public partial class PGPLib
    {

        /// <summary>
        /// Signature types accepted as certifications on a master key; all four are the generic,
        /// persona, casual and positive user ID certifications.
        /// </summary>
        private static int[] MASTER_KEY_CERTIFICATION_TYPES = new int[] { PgpSignature.PositiveCertification,
     	        PgpSignature.CasualCertification, PgpSignature.NoCertification,
     	        PgpSignature.DefaultCertification };

        /// <summary>
        /// Process-wide flag shared by every PGPLib instance because it is static.
        /// </summary>
        private static bool nagged = false;

        /// <summary>
        /// Signs file 
        /// </summary>
        /// <param name="dataFile">file you want sign</param>
        /// <param name="privateKeyFile">your private key, must be SECRET key, not public one</param>
        /// <param name="privateKeyPassword">in order to use your private key you must provide its password too</param>
        /// <param name="signedFile">output, signed file</param>
        /// <param name="asciiArmor">
        /// flag to output an ASCII armored text file which contains the signed data instead
        /// of a raw binary data
        /// </param>
        /// <exception cref="IOException">if there was problem reading or writing any file</exception>
        /// <exception cref="PGPException">if there was problem with the encryption, the OpenPGP format or the keys.
        /// In most cases the reason might be some wrong key</exception>
        public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, String privateKeyPassword, FileInfo signedFile, bool asciiArmor) {
            // The three null checks run before any file is opened, so a missing argument never
            // leaves an empty output file behind.
            if (dataFile == null) {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null) {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (signedFile == null) {
                throw new ArgumentNullException("signedFile");
            }

            // The output file is created before signing starts. Any failure from here on deletes
            // it, so a failed call does not leave a truncated signed file.
            try {
                // The three streams are disposed in reverse order, so the input streams are still
                // open while the output is being closed and flushed.
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                using (Stream outStream = signedFile.Create())
                using (Stream dataStream = dataFile.OpenRead()) {
                    // Only the bare file name is passed on, which keeps directory paths out of the
                    // signed data.
                    SignStream(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                }
            } catch (Exception e) {
                // This also runs when signedFile.Create() itself failed, in which case File.Delete
                // finds no file and does nothing.
                File.Delete(signedFile.FullName);
                throw e;
            }
        }

        /// <summary>
        /// Signs file 
        /// </summary>
        /// <param name="dataFile">file you want sign</param>
        /// <param name="privateKeyFile">your private key, must be SECRET key, not public one</param>
        /// <param name="privateKeyPassword">in order to use your private key you must provide its password too</param>
        /// <param name="signedFile">output, signed file</param>
        /// <param name="asciiArmor">
        /// flag to output an ASCII armored text file which contains the signed data instead
        /// of a raw binary data
        /// </param>
        /// <exception cref="IOException">if there was problem reading or writing any file</exception>
        /// <exception cref="PGPException">if there was problem with the encryption, the OpenPGP format or the keys.
        /// In most cases the reason might be some wrong key</exception>
        public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, String privateKeyPassword, FileInfo signedFile, bool asciiArmor) {
            // Same guards as SignFile. Only the signing routine called below differs.
            if (dataFile == null) {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null) {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (signedFile == null) {
                throw new ArgumentNullException("signedFile");
            }

            // A failure deletes the partial output, as in SignFile.
            try {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                using (Stream outStream = signedFile.Create())
                using (Stream dataStream = dataFile.OpenRead()) {
                    // Identical to SignFile except that SignStreamV3 does the signing, so both
                    // methods must keep the same argument order.
                    SignStreamV3(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                }
            } catch (Exception e) {
                // The output is removed before the exception goes back to the caller.
                File.Delete(signedFile.FullName);
                throw e;
            }
        }

        /// <summary>
        /// Signs the file using secret/private key from a <code>Stream</code> and writing the result to
        /// the <code>Stream</code> supplied. 
        /// All streams should be opened/closed by the caller.
        /// </summary>
        /// <param name="fileName">the path to the file you want sign (with all directories)</param>
        /// <param name="privateKeyStream">
        /// the <code>Stream</code> that will be used to read the key. 
        /// The stream must be opened (not null) and after the function ends it will be opened
        /// as it was when the function was called
        /// </param>
        /// <param name="privateKeyPassword">your private key password in an attempt to read it</param>
        /// <param name="outStream">
        /// where to write the signed file. The stream must be opened (not null) and after
        /// the function ends the stream will be still opened - if you want close it you must
        /// do it manually after the function call is completed
        /// </param>
        /// <param name="asciiArmor">
        /// flag to output an ASCII armored text file which contains the signed data instead
        /// of a raw binary data
        /// </param>
        /// throws IOException if there was problem reading or writing any file
        /// <exception cref="PGPException">
        /// if there was problem with the encryption, the OpenPGP format or the keys.
        /// In most cases the reason might be some wrong key
        /// </exception>
        public void SignFile(String fileName, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor) {
            // The key stream is read only once, here. The caller keeps ownership of it and must
            // close it.
            CheckEmptyParam(privateKeyStream, "privateKeyStream");

            // The signing secret key is selected and checked against the password before the data
            // file is opened, so a wrong key or password fails without touching fileName.
            PgpSecretKey signingKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // The selected key is re-encoded into memory, so SignStream reads only that one key
            // and not the whole ring from privateKeyStream.
            using (Stream fileStream = File.OpenRead(fileName))
            using (MemoryStream keyMemStream = new MemoryStream(signingKey.GetEncoded())) {
                // The password is passed again because the re-encoded key is still protected by
                // it.
                SignStream(fileStream, new FileInfo(fileName).Name, keyMemStream, privateKeyPassword, outStream, asciiArmor);
            }

        }

        /// <summary>
        /// Signs the provided String and returns the signed content. Whatever content type the signature has depends 
        /// on the <code>asciiArmor</code> property.
        /// </summary>
        /// <param name="stringToSign">the string which must be signed</param>
        /// <param name="privateKeyFile">the file which contains the private key</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <returns>The signed content</returns>
        /// <exception cref="PGPException">
        /// if there was problem with the encryption, the OpenPGP format or the keys.
        /// In most cases the reason might be some wrong key
        /// </exception>
        public String SignString(String stringToSign, FileInfo privateKeyFile, String privateKeyPassword) {
            // Rejects a missing key file before it is opened. The opened stream is closed when the
            // inner call returns or throws.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            using (Stream privateKeyStream = privateKeyFile.OpenRead()) {
                return SignString(stringToSign, privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        /// Verifies signature over String.
        /// </summary>
        /// <param name="signedString">the signed string, this string may be ASCII armored content or simply signed content, format is detected automatically</param>
        /// <param name="publicKeyFile">file containing the public key of the signer</param>
        /// <param name="plainText">the plain text content, if the string was clear sign the data can be obtained from here </param>
        /// <returns>result of verification</returns>
        public SignatureCheckResult VerifyString(String signedString, FileInfo publicKeyFile, out String plainText) {
            // Checked before the signed string is turned into a stream, so a null key file never
            // opens any resources.
            if (publicKeyFile == null) {
                throw new ArgumentNullException("publicKeyFile");
            }

            // The argument may be armored text or a file path; the helper decides which one and
            // opens it.
            using (Stream signedStream = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
            using (MemoryStream outPlainText = new MemoryStream(1048576))
            using (Stream publicKeyStream = publicKeyFile.OpenRead()) {
                // The recovered plain text is collected in memory. The 1 MiB is only the starting
                // capacity, and larger content makes the stream grow.
                SignatureCheckResult result = VerifyStream(signedStream, publicKeyStream, outPlainText);
                // The plain text is decoded as UTF-8. It is set only when verification returns
                // normally, so on an exception the out value is never used.
                plainText = CalvoRia.BC.BaseLib.UTF8GetString(outPlainText);
                return result;
            }
        }

        /// <summary>
        /// Verifies signature over file which has contained signature inside. It doesn't works for 
        /// signatures made by GnuPG's --detached switch as in this case the signature is not contained 
        /// inside the signed file. You must use method <code>detachedVerify</code> in this case.
        /// </summary>
        /// <param name="dataFileName">the path to the signed file. This file must contain the signature. That's usually
        /// the type of file which is created by signing process</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well.  </param>
        /// <returns>the outcome of the verification process see below the <code>SignatureCheckResult</code> fields description</returns>
        public SignatureCheckResult VerifyFile(String dataFileName, String publicKeyFileName) {
            // This overload does not extract anything; it only reports on the signature.
            return VerifyFileWithoutExtracting(dataFileName, publicKeyFileName);
        }

        /// <summary>
        /// Verifies signature without extracting the signed content and returns the result. In most cases you should use
        /// <code>verifyFile</code> which behaves like GnuPG does and extracts the containing file/directory. If you have this
        /// feature enabled you DONT NEED to use this method it just consumes time. This method extract basic information
        /// about the signature and returns it but it doesn't extract the signed content. If you don't have the extract 
        /// capability enabled this method is what you should use as there is no reason for this method to be slower
        /// </summary>
        /// <param name="dataFileName">field containing the signature. It also contain the original document/file unless you have
        /// done signing with GnuPG's -detached switch. Dete</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well. </param>
        /// <returns>the outcome of the verification process see below the <code>SignatureCheckResult</code> fields description</returns>
        public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, String publicKeyFileName) {
            // Both arguments may be a path or armored text, and the helper resolves each one.
            using (Stream publicKeyStreamIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
            using (Stream dataFile = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName")) {
                return this.VerifyStream(dataFile, publicKeyStreamIn);
            }
        }

        /// <summary>
        /// Works the same way as {@link #verifyFile(string, string)} but if the file has been encrypted and signed at the same time
        /// it will first decrypt the file  and after that verify it's integrity. From sign's perspective {@link #verifyFile(string, string)}
        /// and {@link #verifyFileWithoutExtracting(string, string, string, string)} are identical
        /// </summary>
        /// <param name="dataFileName">the file which must be verified</param>
        /// <param name="publicKeyFileName">the file containing signer's public key</param>
        /// <param name="privateKeyFile">the file you must be decrypted with, if the {@link #verifyFile(string, string)}
        /// cannot determine the key id for itself - {@link KeyIdNotFoundWarningException}</param>
        /// <param name="privateKeyPassword">your private key password</param>
        /// <returns>{@link SignatureCheckResult} about verification</returns>
        /// <exception cref="WrongPrivateKeyException">when the stream has wrong private key (the
        /// key is not suitable)</exception>
        public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, String publicKeyFileName, String privateKeyFile, String privateKeyPassword) {
            // All three arguments accept either a path or armored text.
            using (Stream publicKeyStreamIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
            using (Stream dataFile = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
            using (Stream privateKeyStream = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile")) {
                // The decrypted content is discarded into DummyStream, so only the signature
                // result is kept while decryption still runs.
                return this.InternalVerifyStream(dataFile, publicKeyStreamIn, new DummyStream(), privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        /// Verifies signature over file which has contained signature inside. It doesn't works for 
        /// signatures made by GnuPG's --detached switch as in this case the signature is not contained 
        /// inside the signed file. You must use method <code>detachedVerify</code> in this case.
        /// </summary>
        /// <param name="dataFileName">the path to the signed file. This file must contain the signature. That's usually
        /// the type of file which is created by signing process</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well.  </param>
        /// <param name="outputFileName">the file you want the result to be written in. If you provide <code>null</code> then the
        /// file would be created with the name provided from the OpenPGP data or with random name if there is no such name.
        /// The signed file usually already contains this inside so you don't have to worry about this matter</param> 
        /// <returns>the outcome of the verification process see below the <code>SignatureCheckResult</code> fields description</returns>
        public SignatureCheckResult VerifyFile(String dataFileName, String publicKeyFileName, String outputFileName) {

            // outputFileName goes straight to File.Create, so it must be a valid path here.
            bool outputCreated = false;
            try {
                // The inputs are opened before the output file is created. A bad input throws, and
                // then the delete below is skipped, so a file already at outputFileName is kept.
                using (Stream publicKeyStreamIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName"))
                using (Stream dataFile = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(dataFileName, "dataFileName"))
                using (Stream outputStream = File.Create(outputFileName)) {
                    outputCreated = true;
                    // The extracted content is written to outputStream while the signature is
                    // checked.
                    return VerifyStream(dataFile, publicKeyStreamIn, outputStream);
                }
            } catch (Exception e) {
                // Removes extracted content after a failure, so a failed call never leaves content
                // behind whose signature was not checked.
                if (outputCreated) {
                    File.Delete(outputFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// Verifies signature over file which has contained signature inside. It doesn't works for 
        /// signatures made by GnuPG's --detached switch as in this case the signature is not contained 
        /// inside the signed file. You must use method <code>detachedVerify</code> in this case.
        /// </summary>
        /// <param name="dataFileName">the path to the signed file. This file must contain the signature. That's usually
        /// the type of file which is created by signing process</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well.  </param>
        /// <param name="outputFileName">the file you want the result to be written in. If you provide <code>null</code> then the
        /// file would be created with the name provided from the OpenPGP data or with random name if there is no such name.
        /// The signed file usually already contains this inside so you don't have to worry about this matter</param> 
        /// <returns>the outcome of the verification process see below the <code>SignatureCheckResult</code> fields description</returns>
        public SignatureCheckResult VerifyFile(String dataFileName, KeyStore keyStore, String outputFileName) {


            // Here the signer's key comes from the key store and not from a key file.
            bool outputCreated = false;
            try {
                // dataFileName must be a real path; armored text is not accepted in this overload.
                using (Stream dataFile = File.OpenRead(dataFileName))
                using (Stream outputStream = File.Create(outputFileName)) {
                    outputCreated = true;

                    // The extracted content is written to outputStream while the signature is
                    // checked.
                    return VerifyStream(dataFile, keyStore, outputStream);
                }
            } catch (Exception e) {
                // A failed verification removes the partly written output file.
                if (outputCreated) {
                    File.Delete(outputFileName);
                }
                throw e;
            }

        }

        /// <summary>
        /// Verifies signature without extracting the signed content and returns the result. In most cases you should use
        /// <code>verifyFile</code> which behaves like GnuPG does and extracts the containing file/directory. If you have this
        /// feature enabled you DONT NEED to use this method it just consumes time. This method extract basic information
        /// about the signature and returns it but it doesn't extract the signed content. If you don't have the extract 
        /// capability enabled this method is what you should use as there is no reason for this method to be slower
        /// </summary>
        /// <param name="dataFileName">field containing the signature. It also contain the original document/file unless you have
        ///  done signing with GnuPG's -detached switch. Detached signed documents are relatively rare and at least for GnuPG they are not intended 
        /// for general use.</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well.  </param>
        public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, KeyStore keyStore, String privateKeyPassword) {
            // privateKeyPassword is used when the data also has to be decrypted before its
            // signature can be read.
            using (Stream dataFile = File.OpenRead(dataFileName)) {
                return VerifyStreamWithoutExtracting(dataFile, keyStore, privateKeyPassword);
            }
        }

        /// <summary>
        /// Verifies signature without extracting the signed content and returns the result. In most cases you should use
        /// <code>verifyFile</code> which behaves like GnuPG does and extracts the containing file/directory. If you have this
        /// feature enabled you DONT NEED to use this method it just consumes time. This method extract basic information
        /// about the signature and returns it but it doesn't extract the signed content. If you don't have the extract 
        /// capability enabled this method is what you should use as there is no reason for this method to be slower
        /// </summary>
        /// <param name="dataFileName">field containing the signature. It also contain the original document/file unless you have
        /// done signing with GnuPG's -detached switch. Detached signed documents are relatively rare and at least for GnuPG they are not intended 
        /// for general use.</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well.  </param>
        /// <returns>the outcome of the verification process see below the <code>SignatureCheckResult</code> fields description</returns>
        public SignatureCheckResult VerifyFile(String dataFileName, KeyStore keyStore) {
            // This overload never extracts content; it is the same call as
            // VerifyFileWithoutExtracting.
            return VerifyFileWithoutExtracting(dataFileName, keyStore);
        }

        /// <summary>
        /// Verifies signature without extracting the signed content and returns the result. In most cases you should use
        /// <code>verifyFile</code> which behaves like GnuPG does and extracts the containing file/directory. If you have this
        /// feature enabled you DONT NEED to use this method it just consumes time. This method extract basic information
        /// about the signature and returns it but it doesn't extract the signed content. If you don't have the extract 
        /// capability enabled this method is what you should use as there is no reason for this method to be slower
        /// </summary>
        /// <param name="dataFileName">field containing the signature. It also contain the original document/file unless you have
        /// done signing with GnuPG's -detached switch. Detached signed documents are relatively rare and at least for GnuPG they are not intended 
        /// for general use.</param>
        /// <param name="publicKeyFileName">the path to the public key. This must be public and NOT secret/private key!
        /// Usually this is ASCII armored text file with .asc or .txt extension. It might be binary as well.  </param>
        /// <returns>the outcome of the verification process see below the <code>SignatureCheckResult</code> fields description</returns>
        public SignatureCheckResult VerifyFileWithoutExtracting(String dataFileName, KeyStore keyStore) {
            // The data file is closed even when the exception is translated below.
            using (Stream dataFile = File.OpenRead(dataFileName)) {
                try {
                    return VerifyStreamWithoutExtracting(dataFile, keyStore);

                } catch (WrongPrivateKeyException e) {
                    // Without a password the encrypted content cannot be opened. The error is
                    // reported as a file-is-encrypted condition and keeps only the message.
                    throw new FileIsEncryptedException(e.Message);
                }
            }

        }

        /// <summary>
        /// Encrypts file with some public key(-s). This version doesn't use Streams but actually uses 
        /// objects of type FileInfo for finer control over the output file name
        /// </summary>
        /// <param name="file">the file you want to encrypt</param>
        /// <param name="publicKeys">the public keys array - this array must not be empty!</param>
        /// <param name="outputFile">the file to write the output in this file must not exists a priori to
        /// the call of the method!</param>
        /// <param name="asciiArmor">flag to force output the data in ASCII format as they are Base64 encoded. 
        /// If you choose false behavior the output will be binary file.</param>
        /// <param name="withIntegrityCheck">flag to indicate whether to perform integrity check (if you don't
        /// needed it disabling it will speed up the process)</param>
        private void InternalEncryptFile(FileInfo file, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) {
            // first prepare Tar file IF the file is folder (directory)
            bool attachPgpMarker = false;


            // A directory cannot be encrypted directly, so it is first packed into a single tar
            // file.
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory) {
                // we need tar to pack folder into
                attachPgpMarker = true;
                // The tar is placed in the temp folder and named after the output file, so two
                // runs with the same output name use the same tar path.
                FileInfo tarFile = new FileInfo(Path.Combine(System.IO.Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));
                // The tar must be closed before the file variable is replaced. Otherwise the
                // encryptor would read an incomplete archive.
                TarWriter tarWriter = new TarWriter(tarFile.Create());
                tarWriter.LogMessageEvent += new EventHandler<TarEventArgs>(this.Tar_Log_Event);
                // includeBaseFolder decides whether the directory itself appears as the root entry
                // of the archive.
                tarWriter.writeFileEntry(new TarEntry(file), includeBaseFolder);
                tarWriter.close();

                // From here on, the tar file is what gets encrypted and what gives the literal
                // data its file name.
                file = tarFile;

            }

            // attachPgpMarker is true only for directories, so only folder output starts with a
            // marker packet.
            try {
                InternalEncryptFile(file, publicKeys, outputFile, asciiArmor, withIntegrityCheck, attachPgpMarker);
            } finally {
                // The temporary tar holds the folder contents and is removed once encryption ends.
                if (attachPgpMarker) {
                    file.Delete();
                }
            }


        }

        /// <summary>
        /// Encrypts file with some public key(-s). This version doesn't use Streams but actually uses 
        /// objects of type FileInfo for finer control over the output file name
        /// </summary>
        /// <param name="dataFile">the file you want to encrypt</param>
        /// <param name="publicKeyFiles">the public keys file array - this array must not be empty!</param>
        /// <param name="outputFile">the file to write the output in this file must not exists a priori to
        /// the call of the method!</param>
        /// <param name="asciiArmor">flag to force output the data in ASCII format as they are Base64 encoded. 
        /// If you choose false behavior the output will be binary file.</param>
        /// <param name="withIntegrityCheck">flag to indicate whether to perform integrity check (if you don't
        /// needed it disabling it will speed up the process)</param>
        private void InternalEncryptFile(FileInfo dataFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker) {
            // Each file supplies one encryption key, in the same order as the files are given.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey[] keys = ReadPublicKeysFromFiles(publicKeyFiles);
            InternalEncryptFile(dataFile, keys, outputFile, asciiArmor, withIntegrityCheck, writePgpMarker);

        }



        /// <summary>
        /// Encrypts file with some public key(-s). This version doesn't use Streams but actually uses 
        /// objects of type FileInfo for finer control over the output file name
        /// </summary>
        /// <param name="dataFile">the file you want to encrypt</param>
        /// <param name="publicKeys">the public keys array - this array must not be empty!</param>
        /// <param name="outputFile">the file to write the output in this file must not exists a priori to
        /// the call of the method!</param>
        /// <param name="asciiArmor">flag to force output the data in ASCII format as they are Base64 encoded. 
        /// If you choose false behavior the output will be binary file.</param>
        /// <param name="withIntegrityCheck">flag to indicate whether to perform integrity check (if you don't
        /// needed it disabling it will speed up the process)</param>
        private void InternalEncryptFile(FileInfo dataFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker) {
            // PGP 2.x output has its own format. The armor and the key settings handle it, and
            // master keys, the marker and the integrity check are not used on this path.
            if (this.pgp2Compatible) {
                using (Stream dataOut = outputFile.Create())
                using (Stream dataInFile = dataFile.OpenRead()) {
                    InternalEncryptStreamPgp2x(dataInFile, dataFile.FullName, publicKeys, dataOut, asciiArmor);
                }
                return;
            }

            // outputFileStream is set only when armoring is used. A using on null is allowed, so
            // the plain path disposes only output.
            Stream outputFileStream = null;
            Stream output = outputFile.Create();
            if (asciiArmor) {
                Debug("Output is ASCII armored");

                outputFileStream = output;
                // The armor wraps the file stream. It is disposed first, so its trailer is written
                // before the file closes.
                output = new ArmoredOutputStream(outputFileStream);
                SetAsciiVersionHeader(output);
            }

            using (outputFileStream)
            using (output) {
                try {

                    // The configured algorithms are the defaults, used when there are several
                    // recipients.
                    CompressionAlgorithmTag chosenCompression = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
                    SymmetricKeyAlgorithmTag chosenCypher = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());

                    // With several recipients no single key's preferences can apply to all of
                    // them, so the configured algorithms stay in use.
                    if (publicKeys.Length == 1) { // apply key preferences only in such case
                        chosenCompression = PreferredCompression(publicKeys[0]);

                        chosenCypher = PreferredCypher(publicKeys[0]);
                        Debug("Compression used is {0}", chosenCompression.ToString());
                        Debug("Cipher used is {0}", chosenCypher.ToString());
                    }


                    PgpEncryptedDataGenerator encryptedDataGenerator;

                    // The marker packet has to come before the encrypted packet. It is flushed so
                    // its bytes are in output before the generator writes anything.
                    if (writePgpMarker) {
                        Debug("Writing PGP marker");
                        BcpgOutputStream pgpOutput = new BcpgOutputStream(output);
                        writeMarker(pgpOutput);
                        pgpOutput.Flush();
                    }

                    // A new SecureRandom is created for each call to generate the session key.
                    encryptedDataGenerator = new PgpEncryptedDataGenerator(chosenCypher, withIntegrityCheck, new SecureRandom());

                    // Each recipient gets its own copy of the same session key, so any one of the
                    // keys can decrypt the message.
                    foreach (PgpPublicKey publicKey in publicKeys) {

                        encryptedDataGenerator.AddMethod(publicKey);
                        Debug("Ecrypting for key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    // Add the master keys to the recipients list
                    foreach (var keyPairInfo in this.masterKeysList) {

                        // Each master key's public ring is searched again for a key that can be
                        // used for encryption.
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey masterPublicKey = ReadPublicKeyForEncryption(((KeyPairInformation)keyPairInfo).PublicRing);
                        encryptedDataGenerator.AddMethod(masterPublicKey);
                        Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(masterPublicKey.KeyId));

                    }

                    // The 1 MiB buffer makes the generator write partial-length packets, so the
                    // total length does not have to be known in advance.
                    using (Stream encryptedOut = encryptedDataGenerator.Open(output, new byte[1048576])) {
                        PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                        using (Stream dataInFile = dataFile.OpenRead()) {
                            // The literal packet goes straight into the encrypted stream when
                            // there is no compression; otherwise it goes into a compressed packet
                            // that sits inside the encrypted stream.
                            if (chosenCompression.Equals(CompressionAlgorithmTag.Uncompressed)) {
                                // The packet records the file name and the current UTC time, not
                                // the file's own timestamp.
                                using (Stream literalOut = literalDataGenerator.Open(encryptedOut, GetContentType(), dataFile.Name, DateTime.UtcNow, new byte[1048576])) {
                                    BaseLib.PipeAll(dataInFile, literalOut);
                                }
                            } else {
                                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(chosenCompression);
                                using (Stream literalOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOut), GetContentType(), dataFile.Name, DateTime.UtcNow, new byte[1048576])) {
                                    BaseLib.PipeAll(dataInFile, literalOut);
                                }
                                // The compressed packet is closed after the literal stream and
                                // before encryptedOut is disposed. Reordering these steps would
                                // leave the packets incomplete.
                                compressedDataGenerator.Close();
                            }
                        }
                    }
                } catch (PgpException e) {
                    // Library PGP errors are translated into this library's exception type. Other
                    // exceptions pass through unchanged.
                    throw BaseLib.newPGPException(e);
                }

            }
        }

        /// <summary>
        /// Encrypts file with some public key(-s). This version doesn't use Streams but actually uses 
        /// objects of type FileInfo for finer control over the output file name
        /// </summary>
        /// <param name="dataFile">the file you want to encrypt</param>
        /// <param name="publicKeyFiles">the public keys file array - this array must not be empty!</param>
        /// <param name="outputFile">the file to write the output in this file must not exists a priori to
        /// the call of the method!</param>
        /// <param name="asciiArmor">flag to force output the data in ASCII format as they are Base64 encoded. 
        /// If you choose false behavior the output will be binary file.</param>
        /// <param name="withIntegrityCheck">flag to indicate whether to perform integrity check (if you don't
        /// needed it disabling it will speed up the process)</param>
        private void InternalEncryptStream(Stream dataStream, String fileName, FileInfo[] publicKeyFiles, Stream outputStream, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker) {
            // Keys are read from all files before any output is written, so a bad key file fails
            // early.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey[] keys = ReadPublicKeysFromFiles(publicKeyFiles);
            InternalEncryptStream(dataStream, fileName, keys, outputStream, asciiArmor, withIntegrityCheck, writePgpMarker);

        }

        /// <summary>
        /// Every file must yield a key that can encrypt, or the read throws. An empty array gives
        /// an empty result.
        /// </summary>
        private Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey[] ReadPublicKeysFromFiles(FileInfo[] publicKeyFiles) {
            IList keys = BaseLib.CreateArrayList();

            foreach (FileInfo pKeyFile in publicKeyFiles) {
                Debug("Reading public key form file {0}", pKeyFile.FullName);
                using (Stream keyIn = pKeyFile.OpenRead()) {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey key = ReadPublicKeyForEncryption(keyIn);
                    keys.Add(key);
                }
            }

            return BaseLib.ToArray<Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey>(keys);
        }



        /// <summary>
        /// Unlike the encrypt path, this one records the file's own length and last write time in
        /// the literal packet.
        /// </summary>
        private static void WriteFileToLiteralData(Stream outputStream, char fileType, FileInfo file) {
            PgpLiteralDataGenerator literalData = new PgpLiteralDataGenerator();
            using (Stream input = file.OpenRead()) {
                using (Stream output = literalData.Open(outputStream, fileType, file.Name, file.Length, file.LastWriteTime)) {
                    BaseLib.PipeAll(input, output);
                }
            }

        }


        /// <summary>
        /// Verifies detached signature against plain file
        /// </summary>
        /// <param name="dataFileName">the file you want to verify</param>
        /// <param name="detachedSignatureFileName">the signature to verify against</param>        
        /// <param name="publicKeyFileName">the public key used to verify the signature</param>
        /// <returns>the results of the verification process see <code>SignatureCheckResult</code> </returns>
        public SignatureCheckResult DetachedVerifyFile(String dataFileName, String detachedSignatureFileName, String publicKeyFileName) {
            // The data and the signature must be paths. Only the key may also be armored text.
            using (Stream dataFile = File.OpenRead(dataFileName))
            using (Stream detachedSignatureIn = File.OpenRead(detachedSignatureFileName))
            using (Stream publicKeyStreamIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(publicKeyFileName, "publicKeyFileName")) {
                return this.DetachedVerifyStream(dataFile, detachedSignatureIn, publicKeyStreamIn);
            }
        }

        /// <summary>
        /// Verifies detached signature against plain file
        /// </summary>
        /// <param name="dataFileName">the file you want to verify</param>
        /// <param name="detachedSignatureFileName">the signature to verify against</param>
        /// <param name="keyStore">keyStore containing the public key that will be used for verification</param>
        /// <returns>the results of the verification process see <code>SignatureCheckResult</code> </returns>
        public SignatureCheckResult DetachedVerifyFile(String dataFileName, String detachedSignatureFileName, KeyStore keyStore) {
            // The key store provides the signer's public key, matched by the key id in the
            // signature.
            using (Stream dataFile = File.OpenRead(dataFileName))
            using (Stream detachedSignatureIn = File.OpenRead(detachedSignatureFileName)) {

                return this.DetachedVerifyStream(dataFile, detachedSignatureIn, keyStore);
            }
        }

        /// <summary>
        /// Creates detached signature for the provided file
        /// </summary>
        /// <param name="fileName">the file you want to sign</param>                          
        /// <param name="privateKeyFileName">the key you want to sign with</param>               
        /// <param name="privateKeyPassword">the key password</param>                      
        /// <param name="detachedSignatureFileName">the file in which to write the detached signature</param>
        /// <param name="asciiArmor">whether to output ASCII armored data or binary signature</param>
        public void DetachedSignFile(String fileName, String privateKeyFileName, String privateKeyPassword, String detachedSignatureFileName, Boolean asciiArmor) {
            // Only the names are logged, never the key or the password.
            Debug("Detached signing file {0}", fileName);
            Debug("Output detached signature file is {0}", detachedSignatureFileName);
            // On failure the partial signature file is deleted.
            try {
                using (Stream dataFile = File.OpenRead(fileName))
                using (Stream privateKeyStreamIn = CalvoRia.BC.BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
                using (Stream detachedSignatureOut = File.Create(detachedSignatureFileName)) {
                    this.DetachedSignStream(dataFile, privateKeyStreamIn, privateKeyPassword, detachedSignatureOut, asciiArmor);
                }
            } catch (Exception e) {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        /// <summary>
        /// Creates detached signature for the provided file
        /// </summary>
        /// <param name="fileName">the file you want to sign</param>
        /// <param name="keyStore">keyStore containing the keys that will be used for signing</param>
        /// <param name="userId">user Id/email of the key to be used for signing</param>                    
        /// <param name="privateKeyPassword">the key password</param>                      
        /// <param name="detachedSignatureFileName">the file in which to write the detached signature</param>
        /// <param name="asciiArmor">whether to output ASCII armored data or binary signature</param>
        public void DetachedSignFile(String fileName, KeyStore keyStore, String userId, String privateKeyPassword, String detachedSignatureFileName, Boolean asciiArmor) {

            // Checked before any file is opened or created.
            CheckEmptyParam(keyStore, "keyStore");

            Debug("Detached signing file {0}", fileName);
            Debug("Output detached signature file is {0}", detachedSignatureFileName);
            try {
                // The secret ring is built from the key store entry that matches userId.
                using (Stream dataFile = File.OpenRead(fileName))
                using (Stream pgpSecAscIn = createPrivateRingStream(keyStore, userId))
                using (Stream detachedSignatureOut = File.Create(detachedSignatureFileName)) {
                    this.DetachedSignStream(dataFile, pgpSecAscIn, privateKeyPassword, detachedSignatureOut, asciiArmor);
                }

            } catch (Exception e) {
                // Deletes the incomplete signature file before the exception is passed on.
                File.Delete(detachedSignatureFileName);
                throw e;

            }


        }

        /// <summary>
        /// Creates detached signature for the provided file
        /// </summary>
        /// <param name="fileName">the file you want to sign</param>
        /// <param name="keyStore">keyStore containing the keys that will be used for signing</param>
        /// <param name="keyId">id of the key to be used for signing</param>
        /// <param name="privateKeyPassword">the key password</param>                      
        /// <param name="detachedSignatureFileName">the file in which to write the detached signature</param>
        /// <param name="asciiArmor">whether to output ASCII armored data or binary signature</param>
        public void DetachedSignFile(String fileName, KeyStore keyStore, long keyId, String privateKeyPassword, String detachedSignatureFileName, Boolean asciiArmor) {

            // Checked before any file is opened or created.
            CheckEmptyParam(keyStore, "keyStore");

            Debug("Detached signing file {0}", fileName);
            Debug("Output detached signature file is {0}", detachedSignatureFileName);
            try {
                // The secret ring is built from the key store entry that matches keyId.
                using (Stream dataFile = File.OpenRead(fileName))
                using (Stream pgpSecAscIn = createPrivateRingStream(keyStore, keyId))
                using (Stream detachedSignatureOut = File.Create(detachedSignatureFileName)) {
                    this.DetachedSignStream(dataFile, pgpSecAscIn, privateKeyPassword, detachedSignatureOut, asciiArmor);
                }
            } catch (Exception e) {
                // Deletes the incomplete signature file before the exception is passed on.
                File.Delete(detachedSignatureFileName);
                throw e;
            }

        }



    }
}
