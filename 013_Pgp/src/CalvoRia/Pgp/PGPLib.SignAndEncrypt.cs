using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;





namespace CalvoRia.Pgp
{
    /// <summary>
    /// This class wraps the OpenPGP functionality of the Bouncy Castle library and provides easy-to-use functionality for handling files,
    /// streams and key rings.
    /// </summary>
	public partial class PGPLib
    {


        /// <summary>
        /// Signs and encrypts content stream with the provided public key and private key. If the sign or encryption keys are not provided
        /// they are found in the <paramref name="keyStore"/> using the provided user id as an input parameter. Note that this is a String WP7 Only 
        /// utility  method, and the input and output ascii armor files are not compatible wit UTF-16 files! 
        /// </summary>
        /// <param name="inputString">content input string in UTF-8 encoding</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="privateSigningKeyUserId">can be null (if the private signing key is provided, if for signing</param>
        /// <param name="privateSigningKeyPassword">private key of the private signing key</param>
        /// <param name="publicEncryptionKeyUserId">can be null if the public encryption key is provided, if given it will be searched in the key store finring </param>
        /// <returns>encrypted and armored output</returns>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="publicEncryptionKeyUserId"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="privateSigningKeyUserId"/> as an input parameter</exception>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {

            // The string is encoded as UTF-8 before it is signed, so a caller that later decodes
            // the plaintext must decode UTF-8 as well. A null inputString makes Encoding.GetBytes
            // throw ArgumentNullException here, before any key lookup.
            using (Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
                {
                    // The 1048576 bytes (1024 × 1024, one MiB) are only the starting capacity. A
                    // MemoryStream grows past it when the armored output is larger, and it
                    // allocates that much even for a short string.
                    using (MemoryStream outputStream = new MemoryStream(1048576))
                        {
                            // The key-store lookups run in this order: signing key first, then
                            // encryption key. A failing signing-key lookup therefore stops the
                            // call before the encryption key is looked up.
                            using (Stream privateKeyStream = this.getPrivateKeyStream(keyStore, privateSigningKeyUserId))
                                {
                                    using (Stream publicKeyStream = this.getPublicKeyStream(keyStore, publicEncryptionKeyUserId))
                                        {
                                            // Armor is always on for the string methods, because
                                            // the result is returned as text. Binary OpenPGP
                                            // output would not survive a UTF-8 decode.
                                            bool askciiArmor = true;
                                            // The string overloads always pass false for the
                                            // integrity check. Callers that need the check must
                                            // use a stream or file overload and pass true there.
                                            bool withIntegrityCheck = false;
                                            // The literal "fileNamePlaceHolder" is embedded as the
                                            // file name label, so a decrypting side sees that text
                                            // rather than any real name. The date argument is
                                            // local time (DateTime.Now), while the stream and
                                            // key-store overloads pass DateTime.UtcNow.
                                            this.signAndEncryptMethod(dataStream, "fileNamePlaceHolder",  privateKeyStream, privateSigningKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, askciiArmor, withIntegrityCheck);

                                            // This overload passes ToArray(), which copies the
                                            // buffer. The key-id overload passes the MemoryStream
                                            // itself.
                                            return PgpUtilities2.ToUtf8String(outputStream.ToArray());
                                        }
                                }
                        }
                }
        }
/// <summary>
/// Signs and encrypts content stream in string form with the provided public key and private key. If the sign or encryption keys are not provided
        /// they are found in the <paramref name="keyStore"/> using the provided key id as an input parameter. Note that this is a String WP7 Only 
        /// utility  method, and the input and output ascii armor files are not compatible wit UTF-16 files! 
        /// </summary>
        /// <param name="inputString">content input string in UTF-8 encoding</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="privateSigningKeyId"></param>
        /// <param name="privateSigningKeyPassword"></param>
        /// <param name="publicEncryptionKeyId"></param>
        /// <returns>encrypted and armored output</returns>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="publicEncryptionKeyId"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="privateSigningKeyId"/> as an input parameter</exception>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {

            // Same flow as the user-id overload, but the keys are looked up by 64-bit key id
            // instead of by user id.
            using (Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                // The initial capacity is one MiB (1048576 = 1024 × 1024) and grows as needed.
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    using (Stream privateKeyStream = this.getPrivateKeyStream(keyStore, privateSigningKeyId))
                    {
                        using (Stream publicKeyStream = this.getPublicKeyStream(keyStore, publicEncryptionKeyId))
                        {
                            // Armor is fixed to true and the integrity check to false, exactly as
                            // in the user-id variant, so both string overloads produce the same
                            // shape of output.
                            bool askciiArmor = true;
                            bool withIntegrityCheck = false;
                            this.signAndEncryptMethod(dataStream, "fileNamePlaceHolder", privateKeyStream, privateSigningKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, askciiArmor, withIntegrityCheck);

                            // Here the MemoryStream itself is handed to the UTF-8 conversion, not
                            // a copied byte array.
                            return PgpUtilities2.ToUtf8String(outputStream);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Signs and encrypts content stream in string form with the provided public key and private key. If the sign or encryption keys are not provided
        /// they are found in the <paramref name="keyStore"/> using the provided user id as an input parameter. Note that this is a String WP7 Only 
        /// utility  method, and the input and output ascii armor files are not compatible wit UTF-16 files! 
        /// Adheres to OpenPGP V3 (RFC 1991), so this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <remarks>
        /// See http://www.ietf.org/rfc/rfc1991.txt for details about the PGP V3 specification
        /// </remarks>
        /// <param name="inputString">content input string</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="privateSigningKeyUserId">can be null (if the private signing key is provided, if for signing</param>
        /// <param name="privateSigningKeyPassword">private key of the private signing key</param>
        /// <param name="publicEncryptionKeyUserId">can be null if the public encryption key is provided, if given it will be searched in the key store finring </param>
        /// <returns>encrypted and armored output</returns>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="publicEncryptionKeyUserId"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="privateSigningKeyUserId"/> as an input parameter</exception>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword,
            string publicEncryptionKeyUserId)
        {

            // V3 string variant. It calls the signAndEncryptMethod overload that takes a single
            // public key stream and no integrity flag, rather than the Stream[] form.
            using(Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                // The initial capacity is 1048576 bytes (one MiB); the buffer grows beyond it for
                // larger output.
                using(MemoryStream outputStream = new MemoryStream(1048576))
                {
                    using(Stream privateKeyStream = this.getPrivateKeyStream(keyStore, privateSigningKeyUserId))
                    {
                        using(Stream publicKeyStream = this.getPublicKeyStream(keyStore, publicEncryptionKeyUserId))
                        {
                            // There is no withIntegrityCheck argument on this path; the V3
                            // overload of signAndEncryptMethod is called without one.
                            bool askciiArmor = true;
                            // The label is "filenamePlaceHolder" with a lower-case n, which
                            // differs from the "fileNamePlaceHolder" used by the non-V3 string
                            // methods. Code that compares embedded labels must allow for both
                            // spellings. The date argument is local time.
                            this.signAndEncryptMethod(dataStream, "filenamePlaceHolder", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStream, outputStream, DateTime.Now, askciiArmor);
                            return PgpUtilities2.ToUtf8String(outputStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts content stream in string form with the provided public key and private key. If the sign or encryption keys are not provided
        /// they are found in the <paramref name="keyStore"/> using the provided key ID as an input parameter. Note that this is a String WP7 Only 
        /// utility  method, and the input and output ascii armor files are not compatible wit UTF-16 files! 
        /// Adheres to OpenPGP V3 (RFC 1991), so this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <remarks>
        /// See http://www.ietf.org/rfc/rfc1991.txt for details about the PGP V3 specification
        /// </remarks>
        /// <param name="inputString">content input string</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="privateSigningKeyId"></param>
        /// <param name="privateSigningKeyPassword"></param>
        /// <param name="publicEncryptionKeyId"></param>
        /// <returns>encrypted and armored output</returns>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="publicEncryptionKeyId"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="privateSigningKeyId"/> as an input parameter</exception>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {

            // V3 string variant keyed by key id. Like the user-id V3 method, it passes a single
            // public key stream instead of an array.
            using(Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using(MemoryStream outputStream = new MemoryStream(1048576))
                {
                    using(Stream privateKeyStream = this.getPrivateKeyStream(keyStore, privateSigningKeyId))
                    {
                        using(Stream publicKeyStream = this.getPublicKeyStream(keyStore, publicEncryptionKeyId))
                        {
                            // Armor is always on here, so the result can be returned as a UTF-8
                            // string.
                            bool askciiArmor = true;
                            // The embedded label is the literal "filenamePlaceHolder" and the date
                            // argument is DateTime.Now.
                            this.signAndEncryptMethod(dataStream, "filenamePlaceHolder", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStream, outputStream, DateTime.Now, askciiArmor);
                            return PgpUtilities2.ToUtf8String(outputStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts files with the provided public key and private key.
        /// </summary>
        /// <param name="inputFileNames">
        /// Input file names. When more than one file is given, they are packed into a single archive
        /// that is signed and encrypted.
        /// </param>
        /// <param name="privateKeyFileName">the sender's private key binary filename</param>
        /// <param name="password">the sender's private key password</param>
        /// <param name="publicKeyFileNames">the receiver's public key binary filenames. Can be Array of input files (can be run the algorithm for
        /// multiple public recipients' keys this too)</param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">Whenever to add additional logic to avoid data manipulation</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFiles(string[] inputFileNames, string privateKeyFileName, string password, string[] publicKeyFileNames, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {

            // One stream is opened per public key file, in the order the names are given, and all
            // of them are passed to signAndEncryptMethod together. An empty publicKeyFileNames
            // array yields a zero-length Stream[].
            Stream[] publicKeysFileStreams = new Stream[publicKeyFileNames.Length];
            for (int i = 0; i < publicKeyFileNames.Length; i++)
            {
                // These streams are opened before the try block. They are closed in its finally
                // block, through PgpUtilities2.CloseStream.
                publicKeysFileStreams[i] = File.OpenRead(publicKeyFileNames[i]);
            }

            FileInfo privateKeyFile = new FileInfo(privateKeyFileName);

            // FileInfo only records the path here. The output file itself is created later with
            // File.Create, which truncates any existing file of the same name.
            FileInfo encryptedOutput = new FileInfo(outputFileName);

            bool multipleFilesEncoding = false;
            // An empty inputFileNames array makes this index throw IndexOutOfRangeException. At
            // that point the public key files above are already open and no output file exists
            // yet.
            FileInfo inputFile = new FileInfo(inputFileNames[0]);
            FileInfo multipleFilesTempFile = null;
            // With exactly one input file, that file is signed and encrypted directly. Only two or
            // more files are packed into an archive first.
            if (inputFileNames.Length > 1)
            {
                multipleFilesEncoding = true;
                // The temp file name is built from the output name alone. For example, output
                // "C:\out\report.pgp" gives "<temp dir>\report_temp.tmp". Two concurrent calls
                // whose output files share a base name therefore use the same temp path.
                string multipleFilesTempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(encryptedOutput.Name) + "_temp.tmp");
                multipleFilesTempFile = new FileInfo(multipleFilesTempFilePath);
                // The archive is written to the temp file. After packing, inputFile points at that
                // temp file, so its name ("report_temp.tmp" in the example above) becomes the
                // embedded label.
                ArchiveWriter zipContent = new ArchiveWriter(multipleFilesTempFile.Create());
                foreach (string filePath in inputFileNames)
                {
                    zipContent.addContent(new ArchiveEntry(new FileInfo(filePath)));
                }
                // The parameterless addContent is called once, after every entry has been added.
                // Its position after the loop must be kept.
                zipContent.addContent();
                inputFile = multipleFilesTempFile;
            }

                // This flag is set only in the catch block. It is true only when signing or
                // encrypting threw, and it is what triggers deletion of the partial output.
                bool fileCreated = false;
                // ContentType is instance state. It is saved here and restored in finally, so a
                // multi-file call does not leave the object in Binary mode for later calls.
                // Concurrent calls on one PGPLib instance still share this field.
                ContentDataType previousContentType = this.ContentType;
                try
                {
                    if (multipleFilesEncoding)
                    {
                        // The packed archive is raw bytes, so ContentType is switched to Binary
                        // for this call only.
                        this.ContentType = ContentDataType.Binary;
                    }
                    using (Stream inputFileStream = inputFile.OpenRead())
                    {
                        using (Stream privateKeyFileStream = privateKeyFile.OpenRead())
                        {
                            using (Stream encryptedOutputStream = File.Create(outputFileName))
                            {
                                // The timestamp is DateTime.UtcNow. The trailing
                                // multipleFilesEncoding argument tells signAndEncryptMethod that
                                // the input is an archive.
                                this.signAndEncryptMethod(inputFileStream, inputFile.Name, privateKeyFileStream, password, string.Empty, publicKeysFileStreams, encryptedOutputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, multipleFilesEncoding);


                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is rethrown after this flag is set, so the finally block runs
                    // the cleanup and the caller still sees the failure.
                    fileCreated = true;
                    throw ex;
                }
                finally
                {
                    // The restore happens on both success and failure.
                    this.ContentType = previousContentType;
                    if(multipleFilesTempFile != null)
                    {
                        // The temp archive is deleted whether or not encryption succeeded. When
                        // only one file was given there is no temp file, and this is skipped.
                        multipleFilesTempFile.Delete();
                    }
                    if (fileCreated)
                    {
                        // The output is deleted only on failure. Because File.Create already
                        // truncated it, an earlier file at that path is gone either way.
                        File.Delete(encryptedOutput.FullName);
                    }
                    foreach (Stream keyStream in publicKeysFileStreams)
                    {
                        // Only this overload closes the public key streams it opened. The
                        // key-store overloads below do not close their public key streams in this
                        // method.
                        PgpUtilities2.CloseStream(keyStream);
                    }              

                }
        }

        /// <summary>
        /// Signs and encrypts files with the provided public key and private key. If the signing and the public key
        /// are not provided they are found in the <paramref name="keyStore"/> using the provided user id as an input parameter.
        /// </summary>
        /// <param name="inputFileNames">
        /// Input file names. When more than one file is given, they are packed into a single archive
        /// that is signed and encrypted.
        /// </param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingPrivateKeyUserId">can be null (if the private signing key is provided, if for signing</param>
        /// <param name="signingPrivateKeyPassword">private key of the private signing key</param>
        /// <param name="encryptionPublicKeysUserIds">can be null if the public encryption key is provided, if given it will be searched in the key store finring </param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">Whenever to add additional logic to avoid data manipulation</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        /// <exception cref="ArgumentException">in case if not able to find the public key in the provided keyring for encryption</exception>
        /// <exception cref="ArgumentException">in case if not able to find the private key in the provided keyring for signing</exception>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {

            // The key lookups happen before the archive is built. A lookup failure therefore
            // happens before any temp or output file is created.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            // One key-store lookup runs per user id, in order. The resulting array lines up index
            // for index with encryptionPublicKeysUserIds.
            Stream[] publicKeyStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionPublicKeysUserIds[i]);
            }

            FileInfo encryptedOutput = new FileInfo(outputFileName);

            bool multipleFilesEncoding = false;
            // An empty inputFileNames array throws IndexOutOfRangeException here, after the key
            // lookups have already run.
            FileInfo inputFile = new FileInfo(inputFileNames[0]);
            FileInfo multipleFilesTempFile = null;
            if (inputFileNames.Length > 1)
            {
                multipleFilesEncoding = true;
                // Same naming rule as the key-file overload: the output base name plus
                // "_temp.tmp", placed in the system temp directory.
                string multipleFilesTempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(encryptedOutput.Name) + "_temp.tmp");
                multipleFilesTempFile = new FileInfo(multipleFilesTempFilePath);
                // The archive is written to the temp file and then replaces the input, so the temp
                // file's name becomes the embedded label.
                ArchiveWriter zipContent = new ArchiveWriter(multipleFilesTempFile.Create());
                foreach (string filePath in inputFileNames)
                {
                    zipContent.addContent(new ArchiveEntry(new FileInfo(filePath)));
                }
                // The parameterless addContent is called once, after all entries.
                zipContent.addContent();
                inputFile = multipleFilesTempFile;
            }

                // This flag is set only in the catch block, so the output file is deleted only
                // when an exception escapes.
                bool fileCreated = false;
                // ContentType is saved so that the temporary switch to Binary can be undone in
                // finally.
                ContentDataType previousContentType = this.ContentType;
                try
                {
                    if (multipleFilesEncoding)
                    {
                        this.ContentType = ContentDataType.Binary;
                    }
                    using (Stream inputFileStream = inputFile.OpenRead())
                    {
                        // Wrapping the key-store stream in using disposes it when this block ends.
                        // The call below passes the same object under its original name.
                        using (Stream privateKeyFileStream = privateKeyStream)
                        {
                            using (Stream encryptedOutputStream = File.Create(outputFileName))
                            {
                                // The input is read through inputFileStream, and the label is
                                // inputFile.Name, which carries no directory part.
                                this.signAndEncryptMethod(inputFileStream, inputFile.Name, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeyStreams, encryptedOutputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, multipleFilesEncoding);

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The flag is set before the rethrow so that the finally block removes the
                    // partial output.
                    fileCreated = true;
                    throw ex;
                }
                finally
                {
                    // ContentType is restored on success and on failure alike.
                    this.ContentType = previousContentType;
                    if (multipleFilesTempFile != null)
                    {
                        // The temp archive is always removed once it exists.
                        multipleFilesTempFile.Delete();
                    }
                    if (fileCreated)
                    {
                        // Partial output is removed only on failure.
                        File.Delete(encryptedOutput.FullName);
                    }
                }

        }

        /// <summary>
        /// Signs and encrypts files with the provided public key and private key. If the signing and the public key
        /// are not provided they are found in the <paramref name="keyStore"/> using the provided key id as an input parameter.
        /// </summary>
        /// <param name="inputFileNames">
        /// Input file names. When more than one file is given, they are packed into a single archive
        /// that is signed and encrypted.
        /// </param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingPrivateKeyId"></param>
        /// <param name="signingPrivateKeyPassword"></param>
        /// <param name="encryptionPublicKeysIds"></param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">Whenever to add additional logic to avoid data manipulation</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        /// <exception cref="ArgumentException">in case if not able to find the public key in the provided keyring for encryption</exception>
        /// <exception cref="ArgumentException">in case if not able to find the private key in the provided keyring for signing</exception>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, string signingPrivateKeyPassword, long[] encryptionPublicKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {

            // Key-id variant. The signing key is looked up first, then each encryption key id, in
            // order.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingPrivateKeyId);
            // The array has one slot per key id and keeps the same order as
            // encryptionPublicKeysIds.
            Stream[] publicKeyStreams = new Stream[encryptionPublicKeysIds.Length];
            for (int i = 0; i < encryptionPublicKeysIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionPublicKeysIds[i]);
            }

            FileInfo encryptedOutput = new FileInfo(outputFileName);

            bool multipleFilesEncoding = false;
            // An empty inputFileNames array throws IndexOutOfRangeException here.
            FileInfo inputFile = new FileInfo(inputFileNames[0]);
            FileInfo multipleFilesTempFile = null;
            if (inputFileNames.Length > 1)
            {
                multipleFilesEncoding = true;
                // The temp name follows the pattern "<output base>_temp.tmp" in the temp
                // directory. Concurrent calls with the same output base name share this path.
                string multipleFilesTempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(encryptedOutput.Name) + "_temp.tmp");
                multipleFilesTempFile = new FileInfo(multipleFilesTempFilePath);
                // Each input file becomes one archive entry. The archive then stands in for the
                // input.
                ArchiveWriter zipContent = new ArchiveWriter(multipleFilesTempFile.Create());
                foreach (string filePath in inputFileNames)
                {
                    zipContent.addContent(new ArchiveEntry(new FileInfo(filePath)));
                }
                // The parameterless addContent is called after all entries have been added.
                zipContent.addContent();
                inputFile = multipleFilesTempFile;
            }

                bool fileCreated = false;
                // ContentType is saved before being forced to Binary for archives.
                ContentDataType previousContentType = this.ContentType;
                try
                {
                    if (multipleFilesEncoding)
                    {
                        this.ContentType = ContentDataType.Binary;
                    }
                    using (Stream inputFileStream = inputFile.OpenRead())
                    {
                        // The using block disposes the key-store signing stream when the block
                        // ends. That same stream is what gets passed below.
                        using (Stream privateKeyFileStream = privateKeyStream)
                        {
                            using (Stream encryptedOutputStream = File.Create(outputFileName))
                            {
                                // The timestamp is DateTime.UtcNow, and the archive flag is
                                // forwarded.
                                this.signAndEncryptMethod(inputFileStream, inputFile.Name, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeyStreams, encryptedOutputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, multipleFilesEncoding);

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The flag is set only here, which marks the output for deletion in finally.
                    fileCreated = true;
                    throw ex;
                }
                finally
                {
                    // ContentType is restored whatever the outcome.
                    this.ContentType = previousContentType;
                    if (multipleFilesTempFile != null)
                    {
                        // The temp archive is deleted when one was created.
                        multipleFilesTempFile.Delete();
                    }
                    if (fileCreated)
                    {
                        // The output file is deleted only after a failure.
                        File.Delete(encryptedOutput.FullName);
                    }
                }

        }

        /// <summary>
        /// Signs and encrypts a file with the provided public key and private key.
        /// </summary>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="privateKeyFileName">the sender's private key binary filename</param>
        /// <param name="password">the sender's private key password</param>
        /// <param name="publicKeyFileName">the receiver's public key binary filename</param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">Whenever to add additional logic to avoid data manipulation</param>
        public void SignAndEncryptFile(
                string inputFileName,
                string privateKeyFileName,
                string password,
                string publicKeyFileName,
                string outputFileName,
                bool asciiArmor, bool withIntegrityCheck)
        {

            // Key files and output are opened in this order: private key, public key, then output.
            // If a key file is missing, the output is never created, and the catch leaves the
            // output path untouched.
            bool outputCreated = false;
            try
            {
                using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                {
                    using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            // Only the bare file name (inputFile.Name) is embedded as the label.
                            // The full path is used just for reading.
                            FileInfo inputFile = new FileInfo(inputFileName);
                            // This delegates to the stream overload, which reads the file and uses
                            // its last access time as the date argument.
                            this.SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after the output was created removes the output path. The
                // exception is then rethrown.
                if (outputCreated)
                {
                    File.Delete(outputFileName);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Signs and encrypts a file with the provided public key and private key, creating OpenPGP V3 output.
        /// </summary>
        /// <remarks>
        /// This function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.) because
        /// the output will be in Version 3 format.
        /// </remarks>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="privateKeyFileName">the sender's private key binary filename</param>
        /// <param name="password">the sender's private key password</param>
        /// <param name="publicKeyFileName">the receiver's public key binary filename</param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
            /// but it can be readable via network protocols without garbage symbols.</param>
        public void SignAndEncryptFileV3(
                string inputFileName,
                string privateKeyFileName,
                string password,
                string publicKeyFileName,
                string outputFileName,
                bool asciiArmor)
        {


            // FileInfo objects only hold the paths. Nothing is opened until the using blocks run.
            FileInfo privateKeyFile = new FileInfo(privateKeyFileName);
            FileInfo publicKeyFile = new FileInfo(publicKeyFileName);
            FileInfo encryptedOutput = new FileInfo(outputFileName);

            // This flag becomes true only in the catch block, and it controls deletion of the
            // output.
            bool fileCreated = false;
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = encryptedOutput.Create())
                        {
                            // The full input path is passed as both the file to read and the
                            // embedded label. This differs from the non-V3 key-file overload,
                            // which embeds only the bare name.
                            SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the output for deletion before the exception is rethrown.
                fileCreated = true;
                throw ex;
            }
            finally
            {
                if (fileCreated)
                {
                    // Partial V3 output is removed only when an exception occurred.
                    File.Delete(encryptedOutput.FullName);
                }
            }


        }

        /// <summary>
        /// Signs, encrypts and symmetrically encrypts a file with the provided public key and private key.
        /// </summary>
        /// <remarks>
        /// The additonalDecryptionPassword can be null - thus obtaining the same result as NOT ASSIGNING any additional 
        /// password to file data- symmetric encryption.
        /// </remarks>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="privateKeyFileName">the sender's private key binary filename</param>
        /// <param name="privateKeyPassword">The sender's private key password</param>
        ///<param name="publicKeyFileName">the receiver's public key binary filename</param>
        ///<param name="additionalDecryptionPassword"> A SECOND password that the file will be encrypted to using the PBE (symmetric encryption) functionality
        /// of OpenPGP.
        ///</param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="armor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
            /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">Whenever to add additional logic to avoid data manipulation</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFilePBE(string inputFileName, string privateKeyFileName, string privateKeyPassword, string publicKeyFileName, string additionalDecryptionPassword, string outputFileName, bool armor, bool withIntegrityCheck)
        {

            // The input FileInfo is also the source of the timestamp passed below (LastWriteTime).
            FileInfo input = new FileInfo(inputFileName);
            FileInfo privateKeyFile = new FileInfo(privateKeyFileName);
            FileInfo publicKeyFile = new FileInfo(publicKeyFileName);
            FileInfo encryptedOutput = new FileInfo(outputFileName);

            // This flag is set only when an exception is caught, and it triggers output deletion.
            bool fileCreated = false;
            try
            {
                // All streams are opened inside the try block. A failure while opening any of them
                // also deletes the output path.
                using (Stream inputStream = input.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            using (Stream outputStream = encryptedOutput.Create())
                            {
                                // This is the only method in this file that passes a non-empty
                                // extra password; every other method passes string.Empty. The full
                                // inputFileName path is embedded as the label, and the input's
                                // LastWriteTime is the date argument.
                                this.signAndEncryptMethod(inputStream, inputFileName, privateKeyStream, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKeyStream }, outputStream, input.LastWriteTime, armor, withIntegrityCheck);


                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The flag is set before the rethrow so that cleanup runs in finally.
                fileCreated = true;
                throw ex;
            }
            finally
            {
                if (fileCreated)
                {
                    // The output is deleted only on failure.
                    File.Delete(encryptedOutput.FullName);
                }
            }


        }

        /// <summary>
        /// Signs and encrypts a data stream with the provided public key and private keys.
        /// </summary>
        /// <param name="dataStream">the input data stream</param>
        /// <param name="internalFileNameLabel">file name to embed inside the encrypted data</param>
        /// <param name="privateKeyStream">the sender's private key stream</param>
        /// <param name="privateKeyPassword">password to the privateKeyStream</param>
        /// <param name="publicKeyStream">the receiver's public key stream</param>
        /// <param name="outputStream">the result of the process signing and encrypting data</param>
        /// <param name="asciiArmor">whether to asciiArmor the output or not </param>
        /// <param name="withIntegrityCheck">flag to check for integrity (to detect modifications of the encrypted file content</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptStream(Stream dataStream, String internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            // Convenience wrapper: one recipient, no extra password, and DateTime.UtcNow as the
            // date. The caller keeps ownership of all the streams passed in.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts a data stream with the public and private keys found in the <paramref name="keyStore"/>
        /// using the provided user ids as input parameters.
        /// </summary>
        /// <param name="dataStream">the input data stream</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingPrivateKeyUserId">user id of the private signing key</param>
        /// <param name="signingPrivateKeyPassword">password of the private signing key</param>
        /// <param name="encryptionPublicKeyUserIds">user id of the public encryption key</param>
        /// <param name="outputStream">the result of the process signing and encrypting data</param>
        /// <param name="asciiArmor">whether to asciiArmor the output or not </param>
        /// <param name="withIntegrityCheck">flag to check for integrity (to detect modifications of the encrypted file content</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptStream(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            // Both key streams come from the key store. This method does not dispose them.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            Stream publicKeyStream = this.getPublicKeyStream(keyStore, encryptionPublicKeyUserIds);
            // The single recipient is wrapped in a one-element array, so the same multi-recipient
            // path is used.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, System.DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts a data stream for multiple recipients with the public and private keys found in the <paramref name="keyStore"/>
        /// using the provided user ids as input parameters.
        /// </summary>
        /// <param name="dataStream">the input data stream</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingPrivateKeyUserId">user id of the private signing key</param>
        /// <param name="signingPrivateKeyPassword">password of the private signing key</param>
        /// <param name="encryptionPublicKeysUserIds">user ids of the public encryption keys</param>
        /// <param name="outputStream">the result of the process signing and encrypting data</param>
        /// <param name="asciiArmor">whether to asciiArmor the output or not </param>
        /// <param name="withIntegrityCheck">flag to check for integrity (to detect modifications of the encrypted file content</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptStream(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream,
            bool asciiArmor,
            bool withIntegrityCheck)
        {
            // The signing key is looked up first. Then one public key stream is produced per user
            // id, in order.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            // An empty user id array produces a zero-length recipient array.
            Stream[] publicKeyStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for(int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionPublicKeysUserIds[i]);
            }
            // No extra password is passed, and the timestamp is UTC.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeyStreams, outputStream, System.DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts a data stream with the public and private keys found in the <paramref name="keyStore"/>
        /// using the provided key IDs as input parameters.
        /// </summary>
        /// <param name="dataStream">the input data stream,</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="privateSigningKeyId"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="publicEncryptionKeyId"></param>
        /// <param name="outputStream">the result of the process signing and encrypting data</param>
        /// <param name="asciiArmor">whether to asciiArmor the output or not </param>
        /// <param name="withIntegrityCheck">flag to check for integrity (to detect modifications of the encrypted file content</param>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="publicEncryptionKeyId"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="privateSigningKeyId"/> as an input parameter</exception>
        public void SignAndEncryptStream(Stream dataStream,
            String internalFileNameLabel,
            KeyStore keyStore,
            long privateSigningKeyId,
            string privateKeyPassword,
            long publicEncryptionKeyId,
            Stream outputStream,
            bool asciiArmor, bool withIntegrityCheck)
        {

            // The signing key is looked up by key id first, then the encryption key.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, privateSigningKeyId);
            Stream publicKeyStream = this.getPublicKeyStream(keyStore, publicEncryptionKeyId);
            // The single recipient goes through the Stream[] overload, with UTC time.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, System.DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Signs and encrypts a data stream for multiple recipients with keys taken from the key store by key IDs.
        /// </summary>
        /// <param name="dataStream">the input data stream</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">the key ring that contains the signing and the encryption keys</param>
        /// <param name="signingKeyId">the sender's signing key id</param>
        /// <param name="signingKeyPassword">password of the signing key</param>
        /// <param name="encryptionKeysIds">the receivers' encryption key ids</param>
        /// <param name="outputStream">the result of the process signing and encrypting data</param>
        /// <param name="asciiArmor">whether to asciiArmor the output or not </param>
        /// <param name="withIntegrityCheck">flag to check for integrity (to detect modifications of the encrypted file content</param>
        public void SignAndEncryptStream(Stream dataStream,
            String internalFileNameLabel,
            KeyStore keyStore,
            long signingKeyId,
            string signingKeyPassword,
            long[] encryptionKeysIds,
            Stream outputStream,
            bool asciiArmor, bool withIntegrityCheck)
        {

            // The signing key lookup runs before any encryption key lookup.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingKeyId);
            // The recipient streams keep the order of encryptionKeysIds.
            Stream[] publicKeyStreams = new Stream[encryptionKeysIds.Length];
            for(int i = 0; i < encryptionKeysIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionKeysIds[i]);
            }
            // Same call shape as the user-id multi-recipient variant.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty, publicKeyStreams, outputStream, System.DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

         /// <summary>
        /// Signs and encrypts a data stream with the provided public key and private keys. Adheres to OpenPGP V3 (RFC 1991), 
        /// so this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <param name="dataStream">the input data stream</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="privateKeyStream">the sender's private key stream</param>
        /// <param name="privateKeyPassword">password to the privateKeyStream</param>
        /// <param name="publicKeyStream">the receiver's public key stream</param>
        /// <param name="outputStream">the result of the process signing and encrypting data</param>
        /// <param name="asciiArmor">whether to asciiArmor the output or not </param>
        /// <exception cref="EncryptorException">Can be thrown for a variety of reasons but most common one is invalid password for one of the keys.</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream,
            bool asciiArmor)
        {
            // The V3 path has no integrity flag. The single public key goes in an array here,
            // unlike the V3 string and file methods, which pass the bare stream.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, System.DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts a stream via the given public and private keys that are taken from the provided key ring (key store). Adheres to OpenPGP V3 (RFC 1991), 
        /// so this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <param name="dataStream">the input data stream (UNENCRYPTED AND UNSIGNED) </param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">the key ring to find the signing and encryption keys in</param>
        /// <param name="signingPrivateKeyUserId">The private key user ID is used to find in the provided keystore the key objects</param>
        /// <param name="signingPrivateKeyPassword">The private is used to decrypt the private key that is used for signing</param>
        /// <param name="encryptionPublicKeyUserIds">The public key user ID is user do find the public pgp.dat key object</param>
        /// <param name="outputStream">The encrypted output stream</param>
        /// <param name="asciiArmor">whether the final result (the encrypted output stream should be with ascii-armor)</param>
        /// <exception cref="EncryptorException">Can be thrown for a variety of reasons but most common one is invalid password for one of the keys.</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream,
            bool asciiArmor)
        {
            // Both keys come from the key store and are not disposed by this method.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            Stream publicKeyStream = this.getPublicKeyStream(keyStore, encryptionPublicKeyUserIds);
            // V3 overload: no integrity argument, UTC timestamp, one recipient in an array.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, System.DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts a stream via the given public and private keys that are taken from the provided key ring (key store). Adheres to OpenPGP V3 (RFC 1991), 
        /// so this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <param name="dataStream">the input data stream (UNENCRYPTED AND UNSIGNED)</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">the key ring to find the signing and encryption keys in</param>
        /// <param name="signingPrivateKeyUserId">The private key user ID is used to find in the provided keystore the key objects</param>
        /// <param name="signingPrivateKeyPassword">The private is used to decrypt the private key that is used for signing</param>
        /// <param name="encryptionPublicKeysUserIds">The public key user IDs are used to find the public key objects</param>
        /// <param name="outputStream">The encrypted output stream</param>
        /// <param name="asciiArmor">whether the final result (the encrypted output stream should be with ascii-armor)</param>
        /// <exception cref="EncryptorException">Can be thrown for a variety of reasons but most common one is invalid password for one of the keys.</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream,
            bool asciiArmor)
        {
            // The signing key is looked up first, then each recipient in the given order.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingPrivateKeyUserId);
            Stream[] publicKeyStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for(int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionPublicKeysUserIds[i]);
            }
            // The V3 call receives the whole recipient array.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeyStreams, outputStream, System.DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts a stream via the given public and private keys that (identified using the keys Id) are taken from 
        /// the provided key ring (key store). Adheres to OpenPGP V3 (RFC 1991), so
        /// this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <param name="dataStream">the input data stream</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">the key ring to find the signing and encryption keys in</param>
        /// <param name="privateSigningKeyId">The private key Id is used to find in the provided keystore the key objects</param>
        /// <param name="privateKeyPassword">The private is used to decrypt the private key that is used for signing</param>
        /// <param name="publicEncryptionKeyId">The public key Id is user do find the public pgp.dat key object</param>
        /// <param name="outputStream">The encrypted output stream</param>
        /// <param name="asciiArmor">whether the final result (the encrypted output stream should be with ascii-armor)</param>
        /// <exception cref="EncryptorException">Can be thrown for a variety of reasons but most common one is invalid password for one of the keys.</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel, 
            KeyStore keyStore, 
            long privateSigningKeyId, 
            string privateKeyPassword, 
            long publicEncryptionKeyId, 
            Stream outputStream,
            bool asciiArmor)
        {
            // Key-id V3 variant. The signing key is looked up before the encryption key.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, privateSigningKeyId);
            Stream publicKeyStream = this.getPublicKeyStream(keyStore, publicEncryptionKeyId);
            // A single recipient is wrapped in an array, and the timestamp is UTC.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, System.DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Signs and encrypts a stream via the given public and private keys that (identified using the keys Id) are taken from 
        /// the provided key ring (key store). Adheres to OpenPGP V3 (RFC 1991), so
        /// this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <param name="dataStream">the input data stream (UNENCRYPTED AND UNSIGNED)</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="keyStore">the key ring to find the signing and encryption keys in</param>
        /// <param name="signingKeyId">The private key Id is used to find in the provided keystore the key objects</param>
        /// <param name="signingKeyPassword">The private is used to decrypt the private key that is used for signing</param>
        /// <param name="encryptionKeysIds">The public key Ids are used to find the public key objects</param>
        /// <param name="outputStream">The encrypted output stream</param>
        /// <param name="asciiArmor">whether the final result (the encrypted output stream should be with ascii-armor)</param>
        /// <exception cref="EncryptorException">Can be thrown for a variety of reasons but most common one is invalid password for one of the keys.</exception>
        public void SignAndEncryptStreamV3(Stream dataStream, 
            String internalFileNameLabel, 
            KeyStore keyStore, 
            long signingKeyId, 
            string signingKeyPassword, 
            long[] encryptionKeysIds,
            Stream outputStream,
            bool asciiArmor)
        {
            // The signing key is looked up first, then one stream per key id, in order.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingKeyId);
            Stream[] publicKeyStreams = new Stream[encryptionKeysIds.Length];
            for(int i = 0; i < encryptionKeysIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionKeysIds[i]);
            }
            // The V3 call receives all recipients and no integrity flag.
            this.signAndEncryptMethod(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty, publicKeyStreams, outputStream, System.DateTime.UtcNow, asciiArmor);
        }

        
        /// <summary>
        /// Signs and encrypts a file with the provided public key and private key.
        /// </summary>
        ///<param name="actualFileName">file name of the file that will be encrypted</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="privateKeyStream">the sender's private key stream</param>
        /// <param name="privateKeyPassword">the sender's private key password</param>
        /// <param name="publicKeyStream">the receiver's public key stream</param>
        /// <param name="outputStream">the output stream result from the process encrypting the file</param>
        /// <param name="armor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">do a integrity check</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFile(string actualFileName,
            string internalFileNameLabel,
            Stream privateKeyStream,
            string privateKeyPassword,
            Stream publicKeyStream,
            Stream outputStream,
            bool armor, bool withIntegrityCheck)
        {

            // Only the input stream is owned and disposed here. The key and output streams stay
            // with the caller.
            using (Stream inputStream = File.OpenRead(actualFileName))
            {
                // The date argument is the file's last access time, read through a second call on
                // the same path after the file has been opened.
                this.signAndEncryptMethod(inputStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, File.GetLastAccessTime(actualFileName), armor, withIntegrityCheck);

            }
        }

        /// <summary>
        ///  Signs and encrypts a file with the provided public key and private key.
        /// </summary>
        /// <param name="actualFileName">File name for the actual file that will be encrypted</param>
        /// <param name="internalFileNameLabel">label containing file name and optionally path to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="privateKeyStream">the sender's private key stream</param>
        /// <param name="privateKeyPassword">the sender's private key password</param>
        /// <param name="publicKeysStreams">the receiver's public key streams. Can be used to encrypt a file for multiple recipients.</param>
        /// <param name="outputStream">the output stream result from the process encrypting the file</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">do a integrity check</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFile(string actualFileName,
            string internalFileNameLabel,
            Stream privateKeyStream,
            string privateKeyPassword,
            Stream[] publicKeysStreams,
            Stream outputStream,
            bool asciiArmor, bool withIntegrityCheck)
        {

            // The FileInfo supplies both the read stream and the timestamp.
            FileInfo input = new FileInfo(actualFileName);
            using (Stream inputStream = input.OpenRead())
            {
                // The last access time is used as the date argument, and every key in
                // publicKeysStreams is a recipient.
                this.signAndEncryptMethod(inputStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeysStreams, outputStream, input.LastAccessTime, asciiArmor, withIntegrityCheck);
            }
        }

         /// <summary>
        /// Signs and encrypts a file with the provided public key and private key. Adheres to OpenPGP V3 (RFC 1991), so
        /// this function can be used to interact with legacy implementations (i.e. PGP 2.x, PGP 3.x etc.)
        /// </summary>
        /// <param name="actualFileName">File name for the actual file that will be encrypted</param>
        /// <param name="embeddedFileName">label containing file name to be embedded in the encrypted stream (will be extracted when decrypting with the file.name attribute).
        /// Please note, this file name and path has nothing to do with the files that will be created on extraction.
        /// </param>
        /// <param name="privateKeyStream">the sender's private key stream</param>
        /// <param name="privateKeyPassword">the sender's private key password</param>
        /// <param name="publicKeyStream">the receiver's public key stream</param>
        /// <param name="outputStream">the output stream result from the process encrypting the file</param>
        /// <param name="asciiArmor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFileV3(string actualFileName,
            string embeddedFileName,
            Stream privateKeyStream,
            string privateKeyPassword,
            Stream publicKeyStream,
            Stream outputStream,
            bool asciiArmor)
        {
            // Only the input stream is disposed here. The caller owns the others.
            FileInfo input = new FileInfo(actualFileName);
            using (Stream inputStream = input.OpenRead())
            {
                // This calls the V3 overload that takes one public key stream rather than an
                // array. The date argument is the last access time.
                this.signAndEncryptMethod(inputStream, embeddedFileName, privateKeyStream, privateKeyPassword, string.Empty, publicKeyStream, outputStream, input.LastAccessTime, asciiArmor);
            }
        }

        /// <summary>
        /// Signs and encrypts a file with the public key and private key found in the <paramref name="keyStore"/> using the provided user ids as input parameters.
        /// </summary>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingKeyUserId">user id of the private signing key</param>
        /// <param name="signingKeyPassword">password of the private signing key</param>
        /// <param name="encryptionKeyUserId">user id of the public encryption key</param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="armor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">do a integrity check</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFile(string inputFileName,
            KeyStore keyStore,
            string signingKeyUserId,
            string signingKeyPassword,
            string encryptionKeyUserId,
            string outputFileName,
            bool armor, bool withIntegrityCheck)
        {

            // The output path is recorded, but the file is not created until the try block runs.
            FileInfo encryptedOutput = new FileInfo(outputFileName);
            bool fileCreated = false;
            // Key lookups happen before the try block. A lookup failure leaves no output file and
            // skips the delete.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingKeyUserId);
            Stream publicKeyStream = this.getPublicKeyStream(keyStore, encryptionKeyUserId);

            // This reassignment repeats the initial false value. The flag still becomes true only
            // in the catch block.
            fileCreated = false;
            try
            {
                // Create truncates an existing output file before encryption starts.
                using (Stream encryptedOutputStream = encryptedOutput.Create())
                {
                    // The full inputFileName is passed as the embedded label, so any directory
                    // path travels inside the encrypted data.
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStream, encryptedOutputStream, armor, withIntegrityCheck);

                }
            }
            catch (Exception ex)
            {
                // The flag is set before the rethrow so that the finally block deletes the partial
                // output.
                fileCreated = true;
                throw ex;
            }
            finally
            {
                if (fileCreated)
                {
                    // The output is removed only after a failure.
                    File.Delete(encryptedOutput.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a file with the provided public key and private key taken from the provided keyring (keystore).
        /// </summary>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingKeyUserId">user id of the private signing key</param>
        /// <param name="signingKeyPassword">password of the private signing key</param>
        /// <param name="encryptionKeysUserIds">user ids of the public encryption keys</param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="armor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">do a integrity check</param>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="encryptionKeysUserIds"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="signingKeyUserId"/> as an input parameter</exception>
        /// <exception cref="EncryptorException">Invalid password</exception>
        public void SignAndEncryptFile(string inputFileName,
            KeyStore keyStore,
            string signingKeyUserId,
            string signingKeyPassword,
            string[] encryptionKeysUserIds,
            string outputFileName,
            bool armor, bool withIntegrityCheck)
        {

            // Nothing is created on disk until the try block runs.
            FileInfo encryptedOutput = new FileInfo(outputFileName);

            // All key lookups complete before the output file is created.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingKeyUserId);
            // Recipient streams keep the order of encryptionKeysUserIds.
            Stream[] publicKeyStreams = new Stream[encryptionKeysUserIds.Length];
            for(int i = 0; i < encryptionKeysUserIds.Length; i++)
            {
                publicKeyStreams[i] = this.getPublicKeyStream(keyStore, encryptionKeysUserIds[i]);
            }

            // This flag becomes true only in the catch block.
            bool fileCreated = false;
            try
            {
                using (Stream encryptedOutputStream = encryptedOutput.Create())
                {
                    // The full input path is both the file read and the embedded label.
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStreams, encryptedOutputStream, armor, withIntegrityCheck);
                }
            }
            catch (Exception ex)
            {
                // Marks the output for deletion before the rethrow.
                fileCreated = true;
                throw ex;
            }
            finally
            {
                if (fileCreated)
                {
                    // Only failed runs remove the output.
                    File.Delete(encryptedOutput.FullName);
                }
            }
        }

 /// <summary>
        /// Signs and encrypts a file with the public key and private key found in the <paramref name="keyStore"/>
        /// using the provided key ids as input parameters.
        /// </summary>
        /// <param name="inputFileName">Input file name</param>
        /// <param name="keyStore">Represents the key store from which the keys will be taken</param>
        /// <param name="signingKeyId"></param>
        /// <param name="signingKeyPassword"></param>
        /// <param name="encryptionKeyId"></param>
        /// <param name="outputFileName">the output armored/binary encrypted file LAST WRITE TIME WILL CHANGE UpON PROCESSING TIME.</param>
        /// <param name="armor">Whenever to create an armored encrypted file or to create binary. Armoring increases the size on the output encrypted file
        /// but it can be readable via network protocols without garbage symbols.</param>
        /// <param name="withIntegrityCheck">do a integrity check</param>
        /// <exception cref="EncryptorException">Invalid password</exception>
        /// <exception cref="ArgumentException">if the public key is not found in the key store using the <paramref name="encryptionKeyId"/> as an input parameter</exception>
        /// <exception cref="ArgumentException">if the signing key is not found in the key store using the <paramref name="signingKeyId"/> as an input parameter</exception>
        public void SignAndEncryptFile(string inputFileName,
            KeyStore keyStore,
            long signingKeyId,
            string signingKeyPassword,
            long encryptionKeyId,
            string outputFileName,
            bool armor, bool withIntegrityCheck)
        {

            // The path is held only; the file is created inside the try block.
            FileInfo encryptedOutput = new FileInfo(outputFileName);

            // The signing key is looked up before the encryption key. Both lookups run before any
            // file is created.
            Stream privateKeyStream = this.getPrivateKeyStream(keyStore, signingKeyId);
            Stream publicKeyStream = this.getPublicKeyStream(keyStore, encryptionKeyId);

            // This flag is set only in the catch block.
            bool fileCreated = false;
            try
            {
                using (Stream encryptedOutputStream = encryptedOutput.Create())
                {
                    // The full input path is embedded as the label, and the file's last access
                    // time becomes the date argument.
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStream, encryptedOutputStream, armor, withIntegrityCheck);


                }
            }
            catch (Exception ex)
            {
                // The flag is set before the rethrow so that finally removes the output.
                fileCreated = true;
                throw ex;
            }
            finally
            {
                if (fileCreated)
                {
                    // The output is deleted only when encryption failed.
                    File.Delete(encryptedOutput.FullName);
                }
            }
        }
    }
}
