using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Encrypts inputFile for every key in publicKeys and for each key pair in keyPairs,
        /// writing to outputFile, which is created or overwritten.
        /// </summary>
        private void InternalEncryptFile(FileInfo inputFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool armor,
            bool withIntegrityCheck, bool useOldFormat)
        {
            // In legacy mode the whole job goes to InternalEncryptStreamPgp2x, which is given only the armor
            // flag. withIntegrityCheck and useOldFormat are not used on this path.
            if (legacyMode)
            {
                using (Stream encryptedOutput = outputFile.Create())
                    using (Stream literallyReadyBinaryInputFile = inputFile.OpenRead())
                    {
                        InternalEncryptStreamPgp2x(literallyReadyBinaryInputFile, inputFile.FullName, publicKeys, encryptedOutput, armor);
                        return;
                    }
            }
            else
            {
                Stream armoredStream = null;
                Stream encryptingOutput = outputFile.Create();
                if (armor)
                {
                    LogMessage(StringTable.GetString(1487029419));
                    armoredStream = encryptingOutput;
                    encryptingOutput = new ArmoredOutputStream(armoredStream);
                    LogStream(encryptingOutput);
                }
                // armoredStream is null unless armor is set, and a using on null does nothing.
                // Because the usings dispose in reverse order, the armor wrapper is closed first,
                // which writes its trailer before the file stream underneath is closed.
                using (armoredStream)
                using (encryptingOutput)
                {
                    try
                    {
                        CompressionAlgorithmTag algorithmTag = PgpConversionHelper.ParseCompressionAlgorithm(Compression.ToString());
                        SymmetricKeyAlgorithmTag cypherTag = PgpConversionHelper.ParseSymmetricKeyAlgorithm(Cypher.ToString());
                        // With exactly one recipient, that key's preferred compression and cipher
                        // replace the configured Compression and Cypher values. With several
                        // recipients the configured values stay, because no single key's
                        // preferences apply to all of them.
                        if (publicKeys.Length == 1)
                        {
                            algorithmTag = GetPreferredCompression(publicKeys[0]);
                            cypherTag = GetPreferredCipher(publicKeys[0]);
                            LogFormatted(StringTable.GetString(1487029670), algorithmTag.ToString());
                            LogFormatted(StringTable.GetString(1487029748), cypherTag.ToString());
                        }
                        // In old format, a marker packet goes ahead of the encrypted data. It is
                        // flushed so it reaches the output before the encrypted-data generator
                        // begins writing.
                        if (useOldFormat)
                        {
                            LogMessage(StringTable.GetString(1487035285));
                            BcpgOutputStream pgpOut = new BcpgOutputStream(encryptingOutput);
                            WriteMarkerPacket(pgpOut);
                            pgpOut.Flush();
                        }
                        PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherTag,
                            withIntegrityCheck, new SecureRandom());
                        foreach (PgpPublicKey publicKey in publicKeys)
                        {
                            encryptedDataGenerator.AddMethod(publicKey);
                            LogFormatted("PGP: PublicKey added for encryption {KeyID={0}}.", KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                        }
                        // Every key pair held in keyPairs is also added as a recipient, besides
                        // the keys passed in, so the output can be decrypted with any of them as
                        // well.
                        foreach (KeyPairInformation subkey in keyPairs)
                        {
                            PgpPublicKey publicKey = GetEncryptionKey(subkey.PublicRing);
                            encryptedDataGenerator.AddMethod(publicKey);
                            LogFormatted(StringTable.GetString(1487029568), KeyPairInformation.KeyIdToHex(publicKey.KeyId));
                        }
                        // The 1 MiB (1 << 20 bytes) buffer makes the generator write
                        // partial-length packets, so the input size does not need to be known up
                        // front.
                        using (Stream encryptorStream = encryptedDataGenerator.Open(encryptingOutput, new byte[1 << 20]))
                        {
                            PgpLiteralDataGenerator dataGenerator = new PgpLiteralDataGenerator();
                            using (Stream inputStream = inputFile.OpenRead())
                            {
                                // compression is not used
                                if (algorithmTag.Equals(CompressionAlgorithmTag.Uncompressed))
                                {
                                    using (Stream output = dataGenerator.Open(encryptorStream, GetContentTypeCode(), inputFile.Name, DateTime.UtcNow, new byte[1 << 20]))
                                    {
                                        PgpConversionHelper.CopyStream(inputStream, output);
                                    }
                                }
                                else
                                {
                                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(algorithmTag);
                                    using (Stream output = dataGenerator.Open(compressedDataGenerator.Open(encryptorStream), GetContentTypeCode(), inputFile.Name, DateTime.UtcNow, new byte[1 << 20]))
                                    {
                                        PgpConversionHelper.CopyStream(inputStream, output);
                                    }
                                    // The literal stream is already closed by its using block;
                                    // closing the compressed generator here finishes the
                                    // compressed packet before the encrypted stream is disposed,
                                    // so the packet order on output is literal, then compressed,
                                    // then encrypted.
                                    compressedDataGenerator.Close();
                                }
                            }
                        }
                    }
                    catch (PgpException ex)
                    {
                        // PGP errors from Bouncy Castle are converted through ToPgpException
                        // before they reach the caller.
                        throw PgpConversionHelper.ToPgpException(ex);
                    }
                }
            }
        }
        /// <summary>
        /// Loads one encryption key from each key file, then encrypts the stream with those keys.
        /// </summary>
        private void EncryptStreamForKeyFiles(Stream inputStream, string inputName, FileInfo[] publicKeys, Stream outputStream,
            bool armor, bool withIntegrityCheck, bool useOldFormat)
        {
            PgpPublicKey[] publicKeyring = ReadPublicKeys(publicKeys);
            EncryptStreamWithOptions(inputStream, inputName, publicKeyring, outputStream, armor, withIntegrityCheck, useOldFormat);
        }
        /// <summary>
        /// We use this method to get a array of <code>PgpPublicKey</code> that was taken from the public keyring file.
        /// </summary>
        private PgpPublicKey[] ReadPublicKeys(FileInfo[] files)
        {
            Stream inputStream;
            IList publicKeyList = PgpConversionHelper.CreateList();
            foreach (FileInfo publicKeyRingFile in files)
            {
                LogFormatted("PGP : Reading public key ring from file {path='{0}'}.", publicKeyRingFile.FullName);
                inputStream = publicKeyRingFile.OpenRead();
                try
                {
                    PgpPublicKey publicKey = ReadEncryptionKey(inputStream);
                    publicKeyList.Add(publicKey);
                }
                finally
                {
                    if (inputStream != null)
                        inputStream.Dispose();
                }
            }
            // An empty files array gives an empty key array.
            return PgpConversionHelper.ToTypedArray<PgpPublicKey>(publicKeyList);
        }
        /// <summary>
        /// Builds a PGP Literal block and writes it to PGP Encrypted Stream <code>encoutput</code>
        /// </summary>
        private static void WriteLiteralData(Stream encoutput, char fileType, FileInfo inputFile)
        {
            using (Stream inputStream = inputFile.OpenRead())
            {
                using (Stream output = (new PgpLiteralDataGenerator()).Open(encoutput, fileType, inputFile.Name,
                    inputFile.Length, inputFile.LastWriteTime))
                {
                    PgpConversionHelper.CopyStream(inputStream, output);
                }
            }
        }
        /// <summary>   
        /// Used to verify a file that have detached signature.
        /// In order to use this functionality you have to:
        /// <ul>
        /// <li>have the file that you want to verify (i.e. check if the signature is for the file data)</li>
        /// <li>have the file that contains a detached signature information (usually extension .sig).<br />
        /// If you don't have a .sig file - just try to create a detached signature using <link>PGPLib#DetachedSignFile()</link>.
        /// </li>
        /// <li>have the public key that would be used for the verification thus ensuring
        /// it was <strong>exactly</strong> the same file that was used for signing it.
        /// </li>
        /// </ul>
        /// </summary>
        /// <returns>
        /// Object that contains all the information about the results of the detached verification.
        /// We use <code>SignatureCheckResult</code> object to store information regarding the success of
        /// the operation and furthermore the error messages (if any).
        /// Please refer to <link>PGPLib#DetachedSignFile()</link> to get additional info about detached
        /// signatures.
        /// </returns>
        public SignatureCheckResult DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, string publicKeyFileName)
        {
            using (Stream fileStream = File.OpenRead(dataFileName))
            {
                using (Stream sigStream = File.OpenRead(detachedSignatureFileName))
                {
                    using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFileName, StringTable.GetString(1487028926)))
                    {
                        return DetachedVerifyStream(fileStream, sigStream, publicKeyStream);
                    }
                }
            }
        }
        /// <summary>
        /// Same as the key file overload, but the public key comes from keyStore.
        /// </summary>
        public SignatureCheckResult DetachedVerifyFile(string dataFileName, string detachedSignatureFileName,
            KeyStore keyStore)
        {
            using (Stream fileStream = File.OpenRead(dataFileName))
            {
                using (Stream sigStream = File.OpenRead(detachedSignatureFileName))
                {
                    return DetachedVerifyStream(fileStream, sigStream, keyStore);
                }
            }
        }
        /// <summary>   
        /// Signs a file by creating a detached signature. Such a signature is not contained in the original data.
        /// We use ".sig" extension for the signature file.
        /// <p>
        /// To create a signature you need to provide both - the file
        /// for which you are creating the signature and the private key to make it. The private key is encrypted,
        /// that's why you need to provide <code>privateKeyPassword</code> too.
        /// </p>
        /// The detached signature information is not nescessary ascii aromored. The method provides flexible
        /// <code>asciiArmored</code> argument so you should choose whether you would like to make detached signature
        /// binary or ascii aromored (e.g. text).
        /// <p>
        /// See <link>PGPLib#DetachedVerifyFile</link> to see how you can verify a detached signature file.
        /// </p>
        /// </summary>
        /// <param name="fileName">
        /// the full path to file that should be signed with detached signature.<br/>
        /// There should be no restrictions for the file size.
        /// </param>
        /// <param name="privateKeyFileName">
        /// the full path to your file that contains the private key information
        /// In most cases this file has extension <code>.skr</code>.
        /// </param>
        /// <param name="privateKeyPassword">
        /// the password to unlock the private key.
        /// If the password is incorrect you will get an exception.
        /// </param>
        /// <param name="detachedSignatureFileName">
        /// the full path to a file that would store the detached signature information.<br />
        /// We recommend you to store the signature file names as the encrypted file names + <code>.sig</code> extension,
        /// i.e. if we have a file <code>archive.zip</code> that is the file being signed,
        /// we recommend you to call the output file for storing the signature like <code>archive.zip.sig</code>
        /// </param>
        /// <param name="asciiArmor">
        /// Determines whether the output detached signature file would be in ascii aromored or binary mode.
        /// </param>
        public void DetachedSignFile(string fileName, string privateKeyFileName, String privateKeyPassword,
            string detachedSignatureFileName, bool asciiArmor)
        {
            LogFormatted(StringTable.GetString(1487035349), fileName);
            LogFormatted(StringTable.GetString(1487035381), detachedSignatureFileName);
            try
            {
                using (Stream fileIn = File.OpenRead(fileName))
                {
                    Stream privateKeyStream =
                        PgpConversionHelper.OpenKeySource(privateKeyFileName, StringTable.GetString(1487033927));
                    using (privateKeyStream)
                    {
                        using (Stream detachedSignatureStream = File.Create(detachedSignatureFileName))
                        {
                            DetachedSignStream(fileIn, privateKeyStream, privateKeyPassword, detachedSignatureStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //delete the file that may be partially created
                File.Delete(detachedSignatureFileName);
                // Because this is throw ex rather than throw, the stack trace restarts at this
                // line.
                throw ex;
            }
        }

        /// <summary>
        /// Same as the key file overload, but the secret key is found in keyStore by userId.
        /// keyStore is checked before any file is opened.
        /// </summary>
        public void DetachedSignFile(string fileName, KeyStore keyStore, string userId, String privateKeyPassword,
            string detachedSignatureFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
            LogFormatted(StringTable.GetString(1487035349), fileName);
            LogFormatted(StringTable.GetString(1487035381), detachedSignatureFileName);
            try
            {
                using (Stream fileIn = File.OpenRead(fileName))
                {
                    using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, userId))
                    {
                        using (Stream detachedSignatureStream = File.Create(detachedSignatureFileName))
                        {
                            DetachedSignStream(fileIn, privateKeyStream, privateKeyPassword, detachedSignatureStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //delete the file that may be partially created
                File.Delete(detachedSignatureFileName);
                throw ex;
            }
        }
        /// <summary>
        /// Same as above, but the secret key is looked up in keyStore by keyId.
        /// </summary>
        public void DetachedSignFile(string fileName, KeyStore keyStore, long keyId, string privateKeyPassword,
            string detachedSignatureFileName, bool asciiArmor)
        {
            CheckEmptyParam(keyStore, StringTable.GetString(1487028307));
            LogFormatted(StringTable.GetString(1487035349), fileName);
            LogFormatted(StringTable.GetString(1487035381), detachedSignatureFileName);
            try
            {
                using (Stream fileIn = File.OpenRead(fileName))
                {
                    using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, keyId))
                    {
                        using (Stream detachedSignatureStream = File.Create(detachedSignatureFileName))
                        {
                            DetachedSignStream(fileIn, privateKeyStream, privateKeyPassword, detachedSignatureStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //delete the file that may be partially created
                File.Delete(detachedSignatureFileName);
                throw ex;
            }
        }
    }
}
