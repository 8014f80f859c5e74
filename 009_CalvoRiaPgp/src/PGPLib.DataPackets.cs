/*
 * Writes and reads OpenPGP messages with BouncyCastle. The write path in
 * InternalSignAndEncryptStreamV3 wraps the output in optional ASCII armor, then in encryption for
 * public keys and an optional passphrase, then in optional compression, and writes a signature
 * packet followed by a literal-data packet holding the input. The read path starts from a
 * compressed packet in ReadCompressedData or ExtractCompressedFiles, which look at the first
 * object inside it and hand off to the plain literal writers or to the one-pass or signature-first
 * verifiers. Each verifier finds the signer's public key by key ID and initialises the signature
 * before the literal data is read, so bytes are hashed as they are copied out; it then checks the
 * signature and records the outcome in the DecryptionContext it was given. Text-format literals
 * are buffered whole and converted through ClearTextReader, while binary ones, or any when
 * streamDirectly is set, are copied as they are read.
 */
namespace CalvoRia.Pgp
{
    using CalvoRia.Pgp.Exceptions;
    using CalvoRia.Pgp.Extra;
    using CalvoRia.Pgp.Internal;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Crypto.IO;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Utilities.Zlib;
    using System;
    using System.IO;

    public partial class PGPLib {

        #region Private methods

        /// <summary>
        /// Signs, compresses and encrypts data. Takes a data stream and encrypts it with 
        /// the recipients public keys and the registered key pairs. 
        /// </summary>
        /// <param name="data">Input data stream.</param>
        /// <param name="name">The name of the input - will be written in the encrypted data. Most programs use it as filename.</param>
        /// <param name="privateKey">Secret key stream used for signing.</param>
        /// <param name="secretKeyPassphrase">Key passphrase of the signing key.</param>
        /// <param name="symetricKeyPassphrase">Symetric key passphrase (mandatory when using symetric encryption).</param>
        /// <param name="publicKeys">Recipients  public keys.</param>
        /// <param name="outputStream">Output data stream (where encrypted data is written).</param>
        /// <param name="lastModified">Last time the input was modified - will be written in the encrypted data. Most programs use it as file date.</param>
        /// <param name="armor">If is set to true the output is armored.</param>
        private void InternalSignAndEncryptStreamV3(Stream data, 
                             string name, 
                             Stream privateKey,
                             string secretKeyPassphrase, 
                             string symetricKeyPassphrase,
                             PgpPublicKey[] publicKeys, 
                             Stream outputStream,
                             DateTime lastModified,
                             bool armor)
        {

            ProbeStreamPosition(data);

            // Only the final path component goes into the literal packet, so a name such as
            // "C:\in\report.txt" is stored as "report.txt".
            name = Path.GetFileName(name);

            // These generators are declared outside the try blocks so that the cleanup code in the
            // finally blocks can reach them.
            PgpEncryptedDataGenerator cryptoGenerator = null;
            PgpSignatureGenerator signatureGenerator = null;
            PgpCompressedDataGenerator compressionGenerator = null;


            Stream cryptoOutputStream;
            Stream compressionStream = null;

            // outputStream is reassigned to the armor wrapper, so every later layer writes through
            // it. The wrapper is closed in the outer finally, which finishes the armored block.
            // Without armor, this method makes no close call on the caller's stream.
            if (armor) {
                LogMessage(MessagesGeneral.GeneralMessage1);
                var armoredOutput = outputStream;
                outputStream = new ArmoredOutputStream(armoredOutput);
                ConfigureArmoredOutput(outputStream);
            }

            try {
                // The configured Compression and Cypher values are converted through their string
                // names into BouncyCastle tags. These values apply only when there are zero or two
                // or more recipients.
                CompressionAlgorithmTag compressionAlgorithm = PgpConversionHelper.ParseCompressionAlgorithm(this.Compression.ToString());
                SymmetricKeyAlgorithmTag encryptionAlgorithm = PgpConversionHelper.ParseSymmetricKeyAlgorithm(this.Cypher.ToString());

                // for a single recipient use the preferred compression and cypher of its key
                if (publicKeys.Length == 1) {
                    compressionAlgorithm = GetPreferredCompression(publicKeys[0]);
                    encryptionAlgorithm = GetPreferredCipher(publicKeys[0]);
                }

                // The second argument is the library's integrity-packet switch, passed as false. A
                // fresh SecureRandom supplies the session key.
                cryptoGenerator = new PgpEncryptedDataGenerator(encryptionAlgorithm, false, new SecureRandom());

                // A passphrase method is added only for a non-null, non-empty passphrase. Because
                // it sits beside the public-key methods, either the passphrase or any recipient
                // key can recover the session key.
                if (symetricKeyPassphrase != null && !string.Empty.Equals(symetricKeyPassphrase)) {
                    LogMessage(MessagesEncryption.AddingSymetricKey);
                    cryptoGenerator.AddMethod(symetricKeyPassphrase.ToCharArray());
                }

                // add keys recipients for encryption
                foreach (var pubKey in publicKeys) {
                    LogFormatted(MessagesEncryption.AddingRecipient, KeyPairInformation.KeyIdToHex(pubKey.KeyId));

                    cryptoGenerator.AddMethod(pubKey);
                }


                // add the registered key pairs as recipients
                foreach (KeyPairInformation key in this.keyPairs) {
                    PgpPublicKey pubKey = this.GetEncryptionKey(key.PublicRing);
                    cryptoGenerator.AddMethod(pubKey);
                    LogFormatted(MessagesEncryption.AddingEncryptionKey, KeyPairInformation.KeyIdToHex(pubKey.KeyId));
                }

                // Opening with a 64 KiB buffer makes the generator write the encrypted packet in
                // partial-length chunks of that size, so the total length need not be known in
                // advance.
                cryptoOutputStream = cryptoGenerator.Open(outputStream, new byte[65536]);

                // The inner try disposes the encrypted stream even if signing or writing fails,
                // before the outer finally closes the armor.
                try {
                    compressionGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

                    // decrypt the secret key and set up signing
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKey, secretKeyPassphrase);
                    PgpPrivateKey signingKey = PgpConversionHelper.ExtractPrivateKey(secretKey, secretKeyPassphrase);

                    LogFormatted(MessagesEncryption.UsingHashAlgorithm, hashAlgorithm.ToString());

                    // The signature algorithm comes from the signing key, and the digest comes
                    // from the Hash property.
                    signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, PgpConversionHelper.ParseHashAlgorithm(Hash.ToString()));

                    // BinaryDocument means the bytes are hashed exactly as read, with no
                    // line-ending canonicalisation. A verifier must therefore hash the literal
                    // content unchanged.
                    signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);

                    // Adding user id to the signature
                    foreach (string userId in secretKey.PublicKey.GetUserIds()) {
                        PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                        spGen.SetSignerUserId(false, userId);
                        signatureGenerator.SetHashedSubpackets(spGen.Generate());
                        LogFormatted(MessagesEncryption.UsingSignature, userId);
                        break; // use the first user id only
                    }

                    Stream literalOut = null;

                    // The signature packet is written before the literal data, so the whole input
                    // must be hashed before anything can be output. It is therefore read
                    // completely and buffered in memory, starting with a 32 MiB capacity that
                    // grows as needed, and written again from the buffer below.
                    using (MemoryStream tempMemoryStream = new MemoryStream(32 * 1024 * 1024)) {
                        byte[] temp = new byte[65536];
                        int n = -1;

                        // Each chunk read goes both into the buffer and into the hash. A Read
                        // result of 0 ends the loop.
                        while ((n = data.Read(temp, 0, temp.Length)) > 0) {
                            tempMemoryStream.Write(temp, 0, n);
                            signatureGenerator.Update(temp, 0, n);
                        }

                        PgpLiteralDataGenerator fileData = new PgpLiteralDataGenerator();

                        // Packet order is encrypted(signature, literal) when uncompressed, and
                        // encrypted(compressed(signature, literal)) otherwise. Either way the
                        // signature is encoded before the literal is opened, so a reader sees it
                        // first.
                        if (compressionAlgorithm == CompressionAlgorithmTag.Uncompressed) {
                            signatureGenerator.Generate().Encode(cryptoOutputStream);
                            // The literal packet also uses a 64 KiB buffer, so it is written as
                            // partial-length chunks. The name and lastModified are stored inside
                            // it.
                            literalOut = fileData.Open(cryptoOutputStream, GetContentTypeCode(), name, lastModified, new byte[65536]);
                            LogMessage(MessagesEncryption.NoCompression);
                        } else {
                            compressionStream = compressionGenerator.Open(cryptoOutputStream);
                            signatureGenerator.Generate().Encode(compressionStream);
                            literalOut = fileData.Open(compressionStream, GetContentTypeCode(), name, lastModified, new byte[65536]);
                            LogFormatted(MessagesEncryption.UsingCompression, compressionAlgorithm.ToString());
                        }

                        // Disposing literalOut ends the literal packet before fileData.Close and
                        // before the compression and encryption layers beneath it are closed.
                        using(var literalOutData = literalOut)
                            PgpConversionHelper.WriteMemoryStream(literalOutData, tempMemoryStream);

                        fileData.Close();
                    }

                    // compressionStream is set only in the compressed branch. Closing it here,
                    // before the encrypted stream is disposed, ensures the compressed trailer is
                    // written inside the encryption rather than after it.
                    if (compressionStream != null) {
                        compressionStream.Flush();
                        compressionGenerator.Close();
                    }
                } finally {
                    if (cryptoOutputStream != null) {
                        cryptoOutputStream.Dispose();
                    }
                }

                // The encryption generator is closed only after its stream has been disposed,
                // which keeps the inner-to-outer closing order.
                cryptoGenerator.Close();
            } finally {
                // Only the armor wrapper created above is closed. A non-armored caller stream is
                // left to the caller.
                if (armor) {
                    PgpConversionHelper.CloseQuietly(outputStream);
                }
            }
        }

        /// <summary>
        /// The flag is set only when the cipher stream reads from a BcpgInputStream whose own
        /// source is a PartialInputStream. Any other arrangement is left untouched.
        /// </summary>
        private void MarkCipherPartialEnd(CipherStream cs) {
            if (cs.InnerStream is BcpgInputStream) {
                BcpgInputStream inner = (BcpgInputStream)cs.InnerStream;
                if (inner.InnerStream is BcpgInputStream.PartialInputStream) {
                    BcpgInputStream.PartialInputStream pIn = (BcpgInputStream.PartialInputStream)inner.InnerStream;
                    pIn.DiscardEndOfStream = true;
                }
            }
        }

        /// <summary>
        /// Walks down the chain of streams beneath a literal-data stream and sets
        /// DiscardEndOfStream on each PartialInputStream it reaches. For example, a literal inside
        /// a compressed packet inside an encrypted one gives partial → Bcpg → ZInputStream → Bcpg,
        /// which recurses, and then partial → Bcpg → CipherStream, which ends in
        /// MarkCipherPartialEnd.
        /// </summary>
        private void MarkPartialStreamsDiscardable(BcpgInputStream bis) {
            if (bis.InnerStream is BcpgInputStream.PartialInputStream) {
                BcpgInputStream.PartialInputStream pis = (BcpgInputStream.PartialInputStream)bis.InnerStream;
                pis.DiscardEndOfStream = true;
                if (pis.InnerStream is BcpgInputStream) {
                    BcpgInputStream bcpgIn = (BcpgInputStream)pis.InnerStream;
                    // A cipher stream ends the walk, while a zlib stream is followed only if it
                    // reads from another BcpgInputStream. Other inner streams stop the walk.
                    if (bcpgIn.InnerStream is CipherStream) {
                        MarkCipherPartialEnd((CipherStream)bcpgIn.InnerStream);
                    } else if (bcpgIn.InnerStream is ZInputStream) {
                        ZInputStream zip = (ZInputStream)bcpgIn.InnerStream;
                        if (zip.InnerStream is BcpgInputStream)
                            MarkPartialStreamsDiscardable((BcpgInputStream)zip.InnerStream);
                    }
                }
            } else if (bis.InnerStream is CipherStream) {
                MarkCipherPartialEnd((CipherStream)bis.InnerStream);
            }
        }

        /// <summary>
        /// Saves the content of the literal data.
        /// </summary>
        /// <param name="pbd">The literal data.</param>
        /// <param name="targetStream">The target stream.</param>
        /// <returns>The file name stored in the literal data.</returns>
        private string WriteLiteralData(PgpLiteralData pbd, Stream targetStream)
        {
            // Passing a null one-pass signature copies the data without hashing it.
            return WriteOnePassLiteralData(pbd, null, targetStream);
        }

        /// <summary>
        /// Copies the content of a literal packet to targetStream, feeding every raw byte to ops
        /// when ops is given, and returns the file name stored in the packet.
        /// </summary>
        private string WriteOnePassLiteralData(PgpLiteralData pbd, PgpOnePassSignature ops, Stream targetStream)
        {
            LogMessage(MessagesDecryption.VerificationBeginning);

            string name = pbd.FileName;
            Stream input = pbd.GetInputStream();

            LogFormatted(MessagesDecryption.VerificationFilename, name);

            Stream createdStream = null;
            // With no target, a file named after the stored name's last path component is created
            // in the current directory. Only a file created here is disposed at the end; a
            // caller's stream stays open.
            if (targetStream == null) {
                // Open output stream only if an output stream is not provided
                targetStream = createdStream = File.Create(Path.GetFileName(name));
            }

            // Before reading, the partial-length streams under the literal are marked by
            // MarkPartialStreamsDiscardable.
            if (input is BcpgInputStream) {
                MarkPartialStreamsDiscardable((BcpgInputStream)input);
            }

            byte[] iobuffer = new byte[1048576]; // I/O buffer

            int len = 0;
            // Binary literals, or any literal when streamDirectly is set, are copied chunk by
            // chunk. Text literals take the else branch and are converted.
            if (pbd.Format == PgpLiteralData.Binary || this.streamDirectly) {

                while ((len = input.Read(iobuffer, 0, iobuffer.Length)) > 0) {
                    // The hash is updated before the bytes are written. A null ops means the data
                    // is only copied.
                    if (ops != null) {
                        ops.Update(iobuffer, 0, len);
                    }
                    targetStream.Write(iobuffer, 0, len);
                }
            } else {
                // The whole text content is first buffered in a LargeMemStream and hashed as raw
                // bytes, so the signature covers the bytes as stored, not the converted output.
                using (LargeMemStream dataMs = new LargeMemStream())
                {
                    while ((len = input.Read(iobuffer, 0, iobuffer.Length)) > 0) {
                        if (ops != null) {
                            ops.Update(iobuffer, 0, len);
                        }
                        dataMs.Write(iobuffer, 0, len);
                    }

                    dataMs.Flush();

                    // The buffer is rewound because ClearTextReader reads it from the start.
                    dataMs.Position = 0;

                    var byteFormatState = new MemoryStream();
                    var isCrlfOnEnd = false;
                    // The first call takes no previous position. Its return value is passed into
                    // each later call, and -1 ends the loop. Each pass writes only the first
                    // GetValidLength bytes of byteFormatState, plus the extra CR/LF bytes when
                    // isCrlfOnEnd is set.
                    var resultLen = ClearTextReader.GetNextConvertedData(byteFormatState, dataMs, out isCrlfOnEnd);
                    var ecrlf = ClearTextReader.ReadExtraCrLf();
                    var data = byteFormatState.ToArray();
                    targetStream.Write(data, 0, ClearTextReader.GetValidLength(data));
                    if (isCrlfOnEnd)
                        targetStream.Write(ecrlf, 0, ecrlf.Length);
                    while (resultLen != -1)
                    {
                        resultLen = ClearTextReader.GetNextConvertedData(byteFormatState, resultLen, dataMs, out isCrlfOnEnd);
                        data = byteFormatState.ToArray();
                        targetStream.Write(data, 0, ClearTextReader.GetValidLength(data));
                        if (isCrlfOnEnd)
                            targetStream.Write(ecrlf, 0, ecrlf.Length);
                    }
                }
            }
            // Only the file opened by this method is closed here.
            if (createdStream != null)
                createdStream.Dispose();
            return name;
        }

        /// <summary>
        /// Reads input to its end, passing each chunk to update, normally a signature's Update,
        /// while keeping a full in-memory copy. The copy is rewound to 0, so its consumer reads it
        /// from the start after all hashing is done. The whole content stays in memory.
        /// </summary>
        private Stream CopyHashed(Stream input, Action<byte[], int, int> update)
        {
            MemoryStream copy = new MemoryStream();
            byte[] buffer = new byte[1048576];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0) {
                update(buffer, 0, len);
                copy.Write(buffer, 0, len);
            }
            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Writes a literal packet to disk under outPath and returns the created paths: the
        /// extractor's list for a zip archive, or a one-element array for a single file.
        /// </summary>
        private string[] ExtractLiteralFiles(PgpLiteralData pbd, PgpOnePassSignature ops, string outPath)
        {
            LogMessage(MessagesDecryption.VerificationBeginning);

            string name = pbd.FileName;

            // The stored name is upper-cased before being compared with ZipExtension. On a match
            // the content is unpacked by ZipUtil instead of being written as one file.
            if (name.ToUpper().EndsWith(ZipExtension)) {
                LogMessage(MessagesDecryption.ZipExtraction);
                using (Stream input = pbd.GetInputStream()) {
                    // When a one-pass signature is present, the content is hashed completely
                    // through CopyHashed before ZipUtil reads the copy. Without one, ZipUtil reads
                    // the literal stream directly.
                    var ziper = new ZipUtil(ops != null ? CopyHashed(input, ops.Update) : input);
                    return ziper.ExtractZip(outPath);
                }
            }

            // Stored directories are dropped, so "docs/a.txt" is written as outPath/a.txt. An
            // empty name falls back to "decryptedContent".
            name = Path.GetFileName(name);
            if (string.IsNullOrEmpty(name))
                name = "decryptedContent";
            using(Stream fileStream = File.Create(Path.Combine(outPath, name))){
                LogFormatted(MessagesDecryption.VerificationFilename, name);
                // WriteOnePassLiteralData returns the stored name, which is not needed here; the
                // created path is returned instead.
                WriteOnePassLiteralData(pbd, ops, fileStream);
                return new string[]{Path.Combine(outPath, name)};
            }
        }

        /// <summary>
        /// Writes a literal packet to rawOutStream and feeds the raw bytes to a signature that was
        /// already initialised, for the case where the signature packet came before the data.
        /// rawOutStream is written directly, so it must not be null. The literal input stream is
        /// disposed on return.
        /// </summary>
        private string WriteSignatureLiteralData(PgpLiteralData pbd, PgpSignature signature, Stream rawOutStream)
        {
            LogMessage(MessagesDecryption.VerificationBeginning);

            string name = pbd.FileName;
            LogFormatted(MessagesDecryption.VerificationFilename, name);

            using (Stream input = pbd.GetInputStream())
            {
                

                // The same stream-chain marking as in WriteOnePassLiteralData happens before any
                // read.
                if (input is BcpgInputStream) {
                    MarkPartialStreamsDiscardable((BcpgInputStream)input);
                }

                byte[] iobuffer = new byte[1048576]; // I/O buffer

                int len;

                // This branch order is the reverse of WriteOnePassLiteralData's, with the same
                // effect: text literals without streamDirectly are buffered and converted, and all
                // others are copied.
                if (pbd.Format != PgpLiteralData.Binary && !this.streamDirectly) {
                    using (LargeMemStream dataStream = new LargeMemStream()) {
                        // Raw bytes are hashed before buffering, so verification covers the stored
                        // form and not the converted text.
                        while ((len = input.Read(iobuffer, 0, iobuffer.Length)) > 0) {
                            if (signature != null) {
                                signature.Update(iobuffer, 0, len);
                            }
                            dataStream.Write(iobuffer, 0, len);
                        }

                        dataStream.Flush();
                        dataStream.Position = 0;

                        var byteFormatState = new MemoryStream();
                        var isCrlfOnEnd = false;
                        // The conversion loop matches WriteOnePassLiteralData: each result is fed
                        // into the next call until -1, only GetValidLength bytes are written, and
                        // the CR/LF bytes are appended when isCrlfOnEnd is set.
                        var resultLen = ClearTextReader.GetNextConvertedData(byteFormatState, dataStream, out isCrlfOnEnd);
                        var data = byteFormatState.ToArray();
                        rawOutStream.Write(data, 0, ClearTextReader.GetValidLength(data));
                        var ecrlf = ClearTextReader.ReadExtraCrLf();


                        if (isCrlfOnEnd)
                            rawOutStream.Write(ecrlf, 0, ecrlf.Length);
                        while (resultLen != -1)
                        {
                            resultLen = ClearTextReader.GetNextConvertedData(byteFormatState, resultLen, dataStream, out isCrlfOnEnd);
                            data = byteFormatState.ToArray();
                            rawOutStream.Write(data, 0, ClearTextReader.GetValidLength(data));                          
                            if (isCrlfOnEnd)
                                rawOutStream.Write(ecrlf, 0, ecrlf.Length);
                        }
                    }
                } else {

                    // A null signature means the data is copied without hashing.
                    while ((len = input.Read(iobuffer, 0, iobuffer.Length)) > 0) {
                        if (signature != null) {
                            signature.Update(iobuffer, 0, len);
                        }
                        rawOutStream.Write(iobuffer, 0, len);
                    }
                }
                return name;
            }
        }

        /// <summary>
        /// Verifies the signature and extracts the content.
        /// </summary>
        /// <param name="pbd">The literal data.</param>
        /// <param name="signature">The signature to update, or null.</param>
        /// <param name="path">The target folder.</param>
        /// <returns>The paths of the extracted files.</returns>
        private string[] ExtractSignedFiles(PgpLiteralData pbd, PgpSignature signature, string path)
        {
            LogMessage(MessagesDecryption.VerificationBeginning);

            // Mirrors ExtractLiteralFiles, but for a PgpSignature initialised before the data.
            string name = pbd.FileName;

            // Same zip handling as ExtractLiteralFiles. Content taken from an archive is
            // passed through the signature before extraction.
            if (name.ToUpper().EndsWith(ZipExtension)) {

                LogMessage(MessagesDecryption.ZipExtraction);
                // With a signature, the archive is hashed completely into a memory copy before
                // extraction. Without one, ZipUtil reads the literal stream directly.
                var ziper = new ZipUtil(signature != null ? CopyHashed(pbd.GetInputStream(), signature.Update) : pbd.GetInputStream());
                return ziper.ExtractZip(path);
            }

            // As in ExtractLiteralFiles, only the last path component is kept, with
            // "decryptedContent" used when it is empty.
            name = Path.GetFileName(name);
            if (string.IsNullOrEmpty(name))
                name = "decryptedContent";
            

            using (Stream outputStream = File.Create(Path.Combine(path, name)))
            {
                LogFormatted(MessagesDecryption.VerificationFilename, name);
                // The signature is updated while the file is written. Checking it is left to the
                // caller.
                WriteSignatureLiteralData(pbd, signature, outputStream);
                return new string[] { Path.Combine(path, name) };
            }
        }

        /// <summary>
        /// Verifies the signature and saves the content from Compressed data.
        /// </summary>
        /// <param name="pgpCompressedData">The PGP compressed data.</param>
        /// <param name="hasSignature">if set to <c>true</c> [has signature].</param>
        /// <param name="ret">The verification result holder.</param>
        /// <param name="secretKeyStream">The secret key stream.</param>
        /// <param name="outputStream">The verification key stream.</param>
        /// <param name="targetStream">The target stream.</param>
        /// <returns>The file name stored in the literal data.</returns>
        private string ReadCompressedData(
            PgpCompressedData pgpCompressedData, 
            bool hasSignature,
            DecryptionContext ret, 
            KeyStore secretKeyStream,
            Stream outputStream,
            Stream targetStream)
        {
            // Opens the decompressed content, and the first object found in it decides how the
            // rest is read.
            LogFormatted(MessagesDecryption.VerificationStartCompressedData, pgpCompressedData.Algorithm.ToString());
            PgpObjectFactory pgpFact = new PgpObjectFactory(pgpCompressedData.GetDataStream());

            // A plain literal is written without any verification, and ret is not touched.
            object message = pgpFact.NextPgpObject();

            if (message is PgpLiteralData) {
                return WriteLiteralData((PgpLiteralData)message, targetStream);
            } else if (message is PgpOnePassSignatureList) {
                // When hasSignature is false, null key sources are passed, so the verifiers skip
                // the key lookup, only write the data, and leave ret.Result unchanged.
                if (hasSignature) {
                    return VerifyOnePassSignedData((PgpOnePassSignatureList)message, pgpFact, secretKeyStream, outputStream, targetStream, ret);
                } 
                return VerifyOnePassSignedData((PgpOnePassSignatureList)message, pgpFact, null, null, targetStream, ret);
            } else if (message is PgpSignatureList) {
                if (hasSignature) {
                    return VerifySignedData((PgpSignatureList)message, pgpFact, secretKeyStream, outputStream, targetStream, ret);
                } 
                return VerifySignedData((PgpSignatureList)message, pgpFact, null, null, targetStream, ret);
            } else {
                // Any other object, including a null one at the end of the stream, is rejected
                // with its string form appended to the message.
                throw new NonPGPDataException(MessagesDecryption.VerificationUnkownMessageType + message);
            }
        }

        /// <summary>
        /// Verifies the signature and extracts the content from Compressed data.
        /// </summary>
        /// <param name="pgpCompressedData">The PGP compressed data.</param>
        /// <param name="hasSignature">if set to <c>true</c> [has signature].</param>
        /// <param name="secretKeyStream">The secret key stream.</param>
        /// <param name="outputStream">The verification key stream.</param>
        /// <param name="tempFolder">The target folder.</param>
        /// <returns>The paths of the extracted files.</returns>
        private string[] ExtractCompressedFiles(
            PgpCompressedData pgpCompressedData,
            bool hasSignature,
            KeyStore secretKeyStream,
            Stream outputStream,
            string tempFolder)
        {
            // Same dispatch as ReadCompressedData, but the content goes to files under tempFolder
            // and each verifier gets a fresh DecryptionContext. The verification outcome is
            // therefore not returned to this method's caller.
            LogMessage(MessagesDecryption.ExtractionBeginning);
            LogFormatted(MessagesDecryption.VerificationStartCompressedData, pgpCompressedData.Algorithm.ToString());

            PgpObjectFactory pgpFact = new PgpObjectFactory(pgpCompressedData.GetDataStream());

            object message = pgpFact.NextPgpObject();

            if (message is PgpLiteralData) {
                // A bare literal is extracted with no one-pass signature, so nothing is hashed.
                return ExtractLiteralFiles((PgpLiteralData)message, null, tempFolder);
            } else if (message is PgpOnePassSignatureList) {
                if (hasSignature) {
                    return VerifyOnePassSignedFiles((PgpOnePassSignatureList)message, pgpFact, secretKeyStream, outputStream, tempFolder, new DecryptionContext());
                } 
                return VerifyOnePassSignedFiles((PgpOnePassSignatureList)message, pgpFact, null, null, tempFolder, new DecryptionContext());
            } else if (message is PgpSignatureList) {
                if (hasSignature) {
                    return VerifySignedFiles((PgpSignatureList)message, pgpFact, secretKeyStream, outputStream, tempFolder, new DecryptionContext());
                } 
                return VerifySignedFiles((PgpSignatureList) message, pgpFact, null, null, tempFolder, new DecryptionContext());
            } else {
                // Objects other than literal data or one of the two signature lists are rejected
                // here too.
                throw new NonPGPDataException(MessagesDecryption.VerificationUnkownMessageType + message);
            }
        }

        /// <summary>
        /// Verifies the signature and saves the content of the signed data. 
        /// </summary>
        /// <param name="pss">The one pass signature list.</param>
        /// <param name="pgpFact">The object factory.</param>
        /// <param name="secretKeyStream">The secret key stream.</param>
        /// <param name="verificationKeyStream">The verification key stream.</param>
        /// <param name="targetStream">The target stream.</param>
        /// <param name="ret">The verification result holder.</param>
        /// <returns>The file name stored in the literal data.</returns>
        private string VerifyOnePassSignedData(
            PgpOnePassSignatureList pss, 
            PgpObjectFactory pgpFact,
            KeyStore secretKeyStream, 
            Stream verificationKeyStream,
            Stream targetStream, 
            DecryptionContext ret)
        {
            // Handles a one-pass signature list, a literal and a trailing signature list. The
            // one-pass signature must be initialised before the literal is read, because hashing
            // happens while the data is being copied.
            LogMessage(MessagesDecryption.VerificationOnePass);

            PgpOnePassSignature signature = null;
            PgpPublicKey publicKey = null;
            
            int i;

            // Keys are looked up only when a key source is given. verificationKeyStream takes
            // priority over secretKeyStream.
            if (verificationKeyStream != null || secretKeyStream != null) {
                // Entries are tried in order until one signer's key is found. If none is found,
                // signature ends as the last entry tried and publicKey stays null.
                for (i = 0; i != pss.Count; i++) {
                    signature = (PgpOnePassSignature)pss[i];

                    if (verificationKeyStream != null) {
                        publicKey = ReadPublicKey(verificationKeyStream, signature.KeyId);
                    } else {
                        publicKey = GetPublicKeyFromKeyStore(secretKeyStream, signature.KeyId);
                    }

                    if (publicKey != null) {
                        LogKeyId(MessagesDecryption.VerificationPublicKeyFound, publicKey.KeyId);
                        break;
                    }
                    LogKeyId(MessagesDecryption.VerificationSignatureNotFound, signature.KeyId);
                }

                if (publicKey != null) {
                    signature.InitVerify(publicKey);
                }
            }
            
            // The name stored in the literal is returned. The empty string is only the starting
            // value.
            string result = string.Empty;

            object message = pgpFact.NextPgpObject();

            if (message is PgpLiteralData) {
                // Without a matching key, the data is still written but not hashed.
                if (publicKey != null) {
                    result = WriteOnePassLiteralData((PgpLiteralData)message, signature, targetStream);
                } else {
                    result = WriteLiteralData((PgpLiteralData)message, targetStream);
                }
            } else {
                // Anything other than literal data after the one-pass list is rejected.
                throw new PGPException(MessagesDecryption.VerificationUnkownMessageType + message);
            }

            // ret is updated only when a key source was given. A missing key gives
            // PublicKeyNotMatching, and the literal data has already been written.
            if (verificationKeyStream != null || secretKeyStream != null) {
                if (publicKey == null) {
                    LogMessage(MessagesDecryption.VerificationPublicKeyNotMatching);
                    ret.Result = SignatureCheckResult.PublicKeyNotMatching;
                } else {
                    // The trailing signature list is read after the literal data. The one-pass
                    // signature is checked against the list's first entry, whichever one-pass
                    // entry matched. If no list follows, ret.Result is left as it was.
                    object signatureListObject = pgpFact.NextPgpObject();
                    if (signatureListObject != null && signature!=null) {
                        PgpSignatureList signatureList = (PgpSignatureList)signatureListObject;
                        if (signature.Verify(signatureList[0]) == false) {
                            LogMessage(MessagesDecryption.VerificationBrokenSignature);
                            ret.Result = SignatureCheckResult.SignatureBroken;
                        } else {
                            ret.Result = SignatureCheckResult.SignatureVerified;
                        }
                    }
                }
            }
            return result;
        }

        ///<summary>
        /// Verifies the signature and extracts the content of the signed data. 
        ///</summary>
        ///<param name="pss">The one pass signature list.</param>
        ///<param name="pgpFact">The object factory.</param>
        ///<param name="secretKeyStream">The secret key stream.</param>
        ///<param name="verificationKeyStream">The verification key stream.</param>
        ///<param name="savePath">The save path.</param>
        ///<param name="ret">The verification result holder.</param>
        ///<returns>The paths of the extracted files.</returns>
        private string[] VerifyOnePassSignedFiles(
            PgpOnePassSignatureList pss, 
            PgpObjectFactory pgpFact,
            KeyStore secretKeyStream, 
            Stream verificationKeyStream,
            string savePath, 
            DecryptionContext ret)
        {
            // Same key lookup and result handling as VerifyOnePassSignedData, but the literal goes
            // to files under savePath and the created paths are returned. Missing keys are not
            // logged inside the loop.
            LogMessage(MessagesDecryption.VerificationOnePass);
            PgpOnePassSignature signature = null;
            PgpPublicKey publicKey = null;
            int i;

            // verificationKeyStream is preferred over secretKeyStream. The first one-pass entry
            // whose key is found stops the loop.
            if (verificationKeyStream != null || secretKeyStream != null) {
                for (i = 0; i != pss.Count; i++) {
                    signature = (PgpOnePassSignature)pss[i];

                    if (verificationKeyStream != null) {
                        publicKey = ReadPublicKey(verificationKeyStream, signature.KeyId);
                    } else {
                        publicKey = GetPublicKeyFromKeyStore(secretKeyStream, signature.KeyId);
                    }

                    if (publicKey != null) {
                        break;
                    }
                }

                // InitVerify must come before extraction, because ExtractLiteralFiles hashes the
                // bytes as it writes them.
                if (publicKey != null) {
                    signature.InitVerify(publicKey);
                }
            }

            object message = pgpFact.NextPgpObject();
            // The empty array is only a starting value. A non-literal object throws before it
            // could be returned.
            string[] result = new string[0];

            if (message is PgpLiteralData) {
                if (publicKey != null) {
                    result = ExtractLiteralFiles((PgpLiteralData)message, signature, savePath);
                } else {
                    result = ExtractLiteralFiles((PgpLiteralData)message, null, savePath);
                }
            } else {
                throw new NonPGPDataException(MessagesDecryption.VerificationUnkownMessageType + message);
            }

            // A missing key gives PublicKeyNotMatching. Otherwise the trailing list's first entry
            // decides between SignatureBroken and SignatureVerified, and a missing list leaves
            // ret.Result unchanged.
            if (verificationKeyStream != null || secretKeyStream != null) {
                if (publicKey == null) {
                    LogMessage(MessagesDecryption.VerificationPublicKeyNotMatching);
                    ret.Result = SignatureCheckResult.PublicKeyNotMatching;
                } else {
                    object signatureListObject = pgpFact.NextPgpObject();
                    if (signatureListObject != null && signature != null) {
                        PgpSignatureList signatureList = (PgpSignatureList)signatureListObject;
                        if (signature.Verify(signatureList[0]) == false) {
                            LogMessage(MessagesDecryption.VerificationBrokenSignature);
                            ret.Result = SignatureCheckResult.SignatureBroken;
                        } else {
                            LogMessage(MessagesDecryption.VerificationValidSignature);
                            ret.Result = SignatureCheckResult.SignatureVerified;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Verifies the signature and saves the content of the signed data. 
        /// </summary>
        /// <param name="signatureList">The signature list.</param>
        /// <param name="pgpFact">The object factory.</param>
        /// <param name="secretKeyStream">The secret key stream.</param>
        /// <param name="verificationKeyStream">The verification key stream.</param>
        /// <param name="targetStream">The target stream.</param>
        /// <param name="ret">The verification result holder.</param>
        /// <returns>The file name stored in the literal data.</returns>
        private string VerifySignedData(
            PgpSignatureList signatureList,
            PgpObjectFactory pgpFact, 
            KeyStore secretKeyStream, 
            Stream verificationKeyStream,
            Stream targetStream, 
            DecryptionContext ret)
        {
            // Handles the layout where the signature packet comes before the literal data, which
            // is the layout InternalSignAndEncryptStreamV3 writes. The signature is initialised
            // first, then updated with the literal bytes, then checked without a trailing packet.
            LogMessage(MessagesDecryption.VerificationSignature);

            PgpSignature signature = null;
            PgpPublicKey publicKey = null;

            int i;

            // Only BinaryDocument, CanonicalTextDocument and DefaultCertification signatures are
            // tried, and others are skipped. The first one whose key is found ends the loop. An
            // empty list leaves signature null.
            if (verificationKeyStream != null || secretKeyStream != null) {
                for (i = 0; i < signatureList.Count; i++) {
                    signature = (PgpSignature)signatureList[i];
                    if (signature.SignatureType == PgpSignature.BinaryDocument ||
                        signature.SignatureType == PgpSignature.CanonicalTextDocument ||
                        signature.SignatureType == PgpSignature.DefaultCertification) {
                        if (verificationKeyStream != null) {
                            publicKey = ReadPublicKey(verificationKeyStream, signature.KeyId);
                        } else {
                            publicKey = GetPublicKeyFromKeyStore(secretKeyStream, signature.KeyId);
                        }

                        LogFormatted(MessagesDecryption.VerificationHashAlgorithm, signature.HashAlgorithm.ToString());

                        if (publicKey != null) {
                            LogFormatted(MessagesDecryption.VerificationPublicKeyFound, KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                            break;
                        } else {
                            LogFormatted(MessagesDecryption.VerificationSignatureNotFound, KeyPairInformation.KeyIdToHex(signature.KeyId));
                        }
                    }
                }

                // Initialising before the literal is read lets WriteSignatureLiteralData hash
                // every byte it copies.
                if (publicKey != null) {
                    signature.InitVerify(publicKey);
                }
            }
            
            object message = pgpFact.NextPgpObject();
            string result = string.Empty;

            // Without a matching key, the data is still written with a null signature, so nothing
            // is hashed.
            if (message is PgpLiteralData) {
                if (publicKey != null) {
                    result = WriteSignatureLiteralData((PgpLiteralData)message, signature, targetStream);
                } else {
                    result = WriteSignatureLiteralData((PgpLiteralData)message, (PgpSignature)null, targetStream);
                }
            } else {
                throw new NonPGPDataException(MessagesDecryption.VerificationUnkownMessageType + message);
            }

            // A non-null publicKey means a signature was chosen and initialised. Verify() then
            // compares the hash built from the literal bytes with that signature.
            if (verificationKeyStream != null || secretKeyStream != null) {
                if (publicKey == null) {
                    LogMessage(MessagesDecryption.VerificationPublicKeyNotMatching);
                    ret.Result = SignatureCheckResult.PublicKeyNotMatching;
                } else {
                    if (signature != null && signature.Verify() == false) {
                        LogMessage(MessagesDecryption.VerificationBrokenSignature);
                        ret.Result = SignatureCheckResult.SignatureBroken;
                    } else {
                        LogMessage(MessagesDecryption.VerificationValidSignature);
                        ret.Result = SignatureCheckResult.SignatureVerified;
                    }
                }
            }

            // The stored file name is returned whatever the verification result, so callers must
            // read ret.Result to learn whether the signature held.
            return result;
        }

        ///<summary>
        /// Verifies the signature and extracts the content of the signed data. 
        ///</summary>
        ///<param name="s">The signature list.</param>
        ///<param name="pgpFact">The object factory or the literal data.</param>
        ///<param name="secretKeyStream">The secret key stream.</param>
        ///<param name="verificationKeyStream">The verification key stream.</param>
        ///<param name="savePath">The save path.</param>
        ///<param name="ret">The verification result holder.</param>
        ///<returns>The paths of the extracted files.</returns>
        private string[] VerifySignedFiles(
            PgpSignatureList s, 
            object pgpFact, 
            KeyStore secretKeyStream,
            Stream verificationKeyStream, 
            string savePath, 
            DecryptionContext ret)
        {
            // Same as VerifySignedData, but the literal goes to files under savePath and the
            // created paths are returned.
            LogMessage(MessagesDecryption.VerificationSignature);

            PgpSignature signature = null;
            PgpPublicKey publicKey = null;
            int i;

            if (verificationKeyStream != null || secretKeyStream != null) {
                // The type filter and key-source priority are the same as in VerifySignedData. The
                // loop stops at the first signature whose key is found.
                for (i = 0; i < s.Count; i++) {
                    signature = (PgpSignature)s[i];
                    if (signature.SignatureType == PgpSignature.BinaryDocument ||
                        signature.SignatureType == PgpSignature.CanonicalTextDocument ||
                        signature.SignatureType == PgpSignature.DefaultCertification) {
                        if (verificationKeyStream != null) {
                            publicKey = ReadPublicKey(verificationKeyStream, signature.KeyId);
                        } else {
                            publicKey = GetPublicKeyFromKeyStore(secretKeyStream, signature.KeyId);
                        }
                        if (publicKey != null) {
                            break;
                        }
                    }
                }

                if (publicKey != null) {
                    signature.InitVerify(publicKey);
                }
            }


            string[] result = new string[0];

            // pgpFact may be a factory, which is then read for the next object, or it may already
            // be the literal data object, which is used directly.
            object message = pgpFact is PgpObjectFactory ? ((PgpObjectFactory)pgpFact).NextPgpObject() : pgpFact;

            if (message is PgpLiteralData) {
                if (publicKey != null) {
                    // With a key, ExtractSignedFiles hashes the content as it writes it, or
                    // through CopyHashed for a zip, so Verify below sees every byte.
                    result = ExtractSignedFiles((PgpLiteralData)message, signature, savePath);
                } else {
                    result = ExtractSignedFiles((PgpLiteralData)message, null, savePath);
                }
            } else {
                throw new NonPGPDataException(MessagesDecryption.VerificationUnkownMessageType + message);
            }

            // PublicKeyNotMatching when no key was found, otherwise SignatureBroken or
            // SignatureVerified from the accumulated hash. Without a key source, ret is not
            // changed.
            if (verificationKeyStream != null || secretKeyStream != null) {
                if (publicKey == null) {
                    LogMessage(MessagesDecryption.VerificationPublicKeyNotMatching);
                    ret.Result = SignatureCheckResult.PublicKeyNotMatching;
                } else if (signature.Verify() == false) {
                    LogMessage(MessagesDecryption.VerificationBrokenSignature);
                    ret.Result = SignatureCheckResult.SignatureBroken;
                } else {
                    ret.Result = SignatureCheckResult.SignatureVerified;
                }
            }
            return result;
        }

        #endregion

    }
}
