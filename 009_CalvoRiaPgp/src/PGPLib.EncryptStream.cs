using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    ///  Encrypts, decrypts, sign and checks signature of OpenPGP messages
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Decrypts an encrypted with Symmetric pass-phrase string
        /// </summary>
        /// <param name="encryptedString">A string, containing the encrypted with Symmetric pass-phrase data</param>
        /// <param name="password">The password</param>
        /// <returns>The clear (unencrypted) text</returns>
        public string DecryptStringPBE(string encryptedString, string password)
        {
            // The encrypted text is turned into a stream, and the decrypted bytes are collected in
            // memory; the 1 MiB figure is only the starting capacity, and the stream grows past it
            // as needed.
            using (Stream inputStream = PgpConversionHelper.OpenKeySource(encryptedString, StringTable.GetString(1487039251)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // Errors raised by DecryptStreamPBE are passed through unchanged, because this
                // method adds no catch block of its own.
                DecryptStreamPBE(inputStream, password, outputStream);

                // return the result
                return PgpConversionHelper.MemoryStreamWrittenToString(outputStream);
            }
        }

        /// <summary>
        /// Decrypts a string
        /// </summary>
        /// <param name="encryptedString">The encrypted string</param>
        /// <param name="privateKeyStream">Private key in proper form (only decrypted portion)</param>
        /// <param name="privateKeyPassword">Pass-phrase for the private key</param>
        /// <returns>The clear (unencrypted) text</returns>
        public string DecryptString(string encryptedString, Stream privateKeyStream, string privateKeyPassword)
        {
            this.CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));

            string resultString = null;

            try
            {
                using (Stream inputStream = PgpConversionHelper.OpenKeySource(encryptedString, StringTable.GetString(1487039251))) // get the input stream
                using (Stream decoderStream = PgpUtilities.GetDecoderStream(inputStream))
                using (MemoryStream outputStream = new MemoryStream(1048576))
                {
                    // if the data is only signed, but not encrypted use ClearTextReader.Verify...
                    if (decoderStream is ArmoredInputStream)
                    {
                        ArmoredInputStream armoredDecoderStream = (ArmoredInputStream)decoderStream;
                        // Clear-signed armored text is verified as it stands and returned at once,
                        // because it has no encrypted or compressed packets for the object factory
                        // to read.
                        if (armoredDecoderStream.IsClearText())
                        {
                            ClearTextReader clearTextSignature = new ClearTextReader();
                            clearTextSignature.Verify(armoredDecoderStream, outputStream);

                            resultString = PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());

                            return resultString;
                        }
                    }

                    PgpObjectFactory pgpFactory = new PgpObjectFactory(decoderStream);

                    PgpObject message = null;

                    // read the first message in the sequence
                    try
                    {
                        message = pgpFactory.NextPgpObject();
                    }
                    catch (IOException e)
                    {
                        // A read failure on the first packet means the input is not OpenPGP data,
                        // so it is reported as NonPGPDataException with the IOException kept as
                        // the inner cause.
                        throw new NonPGPDataException(StringTable.GetString(1487037656), e);
                    }

                    // if it is a PgpMarker - skip it and read the next message
                    if (message is PgpMarker)
                    {
                        this.LogMessage(StringTable.GetString(1487029891));
                        message = pgpFactory.NextPgpObject();
                    }

                    DecryptionContext verificationResult = new DecryptionContext();

                    if (message is PgpEncryptedDataList) // encrypted message
                    {
                        PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)message;

                        // The two null arguments mean that only the given private key stream is
                        // used to decrypt, and that signatures are neither collected nor checked
                        // against any public key.
                        this.DecryptWithKeyStore(encryptedDataList, false, verificationResult, null, privateKeyStream, privateKeyPassword, null, outputStream);
                    }
                    else if (message is PgpCompressedData)  // just compressed
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)message;

                        this.ReadCompressedData(compressedData, false, verificationResult, null, null, outputStream);
                    }
                    else if (message is PgpOnePassSignatureList)  // just signed
                    {
                        PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)message;

                        this.VerifyOnePassSignedData(onePassSignatureList, pgpFactory, null, null, outputStream, verificationResult);
                    }
                    else if (message is PgpSignatureList)  // just signed
                    {
                        PgpSignatureList signatureList = (PgpSignatureList)message;

                        this.VerifySignedData(signatureList, pgpFactory, null, null, outputStream, verificationResult);
                    }
                    else if (message is PgpLiteralData) // just the raw data
                    {
                        PgpLiteralData literalData = (PgpLiteralData)message;

                        this.WriteLiteralData(literalData, outputStream);
                    }
                    else if (message == null) // not a PGP message
                    {
                        throw new NonPGPDataException(StringTable.GetString(1487037656));
                    }
                    else // this should never happen, in case it does report it
                    {
                        // The type of the unexpected packet is added to the message to help with
                        // diagnosis.
                        throw new NonPGPDataException(StringTable.GetString(1487039317) + message);
                    }

                    // The decrypted bytes are read as UTF-8, so the string round-trips only when
                    // the encryption side encoded it as UTF-8, as the string encrypt methods here
                    // do.
                    resultString = PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
                }
            }
            catch (PgpException e)
            {
                this.LogMessage(StringTable.GetString(1487030139) + e.ToString());
                // Any PgpException is logged, then rethrown through ToPgpException, so callers of
                // this method see the library's exception type in place of Bouncy Castle's own.
                throw PgpConversionHelper.ToPgpException(e);
            }

            return resultString;
        }

        /// <summary>
        /// Encrypts data from a <see cref="Stream"/> with symmetric pass-phrase.
        /// Writes the encrypted stream to another <see cref="Stream"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="fileNameLabel">File name label</param>
        /// <param name="publicKeyStream">Recipient's public key</param>
        /// <param name="passphrase">Symmetric pass-phrase</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, Stream publicKeyStream, string passphrase,
            Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));
            this.CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

            // A null or empty label is replaced with the default label, so the literal packet
            // always carries a file name.
            if (fileNameLabel == null || string.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = StringTable.GetString(1487030010);
            }

            Stream originalOutputStream = null;

            if (asciiArmor == true)
            {
                this.LogMessage(StringTable.GetString(1487029509));

                originalOutputStream = outputStream;

                outputStream = new ArmoredOutputStream(originalOutputStream);

                this.LogMessage(outputStream);
            }

            try
            {
                PgpPublicKey encryptionKey = null;

                // if provided we will use use this key for the encryption of the symKey
                SymmetricKeyAlgorithmTag symAlgoTag = PgpConversionHelper.ParseSymmetricKeyAlgorithm(this.symmetricCipher.ToString());

                // publicKeyStream has already gone through CheckEmptyParam, so this check guards
                // only against that method letting a null through.
                if (publicKeyStream != null)
                {
                    encryptionKey = ReadEncryptionKey(publicKeyStream);
                    // A key read from the stream overrides the configured symmetric cipher with
                    // the cipher that key prefers, so the configured value is used only when no
                    // key stream is given.
                    symAlgoTag = GetPreferredCipher(encryptionKey);
                }

                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(
                            symAlgoTag,
                            withIntegrityCheck, new SecureRandom());

                // if we have a public key to encrypt with - add it to encryptedDataGenerator
                if (encryptionKey != null)
                {
                    this.LogFormatted(StringTable.GetString(1487029539), KeyPairInformation.KeyIdToHex(encryptionKey.KeyId));

                    encryptedDataGenerator.AddMethod(encryptionKey);
                }

                // if we have extra encryption public keys to encrypt with - add them to encryptedDataGenerator
                foreach (KeyPairInformation kpi in this.keyPairs)
                {
                    PgpPublicKey encKey = this.GetEncryptionKey(kpi.PublicRing);
                    encryptedDataGenerator.AddMethod(encKey);

                    this.LogFormatted(StringTable.GetString(1487029568), KeyPairInformation.KeyIdToHex(encKey.KeyId));
                }

                // at last add the passphrase
                encryptedDataGenerator.AddMethod(passphrase.ToCharArray());

                this.LogMessage(StringTable.GetString(1487029611));

                const int Buffer_Size = 1 << 20;

                // The same 1 MiB buffer size (1 << 20) is used for the encrypted stream and the
                // literal data stream, so the output is written as partial-length packets in
                // chunks of up to that size.
                using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[Buffer_Size]))
                {
                    // check which compression algorithm should be used
                    CompressionAlgorithmTag comAlgoTag = PgpConversionHelper.ParseCompressionAlgorithm(this.compressionMethod.ToString());

                    // if we are encrypting for a public key -- override the compressiong algo
                    // as the key might not support this setting
                    if (encryptionKey != null)
                    {
                        // Compression follows the key's preference when a key is given, so the
                        // configured compression setting has no effect in that case.
                        comAlgoTag = GetPreferredCompression(encryptionKey);
                    }

                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(comAlgoTag);

                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                    // When there is no compression, the literal packet is written straight into
                    // the encrypted stream; a compressed-data layer is added only when an
                    // algorithm is selected.
                    if (comAlgoTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        this.LogMessage(StringTable.GetString(1487029640));

                        using (Stream outputStream_ = literalDataGenerator.Open(
                            encryptedOut, this.GetContentTypeCode(),
                            fileNameLabel, DateTime.UtcNow, new byte[Buffer_Size]))
                        {
                            PgpConversionHelper.CopyStream(dataStream, outputStream_);
                        }
                    }
                    else
                    {
                        this.LogFormatted(StringTable.GetString(1487029670), comAlgoTag.ToString());

                        using (Stream compressedOut = compressedDataGenerator.Open(encryptedOut))
                        using (Stream outputStream_ = literalDataGenerator.Open(
                            compressedOut, this.GetContentTypeCode(),
                            fileNameLabel, DateTime.UtcNow, new byte[Buffer_Size]))
                        {
                            PgpConversionHelper.CopyStream(dataStream, outputStream_);
                        }

                        // The compressed generator is closed explicitly after both using blocks
                        // end, which finishes the compressed packet before encryptedOut is
                        // disposed and writes the integrity packet, if one was asked for.
                        compressedDataGenerator.Close();
                    }
                }
            }
            catch (PgpException e)
            {
                throw PgpConversionHelper.ToPgpException(e);
            }
            finally
            {
                // close the StreamWriter only if we are using Armoring
                if (asciiArmor == true)
                {
                    // Only the ArmoredOutputStream created here is closed, which writes the armor
                    // footer; the caller's stream is left open when no armor is used, so the
                    // caller keeps ownership of it.
                    PgpConversionHelper.CloseQuietly(outputStream);
                }
            }
        }

        /// <summary>
        /// Encrypts data from a <see cref="Stream"/> with symmetric pass-phrase algorithm.
        /// Writes the encrypted stream to another <see cref="Stream"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="fileNameLabel">File name label</param>
        /// <param name="passphrase">Symmetric pass-phrase</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase,
            Stream outputStream, bool asciiArmor)
        {
            // The integrity check is turned off by default in this overload.
            this.EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }

        /// <summary>
        /// Encrypts data from a <see cref="Stream"/> with symmetric pass-phrase algorithm.
        /// Writes the encrypted stream to another <see cref="Stream"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="fileNameLabel">File name label</param>
        /// <param name="passphrase">Symmetric pass-phrase</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase,
            Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(dataStream, StringTable.GetString(1487028684));
            // Unlike the overload that takes a key stream, this overload requires a passphrase,
            // because here it is the only sure way to decrypt unless this.keyPairs holds recipient
            // keys.
            this.CheckEmptyParam(passphrase, StringTable.GetString(1487029696));
            this.CheckEmptyParam(outputStream, StringTable.GetString(1487028724));

            if (fileNameLabel == null || string.Empty.Equals(fileNameLabel))
            {
                this.LogMessage(StringTable.GetString(1487029713));
                fileNameLabel = StringTable.GetString(1487030010);
            }

            Stream originalOutputStream = null;

            if (asciiArmor == true)
            {
                this.LogMessage(StringTable.GetString(1487029509));

                originalOutputStream = outputStream;

                outputStream = new ArmoredOutputStream(originalOutputStream);

                this.LogMessage(outputStream);
            }

            try
            {
                // check which symmetric algorithm should be used
                SymmetricKeyAlgorithmTag symAlgoTag = PgpConversionHelper.ParseSymmetricKeyAlgorithm(this.symmetricCipher.ToString());

                this.LogFormatted(StringTable.GetString(1487029748), symAlgoTag.ToString());

                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(
                    symAlgoTag,
                    withIntegrityCheck, new SecureRandom());

                // if we have to encrypt with public keys as well - add them
                foreach (KeyPairInformation kpi in this.keyPairs)
                {
                    PgpPublicKey encKey = this.GetEncryptionKey(kpi.PublicRing);

                    // add the recipient to the encryptedDataGenerator
                    encryptedDataGenerator.AddMethod(encKey);

                    this.LogFormatted(StringTable.GetString(1487029568), KeyPairInformation.KeyIdToHex(encKey.KeyId));
                }

                // add the passphrase
                encryptedDataGenerator.AddMethod(passphrase.ToCharArray());

                this.LogMessage(StringTable.GetString(1487029261));

                const int Buffer_Size = 1 << 20;

                using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[Buffer_Size]))
                {
                    // check which compression algorithm should be used
                    CompressionAlgorithmTag comAlgoTag = PgpConversionHelper.ParseCompressionAlgorithm(this.compressionMethod.ToString());

                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(comAlgoTag);

                    PgpLiteralDataGenerator literalDataGenerator = null;

                    literalDataGenerator = new PgpLiteralDataGenerator();

                    if (comAlgoTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        this.LogMessage(StringTable.GetString(1487029640));

                        using (Stream outputStream_ = literalDataGenerator.Open(
                            encryptedOut, this.GetContentTypeCode(),
                            fileNameLabel, DateTime.UtcNow, new byte[Buffer_Size]))
                        {
                            PgpConversionHelper.CopyStream(dataStream, outputStream_);
                        }
                    }
                    else
                    {
                        this.LogFormatted(StringTable.GetString(1487029670), comAlgoTag.ToString());

                        using (Stream compressedOut = compressedDataGenerator.Open(encryptedOut))
                        using (Stream outputStream_ = literalDataGenerator.Open(
                            compressedOut, this.GetContentTypeCode(),
                            fileNameLabel, DateTime.UtcNow, new byte[Buffer_Size]))
                        {
                            PgpConversionHelper.CopyStream(dataStream, outputStream_);
                        }

                        compressedDataGenerator.Close();
                    }
                }
            }
            catch (PgpException e)
            {
                throw PgpConversionHelper.ToPgpException(e);
            }
            finally
            {
                // close the StreamWriter only if we are using Armoring
                if (asciiArmor == true)
                {
                    PgpConversionHelper.CloseQuietly(outputStream);
                }
            }
        }

        /// <summary>
        /// Encrypts data from a Stream with public key
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="publicKeyStream">Recipient's public key</param>
        /// <param name="passphrase">Symmetric pass-phrase</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(Stream dataStream, Stream publicKeyStream, string passphrase,
            Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Obsolete overload: it always uses the default file name label.
            this.EncryptStreamPBE(dataStream, StringTable.GetString(1487030010), publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a string with public key and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="publicKeyStream">The public key</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptString(string stringToEncrypt, Stream publicKeyStream)
        {
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException(StringTable.GetString(1487029292));
            }

            PgpPublicKey key = this.ReadEncryptionKey(publicKeyStream);

            // The output is always ASCII armored text; the recipients are the keys passed in, and
            // any key pairs held on the instance are not added.
            return this.EncryptToArmoredKeys(stringToEncrypt, new PgpPublicKey[] { key });
        }

        /// <summary>
        /// Encrypts a string with public key and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="publicKey">Path to the public key</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptString(string stringToEncrypt, string publicKey)
        {
            using (Stream keyIn = PgpConversionHelper.OpenKeySource(publicKey, StringTable.GetString(1487029307)))
            {
                PgpPublicKey key = this.ReadEncryptionKey(keyIn);

                return this.EncryptToArmoredKeys(stringToEncrypt, new PgpPublicKey[] { key });
            }
        }

        /// <summary>
        /// Encrypts a string with symmetric pass-phrase algorithm and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="encryptionPassword">The password</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
        {
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // The result is armored and has no integrity check; the fixed label names the
                // literal packet.
                this.EncryptStreamPBE(inputStream, StringTable.GetString(1487029323), encryptionPassword, outputStream, true, false);

                // MemoryStreamToString reads the armored bytes back as text, so the output must be
                // armored for the result to make sense.
                return PgpConversionHelper.MemoryStreamToString(outputStream);
            }
        }

        /// <summary>
        /// Encrypts a string with symmetric pass-phrase algorithm and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="publicKeyStream">Public key stream</param>
        /// <param name="encryptionPassword">The password</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptStringPBE(string stringToEncrypt, Stream publicKeyStream, string encryptionPassword)
        {
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                this.EncryptStreamPBE(inputStream, StringTable.GetString(1487029323), publicKeyStream, encryptionPassword, outputStream, true, false);

                return PgpConversionHelper.MemoryStreamToString(outputStream);
            }
        }

        /// <summary>
        /// Encrypts a string with public key and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="userId">Identifier of the public key</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
        {
            // get the recipient public key
            PgpPublicKey[] keys = this.GetPublicKeysByHexId(keyStore, userId);

            return this.EncryptToArmoredKeys(stringToEncrypt, keys);
        }

        /// <summary>
        /// Encrypts a string with public key from the default <see cref="KeyStore"/> and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="encryptionKeysIds">Array with all the encryption keys ids</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long[] encryptionKeysIds)
        {
            // check the parameters
            this.CheckEmptyParam(stringToEncrypt, StringTable.GetString(1487029338));
            // stringToEncrypt is checked the same way, so an empty input string is rejected
            // instead of being encrypted.
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            // get the recipient public key
            PgpPublicKey[] keys = this.GetPublicKeysByKeyIds(keyStore, encryptionKeysIds);

            return this.EncryptToArmoredKeys(stringToEncrypt, keys);
        }

        /// <summary>
        /// Encrypts a string with public key from the default <see cref="KeyStore"/> and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="encryptionKeysUserIds">Array with all the encryption keys userIds</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, string[] encryptionKeysUserIds)
        {
            // check the parameters
            this.CheckEmptyParam(stringToEncrypt, StringTable.GetString(1487029338));
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            // get the recipient public key
            PgpPublicKey[] keys = this.GetPublicKeysByHexIds(keyStore, encryptionKeysUserIds);

            return this.EncryptToArmoredKeys(stringToEncrypt, keys);
        }

        /// <summary>
        /// Encrypts a string with public key from the default <see cref="KeyStore"/> and retrieves a string contaning the encrypted data
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="keyId">The id of the public key</param>
        /// <returns>A string containing the encrypted data</returns>
        public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
        {
            // check the parameters
            this.CheckEmptyParam(stringToEncrypt, StringTable.GetString(1487029338));
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            // get the recipient public key
            PgpPublicKey[] keys = this.GetPublicKeysByKeyId(keyStore, keyId);

            return this.EncryptToArmoredKeys(stringToEncrypt, keys);
        }

        /// <summary>
        /// Encrypt data from a Stream with public key
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="publicKeyStream">Recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

            PgpPublicKey key = this.ReadEncryptionKey(publicKeyStream);

            // A single recipient, no integrity check, and the last flag false, which all the
            // public-key stream overloads share unless they take withIntegrityCheck.
            this.EncryptStreamWithOptions(dataStream, internalFileName, new PgpPublicKey[] { key }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt data from a Stream with public key
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="publicKeyFile">Recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, string internalFileName, String publicKeyFile, Stream outputStream, bool asciiArmor)
        {
            using (Stream keyIn = PgpConversionHelper.OpenKeySource(publicKeyFile, StringTable.GetString(1487029356)))
            {
                PgpPublicKey key = this.ReadEncryptionKey(keyIn);

                this.EncryptStreamWithOptions(dataStream, internalFileName, new PgpPublicKey[] { key }, outputStream, asciiArmor, false, false);
            }
        }

        /// <summary>
        /// Encrypt data from a Stream with public key
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="publicKeyStream">Recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

            PgpPublicKey key = this.ReadEncryptionKey(publicKeyStream);

            this.EncryptStreamWithOptions(dataStream, internalFileName, new PgpPublicKey[] { key }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypt data from a Stream with public key
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="publicKeyStream">Recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

            PgpPublicKey key = this.ReadEncryptionKey(publicKeyStream);

            // With no label given, this.defaultFileNameLabel is used; the array overloads use the
            // string-table default instead, so the two kinds of overload can give different
            // labels.
            this.EncryptStreamWithOptions(dataStream, this.defaultFileNameLabel, new PgpPublicKey[] { key }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt data from a Stream with public key
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="publicKeyStream">Recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

            PgpPublicKey key = this.ReadEncryptionKey(publicKeyStream);

            this.EncryptStreamWithOptions(dataStream, this.defaultFileNameLabel, new PgpPublicKey[] { key }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypts a Stream with multiple Public Keys
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="publicKeyStreams">Recipient's public keys</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        public void EncryptStream(Stream dataStream, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            this.EncryptStream(dataStream, StringTable.GetString(1487030010), publicKeyStreams, outputStream, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a Stream with multiple Public Keys
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileNameLabel">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="publicKeyStreams">Recipient's public keys</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        /// <param name="withIntegrityCheck">if true a modification detection code is added to the encrypted data</param>
        public void EncryptStream(Stream dataStream, string internalFileNameLabel, Stream[] publicKeyStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // The array itself is checked; a null element inside it goes on to ReadEncryptionKey,
            // and an empty array gives a message with no public-key recipients.
            this.CheckEmptyParam(publicKeyStreams, StringTable.GetString(1487029376));

            PgpPublicKey[] keys = new PgpPublicKey[publicKeyStreams.Length];

            for (int i = 0; i < keys.Length; i++)
            {
                // Each key stream is read in order, and the key order sets the order of the
                // recipient packets.
                keys[i] = this.ReadEncryptionKey(publicKeyStreams[i]);
            }

            this.EncryptStreamWithOptions(dataStream, internalFileNameLabel, keys, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypt a Stream with public key from the provided <see cref="KeyStore"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="userId">Identifier of the recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            PgpPublicKey[] keys = this.GetPublicKeysByHexId(keyStore, userId);

            this.EncryptStreamWithOptions(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a Stream with public key from the provided <see cref="KeyStore"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="userIds">Array of user id strings</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string[] userIds, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            PgpPublicKey[] keys = this.GetPublicKeysByHexIds(keyStore, userIds);

            this.EncryptStreamWithOptions(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a Stream with public key from the provided <see cref="KeyStore"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="userId">Identifier of the recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            this.EncryptStream(dataStream, StringTable.GetString(1487030010), keyStore, userId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Encrypt a Stream with public key from the provided <see cref="KeyStore"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="keyId">The id of the recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            PgpPublicKey[] keys = this.GetPublicKeysByKeyId(keyStore, keyId);

            this.EncryptStreamWithOptions(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a Stream with public key from the provided <see cref="KeyStore"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="internalFileName">The name of the file as it will appear in the OpenPGP message</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="keyIds">An array with public key ids</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, long[] keyIds, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            PgpPublicKey[] keys = this.GetPublicKeysByKeyIds(keyStore, keyIds);

            this.EncryptStreamWithOptions(dataStream, internalFileName, keys, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypt a Stream with public key from the provided <see cref="KeyStore"/>
        /// </summary>
        /// <param name="dataStream">Stream, containing the data to be encrypted</param>
        /// <param name="keyStore">The keyStore that contains the public key for the intended user</param>
        /// <param name="keyId">The id of the recipient's public key</param>
        /// <param name="outputStream">Output stream to write to</param>
        /// <param name="asciiArmor">True if the data is to be ascii armored</param>
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            this.EncryptStream(dataStream, StringTable.GetString(1487030010), keyStore, keyId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Sign and encrypt the specified string and return a string with the result
        /// </summary>
        /// <param name="inputString">Input string</param>
        /// <param name="privateKey">Path to the private key</param>
        /// <param name="password">Password for the private key</param>
        /// <param name="publicKey">Path to the public key</param>
        /// <returns>A string containing the signed and encrypted OpenPGP message</returns>
        public string SignAndEncryptString(string inputString, string privateKey, string password, string publicKey)
        {
            // A path is taken only when both files exist; if either is missing, both arguments are
            // treated as key text, so a mix of a path and key text goes down the text branch and
            // fails to parse.
            if (File.Exists(privateKey) && File.Exists(publicKey))
            {
                return this.SignAndEncryptString(inputString, new FileInfo(privateKey), password, new FileInfo(publicKey));
            }

            bool armor = true;
            bool withIntegrityCheck = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = new MemoryStream(PgpConversionHelper.EncodeAscii(privateKey)))
            using (Stream publicKeyStream = new MemoryStream(PgpConversionHelper.EncodeAscii(publicKey)))
            {
                // An empty signature label is passed here; the signature time is local
                // DateTime.Now, while the encrypt paths use UtcNow for the literal date.
                this.EncryptFileWithOptions(
                    inputStream, StringTable.GetString(1487029323),
                    privateKeyStream, password, string.Empty, // no signature label
                    new Stream[] { publicKeyStream },
                    outputStream,
                    DateTime.Now,
                    armor, withIntegrityCheck);

                return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Sign and encrypt the specified string and return a string with the result
        /// </summary>
        /// <param name="inputString">Input string</param>
        /// <param name="privateKeyStream">Private key in proper form (only decrypted portion)</param>
        /// <param name="password">Password for the private key</param>
        /// <param name="publicKeyStream">Public (encrypted) key</param>
        /// <returns>A string containing the signed and encrypted OpenPGP message</returns>
        public string SignAndEncryptString(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            this.CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

            bool armor = true;
            bool withIntegrityCheck = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                this.EncryptFileWithOptions(
                    inputStream, StringTable.GetString(1487029323),
                    privateKeyStream, password, string.Empty, // no signature label
                    new Stream[] { publicKeyStream },
                    outputStream,
                    DateTime.Now, // asume now
                    armor, withIntegrityCheck);

                return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Sign and encrypt the specified string and return a string with the result
        /// </summary>
        /// <param name="inputString">Input string</param>
        /// <param name="privateKeyStream">Private key in proper form (only decrypted portion)</param>
        /// <param name="password">Password for the private key</param>
        /// <param name="publicKeyStream">Public (encrypted) key</param>
        /// <returns>A string containing the signed and encrypted OpenPGP message</returns>
        public string SignAndEncryptStringV3(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {
            this.CheckEmptyParam(privateKeyStream, StringTable.GetString(1487028701));
            this.CheckEmptyParam(publicKeyStream, StringTable.GetString(1487030173));

            bool armor = true;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // The V3 path goes through SignAndEncryptForKeyStreams, which takes no
                // integrity-check flag.
                this.SignAndEncryptForKeyStreams(
                    inputStream, StringTable.GetString(1487029323), privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream }, outputStream,
                    DateTime.Now, // asume now
                    armor);

                return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Sign and encrypt the specified string and return a string with the result
        /// </summary>
        /// <param name="inputString">Input string</param>
        /// <param name="keyStore">The key store to use</param>
        /// <param name="privateSigningKeyUserId">User id of the private (singing) key of the sender</param>
        /// <param name="privateSigningKeyPassword">Password for the privateKey key</param>
        /// <param name="publicEncryptionKeyUserId">User id of the public key, to which data will be encrypted</param>
        /// <returns>A string containing the signed and encrypted OpenPGP message</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore,
             string privateSigningKeyUserId, string privateSigningKeyPassword,
             string publicEncryptionKeyUserId)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            bool armor = true;
            bool withIntegrityCheck = false;
            // Recipient keys are looked up before the secret key stream is opened, so a recipient
            // that cannot be found fails before any secret key is read.
            PgpPublicKey[] publicKeys = this.GetPublicKeysByHexId(keyStore, publicEncryptionKeyUserId);

            // With this false, the signer's user id is kept in the signed output.
            bool stripSignerUserId = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = this.GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
            {
                this.InternalSignAndEncryptStream(
                    inputStream, StringTable.GetString(1487029323),
                    privateKeyStream, privateSigningKeyPassword, string.Empty, // no signature label
                    publicKeys,
                    outputStream,
                    DateTime.Now,
                    armor, withIntegrityCheck, stripSignerUserId);

                return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Sign and encrypt the specified string and return a string with the result
        /// </summary>
        /// <param name="inputString">Input string</param>
        /// <param name="keyStore">The key store to use</param>
        /// <param name="privateSigningKeyUserId">User id of the private (signing) key of the sender</param>
        /// <param name="privateSigningKeyPassword">Password for the privateKey key</param>
        /// <param name="publicEncryptionKeyUserIds">User ids of the public encryption keys</param>
        /// <returns>A string containing the signed and encrypted OpenPGP message</returns>
        public string SignAndEncryptString(string inputString, KeyStore keyStore,
             string privateSigningKeyUserId, string privateSigningKeyPassword,
             string[] publicEncryptionKeyUserIds)
        {
            this.CheckEmptyParam(keyStore, StringTable.GetString(1487028307));

            bool armor = true;
            bool withIntegrityCheck = false;
            PgpPublicKey[] publicKeys = this.GetPublicKeysByHexIds(keyStore, publicEncryptionKeyUserIds);

            bool stripSignerUserId = false;

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = this.GetSecretKeysStreamByUserId(keyStore, privateSigningKeyUserId))
            {
                this.InternalSignAndEncryptStream(
                    inputStream, StringTable.GetString(1487029323),
                    privateKeyStream, privateSigningKeyPassword, string.Empty, // no signature label
                    publicKeys,
                    outputStream,
                    DateTime.Now,
                    armor, withIntegrityCheck, stripSignerUserId);

                return PgpConversionHelper.DecodeUtf8Bytes(outputStream.ToArray());
            }
        }
    }
}
