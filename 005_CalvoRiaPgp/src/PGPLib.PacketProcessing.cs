using System;
using System.IO;
using Exceptions = CalvoRia.Pgp.Exceptions;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.Zlib;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Wrapper around cryptography libraries, which gives ability 
    /// to encrypt / decrypt and sign / verify messages and files.
    /// </summary> 
    public partial class PGPLib
    {
        // Main Methods
        #region MainMethods

        /// <summary>
        /// Based on the given keys, this method makes one-pass signature, which means
        /// all at once encryption and signing of the given data and writes them in the outputStream.
        /// </summary>
        /// <param name="inputStream">Input stream.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="secretKey">Private key.</param>
        /// <param name="privateKeyPassword">Private Key password.</param>
        /// <param name="password">Password for additional password based encryption.</param>
        /// <param name="recipientsPublicKey">Public keys.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="filetime">Utilized timestamp for the file.</param>
        /// <param name="armor">Flag which indicates does the output stream should
        /// use armored or binary encoding.</param>
        /// <param name="withIntegrityCheck">Flag which indicates does the protected data packet
        /// should contain an integrity check.</param>
        /// <param name="addMarkerPacket">Flag which indicates does a marker packet should
        /// precede the encrypted data.</param>
        /// <exception cref="PGPException">In the occurrence of any kind of cryptographic problem.</exception>
        private void EncryptAndSign(Stream inputStream, string fileName,
            Stream secretKey, string privateKeyPassword, string password,
            PgpPublicKey[] recipientsPublicKey, Stream outputStream, DateTime filetime, bool armor,
            bool withIntegrityCheck, bool addMarkerPacket)
        {
            RewindIfEmpty(inputStream);

            if (forceDefaultHash)
            {
                EncryptAndSignStream(inputStream, fileName, secretKey, privateKeyPassword, recipientsPublicKey, outputStream, filetime, armor);
                return;
            }

            fileName = Path.GetFileName(fileName);

            PgpSignatureGenerator signatureGenerator = null;
            Stream cOut;
            PgpEncryptedDataGenerator encGen;
            CompressionAlgorithmTag compressAlg;
            Stream asOut = null;
            byte[] buffer;
            PgpSecretKey pgpSec;
            SymmetricKeyAlgorithmTag encryptAlg;
            Stream armoredOutStream = Stream.Null;

            pgpSec = GetSigningSecretKey(secretKey, privateKeyPassword);

            // Creates the output steam.
            if (armor)
            {
                this.RaiseLogEvent(StringTable.Get(-543264946));

                armoredOutStream = outputStream;
                outputStream = new ArmoredOutputStream(armoredOutStream);

                this.ConfigureArmoredOutput(outputStream);
            }

            if (addMarkerPacket)
            {
                BcpgOutputStream markerOut = new BcpgOutputStream(outputStream);
                this.WriteMarkerPacket(markerOut);
                markerOut.Flush();
            }

            // Basic using of algorithms.
            compressAlg = PgpHelper.ToCompressionAlgorithmTag(Compression.ToString());
            encryptAlg = PgpHelper.ToSymmetricAlgorithmTag(Cypher.ToString());

            // Preferred algorithms of a single recipient take precedence.
            if (recipientsPublicKey.Length == 1)
            {
                compressAlg = GetPreferredCompressionAlgorithm(recipientsPublicKey[0]);
                encryptAlg = this.GetPreferredSymmetricAlgorithm(recipientsPublicKey[0]);

                // Integrity protection is forced for elliptic curve keys.
                if (recipientsPublicKey[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDH)
                    || recipientsPublicKey[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                {
                    withIntegrityCheck = true;
                }
            }

            this.RaiseLogEventFormatted(StringTable.Get(-543272502), encryptAlg.ToString());

            encGen = new PgpEncryptedDataGenerator(encryptAlg, withIntegrityCheck, new SecureRandom());

            // Add password encrypted data packet in the encrypted data packet list
            if (password != null && !string.Empty.Equals(password))
            {
                this.RaiseLogEvent(StringTable.Get(-543266117));

                encGen.AddMethod(password.ToCharArray());
            }

            // Add public key encrypted data packet in the encrypted data packet list
            foreach (PgpPublicKey rKey in recipientsPublicKey)
            {
                this.RaiseLogEventFormatted(StringTable.Get(-543266173), KeyPairInformation.KeyIdToHex(rKey.KeyId));

                encGen.AddMethod(rKey);
            }

            foreach (KeyPairInformation encryptionParty in this.extraKeyPairs)
            {
                PgpPublicKey pbk = GetEncryptionKeyFromRing(encryptionParty.PublicRing);
                encGen.AddMethod(pbk);
                this.RaiseLogEventFormatted(StringTable.Get(-543272330),
                    KeyPairInformation.KeyIdToHex(pbk.KeyId));
            }

            // Wrap the data stream in a sequence of nested packets 
            // ended with an EncryptedData stream end marker.
            // cOut = Encrypted data stream of nested packets
            cOut = encGen.Open(outputStream, new byte[65536]);

            try
            {
                PgpPrivateKey pgpPrivKey = PgpHelper.ExtractPrivateKey(pgpSec, privateKeyPassword);

                signatureGenerator = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, PgpHelper.ToHashAlgorithmTag(Hash.ToString()));
                signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                foreach (string userId in pgpSec.PublicKey.GetUserIds())
                {
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                    spGen.SetSignerUserId(false, userId);

                    this.RaiseLogEventFormatted(StringTable.Get(-543266069), userId);

                    // Add the initial subpacket
                    signatureGenerator.SetHashedSubpackets(spGen.Generate());

                    break;
                }

                // Meta information ( literaldata )
                PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(compressAlg);

                PgpLiteralDataGenerator literalData = new PgpLiteralDataGenerator();

                Stream literalOut = null;

                if (compressAlg == CompressionAlgorithmTag.Uncompressed)
                {
                    this.RaiseLogEvent(StringTable.Get(-543266108));

                    signatureGenerator.GenerateOnePassVersion(false).Encode(cOut);
                    literalOut = literalData.Open(cOut,
                        this.GetContentTypeCode(), fileName, filetime, new byte[65536]);
                }
                else
                {
                    this.RaiseLogEventFormatted(StringTable.Get(-543266242), compressAlg.ToString());
                    asOut = comData.Open(cOut);

                    signatureGenerator.GenerateOnePassVersion(false).Encode(asOut);

                    // Opens a literal data packet and returns the raw data output stream for writing.
                    literalOut = literalData.Open(asOut, this.GetContentTypeCode(),
                        fileName, filetime, new byte[65536]);
                }

                this.RaiseLogEventFormatted(StringTable.Get(-543266283), fileName);

                // Read 
                int readed;
                using (Stream langingLiteralOut = literalOut)
                {
                    buffer = new byte[65536];
                    while ((readed = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        literalOut.Write(buffer, 0, readed);
                        signatureGenerator.Update(buffer, 0, readed);
                    }
                }

                // Close the Literaldata generator.
                literalData.Close();

                // Generate signature.
                if (asOut == null)
                {
                    signatureGenerator.Generate().Encode(cOut);
                }
                else
                {
                    signatureGenerator.Generate().Encode(asOut);
                    asOut.Flush();
                }

                comData.Close();
            }
            finally
            {
                if (cOut != null)
                    cOut.Dispose();
            }
            encGen.Close();

            if (armor)
            {
                PgpHelper.DisposeEncoding(outputStream);
            }
        }

        /// <summary>
        /// Sign and encrypt input document using the given private key and public key stream.
        /// </summary>
        /// <param name="inputStream">Input stream.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="secretKey">Private key.</param>
        /// <param name="privateKeyPassword">Private key password.</param>
        /// <param name="password">Password for additional password based encryption.</param>
        /// <param name="publicKey">Public key stream.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="filetime">Utilized timestamp for the file.</param>
        /// <param name="armor">Flag which indicates does the output stream should
        /// use armored or binary encoding.</param>
        private void EncryptForKeyStream(Stream inputStream, string fileName,
            Stream secretKey, string privateKeyPassword, string password,
            Stream publicKey, Stream outputStream, DateTime filetime, bool armor)
        {
            EncryptForKeyStreams(inputStream, fileName, secretKey, privateKeyPassword, password,
                new Stream[] { publicKey }, outputStream, filetime, armor);
        }

        /// <summary>
        /// Sign and encrypt input document using the given private key and public key streams.
        /// </summary>
        /// <param name="inputStream">Input stream.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="secretKey">Private key.</param>
        /// <param name="privateKeyPassword">Private key password.</param>
        /// <param name="password">Password for additional password based encryption.</param>
        /// <param name="publicKeys">Public key streams.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="filetime">Utilized timestamp for the file.</param>
        /// <param name="armor">Flag which indicates does the output stream should
        /// use armored or binary encoding.</param>
        private void EncryptForKeyStreams(Stream inputStream, string fileName,
            Stream secretKey, string privateKeyPassword, string password,
            Stream[] publicKeys, Stream outputStream, DateTime filetime, bool armor)
        {
            PgpPublicKey[] keys = new PgpPublicKey[publicKeys.Length];

            for (int i = 0; i < publicKeys.Length; i++)
            {
                keys[i] = ReadEncryptionPublicKey(publicKeys[i]);
            }

            EncryptWithPublicKeys(inputStream, fileName, secretKey, privateKeyPassword, password,
                keys, outputStream, filetime, armor);
        }

        /// <summary>
        /// Sign and encrypt input document using the given keys. The signature
        /// is written before the literal data.
        /// </summary>
        /// <param name="inputStream">Input stream.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="secretKey">Private key.</param>
        /// <param name="privateKeyPassword">Private Key password.</param>
        /// <param name="password">Password for additional password based encryption.</param>
        /// <param name="recipientsPublicKey">Public keys.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="filetime">Utilized timestamp for the file.</param>
        /// <param name="armor">Flag which indicates does the output stream should
        /// use armored or binary encoding.</param>
        private void EncryptWithPublicKeys(Stream inputStream, string fileName,
            Stream secretKey, string privateKeyPassword, string password,
            PgpPublicKey[] recipientsPublicKey, Stream outputStream, DateTime filetime, bool armor)
        {
            RewindIfEmpty(inputStream);

            fileName = Path.GetFileName(fileName);

            // Declarations
            PgpEncryptedDataGenerator encGen = null;
            PgpSignatureGenerator signatureGenerator;
            Stream cOut = null;
            PgpCompressedDataGenerator comData = null;
            Stream asOut = null;
            byte[] buffer;
            Stream armoredOutStream = null;
            signatureGenerator = null;

            if (armor)
            {
                this.RaiseLogEvent(StringTable.Get(-543264946));

                armoredOutStream = outputStream;
                outputStream = new ArmoredOutputStream(armoredOutStream);

                this.ConfigureArmoredOutput(outputStream);
            }

            try
            {
                CompressionAlgorithmTag compressAlg = PgpHelper.ToCompressionAlgorithmTag(Compression.ToString());
                SymmetricKeyAlgorithmTag encryptAlg = PgpHelper.ToSymmetricAlgorithmTag(Cypher.ToString());

                // Preferred algorithms of a single recipient take precedence.
                if (recipientsPublicKey.Length == 1)
                {
                    compressAlg = GetPreferredCompressionAlgorithm(recipientsPublicKey[0]);
                    encryptAlg = this.GetPreferredSymmetricAlgorithm(recipientsPublicKey[0]);
                }

                encGen =
                new PgpEncryptedDataGenerator(encryptAlg, false, new SecureRandom());

                if (password != null && !string.Empty.Equals(password))
                {
                    this.RaiseLogEvent(StringTable.Get(-543266219));

                    encGen.AddMethod(password.ToCharArray());
                }

                foreach (PgpPublicKey key in recipientsPublicKey)
                {
                    this.RaiseLogEventFormatted(StringTable.Get(-543266173), KeyPairInformation.KeyIdToHex(key.KeyId));

                    encGen.AddMethod(key);
                }
                foreach (KeyPairInformation encryptionParty in this.extraKeyPairs)
                {
                    PgpPublicKey pbk = GetEncryptionKeyFromRing(encryptionParty.PublicRing);
                    encGen.AddMethod(pbk);
                    this.RaiseLogEventFormatted(StringTable.Get(-543272330),
                        KeyPairInformation.KeyIdToHex(pbk.KeyId));
                }

                cOut = encGen.Open(outputStream, new byte[65536]);

                try
                {
                    comData = new PgpCompressedDataGenerator(compressAlg);

                    PgpSecretKey pgpSec = GetSigningSecretKey(secretKey, privateKeyPassword);
                    PgpPrivateKey pgpPrivKey = PgpHelper.ExtractPrivateKey(pgpSec, privateKeyPassword);

                    this.RaiseLogEventFormatted(StringTable.Get(-543265112), this.hashAlgorithm.ToString());

                    signatureGenerator = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm,
                        PgpHelper.ToHashAlgorithmTag(Hash.ToString()));
                    signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                    foreach (string userId in pgpSec.PublicKey.GetUserIds())
                    {
                        PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                        spGen.SetSignerUserId(false, userId);

                        // Add the initial subpacket.
                        signatureGenerator.SetHashedSubpackets(spGen.Generate());

                        this.RaiseLogEventFormatted(StringTable.Get(-543265040), userId);

                        break;
                    }

                    Stream ldOutStream = null;
                    using (MemoryStream originalData = new MemoryStream(2097152))
                    {
                        buffer = new byte[65536];
                        int length = -1;

                        // Read original data.
                        while ((length = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            originalData.Write(buffer, 0, length);
                            signatureGenerator.Update(buffer, 0, length);
                        }

                        // Meta information ( literaldata )
                        PgpLiteralDataGenerator literalData = new PgpLiteralDataGenerator();

                        if (compressAlg == CompressionAlgorithmTag.Uncompressed)
                        {
                            // Generate signature and write it on the output.
                            signatureGenerator.Generate().Encode(cOut);

                            ldOutStream = literalData.Open(cOut,
                                this.GetContentTypeCode(), fileName, filetime, new byte[65536]);

                            this.RaiseLogEvent(StringTable.Get(-543272514));
                        }
                        else
                        {
                            asOut = comData.Open(cOut);

                            // Generate signature and write it on the output.
                            signatureGenerator.Generate().Encode(asOut);

                            ldOutStream = literalData.Open(asOut, this.GetContentTypeCode(),
                                fileName, filetime, new byte[65536]);

                            this.RaiseLogEventFormatted(StringTable.Get(-543272556), compressAlg.ToString());
                        }

                        using (Stream _ldOutStream = ldOutStream)
                        {
                            PgpHelper.CopyMemoryStream(ldOutStream, originalData);
                        }

                        literalData.Close();
                    }

                    if (asOut != null)
                    {
                        asOut.Flush();
                        comData.Close();
                    }
                }
                finally
                {
                    if (cOut != null)
                        cOut.Dispose();
                }

                encGen.Close();
            }
            finally
            {
                if (armor)
                {
                    PgpHelper.DisposeEncoding(outputStream);
                }
            }
        }

        /// <summary>
        /// Marks the partial input stream beneath the cipher stream to discard its end of stream.
        /// </summary>
        /// <param name="cps">Cipher stream.</param>
        private void MarkCipherStreamPartial(Org.BouncyCastle.Crypto.IO.CipherStream cps)
        {
            if (cps.InnerStream is BcpgInputStream)
            {
                BcpgInputStream bIn = (BcpgInputStream)cps.InnerStream;

                if (bIn.InnerStream is BcpgInputStream.PartialInputStream)
                {
                    ((BcpgInputStream.PartialInputStream)bIn.InnerStream).DiscardEndOfStream = true;
                }
            }
        }

        /// <summary>
        /// Marks the partial input streams beneath the given stream to discard their end of stream.
        /// </summary>
        /// <param name="bcpgStream">Packet input stream.</param>
        private void MarkPartialStreamsDiscard(BcpgInputStream bcpgStream)
        {
            if (bcpgStream.InnerStream is BcpgInputStream.PartialInputStream)
            {
                BcpgInputStream.PartialInputStream pin = (BcpgInputStream.PartialInputStream)bcpgStream.InnerStream;

                pin.DiscardEndOfStream = true;

                if (pin.InnerStream is BcpgInputStream)
                {
                    BcpgInputStream bIn = (BcpgInputStream)pin.InnerStream;

                    if (bIn.InnerStream is Org.BouncyCastle.Crypto.IO.CipherStream)
                    {
                        // Signed and encrypted document.
                        Org.BouncyCastle.Crypto.IO.CipherStream cps = (Org.BouncyCastle.Crypto.IO.CipherStream)bIn.InnerStream;

                        MarkCipherStreamPartial(cps);
                    }
                    else if (bIn.InnerStream is ZInputStream)
                    {
                        ZInputStream zIn = (ZInputStream)bIn.InnerStream;

                        if (zIn.InnerStream is BcpgInputStream)
                        {
                            BcpgInputStream zbIn = (BcpgInputStream)zIn.InnerStream;

                            MarkPartialStreamsDiscard(zbIn);
                        }
                    }
                }
            }
            else if (bcpgStream.InnerStream is Org.BouncyCastle.Crypto.IO.CipherStream)
            {
                // Signed and encrypted document.
                Org.BouncyCastle.Crypto.IO.CipherStream cps = (Org.BouncyCastle.Crypto.IO.CipherStream)bcpgStream.InnerStream;

                MarkCipherStreamPartial(cps);
            }

        }

        /// <summary>
        /// Decodes literaldata packet and writes the original file on output stream.
        /// </summary> 
        /// <param name="ld">Literal data</param>
        /// <param name="outputStream">Output stream, or null to create a file with the decoded name</param>
        /// <returns>Decoded filename</returns>
        private string WriteLiteralData(PgpLiteralData ld, Stream outputStream)
        {
            this.RaiseLogEvent(StringTable.Get(-543266370));

            string returnedFilename = ld.FileName;

            this.RaiseLogEventFormatted(StringTable.Get(-543266402), ld.FileName);

            Stream unc = ld.GetInputStream();

            bool ownsOutput = outputStream == null;
            if (outputStream == null)
            {
                outputStream = File.Create(Path.GetFileName(returnedFilename));
            }

            if (unc is BcpgInputStream)
            {
                MarkPartialStreamsDiscard((BcpgInputStream)unc);
            }

            byte[] buffer = new byte[65536];

            int readed;
            while ((readed = unc.Read(buffer, 0, buffer.Length)) > 0)
            {
                outputStream.Write(buffer, 0, readed);
            }

            if (ownsOutput)
            {
                outputStream.Dispose();
            }

            return returnedFilename;
        }

        /// <summary>
        /// Decodes literaldata packet and writes the original file on output stream.
        /// Performs signature verification.
        /// </summary>
        /// <param name="ld">Literal data</param>
        /// <param name="onePassSignature">One-pass signature</param>
        /// <param name="outputStream">Output stream</param>
        /// <returns>Decoded filename</returns>
        private string WriteLiteralWithOnePassSignature(PgpLiteralData ld,
            PgpOnePassSignature onePassSignature, Stream outputStream)
        {
            this.RaiseLogEvent(StringTable.Get(-543266370));

            string returnedFilename = ld.FileName;

            Stream unc = ld.GetInputStream();

            this.RaiseLogEventFormatted(StringTable.Get(-543266402), returnedFilename);

            bool ownsOutput = outputStream == null;
            if (outputStream == null)
            {
                outputStream = File.Create(Path.GetFileName(returnedFilename));
            }

            if (unc is BcpgInputStream)
            {
                MarkPartialStreamsDiscard((BcpgInputStream)unc);
            }

            byte[] buffer = new byte[65536];

            // Read and write
            int readed;
            while ((readed = unc.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (onePassSignature != null)
                {
                    onePassSignature.Update(buffer, 0, readed);
                }
                outputStream.Write(buffer, 0, readed);
            }

            if (ownsOutput)
            {
                outputStream.Dispose();
            }

            return returnedFilename;
        }

        /// <summary>
        /// Decodes literaldata packet and writes the original files on directory.
        /// If the original file is tar, it will be extracted without collection.
        /// The method also performs integrity check.
        /// </summary>
        /// <param name="ld">Literal data.</param>
        /// <param name="onePassSignature">One-pass signature.</param>
        /// <param name="directory">Output files directory.</param>
        /// <returns>Decoded files in array.</returns>
        private string[] ExtractLiteralFile(PgpLiteralData ld,
            PgpOnePassSignature onePassSignature, string directory)
        {
            this.RaiseLogEvent(StringTable.Get(-543266370));

            string returnedFilename = ld.FileName;

            if (returnedFilename.ToUpper().EndsWith(StringTable.Get(-543275163)))
            {
                // Tar extraction
                this.RaiseLogEvent(StringTable.Get(-543266332));

                // The data is read through the signature into memory, then the archive is read from there.
                MemoryStream tarData = new MemoryStream();
                WriteLiteralWithOnePassSignature(ld, onePassSignature, tarData);
                tarData.Position = 0;
                ArchiveEntryReader te = new ArchiveEntryReader(tarData);

                return te.ExtractTarTo(directory);
            }
            else
            {
                returnedFilename = Path.GetFileName(returnedFilename);

                if (string.IsNullOrEmpty(returnedFilename))
                {
                    returnedFilename = StringTable.Get(-543266358);
                }

                using (Stream outputStream = File.Create(System.IO.Path.Combine(directory, returnedFilename)))
                {
                    this.RaiseLogEventFormatted(StringTable.Get(-543266402), returnedFilename);

                    // Decode content
                    WriteLiteralWithOnePassSignature(ld, onePassSignature, outputStream);
                    return new[] { System.IO.Path.Combine(directory, returnedFilename) };
                }
            }
        }

        /// <summary>
        /// Decodes literaldata packet and writes the original file on output stream.
        /// Performs signature verification.
        /// </summary> 
        /// <param name="ld">Literal data</param>
        /// <param name="signature">Signature</param>
        /// <param name="outputStream">Output stream</param> 
        /// <returns>Decoded filename</returns>
        private string WriteLiteralWithSignature(PgpLiteralData ld,
            PgpSignature signature, Stream outputStream)
        {
            this.RaiseLogEvent(StringTable.Get(-543266370));

            string returnedFilename = ld.FileName;

            this.RaiseLogEventFormatted(StringTable.Get(-543266402), returnedFilename);

            using (Stream unc = ld.GetInputStream())
            {

                if (unc is BcpgInputStream)
                {
                    MarkPartialStreamsDiscard((BcpgInputStream)unc);
                }

                byte[] buffer = new byte[65536];

                // Read and write
                int readed;
                while ((readed = unc.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (signature != null)
                    {
                        signature.Update(buffer, 0, readed);
                    }
                    outputStream.Write(buffer, 0, readed);
                }
            }

            return returnedFilename;
        }

        /// <summary>
        /// Decodes literaldata packet and writes the original files on directory.
        /// If the original file is tar, it will be extracted without collection.
        /// The method also performs integrity check.
        /// </summary>
        /// <param name="ld">Literal data.</param>
        /// <param name="signature">Signature.</param>
        /// <param name="directory">Output files directory.</param>
        /// <returns>Decoded files in array.</returns>
        private string[] ExtractSignedLiteralFile(PgpLiteralData ld,
            PgpSignature signature, string directory)
        {
            this.RaiseLogEvent(StringTable.Get(-543266370));

            string returnedFilename = ld.FileName;

            if (returnedFilename.ToUpper().EndsWith(StringTable.Get(-543275163)))
            {
                // Tar extraction
                this.RaiseLogEvent(StringTable.Get(-543266332));

                // The data is read through the signature into memory, then the archive is read from there.
                MemoryStream tarData = new MemoryStream();
                WriteLiteralWithSignature(ld, signature, tarData);
                tarData.Position = 0;
                ArchiveEntryReader te = new ArchiveEntryReader(tarData);

                return te.ExtractTarTo(directory);
            }
            else
            {
                returnedFilename = Path.GetFileName(returnedFilename);

                if (string.IsNullOrEmpty(returnedFilename))
                {
                    returnedFilename = StringTable.Get(-543266358);
                }

                using (Stream outputStream = File.Create(System.IO.Path.Combine(directory, returnedFilename)))
                {
                    this.RaiseLogEventFormatted(StringTable.Get(-543266402), returnedFilename);

                    // Decode content
                    WriteLiteralWithSignature(ld, signature, outputStream);
                    return new[] { System.IO.Path.Combine(directory, returnedFilename) };
                }
            }
        }

        /// <summary>
        /// If succeed, writes the compressed file on the given output stream.
        /// Decompressed file's main container is literaldata packet.
        /// </summary>
        /// <param name="compressedData">Compressed data.</param>
        /// <param name="isSigned">Whether the signature should be verified.</param>
        /// <param name="signatureCheckResult">Receives the signature check result.</param>
        /// <param name="knownKeys">Key store with public keys.</param>
        /// <param name="inputStream">Public key stream.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <returns>Decoded filename.</returns>
        private string DecompressAndProcess(PgpCompressedData compressedData,
            bool isSigned, DecryptionOptions signatureCheckResult, KeyStore knownKeys,
            Stream inputStream, Stream outputStream)
        {
            this.RaiseLogEventFormatted(StringTable.Get(-543266507), compressedData.Algorithm.ToString());

            PgpObjectFactory pgpFac = new PgpObjectFactory(compressedData.GetDataStream());
            object message = pgpFac.NextPgpObject();

            if (message is PgpLiteralData)
            {
                return WriteLiteralData((PgpLiteralData)message, outputStream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                if (isSigned)
                {
                    return this.VerifyOnePassSignatures((PgpOnePassSignatureList)message, pgpFac, knownKeys,
                        inputStream, outputStream, signatureCheckResult);
                }
                else
                {
                    return this.VerifyOnePassSignatures((PgpOnePassSignatureList)message, pgpFac, null,
                        null, outputStream, signatureCheckResult);
                }
            }
            else if (message is PgpSignatureList)
            {
                if (isSigned)
                {
                    return this.VerifySignatures((PgpSignatureList)message, pgpFac, knownKeys,
                        inputStream, outputStream, signatureCheckResult);
                }
                else
                {
                    return this.VerifySignatures((PgpSignatureList)message, pgpFac, null,
                        null, outputStream, signatureCheckResult);
                }
            }
            throw new Exceptions.NonPGPDataException(StringTable.Get(-543275048) + message);
        }

        /// <summary>
        /// If succeed, writes the compressed file on the given output directory.
        /// Decompressed file's main container is literaldata packet.
        /// </summary>
        /// <param name="compressedData">Compressed data.</param>
        /// <param name="isSigned">Whether the signature should be verified.</param>
        /// <param name="knownKeys">Key store with public keys.</param>
        /// <param name="inputStream">Public key stream.</param>
        /// <param name="directory">Output files directory.</param>
        /// <returns>Decoded files in array.</returns>
        private string[] DecompressAndExtract(PgpCompressedData compressedData,
            bool isSigned, KeyStore knownKeys, Stream inputStream, string directory)
        {
            this.RaiseLogEvent(StringTable.Get(-543266549));
            this.RaiseLogEventFormatted(StringTable.Get(-543266459),
                compressedData.Algorithm.ToString());

            PgpObjectFactory pgpFac = new PgpObjectFactory(compressedData.GetDataStream());
            object message = pgpFac.NextPgpObject();

            if (message is PgpLiteralData)
            {
                return ExtractLiteralFile((PgpLiteralData)message, (PgpOnePassSignature)null, directory);
            }
            else if (message is PgpOnePassSignatureList)
            {
                if (isSigned)
                {
                    return this.VerifyOnePassSignaturesToFiles((PgpOnePassSignatureList)message, pgpFac,
                        knownKeys, inputStream, directory, new DecryptionOptions());
                }
                else
                {
                    return this.VerifyOnePassSignaturesToFiles((PgpOnePassSignatureList)message, pgpFac, null,
                        null, directory, new DecryptionOptions());
                }
            }
            else if (message is PgpSignatureList)
            {
                if (isSigned)
                {
                    return this.VerifySignaturesToFiles((PgpSignatureList)message, pgpFac.NextPgpObject(), knownKeys,
                        inputStream, directory, new DecryptionOptions());
                }
                else
                {
                    return this.VerifySignaturesToFiles((PgpSignatureList)message, pgpFac.NextPgpObject(), null,
                        null, directory, new DecryptionOptions());
                }
            }
            throw new Exceptions.NonPGPDataException(
                StringTable.Get(-543275048) + message);
        }

        /// <summary>
        /// Sign verification of one-pass signature.
        /// </summary>
        /// <param name="onePassSignatureList">One-pass signatures.</param>
        /// <param name="pgpFac">Object factory positioned after the signatures.</param>
        /// <param name="knownKeys">Key store with public keys.</param>
        /// <param name="inputStream">Public key stream.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="signatureCheckResult">Receives the signature check result.</param>
        /// <returns>Decoded filename.</returns>
        private string VerifyOnePassSignatures(PgpOnePassSignatureList onePassSignatureList,
            PgpObjectFactory pgpFac, KeyStore knownKeys, Stream inputStream,
            Stream outputStream, DecryptionOptions signatureCheckResult)
        {
            this.RaiseLogEvent(StringTable.Get(-543265325));

            PgpOnePassSignature ops = null;
            PgpPublicKey key = null;
            int i;

            // If some files are given (public key and input file) then use it.
            if (inputStream != null || knownKeys != null)
            {
                for (i = 0; i != onePassSignatureList.Count; i++)
                {
                    ops = onePassSignatureList[i];

                    if (inputStream != null)
                    {
                        key = FindPublicKeyInStream(inputStream, ops.KeyId);
                    }
                    else
                    {
                        key = FindPublicKeyInStore(knownKeys, ops.KeyId);
                    }

                    if (key != null)
                    {
                        this.RaiseLogEventWithKeyId(StringTable.Get(-543266485), key.KeyId);
                        break;
                    }
                    else
                    {
                        this.RaiseLogEventWithKeyId(StringTable.Get(-543266655), ops.KeyId);
                    }
                }

                if (key != null)
                {
                    ops.InitVerify(key);
                }
            }

            // Next item should be compressed data or literal data.
            object next = pgpFac.NextPgpObject();

            string returnedFilename = string.Empty;
            if (next is PgpLiteralData)
            {
                if (key != null)
                {
                    returnedFilename = WriteLiteralWithOnePassSignature((PgpLiteralData)next, ops, outputStream);
                }
                else
                {
                    returnedFilename = WriteLiteralData((PgpLiteralData)next, outputStream);
                }
            }
            else
            {
                throw new PGPException(StringTable.Get(-543275048) + next);
            }

            if (inputStream != null || knownKeys != null)
            {
                if (key == null)
                {
                    this.RaiseLogEvent(StringTable.Get(-543266681));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.PublicKeyNotMatching;
                }
                else
                {

                    object pgpSigData = pgpFac.NextPgpObject();
                    if (pgpSigData != null && ops != null)
                    {
                        PgpSignatureList signatureList = (PgpSignatureList)pgpSigData;
                        if (!ops.Verify(signatureList[0]))
                        {
                            this.RaiseLogEvent(StringTable.Get(-543266764));
                            signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureBroken;
                        }
                        else
                        {
                            signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureVerified;
                        }
                    }
                }
            }
            return returnedFilename;
        }

        /// <summary>
        /// Sign verification of one-pass signature.
        /// </summary>
        /// <param name="onePassSignatureList">One-pass signatures.</param>
        /// <param name="pgpFac">Object factory positioned after the signatures.</param>
        /// <param name="knownKeys">Key store with public keys.</param>
        /// <param name="inputStream">Public key stream.</param>
        /// <param name="directory">Output files directory.</param>
        /// <param name="signatureCheckResult">Receives the signature check result.</param>
        /// <returns>Decoded files in array.</returns>
        private string[] VerifyOnePassSignaturesToFiles(PgpOnePassSignatureList onePassSignatureList,
            PgpObjectFactory pgpFac, KeyStore knownKeys, Stream inputStream,
            string directory, DecryptionOptions signatureCheckResult)
        {
            this.RaiseLogEvent(StringTable.Get(-543265325));

            PgpOnePassSignature ops = null;
            PgpPublicKey key = null;
            int i;

            // If some files are given (public key and input file) then use it.
            if (inputStream != null || knownKeys != null)
            {
                for (i = 0; i != onePassSignatureList.Count; i++)
                {
                    ops = onePassSignatureList[i];

                    if (inputStream != null)
                    {
                        key = FindPublicKeyInStream(inputStream, ops.KeyId);
                    }
                    else
                    {
                        key = FindPublicKeyInStore(knownKeys, ops.KeyId);
                    }

                    if (key != null)
                    {
                        break;
                    }
                }

                if (key != null)
                {
                    ops.InitVerify(key);
                }
            }

            // Next item should be compressed data or literal data.
            object next = pgpFac.NextPgpObject();

            string[] returnedFilenames = new string[0];
            if (next is PgpLiteralData)
            {
                if (key != null)
                {
                    returnedFilenames = ExtractLiteralFile((PgpLiteralData)next, ops, directory);
                }
                else
                {
                    returnedFilenames = ExtractLiteralFile((PgpLiteralData)next, (PgpOnePassSignature)null, directory);
                }
            }
            else
            {
                throw new Exceptions.NonPGPDataException(StringTable.Get(-543275048) + next);
            }

            if (inputStream != null || knownKeys != null)
            {
                if (key == null)
                {
                    this.RaiseLogEvent(StringTable.Get(-543266681));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.PublicKeyNotMatching;
                }
                else
                {
                    // Following code is using for verifying.
                    object pgpSigData = pgpFac.NextPgpObject();
                    if (pgpSigData != null && ops != null)
                    {
                        PgpSignatureList signatureList = (PgpSignatureList)pgpSigData;

                        if (!ops.Verify(signatureList[0]))
                        {
                            this.RaiseLogEvent(StringTable.Get(-543266764));
                            signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureBroken;
                        }
                        else
                        {
                            this.RaiseLogEvent(StringTable.Get(-543266700));
                            signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureVerified;
                        }
                    }
                }
            }
            return returnedFilenames;
        }

        /// <summary>
        /// Signature verification of the signature contained in the file.
        /// </summary>
        /// <param name="signatureList">Signatures.</param>
        /// <param name="pgpFac">Object factory positioned after the signatures.</param>
        /// <param name="knownKeys">Key store with public keys.</param>
        /// <param name="inputStream">Public key stream.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="signatureCheckResult">Receives the signature check result.</param>
        /// <returns>Decoded filename.</returns>
        private string VerifySignatures(PgpSignatureList signatureList,
            PgpObjectFactory pgpFac, KeyStore knownKeys, Stream inputStream,
            Stream outputStream, DecryptionOptions signatureCheckResult)
        {
            this.RaiseLogEvent(StringTable.Get(-543266740));

            PgpSignature signature = null;
            PgpPublicKey key = null;
            int i;

            // If some files are given (public key and input file) then use it.
            if (inputStream != null || knownKeys != null)
            {
                for (i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];
                    if (signature.SignatureType == PgpSignature.BinaryDocument
                        || signature.SignatureType == PgpSignature.CanonicalTextDocument
                        || signature.SignatureType == PgpSignature.DefaultCertification)
                    {

                        if (inputStream != null)
                        {
                            key = FindPublicKeyInStream(inputStream, signature.KeyId);
                        }
                        else
                        {
                            key = FindPublicKeyInStore(knownKeys, signature.KeyId);
                        }

                        this.RaiseLogEventFormatted(StringTable.Get(-543266913), signature.HashAlgorithm.ToString());

                        if (key != null)
                        {
                            this.RaiseLogEventFormatted(StringTable.Get(-543266818),
                                KeyPairInformation.KeyIdToHex(key.KeyId));
                            break;
                        }
                        else
                        {
                            this.RaiseLogEventFormatted(StringTable.Get(-543266879),
                                KeyPairInformation.KeyIdToHex(signature.KeyId));
                        }
                    }
                }

                if (key != null)
                {
                    signature.InitVerify(key);
                }
            }

            // Next item should be compressed data or literal data.
            object next = pgpFac.NextPgpObject();

            string returnedFilename = string.Empty;
            if (next is PgpLiteralData)
            {
                if (key != null)
                {
                    returnedFilename = WriteLiteralWithSignature((PgpLiteralData)next, signature, outputStream);
                }
                else
                {
                    returnedFilename = WriteLiteralWithSignature((PgpLiteralData)next, (PgpSignature)null, outputStream);
                }
            }
            else
            {
                throw new Exceptions.NonPGPDataException(StringTable.Get(-543275048) + next);
            }

            if (inputStream != null || knownKeys != null)
            {
                if (key == null)
                {
                    this.RaiseLogEvent(StringTable.Get(-543266681));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.PublicKeyNotMatching;
                }
                else if (!signature.Verify())
                {
                    this.RaiseLogEvent(StringTable.Get(-543266764));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureBroken;
                }
                else
                {
                    this.RaiseLogEvent(StringTable.Get(-543266700));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureVerified;
                }
            }
            return returnedFilename;
        }

        /// <summary>
        /// Signature verification of the given signature.
        /// </summary>
        /// <param name="signatureList">Signatures.</param>
        /// <param name="literalData">Literal data packet.</param>
        /// <param name="knownKeys">Key store with public keys.</param>
        /// <param name="inputStream">Public key stream.</param>
        /// <param name="directory">Output files directory.</param>
        /// <param name="signatureCheckResult">Receives the signature check result.</param>
        /// <returns>Decoded files in array.</returns>
        private string[] VerifySignaturesToFiles(PgpSignatureList signatureList,
            Object literalData, KeyStore knownKeys, Stream inputStream, string directory,
            DecryptionOptions signatureCheckResult)
        {
            this.RaiseLogEvent(StringTable.Get(-543266740));

            PgpSignature signature = null;
            PgpPublicKey key = null;
            int i;

            // If some files are given (public key and input file) then use it.
            if (inputStream != null || knownKeys != null)
            {
                for (i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];
                    if (signature.SignatureType == PgpSignature.BinaryDocument
                        || signature.SignatureType == PgpSignature.CanonicalTextDocument
                        || signature.SignatureType == PgpSignature.DefaultCertification)
                    {

                        if (inputStream != null)
                        {
                            key = FindPublicKeyInStream(inputStream, signature.KeyId);
                        }
                        else
                        {
                            key = FindPublicKeyInStore(knownKeys, signature.KeyId);
                        }

                        if (key != null)
                        {
                            break;
                        }
                    }
                }

                if (key != null)
                {
                    signature.InitVerify(key);
                }
            }

            string[] returnedFilenames = new string[0];
            if (literalData is PgpLiteralData)
            {
                if (key != null)
                {
                    returnedFilenames = ExtractSignedLiteralFile((PgpLiteralData)literalData, signature, directory);
                }
                else
                {
                    returnedFilenames = ExtractSignedLiteralFile((PgpLiteralData)literalData, (PgpSignature)null, directory);
                }
            }
            else
            {
                throw new Exceptions.NonPGPDataException(StringTable.Get(-543275048) + literalData);
            }

            if (inputStream != null || knownKeys != null)
            {
                if (key == null)
                {
                    this.RaiseLogEvent(StringTable.Get(-543266681));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.PublicKeyNotMatching;
                }
                else if (!signature.Verify())
                {
                    this.RaiseLogEvent(StringTable.Get(-543266764));
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureBroken;
                }
                else
                {
                    signatureCheckResult.SignatureCheckResult = SignatureCheckResult.SignatureVerified;
                }
            }
            return returnedFilenames;
        }

        #endregion 
    }
}
