using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.IO;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        #region Decryption

        /// <summary>
        /// Decrypts and verifies the signature of an OpenPGP message file encrypted 
        /// using symmetric data encryption (a shared password)
        /// </summary>
        /// <remarks>The verification against the supplied public key is done in one step - inside the decryption data stream</remarks>
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="decryptionPassword">The password used to encrypt this message (this is just a private key password)</param>
        /// <param name="publicKeyFile">A file holding the public key of the signing person</param>
        /// <param name="outputFile">The destination for the decrypted data</param>
        /// <returns><see cref="SignatureCheckResult"/> .. the result of the signature check</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        ///<exception cref="UnknownAlgorithmException">- the algorithm used is not available/supported</exception>
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>

        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, string decryptionPassword,
                                                            string publicKeyFile, string outputFile)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");
            CheckEmptyParam(outputFile, "outputFile");

            Debug("Decrypting and verifying in one pass " + encryptedFile);
            Debug("Decrypting to " + outputFile);

            using (Stream encryptedFileStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            {
                using (Stream outputStream = File.Create(outputFile))
                {
                    using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
                    {
                        // The decoder stream removes any ASCII armor, so binary and armored
                        // messages are both parsed below.
                        Stream input = BaseLib.GetDecoderStream(encryptedFileStream);

                        #region Cleartext signature handling

                        // Clear-signed text arrives as armored text that is not encrypted. It has
                        // to be detected before the packet parser runs, because the parser cannot
                        // read the clear text part.
                        if (input is ArmoredInputStream)
                        {
                            ArmoredInputStream aIn = (ArmoredInputStream)input;
                            // this won't impact PGP encrypted files since they're not clear text signed
                            if (aIn.IsClearText())
                            {
                                Debug("Clear text signed data found");
                                ClearSignedHelper helper = new ClearSignedHelper();
                                // The helper writes the signed text to outputStream and returns
                                // the verification result directly, so the password is never used
                                // on this path.
                                return helper.verify(aIn // the ascii input
                                    , null // keystore
                                    , publicKeyStream // public key stream
                                    , outputStream); // message

                            }
                            // no more clear text signed magic
                        }


                        #endregion

                        SignatureCheck signatureCheck = new SignatureCheck();

                        try
                        {
                            // The first object read decides how the whole message is handled. The
                            // branches below mirror the outermost packet kinds a message may start
                            // with.
                            PgpObjectFactory pgpFactory = new PgpObjectFactory(input);
                            object message = null;

                            try
                            {
                                // Any read failure on the first object means the input is not a
                                // PGP packet stream at all. It is reported as non-PGP data instead
                                // of a generic IO error.
                                message = pgpFactory.NextPgpObject();
                            }
                            catch (IOException ioe)
                            {
                                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                            }

                            // A marker packet carries no data and may come before the real
                            // content, so it is skipped once. A second marker would fall through
                            // to the unknown-format error.
                            if (message is PgpMarker)
                            {
                                Debug("Skipping marker packet.");
                                message = pgpFactory.NextPgpObject();
                            }

                            if (message is PgpEncryptedDataList)
                            {
                                PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)message;
                                // Passing true asks the parser to check signatures inside the
                                // decrypted content, with results recorded in signatureCheck. The
                                // key store is null here, so only publicKeyStream is used to find
                                // the signer.
                                ParsePBEEncryptedData(encryptedDataList, true, signatureCheck, decryptionPassword, null, publicKeyStream, outputStream);
                            }
                            else if (message is PgpCompressedData)
                            {
                                PgpCompressedData compressedData = (PgpCompressedData)message;
                                // A compressed message that was never encrypted is also accepted.
                                // The password is ignored in this case.
                                ParseCompressedData(compressedData, true, signatureCheck, null, publicKeyStream, outputStream);
                            }
                            else if (message is PgpLiteralData)
                            {
                                PgpLiteralData literalData = (PgpLiteralData)message;
                                // A bare literal packet has no signature, so signatureCheck keeps
                                // its initial result.
                                ParseLiteralData(literalData, outputStream);
                            }
                            else if (message is PgpOnePassSignatureList)
                            {
                                PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)message;
                                ParseSignedData(onePassSignatureList, pgpFactory, null, publicKeyStream, outputStream, signatureCheck);
                            }
                            else if (message is PgpSignatureList)
                            {
                                PgpSignatureList signatureList = (PgpSignatureList)message;
                                // A signature list first, instead of a one-pass list, is the older
                                // layout in which signatures come before the data. It needs its
                                // own parser.
                                ParseSignedDataVersion3(signatureList, pgpFactory, null, publicKeyStream, outputStream, signatureCheck);
                            }
                            else
                            {
                                throw new NonPGPDataException("Unknown message format: " + message);
                            }

                            // The result is whatever the parsers recorded in signatureCheck. The
                            // exact default for an unsigned message is set by SignatureCheck.
                            return signatureCheck.result;
                        }
                        catch (PgpException pe)
                        {
                            Debug("PGPException " + pe);
                            // The output must be disposed before File.Delete, because the file is
                            // still open inside this using block and the delete would otherwise
                            // fail. The outer using disposes it a second time, which streams
                            // allow.
                            outputStream.Dispose();
                            File.Delete(outputFile);
                            // Only library PgpException values are converted and the partial file
                            // deleted. NonPGPDataException and IO errors pass through and leave
                            // the output file behind.
                            throw BaseLib.newPGPException(pe);
                        }
                    } // public key
                } // output
            } // outer input
        }


        /// <summary>
        /// Decrypts and verifies the signature of an OpenPGP message
        /// </summary>
        /// <remarks>The verification against the supplied public key is done in one step - inside the decryption data stream</remarks>
        /// <param name="inputString">The encrypted string (a binary or ASCII armored string)</param>
        /// <param name="privateKey">The private key (file or full path wither in binary or ASCII armored form) used 
        /// to decrypt the encrypted message</param>
        /// <param name="privateKeyPassword">The private key password that will be used to decrypt the message</param>
        /// <param name="publicKey">The public key (file or full path wither in binary or ASCII armored form) used 
        /// to verify the signature of the encrypted message</param>
        /// <param name="outputString">[OUT] The decrypted string</param>
        /// <returns><see cref="SignatureCheckResult"/> .. the result of the signature check</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key can't be used to decrypt the message</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>        
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>        
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, string privateKey,
                                                                             string privateKeyPassword, string publicKey,
                                                                             out string outputString)
        {
            CheckEmptyParam(inputString, "inputString");

            // This is only the starting capacity, 1 MiB. The memory stream grows past it, so
            // output larger than this is still written in full.
            const uint ARBITRARY_INITIAL_SIZE = 1024 * 1024; // this could be improved if we know in advance the actual length of the output

            using (Stream input = BaseLib.ReadFileOrAsciiString(inputString, "inputString"))
            {
                using (MemoryStream output = new MemoryStream((int)ARBITRARY_INITIAL_SIZE))
                {
                    using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKey, "privateKey"))
                    {
                        using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
                        {
                            // This is assigned before the call so the out parameter has a value if
                            // decryption throws, as C# requires.
                            outputString = string.Empty;

                            SignatureCheckResult ret = DecryptAndVerifyStream(input, privateKeyStream,
                                                                           privateKeyPassword, publicKeyStream, output);
                            // The plaintext is decoded as UTF-8. Binary or otherwise encoded
                            // content comes back altered.
                            outputString = BaseLib.UTF8GetString(output.ToArray());

                            return ret;
                        } // public key
                    } // private key
                } // output
            } // input
        }



        /// <summary>
        /// Decrypts and verifies the signature of an OpenPGP message
        /// </summary>
        /// <remarks>The verification against the supplied public key is done in one step - inside the decryption data stream</remarks>
        /// <param name="inputString">The encrypted string (a binary or ASCII armored string)</param>
        /// <param name="privateKeyFile">The private key file used 
        /// to decrypt the encrypted message</param>
        /// <param name="privateKeyPassword">The private key password that will be used to decrypt the message</param>
        /// <param name="publicKeyFile">The public key file used 
        /// to verify the signature of the encrypted message</param>
        /// <param name="outputString">[OUT] The decrypted string</param>
        /// <returns><see cref="SignatureCheckResult"/> .. the result of the signature check</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key can't be used to decrypt the message</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>        
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>        
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, FileInfo privateKeyFile,
                                                                             string privateKeyPassword, FileInfo publicKeyFile,
                                                                             out string outputString)
        {
            CheckEmptyParam(inputString, "inputString");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(publicKeyFile, "publicKeyFile");

            // The out parameter must be set on every path, including exceptions, so it is set
            // before any stream is opened.
            outputString = string.Empty;

            const uint ARBITRARY_INITIAL_SIZE = 1024 * 1024; // this could be improved if we know in advance the actual length of the output

            using (Stream input = BaseLib.ReadFileOrAsciiString(inputString, "inputString"))
            {
                using (MemoryStream output = new MemoryStream((int)ARBITRARY_INITIAL_SIZE))
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {


                            SignatureCheckResult ret = DecryptAndVerifyStream(input, privateKeyStream,
                                                                           privateKeyPassword, publicKeyStream, output);
                            // The whole output is buffered in memory before decoding. Very large
                            // messages use memory in proportion to their size.
                            outputString = BaseLib.UTF8GetString(output.ToArray());

                            return ret;
                        } // public key
                    } // private key
                } // output
            } // input
        }


        /// <summary>
        /// Decrypts and verifies an OpenPGP message directly to the output stream. If the message is ot encrypted
        /// then it will check for signature.
        /// </summary>
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="keyStore">The key store instance, holding the public and private key rings, which will be used to decrypt and verify the message</param>
        /// <param name="privateKeyPassword">The private key password that will be used to decrypt the message</param>
        /// <param name="outputFile">The destination for the decrypted data</param>
        /// <returns><see cref="SignatureCheckResult"/> .. the result of the signature check</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        ///<exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>
        /// <exception cref="InvalidKeyIdException">No private key found for the given private key id. Usually this means
        /// you haven't imported the key yet.</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, KeyStore keyStore,
                                                                             string privateKeyPassword, string outputFile)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFile, "outputFile");

            Debug("Decrypting and verifying in one step file " + encryptedFile);
            Debug("Decrypting and verifying to " + outputFile);

            try
            {
                // The output file is created before the input is opened. If the input cannot be
                // read, the catch below deletes the empty file.
                using (Stream output = File.Create(outputFile))
                {
                    using (Stream input = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                    {
                        return DecryptAndVerifyStream(input, keyStore, privateKeyPassword, output);
                    } // input
                } // output
            }
            catch (Exception e)
            {
                File.Delete(outputFile);
                throw e;
            }
        }


        /// <summary>
        /// Decrypts and verifies the signature of an OpenPGP message file encrypted 
        /// using symmetric data encryption (a shared password)
        /// </summary>
        /// <remarks>The verification against the supplied public key is done in one step - inside the decryption data stream</remarks>
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="keyStore">The key store instance, holding the public and private key rings, which will be used to decrypt and verify the message</param>
        /// <param name="decryptionPassword">The password used to encrypt this message (this is just a private key password)</param>
        /// <param name="outputFile">The destination for the decrypted data</param>
        /// <returns><see cref="SignatureCheckResult"/> .. the result of the signature check</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        ///<exception cref="UnknownAlgorithmException">- the algorithm used is not available/supported</exception>
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>

        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, KeyStore keyStore,
                                                                             string decryptionPassword, string outputFile)
        {
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFile, "outputFile");

            Debug("Decrypting and verifying in one step file " + encryptedFile);
            Debug("Decrypting and verifying to " + outputFile);

            using (Stream input = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
            {
                using (Stream output = File.Create(outputFile))
                {
                    // This may wrap the raw stream in an armor decoder. The type test below relies
                    // on the wrapper being an ArmoredInputStream.
                    Stream encodedInput = BaseLib.GetDecoderStream(input); // .. just in case the encrypted file is ascii armored

                    #region Cleartext signature handling

                    if (encodedInput is ArmoredInputStream)
                    {
                        ArmoredInputStream aIn = (ArmoredInputStream) encodedInput;
                        // this won't impact PGP encrypted files since they're not clear text signed
                        if (aIn.IsClearText())
                        {
                            Debug("Clear text signed data found");
                            ClearSignedHelper helper = new ClearSignedHelper();
                            // The key store supplies the signer's public key here, so the public
                            // key stream argument is null.
                            return helper.verify(aIn // the ascii input
                                , keyStore // keystore
                                , null // public key stream
                                , output); // message

                        }
                        // no more clear text signed magic
                    }


                    #endregion

                    try
                    {
                        PgpObjectFactory pgpFactory = new PgpObjectFactory(encodedInput);
                        object message = null;

                        try
                        {
                            message = pgpFactory.NextPgpObject();
                        }
                        catch (IOException ioe)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                        }

                        if (message is PgpMarker)
                        {
                            Debug("Skipping marker packet.");
                            message = pgpFactory.NextPgpObject();
                        }

                        // In this overload the check object is created after the first read, which
                        // is fine because nothing before it uses it.
                        SignatureCheck signatureCheck = new SignatureCheck();

                        if (message is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)message;
                            // Only the key store is given for signature lookup. The password
                            // decrypts the session key.
                            ParsePBEEncryptedData(encryptedDataList, true, signatureCheck, decryptionPassword, keyStore, null, output);
                        }
                        else if (message is PgpCompressedData)
                        {
                            PgpCompressedData compressedData = (PgpCompressedData)message;
                            ParseCompressedData(compressedData, true, signatureCheck, keyStore, null, output);
                        }
                        else if (message is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)message;
                            ParseSignedData(onePassSignatureList, pgpFactory, keyStore, null, output, signatureCheck);
                        }
                        else if (message is PgpSignatureList)
                        {
                            PgpSignatureList signatureList = (PgpSignatureList)message;
                            ParseSignedDataVersion3(signatureList, pgpFactory, keyStore, null, output, signatureCheck);
                        }
                        else if (message is PgpLiteralData)
                        {
                            Debug("Literal data packet only");
                            PgpLiteralData literalData = (PgpLiteralData)message;
                            // The cast selects the overload that takes a one-pass signature, and
                            // null means the literal data is copied without verification.
                            ParseLiteralData(literalData, (PgpOnePassSignature)null, output);
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + message);
                        }

                        return signatureCheck.result;
                    }
                    catch (PgpException pe)
                    {
                        Debug("PGPException " + pe);
                        // The output is disposed so the file handle is released before the delete.
                        // Otherwise File.Delete fails on a file that is still open.
                        output.Dispose();
                        File.Delete(outputFile);
                        throw BaseLib.newPGPException(pe);
                    }
                } // output
            } // input
        }

        /// <summary>        
        /// Decrypts an OpenPGP encrypted and optionally signed message
        /// </summary>        
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="keyStore">The key store instance, holding the public and private key rings, which will be used to decrypt and verify the message</param>
        /// <param name="privateKeyPassword">The private key password that will be used to decrypt the message</param>
        /// <param name="outputFileName">The destination for the decrypted data</param>
        /// <returns>The signatyre validation status (if message is encrypted and not signed, it will be SIGNATURE_CHECK_NOT_SIGNED)</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>
        /// <exception cref="InvalidKeyIdException">No private key found for the given private key id. Usually this means
        /// you haven't imported the key yet.</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public string DecryptFile(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFileName)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(keyStore, "keyStore");

            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFileName);

            string ret = null;

            try
            {
                using (Stream input = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                {
                    // If the output file cannot be created, the exception is not a PgpException
                    // and is not caught, so nothing is deleted.
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        ret = DecryptStream(input, keyStore, privateKeyPassword, outputStream);
                    }
                }


            }
            catch (PgpException pe)
            {
                // The delete runs after both usings have closed the file, so no explicit dispose
                // is needed here. Other exception types leave the partial file in place.
                File.Delete(outputFileName);
                throw BaseLib.newPGPException(pe);
            }

            return ret;
        }

        /// <summary>        
        /// Decrypts an OpenPGP encrypted and optionally signed message
        /// </summary>        
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="privateKeyFile">The private key file used 
        /// to decrypt the encrypted message</param>
        /// <param name="privateKeyPassword">The private key password that will be used to decrypt the message</param>
        /// <param name="outputFile">The destination for the decrypted data</param>
        /// <returns></returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>
        /// <exception cref="InvalidKeyIdException">No private key found for the given private key id. Usually this means
        /// you haven't imported the key yet.</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public string DecryptFile(FileInfo encryptedFile, System.IO.FileInfo privateKeyFile,
                                              string privateKeyPassword, FileInfo outputFile)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(privateKeyFile, "privateKeyFile");
            CheckEmptyParam(outputFile, "outputFile");

            Debug("Decrypting file {0}", encryptedFile.FullName);
            Debug("Decrypting to {0}", outputFile.FullName);

            bool outputCreated = false;
            try
            {
                using (Stream input = encryptedFile.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream outputStream = outputFile.Create())
                        {
                            outputCreated = true;
                            // The exception handler below deletes the output for every failure
                            // after it was created here. A private key file that cannot be opened
                            // leaves a file already at the output path in place.
                            return DecryptStream(input, privateKeyStream, privateKeyPassword, outputStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This deletes by full path after the usings have closed the file.
                if (outputCreated)
                    File.Delete(outputFile.FullName);

                throw e;
            }
        }


        /// <summary>
        /// Decrypts an OpenPGP encrypted message encrypted with passphrase (PBE).
        /// </summary>
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="password">The password that will be used to decrypt the message</param>
        /// <param name="outputFileName">The destination for the decrypted data</param>

        /// <returns>Text, if the supplied message was clear text signed, otherwise will be empty string</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public string DecryptFilePBE(string encryptedFile, string password, string outputFileName)
        {
            CheckEmptyParam(encryptedFile, "encryptedFile");
            CheckEmptyParam(outputFileName, "outputFileName");

            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFileName);

            bool outputCreated = false;
            try
            {
                using (Stream input = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                {
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        outputCreated = true;
                        return DecryptStreamPBE(input, password, outputStream);

                    }
                }

            }
            catch (Exception e)
            {
                if (outputCreated)
                    File.Delete(outputFileName);

                // Library exceptions are converted to this API's exception types. All others are
                // rethrown unchanged after the output is removed.
                if (e is PgpException)
                {
                    throw BaseLib.newPGPException((PgpException)e);
                }

                throw e;
            }
        }

        /// <summary>
        /// Decrypts an OpenPGP encrypted and optionally signed message
        /// </summary>
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="privateKeyFile">A file containing the private key, which matches the encryption public key</param>
        /// <param name="privateKeyPassword">The passphrase, which was used to construct the private key</param>
        /// <param name="outputFileName">The destination for the decrypted data</param>

        /// <returns>Text, if the supplied message was clear text signed, otherwise will be empty string</returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        ///<exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>
        /// <exception cref="InvalidKeyIdException">No private key found for the given private key id. Usually this means
        /// you haven't imported the key yet.</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public string DecryptFile(string encryptedFile, string privateKeyFile,
                                              string privateKeyPassword, string outputFileName)
        {
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            {
                // The private key stream is owned by this using, so the overload it calls must not
                // rely on it staying open afterwards.
                return DecryptFile(encryptedFile, privateKeyStream, privateKeyPassword, outputFileName);
            }
        }


        /// <summary>
        /// Decrypts an OpenPGP encrypted message directly to a file
        /// </summary>
        /// <param name="encryptedFile">The encrypted file</param>
        /// <param name="privateKeyStream">A stream containing the private key, which matches the encryption public key. This stream gets closed!</param>
        /// <param name="privateKeyPassword">The passphrase, which was used to construct the private key</param>
        /// <param name="outputFileName">The destination for the decrypted data</param>
        /// <returns><see cref="DecryptFile(string, Stream, string, string)"/></returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        ///<exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>
        /// <exception cref="InvalidKeyIdException">No private key found for the given private key id. Usually this means
        /// you haven't imported the key yet.</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public string DecryptFile(string encryptedFile, Stream privateKeyStream, string privateKeyPassword, string outputFileName)
        {

            Debug("Decrypting file {0}", encryptedFile);
            Debug("Decrypting to {0}", outputFileName);

            bool outputCreated = false;
            try
            {

                // With no output name, the plaintext goes next to the input file, named after the
                // input without its last extension. For example, "C:\data\x.txt.pgp" becomes
                // "C:\data\x.txt". A file without an extension needs an explicit output name,
                // because the derived path would be its own.
                if (string.IsNullOrEmpty(outputFileName))
                {
                    FileInfo input = new FileInfo(encryptedFile);
                    string derivedOutputFileName = Path.Combine(input.Directory.FullName, Path.GetFileNameWithoutExtension(input.Name));
                    if (string.Equals(derivedOutputFileName, input.FullName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("Please specify an output file name for a file without extension.", "outputFileName");
                    }

                    using (Stream inputStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                    {
                        // The encryptedFile path here must be a real file path, because
                        // FileInfo.Directory is used. Armored text passed as the input has no
                        // directory.
                        using (Stream outputStreamInternal = File.Create(derivedOutputFileName))
                        {
                            return DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outputStreamInternal);
                        }
                    }
                }

                using (Stream inputStream = BaseLib.ReadFileOrAsciiString(encryptedFile, "encryptedFile"))
                {
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        outputCreated = true;
                        return DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outputStream);
                    }
                }

            }
            catch (Exception e)
            {
                // The delete only happens when an explicit output name was given. A file derived
                // automatically from the input name is left in place on failure.
                if (!string.IsNullOrEmpty(outputFileName) && outputCreated)
                {
                    File.Delete(outputFileName);
                }

                throw e;
            }
        }


        /// <summary>        
        /// Decrypts an OpenPGP encrypted and optionally signed message
        /// </summary>        
        /// <param name="encryptedString">The encrypted string</param>
        /// <param name="privateKeyFile">A file containing the private key, which matches the encryption public key</param>
        /// <param name="privateKeyPassword">The passphrase, which was used to construct the private key</param>
        /// <returns><see cref="DecryptString(string, Stream, string)"/></returns>
        /// <exception cref="PGPException">Generic PGP Exception</exception>
        ///<exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="InvalidKeyException">The supplied key cant be used to decrypt the message</exception>
        /// <exception cref="InvalidKeyIdException">No private key found for the given private key id. Usually this means
        /// you haven't imported the key yet.</exception>        
        /// <exception cref="InvalidPassphraseException">The passphrase used to decrypt the private key is invalid</exception>
        /// <exception cref="NonPGPDataException">The input is not OpenPGP encrypted message</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public string DecryptString(string encryptedString, FileInfo privateKeyFile, string privateKeyPassword)
        {
            CheckEmptyParam(privateKeyFile, "privateKeyFile");

            // The key file stays open only for the duration of the string decryption and is closed
            // on return.
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                return DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
        }

        #endregion

        #region Encryption

        /// <summary>
        /// Encrypts a file with PGP BC using the passphrase for encryption 
        /// (not asymmetric public/private keys as is the standard in OpenPGP).
        /// </summary>
        /// <param name="dataFileName">The file that has to be encrypted</param>
        /// <param name="publicKeyFile">Stream containing public key</param>
        /// <param name="passphrase">Password for key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">Should the result be ASCII armored (great for emails)</param>
        /// <param name="withIntegrityCheck">Should integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(string dataFileName, string publicKeyFile, string passphrase,
                                             string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                EncryptFilePBE(dataFileName, publicKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts a file with PGP BC using the passphrase for encryption 
        /// (not asymmetric public/private keys as is the standard in OpenPGP).
        /// </summary>
        /// <param name="dataFileName">The file that has to be encrypted</param>
        /// <param name="keyStore">The key store instance, holding the public keys, which will be used to encrypt the message</param>
        /// <param name="keyId">The ID of the specific key</param>
        /// <param name="passphrase">Password for key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">if true outputs are base64 encoded</param>
        /// <param name="withIntegrityCheck">if true an integrity check is performed</param>    
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        /// <exception cref="InvalidKeyIdException">The specific key id couldn't be found in the key store</exception>

        public void EncryptFilePBE(string dataFileName, KeyStore keyStore, long keyId, string passphrase,
                                             string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");

            // This builds a public key ring stream for the chosen key from the store. A key id
            // that is not present throws InvalidKeyIdException before any output file is created.
            using (Stream publicKeyStream = createPublicRingStream(keyStore, keyId))
            {
                EncryptFilePBE(dataFileName, publicKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts a file with PGP BC using the passphrase for encryption 
        /// (not asymmetric public/private keys as is the standard in OpenPGP).
        /// </summary>
        /// <param name="dataFileName">The file that has to be encrypted</param>
        /// <param name="keyStore">The key store instance, holding the public keys, which will be used to encrypt the message</param>
        /// <param name="userId">The user id that will be resolved to a specific public key</param>
        /// <param name="passphrase">Password for key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">if true outputs are base64 encoded</param>
        /// <param name="withIntegrityCheck">if true an integrity check is performed</param>    
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(string dataFileName, KeyStore keyStore, string userId, string passphrase, 
                                             string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(keyStore, "keyStore");

            // The user id is resolved from the store the same way the key id overload resolves its
            // key.
            using (Stream publicKeyStream = createPublicRingStream(keyStore, userId))
            {
                EncryptFilePBE(dataFileName, publicKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts a file with PGP BC using the passphrase for encryption 
        /// (not asymmetric public/private keys as is the standard in OpenPGP).
        /// </summary>
        /// <param name="dataFileName">The file that has to be encrypted</param>
        /// <param name="passphrase">Password for key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">Should the result be ASCII armored? RECOMMENDED</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(string dataFileName,  string passphrase,
                                             string outputFileName, bool asciiArmor)
        {
            // The FileInfo overloads do the work. Integrity checking is off in this overload.
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, false);
        }

        /// <summary>
        /// Encrypts a file with PGP BC using the passphrase for encryption 
        /// (not asymmetric public/private keys as is the standard in OpenPGP).
        /// </summary>
        /// <param name="dataFileName">The file that has to be encrypted</param>
        /// <param name="passphrase">Password for key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">Should the result be ASCII armored? RECOMMENDED</param>
        /// <param name="withIntegrityCheck">Should we perform a integrity check</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(string dataFileName, string passphrase,
                                             string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a file with PGP BC using the passphrase for encryption 
        /// (not asymmetric public/private keys as is the standard in OpenPGP).
        /// </summary>
        /// <param name="dataFileName">The file that has to be encrypted</param>
        /// <param name="publicKeyStream">Stream containing public key</param>
        /// <param name="passphrase">Password for key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">Should the result be ASCII armored?</param>
        /// <param name="withIntegrityCheck">Should integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(string dataFileName, Stream publicKeyStream,string passphrase,
                                             string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(outputFileName, "outputFileName");

            // dataFile is used only for its Name, which is stored as the file name inside the
            // message. Only the final path part is recorded, not the directory.
            FileInfo dataFile = new FileInfo(dataFileName);

            try
            {
                // The output is created before the data file is opened. A missing data file
                // therefore leaves an empty output behind, because only PgpException triggers the
                // delete.
                using (Stream output = File.Create(outputFileName))
                {
                    using (Stream dataStream = File.OpenRead(dataFileName))
                    {
                        EncryptStreamPBE(dataStream, dataFile.Name, publicKeyStream, passphrase, output,
                                             asciiArmor, withIntegrityCheck);
                    }
                }
            }
            catch (PgpException pe)
            {
                // After the usings have closed the output, the partial ciphertext is removed so a
                // failed encryption does not look like a valid file.
                File.Delete(outputFileName);
                throw BaseLib.newPGPException(pe);
            }

        }


        /// <summary>
        /// Encrypts a file
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <param name="publicKeyFileName"></param>
        /// <param name="passphrase"></param>
        /// <param name="outputFileName"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck"></param>
        /// <remarks>
        /// <b>Deprecated:</b> use EncrytFilePBE instead
        /// </remarks>
        [Obsolete("Use EncryptFilePBE instead")]
        public void EncryptFile(string dataFileName, string publicKeyFileName, string passphrase,
                                             string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This forwards unchanged. It is kept only for callers of the old name.
            EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
        }

            /// <summary>
        /// Use symetric data encription (a single passphrase) to encrypt a file
        /// </summary>
        /// <param name="dataFile">file to encrypt</param>
        /// <param name="passphrase">The password used to encrypt the file</param>
        /// <param name="outputFile">encrypted file output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(FileInfo dataFile, string passphrase, 
                                             FileInfo outputFile, bool asciiArmor)
        {
            EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, false);
        }


        /// <summary>
        /// Use symetric data encription (a single passphrase) to encrypt a file
        /// </summary>
        /// <param name="dataFile">file to encrypt</param>
        /// <param name="passphrase">The password used to encrypt the file</param>
        /// <param name="outputFile">encrypted file output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFilePBE(FileInfo dataFile, string passphrase,
                                            FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // Both arguments are checked before any temp archive is written, so invalid input
            // leaves no files behind.
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            // if it is a directory then tar if first
            FileInfo dataStream = dataFile;
            // A folder cannot be opened as a stream, so it is packed into a tar file under the
            // temp path first. The tar name comes from the output file name. For example, an
            // output of "report.pgp" gives "report.tar".
            if ((dataFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                string tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                FileInfo tarFile = new FileInfo(tarFileName);

                TarWriter w = new TarWriter(tarFile.Create());
                bool tarWritten = false;
                try
                {
                    w.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);
                    // includeBaseFolder decides whether the entries are stored under the folder's own
                    // name or relative to it, which changes the paths the recipient sees after
                    // extracting.
                    w.writeFileEntry(new TarEntry(dataFile), includeBaseFolder);
                    tarWritten = true;
                }
                finally
                {
                    // The writer must be closed before the tar file is reopened for reading below, or
                    // the archive may be incomplete.
                    w.close();
                    if (!tarWritten)
                    {
                        tarFile.Delete();
                    }
                }

                dataStream = tarFile;
            }


            try
            {
                using (Stream dataOut = dataStream.OpenRead())
                {
                    using (Stream encOut = outputFile.Create())
                    {
                        // dataStream.Name is used as the file name stored in the message. For a folder
                        // this is the tar file's name, not the folder's.
                        EncryptStreamPBE(dataOut, dataStream.Name, passphrase, encOut, asciiArmor, withIntegrityCheck);
                    } // encrypted file stream
                } // data file stream
            }
            finally
            {
                if (dataStream != dataFile)
                {
                    dataStream.Delete();
                }
            }
        }

        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFile">file to encrypt</param>
        /// <param name="publicKeyFile">The recipient's public key</param>
        /// <param name="outputFile">The file to write the encrypted output</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>        
        public void EncryptFile(string dataFile, string publicKeyFile, string outputFile)
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
        }

        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFile">file to encrypt</param>
        /// <param name="publicKeyFile">The recipient's public key</param>
        /// <param name="outputFile">The file to write the encrypted output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>        
        public void EncryptFile(string dataFile, string publicKeyFile, string outputFile, bool asciiArmor)
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
        }

        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFileName">file to encrypt</param>
        /// <param name="publicKeyFile">The recipient's public key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>        
        public void EncryptFile(string dataFileName, string publicKeyFile, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                EncryptFile(dataFileName, publicKeyStream, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFileName">file to encrypt</param>
        /// <param name="publicKeyStream">The recipient's public key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>        
        public void EncryptFile(string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Only one encryption key is taken from the stream even if it holds a whole key ring.
            // Which key is chosen is decided by ReadPublicKeyForEncryption.
            PgpPublicKey encKey = ReadPublicKeyForEncryption(publicKeyStream);

            FileInfo dataFile = new FileInfo(dataFileName);

            // Passing a one-element array lets single and multiple recipient calls share one
            // encryption path. Each key in the array gets its own session key packet.
            InternalEncryptFile(dataFile, new PgpPublicKey[] { encKey }, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);

        }

        /// <summary>
        /// Encrypts a file with PGP BC using the <see cref="KeyStore"/> and public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFileName">file to encrypt</param>
        /// <param name="keyStore">The key store instance, holding the public keys, which will be used to encrypt the message</param>
        /// <param name="userId">The user id that will be resolved to a specific public key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception> 
        public void EncryptFile(string dataFileName, KeyStore keyStore, string userId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            // One user id may resolve to several keys, and all of them are used as recipients.
            PgpPublicKey[] encKeys = ReadPublicKeysForEncryption(keyStore, userId);
            FileInfo dataFile = new FileInfo(dataFileName);

            InternalEncryptFile(dataFile, encKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);

        }

        /// <summary>
        /// Encrypts a file with PGP BC using the <see cref="KeyStore"/> and public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFileName">file to encrypt</param>
        /// <param name="keyStore">The key store instance, holding the public keys, which will be used to encrypt the message</param>
        /// <param name="encryptionKeysUserIds">The user ids, that will be resolved to a specific public keys</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception> 
        public void EncryptFile(string dataFileName, KeyStore keyStore, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            PgpPublicKey[] encKeys = ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);
            FileInfo dataFile = new FileInfo(dataFileName);

            InternalEncryptFile(dataFile, encKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a file with PGP BC using the <see cref="KeyStore"/> and public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>
        /// <param name="dataFileName">file to encrypt</param>
        /// <param name="keyStore">The key store instance, holding the public keys, which will be used to encrypt the message</param>
        /// <param name="keyId">The ID of the specific key</param>
        /// <param name="outputFileName">The file to write the encrypted output</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFile(string dataFileName, KeyStore keyStore, long keyId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataFileName, "dataFileName");
            CheckEmptyParam(keyStore, "keyStore");
            CheckEmptyParam(outputFileName, "outputFileName");

            // The single id is wrapped in an array to reuse the lookup for multiple keys.
            PgpPublicKey[] encKeys = ReadPublicKeysForEncryption(keyStore, new long[] { keyId });
            FileInfo dataFile = new FileInfo(dataFileName);

            InternalEncryptFile(dataFile, encKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);

        }

        /// <summary>
        /// Encrypt a file to multiple recipients, encrypted so that all of the recipients can decrypt it using their respective private keys
        /// </summary>
        /// <param name="dataFileName">File to be encrypted</param>
        /// <param name="publicKeysStreams">Streams, holding the public keys of each recipient</param>
        /// <param name="outputFileName">The destination to write the encrypted file</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFile(string dataFileName, Stream[] publicKeysStreams, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList recipientPublicKeys = BaseLib.CreateArrayList();

            // Each stream gives exactly one recipient key. The streams are read here but left
            // open, because the caller owns them.
            foreach (Stream pkStream in publicKeysStreams)
            {
                PgpPublicKey recipientPK = ReadPublicKeyForEncryption(pkStream);

                recipientPublicKeys.Add(recipientPK);
            }


            // The list is copied to a typed array because the encryption path takes
            // PgpPublicKey[].
            InternalEncryptFile(new FileInfo(dataFileName), BaseLib.ToArray<PgpPublicKey>(recipientPublicKeys), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt a file to multiple recipients, encrypted so that all of the recipients can decrypt it using their respective private keys
        /// </summary>
        /// <param name="dataFileName">File to be encrypted</param>
        /// <param name="publicKeyFiles">Paths to the public keys of each recipient</param>
        /// <param name="outputFileName">The destination to write the encrypted file</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFile(string dataFileName, String[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList recipientPublicKeyFiles = BaseLib.CreateArrayList();

            foreach (string pkFile in publicKeyFiles)
            {
                recipientPublicKeyFiles.Add(new FileInfo(pkFile));
            }

            // This goes through the multi-file path with one data file, so a single file is
            // encrypted directly without a tar step.
            EncryptFiles(new FileInfo[] { new FileInfo(dataFileName) }, BaseLib.ToArray<FileInfo>(recipientPublicKeyFiles), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>        
        /// <param name="dataFile">File to encrypt</param>
        /// <param name="publicKeyFile">A file holding public key of the recipient</param>
        /// <param name="outputFile">File to write the encrypted output</param>

        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile)
        {
           EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
        }

        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>        
        /// <param name="dataFile">File to encrypt</param>
        /// <param name="publicKeyFile">A file holding public key of the recipient</param>
        /// <param name="outputFile">File to write the encrypted output</param>
        /// <param name="asciiArmor">Should we base64 encode the result file</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
           EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);   
        }

        /// <summary>
        /// Encrypts a file with PGP BC using public/private keys as per OpenPGP specification
        /// (http://www.ietf.org/rfc/rfc2440.txt)
        /// </summary>        
        /// <param name="dataFile">File to encrypt</param>
        /// <param name="publicKeyFile">A file holding public key of the recipient</param>
        /// <param name="outputFile">File to write the encrypted output</param>
        /// <param name="asciiArmor">Should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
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

            // Single-element arrays route the one-file, one-key case through EncryptFiles.
            EncryptFiles(new FileInfo[] { dataFile }, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor,
                         withIntegrityCheck);                            
        }

        /// <summary>
        /// Encrypt a file to multiple recipients, encrypted so that all of the recipients can decrypt it using their respective private keys
        /// </summary>
        /// <param name="dataFiles">Files to be encrypted</param>
        /// <param name="publicKeyFiles">Paths to the public keys of each recipient</param>
        /// <param name="outputFileName">The destination to write the encrypted file</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList recipientPublicKeyFiles = BaseLib.CreateArrayList();

            foreach (string pkFile in publicKeyFiles)
            {
                FileInfo pubKeyFile = new FileInfo(pkFile);
                recipientPublicKeyFiles.Add(pubKeyFile);
            }

            // Recipient key files are opened later by the EncryptFiles overload. Missing files
            // therefore surface there, not here.
            FileInfo[] recepientKeys = BaseLib.ToArray<FileInfo>(recipientPublicKeyFiles);


            IList dataSourceFiles = BaseLib.CreateArrayList();

            foreach (string dataFile in dataFiles)
            {
                dataSourceFiles.Add(new FileInfo(dataFile));
            }

            FileInfo[] dataSources = BaseLib.ToArray<FileInfo>(dataSourceFiles);

            EncryptFiles(dataSources, recepientKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);

        }

        /// <summary>
        /// Encrypt multiple files to multiple recipients, encrypted so that all of the recipients can decrypt them using 
        /// their respective private keys
        /// </summary>
        /// <param name="dataFiles">File to be encrypted</param>
        /// <param name="keyStore">A public key store instance, holding the recepients public keys</param>
        /// <param name="recipientUserIds">The user IDs of each recipient, which will be resolved to a specific public key</param>
        /// <param name="outputFileName">The destination to write the encrypted file</param>
        /// <param name="asciiArmor">should we base64 encode the result file</param>
        /// <param name="withIntegrityCheck">should an integrity check be included</param>
        /// <exception cref="PGPException">Generic PGP Exception</exception>        
        /// <exception cref="UnknownAlgorithmException">The algorithm used is not available/supported</exception>
        /// <exception cref="UnsupportedException">Unsupported operation</exception>
        /// <exception cref="IOException">There is an issue reading the input or writing the output stream</exception>
        public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // An empty array is rejected here because dataSources[0] below would otherwise throw
            // an index error. A null array throws earlier, on the Length read.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            // The keys are resolved before any archive is written, so an unknown user id fails
            // without leaving a temp tar file.
            PgpPublicKey[] encKeys = ReadPublicKeysForEncryption(keyStore, recipientUserIds);

            IList dataSourceFiles = BaseLib.CreateArrayList();

            foreach (string dataFile in dataFiles)
            {
                dataSourceFiles.Add(new FileInfo(dataFile));
            }

            FileInfo[] dataSources = BaseLib.ToArray<FileInfo>(dataSourceFiles);

            bool dispose = false;

            // By default the first and only input is encrypted directly.
            FileInfo sourceFile = dataSources[0];
            FileInfo tarFile = null;

            // Two or more inputs are first packed into one tar archive in the temp folder, because
            // one OpenPGP message carries a single literal data packet. A single input is
            // encrypted as it stands and no archive is made.
            if (dataFiles.Length > 1)
            {
                dispose = true;
                // need to TAR them
                string tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");

                tarFile = new FileInfo(tarFileName);

                TarWriter tw = new TarWriter(tarFile.Create());
                try
                {
                    tw.LogMessageEvent += new EventHandler<TarEventArgs>(Tar_Log_Event);

                    foreach (FileInfo file in dataSources)
                    {
                        // Each file is added at the archive root under its own name. Two inputs with
                        // the same name from different folders get the same entry name.
                        tw.writeFileEntry(new TarEntry(file));
                    }
                }
                catch
                {
                    tw.close();
                    tarFile.Delete();
                    throw;
                }

                tw.close();

                // The archive replaces the first file as the data source. Its name, not the
                // original files' names, is stored in the message.
                sourceFile = tarFile;
            }

            // ContentType is instance state that the encryption path reads. It is saved here and
            // restored in the finally block, so a temporary switch to Binary for the archive never
            // carries over into later calls on this instance.
            ContentDataType oldContentType = ContentType;

            try
            {
                // Only the archive path forces Binary, since tar bytes must reach the recipient
                // unchanged. A single file keeps whatever content type the caller set.
                if (dispose)
                {
                    ContentType = ContentDataType.Binary;
                }

                FileInfo outputFile = new FileInfo(outputFileName);

                // The extra argument passes dispose through, and it is true only when the source
                // is the temporary archive. The finally block below deletes that archive whatever
                // happens inside.
                InternalEncryptFile(sourceFile, encKeys, outputFile,
                                    asciiArmor, withIntegrityCheck, dispose);
            } finally
            {
                ContentType = oldContentType;
                // tarFile is non-null exactly when an archive was written, so the delete runs even
                // if encryption threw. The archive name is built from the output file name, so two
                // calls with the same output name share one temp path.
                if (tarFile != null)
                {
                    tarFile.Delete();
                }
            }
        }

        #endregion

    }
}
