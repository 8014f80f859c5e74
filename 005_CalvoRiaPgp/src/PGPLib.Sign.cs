namespace CalvoRia.Pgp
{
    using System;
    using System.IO;
    using System.Text;
    using System.Security;

    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Utilities.IO;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Crypto.Encodings;


    /// <summary>
    /// PGPLib - OpenPGP .NET library 
    /// </summary> 
    public partial class PGPLib
    {

        /// <summary>
        /// Hash algorithm used in signing operations
        /// </summary>
        private HashAlgorithm hashAlgorithm;


        /// <summary>
        ///  Signs and encrypts a file using key store.
        /// </summary>
        /// <param name="inputFileName">
        /// path to the file to be encrypted
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="signingKeyId">
        /// id of the key used for signing
        /// </param>
        /// <param name="signingKeyPassword">
        /// password for the key used for signing
        /// </param>
        /// <param name="encryptionKeysIds">
        /// ids of the key used for encryption
        /// </param>
        /// <param name="outputFileName">
        /// path to the file to be created
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <param name="withIntegrityCheck">
        /// whether or not to perform an integrity check when decrypting
        /// </param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // The key store is checked first, so a null store fails before the output file is
            // created.
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            System.IO.FileInfo info = new System.IO.FileInfo(outputFileName);
            System.IO.Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey[] publicKeys = this.GetPublicKeysForIds(keyStore, encryptionKeysIds);
            // This is set only when the inner work throws. The finally block uses it to delete the
            // partly written output, and a successful run keeps the file.
            bool failed = false;
            try
            {
                System.IO.Stream outputStream;
                System.IO.Stream dataStream;
                // The output is created before the input is opened. A missing input file therefore
                // lands in the catch, and the empty output it already created is removed.
                using (outputStream = info.Create())
                {
                    using (dataStream = System.IO.File.OpenRead(inputFileName))
                    {
                        this.RaiseLogEventFormatted(StringTable.Get(-543264817), inputFileName);
                        // The literal packet takes the input's short file name, not the full path.
                        // Its date is the file's last access time rather than the current time.
                        this.EncryptAndSign(dataStream, new System.IO.FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, System.IO.File.GetLastAccessTime(inputFileName), asciiArmor, withIntegrityCheck, false);
                    }
                }
            }
            catch (Exception exception)
            {
                failed = true;
                throw exception;
            }
            finally
            {
                // File.Delete does not throw when the file is absent, so this is harmless if
                // Create itself failed. It runs after the using blocks have closed the stream, so
                // the file is no longer held open.
                if (failed)
                {
                    System.IO.File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        ///  Signs and encrypts a file.
        /// </summary>
        /// <param name="inputFileName">
        /// path to the file to be encrypted
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="signingKeyUserId">
        /// id of the key used for signing
        /// </param>
        /// <param name="signingKeyPassword">
        /// password for the key used for signing
        /// </param>
        /// <param name="encryptionKeyUserId">
        /// id of the key used for encryption
        /// </param>
        /// <param name="outputFileName">
        /// path to the file to be created
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool asciiArmor)
        {
            // This overload signs the older way through EncryptWithPublicKeys, while the key-id
            // array overload goes through EncryptAndSign.
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            System.IO.FileInfo info = new System.IO.FileInfo(outputFileName);
            System.IO.Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, signingKeyUserId);
            // Encryption keys are resolved by user id, so one name may yield several public keys
            // and every one of them becomes a recipient.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey[] publicKeys = this.GetPublicKeysForName(keyStore, encryptionKeyUserId);
            // The cleanup pattern matches the overload above: output is deleted only when an
            // exception escaped.
            bool failed = false;
            try
            {
                System.IO.Stream outputStream;
                System.IO.Stream dataStream;
                using (outputStream = info.Create())
                {
                    using (dataStream = System.IO.File.OpenRead(inputFileName))
                    {
                        this.EncryptWithPublicKeys(dataStream, new System.IO.FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, System.IO.File.GetLastAccessTime(inputFileName), asciiArmor);
                    }
                }
            }
            catch (Exception exception)
            {
                failed = true;
                throw exception;
            }
            finally
            {
                if (failed)
                {
                    System.IO.File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        ///  Signs and encrypts a file using key store.
        /// </summary>
        /// <param name="inputFileName">
        /// path to the file to be encrypted
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="signingKeyId">
        /// id of the key used for signing
        /// </param>
        /// <param name="signingKeyPassword">
        /// password for the key used for signing
        /// </param>
        /// <param name="encryptionKeyId">
        /// id of the key used for encryption
        /// </param>
        /// <param name="outputFileName">
        /// path to the file to be created
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>    
        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            System.IO.FileInfo info = new System.IO.FileInfo(outputFileName);
            // The signing key is picked by numeric key id here, unlike the user-id overload above.
            System.IO.Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, signingKeyId);
            // A single encryption key id still goes through an array of public keys, so the call
            // below matches the user-id overload.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey[] publicKeys = this.GetPublicKeysForId(keyStore, encryptionKeyId);
            bool failed = false;
            try
            {
                System.IO.Stream outputStream;
                System.IO.Stream dataStream;
                using (outputStream = info.Create())
                {
                    using (dataStream = System.IO.File.OpenRead(inputFileName))
                    {
                        this.EncryptWithPublicKeys(dataStream, new System.IO.FileInfo(inputFileName).Name, privateKeyStream, signingKeyPassword, string.Empty, publicKeys, outputStream, System.IO.File.GetLastAccessTime(inputFileName), asciiArmor);
                    }
                }
            }
            catch (Exception exception)
            {
                failed = true;
                throw exception;
            }
            finally
            {
                if (failed)
                {
                    System.IO.File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">
        /// path to the file to be signed
        /// </param>
        /// <param name="privateKeyFileName">
        /// path to the private key file (key with which the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFileName">
        /// path where to create the output file
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // The output is deleted on any failure. Because File.Create sits inside the try, an
            // input or key that cannot be opened also triggers the delete; File.Delete is a no-op
            // when the file was never created.
            try
            {
                System.IO.Stream inputStream;
                System.IO.Stream privateKey;
                System.IO.Stream outStream;
                using (inputStream = System.IO.File.OpenRead(fileName))
                {
                    // The input and key are opened before the output is created, so a bad path for
                    // either fails before anything is written.
                    using (privateKey = PgpHelper.OpenReadFile(privateKeyFileName, StringTable.Get(-543275768)))
                    {
                        using (outStream = System.IO.File.Create(signedFileName))
                        {
                            this.SignStream(inputStream, new System.IO.FileInfo(fileName).Name, privateKey, privateKeyPassword, outStream, asciiArmor);
                            // The return inside the using blocks still disposes all three streams.
                            // The output is closed before control leaves, and the catch only runs
                            // on failure.
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Runs after the using blocks have disposed the output stream, so the file handle
                // is already released when the delete happens.
                System.IO.File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">           
        /// path to the file to be signed
        /// </param>
        /// <param name="privateKeyFileName">
        /// path to the private key file (key with which the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFileName">
        /// path where to create the output file
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFileV3(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // This is the same as SignFile, except the body is written in the older layout by
            // SignStreamV3.
            try
            {
                System.IO.Stream inputStream;
                System.IO.Stream privateKey;
                System.IO.Stream outStream;
                using (inputStream = System.IO.File.OpenRead(fileName))
                {
                    using (privateKey = PgpHelper.OpenReadFile(privateKeyFileName, StringTable.Get(-543275768)))
                    {
                        using (outStream = System.IO.File.Create(signedFileName))
                        {
                            this.SignStreamV3(inputStream, new System.IO.FileInfo(fileName).Name, privateKey, privateKeyPassword, outStream, asciiArmor);
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                System.IO.File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="dataFile">
        /// the file to be signed
        /// </param>
        /// <param name="privateKeyFile">
        /// file path to the private key file (key with which the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFile">
        /// The output file.
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public void SignFile(System.IO.FileInfo dataFile, System.IO.FileInfo privateKeyFile, string privateKeyPassword, System.IO.FileInfo signedFile, bool asciiArmor)
        {
            // The null checks come before the try, so a null argument throws without touching or
            // deleting any file.
            if (dataFile == null)
            {
                throw new ArgumentNullException(StringTable.Get(-543265000));
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException(StringTable.Get(-543265019));
            }
            if (signedFile == null)
            {
                throw new ArgumentNullException(StringTable.Get(-543264910));
            }
            try
            {
                System.IO.Stream privateKeyStream;
                System.IO.Stream outputStream;
                System.IO.Stream dataStream;
                // The order here differs from the string overload: the key opens first, then the
                // output is created, then the data file opens. A missing data file therefore
                // leaves an empty output that the catch deletes.
                using (privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (outputStream = signedFile.Create())
                    {
                        using (dataStream = dataFile.OpenRead())
                        {
                            this.SignStream(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // FullName is used because a FileInfo may hold a relative path that was resolved
                // when it was built.
                System.IO.File.Delete(signedFile.FullName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="dataFile">
        /// the file to be signed
        /// </param>
        /// <param name="privateKeyFile">
        /// file path to the private key file (key with which the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFile">
        /// The output file.
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public void SignFileV3(System.IO.FileInfo dataFile, System.IO.FileInfo privateKeyFile, string privateKeyPassword, System.IO.FileInfo signedFile, bool asciiArmor)
        {
            // The null checks sit outside the try, so no output is created or deleted for a null
            // argument.
            if (dataFile == null)
            {
                throw new ArgumentNullException(StringTable.Get(-543264897));
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException(StringTable.Get(-543264924));
            }
            if (signedFile == null)
            {
                throw new ArgumentNullException(StringTable.Get(-543264943));
            }
            try
            {
                System.IO.Stream privateKeyStream;
                System.IO.Stream outputStream;
                System.IO.Stream dataStream;
                using (privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (outputStream = signedFile.Create())
                    {
                        using (dataStream = dataFile.OpenRead())
                        {
                            this.SignStreamV3(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                System.IO.File.Delete(signedFile.FullName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">
        ///  the file to be signed
        /// </param>
        /// <param name="privateKeyStream">
        /// privateKeyStream private key file path (key with wich the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <param name="outStream">
        /// Output stream
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFile(string fileName, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            // Null is rejected here. The key stream is not rewound, so it must be positioned at
            // the start of the key data.
            this.ThrowIfNull(privateKeyStream, StringTable.Get(-543271365));
            // The key is parsed once here to pick the signing key. The stream has now been
            // consumed, which is why a fresh stream is built from the encoded key below.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey privateKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
            System.IO.Stream inputStream;
            using (inputStream = System.IO.File.OpenRead(fileName))
            {
                // Re-encoding only the chosen secret key gives SignStream a key ring with just
                // this key. SignStream then finds the same key without reading the caller's stream
                // again.
                System.IO.Stream signingKeyStream = new System.IO.MemoryStream(privateKey.GetEncoded());
                try
                {
                    this.SignStream(inputStream, new System.IO.FileInfo(fileName).Name, signingKeyStream, privateKeyPassword, outStream, asciiArmor);
                }
                finally
                {
                    // Only the temporary key stream is disposed here. The caller owns outStream,
                    // which stays open.
                    signingKeyStream.Dispose();
                }
            }
        }

        /// <summary>
        ///  Signs a stream.
        /// </summary>
        /// <param name="dataStream">
        ///  the stream to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result
        /// </param>
        /// <param name="privateKeyFile">
        /// private key file path (key with which the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="outStream">
        /// Output stream
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignStream(System.IO.Stream dataStream, string internalFileName, string privateKeyFile, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            System.IO.Stream privateKeyStream;
            // The key file stream is disposed when signing ends. The caller keeps ownership of
            // dataStream and outStream, and both stay open.
            using (privateKeyStream = PgpHelper.OpenReadFile(privateKeyFile, StringTable.Get(-543270930)))
            {
                this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }

        /// <summary>
        /// Signs a file or message.
        /// </summary>
        /// <param name="dataStream">
        /// the file or message to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result, 
        /// use &lt;b&gt;CONSOLE&lt;/b&gt; for text messages
        /// </param>
        /// <param name="privateKeyStream">
        /// stream containing the private key of the user who makes the signature
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the private key of the user who makes the signature
        /// </param>
        /// <param name="outStream">
        /// Output stream 
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignStream(System.IO.Stream dataStream, string internalFileName, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            // The three checks run before anything is written, so a null argument leaves outStream
            // untouched.
            this.ThrowIfNull(privateKeyStream, StringTable.Get(-543271365));
            this.ThrowIfNull(dataStream, StringTable.Get(-543271228));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            // The data is read from its current position to the end. RewindIfEmpty is called first
            // so that a stream already at its end, for example a MemoryStream just written to, is
            // signed from its start.
            this.RewindIfEmpty(dataStream);
            // A null or empty name is replaced by a default name for the literal packet, because
            // the packet always carries a file name.
            if ((internalFileName == null) || string.Empty.Equals(internalFileName))
            {
                internalFileName = StringTable.Get(-543272248);
            }
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey privateKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
            Org.BouncyCastle.Bcpg.BcpgOutputStream packetStream = null;
            System.IO.Stream originalOutStream = null;
            // Armor wraps the caller's stream before the compression and packet streams are
            // stacked on it. Everything written later, compressed data included, is therefore
            // armored.
            if (asciiArmor)
            {
                this.RaiseLogEvent(StringTable.Get(-543264946));
                originalOutStream = outStream;
                outStream = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(originalOutStream);
                this.SetArmorHeaders(outStream);
            }
            this.RaiseLogEventFormatted(StringTable.Get(-543265112), hashAlgorithm.ToString());
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey key = PgpHelper.ExtractPrivateKey(privateKey, privateKeyPassword);
            // The signature algorithm comes from the key, and the digest comes from the
            // hashAlgorithm field. The field must be set to a value that ParseHashAlgorithm
            // accepts by name.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(privateKey.PublicKey.Algorithm, PgpHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));
            // BinaryDocument hashes the bytes exactly as read, with no line-ending normalisation.
            // Text content is signed the same way.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, key);
            // Each pass builds fresh subpackets and replaces the hashed set. After the loop the
            // signature carries the signer user id of the last user id the key lists, and with no
            // user ids it carries none.
            foreach (string userId in privateKey.PublicKey.GetUserIds())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
                this.RaiseLogEventFormatted(StringTable.Get(-543265040), userId);
                subpacketGenerator.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            }
            // The compression is taken from the key's own preferences. Uncompressed is handled
            // apart because no compressed packet should wrap the data then.
            Org.BouncyCastle.Bcpg.CompressionAlgorithmTag zip = GetPreferredCompressionAlgorithm(privateKey.PublicKey);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(zip);
            if (zip.Equals(Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.Uncompressed))
            {
                this.RaiseLogEvent(StringTable.Get(-543265070));
                packetStream = new BcpgOutputStream(outStream);
            }
            else
            {
                this.RaiseLogEventFormatted(StringTable.Get(-543265083), zip.ToString());
                packetStream = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }
            using (packetStream)
            {
                // The one-pass header goes before the literal data. A reader can then hash the
                // data while streaming it and check the trailing signature without buffering. The
                // false flag marks it as the last signature (not nested).
                Org.BouncyCastle.Bcpg.OpenPgp.PgpOnePassSignature onePassSignature = signatureGenerator.GenerateOnePassVersion(false);
                onePassSignature.Encode(packetStream);
                PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                // The literal packet is written with partial lengths through a 64 KiB buffer
                // (0x10000 = 65536 bytes), so the total length need not be known in advance.
                using (Stream literalStream = literalDataGenerator.Open(packetStream, this.GetContentTypeCode(), internalFileName, DateTime.UtcNow, new byte[0x10000]))
                {
                    byte[] buffer = new byte[0x10000];
                    int count = 0;
                    // Every chunk goes both into the literal packet and into the signature hash,
                    // in the same order. The signed bytes are then exactly the bytes stored.
                    while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        literalStream.Write(buffer, 0, count);
                        signatureGenerator.Update(buffer, 0, count);
                    }
                }
                // The signature can only be produced after the literal stream is closed and all
                // data has been hashed. It follows the literal packet, as the one-pass layout
                // requires.
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature signature = signatureGenerator.Generate();
                signature.Encode(packetStream);
                // Closing the compressor flushes and ends the compressed packet before the armor
                // is closed. When data is uncompressed, the generator was never opened, and
                // closing it does nothing.
                compressedDataGenerator.Close();
            }
            if (asciiArmor)
            {
                // Closing the armor writes the trailing checksum and footer. The caller's
                // underlying stream stays open.
                PgpHelper.CloseArmoredStream(outStream);
            }
        }

        /// <summary>
        ///  Signs a file or message using key store.
        /// </summary>
        /// <param name="dataStream">
        /// the file or message to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result,
        /// use &lt;b&gt;CONSOLE&lt;/b&gt; for text messages
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="privateKeyUserId">
        /// ID of the key use to make the signature from the key store
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the secret key
        /// </param>
        /// <param name="outStream">
        /// Output stream
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignStream(System.IO.Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            this.ThrowIfNull(dataStream, StringTable.Get(-543271228));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            // The stream from the key store is passed on and is not disposed here.
            System.IO.Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);
            this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Signs a file or message using key store.
        /// </summary>
        /// <param name="dataStream">
        /// the file or message to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result, 
        /// use &lt;b&gt;CONSOLE&lt;/b&gt; for text messages
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="privateKeyId">
        /// ID of the key use to make the signature from the key store
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the secret key
        /// </param>
        /// <param name="outStream">
        /// Output stream
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignStream(System.IO.Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            this.ThrowIfNull(dataStream, StringTable.Get(-543271228));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            System.IO.Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Signs a file or message.
        /// </summary>
        /// <param name="dataStream">
        /// the file or message to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result, 
        /// use &lt;b&gt;CONSOLE&lt;/b&gt; for text messages
        /// </param>
        /// <param name="privateKeyStream">
        /// stream containing the private key of the user who makes the signature
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the private key of the user who makes the signature
        /// </param>
        /// <param name="outStream">
        /// Output stream 
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public void SignStreamV3(System.IO.Stream dataStream, string internalFileName, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            this.ThrowIfNull(privateKeyStream, StringTable.Get(-543271365));
            this.ThrowIfNull(dataStream, StringTable.Get(-543271228));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            // V3 layout: the whole input is buffered in memory so the signature packet can be
            // written before the literal data, with no one-pass header. Memory use grows with the
            // input size.
            this.RewindIfEmpty(dataStream);
            if ((internalFileName == null) || string.Empty.Equals(internalFileName))
            {
                internalFileName = StringTable.Get(-543272248);
            }
            System.IO.Stream originalOutStream = null;
            Org.BouncyCastle.Bcpg.BcpgOutputStream packetStream = null;
            if (asciiArmor)
            {
                originalOutStream = outStream;
                outStream = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(originalOutStream);
                this.SetArmorHeaders(outStream);
            }
            // Unlike SignStream, armor is set up before the key is read. A wrong password throws
            // after the armor stream already wraps the caller's output.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey privateKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey key = PgpHelper.ExtractPrivateKey(privateKey, privateKeyPassword);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator signatureGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(privateKey.PublicKey.Algorithm, PgpHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));
            // Signature type 0 is the OpenPGP binary document signature, the same as
            // PgpSignature.BinaryDocument.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, key);
            // As in SignStream, each pass replaces the hashed subpackets, so only the last user id
            // ends up in the signature.
            foreach (string userId in privateKey.PublicKey.GetUserIds())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                this.RaiseLogEventFormatted(StringTable.Get(-543265238), userId);
                subpacketGenerator.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
            }
            Org.BouncyCastle.Bcpg.CompressionAlgorithmTag zip = GetPreferredCompressionAlgorithm(privateKey.PublicKey);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator compressedDataGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator(zip);
            if (zip.Equals(Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.Uncompressed))
            {
                this.RaiseLogEvent(StringTable.Get(-543272514));
                packetStream = new BcpgOutputStream(outStream);
            }
            else
            {
                this.RaiseLogEventFormatted(StringTable.Get(-543272556), zip.ToString());
                packetStream = new Org.BouncyCastle.Bcpg.BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }
            using (System.IO.MemoryStream dataCopy = new System.IO.MemoryStream())
            {
                int nextByte;
                // Reading byte by byte feeds the hash and the buffer in the same order. The
                // signature is then over exactly the bytes that are later copied into the literal
                // packet.
                while ((nextByte = dataStream.ReadByte()) >= 0)
                {
                    dataCopy.WriteByte((byte)nextByte);
                    signatureGenerator.Update((byte)nextByte);
                }
                // The signature packet comes first here because the whole input has already been
                // hashed. This is the older layout, where the signature precedes the data.
                signatureGenerator.Generate().Encode(packetStream);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator literalDataGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator();
                using (System.IO.Stream literalStream = literalDataGenerator.Open(packetStream, this.GetContentTypeCode(), internalFileName, DateTime.UtcNow, new byte[0x10000]))
                {
                    // The buffered data becomes the literal packet after the signature. The
                    // literal stream is closed before the compressor, so the packet is complete
                    // inside the compressed packet.
                    PgpHelper.CopyStream(literalStream, dataCopy);
                }
                // The compressor is closed before the armor, so the armored output holds a
                // finished compressed packet.
                compressedDataGenerator.Close();
                if (asciiArmor)
                {
                    PgpHelper.CloseArmoredStream(outStream);
                }
            }
        }

        /// <summary>
        /// Signs a file or message using key store.
        /// </summary>
        /// <param name="dataStream">
        /// the file or message to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result, 
        /// use &lt;b&gt;CONSOLE&lt;/b&gt; for text messages
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="privateKeyUserId">
        /// ID of the key use to make the signature from the key store
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the secret key
        /// </param>
        /// <param name="outStream">
        /// Output stream 
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public void SignStreamV3(System.IO.Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            this.ThrowIfNull(dataStream, StringTable.Get(-543271228));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            System.IO.Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);
            this.SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Signs a file or message using key store.
        /// </summary>
        /// <param name="dataStream">
        /// the file or message to be signed
        /// </param>
        /// <param name="internalFileName">
        /// name of the file as it will appear inside the result, 
        /// use &lt;b&gt;CONSOLE&lt;/b&gt; for text messages
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="privateKeyId">
        /// ID of the key use to make the signature from the key store
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the secret key
        /// </param>
        /// <param name="outStream">
        /// Output stream 
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public void SignStreamV3(System.IO.Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            this.ThrowIfNull(dataStream, StringTable.Get(-543271228));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            System.IO.Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            this.SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Signs a file.
        /// </summary>
        /// <param name="fileName">           
        ///  the file to be signed
        /// </param>
        /// <param name="privateKeyStream">
        /// privateKeyStream private key file path (key with wich the file will
        /// be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <param name="outStream">
        /// Output stream
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public void SignFileV3(string fileName, System.IO.Stream privateKeyStream, string privateKeyPassword, System.IO.Stream outStream, bool asciiArmor)
        {
            // dataStream is opened from the file here, so only the key and output streams need
            // null checks. The key stream is not disposed, which leaves its owner to close it.
            this.ThrowIfNull(privateKeyStream, StringTable.Get(-543271365));
            this.ThrowIfNull(outStream, StringTable.Get(-543264930));
            System.IO.Stream inputStream;
            using (inputStream = System.IO.File.OpenRead(fileName))
            {
                this.SignStreamV3(inputStream, new System.IO.FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }

        /// <summary>
        ///  Signes a string.
        /// </summary>
        /// <param name="stringToSign">
        /// string to be signed
        /// </param>
        /// <param name="privateKeyStream">
        /// private key file path (key with wich the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <exception cref="PGPException">
        /// </exception>
        public string SignString(string stringToSign, System.IO.Stream privateKeyStream, string privateKeyPassword)
        {
            // The key is chosen before any output exists, so a wrong password or a key that cannot
            // sign fails with nothing written.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey privateKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
            System.IO.MemoryStream outputBuffer;
            using (outputBuffer = new System.IO.MemoryStream())
            {
                // The result is always armored, since it is returned as text.
                ArmoredOutputStream armoredStream = new ArmoredOutputStream(outputBuffer);
                using (armoredStream)
                {
                    this.SetArmorHeaders(armoredStream);
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey key = PgpHelper.ExtractPrivateKey(privateKey, privateKeyPassword);
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(privateKey.PublicKey.Algorithm, PgpHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));
                    signatureGenerator.InitSign(PgpSignature.BinaryDocument, key);
                    foreach (string userId in privateKey.PublicKey.GetUserIds())
                    {
                        PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
                        this.RaiseLogEventFormatted(StringTable.Get(-543265238), userId);
                        subpacketGenerator.SetSignerUserId(false, userId);
                        signatureGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
                    }
                    Org.BouncyCastle.Bcpg.CompressionAlgorithmTag zip = GetPreferredCompressionAlgorithm(privateKey.PublicKey);
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator compressedDataGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator(zip);
                    Org.BouncyCastle.Bcpg.BcpgOutputStream packetStream = null;
                    if (zip.Equals(Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.Uncompressed))
                    {
                        this.RaiseLogEvent(StringTable.Get(-543272514));
                        packetStream = new Org.BouncyCastle.Bcpg.BcpgOutputStream(armoredStream);
                    }
                    else
                    {
                        this.RaiseLogEventFormatted(StringTable.Get(-543272556), zip.ToString());
                        packetStream = new Org.BouncyCastle.Bcpg.BcpgOutputStream(compressedDataGenerator.Open(armoredStream));
                    }
                    signatureGenerator.GenerateOnePassVersion(false).Encode(packetStream);
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator literalDataGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator();
                    // The text is signed as its UTF-8 bytes. A verifier must hash the same
                    // encoding to match.
                    byte[] data = Encoding.UTF8.GetBytes(stringToSign);
                    // The literal packet is given the exact byte length up front instead of
                    // partial lengths, because the whole message is already in memory. It is
                    // marked as text and stamped with local time.
                    System.IO.Stream literalStream = literalDataGenerator.Open(packetStream, PgpLiteralData.Text, StringTable.Get(-543272847), data.Length, DateTime.Now);
                    using (literalStream)
                    {
                        Stream dataStream = new MemoryStream(data);
                        try
                        {
                            int count;
                            byte[] buffer = new byte[0x10000];
                            while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                literalStream.Write(buffer, 0, count);
                                signatureGenerator.Update(buffer, 0, count);
                            }
                        }
                        finally
                        {
                            dataStream.Dispose();
                        }
                    }
                    // The signature follows the literal data, after the one-pass header written
                    // above, so the message can be checked in one pass.
                    signatureGenerator.Generate().Encode(packetStream);
                    literalDataGenerator.Close();
                    // The compressor is closed inside the armor's using block. The compressed
                    // packet is therefore complete before disposing the armor writes its footer.
                    compressedDataGenerator.Close();
                }
                // Read after the armor has been disposed, so the returned string includes the
                // armor footer.
                return PgpHelper.GetString(outputBuffer);
            }
        }

        /// <summary>
        ///  Signs a string.
        /// </summary>
        /// <param name="stringToSign">
        /// string to be signed
        /// </param>
        /// <param name="privateKeyStream">
        /// stream containing the private key of the user who makes the signature
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public string SignStringV3(string stringToSign, System.IO.Stream privateKeyStream, string privateKeyPassword)
        {
            System.IO.MemoryStream outputBuffer;
            System.IO.Stream dataStream;
            using (outputBuffer = new System.IO.MemoryStream())
            {
                // The string becomes UTF-8 bytes, and those bytes are what get hashed and stored.
                using (dataStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
                {
                    using (ArmoredOutputStream armoredStream = new ArmoredOutputStream(outputBuffer))
                    {
                        this.SetArmorHeaders(armoredStream);
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey privateKey = GetSigningSecretKey(privateKeyStream, privateKeyPassword);
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpPrivateKey key = PgpHelper.ExtractPrivateKey(privateKey, privateKeyPassword);
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator signatureGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(privateKey.PublicKey.Algorithm, PgpHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));
                        // Type 0 is a binary document signature, so the text bytes are hashed
                        // without line-ending canonicalisation even though the literal packet is
                        // marked as text.
                        signatureGenerator.InitSign(PgpSignature.BinaryDocument, key);
                        foreach (string userId in privateKey.PublicKey.GetUserIds())
                        {
                            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                            this.RaiseLogEventFormatted(StringTable.Get(-543265238), userId);
                            subpacketGenerator.SetSignerUserId(false, userId);
                            signatureGenerator.SetHashedSubpackets(subpacketGenerator.Generate());
                        }
                        Org.BouncyCastle.Bcpg.CompressionAlgorithmTag zip = GetPreferredCompressionAlgorithm(privateKey.PublicKey);
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator compressedDataGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpCompressedDataGenerator(zip);
                        Org.BouncyCastle.Bcpg.BcpgOutputStream packetStream = null;
                        if (zip.Equals(Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.Uncompressed))
                        {
                            this.RaiseLogEvent(StringTable.Get(-543272514));
                            packetStream = new Org.BouncyCastle.Bcpg.BcpgOutputStream(armoredStream);
                        }
                        else
                        {
                            this.RaiseLogEventFormatted(StringTable.Get(-543272556), zip.ToString());
                            packetStream = new Org.BouncyCastle.Bcpg.BcpgOutputStream(compressedDataGenerator.Open(armoredStream));
                        }
                        // The message is buffered so the signature can be written before the
                        // literal packet, as the V3 layout requires. Its final Position equals the
                        // byte count, which gives the literal length below.
                        System.IO.MemoryStream dataCopy = new System.IO.MemoryStream();
                        int count;
                        byte[] buffer = new byte[0x10000];
                        while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dataCopy.Write(buffer, 0, count);
                            signatureGenerator.Update(buffer, 0, count);
                        }
                        // The signature precedes the literal packet, with no one-pass header.
                        signatureGenerator.Generate().Encode(packetStream);
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator literalDataGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator();
                        // The length is dataCopy.Position, which after the loop is the total byte
                        // count. For example, "abc" gives 3.
                        System.IO.Stream literalStream = literalDataGenerator.Open(packetStream, PgpLiteralData.Text, StringTable.Get(-543272847), dataCopy.Position, DateTime.UtcNow);
                        PgpHelper.CopyStream(literalStream, dataCopy);
                        literalDataGenerator.Close();
                        // Both generators are closed before the armor stream is disposed, so the
                        // compressed and literal packets end inside the armored text.
                        compressedDataGenerator.Close();
                    }
                }
                // The armor has been disposed by this point, so the string includes the footer.
                return PgpHelper.GetString(outputBuffer);
            }
        }

        /// <summary>
        ///  Signs a string.
        /// </summary>
        /// <param name="stringToSign">
        /// string to be signed
        /// </param>
        /// <param name="privateKey">
        /// private key file path (key with wich the file will be signed) or this can also 
        /// represent the string representation of the key
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public string SignStringV3(string stringToSign, string privateKey, string privateKeyPassword)
        {
            string str;
            // An existing file path always wins. Only when no file exists at that path is the
            // value read as the key text itself.
            if (System.IO.File.Exists(privateKey))
            {
                using (System.IO.Stream stream = System.IO.File.OpenRead(privateKey))
                {
                    return this.SignStringV3(stringToSign, stream, privateKeyPassword);
                }
            }
            // The text is turned into bytes and parsed as key data. A value that is neither an
            // existing path nor valid key text fails while the key is parsed.
            System.IO.Stream privateKeyStream = new System.IO.MemoryStream(PgpHelper.GetBytes(privateKey));
            using (privateKeyStream)
            {
                str = this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
            }
            return str;
        }

        /// <summary>
        ///  Signes a string.
        /// </summary>
        /// <param name="message">
        /// string to be signed
        /// </param>
        /// <param name="privateKey">
        /// private key file path (key with wich the file will be signed) or this can also 
        /// represent the string representation of the key
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public string SignString(string message, string privateKey, string privateKeyPassword)
        {
            // As in SignStringV3, an existing path is read as a key file, and any other value is
            // read as the key text.
            if (System.IO.File.Exists(privateKey))
            {
                return this.SignString(message, new System.IO.FileInfo(privateKey), privateKeyPassword);
            }
            System.IO.Stream privateKeyStream = new System.IO.MemoryStream(PgpHelper.GetBytes(privateKey));
            using (privateKeyStream)
            {
                return this.SignString(message, privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        ///  Signes a string.
        /// </summary>
        /// <param name="stringToSign">
        /// string to be signed
        /// </param>
        /// <param name="privateKeyFile">
        /// private key file (key with wich the file will be signed)
        /// </param>
        /// <param name="privateKeyPassword">
        /// password fot the key with which the file will be signed
        /// </param>
        /// <exception cref="PGPException">
        /// on errors
        /// </exception>
        public string SignString(string stringToSign, System.IO.FileInfo privateKeyFile, string privateKeyPassword)
        {
            // A null FileInfo is rejected before the file is opened. The stream is disposed once
            // the signed text has been produced.
            this.ThrowIfNull(privateKeyFile, StringTable.Get(-543270930));
            System.IO.Stream privateKeyStream;
            using (privateKeyStream = privateKeyFile.OpenRead())
            {
                return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        ///  Signs a string using a key pair stored in a keystore.
        /// </summary>
        /// <param name="stringToSign">
        /// The string to be signed.
        /// </param>
        /// <param name="keyStore">
        /// The keystore.
        /// </param>
        /// <param name="privateKeyUserId">
        /// The id of the key to be used for signing.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password for the key.
        /// </param>
        /// <return>
        /// The resulting signed string.
        /// </return>
        public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            // The stream from the key store is handed on and is not disposed here.
            System.IO.Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);
            return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        ///  Signs a string using a key pair stored in a keystore.
        /// </summary>
        /// <param name="stringToSign">
        /// The string to be signed.
        /// </param>
        /// <param name="keyStore">
        /// The keystore.
        /// </param>
        /// <param name="privateKeyId">
        /// The id of the key to be used for signing.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password for the key.
        /// </param>
        /// <return>
        /// The resulting signed string.
        /// </return>
        public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            System.IO.Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        ///  Signs a string using a key pair stored in a keystore.
        /// </summary>
        /// <param name="stringToSign">
        /// The string to be signed.
        /// </param>
        /// <param name="keyStore">
        /// The keystore.
        /// </param>
        /// <param name="privateKeyId">
        /// The id of the key to be used for signing.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password for the key.
        /// </param>
        /// <return>
        /// The resulting signed string.
        /// </return>
        public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            System.IO.Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            return this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Signs a string using a key pair stored in a keystore.
        /// </summary>
        /// <param name="stringToSign">
        /// The string to be signed.
        /// </param>
        /// <param name="keyStore">
        /// The keystore.
        /// </param>
        /// <param name="privateKeyUserId">
        /// The id of the key to be used for signing.
        /// </param>
        /// <param name="privateKeyPassword">
        /// The password for the key.
        /// </param>
        /// <return>
        /// The resulting signed string.
        /// </return>
        public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            System.IO.Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);
            return this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">
        /// path to the file to be signed
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="userId">
        /// sig pair user id
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFileName">        
        /// path where to create the output file
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFile(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // The store is checked before the output file is created, so a null store leaves no
            // file behind.
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            try
            {
                System.IO.Stream outStream;
                // The output is created before the key is looked up, so a missing user id throws
                // inside the try and the empty output is deleted.
                using (outStream = System.IO.File.Create(signedFileName))
                {
                    System.IO.Stream privateKey;
                    using (privateKey = GetSecretKeysStreamByUserId(keyStore, userId))
                    {
                        // This overload hands the caller's open stream to the stream-based
                        // SignFile, which re-encodes the chosen key before signing.
                        this.SignFile(fileName, privateKey, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception exception)
            {
                // Runs after both using blocks have disposed their streams, so the output file is
                // closed when it is deleted.
                System.IO.File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">
        /// path to the file to be signed
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="keyId">
        /// sig pair user  id
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFileName">        
        /// path where to create the output file
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFile(string fileName, KeyStore keyStore, long keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            try
            {
                System.IO.Stream outStream;
                using (outStream = System.IO.File.Create(signedFileName))
                {
                    System.IO.Stream privateKey;
                    using (privateKey = GetSecretKeyStreamByKeyId(keyStore, keyId))
                    {
                        // This SignFile overload neither closes outStream nor the key stream. Both
                        // are disposed by the using blocks here.
                        this.SignFile(fileName, privateKey, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception exception)
            {
                System.IO.File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">
        /// path to the file to be signed
        /// </param>
        /// <param name="keyStore">
        /// key store
        /// </param>
        /// <param name="keyId">
        /// sig pair user  id
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFileName">        
        /// path where to create the output file
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFileV3(string fileName, KeyStore keyStore, long keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            try
            {
                System.IO.Stream outStream;
                using (outStream = System.IO.File.Create(signedFileName))
                {
                    System.IO.Stream privateKey;
                    using (privateKey = GetSecretKeyStreamByKeyId(keyStore, keyId))
                    {
                        // The V3 stream overload does not close outStream. It is closed by the
                        // enclosing using block before any delete in the catch.
                        this.SignFileV3(fileName, privateKey, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception exception)
            {
                System.IO.File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        ///  Signs a file.
        /// </summary>
        /// <param name="fileName">           
        /// path to the file to be signed
        /// </param>
        /// <param name="keyStore">
        /// keyst ore
        /// </param>
        /// <param name="userId">
        /// User ID for the key with which the file will be signed
        /// </param>
        /// <param name="privateKeyPassword">
        /// password for the key with which the file will be signed
        /// </param>
        /// <param name="signedFileName">
        /// path where to create the output file
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void SignFileV3(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            this.ThrowIfNull(keyStore, StringTable.Get(-543271274));
            try
            {
                System.IO.Stream outStream;
                using (outStream = System.IO.File.Create(signedFileName))
                {
                    System.IO.Stream privateKey;
                    using (privateKey = GetSecretKeysStreamByUserId(keyStore, userId))
                    {
                        this.SignFileV3(fileName, privateKey, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception exception)
            {
                System.IO.File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        ///  Create a detached signature for a file
        /// </summary>
        /// <param name="fileName">
        ///  path to the file to detach-sign
        /// </param>
        /// <param name="privateKeyFileName">
        ///  the signer's private key
        /// </param>
        /// <param name="privateKeyPassword">
        ///  the signer's password
        /// </param>
        /// <param name="detachedSignatureFileName">
        ///  path where to create the detached signature.
        /// </param>
        /// <param name="asciiArmor">
        /// should the method generate ascii armored encrypted output
        /// </param>
        public void DetachedSignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            // Both paths are logged before any file is opened, so they appear in the log even when
            // opening fails.
            this.RaiseLogEventFormatted(StringTable.Get(-543265269), fileName);
            this.RaiseLogEventFormatted(StringTable.Get(-543265173), detachedSignatureFileName);
            try
            {
                System.IO.Stream inputStream;
                System.IO.Stream privateKey;
                System.IO.Stream sigOut;
                using (inputStream = System.IO.File.OpenRead(fileName))
                {
                    using (privateKey = PgpHelper.OpenReadFile(privateKeyFileName, StringTable.Get(-543275768)))
                    {
                        // The signature file is created last, after the data and key have opened.
                        // A bad input or key path still reaches the catch, where the delete does
                        // nothing because no file was created.
                        using (sigOut = System.IO.File.Create(detachedSignatureFileName))
                        {
                            this.DetachedSignStream(inputStream, privateKey, privateKeyPassword, sigOut, asciiArmor);
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Deletes the partial signature file after the using blocks have closed it. A
                // failure halfway through signing leaves no truncated signature on disk.
                System.IO.File.Delete(detachedSignatureFileName);
                throw exception;
            }
        }


    }
}
