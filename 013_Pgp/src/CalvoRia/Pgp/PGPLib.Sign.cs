/*
 * Produces OpenPGP signatures over files, streams and strings: embedded with the data, detached
 * from it, or combined with encryption. Most overloads only turn their inputs into streams and
 * forward them to a few core routines: SignStream, SignStreamV3, SignString, SignStringV3 and
 * DetachedSignStream. Inputs can be a path, a FileInfo, a key file, armored key text, or a
 * KeyStore lookup by user ID or key ID. Each core routine loads the secret key, decrypts it with
 * the password and builds a generator from the key's algorithm and this instance's hashAlgorithm
 * setting. The embedded routines then pick compression from the key. File-level wrappers delete
 * the partly written output and rethrow when signing fails, and SignFile and SignStream switch to
 * the V3 layout when the key's public key is version 3.
 */
using System;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Asn1.X509;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// PGP management class
    /// </summary>
    public partial class PGPLib
    {
        /// <summary>
        /// Signs and encrypts a file
        /// </summary>
        /// <param name="inputFileName">name of input file </param>
        /// <param name="encryptionKeysIds">recipients of the file</param>
        /// <param name="outputFileName">output file</param>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // The signing key and each recipient key are resolved from the key store as streams
            // before anything is written. encryptionKeys gets one entry per id, in the same order,
            // so an empty id array yields an empty recipient array. Because the lookups come
            // before outputFile.Create, a failed lookup leaves no output file behind.
            FileInfo outputFile = new FileInfo(outputFileName);

            Stream signingKey = this.LoadSecretKey(keyStore, signingKeyId);
            Stream[] encryptionKeys = new Stream[encryptionKeysIds.Length];
            for (int i = 0; i < encryptionKeysIds.Length; i++)
            {
                encryptionKeys[i] = this.LoadPublicKey(keyStore, encryptionKeysIds[i]);
            }

            // hadError lets the finally block tell failure from success. The output is deleted
            // only when the inner call threw, and by then the using block has already closed the
            // file handle, so the delete is not blocked by this method's own stream.
            bool hadError = false;
            try
            {
                // open files
                using (Stream outputFileStream = outputFile.Create())
                {
                    // encrypt the file
                    this.SignAndEncryptFile(inputFileName, inputFileName, signingKey, signingKeyPassword, encryptionKeys, outputFileStream, asciiArmor, withIntegrityCheck);
                }
            }
            catch (Exception e)
            {
                hadError = true;
                throw e;
            }
            finally
            {
                if (hadError)
                {
                    File.Delete(outputFile.FullName); // delete the file that had error 
                }
            }
        }



        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor)
        {
            // Follows the same flow as the key-ID overload below. Here inputStream holds the
            // signing secret key, not the data. inputFileName is passed as both of the inner
            // overload's first two arguments, and exactly one recipient key is used.
            FileInfo outputFile = new FileInfo(outputFileName);

            Stream inputStream = this.LoadSecretKey(keyStore, signingKeyUserId);
            Stream encryptionKey = this.LoadPublicKey(keyStore, encryptionKeyUserId);

            bool hadError = false;
            try
            {
                // open files
                using (Stream outputFileStream = outputFile.Create())
                {
                    // encrypt the file
                    this.SignAndEncryptFileV3(inputFileName, inputFileName, inputStream, signingKeyPassword, encryptionKey, outputFileStream, armor);
                }
            }
            catch (Exception e)
            {
                hadError = true;
                throw e;
            }
            finally
            {
                if (hadError)
                {
                    File.Delete(outputFile.FullName); // delete the file that had error 
                }
            }
        }

        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor)
        {
            // Key-ID variant of the preceding method. Both keys are looked up before the output
            // file is created, and the output is removed if the inner call throws.
            FileInfo outputFile = new FileInfo(outputFileName);

            Stream inputStream = this.LoadSecretKey(keyStore, signingKeyId);
            Stream encryptionKey = this.LoadPublicKey(keyStore, encryptionKeyId);

            bool hadError = false;
            try
            {
                // open files
                using (Stream outputFileStream = outputFile.Create())
                {
                    // encrypt the file
                    this.SignAndEncryptFileV3(inputFileName, inputFileName, inputStream, signingKeyPassword, encryptionKey, outputFileStream, armor);
                }
            }
            catch (Exception e)
            {
                hadError = true;
                throw e;
            }
            finally
            {
                if (hadError)
                {
                    File.Delete(outputFile.FullName); // delete the file that had error 
                }
            }
        }




        /// <summary>
        /// Creates a signature of a file
        /// </summary>
        /// <param name="fileName">The file to sign</param>
        /// <param name="privateKeyFileName">The private key to use to sign</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        public void SignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // On a failure after the target file was created, it is deleted and the exception
            // rethrown, so a half-written signature is never left behind.
            bool outputCreated = false;
            try
            {
                using (Stream inputFileStream = System.IO.File.OpenRead(fileName))
                {
                    using (Stream privateKeyFileStream = System.IO.File.OpenRead(privateKeyFileName))
                    {
                        using (Stream outputFileStream = System.IO.File.Create(signedFileName))
                        {
                            // The flag is set only after File.Create has succeeded. A missing data
                            // file or key file therefore throws before it is set, and the catch
                            // leaves any existing file at signedFileName alone.
                            outputCreated = true;
                            // Only the bare file name, without its directory, is stored as the
                            // name inside the literal data packet.
                            FileInfo fi = new FileInfo(fileName);
                            this.SignStream(inputFileStream, fi.Name, privateKeyFileStream, privateKeyPassword, outputFileStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                {
                    File.Delete(signedFileName);
                }
                throw e;
            }
        }

        #region SignFileV3 overloads

        /// <summary>
        /// Same stream setup as the path-based SignFile, but it always uses the V3 layout: the
        /// signature packet comes before the literal data and there is no one-pass packet. Any
        /// exception, including one from opening the input or key file, deletes signedFileName
        /// before rethrowing.
        /// </summary>
        public void SignFileV3(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream inputFileStream = System.IO.File.OpenRead(fileName))
                {
                    using (Stream privateKeyFileStream = System.IO.File.OpenRead(privateKeyFileName))
                    {
                        using (Stream outputFileStream = System.IO.File.Create(signedFileName))
                        {
                            FileInfo fi = new FileInfo(fileName);
                            this.SignStreamV3(inputFileStream, fi.Name, privateKeyFileStream, privateKeyPassword, outputFileStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        #endregion

        /// <summary>
        /// Null arguments are rejected before the try block, so they raise ArgumentNullException
        /// without creating or deleting any file.
        /// </summary>
        public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (signedFile == null)
            {
                throw new ArgumentNullException("signedFile");
            }
            try
            {
                // The signed file is created before the data file is opened. A missing data file
                // is therefore reported after the signed file exists, and the catch then deletes
                // it by its full path.
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream signedStream = signedFile.Create())
                    {
                        using (Stream dataStream = dataFile.OpenRead())
                        {
                            this.SignStream(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, signedStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFile.FullName);
                throw e;
            }
        }

        #region SignFileV3 overloads

        /// <summary>
        /// FileInfo variant of SignFileV3. Streams open in the same order as the FileInfo SignFile
        /// overload (key, signed output, data), and a failure deletes the signed file and rethrows.
        /// </summary>
        public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream signedStream = signedFile.Create())
                    {
                        using (Stream dataStream = dataFile.OpenRead())
                        {
                            this.SignStreamV3(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, signedStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFile.FullName);
                throw e;
            }
        }

        #endregion

        /// <summary>
        /// Signs the specified file with the provided private key.
        /// </summary>
        public void SignFile(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // LoadSecretKey reads privateKeyStream, so the key is re-serialized with GetEncoded
            // into a fresh MemoryStream for whichever routine signs next. That routine reads the
            // key again from the start of this new stream.
            PgpSecretKey secretKey = LoadSecretKey(privateKeyStream, privateKeyPassword);
            // A version 3 public key sends the call to SignFileV3, which opens fileName itself, so
            // in that case the data file is not opened here. The early return skips the default
            // path below.
            if (secretKey.PublicKey != null && secretKey.PublicKey.Version == 3)
            {
                Stream keyStream = new MemoryStream(secretKey.GetEncoded());
                try
                {
                    this.SignFileV3(fileName, keyStream, privateKeyPassword, outStream, asciiArmor);
                }
                finally
                {
                    keyStream.Dispose();
                }
                return;
            }

            // Otherwise the data file is opened here, and its bare name becomes the internal file
            // name passed to SignStream.
            using (Stream dataStream = System.IO.File.OpenRead(fileName))
            {
                Stream keyStream = new MemoryStream(secretKey.GetEncoded());
                try
                {
                    this.SignStream(dataStream, new FileInfo(fileName).Name, keyStream, privateKeyPassword, outStream, asciiArmor);
                }
                finally
                {
                    keyStream.Dispose();
                }
            }
        }



        /// <summary>
        /// Writes a one-pass signed message: a one-pass signature packet, a literal data packet,
        /// then the signature packet, optionally compressed and armored. Because the one-pass
        /// header comes before the data, the input is streamed in chunks and never held whole in
        /// memory, so inputs larger than available memory are fine here.
        /// </summary>
        public void SignStream(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // A null or empty internal name is replaced by a default string from StringResolver,
            // which becomes the literal packet's file name.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = StringResolver.LookupString(-1537416022);
            }

            PgpSecretKey secretKey = LoadSecretKey(privateKeyStream, privateKeyPassword);
            // This check must run before the armor wrap below, because SignStreamV3 applies its
            // own armor. Wrapping outStream first and then delegating would armor the output
            // twice.
            if (secretKey.PublicKey != null && secretKey.PublicKey.Version == 3)
            {
                this.SignStreamV3(dataStream, internalFileName, new MemoryStream(secretKey.GetEncoded()), privateKeyPassword, outStream, asciiArmor);
                return;
            }

            if (asciiArmor)
            {
                // outStream is replaced by its armored wrapper, so every later write, including
                // the compressed layer, passes through the armor encoding.
                outStream = new ArmoredOutputStream(outStream);
                this.ApplyArmorHeader(outStream);
            }
                       

            PgpPrivateKey signingKey = PgpUtilities2.DecryptKey(secretKey, privateKeyPassword);



            // The signature is defined by the decrypted private key, the key's public-key
            // algorithm, and this instance's hashAlgorithm, which is parsed from its string form.
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(this.hashAlgorithm.ToString()));

            // BinaryDocument signs the bytes exactly as they are read, with no line-ending
            // normalization.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);
            PgpSignatureSubpacketGenerator subPacketGenerator;


            // Each pass replaces the hashed subpackets set by the previous one, so only the signer
            // user ID of the last user ID enumerated ends up in the signature. A key with no user
            // IDs gets no hashed subpackets from this loop.
            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                subPacketGenerator = new PgpSignatureSubpacketGenerator();
                subPacketGenerator.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
            }

            // Compression follows what ResolveKeyCompressionAlgorithm picks for the key.
            // Uncompressed writes the packets straight to outStream; any other value wraps them in
            // a compressed data packet opened over outStream.
            CompressionAlgorithmTag compressAlgorithm = ResolveKeyCompressionAlgorithm(secretKey.PublicKey);


            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressAlgorithm);
            BcpgOutputStream bOut = null;
            if (compressAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                bOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }
            try
            {
                // The one-pass packet goes first so a reader can hash the literal data while
                // reading it and check the trailing signature at the end. The false argument marks
                // it as not nested inside another one-pass signature.
                PgpOnePassSignature onePassSignature = signatureGenerator.GenerateOnePassVersion(false);
                onePassSignature.Encode(bOut);

                PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
                DateTime date = System.DateTime.UtcNow;

                // buf is the 1 MiB read buffer (1048576 bytes). The separate 1 MiB array passed to
                // lData.Open is the literal packet's own buffer, which lets the packet be written
                // in partial-length chunks without knowing the total data length in advance.
                byte[] buf = new byte[1048576];

                using (Stream pOut = lData.Open(bOut, GetContentTypeCode(), internalFileName, date, new byte[1048576]))
                {
                    int bytesRead = 0;
                    // Each chunk is written to the literal packet and fed to the signature hash
                    // with the same offset and count, so the signed bytes equal the stored bytes.
                    // For example, a 2.5 MiB input gives reads of 1048576, 1048576 and 524288
                    // bytes, and then a read of 0 ends the loop.
                    while ((bytesRead = dataStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        pOut.Write(buf, 0, bytesRead);
                        signatureGenerator.Update(buf, 0, bytesRead);
                    }
                }

                // The signature packet is appended after the literal packet's using block has
                // closed it. The compressed layer is closed only afterwards, so it contains all
                // three packets in order.
                signatureGenerator.Generate().Encode(bOut);
                compressedDataGenerator.Close();
            }
            finally
            {
                bOut.Dispose();
            }
            // The armored wrapper is finished last, after the compressed layer. An
            // ArmoredOutputStream writes its closing lines only when it is closed.
            if (asciiArmor)
            {
                PgpUtilities2.CloseStream(outStream);
            }
        }

        /// <summary>
        /// Key-store overload: the secret key is looked up by user ID and handed on as a stream, so
        /// the V3 check and the armor handling happen inside the core SignStream.
        /// </summary>
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyUserId);

            this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }


        /// <summary>
        /// Key-store overload by key ID, with the same delegation as the user-ID variant.
        /// </summary>
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyId);

            this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        #region SignStreamV3 overloads

        /// <summary>
        /// Writes the signature packet before the literal data packet, with no one-pass packet.
        /// Because the signature must be complete before any data is emitted, the whole input is
        /// first copied into memory and hashed in the same pass.
        /// </summary>
        public void SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = StringResolver.LookupString(-1537416022);
            }

            // Unlike SignStream, armor is applied here before the key is loaded. A key or password
            // failure therefore happens after outStream has already been wrapped.
            if (asciiArmor)
            {
                outStream = new ArmoredOutputStream(outStream);
                this.ApplyArmorHeader(outStream);
            }

            PgpSecretKey secretKey = LoadSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey signingKey = PgpUtilities2.DecryptKey(secretKey, privateKeyPassword);

            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(this.hashAlgorithm.ToString()));
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);
            PgpSignatureSubpacketGenerator subPacketGenerator;


            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                subPacketGenerator = new PgpSignatureSubpacketGenerator();
                subPacketGenerator.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
            }
            CompressionAlgorithmTag compressAlgorithm = ResolveKeyCompressionAlgorithm(secretKey.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressAlgorithm);
            BcpgOutputStream bOut = null;
            // Same compression choice as SignStream: Uncompressed writes directly, and any other
            // algorithm routes packets through the compressed data generator.
            if (compressAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                bOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }
            using (MemoryStream tempStream = new MemoryStream())
            {
                int nextByte;
                // ReadByte returns -1 at end of input, so the loop stops at the first negative
                // value. Each byte is kept in tempStream and hashed in the same order, and an
                // empty input yields a signature over zero bytes.
                while ((nextByte = dataStream.ReadByte()) >= 0)
                {
                    tempStream.WriteByte((byte)nextByte);
                    signatureGenerator.Update((byte)nextByte);
                }
                // Encoding the signature at this point places it ahead of the literal packet in
                // the output, which is what defines this layout.
                signatureGenerator.Generate().Encode(bOut);

                PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                using (Stream pOut = lData.Open(bOut, GetContentTypeCode(), internalFileName, System.DateTime.UtcNow, new byte[1048576]))
                {
                    // tempStream holds every input byte, so memory use grows with the input size.
                    // Its contents are copied into the literal packet, which closes when the using
                    // block ends.
                    PgpUtilities2.CopyDataToStream(pOut, tempStream);
                }
                // Streams close from the inside out: the literal packet first (end of its using
                // block), then the compressed layer, then the armor.
                compressedDataGenerator.Close();
                if (asciiArmor)
                {
                    PgpUtilities2.CloseStream(outStream);
                }
            }

        }

        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyUserId);

            this.SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }


        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyId);

            this.SignStreamV3( dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        #endregion

        #region SignFileV3 overloads

        /// <summary>
        /// Opens the data file and signs it with SignStreamV3, storing the bare file name. Only the
        /// data stream is disposed here; privateKeyStream and outStream stay with the caller.
        /// </summary>
        public void SignFileV3(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            using (Stream dataStream = File.OpenRead(fileName))
            {
                this.SignStreamV3(dataStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }

        #endregion

        #region SignString overloads

        /// <summary>
        /// Builds an armored one-pass signed message in memory and returns it as text, with armor
        /// always applied. The string is encoded as UTF-8 and stored in a Text literal packet under
        /// a fixed name from StringResolver, while the signature itself is over the raw bytes
        /// (BinaryDocument).
        /// </summary>
        public string SignString(String stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            PgpSecretKey secretKey = LoadSecretKey(privateKeyStream, privateKeyPassword);

            PgpPrivateKey signingKey = PgpUtilities2.DecryptKey(secretKey, privateKeyPassword);

            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(this.hashAlgorithm.ToString()));
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);
            PgpSignatureSubpacketGenerator subPacketGenerator;


            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                subPacketGenerator = new PgpSignatureSubpacketGenerator();
                subPacketGenerator.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
            }


            CompressionAlgorithmTag compressAlgorithm = ResolveKeyCompressionAlgorithm(secretKey.PublicKey);

            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressAlgorithm);

            using (MemoryStream memoryOut = new MemoryStream())
            {
                using (ArmoredOutputStream armoredOut = new ArmoredOutputStream(memoryOut))
                {
                    this.ApplyArmorHeader(armoredOut);

                    BcpgOutputStream bcpgOut = null;

                    // The compression choice matches SignStream, except that the base stream is
                    // the in-memory armored stream.
                    if (compressAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        bcpgOut = new BcpgOutputStream(armoredOut);
                    }
                    else
                    {
                        bcpgOut = new BcpgOutputStream(compressedDataGenerator.Open(armoredOut));
                    }

                    PgpOnePassSignature onePassSignature = signatureGenerator.GenerateOnePassVersion(false);
                    onePassSignature.Encode(bcpgOut);

                    PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                    byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(stringToSign);
                    // This Open overload takes the exact byte length up front. For example,
                    // "héllo" is 6 UTF-8 bytes because é takes two. The timestamp here comes from
                    // DateTime.Now (local time), while the stream routines use UtcNow.
                    using (Stream sigOut = lData.Open(bcpgOut, PgpLiteralData.Text, StringResolver.LookupString(-1537410060), (long)stringBytes.Length, System.DateTime.Now))
                    {
                        using (Stream stringIn = new MemoryStream(stringBytes))
                        {
                            byte[] buf = new byte[1048576];
                            int bytesRead = 0;
                            while ((bytesRead = stringIn.Read(buf, 0, buf.Length)) > 0)
                            {
                                sigOut.Write(buf, 0, bytesRead);
                                signatureGenerator.Update(buf, 0, bytesRead);
                            }
                        }
                    }

                    // The signature follows the literal packet. The literal and compressed
                    // generators are then closed, innermost first, before the armor's using block
                    // ends.
                    signatureGenerator.Generate().Encode(bcpgOut);
                    lData.Close();
                    compressedDataGenerator.Close();
                }

                // This runs after the armored stream's using block has closed it, so the armor is
                // complete before memoryOut is turned into a string.
                return PgpUtilities2.StreamToString(memoryOut);
            }

        }

        /// <summary>
        /// In-memory, always-armored counterpart of SignStreamV3: the signature packet comes before
        /// a Text literal packet holding the UTF-8 string. Unlike SignString, the output always
        /// goes through the compressed data generator, whatever algorithm the key resolves to.
        /// </summary>
        public string SignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            using (MemoryStream memoryOut = new MemoryStream())
            {
                using (MemoryStream stringIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign)))
                {
                    using (ArmoredOutputStream armoredOut = new ArmoredOutputStream(memoryOut))
                    {
                        this.ApplyArmorHeader(armoredOut);
                        PgpSecretKey secretKey = LoadSecretKey(privateKeyStream, privateKeyPassword);
                        PgpPrivateKey signingKey = PgpUtilities2.DecryptKey(secretKey, privateKeyPassword);
                        PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(this.hashAlgorithm.ToString()));
                        signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);
                        PgpSignatureSubpacketGenerator subPacketGenerator;


                        foreach (string userId in secretKey.PublicKey.GetUserIds())
                        {
                            subPacketGenerator = new PgpSignatureSubpacketGenerator();
                            subPacketGenerator.SetSignerUserId(false, userId);
                            signatureGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
                        }

                        CompressionAlgorithmTag compressAlgorithm = ResolveKeyCompressionAlgorithm(secretKey.PublicKey);
                        PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressAlgorithm);
                        BcpgOutputStream bcpgOut = new BcpgOutputStream(compressedDataGenerator.Open(armoredOut));

                        using (MemoryStream tempStream = new MemoryStream())
                        {
                            byte[] buf = new byte[1048576];
                            int bytesRead = 0;
                            // The string is already in memory, but its bytes are still copied into
                            // tempStream so the literal packet can be written after the signature
                            // has been generated.
                            while ((bytesRead = stringIn.Read(buf, 0, buf.Length)) > 0)
                            {
                                tempStream.Write(buf, 0, bytesRead);
                                signatureGenerator.Update(buf, 0, bytesRead);
                            }

                            signatureGenerator.Generate().Encode(bcpgOut);
                            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
                            // tempStream.Position equals the number of bytes written, since only
                            // writes have moved it. For "abc" it is 3, which becomes the declared
                            // literal length.
                            Stream sigOut = lData.Open(bcpgOut, PgpLiteralData.Text, StringResolver.LookupString(-1537410060), tempStream.Position, DateTime.UtcNow);
                            PgpUtilities2.CopyDataToStream(sigOut, tempStream);

                            lData.Close();
                            compressedDataGenerator.Close();
                        }
                    }
                }

                // This runs after both inner using blocks have closed, so the armor trailer is
                // already in memoryOut when it is converted to text.
                return PgpUtilities2.StreamToString(memoryOut);
            }

        }
        #endregion

        /// <summary>
        /// privateKey is either a path to an existing file or the key text itself. File.Exists
        /// decides which, so any string that names an existing file is read from disk.
        /// </summary>
        public string SignStringV3(String stringToSign, String privateKey, string privateKeyPassword)
        {
            using (Stream privateKeyStream = File.Exists(privateKey) ? System.IO.File.OpenRead(privateKey) : new MemoryStream(PgpUtilities2.StringToBytes(privateKey)))
            {
                return this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        /// Applies the same path-or-text rule. A path goes through the FileInfo overload, which
        /// opens and disposes the key file itself; key text becomes bytes through
        /// PgpUtilities2.StringToBytes.
        /// </summary>
        public string SignString(string message, string privateKey, string privateKeyPassword)
        {
            if (File.Exists(privateKey))
            {
                return this.SignString(message, new FileInfo(privateKey), privateKeyPassword);
            }
            else
            {
                using (Stream privateKeyStream = new MemoryStream(PgpUtilities2.StringToBytes(privateKey)))
                {
                    return this.SignString(message, privateKeyStream, privateKeyPassword);
                }
            }

        }

        /// <summary>
        /// Opens the key file, signs through the stream overload, and closes the key file when the
        /// signature text has been produced.
        /// </summary>
        public string SignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword)
        {
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
            }
        }

        /// <summary>
        /// Looks up the secret key by user ID and signs through the stream-based SignString, so the
        /// output layout is identical to the other SignString overloads.
        /// </summary>
        public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyUserId);
            return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Key-ID variant of the previous lookup.
        /// </summary>
        public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyId);
            return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        #region SignStringV3 overloads

        /// <summary>
        /// V3 string signing with the key found by key ID.
        /// </summary>
        public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyId);
            return this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }


        /// <summary>
        /// V3 string signing with the key found by user ID.
        /// </summary>
        public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, privateKeyUserId);
            return this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }
        #endregion

        #region SignFile overloads

        /// <summary>
        /// The output file is created before the key is looked up, so any failure, including an
        /// unknown user ID, deletes signedFileName before rethrowing. The stream-based SignFile
        /// then picks the V3 layout by itself if the key is version 3.
        /// </summary>
        public void SignFile(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = this.LoadSecretKey(keyStore, userId))
                    {
                        this.SignFile(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// Key-ID variant with the same create-first, delete-on-failure order.
        /// </summary>
        public void SignFile(string fileName, KeyStore keyStore, long keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = this.LoadSecretKey(keyStore, keyId))
                    {
                        this.SignFile(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        #endregion

        #region SignFileV3 overloads

        /// <summary>
        /// Same structure as the SignFile key-store overloads, but it always uses the V3 layout,
        /// whatever the key's version.
        /// </summary>
        public void SignFileV3(string fileName, KeyStore keyStore, long keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = this.LoadSecretKey(keyStore, keyId))
                    {
                        this.SignFileV3(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// User-ID variant of the preceding V3 key-store overload.
        /// </summary>
        public void SignFileV3(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = this.LoadSecretKey(keyStore, userId))
                    {
                        this.SignFileV3(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        #endregion

        /// <summary>
        /// Writes only a signature over the data file, without a copy of the data. The
        /// outputCreated guard, set only after File.Create succeeds, stops a failure while opening
        /// the inputs from deleting a file at that path.
        /// </summary>
        public void DetachedSignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            bool outputCreated = false;
            try
            {
                using (Stream dataStream = System.IO.File.OpenRead(fileName))
                {
                    using (Stream privateKeyStream = System.IO.File.OpenRead(privateKeyFileName))
                    {
                        using (Stream outputFileStream = System.IO.File.Create(detachedSignatureFileName))
                        {
                            outputCreated = true;
                            this.DetachedSignStream(dataStream, privateKeyStream, privateKeyPassword, outputFileStream, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                {
                    File.Delete(detachedSignatureFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// The key-store variants open the data file, look up the key and create the output, in
        /// that order. Any failure deletes the output path and rethrows.
        /// </summary>
        public void DetachedSignFile(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            try
            {
                using (Stream fileStream = System.IO.File.OpenRead(fileName))
                {
                    using (Stream privateKeyStream = this.LoadSecretKey(keyStore, userId))
                    {
                        using (Stream detachedSignatureOutput = System.IO.File.Create(detachedSignatureFileName))
                        {
                            this.DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, detachedSignatureOutput, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        public void DetachedSignFile(string fileName, KeyStore keyStore, long keyId, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            try
            {
                using (Stream fileStream = System.IO.File.OpenRead(fileName))
                {
                    using (Stream privateKeyStream = this.LoadSecretKey(keyStore, keyId))
                    {
                        using (Stream detachedSignatureOutput = System.IO.File.Create(detachedSignatureFileName))
                        {
                            this.DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, detachedSignatureOutput, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        /// <summary>
        /// Looks up the key by user ID and forwards it to the stream-based DetachedSignStream.
        /// </summary>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, string userId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, userId);
            this.DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor); 
        }

        /// <summary>
        /// Key-ID variant of the preceding forwarder.
        /// </summary>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.LoadSecretKey(keyStore, keyId);
            this.DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor); 
        }


        /// <summary>
        /// Creates a detached version 3 signature of the data.
        /// </summary>
        public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // No literal or compressed packet is written here. The data is hashed in 1 MiB chunks
            // and only the signature packet goes to outStream, so a verifier needs the original
            // data next to it, byte for byte.
            if (asciiArmor)
            {
                outStream = new ArmoredOutputStream(outStream);
                this.ApplyArmorHeader(outStream);
            }

            PgpSecretKey secretKey = LoadSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey signingKey = PgpUtilities2.DecryptKey(secretKey, privateKeyPassword);
           
            // A V3 signature generator is used whatever the key's version. It carries no
            // subpackets, so no signer user ID appears in this signature.
            PgpV3SignatureGenerator signatureGenerator = new PgpV3SignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(this.hashAlgorithm.ToString()));
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);


            byte[] buf = new byte[1048576];
            int bytesRead = 0;
            while ((bytesRead = dataStream.Read(buf, 0, buf.Length)) > 0)
            {
                signatureGenerator.Update(buf, 0, bytesRead);
            }


            // Flush pushes the encoded packet to the underlying stream. When armored, CloseStream
            // then finishes the armor, which completes the output.
            signatureGenerator.Generate().Encode(outStream);
            outStream.Flush();
            if (asciiArmor)
            {
                PgpUtilities2.CloseStream(outStream);
            }
         
        }        
    }
}
