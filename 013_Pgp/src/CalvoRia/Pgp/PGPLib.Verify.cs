using System;
using System.Collections;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Class with open PGP methods
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Create and return detached sign of the stringToSign
        /// </summary>
        /// <param name="stringToSign">Text for signing</param>
        /// <param name="privateKeyStream">Stream that contains the private key</param>
        /// <param name="privateKeyPassword">Password for the key</param>
        /// <returns>Detached signature string</returns>
        public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            using (Stream textStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            {
                using (MemoryStream signatureStream = new MemoryStream())
                {
                    this.DetachedSignStream(textStream, privateKeyStream, privateKeyPassword, signatureStream, true);

                    return signatureStream.ToStringFromUTF8ByteArray();
                }
            }
        }

        /// <summary>
        /// Create and return detached sign of the stringToSign
        /// </summary>
        /// <param name="stringToSign">Text for signing</param>
        /// <param name="keyStore">Key ring</param>
        /// <param name="privateKeyUserId">User id of the private key</param>
        /// <param name="privateKeyPassword">Password for closing of the private key</param>
        /// <returns>Detached signature string</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            using (Stream textStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            {
                using (MemoryStream signatureStream = new MemoryStream())
                {
                    using (Stream privateKeyStream = this.OpenPrivateKeyFromKeyStore(keyStore, privateKeyUserId))
                    {
                        DetachedSignStream(textStream, privateKeyStream, privateKeyPassword, signatureStream, true);
                        return signatureStream.ToStringFromUTF8ByteArray();
                    }
                }
            }
        }

        /// <summary>
        /// Create and return detached sign of the stringToSign
        /// </summary>
        /// <param name="stringToSign">Text for signing</param>
        /// <param name="keyStore">Key ring</param>
        /// <param name="privateKeyId">Id of the private key</param>
        /// <param name="privateKeyPassword">Password for closing of the private key</param>
        /// <returns>Detached signature string</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            using (Stream textStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            {
                using (MemoryStream signatureStream = new MemoryStream())
                {
                    using (Stream privateKeyStream = this.OpenPrivateKeyFromKeyStore(keyStore, privateKeyId))
                    {
                        DetachedSignStream(textStream, privateKeyStream, privateKeyPassword, signatureStream, true);
                        return signatureStream.ToStringFromUTF8ByteArray();
                    }
                }
            }
        }


        /// <summary>
        /// Verify detached signature for text.
        /// </summary>
        /// <param name="messageText">Original text</param>
        /// <param name="detachedSignature">Detached signature bytes</param>
        /// <param name="publicKeyStream">Public key stream</param>
        /// <returns>true if message is unchanged and match the signature</returns>
        public bool DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream)
        {
            using (Stream messageDataStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream signatureStream = new MemoryStream(detachedSignature.ToUTF8ByteArray()))
                return this.DetachedVerifyStream(messageDataStream, signatureStream, publicKeyStream);
        }

        /// <summary>
        /// Verify detached signature for message.
        /// </summary>
        /// <param name="messageText">Original text</param>
        /// <param name="detachedSignature">Detached signature as string</param>
        /// <param name="keyStore">Decrypted key ring</param>
        /// <returns></returns>
        public bool DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore)
        {
            using (Stream messageDataStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream signatureStream = new MemoryStream(detachedSignature.ToUTF8ByteArray()))
                return this.DetachedVerifyStream(messageDataStream, signatureStream, keyStore);
        }

        /// <summary>
        /// Verify detached signature for file.
        /// </summary>
        /// <param name="dataFileName">File with the original data.</param>
        /// <param name="detachedSignatureFileName">File with the signature.</param>
        /// <param name="publicKeyFileName">File with the signer public key.</param>
        /// <returns>true if the file with data is unchanged and match the signature!</returns>
        public bool DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, string publicKeyFileName)
        {
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            using (Stream signatureStream = File.OpenRead(detachedSignatureFileName))
            using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
                return this.DetachedVerifyStream(dataFileStream, signatureStream, publicKeyStream);

        }

        /// <summary>
        /// Verify detached signature for file.
        /// </summary>
        /// <param name="dataFileName">File with the original data.</param>
        /// <param name="detachedSignatureFileName">File with the signature.</param>
        /// <param name="keyStore">Decrypted key ring</param>        
        /// <returns>true if the file with data is unchanged and match the signature!</returns>
        public bool DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, KeyStore keyStore)
        {
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            using (Stream signatureStream = File.OpenRead(detachedSignatureFileName))
                return DetachedVerifyStream(dataFileStream, signatureStream, keyStore);

        }


        /// <summary>
        /// Verify detached signature for stream.
        /// </summary>
        /// <param name="dataFileStream">Stream with the original data.</param>
        /// <param name="detachedSignatureStream">Stream with the signature.</param>
        /// <param name="publicKeyStream">Stream with the signer public key.</param>
        /// <returns>true if the stream with data is unchanged and match the signature!</returns>
        public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, Stream publicKeyStream)
        {
            // Shared by every detached-verify path: the signature stream may be armored or binary,
            // and the first packet must be a signature list or the call throws.
            PgpSignature signature;
            Object sigObj;

            // GetDecoderStream accepts both ASCII-armored and binary signatures, so callers need
            // not know which form they hold.
            Stream detachedSignatureDecoderStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
            PgpObjectFactory objectFactory = new PgpObjectFactory(detachedSignatureDecoderStream);

            try
            {
                sigObj = objectFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                // A stream that cannot be parsed as packets is reported as non-PGP input rather
                // than as a failed check, so callers can tell bad input from a bad signature.
                throw new NonPGPDataException("Invalid signature format", e);
            }

            if (sigObj is PgpSignatureList)
            {
                PgpSignatureList p3 = (PgpSignatureList)sigObj;

                signature = null;
                PgpPublicKey publicKey = null;

                // Only the first signature whose key id is found in the key stream is checked. The
                // key stream is read again on each pass, so one that cannot be rewound may only
                // match on the first signature.
                for (int i = 0; i < p3.Count; i++)
                {
                    signature = p3[i];
                    publicKey = this.ReadPublicKey(publicKeyStream, signature.KeyId);
                    if (publicKey != null)
                        break;
                }
                // No matching key means the method returns false rather than throwing, so an
                // unknown signer looks the same as a bad signature.
                if (publicKey == null)
                    return false;
                // InitVerify must come before any Update call. The data is then hashed in 1 MB
                // chunks, so large files are never held in memory at once.
                signature.InitVerify(publicKey);

                int dataBufferLength = 1024 * 1024;
                byte[] buffer = new byte[dataBufferLength];

                int n;
                // Reads until Read returns 0. The data stream is read only once and is not
                // rewound, so it must be positioned at the start of the signed data.
                while ((n = dataFileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signature.Update(buffer, 0, n);
                }
                if (signature.Verify())
                    return true;

                return false;
            }
            else
            {
                // Any other first packet, such as literal or encrypted data, is not a detached
                // signature and is rejected.
                throw new PGPException("Invalid signature format" + sigObj);
            }
        }

        /// <summary>
        /// Verify detached signature for stream.
        /// </summary>
        /// <param name="dataFileStream">Stream with the original data.</param>
        /// <param name="detachedSignatureStream">Stream with the signature.</param>
        /// <param name="keyStore">Decrypted key ring</param>
        /// <returns>true if the stream with data is unchanged and match the signature!</returns>
        public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            // Same steps as the public-key-stream overload, except that the signer key is looked
            // up by key id in the key store.
            PgpSignature signature;
            Object sigObj;

            Stream detachedSignatureDecoderStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
            PgpObjectFactory objectFactory = new PgpObjectFactory(detachedSignatureDecoderStream);

            try
            {
                sigObj = objectFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("Invalid signature format", e);
            }


            if (sigObj is PgpSignatureList)
            {
                PgpSignatureList p3 = (PgpSignatureList)sigObj;

                signature = null;
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = null;

                for (int i = 0; i < p3.Count; i++)
                {
                    signature = p3[i];
                    publicKey = this.ReadPublicKey(keyStore, signature.KeyId);
                    if (publicKey != null)
                        break;
                }
                // A signer missing from the key store gives false, not an exception.
                if (publicKey == null)
                    return false;
                signature.InitVerify(publicKey);

                int dataBufferLength = 1024 * 1024;
                byte[] buffer = new byte[dataBufferLength];

                int n;
                while ((n = dataFileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signature.Update(buffer, 0, n);
                }
                if (signature.Verify())
                    return true;

                return false;
            }
            else
            {
                throw new PGPException("Invalid signature format" + sigObj);
            }
        }

        /// <summary>
        /// Verify string with the public key from the key stream file
        /// </summary>
        /// <param name="signedString">Signed data</param>
        /// <param name="publicKeyFile">Public key file for the sign in the data</param>
        /// <param name="plainText">Original unsigned data</param>
        /// <returns>True if the data is signed with the provided public key</returns>
        public bool VerifyString(string signedString, FileInfo publicKeyFile, out string plainText)
        {
            // A null FileInfo is rejected up front. A null string in the other overloads instead
            // fails when it is encoded.
            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            using (Stream textStream = new MemoryStream(signedString.ToUTF8ByteArray()))
            using (MemoryStream textOutputStream = new MemoryStream(1024 * 1024))
            {
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                {
                    bool result = VerifyStream(textStream, publicKeyStream, textOutputStream);
                    // The plain text is read from the output even when verification fails, so
                    // callers may get content whose signature did not check out.
                    plainText = textOutputStream.ToStringFromUTF8ByteArray();

                    return result;
                }
            }
        }


        /// <summary>
        /// Verify string with the public key
        /// </summary>
        /// <param name="signedString">Signed data</param>
        /// <param name="publicKey">Public key string or path with the public key</param>
        /// <param name="plainText">Original unsigned data</param>
        /// <returns>True if the data is signed with the provided public key</returns>
        public bool VerifyString(string signedString, string publicKey, out string plainText)
        {
            // The publicKey argument is first tried as a file path. Only when no such file exists
            // is it taken as the key text itself, so key text that happens to match an existing
            // path would be read as a file.
            if (File.Exists(publicKey))
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);

            using (Stream textStream = new MemoryStream(signedString.ToUTF8ByteArray()))
            using (MemoryStream textOutputStream = new MemoryStream(1024 * 1024))
            using (Stream publicKeyStream = new MemoryStream(publicKey.ToUTF8ByteArray()))
            {
                bool result = VerifyStream(textStream, publicKeyStream, textOutputStream);
                plainText = textOutputStream.ToStringFromUTF8ByteArray();

                return result;
            }
        }


        /// <summary>
        /// Verify string with the public key from the key ring.
        /// </summary>
        /// <param name="signedString">Signed data</param>
        /// <param name="keyStore">Decrypted key ring</param>
        /// <param name="plainText">Original unsigned data</param>
        /// <returns>True if the data is signed with the provided public key</returns>
        public bool VerifyString(string signedString, KeyStore keyStore, out string plainText)
        {

            // These memory streams are not disposed. For in-memory streams this only delays the
            // release of the buffers.
            Stream textStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            MemoryStream outputStream = new MemoryStream(1024 * 1024);

            bool signResult = VerifyStream(textStream, keyStore, outputStream);

            byte[] outputBytes = outputStream.ToArray();

            plainText = Encoding.UTF8.GetString(outputBytes, 0, outputBytes.Length);

            return signResult;
        }

        /// <summary>
        /// Verify string
        /// </summary>
        /// <param name="signedString">Signed data</param>
        /// <param name="publicKeyStream">Stream with the public key in the data</param>
        /// <returns>True if the data is signed with the provided public key</returns>
        public bool VerifyString(string signedString, Stream publicKeyStream)
        {
            Stream textStream = new MemoryStream(signedString.ToUTF8ByteArray());

            // A null output stream is passed, so this overload returns only the result. It relies
            // on the verifiers accepting null output.
            return VerifyStream(textStream, publicKeyStream, null);
        }

        /// <summary>
        /// Verify stream
        /// </summary>
        /// <param name="dataFileStream">Signed data</param>
        /// <param name="publicKeyStream">Stream with the public key in the data</param>
        /// <returns>True if the data is signed with the provided public key</returns>
        public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream)
        {
            MemoryStream mem = new MemoryStream();

            return VerifyStream(dataFileStream, publicKeyStream, mem);
        }

        /// <summary>
        /// Verify stream
        /// </summary>
        /// <param name="dataFileStream">Signed data</param>
        /// <param name="outputFileStream">Plane file, corresponding to the signed data</param>
        /// <param name="publicKeyStream">Stream with the public key in the data</param>
        /// <returns>True if the data is signed with the provided public key</returns>
        /// Throws exception if the provided Stream is not OpenPGP data!
        public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputFileStream)
        {
            // The input may be clear-signed text, armored or binary. The decoder stream is checked
            // first so that clear-signed text goes to its own verifier before packet parsing.
            dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);

            if (dataFileStream is ArmoredInputStream)
            {
                ArmoredInputStream aIn = (ArmoredInputStream)dataFileStream;
                // Clear-signed text is not a packet stream, so PgpObjectFactory cannot read it. It
                // must be handled before the factory is built.
                if (aIn.IsClearText())
                {
                    ClearSignedVerifier clearSigned = new ClearSignedVerifier();

                    try
                    {
                        // A SignatureException from a clear-signed check means the signature did
                        // not match, so it is turned into false.
                        return clearSigned.VerifyClearSignedStream(aIn, null, publicKeyStream, outputFileStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }

                }
            }

            PgpObjectFactory pgpFactory = new PgpObjectFactory(dataFileStream);
            Object obj = null;
            try
            {
                obj = pgpFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("Invalid signature format", e);
            }

            //the first object might be a PGP marker
            if (obj is PgpMarker)
            {
                obj = pgpFactory.NextPgpObject();
            }

            // pass stays false unless a branch sets it. Plain literal data with no signature
            // therefore comes back false, even though its content is still written to the output.
            bool pass = false;

            if (obj is PgpCompressedData)
            {
                //the compressed data may also hold the one-pass signature and the signature

                try
                {
                    // Compressed data may wrap the one-pass signature, literal data and signature.
                    // VerifySignature sets pass from the result of the check.
                    VerifySignature((PgpCompressedData)obj, true, out pass, null, publicKeyStream, outputFileStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    return false;
                }

            }
            else if (obj is PgpOnePassSignatureList)
            {
                PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)obj;
                try
                {
                    // pass is set to true before the call, so for these branches the result
                    // depends on VerifySignature throwing SignatureException when the check fails.
                    pass = true;
                    VerifySignature(p1, pgpFactory, null, publicKeyStream, outputFileStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    return false;
                }

            }
            else if (obj is PgpSignatureList)
            {
                PgpSignatureList p3 = (PgpSignatureList)obj;
                try
                {
                    pass = true;
                    VerifySignature(p3, pgpFactory, null, publicKeyStream, outputFileStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    return false;
                }
            }
            else if (obj is PgpLiteralData)
            {
                // Unsigned literal data is still extracted so the caller gets the content, but the
                // method returns false.
                PgpLiteralData ld = (PgpLiteralData)obj;
                
                this.ExtractLiteralData(ld, outputFileStream);
            }
            else if (obj is PgpEncryptedDataList)
            {
                // Encrypted input must be decrypted before it can be verified, so it gets its own
                // exception type.
                throw new FileIsEncryptedException("File is encrypted. Provide stream that contains valid PGP signature!");
            }
            else
            {
                throw new NonPGPDataException("Invalid signature format" + obj);
            }

            // Same as returning pass. Kept as an explicit false/true pair.
            if (!pass)
                return false;

            return true;
        }

        /// <summary>
        /// Verify stream
        /// </summary>
        /// <param name="dataFileStream">Signed data</param>
        /// <param name="outputFileStream">Plane file, corresponding to the signed data</param>
        /// <param name="keyStore">Decrypted key ring</param>        
        /// <returns>True if the data is signed with the provided Decrypted key ring</returns>
        /// Throws exception if the provided Stream is not OpenPGP data!
        public bool VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputFileStream)
        {
            // Key-store version of the stream check. Here the clear-signed verifier gets the key
            // store in place of a key stream.
            dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);

            if (dataFileStream is ArmoredInputStream)
            {
                ArmoredInputStream aIn = (ArmoredInputStream)dataFileStream;
                if (aIn.IsClearText())
                {
                    ClearSignedVerifier clearSigned = new ClearSignedVerifier();

                    try
                    {
                        return clearSigned.VerifyClearSignedStream(aIn, keyStore, null, outputFileStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
            }

            PgpObjectFactory pgpFactory = new PgpObjectFactory(dataFileStream);

            Object obj = null;
            try
            {
                obj = pgpFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("Invalid signature format", e);
            }

            //the first object might be a PGP marker
            if (obj is PgpMarker)
            {
                obj = pgpFactory.NextPgpObject();
            }

            bool pass = false;

            if (obj is PgpCompressedData)
            {
                //the compressed data may also hold the one-pass signature and the signature

                try
                {
                    VerifySignature((PgpCompressedData)obj, true, out pass, keyStore, null, outputFileStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    return false;
                }

            }
            else if (obj is PgpOnePassSignatureList)
            {
                PgpOnePassSignatureList p1 = (PgpOnePassSignatureList)obj;
                try
                {
                    pass = true;
                    VerifySignature(p1, pgpFactory, keyStore, null, outputFileStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    return false;
                }

            }
            else if (obj is PgpSignatureList)
            {
                try
                {
                    pass = true;
                    VerifySignature((PgpSignatureList)obj, pgpFactory, keyStore, null, outputFileStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException)
                {
                    return false;
                }
            }
            else if (obj is PgpLiteralData)
            {
                PgpLiteralData ld = (PgpLiteralData)obj;
                                
                ExtractLiteralData(ld, outputFileStream);
            }
            else if (obj is PgpEncryptedDataList)
            {
                throw new FileIsEncryptedException("File is encrypted. Provide stream that contains valid PGP signature!");
            }
            else
            {
                // Unlike the public-key overload, an unknown first packet throws PGPException
                // here, not NonPGPDataException.
                throw new PGPException("Invalid signature format" + obj);
            }

            return pass;
        }

        /// <summary>
        /// Verify file
        /// </summary>
        /// <param name="dataFileName">Signed data file</param>
        /// <param name="publicKeyFileName">Public key file</param>
        /// <returns>True if the file is signed with the private key coresponding to the provided public key file.</returns>
        public bool VerifyFile(string dataFileName, string publicKeyFileName)
        {
            // With no output path, the extracted content goes to a discarded memory stream inside
            // VerifyStream.
            using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
            using (Stream dataFileStream = File.OpenRead(dataFileName))
                return VerifyStream(dataFileStream, publicKeyStream);
        }

        /// <summary>
        /// Verify file
        /// </summary>
        /// <param name="dataFileName">Signed data file</param>
        /// <param name="publicKeyFileName">Public key file</param>
        /// <param name="outputFileName">Plane file corresponding to the signed data</param>
        /// <returns>True if the file is signed with the private key coresponding to the provided public key file.</returns>
        public bool VerifyFile(string dataFileName, string publicKeyFileName, string outputFileName)
        {
            // On any failure the part-written output file is deleted and the exception is
            // rethrown, so no truncated plain file is left behind. A false result still keeps the
            // file.
            try
            {
                using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
                using (Stream dataFileStream = File.OpenRead(dataFileName))
                using (Stream outputStream = File.Create(outputFileName))
                    return VerifyStream(dataFileStream, publicKeyStream, outputStream);
            }
            catch (Exception)
            {
                File.Delete(outputFileName);
                throw;
            }
        }

        /// <summary>
        /// Verify file
        /// </summary>
        /// <param name="dataFileName">Signed data file</param>        
        /// <param name="outputFileName">Plane file corresponding to the signed data</param>
        /// <param name="keyStore">Decrypted key ring</param>        
        /// <returns>True if the file is signed with the private key coresponding to the provided public key file.</returns>
        public bool VerifyFile(string dataFileName, KeyStore keyStore, string outputFileName)
        {
            try
            {
                using (Stream dataFileStream = File.OpenRead(dataFileName))
                using (Stream outputStream = File.Create(outputFileName))
                    return VerifyStream(dataFileStream, keyStore, outputStream);
            }
            catch (Exception)
            {
                File.Delete(outputFileName);
                throw;
            }
        }

        /// <summary>
        /// A directory is first packed into an archive in the temp folder, named after the output
        /// file, and that archive is encrypted in its place.
        /// </summary>
        private void EncryptDirectoryOrFile(FileInfo inputFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            bool isArchive = false;
            FileInfo fileToEncrypt = inputFile;
            if ((inputFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                isArchive = true;
                string archivePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + Messages.LookupString(-1537416051));
                fileToEncrypt = new FileInfo(archivePath);
                // Finish must run before encryption so that the archive file is complete when it
                // is read back.
                ArchiveWriter archiveWriter = new ArchiveWriter(fileToEncrypt.Create());
                archiveWriter.AddEntry(new ArchiveEntry(inputFile));
                archiveWriter.Finish();
            }
            this.EncryptFileToOutput(fileToEncrypt, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isArchive);
        }

        private void EncryptFileForKeyFiles(FileInfo inputFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool isArchive)
        {
            PgpPublicKey[] publicKeys = this.ReadPublicKeys(publicKeyFiles);
            this.EncryptFileToOutput(inputFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isArchive);
        }

        private void EncryptFileToOutput(FileInfo inputFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool isArchive)
        {
            Stream outputStream = outputFile.Create();
            Stream rawOutputStream = null;
            if (asciiArmor)
            {
                rawOutputStream = outputStream;
                outputStream = new ArmoredOutputStream(rawOutputStream);
                this.ApplyArmorHeader(outputStream);
            }

            try
            {
                try
                {
                    CompressionAlgorithmTag compression = ParseCompressionAlgorithm(Compression.ToString());
                    SymmetricKeyAlgorithmTag cypher = ParseSymmetricAlgorithm(Cypher.ToString());
                    // With exactly one recipient, the key's own preferred compression and cipher
                    // override the configured Compression and Cypher. With several recipients the
                    // configured values are used.
                    if (publicKeys.Length == 1)
                    {
                        compression = ResolveKeyCompressionAlgorithm(publicKeys[0]);
                        cypher = ResolveSymmetricAlgorithm(publicKeys[0]);
                    }

                    // Archive output starts with a marker packet. This is what lets a reader tell
                    // it apart from single-file output. It is flushed so it lands before the
                    // encrypted packet.
                    if (isArchive)
                    {
                        BcpgOutputStream bcpgStream = new BcpgOutputStream(outputStream);
                        this.WriteMarkerPacket(bcpgStream);
                        bcpgStream.Flush();
                    }

                    // A key is added for each recipient, so any one of their private keys can
                    // decrypt. A fresh SecureRandom is used for each session key.
                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypher, withIntegrityCheck, new SecureRandom());
                    foreach (PgpPublicKey publicKey in publicKeys)
                    {
                        encryptedDataGenerator.AddMethod(publicKey);
                    }

                    // The 1 MB buffer makes the generators write partial-length packets, so the
                    // total input size need not be known up front.
                    using (Stream encryptedStream = encryptedDataGenerator.Open(outputStream, new byte[1024 * 1024]))
                    {
                        PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                        using (Stream inputStream = inputFile.OpenRead())
                        {
                            // Uncompressed output skips the compression layer. Otherwise the
                            // layers run literal, then compressed, then encrypted, then the file,
                            // and must be closed innermost first.
                            if (compression == CompressionAlgorithmTag.Uncompressed)
                            {
                                using (Stream literalStream = literalDataGenerator.Open(encryptedStream, GetContentTypeCode(), inputFile.Name, DateTime.UtcNow, new byte[1024 * 1024]))
                                {
                                    PgpUtilities2.CopyStream(inputStream, literalStream);
                                }
                            }
                            else
                            {
                                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compression);
                                using (Stream literalStream = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedStream), GetContentTypeCode(), inputFile.Name, DateTime.UtcNow, new byte[1024 * 1024]))
                                {
                                    PgpUtilities2.CopyStream(inputStream, literalStream);
                                }
                                // The compressor is closed after the literal stream and before the
                                // encrypted stream's using block ends. Changing this order would
                                // leave truncated packets.
                                compressedDataGenerator.Close();
                            }
                        }
                    }
                }
                catch (PgpException e)
                {
                    // BouncyCastle PgpException is wrapped in this library's own exception types.
                    throw PgpUtilities2.ConvertException(e);
                }
            }
            finally
            {
                // The armored wrapper is closed before the raw file stream so the armor trailer is
                // written to it. Both are closed even when encryption fails.
                PgpUtilities2.CloseStream(outputStream);
                PgpUtilities2.CloseStream(rawOutputStream);
            }
        }

        private PgpPublicKey[] ReadPublicKeys(FileInfo[] publicKeyFiles)
        {
            // Each key file supplies one encryption key, so the key array keeps the order of the
            // files.
            IList publicKeys = PgpUtilities2.CreateList();
            foreach (FileInfo publicKeyFile in publicKeyFiles)
            {
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                {
                    PgpPublicKey publicKey = ReadEncryptionKey(publicKeyStream);
                    publicKeys.Add(publicKey);
                }
            }
            return PgpUtilities2.ToTypedArray<PgpPublicKey>(publicKeys);
        }

        private void EncryptStreamForKeyFiles(Stream dataStream, string fileName, FileInfo[] publicKeyFiles, Stream outputStream, bool asciiArmor, bool withIntegrityCheck, bool isArchive)
        {
            PgpPublicKey[] publicKeys = this.ReadPublicKeys(publicKeyFiles);
            this.EncryptStreamForKeys(dataStream, fileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, isArchive);
        }

        /// <summary>
        /// String encryption always produces armored text. The integrity check stays off except for
        /// a single EC or ECDsa recipient, where it is turned on.
        /// </summary>
        private string EncryptStringForKeyRings(string text, PgpPublicKeyRing[] publicKeyRings)
        {
            MemoryStream outputStream = new MemoryStream();
            try
            {
                ArmoredOutputStream armoredStream = new ArmoredOutputStream(outputStream);
                try
                {
                    this.ApplyArmorHeader(armoredStream);
                    bool withIntegrityCheck = false;
                    CompressionAlgorithmTag compression = ParseCompressionAlgorithm(Compression.ToString());
                    SymmetricKeyAlgorithmTag cypher = ParseSymmetricAlgorithm(Cypher.ToString());
                    if (publicKeyRings.Length == 1)
                    {
                        compression = ResolveRingCompressionAlgorithm(publicKeyRings[0]);
                        cypher = ResolveRingSymmetricAlgorithm(publicKeyRings[0]);
                        // The algorithm of the ring's first (master) key decides the integrity
                        // check, even though the encryption key may be a subkey.
                        PublicKeyAlgorithmTag keyAlgorithm = publicKeyRings[0].GetPublicKey().Algorithm;
                        if (keyAlgorithm == PublicKeyAlgorithmTag.EC || keyAlgorithm == PublicKeyAlgorithmTag.ECDsa)
                        {
                            withIntegrityCheck = true;
                        }
                    }

                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypher, withIntegrityCheck, new SecureRandom());
                    foreach (PgpPublicKeyRing publicKeyRing in publicKeyRings)
                    {
                        PgpPublicKey publicKey = this.GetEncryptionKey(publicKeyRing);
                        encryptedDataGenerator.AddMethod(publicKey);
                    }

                    using (Stream encryptedStream = encryptedDataGenerator.Open(armoredStream, new byte[1024 * 1024]))
                    {
                        WriteTextLiteral(text, compression, encryptedStream);
                    }
                }
                finally
                {
                    // The armor stream is disposed before the buffer is read, because the armor
                    // trailer and checksum are only written on close.
                    armoredStream.Dispose();
                }
                // Armored output is ASCII, so decoding it as UTF-8 gives the text unchanged.
                return outputStream.ToStringFromUTF8ByteArray();
            }
            catch (PgpException e)
            {
                throw PgpUtilities2.ConvertException(e);
            }
            finally
            {
                PgpUtilities2.CloseStream(outputStream);
            }
        }

        private string EncryptStringForKeys(string text, PgpPublicKey[] publicKeys)
        {
            MemoryStream outputStream = new MemoryStream();
            try
            {
                ArmoredOutputStream armoredStream = new ArmoredOutputStream(outputStream);
                try
                {
                    this.ApplyArmorHeader(armoredStream);
                    bool withIntegrityCheck = false;
                    CompressionAlgorithmTag compression = ParseCompressionAlgorithm(Compression.ToString());
                    SymmetricKeyAlgorithmTag cypher = ParseSymmetricAlgorithm(Cypher.ToString());
                    if (publicKeys.Length == 1)
                    {
                        compression = ResolveKeyCompressionAlgorithm(publicKeys[0]);
                        cypher = ResolveSymmetricAlgorithm(publicKeys[0]);
                        PublicKeyAlgorithmTag keyAlgorithm = publicKeys[0].Algorithm;
                        // Same rule as the key-ring version: only a lone EC or ECDsa key turns the
                        // integrity check on.
                        if (keyAlgorithm == PublicKeyAlgorithmTag.EC || keyAlgorithm == PublicKeyAlgorithmTag.ECDsa)
                        {
                            withIntegrityCheck = true;
                        }
                    }

                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypher, withIntegrityCheck, new SecureRandom());
                    foreach (PgpPublicKey publicKey in publicKeys)
                    {
                        encryptedDataGenerator.AddMethod(publicKey);
                    }

                    using (Stream encryptedStream = encryptedDataGenerator.Open(armoredStream, new byte[1024 * 1024]))
                    {
                        WriteTextLiteral(text, compression, encryptedStream);
                    }
                }
                finally
                {
                    armoredStream.Dispose();
                }
                return outputStream.ToStringFromUTF8ByteArray();
            }
            catch (PgpException e)
            {
                throw PgpUtilities2.ConvertException(e);
            }
            finally
            {
                PgpUtilities2.CloseStream(outputStream);
            }
        }

        /// <summary>
        /// Writes the text as a UTF-8 literal packet in text mode. The literal is opened inside the
        /// compressor unless compression is Uncompressed.
        /// </summary>
        private static void WriteTextLiteral(string text, CompressionAlgorithmTag compression, Stream encryptedStream)
        {
            using (Stream textStream = new MemoryStream(Encoding.UTF8.GetBytes(text.ToCharArray())))
            {
                // The compressor is always created and closed, even when unused. In the
                // uncompressed case Close has nothing to finish.
                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compression);
                PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                if (compression == CompressionAlgorithmTag.Uncompressed)
                {
                    using (Stream literalStream = literalDataGenerator.Open(encryptedStream, PgpLiteralData.Text, Messages.LookupString(-1537410060), DateTime.UtcNow, new byte[1024 * 1024]))
                    {
                        PgpUtilities2.CopyStream(textStream, literalStream);
                    }
                }
                else
                {
                    using (Stream literalStream = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedStream), PgpLiteralData.Text, Messages.LookupString(-1537410060), DateTime.UtcNow, new byte[1024 * 1024]))
                    {
                        PgpUtilities2.CopyStream(textStream, literalStream);
                    }
                }
                // This must run after the literal stream closes and before the caller closes the
                // encrypted stream, or the compressed packet is left unfinished.
                compressedDataGenerator.Close();
            }
        }
    }
}
