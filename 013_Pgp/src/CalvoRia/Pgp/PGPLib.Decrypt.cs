/*
 * Decrypts OpenPGP data from files, strings, byte arrays and streams, either plainly or with
 * signature checking, using a private key, a KeyStore or a password. Wrappers over strings, bytes
 * and files open or wrap their input and output and hand off to DecryptStream or
 * DecryptAndVerifyStream. The two DecryptStream overloads, the PBE variants and
 * DecryptStreamInFolder parse packets themselves. Each of these strips armor with
 * PgpUtilities.GetDecoderStream, reads the first packet, skips one marker packet, and branches on
 * the packet type to a DecryptPGP* helper that writes the plaintext. The file variants delete the
 * output file on failure, though which exceptions trigger this differs per method, and the parsing
 * methods rethrow PgpException through PgpUtilities2.WrapException.
 */
using System;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp {
    public partial class PGPLib {
        /// <summary>
        /// Decrypts a password-encrypted file to outputFileName and passes the public key read from
        /// publicKeyFile to the helpers for signature checking. It returns the flag the helper
        /// reports through its out parameter. A SignatureException yields false and keeps the
        /// output file, while a PgpException deletes the file and is rethrown wrapped.
        /// </summary>
        public bool DecryptAndVerifyFilePBE(string encryptedFileName, string decryptionPassword, string publicKeyFile,
            string outputFileName) {
            try {
                // The decoder stream removes ASCII armor when present, so armored and binary files
                // take the same path; both streams are disposed when the block exits.
                using (var fis = File.OpenRead(encryptedFileName))
                using (var bis = PgpUtilities.GetDecoderStream(fis)) {
                    // Each NextPgpObject call reads one packet, so the type of the first packet
                    // decides the whole branch below.
                    var pgpFact = new PgpObjectFactory(bis);
                    object o = null;
                    try {
                        // Only this first read is guarded: an IOException here means the bytes are
                        // not a readable packet stream, so it becomes a NonPGPDataException with
                        // the original as inner exception.
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data " +
                            "or decoding of input stream failed", e);
                    }
                    // A marker packet carries no content, so skipping one lets the packet after it
                    // choose the branch. The read after it is not wrapped, so an IOException there
                    // propagates as it is.
                    if (o is PgpMarker) {
                        o = pgpFact.NextPgpObject();
                    }
                    // Stays false unless a helper sets it through its out parameter. The
                    // literal-data branch never touches it, so a bare literal packet makes this
                    // method return false even though plaintext was written.
                    var isDataIntegrityChecked = false;
                    // File.Create creates or truncates the output before the branch, so the file
                    // exists even when the packet type is rejected below.
                    using (var output = File.Create(outputFileName)) {
                        if (o is PgpEncryptedDataList) {
                            var encryptedDataList = (PgpEncryptedDataList)o;
                            using (var publicKeyStream = File.OpenRead(publicKeyFile)) {
                                // The password goes in the fourth argument and null in the slot
                                // where the KeyStore overload passes its key store; the key file
                                // is closed as soon as the helper returns.
                                DecryptPGPEncryptedObject(encryptedDataList, true, out isDataIntegrityChecked,
                                    decryptionPassword, null, publicKeyStream, output);
                            }

                        }
                        else if (o is PgpCompressedData) {
                            var pgpCompresse = (PgpCompressedData)o;
                            using (var publicKeyStream = File.OpenRead(publicKeyFile)) {
                                // Compressed data at the top level has no encryption layer, so no
                                // password is passed and only the public key stream is supplied.
                                DecryptPGPCompressedData(pgpCompresse, true, out isDataIntegrityChecked, null, publicKeyStream,
                                    output);
                            }
                        }
                        else if (o is PgpLiteralData) {
                            var pgpLiteral = (PgpLiteralData)o;
                            // The literal packet is written straight to output, with no decryption
                            // step and no key passed.
                            DecryptPGPLiteralData(pgpLiteral, output);
                        }
                        else {
                            // Any other packet type, or null at end of stream, lands here; the
                            // message appends the object's string form, which is empty for null.
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed. " +
                                                          "Detected object in input stream is: " + o);
                        }
                    }

                    // Equivalent to returning isDataIntegrityChecked directly.
                    if (isDataIntegrityChecked) {
                        return true;
                    } else {
                        return false;
                    }
                }
            } catch (SignatureException) {
                // Signature failures are reported as false rather than thrown, and the written
                // output file is kept.
                return false;
            } catch (PgpException e) {
                // The using blocks have already closed the output file when this runs, so the file
                // is not held open during deletion.
                File.Delete(outputFileName);
                throw PgpUtilities2.WrapException(e);
            }
        }

        /// <summary>
        /// Takes the encrypted data and both keys as strings, turns each into a byte stream with
        /// PgpUtilities2.StringToAsciiByteArray, and converts the plaintext back with
        /// AsciiByteArrayToString.
        /// </summary>
        public bool DecryptAndVerifyString(string inputString, string privateKey, string privateKeyPassword,
            string publicKey, out string outputString) {
            // The 1048576 given to the output MemoryStream is only its starting capacity of 1 MiB;
            // the stream grows for larger plaintext.
            using (var inputStream = new MemoryStream(PgpUtilities2.StringToAsciiByteArray(inputString)))
            using (var outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = new MemoryStream(PgpUtilities2.StringToAsciiByteArray(privateKey)))
            using (Stream publicKeyStream = new MemoryStream(PgpUtilities2.StringToAsciiByteArray(publicKey))) {
                outputString = string.Empty;
                var result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream,
                    outputStream);
                // Read only after the call returns, so if decryption throws, outputString keeps
                // the empty value set above.
                outputString = PgpUtilities2.AsciiByteArrayToString(outputStream.ToArray());
                return result;
            }
        }

        /// <summary>
        /// Null key files are rejected before any stream is opened; the key files are opened for
        /// reading and disposed together with the in-memory streams.
        /// </summary>
        public bool DecryptAndVerifyString(string inputString, FileInfo privateKeyFile, string privateKeyPassword,
            FileInfo publicKeyFile, out string outputString) {
            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");

            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            outputString = string.Empty;

            // The input string is converted to bytes with the same helper as the other string
            // overloads, so the same text gives the same bytes here.
            using (var inputStream = new MemoryStream(PgpUtilities2.StringToAsciiByteArray(inputString)))
            using (var outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            using (Stream publicKeyStream = publicKeyFile.OpenRead()) {
                var result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream,
                    outputStream);
                outputString = PgpUtilities2.AsciiByteArrayToString(outputStream.ToArray());
                return result;
            }
        }

        /// <summary>
        /// Caller-supplied key streams are only checked for null and passed on; this method does
        /// not dispose them, leaving them to the caller.
        /// </summary>
        public bool DecryptAndVerifyString(string inputString, Stream privateKeyStream, string privateKeyPassword,
            Stream publicKeyStream, out string outputString) {
            if (privateKeyStream == null)
                throw new ArgumentNullException("privateKeyStream");

            if (publicKeyStream == null)
                throw new ArgumentNullException("publicKeyStream");

            outputString = string.Empty;

            // Only the input and output MemoryStreams created here are disposed by these using
            // statements.
            using (var inputStream = new MemoryStream(PgpUtilities2.StringToAsciiByteArray(inputString)))
            using (var outputStream = new MemoryStream(1048576)) {
                var result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream,
                    outputStream);
                outputString = PgpUtilities2.AsciiByteArrayToString(outputStream.ToArray());
                return result;
            }
        }

        /// <summary>
        /// Both the decryption key and the verification key come from keyStore, which is passed on
        /// without a null check.
        /// </summary>
        public bool DecryptAndVerifyString(string inputString, KeyStore keyStore,
            string privateKeyPassword, out string outputString) {
            outputString = string.Empty;
            // Unlike the stream and file overloads, no key streams are involved, so only input and
            // output are wrapped.
            using (var inputStream = new MemoryStream(PgpUtilities2.StringToAsciiByteArray(inputString)))
            using (var outputStream = new MemoryStream(1048576)) {
                var result = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
                outputString = PgpUtilities2.AsciiByteArrayToString(outputStream.ToArray());
                return result;
            }
        }

        /// <summary>
        /// Creates the output file before opening the input, so a missing input file still ends in
        /// the catch below. Any exception deletes the output path and is rethrown unchanged, with
        /// no wrapping at this level.
        /// </summary>
        public bool DecryptAndVerifyFile(string encryptedFileName, KeyStore keyStore, string privateKeyPassword,
            string outputFileName) {
            try {
                // Both streams are disposed when the return leaves the using block, before the
                // catch can run File.Delete.
                using (Stream output = File.Create(outputFileName))
                using (Stream inputStream = File.OpenRead(encryptedFileName))
                    return DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, output);
            } catch (Exception) {
                File.Delete(outputFileName);
                throw;
            }
        }

        /// <summary>
        /// Same flow as the public-key-file overload above, but keyStore is handed to the helpers
        /// and the public key stream argument is null.
        /// </summary>
        public bool DecryptAndVerifyFilePBE(string encryptedFileName, KeyStore keyStore, string decryptionPassword,
            string outputFileName) {
            try {
                using (var fis = File.OpenRead(encryptedFileName))
                using (var bis = PgpUtilities.GetDecoderStream(fis)) {
                    var pgpFact = new PgpObjectFactory(bis);
                    object o = null;
                    try {
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data " +
                            "or decoding of input stream failed", e);
                    }
                    if (o is PgpMarker) {
                        o = pgpFact.NextPgpObject();
                    }
                    var isDataIntegrityChecked = false;
                    using (var output = File.Create(outputFileName)) {
                        if (o is PgpEncryptedDataList) {
                            var encryptedDataList = (PgpEncryptedDataList)o;
                            // The password and the key store are passed together, with null for
                            // the public key stream.
                            DecryptPGPEncryptedObject(encryptedDataList, true, out isDataIntegrityChecked,
                                decryptionPassword, keyStore, null, output);
                        }
                        else if (o is PgpCompressedData) {
                            var pgpCompresse = (PgpCompressedData)o;
                            // No public key stream here; keyStore is the only key source given to
                            // the helper.
                            DecryptPGPCompressedData(pgpCompresse, true, out isDataIntegrityChecked, keyStore, null, output);
                        }
                        else if (o is PgpLiteralData) {
                            var pgpLiteral = (PgpLiteralData)o;
                            // The cast to PgpOnePassSignature selects the DecryptPGPLiteralData
                            // overload with a one-pass signature parameter; the first overload
                            // uses the two-argument form instead.
                            DecryptPGPLiteralData(pgpLiteral, (PgpOnePassSignature)null, output);
                        }
                        else {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed. " +
                                                          "Detected object in input stream is: " + o);
                        }
                    }

                    if (isDataIntegrityChecked) {
                        return true;
                    } else {
                        return false;
                    }
                }
            } catch (SignatureException) {
                // As in the other overload, a signature failure returns false and keeps the output
                // file.
                return false;
            } catch (PgpException e) {
                // Only PgpException leads to deletion; other exceptions leave the output file and
                // propagate unwrapped.
                File.Delete(outputFileName);
                throw PgpUtilities2.WrapException(e);
            }
        }

        /// <summary>
        /// Argument checks run before the try, so an ArgumentNullException never triggers the
        /// deletion below. Returns the string DecryptStream produces.
        /// </summary>
        public string DecryptFile(FileInfo encryptedFile, FileInfo privateKeyFile, string privateKeyPassword,
            FileInfo outputFile) {
            if (encryptedFile == null) {
                throw new ArgumentNullException("encryptedFile");
            }

            if (privateKeyFile == null) {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (outputFile == null) {
                throw new ArgumentNullException("outputFile");
            }

            try {
                // Streams open in declaration order: if the encrypted or key file cannot be
                // opened, this call never creates the output file.
                using (Stream encryptedStream = encryptedFile.OpenRead(),
                    privateKeyStream = privateKeyFile.OpenRead(),
                    outputStream = outputFile.Create()) {
                    return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                }
            } catch (Exception) {
                // The FileInfo's Create stream is already closed when the catch runs, so its path
                // can be deleted.
                File.Delete(outputFile.FullName);
                throw;
            }
        }

        /// <summary>
        /// Decrypts a password-encrypted file to outputFileName with false passed to the helpers,
        /// and returns the helper's string. Unlike the verifying PBE methods, every exception
        /// deletes the output file; PgpException is wrapped and others are rethrown unchanged.
        /// </summary>
        public string DecryptFilePBE(string encryptedFileName, string password, string outputFileName) {
            String pgpPassData = String.Empty;
            try {
                using (var fis = File.OpenRead(encryptedFileName))
                using (var bis = PgpUtilities.GetDecoderStream(fis)) {
                    // Packets are read with PgpObjectReader here, through the same NextPgpObject
                    // calls used with the factory elsewhere.
                    var pgpFact = new PgpObjectReader(bis);
                    object o = null;
                    try {
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data " +
                            "or decoding of input stream failed", e);
                    }
                    if (o is PgpMarker) {
                        o = pgpFact.NextPgpObject();
                    }
                    var isDataIntegrityChecked = false;
                    using (var output = File.Create(outputFileName)) {
                        if (o is PgpEncryptedDataList) {
                            var encryptedDataList = (PgpEncryptedDataList)o;
                            // Password in the fourth argument, with null for both the key store
                            // and the public key stream.
                            pgpPassData = DecryptPGPEncryptedObject(encryptedDataList, false, out isDataIntegrityChecked, password, null, null, output);
                        }
                        else if (o is PgpCompressedData) {
                            var pgpCompresse = (PgpCompressedData)o;
                            // Compressed input passes null for both key arguments, so no password
                            // reaches this helper.
                            pgpPassData = DecryptPGPCompressedData(pgpCompresse, false, out isDataIntegrityChecked, null, null, output);
                        }
                        else if (o is PgpLiteralData) {
                            var pgpLiteral = (PgpLiteralData)o;
                            pgpPassData = DecryptPGPLiteralData(pgpLiteral, output);
                        }
                        else {
                            // A null packet, from an empty stream or one holding only a marker,
                            // gets the shorter message without the detected-object suffix.
                            if (o == null) {
                                throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                              "or decoding of input stream failed");
                            }
                            else {
                                throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                              "or decoding of input stream failed. " +
                                                              "Detected object in input stream is: " + o);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // Runs after the output file has been closed by its using block, so it can be
                // deleted.
                File.Delete(outputFileName);
                if (e is PgpException) {
                    throw PgpUtilities2.WrapException((PgpException)e);
                }
                else {
                    throw;
                }
            }
            // Reached only when decryption finished without throwing.
            return pgpPassData;
        }

        /// <summary>
        /// Opens the key file and delegates; this using closes the key stream once the inner call
        /// returns or throws.
        /// </summary>
        public string DecryptFile(string encryptedFileName, string privateKeyFileName, string privateKeyPassword,
            string outputFileName) {
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                return DecryptFile(encryptedFileName, privateKeyStream, privateKeyPassword, outputFileName);
        }

        /// <summary>
        /// Deletes outputFileName on any exception and rethrows it unchanged; privateKeyStream is
        /// not disposed here and stays with the caller.
        /// </summary>
        public string DecryptFile(string encryptedFileName, Stream privateKeyStream, string privateKeyPassword,
            string outputFileName) {
            try {
                using (Stream encryptedStream = File.OpenRead(encryptedFileName),
                    outputStream = File.Create(outputFileName)) {
                    return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                }
            } catch (Exception) {
                File.Delete(outputFileName);
                throw;
            }
        }

        /// <summary>
        /// Wraps both byte arrays in MemoryStreams and returns DecryptStream's string; a null array
        /// fails in the MemoryStream constructor before decryption starts.
        /// </summary>
        public string DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, string privateKeyPassword,
            out byte[] outputBytes) {
            using (Stream encryptedStream = new MemoryStream(encryptedBytes),
                outputStream = new MemoryStream(1048576),
                privateKeyStream = new MemoryStream(privateKeyBytes)) {
                var result = DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                // The cast is needed because outputStream is declared as Stream in the shared
                // using statement; ToArray copies only the bytes written, not the 1048576-byte
                // capacity.
                outputBytes = ((MemoryStream)outputStream).ToArray();
                return result;
            }
        }

        /// <summary>
        /// Decrypts with a private key read from privateKeyStream and returns the helper's string,
        /// or empty for clear-signed input. It accepts more top-level packet types than the PBE
        /// path: one-pass-signed and signature lists go to their helpers together with pgpFact, the
        /// reader positioned after that packet.
        /// </summary>
        public string DecryptStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword,
            Stream outputStream) {
            string pgpPassData = string.Empty;
            try {
                using (var decodedStream = PgpUtilities.GetDecoderStream(encryptedStream)) {
                    //if the data is clear signed, we ignore the encryption part
                    //because of this we cannot verify the signer
                    if (decodedStream is ArmoredInputStream) {
                        // IsClearText exists only on ArmoredInputStream, so binary input skips
                        // this check and goes straight to packet parsing.
                        var armoredInput = (ArmoredInputStream)decodedStream;

                        if (armoredInput.IsClearText()) {
                            var clearTextProcessor = new ClearSignedVerifier();
                            clearTextProcessor.ExtractClearTextSignedMessage(armoredInput, outputStream);
                            // The clear-signed branch returns empty and never creates the packet
                            // factory.
                            return string.Empty;
                        }
                    }

                    var pgpFact = new PgpObjectFactory(decodedStream);
                    object o = null;
                    try {
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data or decoding of input stream failed", e);
                    }

                    if (o is PgpMarker) {
                        o = pgpFact.NextPgpObject();
                        // Logged only in this overload; the KeyStore overload skips the marker
                        // without logging.
                        RaiseLog("Found marker");
                    }


                    bool isDataIntegrityChecked = false;

                    if (o is PgpEncryptedDataList) {
                        var encryptedDataList = (PgpEncryptedDataList)o;
                        // privateKeyStream and privateKeyPassword sit in the fifth and sixth
                        // positions, with null for the key store before them and null after.
                        pgpPassData = DecryptPGPEncryptedObject(encryptedDataList, false, out isDataIntegrityChecked,
                            null, privateKeyStream, privateKeyPassword, null, outputStream);
                    }

                    else if (o is PgpCompressedData) {
                        var pgpCompresse = (PgpCompressedData)o;
                        // Compressed top-level data has no encryption layer, so both key arguments
                        // are null.
                        pgpPassData = DecryptPGPCompressedData(pgpCompresse, false, out isDataIntegrityChecked, null, null,
                            outputStream);
                    }
                    else if (o is PgpOnePassSignatureList) {
                        var p1 = (PgpOnePassSignatureList)o;
                        // Signed but unencrypted input is handed on with the factory so the helper
                        // can read the packets that follow.
                        pgpPassData = DecryptPGPOnePassSignatureList(p1, pgpFact, null, null, outputStream);
                    }
                    else if (o is PgpSignatureList) {
                        var sig = (PgpSignatureList)o;
                        pgpPassData = DecryptPGPSignatureList(sig, pgpFact, null, null, outputStream);
                    }
                    else if (o is PgpLiteralData) {
                        var ld = (PgpLiteralData)o;
                        pgpPassData = DecryptPGPLiteralData(ld, outputStream);
                    }
                    else {
                        // Null means no packet was found after the optional marker, so the shorter
                        // message is used.
                        if (o == null) {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed");
                        }
                        else {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed. " +
                                                          "Detected object in input stream is: " + o);
                        }
                    }
                }
            } catch (PgpException e) {
                // Only PgpException is wrapped; other exceptions pass through unchanged, and
                // outputStream is left as the helpers left it.
                throw PgpUtilities2.WrapException(e);
            }

            return pgpPassData;
        }

        /// <summary>
        /// KeyStore version of DecryptStream with identical branching; keyStore is passed in the
        /// fourth position and null for the key stream.
        /// </summary>
        public string DecryptStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword,
            Stream outputStream) {
            string pgpPassData = string.Empty;
            try {
                using (var decodedStream = PgpUtilities.GetDecoderStream(encryptedStream)) {
                    //if the data is clear signed, we ignore the encryption part
                    //because of this we cannot verify the signer
                    if (decodedStream is ArmoredInputStream) {
                        var armoredInput = (ArmoredInputStream)decodedStream;

                        // Clear-signed armored text is extracted here and an empty string is
                        // returned, as in the stream-key overload.
                        if (armoredInput.IsClearText()) {
                            var clearTextProcessor = new ClearSignedVerifier();
                            clearTextProcessor.ExtractClearTextSignedMessage(armoredInput, outputStream);
                            return string.Empty;
                        }
                    }

                    var pgpFact = new PgpObjectFactory(decodedStream);
                    PgpObject o = null;
                    try {
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data or decoding of input stream failed", e);
                    }

                    if (o is PgpMarker) {
                        // The marker is skipped without logging, unlike the stream-key overload.
                        o = pgpFact.NextPgpObject();
                    }


                    bool isDataIntegrityChecked = false;

                    if (o is PgpEncryptedDataList) {
                        var encryptedDataList = (PgpEncryptedDataList)o;
                        // Same argument layout as the stream-key overload, but keyStore fills the
                        // fourth slot and the key stream slot is null.
                        pgpPassData = DecryptPGPEncryptedObject(encryptedDataList, false, out isDataIntegrityChecked,
                            keyStore, null, privateKeyPassword, null, outputStream);
                    }
                    else if (o is PgpCompressedData) {
                        var pgpCompresse = (PgpCompressedData)o;
                        pgpPassData = DecryptPGPCompressedData(pgpCompresse, false, out isDataIntegrityChecked, null, null,
                            outputStream);
                    }
                    else if (o is PgpOnePassSignatureList) {
                        var p1 = (PgpOnePassSignatureList)o;
                        pgpPassData = DecryptPGPOnePassSignatureList(p1, pgpFact, null, null, outputStream);
                    }
                    else if (o is PgpSignatureList) {
                        var sig = (PgpSignatureList)o;
                        pgpPassData = DecryptPGPSignatureList(sig, pgpFact, null, null, outputStream);
                    }
                    else if (o is PgpLiteralData) {
                        var ld = (PgpLiteralData)o;
                        pgpPassData = DecryptPGPLiteralData(ld, outputStream);
                    }
                    else {
                        if (o == null) {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed");
                        }
                        else {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed. " +
                                                          "Detected object in input stream is: " + o);
                        }
                    }
                }
            } catch (PgpException e) {
                throw PgpUtilities2.WrapException(e);
            }

            return pgpPassData;
        }

        /// <summary>
        /// Alias that forwards all arguments to DecryptStreamInFolder.
        /// </summary>
        public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword,
            string outputFolderName) {
            return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
        }

        /// <summary>
        /// Writes decrypted content into outputFolderName and returns the file names the helpers
        /// report. The folder overloads of the helpers take no integrity out parameter, and every
        /// branch that does not throw replaces the starting empty array.
        /// </summary>
        public string[] DecryptStreamInFolder(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword,
            string outputFolderName) {
            var files = new string[0];
            try {
                using (var decodedStream = PgpUtilities.GetDecoderStream(encryptedPGPStream)) {
                    var pgpFact = new PgpObjectFactory(decodedStream);
                    object o = null;
                    try {
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data " +
                            "or decoding of input stream failed", e);
                    }

                    if (o is PgpMarker) {
                        o = pgpFact.NextPgpObject();
                    }

                    if (o is PgpEncryptedDataList) {
                        var encryptedDataList = (PgpEncryptedDataList)o;
                        // The folder overload takes outputFolderName in place of an output stream;
                        // keyStore and the password are passed as in DecryptStream.
                        files = DecryptPGPEncryptedObject(encryptedDataList, false, keyStore, null, privateKeyPassword,
                            null, outputFolderName);
                    }
                    else if (o is PgpCompressedData) {
                        var pgpCompresse = (PgpCompressedData)o;
                        // Compressed input passes keyStore here, unlike the stream variants, which
                        // pass null for both keys.
                        files = DecryptPGPCompressedData(pgpCompresse, false, keyStore, null, outputFolderName);
                    }
                    else if (o is PgpOnePassSignatureList) {
                        var p1 = (PgpOnePassSignatureList)o;
                        files = DecryptPGPOnePassSignatureList(p1, pgpFact, null, null, outputFolderName);
                    }
                    else if (o is PgpSignatureList) {
                        var sig = (PgpSignatureList)o;
                        files = DecryptPGPSignatureList(sig, pgpFact, null, null, outputFolderName);
                    }
                    else if (o is PgpLiteralData) {
                        var literalData = (PgpLiteralData)o;
                        // The cast selects the one-pass-signature overload that writes into a
                        // folder and returns file names.
                        files = DecryptPGPLiteralData(literalData, (PgpOnePassSignature)null, outputFolderName);
                    }
                    else {
                        if (o == null) {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed");
                        }
                        else {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed. " +
                                                          "Detected object in input stream is: " + o);
                        }
                    }
                }
            } catch (PgpException e) {
                // Only PgpException is wrapped; NonPGPDataException and other errors propagate as
                // thrown.
                throw PgpUtilities2.WrapException(e);
            }

            return files;
        }

        /// <summary>
        /// Stream counterpart of DecryptFilePBE with the same packet handling and password. The
        /// caller owns outputStream, so nothing is deleted on failure, and only PgpException is
        /// wrapped.
        /// </summary>
        public string DecryptStreamPBE(Stream encryptedPGPStream, string decryptionPassword, Stream outputStream) {
            string pgpPassData = string.Empty;
            try {
                using (var decodedStream = PgpUtilities.GetDecoderStream(encryptedPGPStream)) {
                    // Uses PgpObjectReader like DecryptFilePBE, not the factory used by the
                    // key-based stream methods.
                    var pgpFact = new PgpObjectReader(decodedStream);
                    object o = null;
                    try {
                        o = pgpFact.NextPgpObject();
                    } catch (IOException e) {
                        throw new NonPGPDataException(
                            "Input stream does not contain PGP encrypted data " +
                            "or decoding of input stream failed", e);
                    }

                    if (o is PgpMarker) {
                        o = pgpFact.NextPgpObject();
                    }

                    // Filled by the helpers but not used in the return value, which is the
                    // helper's string.
                    var isDataIntegrityChecked = false;

                    if (o is PgpEncryptedDataList) {
                        var encryptedDataList = (PgpEncryptedDataList)o;
                        // The password goes in the fourth argument, with null for both the key
                        // store and the public key stream.
                        pgpPassData = DecryptPGPEncryptedObject(encryptedDataList, false, out isDataIntegrityChecked,
                            decryptionPassword, null, null, outputStream);
                    }
                    else if (o is PgpCompressedData) {
                        var pgpCompresse = (PgpCompressedData)o;
                        pgpPassData = DecryptPGPCompressedData(pgpCompresse, false, out isDataIntegrityChecked, null, null,
                            outputStream);
                    }
                    else if (o is PgpLiteralData) {
                        var pgpLiteral = (PgpLiteralData)o;
                        // Literal data is copied to outputStream without any key.
                        pgpPassData = DecryptPGPLiteralData(pgpLiteral, outputStream);
                    }
                    else {
                        if (o == null) {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed");
                        }
                        else {
                            throw new NonPGPDataException("Input stream does not contain PGP encrypted data " +
                                                          "or decoding of input stream failed. " +
                                                          "Detected object in input stream is: " + o);
                        }
                    }
                }
            } catch (PgpException e) {
                throw PgpUtilities2.WrapException(e);
            }

            // Still empty only if the helper returned an empty string, since every other path
            // assigns or throws.
            return pgpPassData;
        }

        /// <summary>
        /// Alias forwarding all arguments to DecryptStreamPBEInFolder.
        /// </summary>
        public string[] DecryptPBETo(Stream encryptedPGPStream, string decryptionPassword, string outputFolderName) {
            return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderName);
        }
    }
}
