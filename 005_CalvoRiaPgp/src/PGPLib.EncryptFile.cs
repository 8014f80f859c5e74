using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp
{
	
	public partial class PGPLib
    {
        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="internalFileName">the file name that will be stored in the encrypted file</param>
        /// <param name="publicKeyFile">file containing the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        [Obsolete("This method will be removed in version 1.7.12!")]
        public void EncryptStream(Stream dataStream, String internalFileName, FileInfo publicKeyFile, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(dataStream, "dataStream");
            // This overload reports a null key file with the ENCRYPT_KEY_NULL message constant
            // rather than the parameter name.
            if (publicKeyFile == null) throw new ArgumentNullException(ENCRYPT_KEY_NULL);

            // The single key file is wrapped in a one-element array so the multi-file path can be
            // reused. Both trailing flags are false.
            this.EncryptStreamForKeyFiles(dataStream, internalFileName, new FileInfo[] { publicKeyFile }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="publicKeyFile">file containing the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        [Obsolete("This method will be removed in version 1.7.12!")]
        public void EncryptStream(Stream dataStream, FileInfo publicKeyFile, Stream outputStream, bool asciiArmor)
        {
            // This overload has no null checks of its own, so nulls go straight to
            // EncryptStreamForKeyFiles.
            this.EncryptStreamForKeyFiles(dataStream, UNNAMED_FILE, new FileInfo[] { publicKeyFile }, outputStream, asciiArmor, false, false);
        }

        #region ------------------- EncryptStream method implementations -------------------

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="internalFileName">the file name that will be stored in the encrypted file</param>
        /// <param name="publicKeyStream">stream containting the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            // The key is read before encryption starts, so an unusable key stream fails before
            // anything is written to outputStream.
            PgpPublicKey publicKey = ReadEncryptionPublicKey(publicKeyStream);

            this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, new PgpPublicKey[] { publicKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="internalFileName">the file name that will be stored in the encrypted file</param>
        /// <param name="publicKeyFile">path to the file containting the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        public void EncryptStream(Stream dataStream, string internalFileName, string publicKeyFile, Stream outputStream, bool asciiArmor)
        {
            // The key file stream stays open for the whole encryption and is closed when the using
            // block ends, whether the call succeeds or fails.
            using (Stream publicKeyStream = PgpHelper.GetFileStream(publicKeyFile, "publicKeyFile"))
            {
                PgpPublicKey publicKey = ReadEncryptionPublicKey(publicKeyStream);

                this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, new PgpPublicKey[] { publicKey }, outputStream, asciiArmor, false, false);
            }
        }

        /// <summary>
        /// Encrypts a given stream and provides the option to add a MDC packet to the encrypted file containing a hash that can prevent ciphertext tampering
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="internalFileName">the file name that will be stored in the encrypted file</param>
        /// <param name="publicKeyStream">stream containting the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        /// <param name="withIntegrityCheck">when set to true, an extra packet (Modification Detection Code packet) will be added to the encrypted file. This packet contains a SHA1 hash of the stream being encrypted. During decryption the hash will be reevaluated and compared with the original to verify that the data has not been tampered</param>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            PgpPublicKey publicKey = ReadEncryptionPublicKey(publicKeyStream);

            // withIntegrityCheck is passed through unchanged. The last flag is always false in
            // this overload.
            this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, new PgpPublicKey[] { publicKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="publicKeyStream">stream containting the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            PgpPublicKey publicKey = ReadEncryptionPublicKey(publicKeyStream);

            this.EncryptStreamForKeysWithFlags(dataStream, UNNAMED_FILE, new PgpPublicKey[] { publicKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts a given stream and provides the option to add a MDC packet to the encrypted file containing a hash that can prevent ciphertext tampering
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="publicKeyStream">stream containing the public key of the recipient of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        /// <param name="withIntegrityCheck">when set to true extra packet (Modification Detection Code packet) will be added to the encrypted file. This packet contains a SHA1 hash of the stream being encrypted. During decryption the hash will be re evaluated and compared with the original to verify that the data has not been tampered</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");
            PgpPublicKey publicKey = ReadEncryptionPublicKey(publicKeyStream);

            this.EncryptStreamForKeysWithFlags(dataStream, UNNAMED_FILE, new PgpPublicKey[] { publicKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypts a given stream and provides the option to add a MDC packet to the encrypted file containing a hash that can prevent ciphertext tampering 
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="publicKeyStreams">array of streams containting public keys of the recipients of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        /// <param name="withIntegrityCheck">when set to true an extra packet (Modification Detection Code packet) will be added to the encrypted file. This packet contains a SHA1 hash of the stream being encrypted. During decryption the hash will be re evaluated and compared with the original to verify that the data has not been tampered</param>
        public void EncryptStream(Stream dataStream, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Without a label, the data is stored under UNNAMED_FILE.
            this.EncryptStream(dataStream, UNNAMED_FILE, publicKeyStreams, outputStream, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a given stream and provides the option to add a MDC packet to the encrypted file containing a hash that can prevent ciphertext tampering 
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="internalFileNameLabel">the name of the file that is being encrypted.</param>
        /// <param name="publicKeyStreams">array of streams containting public keys of the recipients of the encrypted file</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        /// <param name="withIntegrityCheck">when set to true an extra packet (Modification Detection Code packet) will be added to the encrypted file. This packet contains a SHA1 hash of the stream being encrypted. During decryption the hash will be re evaluated and compared with the original to verify that the data has not been tampered</param>
        public void EncryptStream(Stream dataStream, String internalFileNameLabel, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(publicKeyStreams, "publicKeyStreams");
            // Keys are read in the same order as the streams. A null element or an unreadable key
            // throws before any output is written. An empty array passes an empty recipient list
            // on.
            PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeys.Length; i++)
            {
                publicKeys[i] = ReadEncryptionPublicKey(publicKeyStreams[i]);
            }
             
            this.EncryptStreamForKeysWithFlags(dataStream, internalFileNameLabel, publicKeys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="internalFileName">the file name that will be stored in the encrypted file</param>
        /// <param name="keyStore">keystore containing the public key of the recipient of the encrypted file</param>
        /// <param name="userId">User Id which will be used to locate the key inside the provided keystore</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");

            // Every key matched by userId becomes a recipient.
            PgpPublicKey[] publicKeys = this.GetPublicKeysForName(keyStore, userId);

            this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Overload for several recipients named by user id. Each name may contribute more than one
        /// key.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string[] userIds, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");

            PgpPublicKey[] publicKeys = this.GetPublicKeysForNames(keyStore, userIds);

            this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="keyStore">keystore containing the public key of the recipient of the encrypted file</param>
        /// <param name="userId">User Id which will be used to locate the key inside the provided keystore</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");

            // keyStore is checked again by the overload called here. The check in this method only
            // reports the null earlier.
            this.EncryptStream(dataStream, UNNAMED_FILE, keyStore, userId, outputStream, asciiArmor);
        }

        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");

            // One key id still yields an array of keys for the shared encryption path.
            PgpPublicKey[] publicKeys = this.GetPublicKeysForId(keyStore, keyId);

            this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Overload for several recipients chosen by key id.
        /// </summary>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, long[] keyIds, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");

            PgpPublicKey[] publicKeys = this.GetPublicKeysForIds(keyStore, keyIds);

            this.EncryptStreamForKeysWithFlags(dataStream, internalFileName, publicKeys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts a given stream
        /// </summary>
        /// <param name="dataStream">stream containing the data that must be encrypted</param>
        /// <param name="keyStore">keystore containing the public key of the recipient of the encrypted file</param>
        /// <param name="keyId">keyID which will be used to locate the key inside the provided keystore</param>
        /// <param name="outputStream">will contain the encrypted stream</param>
        /// <param name="asciiArmor">indicates if the encrypted file must have ASCII armor (radix-64 encoded)</param>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, "keyStore");

            this.EncryptStream(dataStream, UNNAMED_FILE, keyStore, keyId, outputStream, asciiArmor);
        }


        #endregion
        #region ------------------------ SignAndEncrypt methods - files ---------------------------

        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(privateKeyFile, "privateKeyFile");
            this.ThrowIfNull(publicKeyFile, "publicKeyFile");
            this.ThrowIfNull(outputFile, "outputFile");

            // This flag lets the finally block delete the output file only on failure. A
            // successful run keeps the file.
            bool errorOccured = false;
            bool outputCreated = false;

            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        // Create truncates any existing file at outputFile. The using closes the
                        // handle before the finally block runs, so the delete is not blocked by an
                        // open stream.
                        using (Stream outputStream = outputFile.Create())
                        {
                            // The input file's FullName is the path that is read. Its Name is the
                            // file name stored inside the encrypted data.
                            outputCreated = true;
                            this.SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The flag is set before rethrowing so that cleanup in finally runs only for
                // failed runs.
                errorOccured = true;
                throw ex;
            }
            finally
            {
                // The delete runs only for a failure after Create. A failure before it, such as a
                // missing key file, leaves any file that already existed at outputFile in place.
                // File.Delete does not throw when the file does not exist.
                if (errorOccured && outputCreated)
                    File.Delete(outputFile.FullName);
            }
        }

        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            this.ThrowIfNull(privateKeyFile, "privateKeyFile");
            this.ThrowIfNull(outputFile, "outputFile");
            // A null array is reported with the PUBLIC_KEYS_ARRAY_NULL message constant. Null
            // elements are not checked here and fail in OpenRead.
            if (publicKeyFiles == null) throw new ArgumentNullException(PUBLIC_KEYS_ARRAY_NULL);

            bool errorOccured = false;
            bool outputCreated = false;

            try
            {
                // All public key files are opened before the private key and the output file. An
                // unreadable key file therefore fails before the output file is created.
                Stream[] publicKeyStreams = new Stream[publicKeyFiles.Length];

                int i;
                for (i = 0; i < publicKeyFiles.Length; i++)
                    publicKeyStreams[i] = publicKeyFiles[i].OpenRead();

                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream outputStream = outputFile.Create())
                    {
                        outputCreated = true;
                        this.SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStreams, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }

                // The key streams are closed here, only after the signed and encrypted output has
                // been fully written and its stream closed.
                for (i = 0; i < publicKeyStreams.Length; i++)
                    publicKeyStreams[i].Close();
            }
            catch (Exception ex)
            {
                errorOccured = true;
                throw ex;
            }
            finally
            {
                if (errorOccured && outputCreated)
                    File.Delete(outputFile.FullName);
            }
        }
        #endregion
        #region ---------------------------- V3 methods ------------------------------

        /// <summary>
        ///  Encrypts and signs a file with the key in the specified file, with 'V3' signature signature.
        /// </summary>
        /// <param name="inputFile">FileInfo object containing the data to encrypt</param>
        /// <param name="privateKeyFile">file to read the private signing key from</param>
        /// <param name="password">secret key password</param>
        /// <param name="publicKeyFile">file to read the public encryption key from</param>
        /// <param name="outputFile">FileInfo object of the encrypted output - </param>
        /// <param name="asciiArmor">if should generate ASCII armored or binary data</param>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            // The checks cover the key files and outputFile. inputFile is used without a check.
            this.ThrowIfNull(privateKeyFile, "privateKeyFile");
            this.ThrowIfNull(publicKeyFile, "publicKeyFile");
            this.ThrowIfNull(outputFile, "outputFile");

            bool errorOccured = false;
            bool outputCreated = false;

            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            outputCreated = true;
                            // The V3 variant forwards to its stream-based overload with the same
                            // path and name split as the non-V3 method.
                            this.SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorOccured = true;
                throw ex;
            }
            finally
            {
                // As in the other file methods, the output is removed only when an exception
                // escaped the try block.
                if (errorOccured && outputCreated)
                    File.Delete(outputFile.FullName);
            }
        }

        /// <summary>
        /// Encrypts and signs a file with the key in the specified file, with 'V3' signature signature.
        /// </summary>
        /// <param name="inputFile">FileInfo object containing the data to encrypt</param>
        /// <param name="privateKeyFile">file to read the private signing key from</param>
        /// <param name="password">secret key password</param>
        /// <param name="publicKeyFiles">files containing the public keys to which the data will be encrypted</param>
        /// <param name="outputFile">FileInfo object of the encrypted output - </param>
        /// <param name="asciiArmor">if should generate ASCII armored or binary data</param>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor)
        {
            this.ThrowIfNull(privateKeyFile, "privateKeyFile");
            this.ThrowIfNull(publicKeyFiles, "publicKeyFiles");
            this.ThrowIfNull(outputFile, "outputFile");

            bool errorOccured = false;
            bool outputCreated = false;

            try
            {
                // The key files are opened up front, in the same order as publicKeyFiles, and
                // handed on as one array.
                Stream[] publicKeyStreams = new Stream[publicKeyFiles.Length];

                int i;
                for (i = 0; i < publicKeyFiles.Length; i++)
                    publicKeyStreams[i] = publicKeyFiles[i].OpenRead();

                // Here the input file itself is opened and streamed, rather than passing its path
                // on.
                using (Stream inputStream = inputFile.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            outputCreated = true;
                            // The input file's LastAccessTime is the time value passed along with
                            // the data, not the current time. The empty string is passed as-is.
                            this.EncryptForKeyStreams(inputStream, inputFile.Name, privateKeyStream, password, string.Empty, publicKeyStreams, outputStream, inputFile.LastAccessTime, asciiArmor);
                        }
                    }
                }

                // The key streams are closed only once the output stream has been closed
                // successfully.
                for (i = 0; i < publicKeyStreams.Length; i++)
                    publicKeyStreams[i].Close();
            }
            catch (Exception ex)
            {
                errorOccured = true;
                throw ex;
            }
            finally
            {
                // The output file is deleted only on a failure after it was created.
                if (errorOccured && outputCreated)
                    File.Delete(outputFile.FullName);
            }
        }
        #endregion
        #region ---------------------------- SignAndEncryptString methods ------------------------------
        // --------------------  sign and encrypt methods for strings
        /// <summary>
        /// Signs and encrypts a string, using the key stored in the file path specified.
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="privateKey">file path to the private key</param>
        /// <param name="password">password for the private key</param>
        /// <param name="publicKey">file path to the public key</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptString(string inputString, string privateKey, string password, string publicKey)
        {
            // Both arguments are treated as file paths only when both files exist. Otherwise both
            // strings are taken as key material, even if one of them is an existing path.
            if (File.Exists(privateKey) && File.Exists(publicKey))
				{
				    // create file objects
				    FileInfo publicKeyFile = new FileInfo(publicKey);
				    FileInfo privateKeyFile = new FileInfo(privateKey);
				    // The path case reuses the FileInfo overload, so its null checks and behavior
				    // apply.
				    return this.SignAndEncryptString(inputString, privateKeyFile, password, publicKeyFile);
				}
				else
				{
				    // assume that string is a private key and public key
				    
				    bool armor = true; // should be false for binary output, use true for Base64 ascii output
				    // With integrityCheck false, no modification detection packet is requested.
				    bool integrityCheck = false;

			        using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
			        {
			            using (MemoryStream outputStream = new MemoryStream(65536))
			            {
                            // Key text is turned into bytes with ToByteArray and read from memory.
                            // Nothing is read from disk in this branch.
                            using (Stream privateKeyStream = new MemoryStream(privateKey.ToByteArray()))
                            {
                                using (Stream publicKeyStream = new MemoryStream(publicKey.ToByteArray()))
                                {
                                    // DateTime.Now is passed as the time for the data. The empty
                                    // string is passed as-is.
                                    this.EncryptStreamWithSignature(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, armor, integrityCheck);
                                }
                            }

			                // The output, armored because armor is true, is Base64-encoded once
			                // more before it is returned.
			                return outputStream.ToArray().ToBase64String();
			            }
			        }
				}
        }

        /// <summary>
        /// Signs and encrypts a string, using the keys stored in the file paths specified.
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="privateKeyFile">FileInfo object of the private key</param>
        /// <param name="password">password for the private key</param>
        /// <param name="publicKeyFile">FileInfo object of the public key</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptString(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            // Null key files are reported with message constants rather than parameter names.
            if (privateKeyFile == null) throw new ArgumentNullException(PRIVATE_KEY_NULL);
            if (publicKeyFile == null) throw new ArgumentNullException(PUBLIC_KEY_NULL);

            // Output is armored and without an integrity packet. The same fixed choices appear in
            // the other string overloads.
            bool armor = true;
            bool integrityCheck = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            this.EncryptStreamWithSignature(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, armor, integrityCheck);
                        }
                    }

                    // ToArray copies the buffer, and the copy is then Base64-encoded.
                    return outputStream.ToArray().ToBase64String();
                }
            }
        }

        // -------------------------------- V3 methods --------------------------------

        /// <summary>
        /// Signs and encrypts a string, using v3 signatures
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="privateKeyFile">FileInfo object of the private key</param>
        /// <param name="password">password for the private key</param>
        /// <param name="publicKeyFile">FileInfo object of the public key</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptStringV3(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            // inputString is not checked here. A null value fails in Encoding.UTF8.GetBytes.
            this.ThrowIfNull(privateKeyFile, "privateKeyFile");
            this.ThrowIfNull(publicKeyFile, "publicKeyFile");

            bool armor = true;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            // The V3 path goes through EncryptForKeyStreams instead of
                            // EncryptStreamWithSignature, and it takes no integrity flag.
                            this.EncryptForKeyStreams(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, armor);

                            // The value is computed before the using blocks dispose the streams,
                            // so the output buffer is still readable at this point.
                            return outputStream.ToArray().ToBase64String();
                    }
                }
            }
        }
        }

        /// <summary>
        /// Signs and encrypts a string
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="privateKeyStream">stream containing the private key</param>
        /// <param name="password">password for the private key</param>
        /// <param name="publicKeyStream">stream containing the public key</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptString(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            // The caller owns both key streams. They are not disposed here and are read from their
            // current positions.
            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");


            bool armor = true;
            bool integrityCheck = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    // The key streams are used as given. Rewinding them, if needed, is up to the
                    // caller.
                    this.EncryptStreamWithSignature(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, armor, integrityCheck);

                    return outputStream.ToArray().ToBase64String();
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string, using v3 signatures
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="privateKeyStream">stream containing the private key</param>
        /// <param name="password">password for the private key</param>
        /// <param name="publicKeyStream">stream containing the public key</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptStringV3(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            this.ThrowIfNull(privateKeyStream, "privateKeyStream");
            this.ThrowIfNull(publicKeyStream, "publicKeyStream");

            bool armor = true;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    // Same as the stream overload above, but through the V3 path, with no
                    // integrity flag.
                    this.EncryptForKeyStreams(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, armor);

                    return outputStream.ToArray().ToBase64String();
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string, using the user specified from the supplied KeyStore
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="keyStore">KeyStore object containing internal PGP pulic and private keys</param>
        /// <param name="privateSigningKeyUserId">the UserId of the key inside the KeyStore which will be used for signing</param>
        /// <param name="privateSigningKeyPassword">password for the private key</param>
        /// <param name="publicEncryptionKeyUserId">the UserId of the key inside the KeyStore which will be used for encryption</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {
            bool armor = true;
            bool integrityCheck = false;

            this.ThrowIfNull(keyStore, "keyStore");

            // Recipients are resolved before the secret key is fetched, so an unknown recipient
            // fails first.
            PgpPublicKey[] publicKeysToEncryptTo = this.GetPublicKeysForName(keyStore, publicEncryptionKeyUserId);

            // includeCrc false is passed to EncryptAndSign along with the armor and integrity
            // settings.
            bool includeCrc = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    // The secret key is fetched from the store as a stream by user id and disposed
                    // once the output is produced.
                    using (Stream privateKeyStream = this.GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
                    {
                        this.EncryptAndSign(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeysToEncryptTo, outputStream, DateTime.Now, armor, integrityCheck, includeCrc);

                        return outputStream.ToArray().ToBase64String();
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string, using the user specified from the supplied KeyStore
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="keyStore">KeyStore object containing internal PGP pulic and private keys</param>
        /// <param name="privateSigningKeyUserId">the UserId of the key inside the KeyStore which will be used for signing</param>
        /// <param name="privateSigningKeyPassword">password for the private key</param>
        /// <param name="publicEncryptionKeyUserIds">the UserIds of the keys (stored inside the provided KeyStore) which will be used (and should be able) to decrypt the data</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string[] publicEncryptionKeyUserIds)
        {
            bool armor = true;
            bool integrityCheck = false;

            this.ThrowIfNull(keyStore, "keyStore");

            // Every user id in publicEncryptionKeyUserIds adds its matching keys as recipients.
            PgpPublicKey[] publicKeysToEncryptTo = this.GetPublicKeysForNames(keyStore, publicEncryptionKeyUserIds);

            bool includeCrc = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    using (Stream privateKeyStream = this.GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
                    {
                        this.EncryptAndSign(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeysToEncryptTo, outputStream, DateTime.Now, armor, integrityCheck, includeCrc);

                        return outputStream.ToArray().ToBase64String();
                    }
                }
            }
        }

        /// <summary>
        /// The signing key is chosen by user id and the recipients by key id.
        /// </summary>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, long[] publicEncryptionKeyIds)
        {
            bool armor = true;
            bool integrityCheck = false;

            this.ThrowIfNull(keyStore, "keyStore");

            // The ids are passed through without a null check.
            PgpPublicKey[] encryptionKeys = this.GetPublicKeysForIds(keyStore, publicEncryptionKeyIds);

            bool includeCrc = false;


            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    using (Stream privateKeyStream = this.GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
                    {
                        this.EncryptAndSign(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, outputStream, DateTime.Now, armor, integrityCheck, includeCrc);

                        return outputStream.ToArray().ToBase64String();
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string, using the keys with the specified ids from the supplied KeyStore
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="keyStore">KeyStore object containing internal PGP pulic and private keys</param>
        /// <param name="privateSigningKeyId">the id of the key inside the KeyStore which will be used for signing</param>
        /// <param name="privateSigningKeyPassword">password for the private key</param>
        /// <param name="publicEncryptionKeyId">the id of the key inside the KeyStore which will be used for encryption</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            bool armor = true;
            bool integrityCheck = false;

            this.ThrowIfNull(keyStore, "keyStore");

            PgpPublicKey[] encryptionKeys = this.GetPublicKeysForId(keyStore, publicEncryptionKeyId);

            bool includeCrc = false;


            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    // The signing key is looked up by key id instead of user id.
                    using (Stream privateKeyStream = this.GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId))
                    {
                        this.EncryptAndSign(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, outputStream, DateTime.Now, armor, integrityCheck, includeCrc);

                        // This overload returns ToText of the output rather than Base64, so its
                        // result format differs from the user-id overloads.
                        return outputStream.ToText();
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string, using the user specified from the supplied KeyStore
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="keyStore">KeyStore object containing internal PGP pulic and private keys</param>
        /// <param name="privateSigningKeyUserId">the UserId of the key inside the KeyStore which will be used for signing</param>
        /// <param name="privateSigningKeyPassword">password for the private key</param>
        /// <param name="publicEncryptionKeyUserId">the UserId of the key inside the KeyStore which will be used for encryption</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {
            bool armor = true;

            this.ThrowIfNull(keyStore, "keyStore");

            // Every key matched by publicEncryptionKeyUserId becomes a recipient.
            PgpPublicKey[] encryptionKeys = this.GetPublicKeysForName(keyStore, publicEncryptionKeyUserId);

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    using (Stream privateKeyStream = this.GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
                    {
                        // The V3 keystore path uses EncryptWithPublicKeys with already resolved
                        // keys, and there is no integrity or CRC option.
                        this.EncryptWithPublicKeys(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, outputStream, DateTime.Now, armor);

                        // Like the key-id overload, this returns ToText of the output, not Base64.
                        return outputStream.ToText();
                    }
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string, using v3 signatures
        /// </summary>
        /// <param name="inputString">string containing the data to encrypt</param>
        /// <param name="keyStore">KeyStore object containing internal PGP pulic and private keys</param>
        /// <param name="privateSigningKeyId">the id of the key inside the KeyStore which will be used for signing</param>
        /// <param name="privateSigningKeyPassword">password for the private key</param>
        /// <param name="publicEncryptionKeyId">the id of the key inside the KeyStore which will be used for encryption</param>
        /// <returns>signed and encrypted string</returns>
        public string SignAndEncryptStringV3(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {
            bool armor = true;

            this.ThrowIfNull(keyStore, "keyStore");

            PgpPublicKey[] encryptionKeys = this.GetPublicKeysForId(keyStore, publicEncryptionKeyId);

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(65536))
                {
                    using (Stream privateKeyStream = this.GetSecretKeyStreamByKeyId(keyStore, privateSigningKeyId))
                    {
                        // The signing key comes by id and the single recipient by id. DateTime.Now
                        // is passed as the time value.
                        this.EncryptWithPublicKeys(inputStream, PGPLib.UNNAMED_FILE, privateKeyStream, privateSigningKeyPassword, string.Empty, encryptionKeys, outputStream, DateTime.Now, armor);

                        return outputStream.ToText();
                    }
                }
            }
        }

        #endregion
    }
}
