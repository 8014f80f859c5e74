/*
 * Encrypts files, strings and streams to one or more OpenPGP public keys with Bouncy Castle,
 * nesting optional ASCII armor, an optional marker packet, a public-key encrypted session-key
 * container, optional compression and a literal data packet that holds the input. Every path adds
 * the given recipients and then each key pair in the shared extraKeyPairs list, so those extra
 * keys can also decrypt every message written here. When forceDefaultHash is set, the file and
 * flagged stream entry points switch to EncryptStreamForKeys, which buffers the whole input and
 * writes fixed-length old-format packets with IDEA. With exactly one given recipient, compression
 * and cipher follow that key's preferences instead of the Compression and Cypher properties. The
 * signing paths read recipient keys from streams and pass them on to EncryptAndSign or
 * EncryptAndSignStream.
 */
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using System.IO;
using System.Text;
namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Creates or overwrites outputFile and fills it from inputFile, streaming the data rather
        /// than buffering it. The file stream and any armor wrapper it gets are both disposed here
        /// on success and on failure.
        /// </summary>
        private void EncryptFileForKeys(FileInfo inputFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool armor, bool withIntegrityCheck, bool addMarkerPacket)
        {
            // This branch passes neither withIntegrityCheck nor addMarkerPacket, because
            // EncryptStreamForKeys takes neither of them.
            if (forceDefaultHash)
            {
                using (Stream outputFileStream = outputFile.Create())
                {
                    using (Stream inputFileStream = inputFile.OpenRead())
                    {
                        EncryptStreamForKeys(inputFileStream, inputFile.FullName, publicKeys, outputFileStream, armor);
                    }
                }
            }
            else
            {
                // oEncOut keeps the raw file stream once armor wraps it, so the finally block can
                // dispose both layers; currentOutput is always the layer the next packet is
                // written into.
                Stream oEncOut = null;
                Stream currentOutput = outputFile.Create();

                // Armor has to be in place before the marker or encrypted packet is written, so
                // that every later byte passes through the armor encoder.
                if (armor)
                {
                    RaiseLogEvent(StringTable.Get(-543264946));
                    oEncOut = currentOutput;
                    currentOutput = new ArmoredOutputStream(oEncOut);
                    ApplyArmorHeaders(currentOutput);
                }

                try
                {
                    // The Compression and Cypher properties are converted through their string
                    // names and serve as defaults.
                    CompressionAlgorithmTag compType = PgpHelper.ParseCompression(Compression.ToString());
                    SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = PgpHelper.ParseCypher(Cypher.ToString());
                    // Only the count of publicKeys decides this, so the key pairs from
                    // extraKeyPairs added below do not stop the single key's preferences from
                    // being used. With zero or several keys, the configured values stand.
                    if (publicKeys.Length == 1)
                    {
                        //try to select the same compression/algorithms as the public key prefers.
                        compType = GetPreferredCompressionAlgorithm(publicKeys[0]);
                        symmetricKeyAlgorithm = GetPreferredSymmetricAlgorithm(publicKeys[0]);
                        RaiseLogEventFormatted(StringTable.Get(-543272556), compType.ToString());
                        RaiseLogEventFormatted(StringTable.Get(-543272502), symmetricKeyAlgorithm.ToString());
                    }
                    // The marker packet goes before the encrypted packet. The flush pushes its
                    // bytes into currentOutput before the generator begins writing.
                    if (addMarkerPacket)
                    {
                        RaiseLogEvent(StringTable.Get(-543265895));
                        BcpgOutputStream markerOutput = new BcpgOutputStream(currentOutput);
                        WriteMarkerPacket(markerOutput);
                        markerOutput.Flush();
                    }
                    // A fresh SecureRandom is used to make the session key, and withIntegrityCheck
                    // selects the integrity-protected form of the encrypted packet.
                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, withIntegrityCheck, new SecureRandom());
                    foreach (PgpPublicKey publicKey in publicKeys)
                    {
                        encryptedDataGenerator.AddMethod(publicKey);
                        RaiseLogEventFormatted(StringTable.Get(-543265808), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    // extraKeyPairs is shared state. Each entry's public ring is reduced to its
                    // encryption key, so every message also goes to these keys.
                    foreach (KeyPairInformation keyInformation in extraKeyPairs)
                    {
                        PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyInformation.PublicRing);
                        encryptedDataGenerator.AddMethod(publicKey);
                        RaiseLogEventFormatted(StringTable.Get(-543272330), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    // Opening with a 65536-byte buffer writes partial-length packets, so the
                    // input's size never has to be known in advance.
                    using (Stream encOut = encryptedDataGenerator.Open(currentOutput, new byte[65536]))
                    {
                        using (Stream inputFileStream = inputFile.OpenRead())
                        {
                            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                            // Uncompressed puts the literal packet straight inside the encrypted
                            // stream. Any other value puts a compressed packet between the two.
                            // The literal packet stores inputFile.Name, which has no directory
                            // part, along with the current UTC time.
                            if (compType.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                using (Stream literalOutput = literalDataGenerator.Open(encOut, GetContentTypeCode(), inputFile.Name, DateTime.UtcNow, new byte[65536]))
                                {
                                    PgpHelper.WriteInto(inputFileStream, literalOutput);
                                }
                            }
                            else
                            {
                                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compType);
                                using (Stream literalOutput = literalDataGenerator.Open(compressedDataGenerator.Open(encOut), GetContentTypeCode(), inputFile.Name, DateTime.UtcNow, new byte[65536]))
                                {
                                    PgpHelper.WriteInto(inputFileStream, literalOutput);
                                }
                                // The compressed packet is finished after the literal stream is
                                // disposed and before encOut is disposed, so each inner packet
                                // closes before its container does.
                                compressedDataGenerator.Close();
                            }
                        }
                    }
                }
                catch (PgpException e)
                {
                    // Only PgpException is converted by WrapException. Any other exception passes
                    // up unchanged after the finally block runs.
                    throw PgpHelper.WrapException(e);
                }
                finally
                {
                    // The armor wrapper, if there is one, is disposed first so that its trailer
                    // reaches the file before the file stream closes. Without armor, currentOutput
                    // is the file stream itself and oEncOut stays null.
                    currentOutput.Dispose();
                    if (oEncOut != null)
                    {
                        oEncOut.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reads one encryption key from each file and keeps the input order, so the result has the
        /// same length as publicKeysFiles, including zero. Each file is closed once its key has
        /// been read.
        /// </summary>
        private PgpPublicKey[] ReadPublicKeyFiles(FileInfo[] publicKeysFiles)
        {
            IList keys = PgpHelper.NewList();
            foreach (FileInfo publicKeyFile in publicKeysFiles)
            {
                RaiseLogEventFormatted(StringTable.Get(-543265839), publicKeyFile.FullName);
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                {
                    PgpPublicKey key = ReadEncryptionPublicKey(publicKeyStream);
                    keys.Add(key);
                }
            }
            return PgpHelper.NewArray<PgpPublicKey>(keys);
        }

        /// <summary>
        /// Turns key files into keys, then hands all flags to the streaming encryptor, which may
        /// still switch to the buffered IDEA path.
        /// </summary>
        private void EncryptStreamForKeyFiles(Stream inputFileStream, String inputFileName, FileInfo[] publicKeysFiles, Stream outputFileStream, bool armor, bool withIntegrityCheck, bool addMarkerPacket)
        {            
            PgpPublicKey[] publicKeys = ReadPublicKeyFiles(publicKeysFiles);
            EncryptStreamForKeysWithFlags(inputFileStream, inputFileName, publicKeys, outputFileStream, armor, withIntegrityCheck, addMarkerPacket);
        }

        /// <summary>
        /// Always produces armored text. The UTF-8 bytes of inputString become a text-mode literal
        /// packet with a fixed name from the string table. A null inputString throws at
        /// ToCharArray.
        /// </summary>
        private String ArmorEncryptForKeyRings(String inputString, PgpPublicKeyRing[] fullPublicKeys)
        {
            MemoryStream outputFileStream = new MemoryStream();

            try
            {
                ArmoredOutputStream aos = new ArmoredOutputStream(outputFileStream);

                try
                {
                    ApplyArmorHeaders(aos);

                    CompressionAlgorithmTag compType = PgpHelper.ParseCompression(Compression.ToString());
                    SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = PgpHelper.ParseCypher(Cypher.ToString());

                    // This flag is the only integrity setting passed to the generator. Integrity
                    // protection is on only when there is exactly one ring and its primary key is
                    // ECDH or ECDsa.
                    bool isSingleEcRecipient = false;

                    if (fullPublicKeys.Length == 1)
                    {
                        // Preferences and the algorithm check come from the ring's primary key via
                        // GetPublicKey, while the recipient added below is the key that
                        // GetEncryptionKeyFromRing chooses.
                        compType = GetPreferredCompressionAlgorithm(fullPublicKeys[0].GetPublicKey());
                        symmetricKeyAlgorithm = GetPreferredSymmetricAlgorithm(fullPublicKeys[0].GetPublicKey());

                        if (fullPublicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || fullPublicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            isSingleEcRecipient = true;
                        }
                    }

                    RaiseLogEventFormatted(StringTable.Get(-543272502), symmetricKeyAlgorithm.ToString());

                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, isSingleEcRecipient, new SecureRandom());

                    // Each ring contributes exactly one recipient, the encryption key picked from
                    // it.
                    foreach (PgpPublicKeyRing keyRing in fullPublicKeys)
                    {
                        PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyRing);
                        encryptedDataGenerator.AddMethod(publicKey);
                        RaiseLogEventFormatted(StringTable.Get(-543265990), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    foreach (KeyPairInformation keyInformation in extraKeyPairs)
                    {
                        PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyInformation.PublicRing);
                        encryptedDataGenerator.AddMethod(publicKey);
                        RaiseLogEventFormatted(StringTable.Get(-543272330), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    // Writes into the armor stream. Partial-length output from the 65536-byte
                    // buffer means the string's encoded size is never needed up front.
                    using (Stream encOut = encryptedDataGenerator.Open(aos, new byte[65536]))
                    {
                        using (MemoryStream inputFileStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString.ToCharArray())))
                        {
                            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compType);
                            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                            if (compType.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                using (Stream literalOutput = literalDataGenerator.Open(encOut, PgpLiteralData.Text, StringTable.Get(-543272847), DateTime.UtcNow, new byte[65536]))
                                {
                                    PgpHelper.WriteInto(inputFileStream, literalOutput);
                                }
                                RaiseLogEvent(StringTable.Get(-543272514));
                            }
                            else
                            {
                                using (Stream literalOutput = literalDataGenerator.Open(compressedDataGenerator.Open(encOut), PgpLiteralData.Text, StringTable.Get(-543272847), DateTime.UtcNow, new byte[65536]))
                                {
                                    PgpHelper.WriteInto(inputFileStream, literalOutput);
                                }

                                RaiseLogEventFormatted(StringTable.Get(-543272556), compType.ToString());
                            }
                            compressedDataGenerator.Close();
                        }
                    }
                }
                finally
                {
                    // The armor stream must be disposed before the buffer is read, or the armor
                    // trailer would be missing from the returned text.
                    aos.Dispose();
                }

                // Turns the finished armored bytes in the buffer into the returned string.
                return PgpHelper.ReadString(outputFileStream);
            }
            catch (PgpException e)
            {
                throw PgpHelper.WrapException(e);
            }
            finally
            {
                // The buffer is released whether the call returns or throws.
                PgpHelper.CloseStream(outputFileStream);
            }
        }
        
        /// <summary>
        /// Works the same way as ArmorEncryptForKeyRings, but takes keys directly. The single-key
        /// preference and ECDH/ECDsa checks therefore read the key itself instead of a ring's
        /// primary key.
        /// </summary>
        private String ArmorEncryptForKeys(String inputString, PgpPublicKey[] publicKeys)
        {
            MemoryStream outputFileStream = new MemoryStream();

            try
            {
                ArmoredOutputStream aos = new ArmoredOutputStream(outputFileStream);

                try
                {
                    ApplyArmorHeaders(aos);

                    CompressionAlgorithmTag compType = PgpHelper.ParseCompression(Compression.ToString());
                    SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = PgpHelper.ParseCypher(Cypher.ToString());

                    bool isSingleEcRecipient = false;

                    // With exactly one key, that key supplies the compression and cipher, and an
                    // ECDH or ECDsa key turns on integrity protection. In every other case
                    // integrity protection stays off.
                    if (publicKeys.Length == 1)
                    {
                        compType = GetPreferredCompressionAlgorithm(publicKeys[0]);
                        symmetricKeyAlgorithm = GetPreferredSymmetricAlgorithm(publicKeys[0]);

                        if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            isSingleEcRecipient = true;
                        }
                    }

                    RaiseLogEventFormatted(StringTable.Get(-543272502), symmetricKeyAlgorithm.ToString());

                    // The second argument is the integrity flag, so it follows
                    // isSingleEcRecipient.
                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, isSingleEcRecipient, new SecureRandom());

                    foreach (PgpPublicKey publicKey in publicKeys)
                    {
                        encryptedDataGenerator.AddMethod(publicKey);
                        RaiseLogEventFormatted(StringTable.Get(-543265990), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    foreach (KeyPairInformation keyInformation in extraKeyPairs)
                    {
                        PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyInformation.PublicRing);
                        encryptedDataGenerator.AddMethod(publicKey);
                        RaiseLogEventFormatted(StringTable.Get(-543272330), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }

                    // The literal packet's name comes from the string table, and its mode is
                    // always text whatever GetContentTypeCode would return.
                    using (Stream encOut = encryptedDataGenerator.Open(aos, new byte[65536]))
                    {
                        using (MemoryStream inputFileStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString.ToCharArray())))
                        {
                            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compType);
                            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                            if (compType.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                using (Stream literalOutput = literalDataGenerator.Open(encOut, PgpLiteralData.Text, StringTable.Get(-543272847), DateTime.UtcNow, new byte[65536]))
                                {
                                    PgpHelper.WriteInto(inputFileStream, literalOutput);
                                }
                                RaiseLogEvent(StringTable.Get(-543266022));
                            }
                            else
                            {
                                using (Stream literalOutput = literalDataGenerator.Open(compressedDataGenerator.Open(encOut), PgpLiteralData.Text, StringTable.Get(-543272847), DateTime.UtcNow, new byte[65536]))
                                {
                                    PgpHelper.WriteInto(inputFileStream, literalOutput);
                                }

                                RaiseLogEventFormatted(StringTable.Get(-543272556), compType.ToString());
                            }
                            compressedDataGenerator.Close();
                        }
                    }
                }
                finally
                {
                    aos.Dispose();
                }

                return PgpHelper.ReadString(outputFileStream);
            }
            catch (PgpException e)
            {
                throw PgpHelper.WrapException(e);
            }
            finally
            {
                PgpHelper.CloseStream(outputFileStream);
            }
        }


        /// <summary>
        /// Encrypts with old-format packets of known length: IDEA, no compression and no integrity
        /// packet, ignoring Compression, Cypher and recipient preferences. The whole input and the
        /// finished literal packet are both held in memory.
        /// </summary>
        internal void EncryptStreamForKeys(Stream inputFileStream, String inputFileName, PgpPublicKey[] publicKeys, Stream outputFileStream, bool armor)
        {
            // A null or empty name is replaced, and logged, with a default name from the string
            // table, because the literal packet must carry a name.
            if (inputFileName == null || string.Empty.Equals(inputFileName))
            {
                RaiseLogEventFormatted(StringTable.Get(-543265929), StringTable.Get(-543272248));
                inputFileName = StringTable.Get(-543272248);
            }

            Stream current = outputFileStream;
            Stream oEncOut = Stream.Null;
            if (armor)
            {
                RaiseLogEvent(StringTable.Get(-543264946));
                oEncOut = current;
                current = new ArmoredOutputStream(oEncOut);
                ApplyArmorHeaders(current);
            }     

            // The cipher is fixed at IDEA. The value logged below is this constant, not the
            // configured Cypher.
            SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = SymmetricKeyAlgorithmTag.Idea;
            bool useOldFormat = true;

            RaiseLogEventFormatted(StringTable.Get(-543272502), symmetricKeyAlgorithm.ToString());

            // The third argument requests old-format packets, which need their body length before
            // any data is written.
            PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, new SecureRandom(), useOldFormat);

            foreach (PgpPublicKey publicKey in publicKeys)
            {
                encryptedDataGenerator.AddMethod(publicKey);
                RaiseLogEventFormatted(StringTable.Get(-543265990), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
            }

            foreach (KeyPairInformation keyInformation in extraKeyPairs)
            {
                PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyInformation.PublicRing);
                encryptedDataGenerator.AddMethod(publicKey);
                RaiseLogEventFormatted(StringTable.Get(-543272330), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
            }

            // Buffering the input is what makes its length known. After the copy, Position equals
            // the byte count, so a 10-byte input gives a literal packet declared to hold 10 data
            // bytes.
            using (MemoryStream inputFileMemoryStream = new MemoryStream())
            {
                PgpHelper.WriteInto(inputFileStream, inputFileMemoryStream);

                PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator(useOldFormat);
                // The literal packet is built in a second buffer so that its full size, header and
                // name included, is known when the encrypted packet is opened.
                using (MemoryStream resultOutputStream = new MemoryStream())
                {
                    using (Stream literalOutputStream = literalDataGenerator.Open(resultOutputStream, GetContentTypeCode(), inputFileName, inputFileMemoryStream.Position, DateTime.UtcNow))
                    {
                        PgpHelper.WriteTo(literalOutputStream, inputFileMemoryStream);
                    }

                    // resultOutputStream.Position holds the finished literal packet's size, which
                    // becomes the declared length of the encrypted packet.
                    using (Stream outputStream = encryptedDataGenerator.Open(current, resultOutputStream.Position))
                    {
                        PgpHelper.WriteTo(outputStream, resultOutputStream);
                    }
                    // Only the armor wrapper is closed here, which writes its trailer. Without
                    // armor the caller's outputFileStream is left open.
                    if (armor)
                    {
                        PgpHelper.CloseStream(current);
                    }
                }
            }
        }

        /// <summary>
        /// The streaming encryptor for caller-supplied streams. RewindIfEmpty runs before either
        /// branch reads the input, and the caller's output stream is closed here only by way of the
        /// armor wrapper.
        /// </summary>
        internal void EncryptStreamForKeysWithFlags(Stream inputFileStream, String inputFileName, PgpPublicKey[] publicKeys, Stream outputFileStream, bool armor, bool withIntegrityCheck, bool addMarkerPacket)
        {
            RewindIfEmpty(inputFileStream);

            if (forceDefaultHash)
            {
                EncryptStreamForKeys(inputFileStream, inputFileName, publicKeys, outputFileStream, armor);
                return;
            }

            // As in EncryptStreamForKeys, a missing name is swapped for the default and logged.
            if (inputFileName == null || string.Empty.Equals(inputFileName))
            {
                RaiseLogEventFormatted(StringTable.Get(-543265929), StringTable.Get(-543272248));
                inputFileName = StringTable.Get(-543272248);
            }
                        
            Stream current = outputFileStream;
            Stream oEncOut = Stream.Null;
            if (armor)
            {
                RaiseLogEvent(StringTable.Get(-543264946));
                oEncOut = current;
                current = new ArmoredOutputStream(oEncOut);
                ApplyArmorHeaders(current);
            }


            CompressionAlgorithmTag compType = PgpHelper.ParseCompression(Compression.ToString());
            SymmetricKeyAlgorithmTag symmetricKeyAlgorithm = PgpHelper.ParseCypher(Cypher.ToString());

            // One recipient supplies the compression and cipher. If that key is ECDH or ECDsa,
            // integrity protection is forced on even when the caller passed false.
            if (publicKeys.Length == 1)
            {
                compType = GetPreferredCompressionAlgorithm(publicKeys[0]);
                symmetricKeyAlgorithm = GetPreferredSymmetricAlgorithm(publicKeys[0]);

                if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                {
                    withIntegrityCheck = true;
                }
            }

            RaiseLogEventFormatted(StringTable.Get(-543272502), symmetricKeyAlgorithm.ToString());

            PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithm, withIntegrityCheck, new SecureRandom());

            foreach (PgpPublicKey publicKey in publicKeys)
            {
                encryptedDataGenerator.AddMethod(publicKey);
                // Logs the key ID through RaiseLogEventWithKeyId instead of formatting it as hex
                // the way the other loops do.
                RaiseLogEventWithKeyId(StringTable.Get(-543265990), publicKey.KeyId);
            }

            foreach (KeyPairInformation keyInformation in extraKeyPairs)
            {
                PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyInformation.PublicRing);
                encryptedDataGenerator.AddMethod(publicKey);
                RaiseLogEventFormatted(StringTable.Get(-543272330), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
            }

            // Here the marker is written after the armor headers and after the recipients are
            // added. It still lands before the encrypted packet, because AddMethod only records
            // recipients and Open writes the first bytes.
            if (addMarkerPacket)
            {
                BcpgOutputStream markerOutput = new BcpgOutputStream(current);
                WriteMarkerPacket(markerOutput);
                markerOutput.Flush();
            }

            // The 65536-byte buffer gives partial-length packets, so the input is streamed through
            // and not buffered.
            using (Stream outputStream = encryptedDataGenerator.Open(current, new byte[65536]))
            {
                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compType);
                // The literal generator starts as null so the finally block can tell whether it
                // was created, and closes it even when copying the input throws.
                PgpLiteralDataGenerator literalDataGenerator = null;
                try
                {
                    literalDataGenerator = new PgpLiteralDataGenerator();

                    if (compType.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream outputStreamOut = literalDataGenerator.Open(outputStream, GetContentTypeCode(), inputFileName, DateTime.UtcNow, new byte[65536]))
                        {
                            PgpHelper.WriteInto(inputFileStream, outputStreamOut);
                        }
                        RaiseLogEvent(StringTable.Get(-543272514));
                    }
                    else
                    {
                        using (Stream outputStreamOut = literalDataGenerator.Open(compressedDataGenerator.Open(outputStream), GetContentTypeCode(), inputFileName, DateTime.UtcNow, new byte[65536]))
                        {
                            PgpHelper.WriteInto(inputFileStream, outputStreamOut);
                        }
                        RaiseLogEventFormatted(StringTable.Get(-543272556), compType.ToString());
                    }
                }
                finally
                {
                    if (literalDataGenerator != null)
                    {
                        literalDataGenerator.Close();
                    }
                }
                // This runs only if the write succeeded. It closes the compressed packet before
                // the using block disposes the encrypted stream.
                compressedDataGenerator.Close();
            }
            // Closing the armor wrapper last writes the trailer after the encrypted packet is
            // complete.
            if (armor)
            {
                PgpHelper.CloseStream(current);
            }
        }

        /// <summary>
        /// Sign-and-encrypt without a marker packet. All other arguments pass through unchanged.
        /// </summary>
        private void EncryptStreamWithSignature(Stream inputStream, String inputFileName, Stream privateKeyStream, String privateKeyPassword, String hashAlgorithmName, Stream[] publicKeyStreams, Stream outputStream, DateTime modificationTime, bool armor, bool withIntegrityCheck)
        {
            EncryptStreamWithSignatureOptions(inputStream, inputFileName, privateKeyStream, privateKeyPassword, hashAlgorithmName, publicKeyStreams, outputStream, modificationTime, armor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Reads one encryption key from each stream, in order, and leaves those streams open. It
        /// then signs and encrypts with the old-format IDEA routine below.
        /// </summary>
        private void EncryptStreamToKeyStreams(Stream inputStream, String inputFileName, Stream privateKeyStream, String privateKeyPassword, Stream[] publicKeyStreams, Stream outputStream, DateTime modificationTime, bool armor)
        {
            PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                publicKeys[i] = ReadEncryptionPublicKey(publicKeyStreams[i]);
            }
            EncryptAndSignStream(inputStream, inputFileName, privateKeyStream, privateKeyPassword, publicKeys, outputStream, modificationTime, armor);
        }
        
        /// <summary>
        /// Builds a signature packet followed by a literal packet, then wraps both in one
        /// old-format IDEA encrypted packet whose length is known in advance. Everything is
        /// assembled in memory before the encrypted packet is written.
        /// </summary>
        private void EncryptAndSignStream(Stream inputStream, String inputFileName, Stream privateKeyStream, String privateKeyPassword, PgpPublicKey[] publicKeys, Stream outputStream, DateTime modificationTime, bool armor)
        {
            Stream current = outputStream;
            Stream oEncOut = Stream.Null;
            if (armor)
            {
                RaiseLogEvent(StringTable.Get(-543264946));
                oEncOut = current;
                current = new ArmoredOutputStream(oEncOut);
                ApplyArmorHeaders(current);
            }

            // The whole input is buffered. Its Position afterwards equals its length, which the
            // literal header needs and which the signer reads again later.
            MemoryStream inputFileMemoryStream = new MemoryStream();
            PgpHelper.WriteInto(inputStream, inputFileMemoryStream);

            PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Idea, new SecureRandom(), true);

            foreach (PgpPublicKey publicKey in publicKeys)
            {
                encryptedDataGenerator.AddMethod(publicKey);
                RaiseLogEventFormatted(StringTable.Get(-543265808), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
            }

            foreach (KeyPairInformation keyInformation in extraKeyPairs)
            {
                PgpPublicKey publicKey = GetEncryptionKeyFromRing(keyInformation.PublicRing);
                encryptedDataGenerator.AddMethod(publicKey);
                RaiseLogEventFormatted(StringTable.Get(-543272330), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
            }

            // true selects old-format packets, so the literal length,
            // inputFileMemoryStream.Position, is written into the header.
            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator(true);
            MemoryStream literalDataStream = new MemoryStream();
            using (Stream literalOutputStream = literalDataGenerator.Open(literalDataStream, GetContentTypeCode(), inputFileName, inputFileMemoryStream.Position, DateTime.UtcNow))
            {
                PgpHelper.WriteTo(literalOutputStream, inputFileMemoryStream);
            }

            MemoryStream signatureStream = new MemoryStream();
            // The buffer is rewound so the detached signature covers the input from its first
            // byte.
            DetachedSignStream(PgpHelper.Rewind(inputFileMemoryStream), privateKeyStream, privateKeyPassword, signatureStream, false);
            byte[] signatureBytes = signatureStream.ToArray();

            // rewrite the signature packet header with a two-octet length
            signatureStream = new MemoryStream();
            // This relies on an old-format header with a one-octet length. Setting the low bit
            // changes the length type from one octet to two, and the zero written next becomes the
            // high length byte. For example 0x88 0x5C becomes 0x89 0x00 0x5C, with the same
            // 92-byte body.
            signatureStream.WriteByte((byte)(signatureBytes[0] | 1));
            signatureStream.WriteByte(0);
            signatureStream.WriteByte(signatureBytes[1]);
            signatureStream.Write(signatureBytes, 2, signatureBytes.Length - 2);

            // The declared length is the sum of both buffer positions, which equal the bytes
            // written. A 95-byte signature packet and a 120-byte literal packet give 215. The
            // signature is written before the literal data, in that order.
            using (Stream encryptedOutputStream = encryptedDataGenerator.Open(current, signatureStream.Position + literalDataStream.Position))
            {
                PgpHelper.WriteTo(encryptedOutputStream, signatureStream);
                PgpHelper.WriteTo(encryptedOutputStream, literalDataStream);
            }

            // As in EncryptStreamForKeys, only the armor wrapper is closed, and the caller's
            // stream stays open when armor is off.
            if (armor)
            {
                PgpHelper.CloseStream(current);
            }
        }

        /// <summary>
        /// Reads one encryption key from each stream, in order, and passes every option, including
        /// addMarkerPacket and hashAlgorithmName, to EncryptAndSign.
        /// </summary>
        private void EncryptStreamWithSignatureOptions(Stream inputStream, String inputFileName, Stream privateKeyStream, String privateKeyPassword, String hashAlgorithmName, Stream[] publicKeyStreams, Stream outputStream, DateTime modificationTime, bool armor, bool withIntegrityCheck, bool addMarkerPacket)
        {
            PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                publicKeys[i] = ReadEncryptionPublicKey(publicKeyStreams[i]);
            }
            EncryptAndSign(inputStream, inputFileName, privateKeyStream, privateKeyPassword, hashAlgorithmName, publicKeys, outputStream, modificationTime, armor, withIntegrityCheck, addMarkerPacket);
        }
    }
}
