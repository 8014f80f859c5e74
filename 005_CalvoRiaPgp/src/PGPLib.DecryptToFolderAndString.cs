/*
 * Decrypts OpenPGP data from streams, files or strings with either a private key (from a KeyStore
 * or a key stream) or a password, and writes the plaintext to a folder, a stream, a file or a
 * returned string; it also holds the password-based file encryption entry points. The six methods
 * that parse packets here follow one pattern: wrap the input, read the first OpenPGP object, skip
 * one leading marker packet, then dispatch on the object's type to helpers defined elsewhere in
 * the partial class. The other overloads mainly validate arguments, log, open or create streams
 * and forward to those methods, so a behaviour change usually belongs in the parsing methods.
 * PgpException from parsing or the helpers is passed through PgpHelper.ProduceCorrectException and
 * the result is thrown. A missing or unrecognised first packet raises NonPGPDataException.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace CalvoRia.Pgp
{
    public partial class PGPLib {
        #region "Streaming"
        /// <summary>
        /// Decrypts PGP data from <code>encryptedStream</code> with a private key
        /// from <code>keyStore</code> and outputs all the result to the
        /// <code>outputFolderLocation</code>. All the filenames of the decrypted files
        /// are returned as a string array.
        /// </summary>
        /// <param name="encryptedStream">Stream with the encrypted PGP data</param>
        /// <param name="keyStore">KeyStore containing the private key</param>
        /// <param name="privateKeyPassword">Password for the private key</param>
        /// <param name="outputFolderLocation">Location to output
        /// the decrypted files</param>
        /// <returns>Array with the Output file Paths</returns>
        public string[] DecryptStreamInFolder(Stream encryptedStream, KeyStore keyStore,
                string privateKeyPassword, string outputFolderLocation){
            ThrowIfNull(encryptedStream, "encryptedStream");
            ThrowIfNull(keyStore, "keyStore");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");

            // Every branch of the dispatch below either overwrites this array or throws, so the
            // empty array only satisfies definite assignment.
            string[] outputFiles = new string[0];
            
            try {
                // The stream returned by ProduceStreamOutOfCloneable is what the packet factory
                // reads, and the using disposes it once dispatch finishes or throws.
                using (Stream inputECStream = PgpHelper.ProduceStreamOutOfCloneable(encryptedStream))
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(inputECStream);
                    object o = null;
                    try
                    {
                    	// Only this first read is guarded. An IOException here means the input
                    	// does not begin with a parseable packet, so it is reported as
                    	// NonPGPDataException with the IOException kept as the inner cause.
                    	o = pgpF.NextPgpObject();
                    }
                    catch (IOException ioe)
                    {
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet", ioe);
                    }
                    // the first object might be a PGP markerpacket.
                    if (o is PgpMarker) {
                        RaiseLogEvent("Found PGP Marker");
                        // Only one marker is skipped. Whatever follows it, including null at the
                        // end of the stream, goes through the type dispatch below.
                        o = pgpF.NextPgpObject();
                    }

                    // The outermost packet decides the route. Only an encrypted list needs the
                    // key; compressed data also receives keyStore, while the signature and literal
                    // helpers receive no key source at all.
                    if (o is PgpEncryptedDataList) {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList) o;

                        // keyStore fills the key-store slot and the key-stream slot is null, the
                        // mirror image of the Stream-key overload further down.
                        outputFiles = DecryptFilesWithPrivateKey(encList, false,
                            keyStore, null, privateKeyPassword, null, outputFolderLocation);
                    } else if (o is PgpCompressedData) {
                        PgpCompressedData cData = (PgpCompressedData) o;

                        outputFiles = DecompressAndExtract(cData, false,
                            keyStore, null, outputFolderLocation);
                    } else if (o is PgpOnePassSignatureList) {
                        PgpOnePassSignatureList l = (PgpOnePassSignatureList) o;

                        // One-pass signed data: the factory is handed over because the literal
                        // data and the trailing signatures follow the signature list in the same
                        // packet stream. A fresh DecryptionOptions is used for each call.
                        outputFiles = VerifyOnePassSignaturesToFiles(l, pgpF, null, null, outputFolderLocation, new DecryptionOptions());
                    } else if (o is PgpSignatureList) {
                        PgpSignatureList l = (PgpSignatureList) o;

                        // For a plain signature list the signatures come before the data, so the
                        // helper needs the factory to read the packets that follow.
                        outputFiles = VerifySignaturesToFiles(l, pgpF, null, null, outputFolderLocation, new DecryptionOptions());
                    } else if (o is PgpLiteralData) {
                        PgpLiteralData l = (PgpLiteralData) o;

                        // Bare literal data is neither encrypted nor signed at this layer and is
                        // written straight into the output folder.
                        outputFiles = ExtractLiteralFile(l, null, outputFolderLocation);
                    } else {
                        // A null object means the factory found no packet, for example on empty
                        // input or input that holds only a marker. Any other type is rejected, and
                        // its ToString text is put into the message.
                        if (o == null) {
                            throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet");
                        }
                        
                        // unknown packet type
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown PGP packet: " + o);
                    }
                }
            } catch (PgpException e) {
                // Library PgpExceptions raised while parsing or inside the helpers are mapped by
                // ProduceCorrectException, and the exception it returns is what propagates.
                throw PgpHelper.ProduceCorrectException(e);
            }

            return outputFiles;
        }

        /// <summary>
        /// Decrypts <code>encryptedStream</code> to the <code>outputStream</code> with the usage
        /// of the <code>password</code>
        /// </summary>
        /// <param name="encryptedStream">Stream containing the encrypted PGP data</param>
        /// <param name="password">Password to use for decryption</param>
        /// <param name="outputStream">Stream in which to put the deccrypted data</param>
        public string DecryptStreamPBE(Stream encryptedStream, string password, Stream outputStream){
            // Unlike the folder variants, this method reads with PacketReader.ReadNextObject
            // instead of PgpObjectFactory. Each branch's helper returns a string that becomes the
            // return value, while the decrypted bytes themselves go to outputStream.
            ThrowIfNull(encryptedStream, "encryptedStream");
            ThrowIfNull(password, "password");
            ThrowIfNull(outputStream, "outputStream");
            
            object o;
            // Every branch below assigns this or throws, so the empty string only satisfies
            // definite assignment.
            string result = string.Empty;
            try
            {
                using (Stream inputECStream = PgpHelper.ProduceStreamOutOfCloneable(encryptedStream))
                {
                    PacketReader pgpF = new PacketReader(inputECStream);
                    o = null;
                    
                    try
                    {
                        o = pgpF.ReadNextObject();
                    }
                    catch (IOException ioe)
                    {
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet", ioe);
                    }
                    
                    // the first object might be a PGP marker packet.
                    if (o is PgpMarker)
                    {
                        // One marker is skipped silently here; the folder variants log it.
                        o = pgpF.ReadNextObject();
                    }

                    // A single DecryptionOptions instance is shared by whichever branch runs, and
                    // this method does not inspect it afterwards.
                    DecryptionOptions v = new DecryptionOptions();
                    if (o is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)o;

                        // Only this branch receives the password. The compressed, signature and
                        // literal branches pass null in their key slots.
                        result = DecryptToText(encList, false,
                            v, password, null, null,
                            outputStream);
                    }
                    else if (o is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)o;

                        result =
                            DecompressAndProcess(cData, false,
                                v, null, null,
                                outputStream);
                    }
                    else if (o is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList l = (PgpOnePassSignatureList)o;

                        // The reader is handed on so the helper can keep reading the literal data
                        // and trailing signatures that follow the one-pass list.
                        result =
                            VerifyOnePassSignatures(l, pgpF, null, null,
                                outputStream, v);
                    }
                    else if (o is PgpSignatureList)
                    {
                        PgpSignatureList l = (PgpSignatureList)o;

                        result =
                            VerifySignatures(l, pgpF, null, null,
                                outputStream, v);
                    }
                    else if (o is PgpLiteralData)
                    {
                        PgpLiteralData l = (PgpLiteralData)o;

                        // Literal data at the top level is copied to outputStream without any key,
                        // and the helper's string becomes the result.
                        result = WriteLiteralData(l, outputStream);
                    }
                    else
                    {
                        if (o == null)
                        {
                            throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet");
                        }
                        
                        // unknown packet type
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown PGP packet: " + o);
                    }
                }
            }
            catch (PgpException e)
            {
                // A wrong password is recognised by message text: any PgpException whose
                // lower-cased message contains "wrong check" becomes WrongPasswordException, with
                // the original as its inner exception. Every other PgpException goes through
                // ProduceCorrectException.
                if (e.Message.ToLower().IndexOf("wrong check") != -1){
                    throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("Wrong password.", e);
                }
                throw PgpHelper.ProduceCorrectException(e);
            }
            
            return result;
        }
        #endregion

        #region "Decrypt using password"

        /// <summary>
        /// Forwards all arguments unchanged to DecryptStreamPBEInFolder.
        /// </summary>
        public string[] DecryptPBETo(Stream encryptedPGPStream, string decryptionPassword, string outputFolderLocation) {
            return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderLocation);
        }

        /// <summary>
        /// Decrypts <code>decryptionPassword</code> encrypted PGP data from
        /// <code>encryptedStream</code> and outputs all the result to the
        /// <code>outputFolderLocation</code>. All the filenames of the decrypted files
        /// are returned as a string array.
        /// </summary>
        /// <param name="encryptedStream">Stream with the encrypted PGP data</param>
        /// <param name="decryptionPassword">Password to use for decryption</param>
        /// <param name="outputFolderLocation">Location to output
        /// the decrypted files</param>
        /// <returns>Array with the Output file Paths</returns>
        public string[] DecryptStreamPBEInFolder(Stream encryptedStream,
                string decryptionPassword, string outputFolderLocation){
            ThrowIfNull(encryptedStream, "encryptedStream");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");
            
            string[] outputFiles = new string[0];
            try {
                using (Stream inputECStream = 
                    PgpHelper.ProduceStreamOutOfCloneable(encryptedStream)) 
                {
                    // This uses the same reader as DecryptStreamPBE and the same dispatch, but it
                    // writes files into outputFolderLocation and returns their paths instead of
                    // writing to a stream.
                    PacketReader pgpF = new PacketReader(inputECStream);
                    object o = null;
                    
                    try
                    {
                    	o = pgpF.ReadNextObject();
                    }
                    catch (IOException ioe)
                    {
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet", ioe);
                    }
                    
                    // the first object might be a PGP marker packet.
                    if (o is PgpMarker) {
                        RaiseLogEvent("Found PGP Marker");
                        // Skips one marker after logging it; a second marker would reach the
                        // dispatch and be rejected as unknown.
                        o = pgpF.ReadNextObject();
                    }

                    if (o is PgpEncryptedDataList) {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList) o;

                        // Only the encrypted branch uses decryptionPassword. DecompressAndExtract
                        // gets nulls for both of its key arguments.
                        outputFiles = DecryptFilesWithPassphrase(encList, false, 
                            decryptionPassword, null, null, outputFolderLocation);
                    } else if (o is PgpCompressedData) {
                        PgpCompressedData cData = (PgpCompressedData) o;

                        outputFiles = DecompressAndExtract(cData, false, 
                            null, null, outputFolderLocation);
                    } else if (o is PgpOnePassSignatureList) {
                        PgpOnePassSignatureList l = (PgpOnePassSignatureList) o;

                        // The reader is passed so the helper can read the data and signatures
                        // after the one-pass list; the output goes to files in the folder.
                        outputFiles = VerifyOnePassSignaturesToFiles(l, pgpF, null, null, outputFolderLocation, new DecryptionOptions());
                    } else if (o is PgpSignatureList) {
                        PgpSignatureList l = (PgpSignatureList) o;

                        outputFiles = VerifySignaturesToFiles(l, pgpF, null, null, outputFolderLocation, new DecryptionOptions());
                    } else if (o is PgpLiteralData) {
                        PgpLiteralData l = (PgpLiteralData) o;

                        outputFiles = ExtractLiteralFile(l, null, outputFolderLocation);
                    } else {
                        // Null means no packet could be read after the optional marker; any other
                        // object type is unknown to this dispatch.
                        if (o == null) {
                            throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet");
                        }
                        // unknown packet type
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown PGP packet: " + o);
                    }
                }
            } catch (PgpException e) {
                // The whole exception, including its stack trace, is written to the log before it
                // is translated.
                RaiseLogEvent("PGP Exception:" + e);
                throw PgpHelper.ProduceCorrectException(e);
            }
            
            return outputFiles;
        }
        
        /// <summary>
        /// Decrypts <code>decryptionPassword</code> encrypted PGP data from
        /// <code>encryptedFile</code> and outputs all the result to the
        /// <code>outputFolderLocation</code>. All the filenames of the decrypted files
        /// are returned as a string array.
        /// </summary>
        /// <param name="encryptedFile">Path To File with the encrypted PGP data</param>
        /// <param name="decryptionPassword">Password to use for decryption</param>
        /// <param name="outputFolderLocation">Location to output
        /// the decrypted files</param>
        /// <returns>Array with the Output file Paths</returns>
        public string[] DecryptFilePBEInFolder(string encryptedFile,
                string decryptionPassword,
                string outputFolderLocation){
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");
            // Logs the input and output locations before any file is opened.
            RaiseLogEventFormatted("encryptedFile", encryptedFile);
            RaiseLogEventFormatted("outputFolderLocation", outputFolderLocation);
            // The file stream is disposed when DecryptStreamPBEInFolder returns or throws, after
            // the output files have been written.
            using (Stream inputECStream = PgpHelper.OpenInputStream(encryptedFile, "encryptedFile")) {
                return DecryptStreamPBEInFolder(inputECStream, decryptionPassword, outputFolderLocation);
            }
        }
        #endregion

        #region "Decrypt with key"

        /// <summary>
        /// Forwards all arguments unchanged to the overload that reads the private key from a
        /// stream.
        /// </summary>
        public string[] DecryptTo(Stream encryptedPGPStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderLocation) {
            return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderLocation);
        }

        /// <summary>
        /// Decrypts <code>privateKeyFile</code> encrypted PGP data from
        /// <code>encryptedStream</code> and outputs all the result to the
        /// <code>outputFolderLocation</code>. All the filenames of the decrypted files
        /// are returned as a string array.
        /// </summary>
        /// <param name="encryptedStream">Stream with the encrypted PGP data</param>
        /// <param name="privateKeyStream">Stream with the private key</param>
        /// <param name="outputFolderLocation">Location to output
        /// the decrypted files</param>
        /// <returns>Array with the Output file Paths</returns>
        public string[] DecryptStreamInFolder(Stream encryptedStream, Stream privateKeyStream,
                string privateKeyPassword, string outputFolderLocation){
            // Counterpart of the KeyStore overload: here the private key comes from
            // privateKeyStream, which must be non-null.
            ThrowIfNull(encryptedStream, "encryptedStream");
            ThrowIfNull(privateKeyStream, "privateKeyStream");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");

            string[] outputFiles = new string[0];
            try {
                using (Stream inputECStream = 
                    PgpHelper.ProduceStreamOutOfCloneable(encryptedStream)) 
                {
                    // The reader is PgpObjectFactory, as in the KeyStore overload, rather than the
                    // PacketReader used by the password methods.
                    PgpObjectFactory pgpF = new PgpObjectFactory(inputECStream);
                    object o = null;

                    try {
                        o = pgpF.NextPgpObject();
                    } catch (IOException ioe) {
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet", ioe);
                    }
                    // the first object might be a PGP markerpacket.
                    if (o is PgpMarker) {
                        RaiseLogEvent("Found PGP Marker");
                        // Only one marker is skipped after it is logged.
                        o = pgpF.NextPgpObject();
                    }
                    
                    if (o is PgpEncryptedDataList) {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList) o;

                        // keyStore is null and privateKeyStream fills the key-stream slot, the
                        // reverse of the KeyStore overload's arguments.
                        outputFiles = DecryptFilesWithPrivateKey(encList, false, null,
                            privateKeyStream, privateKeyPassword, null, outputFolderLocation);
                    } else if (o is PgpCompressedData) {
                        PgpCompressedData cData = (PgpCompressedData) o;

                        // DecompressAndExtract gets no key source here, while the KeyStore
                        // overload passes its keyStore in the same position.
                        outputFiles = DecompressAndExtract(cData, false, null, null, outputFolderLocation);
                    } else if (o is PgpOnePassSignatureList) {
                        PgpOnePassSignatureList l = (PgpOnePassSignatureList) o;

                        // The factory is passed so the helper can read the literal data and
                        // signatures that follow the one-pass list.
                        outputFiles = VerifyOnePassSignaturesToFiles(l, pgpF, null, null, outputFolderLocation, new DecryptionOptions());
                    } else if (o is PgpSignatureList) {
                        PgpSignatureList l = (PgpSignatureList) o;

                        outputFiles = VerifySignaturesToFiles(l, pgpF, null, null, outputFolderLocation, new DecryptionOptions());
                    } else if (o is PgpLiteralData) {
                        PgpLiteralData l = (PgpLiteralData) o;

                        outputFiles = ExtractLiteralFile(l, null, outputFolderLocation);
                    } else {
                        // Null means nothing readable followed the optional marker.
                        if (o == null) {
                            throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet");
                        }
                        // unknown packet type
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown PGP packet: " + o);
                    }
                }
            } catch (PgpException e) {
                // The full exception text is logged before ProduceCorrectException maps it.
                RaiseLogEvent("PGP Exception:" + e);
                throw PgpHelper.ProduceCorrectException(e);
            }

            return outputFiles;
        }

        /// <summary>
        /// Both files are opened before decryption starts and are closed in reverse order once the
        /// stream overload returns or throws. The body is the same as DecryptFileInFolder with the
        /// same parameter types.
        /// </summary>
        public string[] DecryptTo(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFolderLocation) {
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(privateKeyFile, "privateKeyFile");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");
            
            RaiseLogEventFormatted("encryptedFile", encryptedFile);
            RaiseLogEventFormatted("outputFolderLocation", outputFolderLocation);
            using (Stream inputECStream = PgpHelper.OpenInputStream(encryptedFile, "encryptedFile"))
            using (Stream inputKReader = PgpHelper.OpenInputStream(privateKeyFile, "privateKeyFile")) {
                   // The result is the array of output paths produced by the stream overload.
                   return DecryptStreamInFolder(inputECStream, inputKReader, privateKeyPassword, outputFolderLocation);
            }
        }

        /// <summary>
        /// Only the encrypted file is opened here; the key comes from keyStore, so no key file is
        /// involved.
        /// </summary>
        public string[] DecryptTo(string encryptedFile, KeyStore keyStore, string privateKeyPassword, string outputFolderLocation)
        {
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(keyStore, "keyStore");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");

            RaiseLogEventFormatted("encryptedFile", encryptedFile);
            RaiseLogEventFormatted("outputFolderLocation", outputFolderLocation);
            using (Stream inputECStream = PgpHelper.OpenInputStream(encryptedFile, "encryptedFile"))
            {
                // Forwards to the KeyStore stream overload, and the file stream is disposed after
                // it returns or throws.
                return DecryptStreamInFolder(inputECStream, keyStore, privateKeyPassword, outputFolderLocation);
            }
        }
        /// <summary>
        /// Decrypts <code>privateKeyFile</code> encrypted PGP data from
        /// <code>encryptedFile</code> and outputs all the result to the
        /// <code>outputFolderLocation</code>. All the filenames of the decrypted files
        /// are returned as a string array.
        /// </summary>
        /// <param name="encryptedFile">Path To File with the encrypted PGP data</param>
        /// <param name="privateKeyFile">Path To File with the private key</param>
        /// <param name="privateKeyPassword">Password to use for decryption</param>
        /// <param name="outputFolderLocation">Location to output
        /// the decrypted files</param>
        /// <returns>Array with the Output file Paths</returns>
        public string[] DecryptFileInFolder(string encryptedFile, string privateKeyFile,
                string privateKeyPassword, string outputFolderLocation)
        {
            // Same steps as the string-path DecryptTo: it validates, logs, opens the data and key
            // files, then delegates to the Stream-key overload.
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(privateKeyFile, "privateKeyFile");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");
            
            RaiseLogEventFormatted("encryptedFile", encryptedFile);
            RaiseLogEventFormatted("outputFolderLocation", outputFolderLocation);
            using (Stream inputECStream = PgpHelper.OpenInputStream(encryptedFile, "encryptedFile"))
            using (Stream inputKReader = PgpHelper.OpenInputStream(privateKeyFile, "privateKeyFile")) {
                   // Both streams stay open until the delegated call has finished writing every
                   // output file.
                   return DecryptStreamInFolder(inputECStream, inputKReader, privateKeyPassword, outputFolderLocation);
            }
        }

        public string[] DecryptFileInFolder(string encryptedFile, KeyStore keyStore,
            string privateKeyPassword, string outputFolderLocation)
        {
            // Same steps as the KeyStore DecryptTo overload, opening only the encrypted file.
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(keyStore, "keyStore");
            ThrowIfNull(outputFolderLocation, "outputFolderLocation");

            RaiseLogEventFormatted("encryptedFile", encryptedFile);
            RaiseLogEventFormatted("outputFolderLocation", outputFolderLocation);
            using (Stream inputECStream = PgpHelper.OpenInputStream(encryptedFile, "encryptedFile"))
            {
                return DecryptStreamInFolder(inputECStream, keyStore, privateKeyPassword, outputFolderLocation);
            }
        }

        /// <summary>
        /// Decrypts <code>privateKeyFile</code> encrypted PGP
        /// file <code>encryptedFile</code> and outputs the result to the
        /// file <code>outputFileName</code>.
        /// </summary>
        /// <param name="encryptedFile">Filename for the PGP file to decrypt</param>
        /// <param name="keyStore">KeyStore containing the private key</param>
        /// <param name="privateKeyPassword">Password to use for decryption</param>
        /// <param name="outputFileName">File to decrypt the 
        /// <code>encryptedFile</code></param>
        public string DecryptFile(string encryptedFile,
                KeyStore keyStore,
                string privateKeyPassword,
                string outputFileName){
            // outputFileName has no null check here. File.Create below would fail on null, and
            // that failure is not a PgpException.
            ThrowIfNull(encryptedFile, "encryptedFile");
            ThrowIfNull(keyStore, "keyStore");

            RaiseLogEventFormatted("encryptedFile", encryptedFile);
            RaiseLogEventFormatted("outputFileName", outputFileName);
            
            // Set from DecryptStream's return value when decryption succeeds.
            string result = null;
            
            try {
                using (Stream inputETFile = 
                    PgpHelper.OpenInputStream(encryptedFile, "encryptedFile")) {
                    
                    // File.Create creates the output file or truncates an existing one before any
                    // decryption happens, so a file already at that path loses its contents even
                    // if decryption then fails.
                    using (Stream outputFile = File.Create(outputFileName)) {
                        // The KeyStore DecryptStream overload writes the plaintext to outputFile,
                        // and its string return value becomes this method's result.
                        result = DecryptStream(inputETFile, keyStore, privateKeyPassword,
                                     outputFile);
                   }
                }
            } catch (PgpException e) {
            	// Both usings have already closed their streams by the time this catch runs, so
            	// the partly written output is no longer held open when it is deleted. Only
            	// PgpException triggers this cleanup.
            	File.Delete(outputFileName);
            	throw PgpHelper.ProduceCorrectException(e);
            }
            
            return result;
        }

        public string DecryptString(string encryptedString,
                string privateKeyAscii,
                string privateKeyPassword){
            // The stream built from privateKeyAscii is disposed once the Stream-key overload
            // returns.
            using (Stream privateKeyStream = 
                        PgpHelper.OpenInputStream(privateKeyAscii, "privateKeyAscii"))
            {
                return DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        /// Decrypts a PGP encrypted string to another string
        /// </summary>
        /// <param name="encryptedString">Encrypted data in ASCII format</param>
        /// <param name="keyStore">KeyStore containing the private key</param>
        /// <param name="privateKeyPassword">Password for the private key</param>
        /// <returns>Decrypted data in plain text</returns>
        public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            // Decryption happens fully in memory. The encrypted text becomes a stream,
            // ProduceStreamOutOfCloneable supplies the stream that is decoded, and the plaintext
            // collects in a MemoryStream whose 65536 is only its starting capacity.
            ThrowIfNull(encryptedString, "encryptedString");
            ThrowIfNull(keyStore, "keyStore");
            try
            {
                string result;
                using (Stream inMemoryEncryptedDataStream =
                    PgpHelper.OpenInputStream(encryptedString, "encryptedString"))
                using (Stream decoderStream =
                    PgpHelper.ProduceStreamOutOfCloneable(inMemoryEncryptedDataStream))
                using (MemoryStream outStream = new MemoryStream(65536))
                {
                    // Armored cleartext-signed messages are not a packet sequence, so they are
                    // handled first. When IsClearText reports one, ClearTextExtractor writes the
                    // extracted text into outStream and that text is returned without using
                    // keyStore.
                    if (decoderStream is Org.BouncyCastle.Bcpg.ArmoredInputStream)
                    {
                        Org.BouncyCastle.Bcpg.ArmoredInputStream ains = (Org.BouncyCastle.Bcpg.ArmoredInputStream)decoderStream;

                        if (ains.IsClearText())
                        {
                            ClearTextExtractor cs = new ClearTextExtractor();
                            cs.Extract(ains, outStream);
                            // GetString turns the extracted bytes into the returned text;
                            // returning here inside the usings still disposes all three streams.
                            result = PgpHelper.GetString(outStream.ToArray());
                            return result;
                        }
                    }

                    // Anything that is not cleartext goes through the packet factory. This first
                    // read has no IOException handler, so a malformed first packet propagates as
                    // thrown instead of becoming NonPGPDataException.
                    PgpObjectFactory pgpF = new PgpObjectFactory(decoderStream);
                    object o = pgpF.NextPgpObject();
                    // the first object might be a PGP marker packet.
                    if (o is PgpMarker)
                    {
                        // One marker is skipped silently.
                        o = pgpF.NextPgpObject();
                    }

                    DecryptionOptions v = new DecryptionOptions();
                    if (o is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)o;

                        // The helpers write the plaintext to outStream. Their return values are
                        // not used, because the result is read back from outStream at the end.
                        DecryptToTextWithPrivateKey(encList, false, v, keyStore, null,
                            privateKeyPassword, null, outStream);
                    }
                    else if (o is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)o;

                        // keyStore is also passed to DecompressAndProcess here, while the
                        // Stream-key overload passes null in that slot.
                        DecompressAndProcess(cData, false, v, keyStore, null, outStream);
                    }
                    else if (o is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList l = (PgpOnePassSignatureList)o;

                        // The factory is handed on so the helper can read the packets that follow
                        // the one-pass signature list.
                        VerifyOnePassSignatures(l, pgpF, null, null, outStream, v);
                    }
                    else if (o is PgpSignatureList)
                    {
                        PgpSignatureList l = (PgpSignatureList)o;

                        VerifySignatures(l, pgpF, null, null, outStream, v);
                    }
                    else if (o is PgpLiteralData)
                    {
                        PgpLiteralData l = (PgpLiteralData)o;

                        WriteLiteralData(l, outStream);
                    }
                    else
                    {
                        // Null means the factory found no packet after the optional marker.
                        if (o == null)
                        {
                            throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet");
                        }
                        // unknown packet type
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown PGP packet: " + o);
                    }

                    // Converts every byte written by the branch that ran. This point is reached
                    // only when no branch threw.
                    result = PgpHelper.GetString(outStream.ToArray());
                }
                return result;
            }
            catch (PgpException e)
            {
                throw PgpHelper.ProduceCorrectException(e);
            }
        }
        /// <summary>
        /// Decrypt Encrypted text password based encrypted string
        /// </summary>
        /// <param name="encryptedString">Encrypted string in ASCII armored format</param>
        /// <param name="password">Password to use when decrypting</param>
        /// <returns>Decrypted string</returns>
        public string DecryptStringPBE(string encryptedString, string password)
        {
            // The encrypted text is wrapped as a stream, and the plaintext collects in memory.
            using (Stream inMemoryEncryptedDataStream = PgpHelper.OpenInputStream(encryptedString, "encryptedString"))
            using (MemoryStream outStream = new MemoryStream(65536))
            {
                // DecryptStreamPBE's returned string is discarded. The result is the decrypted
                // bytes it wrote into outStream.
                DecryptStreamPBE(inMemoryEncryptedDataStream, password, outStream);
                // GetStringFromMemoryStream reads outStream after decryption has finished; both
                // streams are disposed after this value is returned.
                return PgpHelper.GetStringFromMemoryStream(outStream);
            }
        }

        public string DecryptString(string encryptedString,
                Stream privateKeyStream,
                string privateKeyPassword) {
            // This follows the same flow as the KeyStore overload, but the decoder stream comes
            // straight from BouncyCastle's PgpUtilities.GetDecoderStream. For armored input that
            // is an ArmoredInputStream, so the cleartext check below applies.
            ThrowIfNull(privateKeyStream, "privateKeyStream");
            try {
                string result;
                using (Stream inMemoryEncryptedDataStream = 
                    PgpHelper.OpenInputStream(encryptedString, "encryptedString"))
                using (Stream decoderStream =
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpUtilities.GetDecoderStream(inMemoryEncryptedDataStream))
                using (MemoryStream outStream = new MemoryStream(65536))
                {
                    if (decoderStream is Org.BouncyCastle.Bcpg.ArmoredInputStream)
                    {
                        Org.BouncyCastle.Bcpg.ArmoredInputStream ains = (Org.BouncyCastle.Bcpg.ArmoredInputStream)decoderStream;

                        if (ains.IsClearText())
                        {
                            ClearTextExtractor cs = new ClearTextExtractor();
                            // Cleartext-signed input is extracted as text and returned before the
                            // private key is used.
                            cs.Extract(ains, outStream);
                            result = PgpHelper.GetString(outStream.ToArray());
                            return result;
                        }
                    }

                    PgpObjectFactory pgpF = new PgpObjectFactory(decoderStream);
                    object o = null;
                    try
                    {
                        // Unlike the KeyStore overload, this first read is guarded, so a malformed
                        // first packet becomes NonPGPDataException.
                        o = pgpF.NextPgpObject();
                    }
                    catch (IOException ioe)
                    {
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet", ioe);
                    }
                    
                    // the first object might be a PGP marker packet.
                    if (o is PgpMarker)
                    {
                        RaiseLogEvent("Found PGP Marker");
                        // The marker is logged, and only one is skipped.
                        o = pgpF.NextPgpObject();
                    }

                    DecryptionOptions v = new DecryptionOptions();
                    if (o is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)o;

                        // The key slot order matches the KeyStore overload, but here keyStore is
                        // null and privateKeyStream supplies the key.
                        DecryptToTextWithPrivateKey(encList, false, v, null,
                            privateKeyStream, privateKeyPassword, null, outStream);
                    }
                    else if (o is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)o;

                        // DecompressAndProcess gets nulls for both key sources in this overload.
                        DecompressAndProcess(cData, false, v, null, null, outStream);

                    }
                    else if (o is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList l = (PgpOnePassSignatureList)o;

                        // The factory is passed so the helper can read the data and signatures
                        // after the one-pass list.
                        VerifyOnePassSignatures(l, pgpF, null, null, outStream, v);
                    }
                    else if (o is PgpSignatureList)
                    {
                        PgpSignatureList l = (PgpSignatureList)o;

                        VerifySignatures(l, pgpF, null, null, outStream, v);
                    }
                    else if (o is PgpLiteralData)
                    {
                        PgpLiteralData l = (PgpLiteralData)o;

                        WriteLiteralData(l, outStream);
                    }
                    else
                    {
                        // Null means nothing readable followed the optional marker.
                        if (o == null)
                        {
                            throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Invalid PGP packet");
                        }
                        // unknown packet type
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown PGP packet: " + o);
                    }

                    // The text is built from all the bytes the chosen branch wrote to outStream.
                    result = PgpHelper.GetString(outStream.ToArray());
                }
                return result;
            }
            catch (PgpException e)
            {
                // The full exception is logged before ProduceCorrectException maps it.
                RaiseLogEvent("PGP Exception:" + e);
                throw PgpHelper.ProduceCorrectException(e);
            }
        }
        
        public string DecryptString(string encryptedString,
                FileInfo privateKeyFile,
                string privateKeyPassword){
            // OpenRead opens the key file read-only, and the stream is closed once the Stream-key
            // overload has returned.
            ThrowIfNull(privateKeyFile, "privateKeyFile");
            using (Stream privateKeyStream = privateKeyFile.OpenRead()) {
                return DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
        }

        #endregion

        #region "Encrypt with PE"
        /// <summary>
        /// Forwards every argument unchanged to EncryptFilePBE; the attribute only makes compilers
        /// warn callers of this name.
        /// </summary>
        [Obsolete("Use EncryptFilePBE instead")]
        public void EncryptFile(string dataFileName, string publicKeyFileName,
                string passphrase, string outputFileName, bool asciiArmor,
                bool withIntegrityCheck){
            EncryptFilePBE(dataFileName, publicKeyFileName, passphrase,
                    outputFileName,
                    asciiArmor, withIntegrityCheck);
        }

        public void EncryptFilePBE(string dataFileName,
                string publicKeyFile,
                string passphrase,
                string outputFileName,
                bool asciiArmor,
                bool withIntegrityCheck){
             // The stream is named privateKeyStream, but it holds the contents of publicKeyFile
             // and is passed on as the public key stream.
             using (Stream privateKeyStream = 
                    PgpHelper.OpenInputStream(publicKeyFile, "publicKeyFile"))
            {
                EncryptFilePBE(dataFileName, privateKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        public void EncryptFilePBE(string dataFileName,
                KeyStore keyStore,
                long keyId,
                string passphrase,
                string outputFileName,
                bool asciiArmor,
                bool withIntegrityCheck){
            
            // keyStore is checked here; keyId itself is not checked before the lookup.
            ThrowIfNull(keyStore, "keyStore");
            
            // The stream returned by GetPublicKeyStreamByKeyId for keyId is disposed once
            // encryption finishes or fails.
            using (Stream privateKeyStream = GetPublicKeyStreamByKeyId(keyStore, keyId)) {
                EncryptFilePBE(dataFileName, privateKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        public void EncryptFilePBE(string dataFileName,
                KeyStore keyStore,
                string userId,
                string passphrase,
                string outputFileName,
                bool asciiArmor,
                bool withIntegrityCheck){
            
            ThrowIfNull(keyStore, "keyStore");
            
            // This is the same pattern as the keyId overload, but the lookup goes by userId
            // through GetPublicKeysStreamByUserId.
            using (Stream privateKeyStream =
                        this.GetPublicKeysStreamByUserId(keyStore, userId)) {
                EncryptFilePBE(dataFileName, privateKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        public void EncryptFilePBE(string dataFileName, Stream publicKeyStream,
                string passphrase, string outputFileName, bool asciiArmor,
                bool withIntegrityCheck){
            
            // All the file-path and key-store overloads above end in this method, which checks the
            // data path, the key stream and the output path.
            ThrowIfNull(dataFileName, "dataFileName");
            ThrowIfNull(publicKeyStream, "publicKeyStream");
            ThrowIfNull(outputFileName, "outputFileName");

            try {
                // The output file is created or truncated first, and the data file is opened after
                // that; both are closed before the catch below runs.
                using (Stream outputECStream = File.Create(outputFileName)) {
                    
                    using (Stream inputKeyStream = File.OpenRead(dataFileName)) {
                        // Only the file name without its directory is handed to EncryptStreamPBE;
                        // for example, data/report.txt gives report.txt.
                        FileInfo originalFile = new FileInfo(dataFileName);
                        EncryptStreamPBE(inputKeyStream, originalFile.Name, publicKeyStream,
                            passphrase, outputECStream,
                            asciiArmor, withIntegrityCheck);
                    }
                }
            } catch (PgpException e) {
                // On a PgpException the incomplete output file is removed before the mapped
                // exception is thrown; other exceptions leave it on disk.
                File.Delete(outputFileName);
                throw PgpHelper.ProduceCorrectException(e);
            }
        }
        #endregion
    }
}
