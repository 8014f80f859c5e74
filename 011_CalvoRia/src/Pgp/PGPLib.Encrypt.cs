/*
 * Encrypts and decrypts OpenPGP data with BouncyCastle. Decryption reads a file or armored string,
 * then picks a parser by the outermost packet type. The chosen parser writes the plaintext into a
 * memory buffer, which is returned as UTF-8 text. Encryption wraps the output in layers from the
 * inside out: a literal-data packet, an optional compressed packet, an encrypted packet and
 * optional ASCII armor. The recipients can be public keys, a passphrase and every entry in
 * masterKeysList. Most overloads only gather their keys, either from streams or from a KeyStore
 * looked up by user id or key id, and hand the rest to the shared internal routines.
 */
namespace CalvoRia.Pgp
{
    using CalvoRia.BC;
    using CalvoRia.Pgp.Exceptions;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Security;
    using System;
    using System.IO;
    using System.Text;

    public partial class PGPLib
    {
        /// <summary>
        /// Returns the decrypted or extracted content as a UTF-8 string. Any PgpException raised
        /// while parsing is turned into the library's own exception type by
        /// BaseLib.newPGPException. The private key stream and password are only handed to the
        /// branch for encrypted data.
        /// </summary>
        public string DecryptString(string encryptedString, Stream privateKeyStream, string privateKeyPassword)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            try
            {
                // The input text goes through BaseLib.ReadFileOrAsciiString, so the caller may
                // pass whatever that helper accepts. The name string it receives is used for
                // reporting the parameter.
                using (Stream inputStream = BaseLib.ReadFileOrAsciiString(encryptedString, "encryptedString"))
                {
                    // GetDecoderStream detects ASCII armor and returns an ArmoredInputStream when
                    // it finds it. Otherwise the binary stream is passed through, which is why the
                    // armor check below needs a type test first.
                    using (Stream decoderStream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                        {
                            ArmoredInputStream armoredStream;
                            ClearSignedHelper helper;
                            if (decoderStream is ArmoredInputStream)
                            {
                                armoredStream = (ArmoredInputStream) decoderStream;
                                // A clear-signed message has readable text before its signature.
                                // That text is copied out as it is, with no key used and no
                                // signature verified, and returned straight away.
                                if (armoredStream.IsClearText())
                                {
                                    helper = new ClearSignedHelper();
                                    helper.simpleExtract(armoredStream, outputStream);
                                    return BaseLib.UTF8GetString(outputStream.ToArray());
                                }
                            }
                            // The factory reads packets one after another from the decoded stream.
                            // Only the first packet, or the second one after a marker, picks the
                            // branch below.
                            PgpObjectFactory factory = new PgpObjectFactory(decoderStream);
                            object nextPgpObject = null;
                            // Only an I/O failure on this first read becomes NonPGPDataException,
                            // which marks the input as not OpenPGP at all. Read errors inside the
                            // branches go through the outer PgpException handler instead.
                            try
                            {
                                nextPgpObject = factory.NextPgpObject();
                            }
                            catch (IOException inner)
                            {
                                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", inner);
                            }
                            // A marker packet carries no data, so it is skipped. Only one marker
                            // is skipped; a second marker would land in the unknown-format branch.
                            if (nextPgpObject is PgpMarker)
                            {
                                this.Debug("Skipping PGP marker.");
                                nextPgpObject = factory.NextPgpObject();
                            }
                            // This SignatureCheck goes to the parsers for signed content. Its
                            // outcome is not part of the returned string.
                            SignatureCheck check = new SignatureCheck();
                            // The order of these branches follows the outermost packet type. Each
                            // parser then unwraps the nested layers, such as compression or
                            // signatures inside encryption, into outputStream.
                            if (nextPgpObject is PgpEncryptedDataList)
                            {
                                PgpEncryptedDataList encryptedData = (PgpEncryptedDataList) nextPgpObject;
                                // This is the only branch given the private key stream and
                                // password, because only an encrypted list needs a secret key to
                                // open.
                                this.ParseEncryptedData(encryptedData, false, check, null, privateKeyStream, privateKeyPassword, null, outputStream);
                            }
                            else if (nextPgpObject is PgpCompressedData)
                            {
                                PgpCompressedData compressedData = (PgpCompressedData) nextPgpObject;
                                // Compressed data at the top level has no encryption layer. The
                                // parser inflates it and handles whatever packets it holds.
                                this.ParseCompressedData(compressedData, false, check, null, null, outputStream);
                            }
                            else if (nextPgpObject is PgpOnePassSignatureList)
                            {
                                PgpOnePassSignatureList onePassSignatures = (PgpOnePassSignatureList) nextPgpObject;
                                // A one-pass signature list is the usual signed layout. The
                                // factory is passed along so the parser can read the literal data
                                // and the trailing signatures that follow.
                                this.ParseSignedData(onePassSignatures, factory, null, null, outputStream, check);
                            }
                            else if (nextPgpObject is PgpSignatureList)
                            {
                                PgpSignatureList signatures = (PgpSignatureList) nextPgpObject;
                                // A signature list that comes before the data is the older layout.
                                // It gets its own parser, which also reads on from the same
                                // factory.
                                this.ParseSignedDataVersion3(signatures, factory, null, null, outputStream, check);
                            }
                            else if (nextPgpObject is PgpLiteralData)
                            {
                                PgpLiteralData literalData = (PgpLiteralData) nextPgpObject;
                                // Bare literal data is neither signed nor encrypted. Its content
                                // is simply copied to the output.
                                this.ParseLiteralData(literalData, outputStream);
                            }
                            else
                            {
                                // A null first object means the factory found no packets, for
                                // example on empty input. Any other type is reported by its
                                // ToString value.
                                if (nextPgpObject == null)
                                {
                                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                                }
                                throw new NonPGPDataException("Unknown message format: " + nextPgpObject);
                            }
                            return BaseLib.UTF8GetString(outputStream.ToArray());
                        }
                    }
                }
            }
            catch (PgpException exception)
            {
                this.Debug("PGPException " + exception);
                throw BaseLib.newPGPException(exception);
            }
        }

        /// <summary>
        /// Encrypts once for up to three kinds of recipient: the key read from publicKeyStream,
        /// every key in masterKeysList and the passphrase. Any one of them can decrypt the result.
        /// When a key is read, its stated preferences replace the configured cipher and
        /// compression.
        /// </summary>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            CheckEmptyParam(outputStream, "outputStream");
            // A null or empty label becomes "_CONSOLE". This name is written into the literal-data
            // packet as the file name.
            if ((fileNameLabel == null) || string.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = "_CONSOLE";
            }
            if (asciiArmor)
            {
                this.Debug("ASCII armour output");
                // From here on, outputStream is the armor wrapper and not the caller's stream. The
                // finally block closes this wrapper so that the armor footer gets written.
                outputStream = new ArmoredOutputStream(outputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
                SymmetricKeyAlgorithmTag preferredCypher;
                PgpEncryptedDataGenerator generator;
                PgpPublicKey key = null;
                // The configured cipher field is turned into a BouncyCastle tag by its name. For
                // example, a field whose ToString gives "CAST5" maps to that algorithm tag. This
                // is only the fallback used when no key is read.
                preferredCypher = BaseLib.ParseSymmetricAlgorithm(this.cypher.ToString());
                if (publicKeyStream != null)
                {
                    key = this.ReadPublicKeyForEncryption(publicKeyStream);
                    // PreferredCypher takes the algorithm from the key's own preferences, so the
                    // recipient's software is expected to support it.
                    preferredCypher = this.PreferredCypher(key);
                }
                // The session key is made from a new SecureRandom. Every encryption method added
                // below then protects this same session key.
                generator = new PgpEncryptedDataGenerator(preferredCypher, withIntegrityCheck, new SecureRandom());
                if (key != null)
                {
                    this.Debug("Encrypting with key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
                    generator.AddMethod(key);
                }
                // Each master key is read from its stored public ring and added as an extra
                // recipient, so its holder can also decrypt every message made here.
                foreach (KeyPairInformation masterKey in this.masterKeysList)
                {
                    PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                    generator.AddMethod(publicKey);
                    this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                }
                // The passphrase is added as a symmetric method, with SHA-1 used in the
                // string-to-key step that turns the passphrase into a key.
                generator.AddMethod(passphrase.ToCharArray(), HashAlgorithmTag.Sha1);
                this.Debug("Encrypting with a password");
                // Opening with a buffer makes the generator write the encrypted packet in
                // partial-length chunks. This lets input of unknown length be streamed.
                using (Stream encryptedOut = generator.Open(outputStream, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                {
                    CompressionAlgorithmTag preferredCompression;
                    PgpCompressedDataGenerator compressedDataGenerator;
                    PgpLiteralDataGenerator literalDataGenerator;
                    preferredCompression = BaseLib.ParseCompressionAlgorithm(this.compression.ToString());
                    // Compression follows the same rule as the cipher: the configured value first,
                    // then the key's preference once a key is present.
                    if (key != null)
                    {
                        preferredCompression = this.PreferredCompression(key);
                    }
                    compressedDataGenerator = new PgpCompressedDataGenerator(preferredCompression);
                    literalDataGenerator = new PgpLiteralDataGenerator();
                    // With no compression the literal packet goes straight into the encrypted
                    // stream. Otherwise it is nested inside a compressed packet, giving literal,
                    // then compressed, then encrypted.
                    if (preferredCompression.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        this.Debug("No compression used");
                        // Disposing literalOut ends the literal packet. This must happen before
                        // the outer layers are closed, which is why the using block ends first.
                        using (Stream literalOut = literalDataGenerator.Open(encryptedOut, this.GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        this.Debug("Compression used is {0}", preferredCompression.ToString());
                        using (Stream literalOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOut), this.GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    // Closing the compression generator finishes the compressed packet while
                    // encryptedOut is still open. The encrypted packet is then ended when its
                    // using block disposes it.
                    compressedDataGenerator.Close();
                }
            }
            catch (PgpException exception)
            {
                throw BaseLib.newPGPException(exception);
            }
            finally
            {
                // The armor wrapper is closed even when encryption fails, so the armor is always
                // finished in the output. The caller still owns the stream underneath.
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }

        /// <summary>
        /// Same as the full overload with the integrity check turned off.
        /// </summary>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor)
        {
            this.EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }

        /// <summary>
        /// Passphrase-only encryption. No public key is read, so the cipher and compression always
        /// come from the configured fields. Master keys are still added as recipients.
        /// </summary>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(passphrase, "passphrase");
            CheckEmptyParam(outputStream, "outputStream");
            // As in the overload above, a missing label falls back to "_CONSOLE". Here it is also
            // logged.
            if ((fileNameLabel == null) || string.Empty.Equals(fileNameLabel))
            {
                this.Debug("No file name label specified");
                fileNameLabel = "_CONSOLE";
            }
            if (asciiArmor)
            {
                this.Debug("ASCII armour output");
                outputStream = new ArmoredOutputStream(outputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
                SymmetricKeyAlgorithmTag cypherTag = BaseLib.ParseSymmetricAlgorithm(this.cypher.ToString());
                this.Debug("Cipher used is {0}", cypherTag.ToString());
                // The integrity flag controls whether the generator adds a modification-detection
                // code to the encrypted packet.
                PgpEncryptedDataGenerator generator = new PgpEncryptedDataGenerator(cypherTag, withIntegrityCheck, new SecureRandom());
                foreach (KeyPairInformation masterKey in this.masterKeysList)
                {
                    PgpPublicKey publicKey = this.ReadPublicKeyForEncryption(masterKey.PublicRing);
                    generator.AddMethod(publicKey);
                    this.Debug("Encrypting for master key Id {0}", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                }
                generator.AddMethod(passphrase.ToCharArray(), HashAlgorithmTag.Sha1);
                this.Debug("Encrypting with password");
                using (Stream encryptedOut = generator.Open(outputStream, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                {
                    CompressionAlgorithmTag compressionTag;
                    PgpCompressedDataGenerator compressedDataGenerator;
                    PgpLiteralDataGenerator literalDataGenerator;
                    compressionTag = BaseLib.ParseCompressionAlgorithm(this.compression.ToString());
                    // The compression generator is created even when the tag is Uncompressed. In
                    // that case it is never opened, and only the Close call below touches it.
                    compressedDataGenerator = new PgpCompressedDataGenerator(compressionTag);
                    literalDataGenerator = null;
                    literalDataGenerator = new PgpLiteralDataGenerator();
                    if (compressionTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        this.Debug("No compression used");
                        using (Stream literalOut = literalDataGenerator.Open(encryptedOut, this.GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        this.Debug("Compression used is {0}", compressionTag.ToString());
                        using (Stream literalOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOut), this.GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[BaseLib.DEFAULT_BUFFER_SIZE]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    // Finishes the compressed packet before encryptedOut is disposed at the end of
                    // the using block. This order gives correct nesting.
                    compressedDataGenerator.Close();
                }
            }
            catch (PgpException exception)
            {
                throw BaseLib.newPGPException(exception);
            }
            finally
            {
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }

        /// <summary>
        /// Kept for older callers. It fixes the label to "_CONSOLE" and forwards to the overload
        /// that takes a label.
        /// </summary>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(Stream dataStream, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptStreamPBE(dataStream, "_CONSOLE", publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts for the single key read from the stream. This overload checks for null itself
        /// instead of using CheckEmptyParam, and InternalEncryptString does the encoding and
        /// encryption.
        /// </summary>
        public string EncryptString(string stringToEncrypt, Stream publicKeyStream)
        {
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }
            PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(publicKeyStream) };
            return this.InternalEncryptString(stringToEncrypt, keys);
        }

        /// <summary>
        /// The key argument is opened with ReadFileOrAsciiString. That stream stays open until the
        /// encrypted string has been made.
        /// </summary>
        public string EncryptString(string stringToEncrypt, string publicKey)
        {
            using (Stream stream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
            {
                PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(stream) };
                return this.InternalEncryptString(stringToEncrypt, keys);
            }
        }

        /// <summary>
        /// The text is encoded as UTF-8 and encrypted with the passphrase under the label
        /// "text.txt". Armor is on and the integrity check is off. Because armored output is plain
        /// ASCII, it is read back with AsciiGetString.
        /// </summary>
        public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
        {
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    this.EncryptStreamPBE(dataStream, "text.txt", encryptionPassword, outputStream, true, false);
                    return BaseLib.AsciiGetString(outputStream);
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but also adds the key read from publicKeyStream. So the key,
        /// the passphrase or any master key can decrypt the text.
        /// </summary>
        public string EncryptStringPBE(string stringToEncrypt, Stream publicKeyStream, string encryptionPassword)
        {
            MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
            using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
            {
                this.EncryptStreamPBE(dataStream, "text.txt", publicKeyStream, encryptionPassword, outputStream, true, false);
                return BaseLib.AsciiGetString(outputStream);
            }
        }

        /// <summary>
        /// Every key the KeyStore gives for userId goes into one array, so a single message is made
        /// that any of them can decrypt.
        /// </summary>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
        {
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, userId);
            return this.InternalEncryptString(stringToEncrypt, keys);
        }

        /// <summary>
        /// Looks up the encryption keys by numeric key id, one per id, and encrypts the string once
        /// for all of them.
        /// </summary>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long[] encryptionKeysIds)
        {
            CheckEmptyParam(stringToEncrypt, "stringToEncrypt");
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysIds);
            return this.InternalEncryptString(stringToEncrypt, keys);
        }

        /// <summary>
        /// Looks up keys for several user ids and encrypts the string once for all of them.
        /// </summary>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string[] encryptionKeysUserIds)
        {
            CheckEmptyParam(stringToEncrypt, "stringToEncrypt");
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, encryptionKeysUserIds);
            return this.InternalEncryptString(stringToEncrypt, keys);
        }

        /// <summary>
        /// Looks up the keys for a single numeric key id and encrypts the string for them.
        /// </summary>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
        {
            CheckEmptyParam(stringToEncrypt, "stringToEncrypt");
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, keyId);
            return this.InternalEncryptString(stringToEncrypt, keys);
        }

        /// <summary>
        /// Encrypts a stream for one key read from publicKeyStream. The integrity check and the
        /// final flag are both false. InternalEncryptStream does the layering and the armor.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(publicKeyStream) };
            this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// publicKeyFile is opened with ReadFileOrAsciiString. That stream is disposed only after
        /// the whole data stream has been encrypted.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, string publicKeyFile, Stream outputStream, bool asciiArmor)
        {
            using (Stream stream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(stream) };
                this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
            }
        }

        /// <summary>
        /// Same as the first stream overload, but the caller sets the integrity check.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(publicKeyStream) };
            this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Uses the instance field defaultFileNameLabel as the literal packet name. Other
        /// label-less overloads use the fixed "_CONSOLE" instead.
        /// </summary>
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(publicKeyStream) };
            this.InternalEncryptStream(dataStream, this.defaultFileNameLabel, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Label from defaultFileNameLabel, with the integrity check set by the caller.
        /// </summary>
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            PgpPublicKey[] keys = new PgpPublicKey[] { this.ReadPublicKeyForEncryption(publicKeyStream) };
            this.InternalEncryptStream(dataStream, this.defaultFileNameLabel, keys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Several public keys, with the label fixed to "_CONSOLE".
        /// </summary>
        public void EncryptStream(Stream dataStream, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptStream(dataStream, "_CONSOLE", publicKeyStreams, outputStream, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Each stream gives one key, at the same index. With two streams the message has two
        /// recipients, and either one can decrypt it.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileNameLabel, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            CheckEmptyParam(publicKeyStreams, "publicKeyStreams");
            PgpPublicKey[] keys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = this.ReadPublicKeyForEncryption(publicKeyStreams[i]);
            }
            this.InternalEncryptStream(dataStream, internalFileNameLabel, keys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Every key the KeyStore gives for userId becomes a recipient of the stream.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, userId);
            this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Keys for all the given user ids are combined into one recipient array before encrypting.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string[] userIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, userIds);
            this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Forwards with the label "_CONSOLE".
        /// </summary>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            this.EncryptStream(dataStream, "_CONSOLE", keyStore, userId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Every key the KeyStore gives for the given key id becomes a recipient.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, keyId);
            this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Keys for all the given ids are combined into one recipient array.
        /// </summary>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long[] keyIds, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            PgpPublicKey[] keys = this.ReadPublicKeysForEncryption(keyStore, keyIds);
            this.InternalEncryptStream(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Forwards with the label "_CONSOLE".
        /// </summary>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, "keyStore");
            this.EncryptStream(dataStream, "_CONSOLE", keyStore, keyId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Both key arguments are first tested as file paths. The FileInfo overload is used only
        /// when both files exist. If only one exists, both strings are treated as key text and read
        /// as ASCII bytes.
        /// </summary>
        public string SignAndEncryptString(string inputString, string privateKey, string password, string publicKey)
        {
            if (System.IO.File.Exists(privateKey) && System.IO.File.Exists(publicKey))
            {
                return this.SignAndEncryptString(inputString, new FileInfo(privateKey), password, new FileInfo(publicKey));
            }
            bool asciiArmor = true;
            bool withIntegrityCheck = false;
            MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE);
            using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
            {
                using (Stream publicKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(publicKey)))
                {
                    // The signature timestamp is DateTime.Now, which is local time. The literal
                    // packets in the PBE methods above use DateTime.UtcNow instead.
                    this.InternalSignAndEncryptStream(dataStream, "text.txt", privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor, withIntegrityCheck);
                }
            }
            // The armored result is turned into a string after the key streams are disposed. The
            // memory buffer itself stays readable.
            return BaseLib.UTF8GetString(outputStream.ToArray());
        }

        /// <summary>
        /// Signs with the key from privateKeyStream and encrypts for the key from publicKeyStream.
        /// Armor is on, the integrity check is off and the label is "text.txt".
        /// </summary>
        public string SignAndEncryptString(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            bool asciiArmor = true;
            bool withIntegrityCheck = false;
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    this.InternalSignAndEncryptStream(dataStream, "text.txt", privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor, withIntegrityCheck);
                    return BaseLib.UTF8GetString(outputStream.ToArray());
                }
            }
        }

        /// <summary>
        /// The same as the overload above, but it goes through InternalSignAndEncryptStreamV3. That
        /// routine takes no integrity flag.
        /// </summary>
        public string SignAndEncryptStringV3(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            CheckEmptyParam(privateKeyStream, "privateKeyStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");
            bool asciiArmor = true;
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    this.InternalSignAndEncryptStreamV3(dataStream, "text.txt", privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.Now, asciiArmor);
                    return BaseLib.UTF8GetString(outputStream.ToArray());
                }
            }
        }

        /// <summary>
        /// The recipient keys are looked up before any stream is opened, so a failed lookup stops
        /// the call early. The signing key comes from a private ring stream that
        /// createPrivateRingStream builds for privateSigningKeyUserId.
        /// </summary>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {
            CheckEmptyParam(keyStore, "keyStore");
            bool asciiArmor = true;
            bool withIntegrityCheck = false;
            PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserId);
            bool writePgpMarker = false;
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    using (Stream privateKeyStream = this.createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        // The extra false argument is the writePgpMarker value set above. It is
                        // passed explicitly here, while the stream-based string overloads leave it
                        // out.
                        this.InternalSignAndEncryptStream(dataStream, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeys, outputStream, DateTime.Now, asciiArmor, withIntegrityCheck, writePgpMarker);
                        // The string is built inside the using blocks, while outputStream is still
                        // open.
                        return BaseLib.UTF8GetString(outputStream.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Like the single-user overload, but encrypts for the keys of every user id in
        /// publicEncryptionKeyUserIds. The signing is still done by one private key.
        /// </summary>
        public string SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string[] publicEncryptionKeyUserIds)
        {
            CheckEmptyParam(keyStore, "keyStore");
            bool asciiArmor = true;
            bool withIntegrityCheck = false;
            PgpPublicKey[] publicKeys = this.ReadPublicKeysForEncryption(keyStore, publicEncryptionKeyUserIds);
            bool writePgpMarker = false;
            using (MemoryStream dataStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream outputStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                {
                    using (Stream privateKeyStream = this.createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        this.InternalSignAndEncryptStream(dataStream, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeys, outputStream, DateTime.Now, asciiArmor, withIntegrityCheck, writePgpMarker);
                        return BaseLib.UTF8GetString(outputStream.ToArray());
                    }
                }
            }
        }
    }
}
