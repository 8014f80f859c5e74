using System;
using System.IO;
using System.Text;
using System.Linq;
using Windows.Storage.Streams;
using Windows.Storage;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
  public partial class PGPLib
  {
        /// <summary>
        /// Decrypts a stream with a key taken from the key store and writes the output into the
        /// given folder. It returns the status strings from whichever handler matched the first
        /// packet, or an empty array if nothing set them. Only the first packet decides the path.
        /// The handlers read everything after it.
        /// </summary>
        public string[] DecryptStreamInFolder(System.IO.Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            string[] status = new string[0];
            try
            {
                using (Stream decodedFileStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(decodedFileStream);

                    object next = null;
                    try
                    {
                        // The first read is the only one wrapped. An IOException here means the
                        // input does not parse as OpenPGP at all, so it is reported as
                        // NonPGPDataException rather than as a raw IO error.
                        next = pgpF.NextPgpObject();
                    }
                    catch (IOException iex)
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file", iex);
                    }

                    // OpenPGP allows a marker packet before the real content. It is skipped once,
                    // so the dispatch below sees the first meaningful packet. A second marker
                    // would fall through to the unknown-object branch.
                    if (next is PgpMarker)
                        next = pgpF.NextPgpObject();

                    // The branches are ordered by how the message was built: encrypted, then
                    // compressed, then signed (one-pass or plain), then bare literal data. Each
                    // handler receives the factory or packet it needs to keep reading from the
                    // current position.
                    if (next is PgpEncryptedDataList)
                    { // This is an encrypted block
                        PgpEncryptedDataList enc = (PgpEncryptedDataList)next;
                        status = this.DecryptEncryptedDataList(enc, false, keyStore, null, privateKeyPassword, null, outputFolderName);
                    }
                    else if (next is PgpCompressedData)
                    { // This is a zipped block
                        PgpCompressedData zip = (PgpCompressedData)next;
                        status = this.DecryptCompressedData(zip, false, keyStore, null, outputFolderName);
                    }
                    else if (next is PgpOnePassSignatureList)
                    { // This is a signed block
                        PgpOnePassSignatureList sig = (PgpOnePassSignatureList)next;
                        status = this.DecryptOnePassSignatureList(sig, pgpF, null, null, outputFolderName);
                    }
                    else if (next is PgpSignatureList)
                    { // This is also a signed block
                        PgpSignatureList sig = (PgpSignatureList)next;
                        status = this.DecryptSignatureList(sig, pgpF, null, null, outputFolderName);
                    }
                    else if (next is PgpLiteralData)
                    { // The stream is a literal data block
                        PgpLiteralData lit = (PgpLiteralData)next;
                        status = this.DecryptLiteralData(lit, null, outputFolderName);
                    }
                    else if (next == null)
                    { // The stream is an invalid block
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file");
                    }
                    else
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file. This is some unknown stream instance: " + next);
                    }
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }

            return status;
        }

        /// <summary>
        /// Password-only decryption to a stream. Unlike the key-based paths, signed packet lists
        /// are not dispatched here, so a message whose first packet is a signature list is reported
        /// as unknown data. The emptyFile flags from the handlers are received but not returned.
        /// </summary>
        public string DecryptStreamPBE(System.IO.Stream encryptedPGPStream, string decryptionPassword, System.IO.Stream outputStream)
        {
            string status = String.Empty;
            try
            {
                using (Stream decodedFileStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    // A PacketReader is used here instead of PgpObjectFactory. The flow is
                    // otherwise the same: one guarded first read, then a marker skip.
                    PacketReader pgpF = new PacketReader(decodedFileStream);

                    object next = null;
                    try
                    {
                        next = pgpF.NextPgpObject();
                    }
                    catch (IOException iex)
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file", iex);
                    }

                    if (next is PgpMarker)
                        next = pgpF.NextPgpObject();

                    if (next is PgpEncryptedDataList)
                    { // This is an encrypted block
                        PgpEncryptedDataList enc = (PgpEncryptedDataList)next;
                        bool emptyFile;
                        status = this.DecryptEncryptedDataList(enc, false, out emptyFile, decryptionPassword, (KeyStore)null, null, outputStream);
                    }
                    else if (next is PgpCompressedData)
                    { // This is a zipped block
                        PgpCompressedData zip = (PgpCompressedData)next;
                        bool emptyFile;
                        status = this.DecryptCompressedData(zip, false, out emptyFile, (KeyStore)null, null, outputStream);
                    }
                    else if (next is PgpLiteralData)
                    { // The stream is a literal data block
                        PgpLiteralData lit = (PgpLiteralData)next;
                        status = this.DecryptLiteralData(lit, outputStream);
                    }
                    else if (next == null)
                    { // The stream is an invalid block
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file");
                    }
                    else
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file. This is some unknown stream instance: " + next);
                    }
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }

            return status;
        }

        /// <summary>
        /// Thin alias that forwards unchanged to DecryptStreamPBEInFolder.
        /// </summary>
        public string[] DecryptPBETo(System.IO.Stream encryptedPGPStream, string decryptionPassword, string outputFolderName)
        {
            return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderName);
        }

        /// <summary>
        /// Password-only decryption into a folder. It dispatches only encrypted, compressed and
        /// literal packets. The returned array comes from the matching handler.
        /// </summary>
        public string[] DecryptStreamPBEInFolder(System.IO.Stream encryptedPGPStream, string decryptionPassword, string outputFolderName)
        {
            string[] status = new string[0];
            try
            {
                using (Stream decodedFileStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    PacketReader pgpF = new PacketReader(decodedFileStream);

                    object next = null;
                    try
                    {
                        next = pgpF.NextPgpObject();
                    }
                    catch (IOException iex)
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file", iex);
                    }

                    if (next is PgpMarker)
                        next = pgpF.NextPgpObject();

                    if (next is PgpEncryptedDataList)
                    { // This is an encrypted block
                        PgpEncryptedDataList enc = (PgpEncryptedDataList)next;
                        status = this.DecryptEncryptedDataList(enc, false, decryptionPassword, null, null, outputFolderName);
                    }
                    else if (next is PgpCompressedData)
                    { // This is a zipped block
                        PgpCompressedData zip = (PgpCompressedData)next;
                        status = this.DecryptCompressedData(zip, false, null, null, outputFolderName);
                    }
                    else if (next is PgpLiteralData)
                    { // The stream is a literal data block
                        PgpLiteralData lit = (PgpLiteralData)next;
                        status = this.DecryptLiteralData(lit, null, outputFolderName);
                    }
                    else if (next == null)
                    { // The stream is an invalid block
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file");
                    }
                    else
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file. This is some unknown stream instance: " + next);
                    }
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }

            return status;
        }

        /// <summary>
        /// Thin alias that forwards unchanged to the private-key-stream overload of
        /// DecryptStreamInFolder.
        /// </summary>
        public string[] DecryptTo(System.IO.Stream encryptedPGPStream, System.IO.Stream privateKeyStream, string privateKeyPassword, string outputFolderName)
        {
            return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
        }

        /// <summary>
        /// Same dispatch as the key-store overload, except the private key comes from a stream. The
        /// key store argument is passed as null.
        /// </summary>
        public string[] DecryptStreamInFolder(System.IO.Stream encryptedPGPStream, System.IO.Stream privateKeyStream, string privateKeyPassword, string outputFolderName)
        {
            string[] status = new string[0];
            try
            {
                using (Stream decodedFileStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(decodedFileStream);

                    object next = null;
                    try
                    {
                        next = pgpF.NextPgpObject();
                    }
                    catch (IOException iex)
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file", iex);
                    }

                    if (next is PgpMarker)
                        next = pgpF.NextPgpObject();

                    if (next is PgpEncryptedDataList)
                    { // This is an encrypted block
                        PgpEncryptedDataList enc = (PgpEncryptedDataList)next;
                        status = this.DecryptEncryptedDataList(enc, false, null, privateKeyStream, privateKeyPassword, null, outputFolderName);
                    }
                    else if (next is PgpCompressedData)
                    { // This is a zipped block
                        PgpCompressedData zip = (PgpCompressedData)next;
                        status = this.DecryptCompressedData(zip, false, null, null, outputFolderName);
                    }
                    else if (next is PgpOnePassSignatureList)
                    { // This is a signed block
                        PgpOnePassSignatureList sig = (PgpOnePassSignatureList)next;
                        status = this.DecryptOnePassSignatureList(sig, pgpF, null, null, outputFolderName);
                    }
                    else if (next is PgpSignatureList)
                    { // This is also a signed block
                        PgpSignatureList sig = (PgpSignatureList)next;
                        status = this.DecryptSignatureList(sig, pgpF, null, null, outputFolderName);
                    }
                    else if (next is PgpLiteralData)
                    { // The stream is a literal data block
                        PgpLiteralData lit = (PgpLiteralData)next;
                        status = this.DecryptLiteralData(lit, null, outputFolderName);
                    }
                    else if (next == null)
                    { // The stream is an invalid block
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file");
                    }
                    else
                    {
                        throw new NonPGPDataException("The file is not a valid PGP encrypted file. This is some unknown stream instance: " + next);
                    }
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }

            return status;
        }


       /// <summary>
       /// Decrypts an armored or binary message held in a string, using a key from the key store.
       /// The result is decoded from the collected plaintext bytes.
       /// </summary>
       public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            string status;
          
            try
            {
                // The string is turned into bytes with Latin-1, so each char from 0 to 255 becomes
                // exactly one byte. This keeps binary content intact if it was stored one byte per
                // char.
                using (Stream pgpEncryptedDataStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(encryptedString)))
                {
                    using (Stream pgpEncryptedDataDecoderStream = PgpUtilities.GetDecoderStream(pgpEncryptedDataStream))
                    {
                        // 1048576 is only the starting capacity (1 MiB). The stream grows past it
                        // if the plaintext is larger.
                        using (MemoryStream plainTextStream = new MemoryStream(1048576))
                        {
                            // A clear-signed message is armored, but its text is not an OpenPGP
                            // packet stream. It must be detected before a PgpObjectFactory reads
                            // from the armored stream. The signature is checked and the text is
                            // returned early.
                            if (pgpEncryptedDataDecoderStream is ArmoredInputStream)
                            {
                                ArmoredInputStream aIn = (ArmoredInputStream)pgpEncryptedDataDecoderStream;
                                if (aIn.IsClearText())
                                {
                                    ClearSigner clearSignDecrypt = new ClearSigner();
                                    clearSignDecrypt.DecryptClearSignedPgpAndVerifySignature(aIn, plainTextStream);
                                    status = PgpHelper.BytesToString(plainTextStream.ToArray());
                                    return status;
                                }
                            }

                            PgpObjectFactory pgpF = new PgpObjectFactory(pgpEncryptedDataDecoderStream);

                            // Unlike the stream overloads, this first read is not wrapped. An
                            // IOException from malformed input propagates as-is instead of
                            // becoming NonPGPDataException.
                            object next = pgpF.NextPgpObject();
                            if (next is PgpMarker)
                                next = pgpF.NextPgpObject();

                            if (next is PgpEncryptedDataList)
                            { // This is an encrypted block
                                PgpEncryptedDataList enc = (PgpEncryptedDataList)next;
                                bool emptyStream; // not used in this function
                                // The emptyStream flag is required by the handler signature but
                                // ignored. An empty plaintext simply yields an empty string.
                                this.DecryptEncryptedDataList(enc, false, out emptyStream, keyStore, null, privateKeyPassword, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpCompressedData)
                            { // This is a zipped block
                                PgpCompressedData zip = (PgpCompressedData)next;
                                bool emptyStream; // not used in this function
                                this.DecryptCompressedData(zip, false, out emptyStream, keyStore, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpOnePassSignatureList)
                            { // This is a signed block
                                PgpOnePassSignatureList sig = (PgpOnePassSignatureList)next;
                                this.DecryptOnePassSignatureList(sig, pgpF, (KeyStore)null, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpSignatureList)
                            { // This is also a signed block
                                PgpSignatureList sig = (PgpSignatureList)next;
                                this.DecryptSignatureList(sig, pgpF, null, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpLiteralData)
                            { // The stream is a literal data block
                                PgpLiteralData lit = (PgpLiteralData)next;
                                this.DecryptLiteralData(lit, (Stream)plainTextStream);
                            }
                            else if (next == null)
                            { // The stream is an invalid block
                                throw new NonPGPDataException("The file is not a valid PGP encrypted file");
                            }
                            else
                            {
                                throw new NonPGPDataException("The file is not a valid PGP encrypted file. This is some unknown stream instance: " + next);
                            }

                            // The plaintext is read only after the handler has finished writing
                            // into the memory stream.
                            status = PgpHelper.BytesToString(plainTextStream.ToArray());
                        }

                    }
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }
            return status;
        }

        /// <summary>
        /// Password-only string decryption, delegating to DecryptStreamPBE. That call does its own
        /// armor detection. Clear-signed text is not special-cased here. The initial memory
        /// capacity is 1 MiB and can grow.
        /// </summary>
        public string DecryptStringPBE(string encryptedString, string password)
{
    using (Stream pgpEncryptedDataStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(encryptedString))) // Convert string to stream
		{
						using (MemoryStream plainTextStream = new MemoryStream(1048576)) // Create temporary memory stream
				{
                        DecryptStreamPBE (pgpEncryptedDataStream, password, plainTextStream);
                       return PgpHelper.MemoryStreamToString (plainTextStream); // Return string
				}
		}
}

        /// <summary>
        /// Same as the key-store overload, but the private key is read from a stream. Here the
        /// first packet read is guarded and turned into NonPGPDataException on IOException.
        /// </summary>
        public string DecryptString(string encryptedString, System.IO.Stream privateKeyStream, string privateKeyPassword)
        {
            string status;

            try
            {
                using (Stream pgpEncryptedDataStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(encryptedString)))
                {
                    using (Stream pgpEncryptedDataDecoderStream = PgpUtilities.GetDecoderStream(pgpEncryptedDataStream))
                    {
                        using (MemoryStream plainTextStream = new MemoryStream(1048576))
                        {
                            if (pgpEncryptedDataDecoderStream is ArmoredInputStream)
                            {
                                ArmoredInputStream aIn = (ArmoredInputStream)pgpEncryptedDataDecoderStream;
                                if (aIn.IsClearText())
                                {
                                    ClearSigner clearSignDecrypt = new ClearSigner();
                                    clearSignDecrypt.DecryptClearSignedPgpAndVerifySignature(aIn, plainTextStream);
                                    status = PgpHelper.BytesToString(plainTextStream.ToArray());
                                    return status;
                                }
                            }

                            PgpObjectFactory pgpF = new PgpObjectFactory(pgpEncryptedDataDecoderStream);

                            object next = null;
                            try
                            {
                                next = pgpF.NextPgpObject();
                            }
                            catch (IOException iex)
                            {
                                throw new NonPGPDataException("The file is not a valid PGP encrypted file", iex);
                            }

                            if (next is PgpMarker)
                                next = pgpF.NextPgpObject();

                            if (next is PgpEncryptedDataList)
                            { // This is an encrypted block
                                PgpEncryptedDataList enc = (PgpEncryptedDataList)next;
                                bool emptyStream; // not used in this function
                                this.DecryptEncryptedDataList(enc, false, out emptyStream, null, privateKeyStream, privateKeyPassword, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpCompressedData)
                            { // This is a zipped block
                                PgpCompressedData zip = (PgpCompressedData)next;
                                bool emptyStream; // not used in this function
                                this.DecryptCompressedData(zip, false, out emptyStream, null, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpOnePassSignatureList)
                            { // This is a signed block
                                PgpOnePassSignatureList sig = (PgpOnePassSignatureList)next;
                                this.DecryptOnePassSignatureList(sig, pgpF, (KeyStore)null, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpSignatureList)
                            { // This is also a signed block
                                PgpSignatureList sig = (PgpSignatureList)next;
                                this.DecryptSignatureList(sig, pgpF, null, null, (Stream)plainTextStream);
                            }
                            else if (next is PgpLiteralData)
                            { // The stream is a literal data block
                                PgpLiteralData lit = (PgpLiteralData)next;
                                this.DecryptLiteralData(lit, (Stream)plainTextStream);
                            }
                            else if (next == null)
                            { // The stream is an invalid block
                                throw new NonPGPDataException("The file is not a valid PGP encrypted file");
                            }
                            else
                            {
                                throw new NonPGPDataException("The file is not a valid PGP encrypted file. This is some unknown stream instance: " + next);
                            }

                            status = PgpHelper.BytesToString(plainTextStream.ToArray());
                        }

                    }
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }
            return status;
        }

        /// <summary>
        /// Encrypt a data stream with PGP symmetric encryption using the specified fileName, Passphrase and ASCII armoring
        /// </summary>
        /// <param name="dataStream">The data stream which will be encrypted</param>
        /// <param name="fileNameLabel">The FileName label which will appear in the encrypted message metadata.
        /// If fileNameLabel is null or string.Empty a default fileName label will be assigned</param>
        /// <param name="publicKeyStream">If not null this public key stream will be used to encrypt a session key</param>
        /// <param name="passphrase">The PBE passphrase which will be used to encrypt the data key</param>
        /// <param name="outputStream">The Stream to which the encrypted data will be written</param>
        /// <param name="asciiArmor">If true ASCII output (armoring) will be used</param>
        /// <param name="withIntegrityCheck">If true an integrity check (MDC) will be added to the data file</param>
        public void EncryptStreamPBE(System.IO.Stream dataStream, string fileNameLabel, System.IO.Stream publicKeyStream, string passphrase, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // A null or empty label is replaced with a fixed default, so the literal packet always
            // carries a non-empty file name.
            if (fileNameLabel == null || String.Empty.Equals(fileNameLabel))
                // set some default name if none is specified
                fileNameLabel = ResourceStrings.a(881136056);

            // When armoring is on, the caller's stream is wrapped and the local variable is
            // rebound to the wrapper. All later writes therefore go through the armor encoder, and
            // the finally block closes the wrapper, which writes the armor trailer. Without
            // armoring, the caller's stream is left open for the caller.
            System.IO.Stream safeStreamClose = null;
            // if the output stream will be Ascii Armored we need to first place it inside ArmoredOutputStream
            if (asciiArmor)
            {
                safeStreamClose = outputStream;
                outputStream = new ArmoredOutputStream(safeStreamClose);
                // Headers must be set before the first byte is written through the armored stream.
                this.ApplyHeader(outputStream);
            }

            try
            {
                PgpPublicKey pgpPublicKey = null;

                // The configured cipher is the default. If a public key is supplied, the algorithm
                // is taken from that key instead, so the recipient can read it.
                SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = ParseSymmetricKeyAlgorithmFrom(this.cypherAlgorithm.ToString());
                if (publicKeyStream != null)
                {
                    pgpPublicKey = ReadPublicKey(publicKeyStream);
                    symmetricKeyAlgorithm = ParseSymmetricKeyAlgorithm(pgpPublicKey);
                }

                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, withIntegrityCheck, new SecureRandom());

                // Both methods are added to the same session key: the public key (when present)
                // and the passphrase. Either one alone can decrypt the result.
                if (pgpPublicKey != null)
                    encryptedDataGenerator.AddMethod(pgpPublicKey);
                // passphrase must not be null, since ToCharArray is called on it directly.
                encryptedDataGenerator.AddMethod(passphrase.ToCharArray());

                // Passing a buffer makes the generator write partial-length packets in chunks of
                // up to 1 MiB. This lets input of unknown length be streamed without knowing its
                // size in advance.
                using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1048576]))
                {
                    // Compression follows the same rule as the cipher: the configured value unless
                    // the public key supplies one.
                    CompressionAlgorithmTag compressionTag = ParseCompressionAlgorithmFrom(compressionAlgorithm.ToString());
                    if (pgpPublicKey != null)
                        compressionTag = ParseCompressionAlgorithm(pgpPublicKey);

                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionTag);
                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                    // With no compression, the literal packet goes straight into the encrypted
                    // stream, skipping a compressed packet that would hold raw data.
                    if (compressionTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream literalOut = literalDataGenerator.Open(
                                       encryptedOut, // the output stream
                                       DefaultFileType(),
                                       fileNameLabel,   // the default file name to appear in the file metadata.
                                       DateTime.UtcNow, // the time of last modification to the file
                                       new byte[1048576]))
                        {
                            // Disposing literalOut at the end of this block ends the literal
                            // packet. This must happen before the compressed and encrypted layers
                            // are closed, or their packets would be cut short.
                            PgpHelper.CopyStream(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        using (Stream literalOut = literalDataGenerator.Open(
                                        compressedDataGenerator.Open(encryptedOut), // the output stream
                                        DefaultFileType(),
                                        fileNameLabel,   // the default file name to appear in the file metadata.
                                        DateTime.UtcNow, // the time of last modification to the file
                                        new byte[1048576]))
                        {
                            PgpHelper.CopyStream(dataStream, literalOut);
                        }
                    }

                    // The layers close from the inside out: the literal packet in its using, then
                    // the compressor here, then the encrypted stream at the end of the outer
                    // using, then the armor in finally. Each close flushes into the layer around
                    // it, so reordering would lose trailing data.
                    compressedDataGenerator.Close();
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }
            finally
            {
                // Only the wrapper created above is closed here. Closing it after the encrypted
                // stream ensures the armor encodes the complete encrypted bytes.
                if (asciiArmor)
                    PgpHelper.CloseQuietly(outputStream);
            }
        }

        /// <summary>
        /// Encrypt a data stream with PGP symmetric encryption using the specified fileName, Passphrase and ASCII armoring
        /// </summary>
        /// <param name="dataStream">The data stream which will be encrypted</param>
        /// <param name="fileNameLabel">The FileName label which will appear in the encrypted message metadata.
        /// If fileNameLabel is null or string.Empty a default fileName label will be assigned</param>
        /// <param name="passphrase">The PBE passphrase which will be used to encrypt the data key</param>
        /// <param name="outputStream">The Stream to which the encrypted data will be written</param>
        /// <param name="asciiArmor">If true ASCII output (armoring) will be used</param>
        public void EncryptStreamPBE(System.IO.Stream dataStream, string fileNameLabel, string passphrase, System.IO.Stream outputStream, bool asciiArmor)
        {
            // Keeps the older signature and defaults the integrity check (MDC) to off.
            EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }

        /// <summary>
        /// Encrypt a data stream with PGP symmetric encryption using the specified fileName, Passphrase, integrity check and ASCII armoring
        /// </summary>
        /// <param name="dataStream">The data stream which will be encrypted</param>
        /// <param name="fileNameLabel">The FileName label which will appear in the encrypted message metadata.
        /// If fileNameLabel is null or string.Empty a default fileName label will be assigned</param>
        /// <param name="passphrase">The PBE passphrase which will be used to encrypt the data key</param>
        /// <param name="outputStream">The Stream to which the encrypted data will be written</param>
        /// <param name="asciiArmor">If true ASCII output (armoring) will be used</param>
        /// <param name="withIntegrityCheck">If true an integrity check (MDC) will be added to the data file</param>
        public void EncryptStreamPBE(System.IO.Stream dataStream, string fileNameLabel, string passphrase, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Password-only variant of the method above. The cipher and compression always come
            // from the configured values.
            if (fileNameLabel == null || String.Empty.Equals(fileNameLabel))
                // set some default name if none is specified
                fileNameLabel = ResourceStrings.a(881136056);

            System.IO.Stream safeStreamClose = null;
            // if the output stream will be Ascii Armored we need to first place it inside ArmoredOutputStream
            if (asciiArmor)
            {
                safeStreamClose = outputStream;
                outputStream = new ArmoredOutputStream(safeStreamClose);
                this.ApplyHeader(outputStream);
            }

            try
            {
                // No public key is involved, so the configured cipher is always used. Only the
                // passphrase can recover the session key.
                SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = ParseSymmetricKeyAlgorithmFrom(this.cypherAlgorithm.ToString());
                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, withIntegrityCheck, new SecureRandom());
                encryptedDataGenerator.AddMethod(passphrase.ToCharArray());

                using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1048576]))
                {
                    CompressionAlgorithmTag compressionTag = ParseCompressionAlgorithmFrom(compressionAlgorithm.ToString());

                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionTag);
                    PgpLiteralDataGenerator literalDataGenerator = null;
                    literalDataGenerator = new PgpLiteralDataGenerator();
                    if (compressionTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream literalOut = literalDataGenerator.Open(
                                       encryptedOut, // the output stream
                                       DefaultFileType(),
                                       fileNameLabel,   // the default file name to appear in the file metadata.
                                       DateTime.UtcNow, // the time of last modification to the file
                                       new byte[1048576]))
                        {
                            PgpHelper.CopyStream(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        using (Stream literalOut = literalDataGenerator.Open(
                                        compressedDataGenerator.Open(encryptedOut), // the output stream
                                        DefaultFileType(),
                                        fileNameLabel,   // the default file name to appear in the file metadata.
                                        DateTime.UtcNow, // the time of last modification to the file
                                        new byte[1048576]))
                        {
                            PgpHelper.CopyStream(dataStream, literalOut);
                        }
                    }

                    // The compressor is closed after the literal stream is disposed and before
                    // encryptedOut is disposed, which finishes the packets in the correct nesting
                    // order.
                    compressedDataGenerator.Close();
                }
            }
            catch (PgpException ex)
            {
                throw PgpHelper.ToPgpException(ex);
            }
            finally
            {
                if (asciiArmor)
                    PgpHelper.CloseQuietly(outputStream);
            }
        }

        /// <summary>
        /// @deprecated Please use the overloaded method that expects a file name label as a second parameter
        /// </summary>
        [ObsoleteAttribute("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(System.IO.Stream dataStream, System.IO.Stream publicKeyStream, string passphrase, System.IO.Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // we will always use the default file name as a parameter
            EncryptStreamPBE(dataStream, ResourceStrings.a(881136056),
                            publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }


        /// <summary>
        /// Encrypt a string with PGP using the specified public key and ASCII armoring
        /// </summary>
        /// <param name="stringToEncrypt">The data string which will be encrypted</param>
        /// <param name="publicKeyStream">The Stream of public key which will be used to encrypt this file</param>
        /// <returns>The encrypted data (ASCII armored)</returns>
        public string EncryptString(string stringToEncrypt, System.IO.Stream publicKeyStream)
        {
            // The check runs before any reading, so a missing key stream fails before any output
            // is produced.
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream parameter must be not null and not empty");
            }

            PgpPublicKey publicKey = ReadPublicKey(publicKeyStream);

            // The single key is passed as a one-element array to the multi-recipient path.
            return EncryptStringForKeys(stringToEncrypt, new PgpPublicKey[] { publicKey });
        }

        /// <summary>
        /// Encrypt a string with PGP using the specified public key and ASCII armoring
        /// </summary>
        /// <param name="stringToEncrypt">The data string which will be encrypted</param>
        /// <param name="publicKeyAscii">An ASCII armored public key which will be used to encrypt this file</param>
        /// <returns>The encrypted data (ASCII armored)</returns>
        public string EncryptString(string stringToEncrypt, string publicKeyAscii)
        {
            // The armored key text is converted to bytes with Latin-1, which is enough for ASCII
            // armor. The memory stream is always disposed, even when parsing the key fails.
            Stream publicKeyStream = new MemoryStream(PgpHelper.StringToLatin1Bytes(publicKeyAscii));
            try
            {
                PgpPublicKey publicKey = ReadPublicKey(publicKeyStream);

                return this.EncryptStringForKeys(stringToEncrypt, new PgpPublicKey[] { publicKey });
            }
            finally
            {
                publicKeyStream.Dispose();
            }
        }

        /// <summary>
        /// Encrypts a string using PBE encryption
        /// </summary>
        /// <param name="stringToEncrypt">The string which will be encrypted</param>
        /// <param name="encryptionPassword">The password for the PBE encryption</param>
        /// <returns>The encrypted data (ASCII armored)</returns>
        public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
        {
            // Plaintext is encoded as UTF-8, so non-ASCII characters survive the round trip.
            // DecryptString reads the result back through PgpHelper.BytesToString.
            Stream stringToEncryptStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
            try
            {
                using (MemoryStream encrypted = new MemoryStream(1048576))
                {
                    // Armoring is forced on and the integrity check is left off. The returned
                    // string is the armored text, decoded from the output bytes as UTF-8.
                    this.EncryptStreamPBE(
                        stringToEncryptStream,
                        ResourceStrings.a(881136030),
                        encryptionPassword,
                        encrypted,
                        true,
                        false);

                    return PgpHelper.MemoryStreamToUtf8(encrypted);
                }

            }
            finally
            {
                stringToEncryptStream.Dispose();
            }
        }

        /// <summary>
        /// Encrypts a string using PBE encryption and the specified public key
        /// </summary>
        /// <param name="stringToEncrypt">The string which will be encrypted</param>
        /// <param name="publicKeyStream">The public key </param>
        /// <param name="encryptionPassword">The password for the PBE encryption</param>
        /// <returns>The encrypted data (ASCII armored)</returns>
        public string EncryptStringPBE(string stringToEncrypt, System.IO.Stream publicKeyStream, string encryptionPassword)
        {
            // Like the password-only overload, but the public key's cipher and compression
            // preferences override the configured ones. Either the key or the password can decrypt
            // the result.
            Stream stringToEncryptStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
            using (MemoryStream encrypted = new MemoryStream(1048576))
            {
                this.EncryptStreamPBE(
                    stringToEncryptStream,
                    ResourceStrings.a(881136030),
                    publicKeyStream,
                    encryptionPassword,
                    encrypted,
                    true,
                    false);

                return PgpHelper.MemoryStreamToUtf8(encrypted);
            }
        }

        /// <summary>
        /// Encrypts a string using PGP
        /// </summary>
        /// <param name="stringToEncrypt">The string which will be encrypted</param>
        /// <param name="keyStore">The keystore containing the keys</param>
        /// <param name="userId">The id of the user (e.g. email address, if Open PGP keyStore is used)</param>
        /// <returns>The encrypted data (ASCII armored)</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
        {
            // The recipient key is looked up by userId in the store and re-read as a whole key
            // ring. The ring, not a single key, is then passed to the encryptor.
            Stream publicKeyStream = this.GetPublicKeyFromKeyStore(keyStore, userId);
            PgpPublicKeyRing publicKeyRing = ReadPublicKeyRing(publicKeyStream);

            return this.EncryptStringForKeys(stringToEncrypt, new PgpPublicKeyRing[] { publicKeyRing });
        }

  }
}
