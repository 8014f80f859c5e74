/*
 * Provides the sign-and-encrypt and sign-only entry points of the partial PGPLib class as thin
 * wrappers that turn file names, FileInfo objects, key-store lookups or strings into streams for
 * the stream-level routines: InternalSignAndEncryptStream, InternalSignAndEncryptStreamV3,
 * SignStream, SignStreamV3, and the stream overloads of SignAndEncryptFile and SignFile. Key-store
 * overloads first pull the signer's key ring out as a stream and the recipients' keys as
 * PgpPublicKey arrays, then create the output and open the input inside a try block. Most wrappers
 * delete the partly written output when an exception passes through them, then rethrow it. The
 * multi-file overloads pack several inputs into a temporary tar archive, switch the instance's
 * shared ContentType to Binary for it, and afterwards restore the previous ContentType and delete
 * the archive.
 */
using System;
using System.IO;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;

using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        #region signAndEncryptFile


        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyUserId">Sender's private key User Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeyUserId">Reciever's public key User Id.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="armor">Use ASCII armor.</param>
        /// <param name="withIntegrityCheck">Use integrity protected encrypted data.</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            // Validates the key store before anything is looked up in it; the output path is only
            // wrapped in a FileInfo here and no file is created yet.
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);
            

            // The signer's secret key ring is taken from the key store by user id and exposed as a
            // stream, so the signing routine reads it the same way it would read a key file. A
            // failed lookup throws here, before the try block, so no output file exists yet and
            // nothing is deleted.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);

            // Recipient keys arrive already parsed as PgpPublicKey objects, which selects the
            // InternalSignAndEncryptStream overload that takes a key array rather than key
            // streams.
            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            // Always false. It goes into the final argument of InternalSignAndEncryptStream, the
            // position the multi-file overloads fill with their tar flag, so a single input file
            // is never flagged as an archive.
            bool useIntegrityCheck = false;

            // Set only in the catch block; the finally block reads it to decide whether the partly
            // written output must be removed.
            bool somethingWentWrong = false;

            try
            {
                // FileInfo.Create truncates any existing file of that name, so old content is
                // already gone once this line runs; on failure the finally block deletes the file
                // entirely.
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file " + "{0}", inputFileName);

                        // Only the short file name, without its directory, is passed as the name
                        // argument, string.Empty fills the additional password slot, and the
                        // input's last access time is the DateTime argument. armor and
                        // withIntegrityCheck are forwarded unchanged.
                        this.InternalSignAndEncryptStream(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, useIntegrityCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                // Records the failure before rethrowing. By the time finally runs, both using
                // blocks have closed their streams, so the output file is no longer held open and
                // can be deleted.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                // The finally block runs on success too, but it deletes only when the catch block
                // set the flag. File.Delete does not throw for a path that does not exist, which
                // covers a failure inside outputFile.Create itself.
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        

        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyUserId">Sender's private key User Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeyUserId">Reciever's public key User Id.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
        {
            // Same flow as the eight-parameter user-id overload; the only difference is the
            // integrity-check argument further down.
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);
            

            // The signer is looked up by user id, exactly as in the overload above.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);

            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);

            // Passed in the final position of InternalSignAndEncryptStream, so this single file is
            // never flagged as a tar archive.
            bool useIntegrityCheck = false;

            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file " + "{0}", inputFileName);

                        // The integrity-check argument is the literal false, so this overload
                        // never asks for integrity-protected data.
                        this.InternalSignAndEncryptStream(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, useIntegrityCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the finally block removes the output after the streams have
                // been closed.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }


        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyUserId">Sender's private key User Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeysUserIds">Recievers' public keys User Ids.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        /// <param name="withIntegrityCheck">Use integrity protected encrypted data.</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Unlike the single-recipient user-id overloads, this one has no CheckEmptyParam call
            // on keyStore; the store goes straight into the two lookups below.
            FileInfo outputFile = new FileInfo(outputFileName);


            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);

            // Every user id in the array is resolved, and all the resulting keys are placed in one
            // PgpPublicKey array that becomes the recipient list of a single output.
            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);

            // Fills the final argument, so the single input is not flagged as a tar archive.
            bool useIntegrityCheck = false;

            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        // There is no Debug call before this call, unlike the sibling overloads;
                        // the arguments follow the same pattern as the other single-file wrappers.
                        this.InternalSignAndEncryptStream(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, useIntegrityCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure; the output is deleted in finally once the using blocks have
                // released it.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyId">Sender's private key Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeyId">Reciever's public key Id.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
        {
            // This numeric-id overload has no keyStore check; the key store is used directly by
            // the lookups.
            FileInfo outputFile = new FileInfo(outputFileName);
            

            // Same lookup as the user-id overloads, but keyed by the numeric key id.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);

            // Resolves one recipient by key id into a PgpPublicKey array, which is the form
            // InternalSignAndEncryptStream takes.
            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            bool useIntegrityCheck = false;

            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file " + "{0}", inputFileName);

                        // The integrity-check argument is fixed to false here; the eight-parameter
                        // id overload below forwards the caller's choice instead.
                        this.InternalSignAndEncryptStream(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, false, useIntegrityCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the finally block deletes the incomplete output.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }


        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyId">Sender's private key Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeyId">Reciever's public key Id.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="armor">Use ASCII armor.</param>
        /// <param name="withIntegrityCheck">Use integrity protected encrypted data.</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            // Same as the seven-parameter id overload except that withIntegrityCheck is taken from
            // the caller; there is no keyStore check before the lookups.
            FileInfo outputFile = new FileInfo(outputFileName);


            // The signer's ring is found by numeric key id and exposed as a stream.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);

            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);

            bool useIntegrityCheck = false;

            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file " + "{0}", inputFileName);

                        // armor and withIntegrityCheck are forwarded; the final argument stays
                        // false because there is only one input file.
                        this.InternalSignAndEncryptStream(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), armor, withIntegrityCheck, useIntegrityCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure; cleanup happens in finally after the streams are closed.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }


        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyId">Sender's private key Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeysIds">Recievers' public keys Ids.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        /// <param name="withIntegrityCheck">Use integrity protected encrypted data.</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {

            // Validates keyStore before either lookup, as the user-id overloads do.
            CheckEmptyParam(keyStore, "keyStore");

            FileInfo outputFile = new FileInfo(outputFileName);

            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);

            // Every key id in the array is resolved, and all the resulting keys go into one
            // recipient array for the single encrypted output.
            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);

            bool useIntegrityCheck = false;

            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        Debug("Signing file " + "{0}", inputFileName);

                        // Same argument pattern as the other key-store wrappers: short file name,
                        // empty additional password, last access time, then the two caller flags
                        // and the false archive flag.
                        this.InternalSignAndEncryptStream(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, useIntegrityCheck);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so finally deletes the output file.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }


        /// <summary>
        ///	Sign and encrypt input file using OLD RFC specification
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyUserId">Sender's private key User Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeyUserId">Reciever's public key User Id.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
        {
            // Validates keyStore and then does the same lookups as SignAndEncryptFile, but hands
            // off to InternalSignAndEncryptStreamV3, which has no integrity-check or archive
            // argument.
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outputFile = new FileInfo(outputFileName);
            

            // The signer's ring is extracted by user id before the try block, so a failed lookup
            // leaves no output file behind.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);

            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyUserId);


            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        // The V3 routine receives the short name, an empty additional password,
                        // the key array, the output stream, the last access time and the armor
                        // flag.
                        this.InternalSignAndEncryptStreamV3(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the finally block removes the partial output.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }


        /// <summary>
        ///	Sign and encrypt input file using OLD RFC specification
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="keyStore">A key store which represent the keyrings used for the private and the public keys for the operation</param>
        /// <param name="signingKeyId">Sender's private key Id.</param>
        /// <param name="signingKeyPassword">Sender's private key password.</param>
        /// <param name="encryptionKeyId">Reciever's public key Id.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
        {
            // Numeric-id counterpart of the V3 user-id overload above, with the same validation
            // and cleanup.
            CheckEmptyParam(keyStore, "keyStore");
            FileInfo outputFile = new FileInfo(outputFileName);
            

            // Both the signer and the recipient are looked up by key id instead of user id.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);

            PgpPublicKey[] encryptionKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeyId);


            bool somethingWentWrong = false;

            try
            {
                using (Stream outputStream = outputFile.Create())
                {
                    using (Stream inputDataStream = File.OpenRead(inputFileName))
                    {
                        // Same V3 call as the user-id variant; only the way the keys were found
                        // differs.
                        this.InternalSignAndEncryptStreamV3(inputDataStream, new FileInfo(inputFileName).Name,
                       privateKeyStream, signingKeyPassword, string.Empty, encryptionKeys, outputStream, File.GetLastAccessTime(inputFileName), asciiArmor);
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure; the output is deleted in finally.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

       
        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileNames">Array of Input files.</param>
        /// <param name="privateKeyFileName">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFileNames">Reciever's public key files.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        /// <param name="withIntegrityCheck">Use integrity protected encrypted data.</param>
        public void SignAndEncryptFiles(string[] inputFileNames, string privateKeyFileName, string password, string[] publicKeyFileNames, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both arrays are checked first because inputFileNames[0] and
            // publicKeyFileNames.Length are read below.
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(publicKeyFileNames, "publicKeyFileNames");

            FileInfo privateKeyFile = new FileInfo(privateKeyFileName);

            // One read stream per public key file, in the same order as the names. These streams
            // are not in using blocks; the finally block closes them.
            Stream[] encryptionKeys = new Stream[publicKeyFileNames.Length];
            for (int i = 0; i < publicKeyFileNames.Length; ++i)
            {
                encryptionKeys[i] = File.OpenRead(publicKeyFileNames[i]);
            }
            FileInfo outputFile = new FileInfo(outputFileName);

            // This flag drives two things: the temporary ContentType override and the final
            // argument of InternalSignAndEncryptStream. It stays false for a single input.
            bool generateOutputContentAsTar = false;

            // With one input, that file is signed directly; with several, this variable is
            // replaced by the tar archive below.
            FileInfo inputFile = new FileInfo(inputFileNames[0]);

            FileInfo tarFile = null;

            // Exactly one name means no archive; two or more names are bundled into one.
            if (inputFileNames.Length > 1)
            {
                generateOutputContentAsTar = true;

                // The archive path is the system temp folder plus the output's file name without
                // its extension, followed by .tar. For outputFileName "out/report.pgp" this gives
                // "<temp>/report.tar".
                tarFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

                // The TarWriter writes into the stream returned by tarFile.Create, which creates
                // or truncates the archive file.
                CalvoRia.Tar.TarWriter writer = new CalvoRia.Tar.TarWriter(tarFile.Create());
                

                // Progress messages from the tar writer are routed to this class's Tar_Log_Event
                // handler.
                writer.LogMessageEvent += new EventHandler<CalvoRia.Tar.TarEventArgs>(Tar_Log_Event);

                foreach (string currentFileName in inputFileNames)
                {
                    // Each input becomes one archive entry built from its FileInfo, in the order
                    // the names were given.
                    writer.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(currentFileName)));
                }
                // The writer is closed before the archive is reopened for reading inside the try
                // block.
                writer.close();

                // From here on the archive is the only input, and its file name ("report.tar" in
                // the example) is the name handed to the signing routine.
                inputFile = tarFile;
            }

            bool somethingWentWrong = false;

            // ContentType is instance state that other operations also use. The current value is
            // saved so that finally can restore it whatever happens.
            ContentDataType oldContentType = this.ContentType;

            try
            {
                if (generateOutputContentAsTar)
                {
                    // Forces Binary only when an archive is being signed; a single input keeps
                    // whatever content type the caller configured.
                    this.ContentType = ContentDataType.Binary;
                }
                using (Stream inputStream = inputFile.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        // Uses File.Create on the path rather than outputFile.Create; both refer
                        // to the same file, which the finally block deletes on failure.
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // The key file streams go to the overload that takes Stream[]. The
                            // DateTime argument is the current UTC time rather than a file time,
                            // and the archive flag fills the final argument.
                            this.InternalSignAndEncryptStream(inputStream, inputFile.Name,
                               privateKeyStream, password, string.Empty, encryptionKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, generateOutputContentAsTar);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so finally deletes the output once the using blocks have
                // closed it.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                // Restored first in finally, so the instance leaves this method with its previous
                // content type even when signing failed.
                this.ContentType = oldContentType;

                // The temporary archive is deleted on success and on failure alike; tarFile is
                // null when there was only one input.
                if (tarFile != null)
                {
                    tarFile.Delete();
                }
                // Only a failed run removes the output file.
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }


                // Each public key file stream opened before the try block is released through
                // BaseLib.CloseAsciiStream.
                foreach (Stream cur in encryptionKeys)
                {
                    BaseLib.CloseAsciiStream(cur);
                }
            }
        }


        /// <summary>
        /// Key-store variant of SignAndEncryptFiles. The signer and every recipient are found by
        /// user id, then the same single-file-or-archive flow runs.
        /// </summary>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Checks the input array, because its first element is read below; the recipient id
            // array is passed to the lookup as is.
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(keyStore, "keyStore");

            // The ring stream is created before the try block and disposed by the using statement
            // further down.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingPrivateKeyUserId);

            // All recipient user ids are resolved into one PgpPublicKey array for the single
            // output.
            PgpPublicKey[] encryptionPublicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysUserIds);

            FileInfo outputFile = new FileInfo(outputFileName);

            bool generateOutputContentAsTar = false;

            FileInfo inputFile = new FileInfo(inputFileNames[0]);

            FileInfo tarFile = null;

            // More than one input triggers bundling into a temporary archive, exactly as in the
            // key-file overload.
            if (inputFileNames.Length > 1)
            {
                generateOutputContentAsTar = true;

                // Same temp path rule: for outputFileName "out/report.pgp" the archive is
                // "<temp>/report.tar".
                tarFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

                CalvoRia.Tar.TarWriter writer = new CalvoRia.Tar.TarWriter(tarFile.Create());


                // Tar progress messages go to Tar_Log_Event.
                writer.LogMessageEvent += new EventHandler<CalvoRia.Tar.TarEventArgs>(Tar_Log_Event);

                foreach (string currentFileName in inputFileNames)
                {
                    writer.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(currentFileName)));
                }
                // The writer is closed so the archive is complete before it is opened for signing.
                writer.close();

                inputFile = tarFile;
            }

            bool somethingWentWrong = false;

            // Saves the shared ContentType so the Binary override below can be undone in finally.
            ContentDataType oldContentType = this.ContentType;

            try
            {
                if (generateOutputContentAsTar)
                {
                    this.ContentType = ContentDataType.Binary;
                }
                using (Stream inputStream = inputFile.OpenRead())
                {
                    // A using statement on an existing variable disposes the key ring stream when
                    // signing ends, whether or not it succeeded.
                    using (privateKeyStream)
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Same call as the key-file overload, but with parsed PgpPublicKey
                            // objects instead of key streams; the current UTC time is the DateTime
                            // argument.
                            this.InternalSignAndEncryptStream(inputStream, inputFile.Name,
                               privateKeyStream, signingPrivateKeyPassword, string.Empty, encryptionPublicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, generateOutputContentAsTar);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the output file is removed.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                // The content type is restored and the archive is deleted on every exit path.
                this.ContentType = oldContentType;

                if (tarFile != null)
                {
                    tarFile.Delete();
                }
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        
        /// <summary>
        /// Same as the previous overload, except that the signer and the recipients are looked up
        /// by numeric key id.
        /// </summary>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, string signingPrivateKeyPassword, long[] encryptionPublicKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Checks the input array, whose first element is read below, and the key store before
            // either lookup.
            CheckEmptyParam(inputFileNames, "inputFileNames");
            CheckEmptyParam(keyStore, "keyStore");

            // The ring stream is obtained here and disposed by the using statement inside the try
            // block.
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingPrivateKeyId);

            // Resolves all recipient key ids into one array.
            PgpPublicKey[] encryptionPublicKeys = this.ReadPublicKeysForEncryption(keyStore, encryptionPublicKeysIds);

            FileInfo outputFile = new FileInfo(outputFileName);

            bool generateOutputContentAsTar = false;

            FileInfo inputFile = new FileInfo(inputFileNames[0]);

            FileInfo tarFile = null;

            if (inputFileNames.Length > 1)
            {
                generateOutputContentAsTar = true;

                // Same archive naming: temp folder plus the output's base name plus ".tar".
                tarFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar"));

                CalvoRia.Tar.TarWriter writer = new CalvoRia.Tar.TarWriter(tarFile.Create());


                writer.LogMessageEvent += new EventHandler<CalvoRia.Tar.TarEventArgs>(Tar_Log_Event);

                foreach (string currentFileName in inputFileNames)
                {
                    writer.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(currentFileName)));
                }
                writer.close();

                inputFile = tarFile;
            }

            bool somethingWentWrong = false;

            // Saves the shared ContentType so it can be restored after the temporary Binary
            // override.
            ContentDataType oldContentType = this.ContentType;

            try
            {
                if (generateOutputContentAsTar)
                {
                    this.ContentType = ContentDataType.Binary;
                }
                using (Stream inputStream = inputFile.OpenRead())
                {
                    // Disposes the key ring stream once the call below returns or throws.
                    using (privateKeyStream)
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Hands the archive or the single file to
                            // InternalSignAndEncryptStream, with the archive flag as the final
                            // argument.
                            this.InternalSignAndEncryptStream(inputStream, inputFile.Name,
                               privateKeyStream, signingPrivateKeyPassword, string.Empty, encryptionPublicKeys, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, generateOutputContentAsTar);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure for the finally block.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                // Restores ContentType, removes any archive, and deletes the output only on
                // failure.
                this.ContentType = oldContentType;

                if (tarFile != null)
                {
                    tarFile.Delete();
                }
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }


        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFile">Reciever's public key file.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
        {
            // There is no finally block here: the output is deleted directly in the catch block
            // and the exception is then rethrown.
            try
            {
                FileInfo inputFile = new FileInfo(inputFileName);

                // BaseLib.ReadFileOrAsciiString turns the privateKeyFile argument into a stream
                // and receives the parameter name as its second argument; the stream is disposed
                // by this using block.
                using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        // The output is created last, after both key streams have been obtained.
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Delegates to the stream overload of SignAndEncryptFile with the full
                            // input path, its short name, the two key streams and the output
                            // stream; the integrity-check argument is fixed to false.
                            this.SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor,
                                    false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs after the using blocks have closed the output stream, so the file can be
                // removed by its path.
                File.Delete(outputFileName);
                throw ex;
            }
        }

        /// <summary>
        /// Same as the six-parameter overload, but the caller's withIntegrityCheck value is
        /// forwarded.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            try
            {
                FileInfo inputFile = new FileInfo(inputFileName);

                using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                {
                    using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            // Forwards withIntegrityCheck to the stream overload; the key streams
                            // and the output stream are disposed by the enclosing using blocks.
                            this.SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor,
                                    withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Deletes the output by path once its stream has been closed, then rethrows.
                File.Delete(outputFileName);
                throw ex;
            }


        }

        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFileName">Input file.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFile">Reciever's public key file.</param>
        /// <param name="outputFileName">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFileV3(string inputFileName, string privateKeyFile, string password, string publicKeyFile, string outputFileName, bool asciiArmor)
        {
            // V3 counterpart of the key-file wrapper, with flag-based cleanup in finally instead
            // of deletion in the catch block.
            FileInfo outputFile = new FileInfo(outputFileName);

            bool somethingWentWrong = false;

            try
            {
                // The key argument is turned into a stream through BaseLib.ReadFileOrAsciiString
                // and disposed when signing ends.
                using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKey"))
                {
                    using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // The full input path is passed as both the first and the second
                            // argument, whereas the non-V3 wrappers pass the short name second.
                            this.SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, password, publicKeyStream,
                                    outputStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so finally deletes the output after all streams are closed.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        
        /// <summary>
        /// Like the key-file wrappers, but additionalDecryptionPassword is passed where the others
        /// pass string.Empty, and armor and withIntegrityCheck come from the caller.
        /// </summary>
        public void SignAndEncryptFilePBE(string inputFileName, string privateKeyFile, string privateKeyPassword, string publicKeyFile, string additionalDecryptionPassword, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo inputFile = new FileInfo(inputFileName);
            FileInfo outputFile = new FileInfo(outputFileName);

            bool somethingWentWrong = false;
            try
            {
                // The input is opened first and the output created last, so the output exists only
                // once all three inputs have been opened.
                using (Stream inputStream = inputFile.OpenRead())
                {
                    using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
                    {
                        using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                        {
                            using (Stream outputStream = outputFile.Create())
                            {
                                // Passes the full inputFileName as the name argument, wraps the
                                // single public key stream in an array, and uses the input's last
                                // write time; this overload takes no archive argument.
                                this.InternalSignAndEncryptStream(inputStream, inputFileName, privateKeyStream, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKeyStream },
                                     outputStream, inputFile.LastWriteTime, armor, withIntegrityCheck);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the finally block removes the output.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Validates the key and output FileInfo objects; inputFile is not checked, and its
        /// FullName and Name are read when the delegate call is made.
        /// </summary>
        public void SignAndEncryptFile(System.IO.FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck) 
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            bool somethingWentWrong = false;

            try
            {
                // The key files are opened directly with OpenRead, not through
                // BaseLib.ReadFileOrAsciiString.
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // Delegates to the stream overload with the full path, the short name,
                            // both key streams and the two flags.
                            this.SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor,
                                    withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure; finally deletes the output by its full path.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFile">Input file.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFiles">Recievers' public key files.</param>
        /// <param name="outputFile">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        /// <param name="withIntegrityCheck">Use integrity protected encrypted data.</param>
        public void SignAndEncryptFile(System.IO.FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // The key file and the output are validated with CheckEmptyParam; the key array gets
            // an explicit null check below instead.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFile, "outputFile");

            // An empty array passes this check and produces an empty key stream array.
            if (publicKeyFiles == null)
            {
                throw new ArgumentNullException("publicKeyFiles");
            }
            bool somethingWentWrong = false;

            try
            {
                // One stream per public key file, opened in array order inside the try block.
                Stream[] publicKeyStreams = new Stream[publicKeyFiles.Length];

                for (int i = 0; i < publicKeyFiles.Length; ++i)
                {
                    publicKeyStreams[i] = publicKeyFiles[i].OpenRead();
                }


                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream outputStream = outputFile.Create())
                    {
                        // Delegates to the stream overload that accepts a Stream[] of public keys,
                        // passing the full input path and the short name.
                        this.SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStreams, outputStream, asciiArmor,
                                withIntegrityCheck);
                    }
                }

                // On success each public key stream is closed through an empty using block, which
                // only disposes it.
                for (int i = 0; i < publicKeyStreams.Length; ++i)
                {
                    using (publicKeyStreams[i])
                    { }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so the finally block deletes the output.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFile">Input file.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFile">Reciever's public key file.</param>
        /// <param name="outputFile">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFileV3(System.IO.FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            // Validates the key and output FileInfo objects before any file is opened.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");
            
            bool somethingWentWrong = false;

            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // Delegates to the stream overload of SignAndEncryptFileV3 with the
                            // full path and the short name.
                            this.SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure; the output is deleted in finally.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        /// <summary>
        ///	Sign and encrypt input file.
        /// </summary>
        /// <param name="inputFile">Input file.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFiles">Recievers' public key files.</param>
        /// <param name="outputFile">Output file.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignAndEncryptFileV3(System.IO.FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor)
        {
            // All three FileInfo-related arguments go through CheckEmptyParam, including the key
            // array.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFiles, "publicKeyFiles");
            CheckEmptyParam(outputFile, "outputFile");

            bool somethingWentWrong = false;

            try
            {
                // Opens one stream per public key file before the input and output are touched.
                Stream[] publicKeyStreams = new Stream[publicKeyFiles.Length];

                for (int i = 0; i < publicKeyFiles.Length; ++i)
                {
                    publicKeyStreams[i] = publicKeyFiles[i].OpenRead();
                }

                // Unlike the single-key V3 FileInfo overload, this one opens the input itself and
                // calls InternalSignAndEncryptStreamV3 directly.
                using (Stream inputDataStream = inputFile.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            // Passes the short name, an empty additional password, the key stream
                            // array and the input's last access time.
                            this.InternalSignAndEncryptStreamV3(inputDataStream, inputFile.Name,
                       privateKeyStream, password, string.Empty, publicKeyStreams, outputStream, inputFile.LastAccessTime, asciiArmor);
                        }
                    }
                }

                // After a successful call each key stream is disposed through an empty using
                // block.
                for (int i = 0; i < publicKeyStreams.Length; ++i)
                {
                    using (publicKeyStreams[i])
                    { }
                }
            }
            catch (Exception ex)
            {
                // Marks the failure so finally removes the output.
                somethingWentWrong = true;
                throw ex;
            }
            finally
            {
                if (somethingWentWrong)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }
        /// <summary>
        /// Sign and encrypt input string.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFile">Reciever's public key file.</param>
        /// <returns>Encrypted string.</returns>
        public string SignAndEncryptString(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            // Explicit null checks for both key files; a null inputString would instead make
            // Encoding.UTF8.GetBytes throw ArgumentNullException.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // Armor is always on, so the output bytes are ASCII text that can be returned as a
            // string.
            bool useArmourAsciiEncoding = true;

            // Passed as the integrity-check argument, so this method never requests
            // integrity-protected data.
            bool useIntegrityCheck = false;

            // The text is encoded as UTF-8 before signing; for example "é" becomes two bytes.
            MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            // 1024 * 1024 = 1,048,576 bytes is only the initial capacity, and the MemoryStream
            // grows past it for larger results.
            MemoryStream outputStream = new MemoryStream(1024 * 1024);
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                {
                    // "text.txt" is a fixed name given to the data, and DateTime.Now is the
                    // DateTime argument; only the two key streams are disposed here.
                    this.InternalSignAndEncryptStream(inputStream, "text.txt", privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, useArmourAsciiEncoding, useIntegrityCheck);
                }
            }

            // ToArray copies everything written, whatever the stream position, and the armored
            // bytes are decoded back into text.
            return BaseLib.UTF8GetString(outputStream.ToArray());
        }

        /// <summary>
        /// Sign and encrypt input string.
        /// </summary>
        /// <param name="inputString">String to be encrypted.</param>
        /// <param name="privateKeyFile">Sender's private key file.</param>
        /// <param name="password">Sender's private key password.</param>
        /// <param name="publicKeyFile">Reciever's public key file.</param>
        /// <returns>Encrypted string.</returns>
        public string SignAndEncryptStringV3(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            // Uses CheckEmptyParam, where the non-V3 string method throws ArgumentNullException
            // itself.
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            // Armor is always on, so the V3 result can be returned as text.
            bool useArmourAsciiEncoding = true;


            // UTF-8 bytes of the input string are the data to sign and encrypt.
            MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            // Starts with 1,048,576 bytes of capacity and grows as needed.
            MemoryStream outputStream = new MemoryStream(1024 * 1024);
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                {
                    // Same fixed name and DateTime.Now as the non-V3 string method, but routed
                    // through InternalSignAndEncryptStreamV3, which has no integrity-check
                    // argument.
                    this.InternalSignAndEncryptStreamV3(inputStream, "text.txt", privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, useArmourAsciiEncoding);
                }
            }

            // Returns the armored output decoded as UTF-8.
            return BaseLib.UTF8GetString(outputStream.ToArray());
        }
        #endregion

        #region signFile


        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="privateKeyStream">Sender's private key stream.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="outStream">Signed data output stream.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFileV3(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // Checks the caller's streams. This method opens and closes only the input file;
            // privateKeyStream and outStream stay open for the caller.
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(outStream, "outStream");

            using (Stream inStream = File.OpenRead(fileName))
            {
                // Signs with SignStreamV3 and names the data by the short file name only.
                this.SignStreamV3(inStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }


        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="privateKeyFileName">Sender's private key file.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="signedFileName">Signed data file name.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFile(string fileName,
                            string privateKeyFileName,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            // The catch deletes signedFileName after the using blocks have closed it, then
            // rethrows.
            try
            {
                using (Stream inStream = File.OpenRead(fileName))
                {
                    // The key argument is turned into a stream through
                    // BaseLib.ReadFileOrAsciiString, with the parameter name passed along.
                    using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
                    {
                        using (Stream outStream = File.Create(signedFileName))
                        {
                            // Delegates to SignStream with the short file name and the caller's
                            // armor choice.
                            this.SignStream(inStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Removes the partly written signed file before the exception leaves this method.
                File.Delete(signedFileName);
                throw ex;
            }
        }


        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="privateKeyFileName">Sender's private key file.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="signedFileName">Signed data file name.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFileV3(string fileName,
                            string privateKeyFileName,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            // V3 counterpart of the key-file SignFile; the open, sign, and delete-on-failure flow
            // is the same.
            try
            {
                using (Stream inStream = File.OpenRead(fileName))
                {
                    using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFileName, "privateKeyFileName"))
                    {
                        using (Stream outStream = File.Create(signedFileName))
                        {
                            // Uses SignStreamV3 instead of SignStream.
                            this.SignStreamV3(inStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Deletes the signed output on failure, then rethrows.
                File.Delete(signedFileName);
                throw ex;
            }
        }


        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="keyStore">A key store which holds the private key.</param>
        /// <param name="userId">Sender's private key User Id.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="signedFileName">Signed data file name.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFile(string fileName,
                            KeyStore keyStore,
                            string userId,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            // Validates keyStore before the output file is created.
            CheckEmptyParam(keyStore, "keyStore");
            try
            {
                // The output is created before the key ring is extracted, so a failed key lookup
                // also reaches the catch block and deletes the new file.
                using (Stream outStream = File.Create(signedFileName))
                {
                    // The ring stream for this user id is disposed once the inner SignFile call
                    // returns.
                    using (Stream privateKeyStream = this.createPrivateRingStream(keyStore, userId))
                    {
                        // Delegates to the SignFile overload that takes the file name plus the key
                        // and output streams, rather than an open input stream.
                        this.SignFile(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }

                }
            }
            catch (Exception ex)
            {
                // Deletes the output once the using blocks have released it, then rethrows.
                File.Delete(signedFileName);
                throw ex;
            }
        }


        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="keyStore">A key store which holds the private key.</param>
        /// <param name="keyId">Sender's private key Id.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="signedFileName">Signed data file name.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFile(string fileName,
                            KeyStore keyStore,
                            long keyId,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            // Numeric-id counterpart of the user-id SignFile above.
            CheckEmptyParam(keyStore, "keyStore");
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    // The signer's ring is found by key id and disposed after signing.
                    using (Stream privateKeyStream = this.createPrivateRingStream(keyStore, keyId))
                    {
                        // Same delegation as the user-id variant.
                        this.SignFile(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }

                }
            }
            catch (Exception ex)
            {
                // Removes the signed file on failure before rethrowing.
                File.Delete(signedFileName);
                throw ex;
            }
        }


        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="keyStore">A key store which holds the private key.</param>
        /// <param name="keyId">Sender's private key Id.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="signedFileName">Signed data file name.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFileV3(string fileName,
                            KeyStore keyStore,
                            long keyId,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            // V3 variant keyed by numeric id; it follows the same create, extract, sign and
            // delete-on-failure order.
            CheckEmptyParam(keyStore, "keyStore");
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = this.createPrivateRingStream(keyStore, keyId))
                    {
                        // Hands the file name and the two streams to the stream-based SignFileV3,
                        // which opens the input file itself and leaves both streams to be disposed
                        // here.
                        this.SignFileV3(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }

                }
            }
            catch (Exception ex)
            {
                // Deletes the signed output on failure, then rethrows.
                File.Delete(signedFileName);
                throw ex;
            }
        }
        /// <summary>
        ///	Sign input file.
        /// </summary>
        /// <param name="fileName">Input data file.</param>
        /// <param name="keyStore">A key store which holds the private key.</param>
        /// <param name="userId">Sender's private key User Id.</param>
        /// <param name="privateKeyPassword">Sender's private key password.</param>
        /// <param name="signedFileName">Signed data file name.</param>
        /// <param name="asciiArmor">Use ASCII armor.</param>
        public void SignFileV3(string fileName,
                            KeyStore keyStore,
                            string userId,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            // V3 variant keyed by user id, mirroring the numeric-id version above.
            CheckEmptyParam(keyStore, "keyStore");
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = this.createPrivateRingStream(keyStore, userId))
                    {
                        // Delegates to the stream-based SignFileV3; both streams are disposed by
                        // the surrounding using blocks.
                        this.SignFileV3(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }

                }
            }
            catch (Exception ex)
            {
                // Removes the output on failure before rethrowing.
                File.Delete(signedFileName);
                throw ex;
            }
        }
        #endregion

        
    }


}
