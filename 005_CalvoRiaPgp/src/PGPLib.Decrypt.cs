/*
 * Turns OpenPGP input from files, strings, byte arrays or streams into plain output, with
 * signature checking in some methods. Most overloads only open or wrap their inputs and pass them
 * to a few stream methods. Those methods first decode the input and send cleartext-signed armor to
 * ClearTextExtractor. They then read the first PGP object, skipping one marker packet, and
 * dispatch on its type to DecryptToText, DecompressAndProcess, VerifyOnePassSignatures,
 * VerifySignatures or WriteLiteralData. The verifying methods return the Result of a
 * DecryptionOptions instance handed to those helpers, the plain ones return the file name a helper
 * reports, and several file-writing methods delete their output on failure.
 */
namespace CalvoRia.Pgp
{
    using System;
    using System.IO;
    using CalvoRia.Pgp.Exceptions;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;

    public partial class PGPLib
    {
        /// <summary>
        /// Decrypts a password-encrypted file and checks its signatures against the public keys in
        /// publicKeyFile, writing the plain data to outputFile. decryptionPassword is not
        /// null-checked here; it is passed only to DecryptToText on the encrypted-data branch.
        /// Returns options.Result, or the extractor's result for cleartext-signed input.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, string decryptionPassword, string publicKeyFile,
            string outputFile)
        {
            // All three paths are checked before any stream is opened, so a null argument fails
            // without creating or truncating outputFile.
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(publicKeyFile, "publicKeyFile");
            ThrowIfNull(outputFile, "outputFile");
            RaiseLogEvent("Ento decrypt " + encryptedFile);
            RaiseLogEvent("Writing to " + outputFile);

            // outputFile is created, or truncated if it exists, as soon as the input opens and
            // before anything is known about the content. The three streams are disposed together
            // when the block is left, whether by return or by throw.
            using (Stream encryptedStream = PgpHelper.OpenRead(encryptedFile, "encryptedFile"))
            using (Stream output = File.Create(outputFile))
            using (Stream publicKeyStream = PgpHelper.OpenRead(publicKeyFile, "publicKeyFile"))
            {
                // The helper may return an ArmoredInputStream for ASCII-armored input. Only that
                // type allows the cleartext test below; binary input goes straight to the object
                // factory.
                Stream inputStream = PgpHelper.GetDecoderStream(encryptedStream);

                if (inputStream is ArmoredInputStream)
                {
                    ArmoredInputStream armoredInputStream = (ArmoredInputStream)inputStream;

                    // IsClearText is true for armor that opens with a cleartext-signature header,
                    // where the readable text is followed by a signature block. Such input has no
                    // encrypted packets, so it bypasses the object factory and needs no password.
                    // The extractor gets the public key stream and a null key store.
                    if (armoredInputStream.IsClearText())
                    {
                        RaiseLogEvent("File is cleartext signed");

                        ClearTextExtractor extractor = new ClearTextExtractor();

                        return extractor.ExtractSignedClear(armoredInputStream, null, publicKeyStream, output);
                    }
                }

                // One options instance is passed to whichever helper runs below. Its Result is
                // what this method returns, so the returned value reflects only what happens to
                // this object.
                DecryptionOptions options = new DecryptionOptions();

                try
                {
                    PgpObjectFactory objFactory = new PgpObjectFactory(inputStream);
                    object message = null;

                    // Only the first read is guarded. An IOException here means the bytes do not
                    // parse as a PGP packet at all, and it is reported as NonPGPDataException
                    // instead.
                    try
                    {
                        message = objFactory.NextPgpObject();
                    }
                    catch (IOException ioex)
                    {
                        throw new NonPGPDataException("Input data does not contain PGP data.", ioex);
                    }

                    // OpenPGP allows a marker packet to come before the real message, and that
                    // packet carries nothing. Exactly one is skipped, and the object after it is
                    // dispatched. A second marker would reach the final else.
                    if (message is PgpMarker)
                    {
                        RaiseLogEvent("Had marker");
                        message = objFactory.NextPgpObject();
                    }

                    // Encrypted data goes to DecryptToText with the password and public key stream
                    // and no key store. Compressed, one-pass-signed and signed-only data skip
                    // decryption. Plain literal data is copied by WriteLiteralData, which is not
                    // given options, so Result keeps the value DecryptionOptions starts with.
                    if (message is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                        DecryptToText(encryptedData, true, options, decryptionPassword,
                            null, publicKeyStream, output);
                    }
                    else if (message is PgpCompressedData)
                    {
                        PgpCompressedData pgpCompressedData = (PgpCompressedData)message;
                        DecompressAndProcess(pgpCompressedData, true, options, null, publicKeyStream, output);
                    }
                    else if (message is PgpLiteralData)
                    {
                        PgpLiteralData pgpLiteralData = (PgpLiteralData)message;
                        WriteLiteralData(pgpLiteralData, output);
                    }
                    else if (message is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList)message;
                        // The object factory is passed along because the literal data and trailing
                        // signature packets that follow a one-pass list still have to be read from
                        // the same packet stream.
                        VerifyOnePassSignatures(pgpOnePassSignatureList, objFactory, null, publicKeyStream, output, options);
                    }
                    else if (message is PgpSignatureList)
                    {
                        PgpSignatureList pgpSignatureList = (PgpSignatureList)message;
                        // With a plain signature list, the signatures come before the signed data.
                        // The factory is handed over so the helper can read the data packets that
                        // follow.
                        VerifySignatures(pgpSignatureList, objFactory, null, publicKeyStream, output, options);
                    }
                    else
                    {
                        throw new NonPGPDataException("Message is of type " + message);
                    }

                    // Returns the Result of the options instance that the chosen branch received;
                    // the literal branch never received it.
                    return options.Result;
                }
                catch (PgpException ex)
                {
                    // Only PgpException is intercepted here. The output file is removed so no
                    // partial plaintext remains, and the exception is replaced by whatever
                    // PgpHelper.ConvertException returns. Other exception types pass through
                    // without this cleanup.
                    RaiseLogEvent("Inner exception: " + ex);
                    File.Delete(outputFile);
                    throw PgpHelper.ConvertException(ex);
                }
            }
        }

        /// <summary>
        /// Decrypts and verifies armored text held in a string, with the private and public keys
        /// also given as strings. Each string is wrapped in a stream by PgpHelper.AsStream, and
        /// DecryptAndVerifyStream does the work. The collected output bytes are then turned back
        /// into text by PgpHelper.AsString. Only inputString goes through ThrowIfNull; the key
        /// strings are handed to AsStream together with their parameter names.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, string privateKey, string privateKeyPassword, string publicKey, out string outputString)
        {
            ThrowIfNull(inputString, "inputString");

            // The output buffer starts at 64 KiB capacity and grows as needed. All four streams
            // are created here and disposed here.
            using (Stream inputStream = PgpHelper.AsStream(inputString, "inputString"))
            using (MemoryStream outputStream = new MemoryStream(65536))
            using (Stream privateKeyStream = PgpHelper.AsStream(privateKey, "privateKey"))
            using (Stream publicKeyStream = PgpHelper.AsStream(publicKey, "publicKey"))
            {
                // Reset to empty before decryption. It gets the real text only after
                // DecryptAndVerifyStream returns normally.
                outputString = string.Empty;
                SignatureCheckResult result = DecryptAndVerifyStream(inputStream, privateKeyStream,
                    privateKeyPassword, publicKeyStream, outputStream);


                // ToArray copies the whole buffer whatever the stream position is, so no rewind is
                // needed before the bytes are converted to text.
                outputString = PgpHelper.AsString(outputStream.ToArray());

                return result;
            }
        }

        /// <summary>
        /// Works like the string-key overload, but the keys are read from files. All three
        /// arguments are null-checked, and both key files are opened and closed within this call.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, FileInfo privateKeyFile, string privateKeyPassword, FileInfo publicKeyFile, out string outputString)
        {
            ThrowIfNull(inputString, "inputString");
            ThrowIfNull(privateKeyFile, "privateKeyFile");
            ThrowIfNull(publicKeyFile, "publicKeyFile");

            outputString = string.Empty;

            using (Stream inputStream = PgpHelper.AsStream(inputString, "inputString"))
            using (MemoryStream outputStream = new MemoryStream(65536))
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                SignatureCheckResult result = DecryptAndVerifyStream(inputStream, privateKeyStream,
                    privateKeyPassword, publicKeyStream, outputStream);

                outputString = PgpHelper.AsString(outputStream.ToArray());

                return result;
            }
        }

        /// <summary>
        /// The caller-supplied key streams are not wrapped in using, so they stay open and remain
        /// the caller's to dispose. Only the input wrapper and the output buffer are disposed here.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, Stream privateKeyStream, string privateKeyPassword,
            Stream publicKeyStream, out string outputString)
        {
            ThrowIfNull(inputString, "inputString");
            ThrowIfNull(privateKeyStream, "privateKeyStream");
            ThrowIfNull(publicKeyStream, "publicKeyStream");

            outputString = string.Empty;

            using (Stream inputStream = PgpHelper.AsStream(inputString, "inputString"))
            using (MemoryStream outputStream = new MemoryStream(65536))
            {
                SignatureCheckResult result = DecryptAndVerifyStream(inputStream, privateKeyStream,
                    privateKeyPassword, publicKeyStream, outputStream);

                outputString = PgpHelper.AsString(outputStream.ToArray());

                return result;
            }
        }

        /// <summary>
        /// Key-store variant. Both the decryption key and the verification keys come from keyStore,
        /// so no separate public key argument is needed.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyString(string inputString, KeyStore keyStore, string privateKeyPassword,
            out string outputString)
        {
            ThrowIfNull(inputString, "inputString");
            ThrowIfNull(keyStore, "keyStore");

            outputString = string.Empty;

            using (Stream inputStream = PgpHelper.AsStream(inputString, "inputString"))
            using (MemoryStream outputStream = new MemoryStream(65536))
            {
                SignatureCheckResult result = DecryptAndVerifyStream(inputStream, keyStore,
                    privateKeyPassword, outputStream);

                outputString = PgpHelper.AsString(outputStream.ToArray());
                return result;

            }
        }

        /// <summary>
        /// Decrypts and verifies a file with keys from keyStore. encryptedFile does not go through
        /// ThrowIfNull; it is passed to PgpHelper.OpenRead together with its parameter name.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyFile(string encryptedFile, KeyStore keyStore, string privateKeyPassword,
            string outputFile)
        {
            ThrowIfNull(keyStore, "keyStore");
            ThrowIfNull(outputFile, "outputFile");
            RaiseLogEvent("Encrypted File: " + encryptedFile);
            RaiseLogEvent("Output to file: " + outputFile);

            try
            {
                // The output file is created before the input is opened. A failure to open
                // encryptedFile therefore still leaves an empty output file behind, which the
                // catch removes. Every exception type triggers that deletion, not only
                // PgpException.
                using (Stream outputStream = File.Create(outputFile))
                using (Stream inputStream = PgpHelper.OpenRead(encryptedFile, "encryptedFile"))
                {
                    return DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
                }

            }
            catch (Exception ex)
            {
                // The using block has already disposed the output stream when this runs, so this
                // method's own handle does not block the delete.
                File.Delete(outputFile);
                throw ex;
            }
        }

        /// <summary>
        /// Password-decrypts a file and verifies its signatures with keys from keyStore. Unlike the
        /// public-key-file overload, the extractor and the helpers receive keyStore and a null
        /// public key stream, and no public key file is opened.
        /// </summary>
        public SignatureCheckResult DecryptAndVerifyFilePBE(string encryptedFile, KeyStore keyStore, string decryptionPassword,
            string outputFile)
        {

            ThrowIfNull(keyStore, "keyStore");
            ThrowIfNull(outputFile, "outputFile");
            RaiseLogEvent("Encrypted File: " + encryptedFile);
            RaiseLogEvent("Output to file: " + outputFile);

            using (Stream encryptedStream = PgpHelper.OpenRead(encryptedFile, "encryptedFile"))
            using (Stream output = File.Create(outputFile))
            {
                Stream inputStream = PgpHelper.GetDecoderStream(encryptedStream);

                if (inputStream is ArmoredInputStream)
                {
                    ArmoredInputStream armoredInputStream = (ArmoredInputStream)inputStream;

                    if (armoredInputStream.IsClearText())
                    {
                        RaiseLogEvent("File is cleartext signed");

                        ClearTextExtractor extractor = new ClearTextExtractor();

                        // Cleartext-signed input is verified against keyStore and returns at once;
                        // decryptionPassword plays no part in it.
                        return extractor.ExtractSignedClear(armoredInputStream, keyStore, null, output);
                    }
                }


                try
                {
                    PgpObjectFactory objFactory = new PgpObjectFactory(inputStream);
                    object message = null;

                    try
                    {
                        message = objFactory.NextPgpObject();
                    }
                    catch (IOException ioex)
                    {
                        throw new NonPGPDataException("Input data does not contain PGP data.", ioex);
                    }

                    if (message is PgpMarker)
                    {
                        RaiseLogEvent("Had marker");
                        message = objFactory.NextPgpObject();
                    }



                    // Created only after the first object has been read, so the parsing errors
                    // above never involve it. Every helper below that takes options gets this
                    // instance, and its Result is returned.
                    DecryptionOptions options = new DecryptionOptions();

                    if (message is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                        // The password and keyStore both go to DecryptToText, in the same call
                        // shape as the public-key overload but with the key source swapped.
                        DecryptToText(encryptedData, true, options, decryptionPassword, keyStore, null, output);
                    }
                    else if (message is PgpCompressedData)
                    {
                        PgpCompressedData pgpCompressedData = (PgpCompressedData)message;
                        DecompressAndProcess(pgpCompressedData, true, options, keyStore, null, output);
                    }
                    else if (message is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList pgpSigList = (PgpOnePassSignatureList)message;
                        VerifyOnePassSignatures(pgpSigList, objFactory, keyStore, null, output, options);
                    }
                    else if (message is PgpSignatureList)
                    {
                        PgpSignatureList pgpSignatureList = (PgpSignatureList)message;
                        VerifySignatures(pgpSignatureList, objFactory, keyStore, null, output, options);
                    }
                    else if (message is PgpLiteralData)
                    {
                        // Bare literal data has no signature to check.
                        // WriteLiteralWithOnePassSignature gets null as its second argument and no
                        // options, so the returned Result is the starting value of
                        // DecryptionOptions.
                        RaiseLogEvent("Only literal data found");
                        PgpLiteralData pgpLiteralData = (PgpLiteralData)message;
                        WriteLiteralWithOnePassSignature(pgpLiteralData, null, output);
                    }
                    else
                    {
                        throw new NonPGPDataException("Message is of type " + message);
                    }

                    return options.Result;
                }
                catch (PgpException ex)
                {
                    RaiseLogEvent("Inner exception: " + ex);
                    // As in the public-key overload, only a PgpException removes the output and is
                    // converted; other exceptions leave the file in place.
                    File.Delete(outputFile);
                    throw PgpHelper.ConvertException(ex);
                }
            }
        }

        /// <summary>
        /// Decrypts a file with a private key read from a key file. Returns the file name reported
        /// by DecryptStream, which is empty for cleartext-signed input. Both inputs are opened
        /// before outputFile.Create, so a missing input or key file fails before any output exists.
        /// </summary>
        public string DecryptFile(FileInfo encryptedFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo outputFile)
        {
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(privateKeyFile, "privateKeyFile");
            ThrowIfNull(outputFile, "outputFile");
            RaiseLogEventFormatted("Encrypted File: ", encryptedFile.FullName);
            RaiseLogEventFormatted("Output to file: ", outputFile.FullName);

            try
            {
                using (Stream encryptedStream = encryptedFile.OpenRead())
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                using (Stream outputStream = outputFile.Create())
                {
                    return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                }
            }
            catch (Exception ex)
            {
                // File.Delete does not throw when the file is absent, so this delete is harmless
                // if the failure happened before the output was created.
                File.Delete(outputFile.FullName);
                throw ex;
            }
        }

        /// <summary>
        /// Password-decrypts a file into outputFileName through DecryptStreamPBE and returns the
        /// file name it reports. password is not null-checked here. On any failure the output is
        /// deleted. A PgpException is then converted by PgpHelper.ConvertException, and any other
        /// exception is rethrown.
        /// </summary>
        public string DecryptFilePBE(string encryptedFile, string password, string outputFileName)
        {
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(outputFileName, "outputFileName");
            RaiseLogEventFormatted("Encrypted File: ", encryptedFile);
            RaiseLogEventFormatted("Output to file: ", outputFileName);

            try
            {
                using (Stream encryptedStream = PgpHelper.OpenRead(encryptedFile, "encryptedFile"))
                using (Stream output = File.Create(outputFileName))
                {
                    // The input is opened before the output is created, so an unreadable input
                    // leaves no new file behind. The catch still issues a delete in that case.
                    return DecryptStreamPBE(encryptedStream, password, output);
                }
            }
            catch (Exception ex)
            {
                File.Delete(outputFileName);

                if (ex is PgpException)
                {
                    throw PgpHelper.ConvertException((PgpException)ex);
                }

                throw ex;
            }

        }

        /// <summary>
        /// Pulls the content out of a signed, unencrypted file by handing both streams to
        /// ExtractSignedStream. outputFileName is created before extraction begins and is not
        /// removed here if ExtractSignedStream throws.
        /// </summary>
        public string ExtractSignedFile(string signedFile, string outputFileName)
        {

            using (Stream inputStream = PgpHelper.OpenRead(signedFile, "signedFile"))
            using (Stream outputStream = File.Create(outputFileName))
            {
                return ExtractSignedStream(inputStream, outputStream);
            }

        }

        /// <summary>
        /// Writes the content of signed, compressed or literal PGP data to outputStream without any
        /// key. Every helper receives null for both key sources. Returns the file name the helper
        /// reports, or an empty string for cleartext-signed input.
        /// </summary>
        public string ExtractSignedStream(Stream signedStream, Stream outputStream)
        {
            ThrowIfNull(signedStream, "encryptedStream");

            object message;
            string fileName = string.Empty;

            try
            {
                // The decoder stream is disposed when this block ends, including on the early
                // return for cleartext input.
                using (Stream inputStream = PgpHelper.GetDecoderStream(signedStream))
                {
                    if (inputStream is ArmoredInputStream)
                    {
                        ArmoredInputStream aIn = (ArmoredInputStream)inputStream;

                        if (aIn.IsClearText())
                        {
                            RaiseLogEvent("File is cleartext signed");

                            ClearTextExtractor extractor = new ClearTextExtractor();
                            // This overload of ExtractSignedClear takes no keys, and its return
                            // value is not used. The method returns an empty name because a
                            // cleartext-signed message has no literal data packet to carry a file
                            // name.
                            extractor.ExtractSignedClear(aIn, outputStream);

                            return string.Empty;
                        }
                    }

                    PgpObjectFactory pgpF = new PgpObjectFactory(inputStream);

                    message = null;
                    try
                    {
                        message = pgpF.NextPgpObject();

                    }
                    catch (IOException ioex)
                    {
                        throw new NonPGPDataException("Input data does not contain PGP data.", ioex);
                    }

                    if (message is PgpMarker)
                    {
                        message = pgpF.NextPgpObject();
                        RaiseLogEvent("Had marker");
                    }

                    // Created only because the helpers take it. Its Result is never read in this
                    // method.
                    DecryptionOptions options = new DecryptionOptions();

                    // Encrypted input is refused outright, because this method has no key or
                    // password to decrypt with.
                    if (message is PgpEncryptedDataList)
                    {
                        throw new FileIsEncryptedException("File must not be encrypted to use this function");
                    }

                    if (message is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)message;
                        // The second argument is false, as in the other non-verifying methods; the
                        // verifying methods pass true to DecompressAndProcess.
                        fileName = DecompressAndProcess(cData, false, options, null, null, outputStream);
                    }
                    else if (message is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;

                        fileName = VerifyOnePassSignatures(p1, pgpF, null, null, outputStream, options);
                    }
                    else if (message is PgpSignatureList)
                    {
                        PgpSignatureList p3 = (PgpSignatureList)message;

                        fileName = VerifySignatures(p3, pgpF, null, null, outputStream, options);
                    }
                    else if (message is PgpLiteralData)
                    {
                        PgpLiteralData pgpData = (PgpLiteralData)message;
                        fileName = WriteLiteralData(pgpData, outputStream);
                    }
                    else
                    {
                        // NextPgpObject yields null when no object can be read, for example with
                        // empty input or input holding only a marker. That case is reported as
                        // non-PGP data rather than as an unknown type.
                        if (message == null)
                        {
                            throw new NonPGPDataException("Input data does not contain PGP data.");
                        }
                        else
                        {
                            throw new NonPGPDataException("Message is of type " + message);
                        }
                    }
                }
            }
            catch (PgpException ex)
            {
                RaiseLogEvent("Inner exception: " + ex);
                // Only PgpException is logged and translated here. Exceptions thrown directly by
                // this method pass through unless they derive from PgpException.
                throw PgpHelper.ConvertException(ex);
            }

            return fileName;
        }

        /// <summary>
        /// Opens the private key file and forwards to the Stream-key overload. The key stream is
        /// closed when that call returns or throws.
        /// </summary>
        public string DecryptFile(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFileName)
        {
            using (Stream privateKeyStream = PgpHelper.OpenRead(privateKeyFile, "privateKeyFile"))
            {
                return DecryptFile(encryptedFile, privateKeyStream, privateKeyPassword, outputFileName);
            }
        }

        /// <summary>
        /// A null or empty outputFileName makes the output go next to the input with its last
        /// extension removed. For example, data/report.txt.pgp is written to data/report.txt in the
        /// same directory.
        /// </summary>
        public string DecryptFile(string encryptedFile, Stream privateKeyStream, string privateKeyPassword, string outputFileName)
        {
            RaiseLogEventFormatted("Encrypted File: ", encryptedFile);
            RaiseLogEventFormatted("Output to file: ", outputFileName);

            try
            {
                if (string.IsNullOrEmpty(outputFileName))
                {
                    // FileInfo is used here only for its Directory and Name, which together build
                    // the derived output path.
                    FileInfo fInfo = new FileInfo(encryptedFile);

                    using (Stream encryptedStream = PgpHelper.OpenRead(encryptedFile, "encryptedFile"))
                    using (Stream outputStream = File.Create(Path.Combine(fInfo.Directory.FullName, Path.GetFileNameWithoutExtension(fInfo.Name))))
                    {
                        return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                    }
                }
                else
                {
                    using (Stream encryptedStream = PgpHelper.OpenRead(encryptedFile, "encryptedFile"))
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only an explicitly named output is deleted. A name derived in the first branch
                // is not rebuilt here, so that file stays in place.
                if (!string.IsNullOrEmpty(outputFileName))
                {
                    File.Delete(outputFileName);
                }

                throw ex;
            }
        }

        /// <summary>
        /// In-memory variant. Both byte arrays are wrapped in MemoryStreams and DecryptStream does
        /// the work. outputBytes receives a copy of everything written, and the return value is the
        /// file name DecryptStream reports.
        /// </summary>
        public string DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, string privateKeyPassword, out byte[] outputBytes)
        {
            ThrowIfNull(encryptedBytes, "encryptedBytes");
            ThrowIfNull(privateKeyBytes, "privateKeyBytes");

            using (Stream inputStream = new MemoryStream(encryptedBytes))
            using (MemoryStream outputStream = new MemoryStream(65536))
            using (Stream privateKeyStream = new MemoryStream(privateKeyBytes))
            {
                string fileName = DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outputStream);

                // Assigned only after DecryptStream succeeds. On an exception the caller gets no
                // output array.
                outputBytes = outputStream.ToArray();

                return fileName;
            }
        }

        /// <summary>
        /// Opens the key file by path, forwards to the Stream-key overload, and closes the key
        /// stream afterwards.
        /// </summary>
        public string DecryptStream(Stream encryptedStream, string privateKeyFile, string privateKeyPassword, Stream outputStream)
        {
            using (Stream privateKeyStream = PgpHelper.OpenRead(privateKeyFile, "privateKeyFile"))
            {
                return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
            }
        }

        /// <summary>
        /// Core decryption path for a private key given as a stream. Encrypted data goes to
        /// DecryptToTextWithPrivateKey with the private key stream and password. Every other branch
        /// gets null key sources, so privateKeyStream matters only for encrypted input. Returns the
        /// helper's file name, or an empty string for cleartext-signed input.
        /// </summary>
        public string DecryptStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
        {
            ThrowIfNull(encryptedStream, "encryptedStream");
            ThrowIfNull(privateKeyStream, "privateKeyStream");

            object message;
            string fileName = string.Empty;

            try
            {
                using (Stream inputStream = PgpHelper.GetDecoderStream(encryptedStream))
                {
                    if (inputStream is ArmoredInputStream)
                    {
                        ArmoredInputStream aIn = (ArmoredInputStream)inputStream;

                        if (aIn.IsClearText())
                        {
                            RaiseLogEvent("File is cleartext signed");

                            ClearTextExtractor extractor = new ClearTextExtractor();
                            extractor.ExtractSignedClear(aIn, outputStream);

                            return string.Empty;
                        }
                    }

                    PgpObjectFactory pgpF = new PgpObjectFactory(inputStream);

                    message = null;
                    try
                    {
                        message = pgpF.NextPgpObject();

                    }
                    catch (IOException ioex)
                    {
                        throw new NonPGPDataException("Input data does not contain PGP data.", ioex);
                    }

                    if (message is PgpMarker)
                    {
                        message = pgpF.NextPgpObject();
                        RaiseLogEvent("Had marker");
                    }

                    DecryptionOptions options = new DecryptionOptions();

                    if (message is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;

                        // keyStore is null because the key comes from privateKeyStream. The second
                        // argument is false here, as in the DecompressAndProcess calls of the
                        // non-verifying methods, while the verifying methods pass true.
                        fileName = DecryptToTextWithPrivateKey(encryptedData, false, options, null, privateKeyStream,
                            privateKeyPassword, null, outputStream);
                    }
                    else if (message is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)message;
                        fileName = DecompressAndProcess(cData, false, options, null, null, outputStream);
                    }
                    else if (message is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;

                        // With no key sources, the one-pass helper is only asked to write the
                        // signed content and report its file name.
                        fileName = VerifyOnePassSignatures(p1, pgpF, null, null, outputStream, options);
                    }
                    else if (message is PgpSignatureList)
                    {
                        PgpSignatureList p3 = (PgpSignatureList)message;

                        fileName = VerifySignatures(p3, pgpF, null, null, outputStream, options);
                    }
                    else if (message is PgpLiteralData)
                    {
                        PgpLiteralData pgpData = (PgpLiteralData)message;
                        fileName = WriteLiteralData(pgpData, outputStream);
                    }
                    else
                    {
                        if (message == null)
                        {
                            throw new NonPGPDataException("Input data does not contain PGP data.");
                        }
                        else
                        {
                            throw new NonPGPDataException("Message is of type " + message);
                        }

                    }
                }
            }
            catch (PgpException ex)
            {
                RaiseLogEvent("Inner exception: " + ex);
                throw PgpHelper.ConvertException(ex);
            }

            return fileName;
        }

        /// <summary>
        /// Same dispatch as the key-stream overload, except that the private key is looked up in
        /// keyStore. keyStore reaches only the encrypted-data branch; the other branches receive
        /// null key sources, as in the key-stream version. The input stream, keyStore and
        /// outputStream are all null-checked up front.
        /// </summary>
        public string DecryptStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
        {
            ThrowIfNull(encryptedStream, "encryptedStream");
            ThrowIfNull(keyStore, "keyStore");
            ThrowIfNull(outputStream, "outputStream");

            object message;
            string fileName = string.Empty;

            try
            {
                using (Stream inputStream = PgpHelper.GetDecoderStream(encryptedStream))
                {
                    if (inputStream is ArmoredInputStream)
                    {
                        ArmoredInputStream aIn = (ArmoredInputStream)inputStream;

                        if (aIn.IsClearText())
                        {
                            RaiseLogEvent("File is cleartext signed");

                            ClearTextExtractor extractor = new ClearTextExtractor();
                            extractor.ExtractSignedClear(aIn, outputStream);

                            return string.Empty;
                        }
                    }

                    PgpObjectFactory pgpF = new PgpObjectFactory(inputStream);

                    message = null;
                    try
                    {
                        message = pgpF.NextPgpObject();

                    }
                    catch (IOException ioex)
                    {
                        throw new NonPGPDataException("Input data does not contain PGP data.", ioex);
                    }

                    if (message is PgpMarker)
                    {
                        RaiseLogEvent("Had marker");
                        message = pgpF.NextPgpObject();
                    }

                    DecryptionOptions options = new DecryptionOptions();

                    if (message is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)message;
                        // keyStore takes the place of the key stream, which is passed as null. The
                        // password is still needed to unlock the selected private key.
                        fileName = DecryptToTextWithPrivateKey(encryptedData, false, options, keyStore, null,
                            privateKeyPassword, null, outputStream);

                    }
                    else if (message is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)message;
                        fileName = DecompressAndProcess(cData, false, options, null, null, outputStream);
                    }
                    else if (message is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)message;

                        fileName = VerifyOnePassSignatures(p1, pgpF, null, null, outputStream, options);
                    }
                    else if (message is PgpSignatureList)
                    {
                        PgpSignatureList p3 = (PgpSignatureList)message;

                        fileName = VerifySignatures(p3, pgpF, null, null, outputStream, options);
                    }
                    else if (message is PgpLiteralData)
                    {
                        PgpLiteralData pgpData = (PgpLiteralData)message;
                        fileName = WriteLiteralData(pgpData, outputStream);
                    }
                    else
                    {
                        if (message == null)
                        {
                            throw new NonPGPDataException("Input data does not contain PGP data.");
                        }
                        else
                        {
                            throw new NonPGPDataException("Message is of type " + message);
                        }

                    }
                }
            }
            catch (PgpException ex)
            {
                RaiseLogEvent("Inner exception: " + ex);
                throw PgpHelper.ConvertException(ex);
            }

            return fileName;
        }

        /// <summary>
        /// Thin alias. Forwards all arguments unchanged to DecryptStreamInFolder and returns the
        /// array it produces.
        /// </summary>
        public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
        {
            return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderLocation);
        }
    }
}
