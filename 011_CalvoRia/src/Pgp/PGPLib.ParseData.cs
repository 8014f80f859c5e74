/*
 * Builds and unpacks OpenPGP messages with BouncyCastle. The signing path reads the whole input
 * into memory while hashing it. It then writes a complete signature packet ahead of the literal
 * data, inside optional compression, inside encryption, inside optional ASCII armor. The parsing
 * path starts from a decompressed packet and looks at its first object. A literal packet is
 * written out directly. A one-pass signature list or an old-style signature list goes to a signed
 * parser. That parser picks the first signature whose public key can be found, initialises it, and
 * feeds it every literal byte while copying. It then records the outcome in a shared
 * SignatureCheck. The folder variants write files under a directory and unpack names ending in
 * .tar through TarReader.
 */
using System;
using System.IO;

using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.Attr;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Zlib;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Security;

using CalvoRia.Tar;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;

namespace CalvoRia.Pgp {
    public partial class PGPLib
    {
        /// <summary>
        /// Writes a message where the finished signature packet comes before the literal data,
        /// rather than a one-pass header with a trailing signature. The signature must be complete
        /// before any literal byte is written, so the whole input is first copied into a
        /// MemoryStream while being hashed, and only then replayed. Layers are nested outside-in as
        /// armor, encryption, optional compression, then the signature and literal packets.
        /// </summary>
        private void InternalSignAndEncryptStreamV3(
            Stream inputStream,
            string embeddedFileName,
            Stream privateKeyStream,
            string password,
            String pbePassword,
            PgpPublicKey[] publicKeys,
            Stream outputStream,
            DateTime accessTime,
            bool armor)
        {
            RewindMemoryStream(inputStream);
            // Only the last path segment is embedded in the literal packet, so
            // "/data/reports/q1.txt" is stored as "q1.txt".
            embeddedFileName = Path.GetFileName(embeddedFileName);
            PgpEncryptedDataGenerator encryptedGenerator = null;
            PgpCompressedDataGenerator compressedGenerator = null;
            PgpSignatureGenerator signGenerator = null;
            // origOut keeps the caller's stream once outputStream is replaced by the armor
            // wrapper; every later write goes through the wrapper.
            Stream origOut = null;

            if (armor)
            {
                Debug("Output is ASCII armored");
                origOut = outputStream;
                outputStream = new ArmoredOutputStream(origOut);
                SetAsciiVersionHeader(outputStream);
            }

            try
            {
                // Defaults come from the instance's Compression and Cypher settings, parsed from
                // their string names.
                CompressionAlgorithmTag compressionAlgorithmTag = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
                SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());

                // With exactly one recipient, that key's preferences replace the instance
                // settings; with several recipients the instance settings are used for all of
                // them.
                if (publicKeys.Length == 1)
                {
                    // prefer the algorithms defined in the key, not the user algorithms
                    compressionAlgorithmTag = this.PreferredCompression(publicKeys[0]);
                    symmetricKeyAlgorithm = this.PreferredCypher(publicKeys[0]);
                }

                bool withIntegrityCheck = false;
                // Each AddMethod call below adds one more way to recover the session key, so the
                // message can be opened by the password or by any one of the listed keys.
                encryptedGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, withIntegrityCheck, new SecureRandom());

                // A null or empty password adds no password method; only keys are then used.
                if (pbePassword != null && !string.Empty.Equals(pbePassword))
                {
                    Debug("Encrypting with a password (PBE)");
                    encryptedGenerator.AddMethod(pbePassword.ToCharArray(), HashAlgorithmTag.Sha1);
                }

                foreach (PgpPublicKey publicKey in publicKeys)
                {
                    Debug("Encrypting with public key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    encryptedGenerator.AddMethod(publicKey);
                }

                // Every entry of masterKeysList is added as an extra recipient in addition to the
                // caller's keys, using the encryption key read from its public ring.
                foreach (KeyPairInformation masterKey in masterKeysList)
                {
                    PgpPublicKey encryptionKey = ReadPublicKeyForEncryption(masterKey.PublicRing);
                    encryptedGenerator.AddMethod(encryptionKey);
                    Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(encryptionKey.KeyId));
                }

                // Opening writes the session-key packets first. Passing a 64 KiB buffer makes
                // BouncyCastle emit the encrypted data in partial-length chunks, so the total size
                // never has to be known in advance.
                using (Stream encryptedOutput = encryptedGenerator.Open(outputStream, new byte[65536]))
                {
                    {

                        // Created for both branches but only opened in the compressed branch
                        // below; whether it needs closing is decided later by whether
                        // compressedData was set.
                        compressedGenerator = new PgpCompressedDataGenerator(compressionAlgorithmTag);

                        // The same password is used both to locate the secret key and to unlock
                        // its private part.
                        PgpSecretKey signingKey = ReadSigningSecretKey(privateKeyStream, password);
                        PgpPrivateKey pgpPrivKey = CalvoRia.BC.BaseLib.ExtractPrivateKey(signingKey, password);
                        Debug("Signature with hash algorithm {0}", this.hash.ToString());
                        // The key algorithm comes from the signing key itself, while the digest
                        // comes from the instance's Hash setting.
                        signGenerator = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, CalvoRia.BC.BaseLib.ParseHashAlgorithm(this.Hash.ToString()));
                        // BinaryDocument means the raw bytes are hashed as they are, with no
                        // line-ending canonicalisation, which matches the byte-for-byte copy
                        // below.
                        signGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                        // Only the first user id becomes a hashed signer-user-id subpacket; a key
                        // with no user ids leaves the signature without one.
                        foreach (String userId in signingKey.PublicKey.GetUserIds())
                        {
                            PgpSignatureSubpacketGenerator subPacketGenerator = new PgpSignatureSubpacketGenerator();
                            subPacketGenerator.SetSignerUserId(false, userId);
                            signGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
                            Debug("Signing for user Id {0}", userId);
                            // Just the first one is enough                        
                            break;
                        }


                        Stream compressedData = null;

                        // MAX_INMEMORY_FILE_SIZE is only the starting capacity; the MemoryStream
                        // grows past it if the input is larger, so the whole input is held in
                        // memory.
                        MemoryStream ms = new MemoryStream(MAX_INMEMORY_FILE_SIZE);
                        try
                        {
                            byte[] buf = new byte[1 << 16];
                            int len = -1;
                            // Each chunk goes both into the buffer and into the signature hash, so
                            // once Read returns 0 the signature covers exactly the bytes that will
                            // be written. An empty input gives a signature over zero bytes and an
                            // empty literal packet.
                            while ((len = inputStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                ms.Write(buf, 0, len);
                                signGenerator.Update(buf, 0, len);
                            }

                            PgpLiteralDataGenerator literalGenerator = new PgpLiteralDataGenerator();
                            Stream literalOut = null;

                            // In both branches the signature packet is encoded before the literal
                            // packet is opened, because a reader of this layout needs the
                            // signature first. The only difference is whether both packets sit
                            // directly in the encrypted stream or inside a compressed packet.
                            if (compressionAlgorithmTag == CompressionAlgorithmTag.Uncompressed)
                            {
                                // Generate finalises the hash, so it must come after the read loop
                                // has consumed all input.
                                signGenerator.Generate().Encode(encryptedOutput);
                                // accessTime is stored as the literal packet's date, next to the
                                // embedded name and the content type from GetContentType.
                                literalOut = literalGenerator.Open(encryptedOutput, this.GetContentType(), embeddedFileName, accessTime, new byte[1 << 16]);
                                Debug("No compression used");

                            }
                            else
                            {
                                compressedData = compressedGenerator.Open(encryptedOutput);
                                signGenerator.Generate().Encode(compressedData);
                                literalOut = literalGenerator.Open(compressedData, this.GetContentType(), embeddedFileName, accessTime, new byte[1 << 16]);
                                Debug("Compression used is {0}", compressionAlgorithmTag.ToString());
                            }

                            using (Stream fOut = literalOut)
                            {
                                // The buffered copy is written because the input stream was
                                // already read to its end by the hashing loop.
                                CalvoRia.BC.BaseLib.WriteLiteralData(fOut, ms);
                            }

                            // The literal generator is closed after its stream is disposed,
                            // finishing the literal packet before any outer layer is closed.
                            literalGenerator.Close();
                        }
                        finally
                        {
                            if (ms != null)
                            {
                                ms.Dispose();
                            }
                        }

                        // compressedData is non-null only when the compressed branch ran. The
                        // compressed packet must be flushed and closed here, inside the encrypted
                        // stream, before the using block disposes encryptedOutput.
                        if (compressedData != null)
                        {
                            compressedData.Flush();
                            compressedGenerator.Close();
                        }

                    }
                }

                // Closing the generator completes the encrypted packet after its stream has been
                // disposed.
                encryptedGenerator.Close();


            }
            finally
            {
                // Runs in finally so the armor wrapper is finished even when key reading, signing
                // or writing throws.
                if (armor)
                {
                    CalvoRia.BC.BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }

        /// <summary>
        /// If the inner stream of the cipher stream is a BcpgInputStream whose inner stream is
        /// a BcpgInputStream.PartialInputStream, makes it discard the end of stream,
        /// so that it won't read a byte after the end of packet.
        /// </summary>
        /// <param name="crypto">
        /// A <see cref="CipherStream"/>
        /// </param>
        private void FixPartialInputStream(CipherStream crypto)
        {
            // BouncyCastle 2.x's partial packet stream stops at the end of its packet by itself.
        }

        /// <summary>
        /// Recursively find the BcpgInputStream.PartialInputStream inner stream of the BcpgInputStream
        /// CipherStream, ZInputStream, or BcpgInputStream.
        /// When found - make it discard the end of stream, so that it won't read after the end of packet.
        /// </summary>
        /// <param name="bcpg">
        /// A <see cref="BcpgInputStream"/>
        /// </param>
        private void FixPartialInputStream(BcpgInputStream bcpg)
        {
            // BouncyCastle 2.x's partial packet stream stops at the end of its packet by itself.
        }

        /// <summary>
        /// Same as the three-argument overload with no signature, so the data is copied without
        /// being hashed.
        /// </summary>
        internal string ParseLiteralData(PgpLiteralData ld, Stream fOut)
        {
            return ParseLiteralData(ld, null, fOut);
        }

        /// <summary>
        /// Copies the literal packet's content to fOut and returns the name stored in the packet.
        /// When ops is given, every byte is fed to it so the caller can verify later. A null fOut
        /// makes the method create a file named after the embedded name and dispose it afterwards.
        /// A stream passed in by the caller is left open.
        /// </summary>
        internal string ParseLiteralData(PgpLiteralData ld, PgpOnePassSignature ops, Stream fOut)
        {
            Debug("Found literal data packet");
            string fileName = ld.FileName;

            Stream dataStream = ld.GetInputStream();



            Debug("Decrypted file original name is {0}", fileName);
            // Ownership is recorded before fOut is replaced, so only a stream created here is
            // disposed at the end.
            bool ownsOutput = fOut == null;
            if (fOut == null)
            {
                // Only the file-name part is used, so an embedded "dir/a.txt" is created as
                // "a.txt" in the current directory.
                fOut = File.Create(Path.GetFileName(fileName));
            }

            if (dataStream is BcpgInputStream)
            {
                // BouncyCastle does not close the DigestStream after the packet, 
                // and so we have to make the inner PartialInputStream discard 
                // the end of stream. See BouncyCastle bug #1025.
                FixPartialInputStream((BcpgInputStream)dataStream);
            }

            // Binary data, or any data when keepLineEndings is set, is copied byte for byte. Text
            // data is buffered in full and rewritten line by line with the local line separator.
            if (ld.Format == PgpLiteralData.Binary || keepLineEndings)
            {
                byte[] buffer = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                int bytesRead;
                while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (ops != null)
                    {
                        // The signature is fed the bytes as received, before any line-ending
                        // rewrite, so verification covers the data as it was signed.
                        ops.Update(buffer, 0, bytesRead);
                    }
                    fOut.Write(buffer, 0, bytesRead);
                }
            }
            else
            {
                // in case we have text file with different line separator as the current (expected at the output) line separator - use LargeMemStream for temp files
                using (var memStream = new CalvoRia.Pgp.Extra.LargeMemStream())
                {
                    // Text content is first copied whole into a temporary stream, because the line
                    // reader below needs a seekable source it can restart from position 0.
                    byte[] buffer = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                    int bytesRead;

                    // to fix the line endings we harness utils used for handling ClearSigned messages
                    while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (ops != null)
                        {
                            // As in the binary branch, the hash sees the original bytes; only the
                            // bytes written to fOut later get new separators.
                            ops.Update(buffer, 0, bytesRead);
                        }
                        memStream.Write(buffer, 0, bytesRead);
                    }

                    memStream.Flush();
                    // Rewinding is required; without it the line reader would start at the end of
                    // the buffer and write nothing.
                    memStream.Position = 0;

                    MemoryStream lineOut = new MemoryStream();
                    bool isPrefixNewLine;
                    // The helper's return value is kept in b and handed to the next call, and -1
                    // ends the loop. Each line is written without its own separator. The separator
                    // from getLineSeparator is added only when the helper reports one, so a last
                    // line without a separator stays without one.
                    int b = ClearSignedHelper.readInputLine(lineOut, memStream, out isPrefixNewLine);
                    byte[] lineSep = ClearSignedHelper.getLineSeparator();
                    byte[] line = lineOut.ToArray();
                    fOut.Write(line, 0, ClearSignedHelper.getLengthWithoutSeparator(line));
                    if (isPrefixNewLine)
                        fOut.Write(lineSep, 0, lineSep.Length);

                    // Repeats the same write step for every further line until the helper signals
                    // the end with -1.
                    while (b != -1)
                    {
                        b = ClearSignedHelper.readInputLine(lineOut, b, memStream, out isPrefixNewLine);
                        line = lineOut.ToArray();
                        fOut.Write(line, 0, ClearSignedHelper.getLengthWithoutSeparator(line));
                        if (isPrefixNewLine)
                            fOut.Write(lineSep, 0, lineSep.Length);
                    }
                }
            }
            // Only a file created by this method is disposed; a caller's stream stays open for the
            // caller to close.
            if (ownsOutput)
            {
                fOut.Dispose();
            }
            return fileName;
        }

        /// <summary>
        /// Writes the literal content under folderName and returns the paths written. An embedded
        /// name ending in .tar is matched case-insensitively, so "Backup.TAR" qualifies, and it is
        /// unpacked with TarReader, which returns its own list of extracted paths.
        /// </summary>
        internal string[] ParseLiteralDataTo(PgpLiteralData ld, PgpOnePassSignature signature, string folderName)
        {
            Debug("Found literal data packet");
            string fileName = ld.FileName;
            if (fileName.ToUpper().EndsWith(".TAR"))
            {
                Debug("Found multiple file archive");
                using (var currentStream = ld.GetInputStream())
                {
                    TarReader tarReader = new TarReader(currentStream);
                    return tarReader.ExtractAll(folderName);
                }
            }
            else
            {
                // The directory part is dropped, and a name with no file part, such as "docs/" or
                // an empty name, is replaced by "output".
                fileName = Path.GetFileName(fileName);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "output";
                }

                // File.Create replaces an existing file of the same name. The stream is owned by
                // this using block, so ParseLiteralData sees a non-null stream and leaves it open.
                using (var output = File.Create(Path.Combine(folderName, fileName)))
                {
                    Debug("Decrypted file original name is {0}", fileName);

                    this.ParseLiteralData(ld, signature, output);

                    return new string[] { Path.Combine(folderName, fileName) };
                }
            }
        }

        /// <summary>
        /// Old-style counterpart of ParseLiteralData, where the whole signature packet was read
        /// before the data, so a PgpSignature is fed instead of a one-pass entry. fOut must be
        /// supplied, and the data stream is disposed by the using block.
        /// </summary>
        private string ParseLiteralDataVersion3(PgpLiteralData ld, PgpSignature signature, Stream fOut)
        {
            Debug("Found literal data packet");
            string fileName = ld.FileName;
            Debug("Decrypted file original name is {0}", fileName);
            using (Stream dataStream = ld.GetInputStream())
            {
                if (dataStream is BcpgInputStream)
                {
                    // see bug report PGP.NET-11 (bouncycastle bug #1025)
                    // probably not a problem, since this method is used only for old packets
                    FixPartialInputStream((BcpgInputStream)dataStream);
                }

                byte[] buffer = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                int bytesRead;

                // if it is binary - no need for extra fixes...
                if (ld.Format == PgpLiteralData.Binary || keepLineEndings)
                {
                    while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (signature != null)
                        {
                            signature.Update(buffer, 0, bytesRead);
                        }
                        fOut.Write(buffer, 0, bytesRead);
                    }
                }
                else
                {
                    // in case we have text file with different line separator as the current (expected at the output) line separator - use LargeMemStream for temp files
                    using (var memStream = new CalvoRia.Pgp.Extra.LargeMemStream())
                    {
                        // to fix the line endings we harness utils used for handling ClearSigned messages
                        while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (signature != null)
                            {
                                signature.Update(buffer, 0, bytesRead);
                            }
                            memStream.Write(buffer, 0, bytesRead);
                        }
                        memStream.Flush();
                        // The buffer is rewound so the line reader starts at the first byte of the
                        // copied text.
                        memStream.Position = 0;

                        MemoryStream lineOut = new MemoryStream();
                        bool isPrefixNewLine;
                        // The same line-by-line rewrite as ParseLiteralData. The signature was
                        // already fed the untouched bytes in the loop above.
                        int b = ClearSignedHelper.readInputLine(lineOut, memStream, out isPrefixNewLine);
                        byte[] lineSep = ClearSignedHelper.getLineSeparator();
                        byte[] line = lineOut.ToArray();
                        fOut.Write(line, 0, ClearSignedHelper.getLengthWithoutSeparator(line));
                        if (isPrefixNewLine)
                            fOut.Write(lineSep, 0, lineSep.Length);

                        while (b != -1)
                        {
                            b = ClearSignedHelper.readInputLine(lineOut, b, memStream, out isPrefixNewLine);
                            line = lineOut.ToArray();
                            fOut.Write(line, 0, ClearSignedHelper.getLengthWithoutSeparator(line));
                            if (isPrefixNewLine)
                                fOut.Write(lineSep, 0, lineSep.Length);
                        }
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// Folder variant of the old-style path. It has the same .tar detection and the same
        /// "output" fallback as ParseLiteralDataTo, but writes through ParseLiteralDataVersion3 so
        /// a PgpSignature can be fed.
        /// </summary>
        private string[] ParseLiteralDataVersion3To(PgpLiteralData ld, PgpSignature ops, string folderName)
        {
            Debug("Found literal data packet");
            string fileName = ld.FileName;
            if (fileName.ToUpper().EndsWith(".TAR"))
            {
                Debug("Found multiple file archive");
                TarReader tarReader = new TarReader(ld.GetInputStream());
                return tarReader.ExtractAll(folderName);
            }
            else
            {
                fileName = Path.GetFileName(fileName);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "output";
                }
                // The created file is disposed by this block; ParseLiteralDataVersion3 only writes
                // to it.
                using (var output = File.Create(Path.Combine(folderName, fileName)))
                {
                    Debug("Decrypted file original name is {0}", fileName);


                    this.ParseLiteralDataVersion3(ld, ops, output);

                    return new string[] { Path.Combine(folderName, fileName) };
                }
            }
        }

        /// <summary>
        /// Decompresses the packet and dispatches on its first object. A literal packet is written
        /// without any signature check. A one-pass list or an old-style signature list goes to the
        /// matching signed parser. When verifySignature is false, both key sources are passed as
        /// null, so the signed parsers only copy the data and leave signatureCheck unchanged. Any
        /// other first object, including null at end of data, throws NonPGPDataException.
        /// </summary>
        internal string ParseCompressedData(PgpCompressedData message, bool verifySignature, SignatureCheck signatureCheck, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            Debug("Decrypted data compression algorithm is {0}", message.Algorithm.ToString());

            // The same factory is handed to the signed parsers so they keep reading the packets
            // that follow the signature list inside this compressed data.
            PgpObjectFactory pgpObjects = new PgpObjectFactory(message.GetDataStream());

            object messageContent = pgpObjects.NextPgpObject();
            if (messageContent is PgpLiteralData)
            {
                return this.ParseLiteralData((PgpLiteralData)messageContent, outputFileStream);
            }
            else if (messageContent is PgpOnePassSignatureList)
            {
                if (verifySignature)
                {
                    return this.ParseSignedData((PgpOnePassSignatureList)messageContent, pgpObjects, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                }
                else
                {
                    return this.ParseSignedData((PgpOnePassSignatureList)messageContent, pgpObjects, null, null, outputFileStream, signatureCheck);
                }
            }
            else if (messageContent is PgpSignatureList)
            {
                if (verifySignature)
                {
                    return this.ParseSignedDataVersion3((PgpSignatureList)messageContent, pgpObjects, keyStore, publicKeyStream, outputFileStream, signatureCheck);
                }
                else
                {
                    return this.ParseSignedDataVersion3((PgpSignatureList)messageContent, pgpObjects, null, null, outputFileStream, signatureCheck);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + messageContent);
            }
        }


        /// <summary>
        /// Folder counterpart of ParseCompressedData. Each signed branch is given a new
        /// SignatureCheck created here, so its verification result is not passed back to the caller
        /// of this method.
        /// </summary>
        internal string[] ParseCompressedDataTo(PgpCompressedData message, bool verifySignature, KeyStore keyStore, Stream publicKeyStream, string outputFolderLocation)
        {
            Debug("Found compressed packet");
            Debug("Compressed algorithm is {0}", message.Algorithm.ToString());

            PgpObjectFactory pgpObjects = new PgpObjectFactory(message.GetDataStream());
            object messageContent = pgpObjects.NextPgpObject();


            if (messageContent is PgpLiteralData)
            {
                return this.ParseLiteralDataTo((PgpLiteralData)messageContent, null, outputFolderLocation);
            }
            else if (messageContent is PgpOnePassSignatureList)
            {
                if (verifySignature)
                {
                    return this.ParseSignedDataTo((PgpOnePassSignatureList)messageContent, pgpObjects, keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                }
                else
                {
                    return this.ParseSignedDataTo((PgpOnePassSignatureList)messageContent, pgpObjects, null, null, outputFolderLocation, new SignatureCheck());
                }
            }
            else if (messageContent is PgpSignatureList)
            {
                if (verifySignature)
                {
                    // For old-style signatures the next object, the expected literal packet, is
                    // read here and passed in, because ParseSignedDataVersion3To takes that object
                    // rather than the factory.
                    return this.ParseSignedDataVersion3To((PgpSignatureList)messageContent, pgpObjects.NextPgpObject(), keyStore, publicKeyStream, outputFolderLocation, new SignatureCheck());
                }
                else
                {
                    return this.ParseSignedDataVersion3To((PgpSignatureList)messageContent, pgpObjects.NextPgpObject(), null, null, outputFolderLocation, new SignatureCheck());
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + messageContent);
            }
        }


        /// <summary>
        /// Handles one-pass signed data. It selects a signature and its key, copies the literal
        /// packet while hashing it, then reads the trailing signature list and records the outcome
        /// in result. With no key source at all, the data is only copied and result is not touched.
        /// </summary>
        internal String ParseSignedData(
            PgpOnePassSignatureList onePassList,
            PgpObjectFactory factory,
            KeyStore keyStore,
            Stream publicKeyStream,
            Stream outputFileStream,
            SignatureCheck result)
        {
            Debug("Found signature");

            PgpOnePassSignature signature = null;
            PgpPublicKey publicKey = null;
            int i;

            // When both sources are given, the key stream is used and the key store is ignored.
            if (publicKeyStream != null || keyStore != null)
            {
                // Entries are tried in order and the loop stops at the first one whose key id
                // resolves to a key. If none resolves, publicKey stays null after the loop.
                for (i = 0; i != onePassList.Count; i++)
                {
                    signature = onePassList[i];

                    if (publicKeyStream != null)
                    {
                        publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                    }
                    else
                    {
                        publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
                    }

                    if (publicKey != null)
                    {
                        Debug("Signed with key {0}", publicKey.KeyId);
                        break;
                    }
                    else
                    {
                        Debug("Signed with unknown key {0}", signature.KeyId);
                    }
                }

                // After a successful break, signature is the entry whose key was found. InitVerify
                // must happen before the literal data is read, because the hash is fed during the
                // copy.
                if (publicKey != null)
                {
                    signature.InitVerify(publicKey);
                }
            }

            // The literal packet must directly follow the one-pass list; anything else, including
            // end of data, throws PGPException.
            object message = factory.NextPgpObject();
            string fileName = "";
            if (message is PgpLiteralData)
            {
                if (publicKey != null)
                {
                    fileName = this.ParseLiteralData((PgpLiteralData)message, signature, outputFileStream);
                }
                else
                {
                    fileName = this.ParseLiteralData((PgpLiteralData)message, outputFileStream);
                }
            }
            else
            {
                throw new PGPException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                // A key source was supplied but no entry matched it, so the outcome is
                // PublicKeyNotMatching even though the data was written.
                if (publicKey == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    result.result = SignatureCheckResult.PublicKeyNotMatching;
                }
                else
                {
                    // The trailing signature list can only be read after the literal data has been
                    // consumed. The first entry of that list is used for verification. If nothing
                    // follows, result keeps its earlier value.
                    object o1 = factory.NextPgpObject();
                    if (o1 != null && signature != null)
                    {
                        PgpSignatureList p3 = (PgpSignatureList)o1;
                        if (!signature.Verify(p3[0]))
                        {
                            Debug("The signature of the message did not passed verification.");
                            result.result = SignatureCheckResult.SignatureBroken;
                        }
                        else
                        {
                            result.result = SignatureCheckResult.SignatureVerified;
                        }
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// Same flow as ParseSignedData, but the literal content goes into outputFolderLocation
        /// through ParseLiteralDataTo, and the written paths are returned. Verification again needs
        /// the trailing signature list that follows the literal packet.
        /// </summary>
        internal string[] ParseSignedDataTo(
            PgpOnePassSignatureList onePassList,
            PgpObjectFactory factory,
            KeyStore keyStore,
            Stream publicKeyStream,
            string outputFolderLocation,
            SignatureCheck signatureCheck)
        {
            Debug("Found signature");
            PgpOnePassSignature signature = null;
            PgpPublicKey publicKey = null;
            int i;

            if (publicKeyStream != null || keyStore != null)
            {
                // The first entry whose key id resolves ends the search. When the search ends with
                // no match, publicKey stays null and the data is copied without hashing.
                for (i = 0; i != onePassList.Count; i++)
                {
                    signature = onePassList[i];

                    if (publicKeyStream != null)
                    {
                        publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                    }
                    else
                    {
                        publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
                    }

                    if (publicKey != null)
                    {
                        break;
                    }
                }

                if (publicKey != null)
                {
                    signature.InitVerify(publicKey);
                }
            }

            object message = factory.NextPgpObject();

            // Replaced by the paths from ParseLiteralDataTo, or left unused when the non-literal
            // branch throws.
            string[] result = new string[] { };
            if (message is PgpLiteralData)
            {
                if (publicKey != null)
                {
                    result = this.ParseLiteralDataTo((PgpLiteralData)message, signature, outputFolderLocation);
                }
                else
                {
                    result = this.ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderLocation);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                if (publicKey == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
                }
                else
                {
                    // Reading the trailing list here relies on the literal data having been
                    // consumed by ParseLiteralDataTo first.
                    object o1 = factory.NextPgpObject();
                    if (o1 != null && signature != null)
                    {
                        PgpSignatureList p3 = (PgpSignatureList)o1;
                        if (!signature.Verify(p3[0]))
                        {
                            Debug("The signature of the message did not passed verification.");
                            signatureCheck.result = SignatureCheckResult.SignatureBroken;
                        }
                        else
                        {
                            Debug("The signature of the message passed verification.");
                            signatureCheck.result = SignatureCheckResult.SignatureVerified;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Handles old-style signed data, where complete signature packets come before the literal
        /// packet. Only binary-document, canonical-text and default-certification signatures are
        /// candidates. Because the signature packet already carries its value, Verify is called
        /// without an argument once the literal bytes have been fed.
        /// </summary>
        internal String ParseSignedDataVersion3(
            PgpSignatureList signatureList,
            PgpObjectFactory factory,
            KeyStore keyStore,
            Stream publicKeyStream,
            Stream outputFileStream,
            SignatureCheck signatureCheck)
        {
            Debug("Found signature (version 3, old style)");
            PgpSignature signature = null;
            PgpPublicKey publicKey = null;
            int i;
            if (publicKeyStream != null || keyStore != null)
            {
                for (i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];

                    // Entries of any other signature type are skipped without a key lookup. A list
                    // holding only such entries ends with publicKey null and is reported as
                    // PublicKeyNotMatching.
                    if ((signature.SignatureType == PgpSignature.BinaryDocument)
                        || (signature.SignatureType == PgpSignature.CanonicalTextDocument)
                        || (signature.SignatureType == PgpSignature.DefaultCertification))
                    {
                        if (publicKeyStream != null)
                        {
                            publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                        }
                        else
                        {
                            publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
                        }

                        Debug("Signature algorithm is {0}", signature.HashAlgorithm.ToString());
                        if (publicKey != null)
                        {
                            Debug("Message signed with Key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                            break;
                        }
                        else
                        {
                            Debug("Message signed with Unknown Key Id {0}", KeyPairInformation.KeyIdToHex(signature.KeyId));
                        }
                    }
                }

                // Initialised only when a key was found; that entry then receives every literal
                // byte in ParseLiteralDataVersion3.
                if (publicKey != null)
                {
                    signature.InitVerify(publicKey);
                }
            }

            // The literal packet is expected next in the factory; anything else throws
            // NonPGPDataException.
            object message = factory.NextPgpObject();
            string fileName = "";
            if (message is PgpLiteralData)
            {
                if (publicKey != null)
                {
                    fileName = this.ParseLiteralDataVersion3((PgpLiteralData)message, signature, outputFileStream);
                }
                else
                {
                    fileName = this.ParseLiteralDataVersion3((PgpLiteralData)message, null, outputFileStream);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                if (publicKey == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
                }
                else if (!signature.Verify())
                {
                    Debug("The signature of the message did not passed verification.");
                    signatureCheck.result = SignatureCheckResult.SignatureBroken;
                }
                else
                {
                    Debug("The signature of the message passed verification.");
                    signatureCheck.result = SignatureCheckResult.SignatureVerified;
                }
            }
            return fileName;
        }

        /// <summary>
        /// Folder variant of ParseSignedDataVersion3. It receives the already-read object following
        /// the signature list instead of a factory, and writes through ParseLiteralDataVersion3To.
        /// It applies the same signature-type filter and the same first-match key search.
        /// </summary>
        internal string[] ParseSignedDataVersion3To(
            PgpSignatureList signatureList,
            Object next,
            KeyStore keyStore,
            Stream publicKeyStream,
            string outputFolderLocation,
            SignatureCheck signatureCheck)
        {
            Debug("Found signature (version 3, old style)");
            PgpSignature signature = null;
            PgpPublicKey publicKey = null;
            int i;

            if (publicKeyStream != null || keyStore != null)
            {
                for (i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];

                    if ((signature.SignatureType == PgpSignature.BinaryDocument)
                        || (signature.SignatureType == PgpSignature.CanonicalTextDocument)
                        || (signature.SignatureType == PgpSignature.DefaultCertification))
                    {
                        if (publicKeyStream != null)
                        {
                            publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                        }
                        else
                        {
                            publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
                        }
                        if (publicKey != null)
                        {
                            break;
                        }
                    }
                }

                // InitVerify runs before the literal data is copied, so ParseLiteralDataVersion3
                // can feed the selected signature.
                if (publicKey != null)
                {
                    signature.InitVerify(publicKey);
                }
            }

            string[] result = new string[] { };
            // next must be the literal packet; any other object, including null, throws
            // NonPGPDataException with that object in the message.
            if (next is PgpLiteralData)
            {
                if (publicKey != null)
                {
                    result = this.ParseLiteralDataVersion3To((PgpLiteralData)next, signature, outputFolderLocation);
                }
                else
                {
                    result = this.ParseLiteralDataVersion3To((PgpLiteralData)next, null, outputFolderLocation);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + next);
            }

            // The outcome is written only when a key source was given: PublicKeyNotMatching with
            // no matching key, SignatureBroken on a failed check, otherwise SignatureVerified.
            if (publicKeyStream != null || keyStore != null)
            {
                if (publicKey == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
                }
                else if (!signature.Verify())
                {
                    Debug("The signature of the message did not passed verification.");
                    signatureCheck.result = SignatureCheckResult.SignatureBroken;
                }
                else
                {
                    signatureCheck.result = SignatureCheckResult.SignatureVerified;
                }
            }
            return result;
        }

    }

}
