/*
 * Builds OpenPGP encrypted messages with BouncyCastle, either from a string into armored text or
 * from a stream into an output stream, and can also sign them. Each path nests packet streams from
 * the outside in: optional ASCII armor, an optional marker packet, and an encrypted-data packet
 * opened for every recipient key plus every key in masterKeysList. Inside that sit an optional
 * compressed packet and a literal-data packet that receives the plain bytes. The streams are
 * closed innermost first, so each packet is finished before its container. The Compression, Cypher
 * and Hash settings supply default algorithms, but a single recipient key's preferences replace
 * the compression and cipher defaults. When pgp2Compatible is set, the stream methods switch to
 * PGP 2.x style paths that use IDEA and buffer the data in memory, so that old-format packets can
 * carry definite lengths.
 */
using CalvoRia.BC;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.IO;
using System.Text;
namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Encrypts a string for each ring's encryption key and returns the armored message as
        /// text. The whole message is built in memory: the armor wraps encOut, the encrypted packet
        /// wraps the armor, and the literal packet (optionally inside a compressed packet) wraps
        /// the encrypted stream.
        /// </summary>
        internal string InternalEncryptString(string stringToEncrypt, PgpPublicKeyRing[] publicKeys)
        {
            string result;
            // Collects the armored bytes. It is read only after the armor stream has been
            // disposed, and it is closed in the finally block on both the success and the error
            // path.
            MemoryStream encOut = new MemoryStream();
            try
            {
                using (ArmoredOutputStream output = new ArmoredOutputStream(encOut))
                {
                    this.SetAsciiVersionHeader(output);
                    bool IntegrityCheck = false;
                    // The defaults come from the Compression and Cypher settings, converted to
                    // BouncyCastle tags through their string names.
                    CompressionAlgorithmTag compression = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
                    SymmetricKeyAlgorithmTag cypher = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());
                    // With exactly one recipient, that key's preferences replace the defaults;
                    // with several recipients, the configured defaults stay in force.
                    if (publicKeys.Length == 1)
                    {
                        compression = this.PreferredCompression(publicKeys[0].GetPublicKey());
                        cypher = this.PreferredCypher(publicKeys[0].GetPublicKey());
                        // An ECDH or ECDsa primary key turns on the integrity-protection packet;
                        // for any other key, strings are encrypted without it, because
                        // IntegrityCheck starts out false.
                        if (publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            IntegrityCheck = true;
                        }
                    }
                    this.Debug("Cipher used is {0}", cypher.ToString());
                    // One session key is generated here, and each AddMethod below wraps it for one
                    // more key, so any of the added keys can decrypt the message.
                    PgpEncryptedDataGenerator cPKG = new PgpEncryptedDataGenerator(cypher, IntegrityCheck, new SecureRandom());
                    foreach (PgpPublicKeyRing publicKey in publicKeys)
                    {
                        // The key added here comes from ReadPublicKeyForEncryption, while the
                        // algorithm choices above were read from GetPublicKey, the ring's master
                        // key.
                        PgpPublicKey ePublicKey = this.ReadPublicKeyForEncryption(publicKey);
                        cPKG.AddMethod(ePublicKey);
                        this.Debug("Encrypting for key Id {0}", KeyPairInformation.KeyIdToHex(ePublicKey.KeyId));
                    }
                    // Every key in masterKeysList is also added, so each message can be opened by
                    // those keys as well as by the named recipients.
                    foreach (KeyPairInformation masterKey in this.masterKeysList)
                    {
                        PgpPublicKey mPublicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                        cPKG.AddMethod(mPublicKey);
                        this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(mPublicKey.KeyId));
                    }
                    // Disposing cOut finishes the encrypted packet. The nested using blocks make
                    // sure this happens only after the literal and compressed streams inside it
                    // are closed.
                    using (Stream cOut = cPKG.Open(output, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                    {
                        // The text is encoded as UTF-8 before it is piped; a null string throws
                        // here, before anything is encrypted.
                        using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
                        {
                            PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compression);
                            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
                            // Uncompressed output writes the literal packet straight into the
                            // encrypted stream; otherwise the literal packet goes through a
                            // compressed packet opened on that stream. Either way it is marked as
                            // text ('t'), named text.txt and stamped with the current UTC time.
                            if (compression.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                using (Stream pOut = lData.Open(cOut, 't', "text.txt", DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                                {
                                    BaseLib.PipeAll(memoryStream, pOut);
                                }
                                this.Debug("No compression used");
                            }
                            else
                            {
                                using (Stream pOut = lData.Open(comData.Open(cOut), 't', "text.txt", DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                                {
                                    BaseLib.PipeAll(memoryStream, pOut);
                                }
                                this.Debug("Compression used is {0}", compression.ToString());
                            }
                            // Closing the compression generator ends the compressed packet before
                            // cOut is disposed. It runs after both branches.
                            comData.Close();
                        }
                    }
                }
                // The text is read after the armor using block has ended, so the armor trailer is
                // already in encOut.
                result = BaseLib.AsciiGetString(encOut);
            }
            catch (PgpException e)
            {
                throw BaseLib.newPGPException(e);
            }
            finally
            {
                BaseLib.CloseAsciiStream(encOut);
            }
            return result;
        }

        /// <summary>
        /// Works like the ring overload, but each given key is added exactly as passed rather than
        /// being picked from a ring. When there is a single key, that key's own preferences and
        /// algorithm decide the cipher, the compression and the integrity packet.
        /// </summary>
        internal string InternalEncryptString(string stringToEncrypt, PgpPublicKey[] publicKeys)
        {
            string result;
            MemoryStream encOut = new MemoryStream();
            try
            {
                using (ArmoredOutputStream output = new ArmoredOutputStream(encOut))
                {
                    this.SetAsciiVersionHeader(output);
                    bool IntegrityCheck = false;
                    CompressionAlgorithmTag compression = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
                    SymmetricKeyAlgorithmTag cypher = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());
                    if (publicKeys.Length == 1)
                    {
                        compression = this.PreferredCompression(publicKeys[0]);
                        cypher = this.PreferredCypher(publicKeys[0]);
                        if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            IntegrityCheck = true;
                        }
                    }
                    this.Debug("Cipher used is {0}", cypher.ToString());
                    PgpEncryptedDataGenerator cPKG = new PgpEncryptedDataGenerator(cypher, IntegrityCheck, new SecureRandom());
                    foreach (PgpPublicKey publicKey in publicKeys)
                    {
                        cPKG.AddMethod(publicKey);
                        this.Debug("Encrypting for key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                    }
                    foreach (KeyPairInformation masterKey in this.masterKeysList)
                    {
                        PgpPublicKey mPublicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                        cPKG.AddMethod(mPublicKey);
                        this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(mPublicKey.KeyId));
                    }
                    using (Stream cOut = cPKG.Open(output, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
                        {
                            PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compression);
                            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
                            if (compression.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                using (Stream pOut = lData.Open(cOut, 't', "text.txt", DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                                {
                                    BaseLib.PipeAll(memoryStream, pOut);
                                }
                                this.Debug("No compression used.");
                            }
                            else
                            {
                                using (Stream pOut = lData.Open(comData.Open(cOut), 't', "text.txt", DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                                {
                                    BaseLib.PipeAll(memoryStream, pOut);
                                }
                                this.Debug("Compression used is {0}", compression.ToString());
                            }
                            comData.Close();
                        }
                    }
                }
                result = BaseLib.AsciiGetString(encOut);
            }
            catch (PgpException e)
            {
                throw BaseLib.newPGPException(e);
            }
            finally
            {
                BaseLib.CloseAsciiStream(encOut);
            }
            return result;
        }

        /// <summary>
        /// Encrypts a stream in a PGP 2.x compatible layout: IDEA cipher, no compression, and
        /// old-format packets with definite lengths. Those lengths are written ahead of the bodies,
        /// so the whole input and then the whole literal packet are buffered in memory first, and
        /// memory use grows with the input size.
        /// </summary>
        internal void InternalEncryptStreamPgp2x(Stream inputStream, string fileName, PgpPublicKey[] publicKeys, Stream outputStream, bool asciiArmor)
        {
            // A null or empty name becomes _CONSOLE, which is used as the literal packet's file
            // name.
            if (fileName == null || string.Empty.Equals(fileName))
            {
                this.Debug("No internal file name label was specified. Using {0} instead.", "_CONSOLE");
                fileName = "_CONSOLE";
            }
            Stream encOut = Stream.Null;
            Stream @out = outputStream;
            // With armor, @out becomes an armored wrapper around the caller's stream and encOut
            // keeps the original. Only the wrapper is closed at the end.
            if (asciiArmor)
            {
                this.Debug("Output is ASCII armored");
                encOut = @out;
                @out = new ArmoredOutputStream(encOut);
                this.SetAsciiVersionHeader(@out);
            }
            SymmetricKeyAlgorithmTag cypher = SymmetricKeyAlgorithmTag.Idea;
            bool CheckIntegrity = true;
            this.Debug("Cipher used is {0}", cypher.ToString());
            // In this BouncyCastle constructor the bool is the old-format flag, so CheckIntegrity
            // selects old-format packets here, not an integrity packet. The same value is passed
            // to the literal generator below.
            PgpEncryptedDataGenerator cPKG = new PgpEncryptedDataGenerator(cypher, new SecureRandom(), CheckIntegrity);
            PgpPublicKey[] array = publicKeys;
            for (int i = 0; i < array.Length; i++)
            {
                PgpPublicKey ePublicKey = array[i];
                cPKG.AddMethod(ePublicKey);
                this.Debug("Encrypting for key Id {0}", KeyPairInformation.KeyIdToHex(ePublicKey.KeyId));
            }
            foreach (KeyPairInformation masterKey in this.masterKeysList)
            {
                PgpPublicKey mPublicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                cPKG.AddMethod(mPublicKey);
                this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(mPublicKey.KeyId));
            }
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // After piping, memoryStream.Position equals the input length and is passed as the
                // literal body length. For example, a 1000-byte input gives a length of 1000; the
                // position is then reset to 0 so the bytes can be copied.
                BaseLib.PipeAll(inputStream, memoryStream);
                PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator(CheckIntegrity);
                using (MemoryStream ldataStream = new MemoryStream())
                {
                    using (Stream pOut = lData.Open(ldataStream, this.GetContentType(), fileName, memoryStream.Position, DateTime.UtcNow))
                    {
                        memoryStream.Position = 0;
                        BaseLib.PipeAll(memoryStream, pOut);
                    }
                    // ldataStream.Position now holds the full size of the literal packet, header
                    // included, and becomes the definite length of the encrypted packet that
                    // carries it.
                    using (Stream cOut = cPKG.Open(@out, ldataStream.Position))
                    {
                        BaseLib.WriteLiteralData(cOut, ldataStream);
                    }
                    // Closing the armored wrapper writes the armor trailer; without armor, the
                    // caller's stream is left open.
                    if (asciiArmor)
                    {
                        BaseLib.CloseAsciiStream(@out);
                    }
                }
            }
        }

        /// <summary>
        /// Main stream encryption path. Unless pgp2Compatible hands off to the PGP 2.x path, the
        /// encrypted packet is opened with a buffer, so BouncyCastle writes it with partial body
        /// lengths and the input is streamed through without being held whole.
        /// </summary>
        internal void InternalEncryptStream(Stream dataStream, string fileName, PgpPublicKey[] publicKeys, Stream outputStream, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
        {
            this.RewindMemoryStream(dataStream);
            // The PGP 2.x path takes over completely and ignores the compression and cipher
            // settings and writePgpMarker.
            if (this.pgp2Compatible)
            {
                this.InternalEncryptStreamPgp2x(dataStream, fileName, publicKeys, outputStream, asciiArmor);
                return;
            }
            if (fileName == null || string.Empty.Equals(fileName))
            {
                this.Debug("No internal file name label was specified. Using {0} instead.", "_CONSOLE");
                fileName = "_CONSOLE";
            }
            Stream encOut = Stream.Null;
            Stream @out = outputStream;
            if (asciiArmor)
            {
                this.Debug("Output is ASCII armored");
                encOut = @out;
                @out = new ArmoredOutputStream(encOut);
                this.SetAsciiVersionHeader(@out);
            }
            CompressionAlgorithmTag compression = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
            SymmetricKeyAlgorithmTag cypher = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());
            // The caller's withIntegrityCheck is used as given, except when exactly one key is
            // supplied and it is ECDH or ECDsa; in that case it is forced to true, even if the
            // caller passed false.
            if (publicKeys.Length == 1)
            {
                compression = this.PreferredCompression(publicKeys[0]);
                cypher = this.PreferredCypher(publicKeys[0]);
                if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                {
                    withIntegrityCheck = true;
                }
            }
            this.Debug("Cipher used is {0}", cypher.ToString());
            PgpEncryptedDataGenerator cPKG = new PgpEncryptedDataGenerator(cypher, withIntegrityCheck, new SecureRandom());
            PgpPublicKey[] array = publicKeys;
            for (int i = 0; i < array.Length; i++)
            {
                PgpPublicKey ePublicKey = array[i];
                cPKG.AddMethod(ePublicKey);
                this.Debug("Encrypting for key Id {0}", ePublicKey.KeyId);
            }
            foreach (KeyPairInformation masterKey in this.masterKeysList)
            {
                PgpPublicKey mPublicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                cPKG.AddMethod(mPublicKey);
                this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(mPublicKey.KeyId));
            }
            // The marker packet is written to @out ahead of the encrypted packet, inside the armor
            // when armor is on. It is flushed so its bytes come out before the encrypted data.
            if (writePgpMarker)
            {
                BcpgOutputStream pgpMarker = new BcpgOutputStream(@out);
                this.writeMarker(pgpMarker);
                pgpMarker.Flush();
            }
            using (Stream cOut = cPKG.Open(@out, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
            {
                PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compression);
                PgpLiteralDataGenerator lData = null;
                // lData is closed in the finally block so the literal packet is ended even when
                // piping fails. comData.Close then ends the compressed packet before cOut is
                // disposed.
                try
                {
                    lData = new PgpLiteralDataGenerator();
                    if (compression.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream pOut = lData.Open(cOut, this.GetContentType(), fileName, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                        this.Debug("No compression used");
                    }
                    else
                    {
                        using (Stream pOut = lData.Open(comData.Open(cOut), this.GetContentType(), fileName, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                        this.Debug("Compression used is {0}", compression.ToString());
                    }
                }
                finally
                {
                    if (lData != null)
                    {
                        lData.Close();
                    }
                }
                comData.Close();
            }
            // Only the armored wrapper is closed here; the caller still owns outputStream.
            if (asciiArmor)
            {
                BaseLib.CloseAsciiStream(@out);
            }
        }

        /// <summary>
        /// Convenience overload that passes false for writePgpMarker, so no marker packet is
        /// written.
        /// </summary>
        internal void InternalEncryptStream(Stream inputStream, string fileName, PgpPublicKey[] publicKeys, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.InternalEncryptStream(inputStream, fileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Convenience overload that passes false for writePgpMarker and reads the recipient keys
        /// from streams.
        /// </summary>
        internal void InternalSignAndEncryptStream(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor, bool withIntegrityCheck)
        {
            this.InternalSignAndEncryptStream(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, publicKeyStreams, outputStream, accessTime, armor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Reads one encryption key from each stream, keeping the order of publicKeyStreams, and
        /// forwards to the key-array PGP 2.x overload.
        /// </summary>
        private void InternalSignAndEncryptStreamPgp2x(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor)
        {
            PgpPublicKey[] Keys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                Stream publicKeyStream = publicKeyStreams[i];
                Keys[i] = this.ReadPublicKeyForEncryption(publicKeyStream);
            }
            this.InternalSignAndEncryptStreamPgp2x(inputStream, embeddedFileName, privateKeyStream, password, Keys, outputStream, accessTime, armor);
        }

        /// <summary>
        /// Signs and encrypts in PGP 2.x style. The whole input is buffered, and an IDEA encrypted
        /// packet with an old-format definite length holds a detached signature packet followed by
        /// the literal packet, with no compression and no one-pass signature packet.
        /// </summary>
        private void InternalSignAndEncryptStreamPgp2x(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, PgpPublicKey[] publicKeys, Stream outputStream, DateTime accessTime, bool armor)
        {
            Stream encOut = Stream.Null;
            if (armor)
            {
                this.Debug("Output is ASCII armored");
                encOut = outputStream;
                outputStream = new ArmoredOutputStream(encOut);
                this.SetAsciiVersionHeader(outputStream);
            }
            MemoryStream dataStream = new MemoryStream();
            // After the copy, dataStream.Position is the input length, which becomes the literal
            // body length below.
            BaseLib.PipeAll(inputStream, dataStream);
            PgpEncryptedDataGenerator cPKG = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Idea, new SecureRandom(), true);
            PgpPublicKey[] array = publicKeys;
            for (int i = 0; i < array.Length; i++)
            {
                PgpPublicKey ePublicKey = array[i];
                cPKG.AddMethod(ePublicKey);
                this.Debug("Ecrypting for key Id {0}", KeyPairInformation.KeyIdToHex(ePublicKey.KeyId));
            }
            foreach (KeyPairInformation masterKey in this.masterKeysList)
            {
                PgpPublicKey mPublicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                cPKG.AddMethod(mPublicKey);
                this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(mPublicKey.KeyId));
            }
            // true selects old-format literal packets, which matches the old-format encrypted
            // generator above.
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator(true);
            using (MemoryStream ldataStream = new MemoryStream())
            {
                using (Stream pOut = lData.Open(ldataStream, this.GetContentType(), embeddedFileName, dataStream.Position, DateTime.UtcNow))
                {
                    BaseLib.WriteLiteralData(pOut, dataStream);
                }
                MemoryStream signStream = new MemoryStream();
                // The signature is made over the buffered data as passed through MakeMemoryStream
                // and is written unarmored (false) into signStream.
                this.DetachedSignStream(BaseLib.MakeMemoryStream(dataStream), privateKeyStream, password, signStream, false);
                byte[] Encoded = signStream.ToArray();
                signStream = new MemoryStream();
                // The signature from DetachedSignStream is rewritten with a two-octet length. In
                // an old-format packet tag, the low two bits give the length type: 0 means a
                // one-octet length and 1 means a two-octet length. ORing in 1 and inserting a 0
                // high byte keeps the same length value. For example, tag 0x88 with length 0x46
                // becomes 0x89 0x00 0x46. A header that already uses a longer length type is kept
                // as it is.
                if (((int)Encoded[0] & 3) == 0)
                {
                    signStream.WriteByte((byte)((int)Encoded[0] | 1));
                    signStream.WriteByte(0);
                    signStream.WriteByte(Encoded[1]);
                    signStream.Write(Encoded, 2, Encoded.Length - 2);
                }
                else
                {
                    signStream.Write(Encoded, 0, Encoded.Length);
                }
                // Both buffered packets go through one encrypted packet whose definite length is
                // the sum of their sizes, signature first and literal data second. For example, a
                // 144-byte rewritten signature and a 1010-byte literal packet give 1154.
                using (Stream cOut = cPKG.Open(outputStream, signStream.Position + ldataStream.Position))
                {
                    BaseLib.WriteLiteralData(cOut, signStream);
                    BaseLib.WriteLiteralData(cOut, ldataStream);
                }
                // Closing the armored wrapper writes the trailer; the underlying outputStream
                // stays with the caller.
                if (armor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }

        internal void InternalSignAndEncryptStream(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor, bool withIntegrityCheck, bool writePgpMarker)
        {
            PgpPublicKey[] Keys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                Stream publicKeyStream = publicKeyStreams[i];
                Keys[i] = this.ReadPublicKeyForEncryption(publicKeyStream);
            }
            this.InternalSignAndEncryptStream(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, Keys, outputStream, accessTime, armor, withIntegrityCheck, writePgpMarker);
        }

        /// <summary>
        /// Signs and encrypts in one pass using the OpenPGP layout of a one-pass signature packet,
        /// then the literal packet, then the signature packet, all inside an optional compressed
        /// packet within the encrypted packet. The input is read once in 64 KiB chunks, and each
        /// chunk goes both to the literal stream and to the signature generator, so the data is
        /// never buffered whole.
        /// </summary>
        internal void InternalSignAndEncryptStream(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, PgpPublicKey[] publicKeys, Stream outputStream, DateTime accessTime, bool armor, bool withIntegrityCheck, bool writePgpMarker)
        {
            this.RewindMemoryStream(inputStream);
            // When pgp2Compatible is set, this call routes to the buffered PGP 2.x path and
            // returns before any output is written here.
            if (this.pgp2Compatible)
            {
                this.InternalSignAndEncryptStreamPgp2x(inputStream, embeddedFileName, privateKeyStream, password, publicKeys, outputStream, accessTime, armor);
                return;
            }
            // Only the last path segment is embedded; for example, "reports/q1.csv" becomes
            // "q1.csv".
            embeddedFileName = Path.GetFileName(embeddedFileName);
            // The secret key is read before anything is written, so a failure here leaves
            // outputStream untouched.
            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, password);
            if (this.pgp2Compatible)
            {
                this.InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, new MemoryStream(secretKey.GetEncoded()), password, string.Empty, publicKeys, outputStream, DateTime.UtcNow, armor);
                return;
            }
            PgpSignatureGenerator sGen = null;
            Stream encOut = Stream.Null;
            if (armor)
            {
                this.Debug("Output is ASCII armored");
                encOut = outputStream;
                outputStream = new ArmoredOutputStream(encOut);
                this.SetAsciiVersionHeader(outputStream);
            }
            if (writePgpMarker)
            {
                BcpgOutputStream pgpMarker = new BcpgOutputStream(outputStream);
                this.writeMarker(pgpMarker);
                pgpMarker.Flush();
            }
            CompressionAlgorithmTag compression = BaseLib.ParseCompressionAlgorithm(this.Compression.ToString());
            SymmetricKeyAlgorithmTag cypher = BaseLib.ParseSymmetricAlgorithm(this.Cypher.ToString());
            if (publicKeys.Length == 1)
            {
                compression = this.PreferredCompression(publicKeys[0]);
                cypher = this.PreferredCypher(publicKeys[0]);
                if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                {
                    withIntegrityCheck = true;
                }
            }
            this.Debug("Cipher used is {0}", cypher.ToString());
            PgpEncryptedDataGenerator cPKG = new PgpEncryptedDataGenerator(cypher, withIntegrityCheck, new SecureRandom());
            // A non-empty pbePassword adds a password-based method with SHA-1 key derivation, so
            // the same session key can be recovered either with that password or with any of the
            // keys.
            if (pbePassword != null && !string.Empty.Equals(pbePassword))
            {
                this.Debug("Encrypting with a password (PBE).");
                cPKG.AddMethod(pbePassword.ToCharArray(), HashAlgorithmTag.Sha1);
            }
            foreach (PgpPublicKey publicKey in publicKeys)
            {
                this.Debug("Encrypting with public key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                cPKG.AddMethod(publicKey);
            }
            foreach (KeyPairInformation masterKey in this.masterKeysList)
            {
                PgpPublicKey mPublicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                cPKG.AddMethod(mPublicKey);
                this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(mPublicKey.KeyId));
            }
            using (Stream cOut = cPKG.Open(outputStream, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
            {
                PgpPrivateKey pgpPrivKey;
                // The private key is extracted only once the encrypted stream is open. Signature
                // type 0 is a binary document signature, and the hash algorithm comes from the
                // Hash setting.
                pgpPrivKey = BaseLib.ExtractPrivateKey(secretKey, password);
                sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.Hash.ToString()));
                sGen.InitSign(0, pgpPrivKey);
                // Only the first user ID is set as the signer user ID subpacket; a key with no
                // user IDs gets no hashed subpackets at all.
                foreach (string userId in secretKey.PublicKey.GetUserIds())
                {
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                    spGen.SetSignerUserId(false, userId);
                    this.Debug("Signing with User ID {0}", userId);
                    sGen.SetHashedSubpackets(spGen.Generate());
                    break;
                }
                PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compression);
                PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
                Stream pOut = null;
                Stream bOut = null;
                // The one-pass packet and the final signature are written to the same stream,
                // either cOut or the compressed stream bOut, so together they bracket the literal
                // packet.
                if (compression == CompressionAlgorithmTag.Uncompressed)
                {
                    this.Debug("No compression.");
                    sGen.GenerateOnePassVersion(false).Encode(cOut);
                    pOut = lData.Open(cOut, this.GetContentType(), embeddedFileName, accessTime, new byte[65536]);
                }
                else
                {
                    this.Debug("Compression is {0}", compression.ToString());
                    bOut = comData.Open(cOut);
                    sGen.GenerateOnePassVersion(false).Encode(bOut);
                    pOut = lData.Open(bOut, this.GetContentType(), embeddedFileName, accessTime, new byte[65536]);
                }
                this.Debug("Signing stream content with internal file name label: {0}", embeddedFileName);
                using (pOut)
                {
                    byte[] buf = new byte[65536];
                    int len;
                    // Each chunk is written to the literal packet and hashed by the signature in
                    // the same order, so the signature covers exactly the bytes embedded in the
                    // message.
                    while ((len = inputStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        pOut.Write(buf, 0, len);
                        sGen.Update(buf, 0, len);
                    }
                }
                // The literal packet has to end before the signature packet follows it. bOut being
                // null marks the uncompressed case, where the signature goes straight into cOut.
                lData.Close();
                if (bOut == null)
                {
                    sGen.Generate().Encode(cOut);
                }
                else
                {
                    sGen.Generate().Encode(bOut);
                    bOut.Flush();
                }
                // comData.Close ends the compressed packet before cOut is disposed, and cPKG.Close
                // runs after the using block has ended.
                comData.Close();
            }
            cPKG.Close();
            if (armor)
            {
                BaseLib.CloseAsciiStream(outputStream);
            }
        }

        /// <summary>
        /// Wraps the single key stream in a one-element array and forwards it.
        /// </summary>
        private void InternalSignAndEncryptStreamV3(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, Stream publicKeyStream, Stream outputStream, DateTime accessTime, bool armor)
        {
            this.InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, new Stream[]
			{
				publicKeyStream
			}, outputStream, accessTime, armor);
        }

        /// <summary>
        /// Reads one encryption key from each stream, in order, and forwards them to the key-array
        /// overload.
        /// </summary>
        private void InternalSignAndEncryptStreamV3(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor)
        {
            PgpPublicKey[] Keys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                Stream publicKeyStream = publicKeyStreams[i];
                Keys[i] = this.ReadPublicKeyForEncryption(publicKeyStream);
            }
            this.InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, Keys, outputStream, accessTime, armor);
        }

    }
}
