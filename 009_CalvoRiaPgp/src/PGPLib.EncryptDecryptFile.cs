using System;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using System.Collections;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
	public partial class PGPLib {

        #region Decrypt and verify - Symmetric Key

        /// <summary>
        /// Decrypts a file using a symmetric key and validate the signature
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="decryptionPassword"></param>
        /// <param name="publicKeyFile">Path</param>
        /// <param name="outputFile"></param>
        /// <returns>true if the signature is verified</returns>
        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, string decryptionPassword, string publicKeyFile, string outputFile)
        {
            this.CheckEmptyParam(encryptedFile, Constants.ENCRYPTED_FILE);
            this.CheckEmptyParam(publicKeyFile, Constants.PUBLIC_KEY_STRING);
            this.CheckEmptyParam(outputFile, Constants.OUTPUT_FILE);

            LogMessage("Decrypt file " + encryptedFile);
            LogMessage("Output file " + outputFile);

            using (Stream input = PgpConversionHelper.OpenKeySource(encryptedFile, Constants.ENCRYPTED_FILE))
            {
                using (Stream outData = File.Create(outputFile))
                {
                    using (Stream publicKeyIn = PgpConversionHelper.OpenKeySource(publicKeyFile, Constants.PUBLIC_KEY_STRING))
                    {
                        // Clear-text signed messages are armored plain text, not a packet
                        // sequence, so they have to be recognised here before a PgpObjectFactory
                        // reads the stream as packets.
                        Stream inputStream = PgpConversionHelper.GetDecodedStream(input);
                        if (inputStream is ArmoredInputStream)
                        {
                            var armoredStream = (ArmoredInputStream)inputStream;
                            if (armoredStream.IsClearText())
                            {
                                LogMessage("--> Message signature check: Clear-Text signed message");
                                var clearTextDecryptor = new ClearTextReader();
                                // Clear-text messages are verified with the given public key
                                // stream; no key store is used on this path.
                                return clearTextDecryptor.Decrypt(armoredStream, null, publicKeyIn, outData);
                            }
                        }

                        // One context per call, shared by every branch below, so nested calls
                        // (compressed inside encrypted, signed inside compressed) report into the
                        // same result.
                        var context = new DecryptionContext();
                        try
                        {
                            var pgpFactory = new PgpObjectFactory(inputStream);

                            PgpObject o = null;

                            try
                            {
                                // A stream that cannot be parsed as packets at all is reported as
                                // NonPGPDataException rather than as a raw IOException, so callers
                                // can tell "not PGP" apart from "PGP but wrong key".
                                o = pgpFactory.NextPgpObject();
                            }
                            catch (IOException ioException)
                            {
                                throw new NonPGPDataException(Constants.THAT_IS_NOT_VALID_PGP_ENCRYPTED_DATA, ioException);
                            }

                            //The first object might be a PGP marker packet.
                            if (o is PgpMarker)
                            {
                                LogMessage("Found PGP marker");
                                o = pgpFactory.NextPgpObject();
                            }

                            if (o is PgpEncryptedDataList)
                            {
                                var encryptedData = (PgpEncryptedDataList)o;
                                // The public key stream is handed down so signatures found inside
                                // the decrypted packets can be checked with it.
                                DecryptWithPassword(encryptedData, true, context, decryptionPassword, null, publicKeyIn, outData);
                            }
                            else if (o is PgpCompressedData)
                            {
                                var compressedData = (PgpCompressedData)o;
                                ReadCompressedData(compressedData, true, context, null, publicKeyIn, outData);
                            }
                            else if (o is PgpLiteralData)
                            {
                                var pgpLiteralData = (PgpLiteralData)o;
                                // Bare literal data carries no signature, so it is just copied to
                                // the output.
                                WriteLiteralData(pgpLiteralData, outData);
                            }
                            else if (o is PgpOnePassSignatureList)
                            {
                                var onePasses = (PgpOnePassSignatureList)o;
                                VerifyOnePassSignedData(onePasses, pgpFactory, null, publicKeyIn, outData, context);
                            }
                            else if (o is PgpSignatureList)
                            {
                                var signatures = (PgpSignatureList)o;
                                VerifySignedData(signatures, pgpFactory, null, publicKeyIn, outData, context);
                            }
                            else
                            {
                                throw new NonPGPDataException(Constants.UNKNOWN_OBJECT + o);
                            }

                            // The helpers called above record the verification outcome in the
                            // context, so this value reflects what they found. For plain literal
                            // data no signature is seen and the context value is returned as it
                            // is.
                            return context.SignatureResult;
                        }
                        catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
                        {
                            LogMessage(Constants.DECRYPTION_FAILED + ex);
                            // The output file is still held open by the enclosing using, so it is
                            // disposed first; otherwise File.Delete would fail on the open handle
                            // and the partial plaintext would stay on disk.
                            outData.Dispose();
                            // Removes the partly written output so a failed decryption never
                            // leaves truncated plaintext behind.
                            File.Delete(outputFile);
                            throw PgpConversionHelper.ToPgpException(ex);
                        }
                    }
                }
            }
        }

        #endregion

        #region Decrypt And Verify String

        /// <summary>
        /// Decrypts a string and verify the signature with the key set a PC files. The result is returned as an output string
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="privateKey"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="publicKey"></param>
        /// <param name="outputString"></param>
        /// <returns>the result of the signature check</returns>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, string privateKey, string privateKeyPassword, string publicKey, out string outputString)
        {
            this.CheckEmptyParam(inputString, Constants.ENCRYPTED_FILE);

            using (Stream input = PgpConversionHelper.OpenKeySource(inputString, Constants.ENCRYPTED_FILE))
            {
                // The initial capacity of 1 MiB (1048576 bytes) only avoids early reallocations;
                // larger results still fit because MemoryStream grows on demand.
                var outputStream = new MemoryStream(1048576);

                try
                {
                    using (Stream privateKeyIn = PgpConversionHelper.OpenKeySource(privateKey, Constants.PRIVATE_KEY_STRING))
                    {
                        using (Stream publicKeyIn = PgpConversionHelper.OpenKeySource(publicKey, Constants.PUBLIC_KEY_STRING))
                        {
                            // An out parameter must be assigned before any normal return, so it
                            // starts empty and is replaced only once decryption has finished.
                            outputString = string.Empty;

                            SignatureCheckResult ret = DecryptAndVerifyStream(input, privateKeyIn, privateKeyPassword, publicKeyIn, outputStream);

                            // The whole buffer is decoded as UTF-8 in one go, after the stream has
                            // been fully written, so multibyte characters are never split across
                            // chunks.
                            outputString = PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());

                            return ret;
                        }
                    }
                }
                finally
                {
                    // The buffer is released even when decryption throws, in which case
                    // outputString keeps no decoded text.
                    outputStream.Dispose();
                }
            }
           
        }

        /// <summary>
        /// Decrypts a string and verify the signature with the key set a PC files. The result is returned as an output string
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="publicKeyFile"></param>
        /// <param name="outputString"></param>
        /// <returns>the result of the signature check</returns>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, FileInfo privateKeyFile, string privateKeyPassword, FileInfo publicKeyFile, out string outputString)
        {
            this.CheckEmptyParam(inputString, Constants.ENCRYPTED_FILE);
            this.CheckEmptyParam(privateKeyFile, Constants.PRIVATE_KEY_FILE);
            this.CheckEmptyParam(publicKeyFile, Constants.PUBLIC_KEY_STRING);

            // Assigned up front so the out parameter has a value on every path that returns
            // normally.
            outputString = string.Empty;
            using (Stream input = PgpConversionHelper.OpenKeySource(inputString, Constants.ENCRYPTED_FILE))
            {
                var outputStream = new MemoryStream(1048576);

                try
                {
                    // The key files are opened only for the duration of the call and closed before
                    // the method returns.
                    using (Stream privateKeyIn = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyIn = publicKeyFile.OpenRead())
                        {
                            SignatureCheckResult ret = DecryptAndVerifyStream(input, privateKeyIn, privateKeyPassword, publicKeyIn, outputStream);

                            outputString = PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());

                            return ret;
                        }
                    }
                }
                finally
                {
                    outputStream.Dispose();
                }
            }
        }

        #endregion

        #region Decrypt And Verify File (KeyStore)

        /// <summary>
        /// Decrypts a file and verify the signature with the key set a KeyStore. 
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFile"></param>
        /// <returns>the result of the signature check</returns>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFile)
        {
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);
            this.CheckEmptyParam(outputFile, Constants.OUTPUT_FILE);

            LogMessage("Decrypt file " + encryptedFile);
            LogMessage("Output file " + outputFile);

            Stream outData;
            try
            {
                // The using closes the output file before control reaches the catch block, which
                // lets the catch delete it.
                using (outData = File.Create(outputFile))
                {
                    using (Stream input = PgpConversionHelper.OpenKeySource(encryptedFile, Constants.ENCRYPTED_FILE))
                    {
                        return this.DecryptAndVerifyStream(input, keyStore, privateKeyPassword, outData);
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure, not only PGP errors, removes the partial output file before the
                // exception is passed on.
                File.Delete(outputFile);
                throw ex;
            }
        }

        /// <summary>
        /// Decrypts a file using a symmetric key and validate the signature with the keys in a KeyStore
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="keyStore"></param>
        /// <param name="decryptionPassword"></param>
        /// <param name="outputFile"></param>
        /// <returns>the result of the signature check</returns>
        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, KeyStore keyStore, string decryptionPassword, string outputFile)
        {
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);
            this.CheckEmptyParam(outputFile, Constants.OUTPUT_FILE);

            LogMessage("Decrypt file " + encryptedFile);
            LogMessage("Output file " + outputFile);

            using (Stream input = PgpConversionHelper.OpenKeySource(encryptedFile, Constants.ENCRYPTED_FILE))
            {
                using (Stream outData = File.Create(outputFile))
                {
                    PgpObject o;
                    // The input may be armored or binary; the decoded stream is what both the
                    // clear-text check and the packet parser read.
                    Stream inputStream = PgpConversionHelper.GetDecodedStream(input);
                    if (inputStream is ArmoredInputStream)
                    {
                        var armoredStream = (ArmoredInputStream)inputStream;
                        if (armoredStream.IsClearText())
                        {
                            LogMessage("--> Message signature check: Clear-Text signed message");
                            var clearTextDecryptor = new ClearTextReader();
                            // Clear-text messages in this overload are verified against the key
                            // store, with no separate public key stream.
                            return clearTextDecryptor.Decrypt(armoredStream, keyStore, null, outData);
                        }
                    }
                   
                    try
                    {
                        var pgpFactory = new PgpObjectFactory(inputStream);

                        o = null;

                        try
                        {
                            o = pgpFactory.NextPgpObject();
                        }
                        catch (IOException ioException)
                        {
                            throw new NonPGPDataException(Constants.THAT_IS_NOT_VALID_PGP_ENCRYPTED_DATA, ioException); 
                        }

                        //The first object might be a PGP marker packet.
                        if (o is PgpMarker)
                        {
                            LogMessage("Found PGP marker");
                            o = pgpFactory.NextPgpObject();
                        }

                        // The context is created after the first object is read, so a stream that
                        // is not PGP throws before any result state exists.
                        var context = new DecryptionContext();
                        if (o is PgpEncryptedDataList)
                        {
                            var encryptedData = (PgpEncryptedDataList)o;

                            // Signature checks inside the password-encrypted data look up signer
                            // keys in the key store.
                            DecryptWithPassword(encryptedData, true, context, decryptionPassword, keyStore, null, outData);
                        }
                        else if (o is PgpCompressedData)
                        {
                            var compressedData = (PgpCompressedData)o;
                            ReadCompressedData(compressedData, true, context, keyStore, null, outData);
                        }
                            /*
                         * One pass contains the information necessary to verify a signed message without
                         * reading the signature first, so the message can be verified while its bytes are read.
                         * */
                        else if (o is PgpOnePassSignatureList)
                        {
                           var onePasses = (PgpOnePassSignatureList)o;
                           VerifyOnePassSignedData(onePasses, pgpFactory, keyStore, null, outData, context);
                        }
                        /*
                         * Non compressed signature check
                         * */
                        else if (o is PgpSignatureList)
                        {
                           var signatures = (PgpSignatureList)o;
                           VerifySignedData(signatures, pgpFactory, keyStore, null, outData, context);
                        }
                        // For non encrypted data
                        else if (o is PgpLiteralData)
                        {
                           LogMessage("--> Message Type: Non encrypted - Might contain signature ..");
                           var pgpLiteralData = (PgpLiteralData)o;
                           // Unencrypted literal data is written through the one-pass path with no
                           // signature list, so nothing is verified for it here.
                           WriteOnePassLiteralData(pgpLiteralData, null, outData);
                        }
                        else
                        {
                            throw new NonPGPDataException(Constants.UNKNOWN_OBJECT + o);  
                        }

                        return context.SignatureResult;

                    }
                    catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
                    {
                        LogMessage(Constants.DECRYPTION_FAILED + ex);
                        // Dispose before delete: the output file is still open inside the using at
                        // this point.
                        outData.Dispose();
                        File.Delete(outputFile);
                        throw PgpConversionHelper.ToPgpException(ex);                         
                    }
                }
            }
        }

        #endregion

        #region Decrypt file (KeyStore)

        /// <summary>
        /// Decrypts a file (using KeyStore)
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        /// <returns>The name of the decrypted file</returns>
        public string DecryptFile(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFileName)
        {
            this.CheckEmptyParam(encryptedFile, Constants.ENCRYPTED_FILE);
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);

            LogFormatted(Constants.DECRYPT_FILE, encryptedFile);
            LogFormatted(Constants.OUTPUT_FILE, outputFileName);

            string decryptedFilePath = null;
            try
            {
                using (Stream inputStream = PgpConversionHelper.OpenKeySource(encryptedFile, Constants.ENCRYPTED_FILE))
                {
                    using (Stream outData = File.Create(outputFileName))
                    {
                        // The return value is the path reported by the stream decryption, not
                        // necessarily outputFileName.
                        decryptedFilePath = DecryptStream(inputStream, keyStore, privateKeyPassword, outData);
                    }
                }
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                // Only PGP failures remove the output here; other exceptions propagate with the
                // file left in place.
                File.Delete(outputFileName);
                throw PgpConversionHelper.ToPgpException(ex);
            }

            return decryptedFilePath;
            
        }

        /// <summary>
        /// Decrypts a file
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFile"></param>
        /// <returns></returns>
        public string DecryptFile(FileInfo encryptedFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo outputFile)
        {
            this.CheckEmptyParam(encryptedFile, Constants.ENCRYPTED_FILE);
            this.CheckEmptyParam(privateKeyFile, Constants.PRIVATE_KEY_FILE);
            this.CheckEmptyParam(outputFile, Constants.OUTPUT_FILE);

            LogFormatted(Constants.DECRYPT_FILE, encryptedFile.FullName);
            LogFormatted(Constants.OUTPUT_FILE, outputFile.FullName);

            try
            {
                using (Stream input = encryptedFile.OpenRead())
                {
                    using (Stream privateKeyIn = privateKeyFile.OpenRead())
                    {
                        using (Stream outData = outputFile.Create())
                        {
                            string decryptedFilePath = DecryptStream(input, privateKeyIn, privateKeyPassword, outData);
                            return decryptedFilePath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The output is deleted for any failure; the usings have already closed it when
                // this runs.
                File.Delete(outputFile.FullName);
                throw ex;
            }
        }

        /// <summary>
        /// Decrypts a file using a symmetric key.
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="password"></param>
        /// <param name="outputFileName"></param>
        /// <returns></returns>
        public string DecryptFilePBE(string encryptedFile, string password, string outputFileName)
        {
            this.CheckEmptyParam(encryptedFile, Constants.ENCRYPTED_FILE);
            this.CheckEmptyParam(outputFileName, Constants.OUTPUT_FILE);

            LogFormatted(Constants.DECRYPT_FILE, encryptedFile);
            LogFormatted(Constants.OUTPUT_FILE, outputFileName);
            
            try
            {
                using (Stream inputStream = PgpConversionHelper.OpenKeySource(encryptedFile, Constants.ENCRYPTED_FILE))
                {
                    using (Stream outData = File.Create(outputFileName))
                    {

                        return DecryptStreamPBE(inputStream, password, outData);
                    }
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFileName);
                // PGP library errors are converted to this library's exception type, while all
                // other exceptions are rethrown unchanged after cleanup.
                if (ex is Org.BouncyCastle.Bcpg.OpenPgp.PgpException)
                {
                    throw PgpConversionHelper.ToPgpException((Org.BouncyCastle.Bcpg.OpenPgp.PgpException) ex);
                }
                else
                {
                    throw ex;
                }

            }
        }
        #endregion

        #region Decrypt file

        /// <summary>
        /// Decrypts a file
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="privateKeyFile">File that contains the privateKey</param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        /// <returns></returns>
        public string DecryptFile(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFileName)
        {
            using (Stream privateKeyIn = PgpConversionHelper.OpenKeySource(privateKeyFile, Constants.PRIVATE_KEY_FILE))
            {
                // The key file stream stays open across the whole decryption and is closed when
                // this call returns.
                return DecryptFile(encryptedFile, privateKeyIn, privateKeyPassword, outputFileName);
            }
        }

        /// <summary>
        /// Decrypts a file with the private key found in the stream.
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        /// <returns></returns>
        public string DecryptFile(string encryptedFile, Stream privateKeyStream, string privateKeyPassword, string outputFileName)
        {
            LogFormatted(Constants.DECRYPT_FILE, encryptedFile);
            LogFormatted(Constants.OUTPUT_FILE, outputFileName);

            try
            {
                // Without an output name the result goes next to the input, with its last
                // extension removed; for example "C:\data\report.txt.pgp" becomes
                // "C:\data\report.txt".
                if(string.IsNullOrEmpty(outputFileName))
                {
                    var encryptedFileInfo = new FileInfo(encryptedFile);
                    using (Stream inputStream = PgpConversionHelper.OpenKeySource(encryptedFile, Constants.ENCRYPTED_FILE))
                    {
                        using (var outputStream = File.Create(Path.Combine(encryptedFileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(encryptedFileInfo.Name))))
                        {
                            // The early return keeps the second block below from running, so only
                            // one output file is created.
                            return DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outputStream);
                        }
                    }
                }
                    
                using (Stream inputStream = PgpConversionHelper.OpenKeySource(encryptedFile,Constants.ENCRYPTED_FILE))
                {
                    using (Stream outData = File.Create(outputFileName))
                    {
                        return DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outData);
                    }
                }
            }
            catch(Exception ex)
            {
                // Cleanup covers only an explicitly named output. A path derived from the input
                // name is not deleted by this block.
                if(!string.IsNullOrEmpty(outputFileName))
                {
                    File.Delete(outputFileName);    
                }

                throw ex;
            }
        }

        /// <summary>
        /// Decrypts a string using the private key in the file
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public string DecryptString(string encryptedString, FileInfo privateKeyFile, string privateKeyPassword)
        {
            this.CheckEmptyParam(privateKeyFile, Constants.PRIVATE_KEY_FILE);

            using (Stream privateKeyIn = privateKeyFile.OpenRead())
            {
                // The key file is closed once the string has been decrypted.
                return DecryptString(encryptedString, privateKeyIn, privateKeyPassword);
            }
        }
        #endregion
				
        #region Encrypt File (PBE)
        /// <summary>
        /// Encrypt file (password based)
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyFile"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFilePBE(string dataFileName, string publicKeyFile, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            using (Stream keyIn = PgpConversionHelper.OpenKeySource(publicKeyFile, Constants.PUBLIC_KEY_STRING))
            {
                // The key stream is opened from the given source and disposed after encryption, so
                // the callee must not keep it.
                EncryptFilePBE(dataFileName, keyIn, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypt the specified file using the specified password and use key found in KeyStore
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="keyId"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFilePBE(string dataFileName, KeyStore keyStore, long keyId, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);

            // The stream returned for the key id is owned here and disposed after the call.
            using (Stream fis = GetPublicKeyStreamByKeyId(keyStore, keyId))
		    {
		     	EncryptFilePBE(dataFileName, fis, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
		    }
		}


        /// <summary>
        /// Encrypt file using password based encryption and a key from KeyStore
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="userId"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
		public void EncryptFilePBE(string dataFileName, KeyStore keyStore, string userId, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);

            // The key stream for the user id is owned and disposed here, just like the key-id
            // overload.
            using (Stream input = this.GetPublicKeysStreamByUserId(keyStore, userId))
		    {
		     	EncryptFilePBE(dataFileName, input, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
		    }
		}


        /// <summary>
		/// Encrypts a file based on a Passphrase only (No Public Key needed!)
		/// </summary>
        /// <param name="dataFileName"></param>
		/// <param name="passphrase"></param>
        /// <param name="outputFileName">The encrypted data.</param>
        /// <param name="asciiArmor">If true, outputs Ascii data.</param>
		public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor)
		{
			// This overload never adds an integrity check; the caller has to use the five-argument
			// form to enable it.
			EncryptFilePBE(new FileInfo(dataFileName), 
                passphrase,
                new FileInfo(outputFileName), 
                asciiArmor, false);
		}


        /// <summary>
        /// Encrypts a file using password based (shared secret) encryption
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(new FileInfo(dataFileName), 
                passphrase, 
                new FileInfo(outputFileName), 
                asciiArmor, 
                withIntegrityCheck);
        }


        /// <summary>
        /// A simple routine that opens a key, encrypts a file with the given filename and writes it to the given output file.
        /// Optionally the data is ascii armored.
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyStream"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFilePBE(string dataFileName, Stream publicKeyStream, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(dataFileName, Constants.DATA_FILE);
            // The key stream is validated here, though the argument checks above also cover the
            // file names.
            this.CheckEmptyParam(publicKeyStream, Constants.PUBLIC_KEY_STREAM);
            this.CheckEmptyParam(outputFileName, Constants.OUTPUT_FILE);

            try
            {
                // The output is created before the input is opened, so a missing input file fails
                // after an empty output file already exists.
                using (Stream outData = File.Create(outputFileName))
                {
                    using (Stream fileIn = File.OpenRead(dataFileName))
                    {
                        FileInfo fileInfo = new FileInfo(dataFileName);
                        // Only the bare file name, without its directory, is stored in the
                        // encrypted literal data.
                        EncryptStreamPBE(fileIn, fileInfo.Name, publicKeyStream, passphrase, outData, asciiArmor, withIntegrityCheck);
                    }
                }
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                // Only PGP errors delete the output here; I/O errors on the input leave the
                // created file in place.
                File.Delete(outputFileName);
                throw PgpConversionHelper.ToPgpException(ex);
            }
        }
        #endregion

        #region Encrypt

        /// <summary>
        /// Encrypt file (password based)
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyFileName"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        [Obsolete("Use EncryptFilePBE instead")]
		public void EncryptFile (string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// Kept for compatibility and forwards unchanged to EncryptFilePBE.
			EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
		}

        /// <summary>
        /// Encrypts the specified file or folder using symmetric key and produces ascii armored data if
        /// asciiArmor is specified and binary data otherwise.
        /// 
        /// If dataFile is a folder then the content of the folder is packed into an archive first.
        /// </summary>
        /// <param name="dataFile"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFile"></param>
        /// <param name="asciiArmor"></param>
        public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor)
        {
            // Defaults to no integrity check.
            EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, false);
        }

        /// <summary>
        /// Encrypt file or folder (PBE)
        /// </summary>
        /// <param name="dataFile">The data file</param>
        /// <param name="passphrase"></param>
        /// <param name="outputFile">The encrypted data.</param>
        /// <param name="asciiArmor">If true, outputs Ascii data.</param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both arguments are checked before the directory test, since reading Attributes needs
            // a non-null dataFile.
            if (outputFile == null)
            {
                throw new ArgumentNullException(Constants.OUTPUT_FILE_ARGUMENT);
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException(Constants.DATA_FILE_ARGUMENT);
            }

            FileInfo fileToEncrypt = dataFile;
            // A folder cannot be encrypted as one literal packet, so it is first packed into a
            // single archive file.
            if ((dataFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                // The temporary archive is named after the output file, not the folder; for
                // example, output "backup.pgp" gives "backup" + ZIP_SUFFIX + ZIP_EXTENSION in the
                // temp directory. Two runs with the same output name share this path.
                string targetFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name)) + Constants.ZIP_SUFFIX + Constants.ZIP_EXTENSION;
                
                 FileInfo zippedFile = new FileInfo(targetFileName);

                //file to encrypt is an archive of the folder
                MultiFileWriter custExp = new MultiFileWriter(zippedFile.Create());
                custExp.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromSource));
                // deleteInputAfter is passed on to the archive writer, so the source folder's
                // contents may be removed once they have been archived.
                custExp.AddDirectory(new ArchiveEntry(dataFile), this.deleteInputAfter);
                // Done must be called before the archive is opened below, so that all entries are
                // written and the archive stream is finished.
                custExp.Done();

                fileToEncrypt = zippedFile;
            }

            try
            {
                using (Stream input = fileToEncrypt.OpenRead())
                {
                    using (Stream outputStream = outputFile.Create())
                    {
                        // The stored name is the archive's name when a folder was packed, otherwise
                        // the original file name.
                        EncryptStreamPBE(input, fileToEncrypt.Name, passphrase, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }
            }
            finally
            {
                // The temporary archive, when one was made, is removed once encryption ends.
                if (fileToEncrypt != dataFile)
                {
                    fileToEncrypt.Delete();
                }
            }
        }
        #endregion
    
        #region Encrypt with public key
        /// <summary>
        /// Encrypts the specified file with the public key from publicKeyFile and produces ascii armored data if
        /// asciiArmor is specified and binary data otherwise.
        /// </summary>
        /// <param name="dataFile"></param>
        /// <param name="publicKeyFile"></param>
        /// <param name="outputFile"></param>
        /// <param name="asciiArmor"></param>
		public void EncryptFile (string dataFile, string publicKeyFile, string outputFile, bool asciiArmor)
		{
			EncryptFile (dataFile, publicKeyFile, outputFile, asciiArmor, false);
		}

        /// <summary>
        /// Encrypts the specified file with the public key from publicKeyFile
        /// </summary>
        /// <param name="dataFile"></param>
        /// <param name="publicKeyFile"></param>
        /// <param name="outputFile"></param>
		public void EncryptFile (string dataFile, string publicKeyFile, string outputFile)
		{
			// Defaults to binary output without an integrity check.
			EncryptFile (dataFile, publicKeyFile, outputFile, false, false);
		}

        /// <summary>
        /// Encrypts the specified file with the public key from publicKeyFile
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyFile"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
		public void EncryptFile (string dataFileName, string publicKeyFile,  string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			using (Stream keyIn = PgpConversionHelper.OpenKeySource(publicKeyFile, Constants.PUBLIC_KEY_STRING))
			{
				EncryptFile(dataFileName, keyIn, outputFileName, asciiArmor, withIntegrityCheck);
			}
		}


        #region Encrypt file (with publicKey in Stream) 

        /// <summary>
        /// A simple routine that opens a key, encrypts a file with the given filename and writes it to the given output file.
        /// Optionally the data is ascii armored.
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyStream"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
		public void EncryptFile (string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
		{
			// Only the key that ReadEncryptionKey selects from the stream is used, so a key ring
			// holding several keys still yields a single recipient.
			PgpPublicKey publicKey = ReadEncryptionKey(publicKeyStream);

            FileInfo dataFile = new FileInfo(dataFileName);
            // Goes through EncryptFileOrDirectory, so a folder path is also accepted here.
            EncryptFileOrDirectory(dataFile, new PgpPublicKey[] { publicKey }, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
		}

        /// <summary>
        /// Encrypt file with PgpPublicKey from KeyStore by a user Id
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="userId"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFile(string dataFileName, KeyStore keyStore, string userId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(dataFileName, Constants.DATA_FILE);
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);
            this.CheckEmptyParam(outputFileName, Constants.OUTPUT_FILE);

            // Every key returned for this id becomes a recipient, so a single id may encrypt to
            // more than one key.
            PgpPublicKey[] recipientKeys = GetPublicKeysByHexId(keyStore, userId);
            
            EncryptFileOrDirectory(new FileInfo(dataFileName), recipientKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Encrypt with PgpPublicKeys from KeyStore matching user ids specified in encryptionKeysUserIds
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="encryptionKeysUserIds"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFile(string dataFileName, KeyStore keyStore, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(dataFileName, Constants.DATA_FILE);
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);
            this.CheckEmptyParam(outputFileName, Constants.OUTPUT_FILE);

            PgpPublicKey[] recipientKeys = GetPublicKeysByHexIds(keyStore, encryptionKeysUserIds);

            EncryptFileOrDirectory(new FileInfo(dataFileName), recipientKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt file with PgpPublicKey from KeyStore by key id
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="keyStore"></param>
        /// <param name="keyId"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFile(string dataFileName, KeyStore keyStore, long keyId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(dataFileName, Constants.DATA_FILE);
            this.CheckEmptyParam(keyStore, Constants.KEY_STORE);
            this.CheckEmptyParam(outputFileName, Constants.OUTPUT_FILE);

            // The single key id is wrapped in an array to reuse the multi-key lookup.
            PgpPublicKey[] recipientKeys = GetPublicKeysByKeyIds(keyStore, new long[] { keyId });
            
            EncryptFileOrDirectory(new FileInfo(dataFileName), recipientKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

		/// <summary>
        /// A simple routine that opens the keys, encrypts a file with the given filename and writes it to the given output file.
        /// Optionally the data is ascii armored.
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeysStreams"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFile(string dataFileName, Stream[] publicKeysStreams, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Keys keep the order of the streams, and each stream must yield an encryption key or
            // the call fails before anything is written.
            IList keys = PgpConversionHelper.CreateList();
            foreach (Stream publicKeyStream in publicKeysStreams)
            {
                PgpPublicKey publicKey = ReadEncryptionKey(publicKeyStream);
                keys.Add(publicKey);
            }

            PgpPublicKey[] publicKeys = PgpConversionHelper.ToTypedArray<PgpPublicKey>(keys);
            this.EncryptFileOrDirectory(new FileInfo(dataFileName), publicKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        #endregion

        #region Encrypt file (with Path to publicKeyFile)

        /// <summary>
        /// A simple routine that opens the keys, encrypts a file with the given filename and writes it to the given output file.
        /// Optionally the data is ascii armored.
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyFiles"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFile(string dataFileName, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList listOfPubKeys = PgpConversionHelper.CreateList();
            foreach (string publicKeyFile in publicKeyFiles)
            {
                // Paths are only wrapped here; the key files are opened later by EncryptFiles.
                listOfPubKeys.Add(new FileInfo(publicKeyFile));
            }

            FileInfo[] publicKeys = PgpConversionHelper.ToTypedArray<FileInfo>(listOfPubKeys);
            // A single data file is routed through the multi-file path, which encrypts one file
            // directly without packing it.
            this.EncryptFiles(new FileInfo[] {new FileInfo(dataFileName)}, publicKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Encrypts the specified file with the public key from publicKeyFile.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        /// <param name="publicKeyFile">The pub key file.</param>
        /// <param name="outputFile">The encrypted data.</param>
		public void EncryptFile (System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile)
		{
			EncryptFile (dataFile, publicKeyFile, outputFile, false, false);
		}

        /// <summary>
        /// Encrypts the specified file with the public key from publicKeyFile.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        /// <param name="publicKeyFile">The pub key file.</param>
        /// <param name="outputFile">The encrypted data.</param>
        /// <param name="asciiArmor">If true, output data is ascii armored.</param>
		public void EncryptFile (System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor)
		{
			EncryptFile (dataFile, publicKeyFile, outputFile, asciiArmor, false);
		}

        /// <summary>
        /// Encrypts the specified file with the public key from publicKeyFile.
        /// </summary>
        /// <param name="dataFile">The data file.</param>
        /// <param name="publicKeyFile">The pub key file.</param>
        /// <param name="outputFile">The encrypted data.</param>
        /// <param name="asciiArmor">If true, output data is ascii armored.</param>
        /// <param name="withIntegrityCheck">if set to <c>true</c> add a "manipulation protection code".</param>
        public void EncryptFile(System.IO.FileInfo dataFile, System.IO.FileInfo publicKeyFile, System.IO.FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            if (dataFile == null)
            {
                // A missing key file is reported with the same message as a missing data file.
                throw new ArgumentNullException(Constants.UNKNOWN_DATA_FILE);
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException(Constants.UNKNOWN_DATA_FILE);
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException(Constants.UNKNOWN_OUT_FILE);
            }

            FileInfo[] dataFiles = new FileInfo[] { dataFile };

            FileInfo[] pubKeyFiles = new FileInfo[] { publicKeyFile };

            // Every overload that takes key files ends here, with one data file and one key file.
            this.EncryptFiles(dataFiles, pubKeyFiles, outputFile, asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Encrypt file(s) with the public keys from the key files and write the result to the output file
        /// </summary>
        /// <param name="dataFiles"></param>
        /// <param name="publicKeyFiles"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList listOfPubKeys = PgpConversionHelper.CreateList();
            foreach (string publicKeyFile in publicKeyFiles)
            {
                FileInfo file = new FileInfo(publicKeyFile);
                listOfPubKeys.Add(file);
            }

            FileInfo[] publicKeys = PgpConversionHelper.ToTypedArray<FileInfo>(listOfPubKeys);

            IList data = PgpConversionHelper.CreateList();
            foreach (string dataFile in dataFiles)
            {
                data.Add(new FileInfo(dataFile));
            }

            FileInfo[] dataFilesAsFiles = PgpConversionHelper.ToTypedArray<FileInfo>(data);
	        
	        this.EncryptFiles(dataFilesAsFiles, publicKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

#endregion
#endregion

        #region <<<<<         ENCRYPT WITH ALIASES     >>>>>

        /// <summary>
        /// Encrypt file(s) with the public keys from KeyStore matching the recipient user ids.
        /// Several files are packed into one archive before encryption.
        /// </summary>
        /// <param name="dataFiles"></param>
        /// <param name="keyStore"></param>
        /// <param name="recipientUserIds"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // At least one input is required; this check also makes the dataFilesAsFiles[0] access
            // below valid.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException(Constants.NO_INPUT_FILES_FOR_ENCRYPTION);
            }

            // Keys are resolved before any archive is written, so a failed key lookup leaves no
            // temporary file behind.
            PgpPublicKey[] recipientKeys = GetPublicKeysByHexIds(keyStore, recipientUserIds);

            //Zip 1...N target files
            bool oneFileRequired = false;
            
            IList data = PgpConversionHelper.CreateList();
            foreach (string dataFile in dataFiles)
            {
                data.Add(new FileInfo(dataFile));
            }

            FileInfo[] dataFilesAsFiles = PgpConversionHelper.ToTypedArray<FileInfo>(data);
            
            // A single input is encrypted as is; only two or more inputs are packed.
            FileInfo targetFileInfo = dataFilesAsFiles[0];

            FileInfo zippedFile = null;
            
            if (dataFiles.Length > 1)
            {
                oneFileRequired = true;
                // The temp archive name comes from the output name; for example, "out.pgp" gives
                // "out" + ZIP_SUFFIX + ZIP_EXTENSION in the temp folder.
                string targetFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + Constants.ZIP_SUFFIX + Constants.ZIP_EXTENSION);
                zippedFile = new FileInfo(targetFileName); 
                MultiFileWriter custExp = new MultiFileWriter(zippedFile.Create());
                custExp.AddProgressHandler(new EventHandler<ProgressEventArgs>(this.LogFromSource));
                
                foreach (FileInfo currentFile in dataFilesAsFiles)
                {
                    custExp.AddFile(new ArchiveEntry(currentFile));
                }

                // The archive has to be finished before it is encrypted from disk.
                custExp.Done();

                targetFileInfo = zippedFile;
            }

            // ContentType is instance state, so it is saved here and put back afterwards; later
            // calls on this object must not inherit Binary.
            ContentDataType originalContentDataType = this.ContentType;
            
            try
            {
                if (oneFileRequired)
                {
                    // Archive bytes are not text, so the literal data is marked Binary whenever
                    // several files were packed.
                    this.ContentType = ContentDataType.Binary;
                }

                FileInfo ouputTargetFile = new FileInfo(outputFileName);

                // The last flag tells InternalEncryptFile that the payload is a packed archive rather
                // than the caller's own file.
                InternalEncryptFile(targetFileInfo, recipientKeys, ouputTargetFile, asciiArmor, withIntegrityCheck, oneFileRequired);
            }
            finally
            {
                // This runs even when encryption throws: the content type is restored, and the
                // temporary archive, when one was made, is deleted. A single unpacked input is
                // never deleted here.
                this.ContentType = originalContentDataType;
                if (zippedFile != null)
                {
                    zippedFile.Delete();
                }
            }
        }
        
        #endregion
    }
}
