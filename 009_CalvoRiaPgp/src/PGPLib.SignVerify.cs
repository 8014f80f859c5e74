using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using CalvoRia.Pgp.Exceptions;
using System;
using System.IO;
using System.Text;

namespace CalvoRia.Pgp {

    /// <summary>
    /// The PGPLib is the main class in the library. It contains all the methods used for encryption, decrypting, signing and verifying. 
    /// </summary>
    public partial class PGPLib {

        #region Digital Signatures

        /// <summary>
        /// Creates digital signature and an ASCII encoded V3 version signed message from the provided string
        /// </summary>
        /// <param name="stringToSign">the string to be signed</param>
        /// <param name="privateKeyStream"> the stream that contains the private key </param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns> the signed message - to be used by other applications that have not yet implement V4 signature </returns>
        public String SignStringV3(String stringToSign, Stream privateKeyStream, String privateKeyPassword) {

            // Despite its name, inputStream is the sink that receives the armored output, and
            // outputStream holds the UTF-8 source text. The armored bytes are read back from
            // inputStream only after both using blocks have closed the armor and compression
            // layers.
            MemoryStream inputStream = new MemoryStream();
            Stream outputStream;

            // convert plain text content to utf-8 stream
            outputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign));

            // Disposing ascOut at the end of this block writes the armor footer. The result must
            // therefore be read from inputStream after the block, never inside it.
            using (outputStream)
            using (ArmoredOutputStream ascOut = new ArmoredOutputStream(inputStream)) {

                // The armor headers are set before any packet is written, so they appear in the
                // armor header block.
                PrepareOutputStream(ascOut);

                // The secret key is read before the generator is built, because the public key
                // algorithm of this key selects the signature algorithm.
                PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                PgpPrivateKey pgpPrivKey = PgpConversionHelper.ExtractPrivateKey(pgpSecKey, privateKeyPassword);
                // The hash comes from the instance-level hashAlgorithm setting, converted through
                // its string name. The legacyMode MD5 override used for detached signatures is not
                // applied here.
                PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSecKey.PublicKey.Algorithm, PgpConversionHelper.ParseHashAlgorithm(hashAlgorithm.ToString()));

                // Initialize Signature generator
                sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                // Each pass builds a fresh subpacket set and calls SetHashedSubpackets, which
                // replaces the previous set. With several user ids, only the last one ends up in
                // the hashed signer-user-id subpacket. With no user ids, no hashed subpackets are
                // set.
                foreach (string userId in pgpSecKey.PublicKey.GetUserIds()) {
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                    LogFormatted("Creating signature with UserId:{0}", userId);
                    spGen.SetSignerUserId(false, userId);
                    sGen.SetHashedSubpackets(spGen.Generate());
                }

                // The compression comes from the key's preferences, so two keys can produce
                // differently compressed output for the same text.
                CompressionAlgorithmTag cTag = GetPreferredCompression(pgpSecKey.PublicKey);

                using (MemoryStream msOut = new MemoryStream()) {
                    // cGen is created even in the uncompressed branch. Its Close call further down
                    // then runs on a generator that was never opened.
                    PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(cTag);
                    BcpgOutputStream output;
                    // With no compression, packets go straight into the armor stream. Otherwise
                    // they go into the compressed packet, which sits inside the armor.
                    if (cTag == CompressionAlgorithmTag.Uncompressed) {
                        LogMessage("Using no compression mode");
                        output = new BcpgOutputStream(ascOut);
                    }
                    else {
                        LogFormatted("Using {0} compression mode", cTag.ToString());
                        output = new BcpgOutputStream(cGen.Open(ascOut));
                    }

                    // update signature with data from stream
                    int ch;
                    // The input is copied into msOut while it is hashed, because the signature
                    // packet must be written before the literal data. The content is needed twice,
                    // and the source stream can be read only once.
                    byte[] buffer = new byte[1048576];
                    while ((ch = outputStream.Read(buffer, 0, buffer.Length)) > 0) {
                        msOut.Write(buffer, 0, ch);
                        // The signature covers only the raw UTF-8 bytes. No literal-packet
                        // metadata is hashed, because the signature type is BinaryDocument.
                        sGen.Update(buffer, 0, ch);
                    }

                    // The signature packet is written ahead of the literal data. This gives the
                    // older signed-message layout, where no one-pass signature packet precedes the
                    // content.
                    sGen.Generate().Encode(output);

                    PgpLiteralDataGenerator pLDGen = new PgpLiteralDataGenerator();
                    // After the copy loop, msOut.Position equals the number of bytes written, so
                    // it is the literal data length. For example, "abc" gives 3. The file name
                    // "data.txt" and the current UTC time are fixed metadata that the signature
                    // does not cover.
                    using (Stream lOut = pLDGen.Open(output, PgpLiteralData.Text, "data.txt", msOut.Position, DateTime.UtcNow)) {
                        PgpConversionHelper.WriteMemoryStream(lOut, msOut);
                        // The literal generator must close before the compressor, so that the
                        // literal packet is complete before the compressed stream is finished.
                        pLDGen.Close();
                        cGen.Close();
                    }
                }
            }

            // At this point the armor footer has already been written by the disposal of ascOut.
            return PgpConversionHelper.MemoryStreamToString(inputStream);
        }

        /// <summary>
        /// Creates digital signature and an ASCII encoded V3 version signed message from the provided string
        /// </summary>
        /// <param name="stringToSign">the string to be signed</param>
        /// <param name="privateKey"> the private key as string - may be a path to a file that contains the private key or the ASCII armored text </param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns> the signed message - to be used by other applications that have not yet implement V4 signature </returns>
        public String SignStringV3(String stringToSign, String privateKey, String privateKeyPassword) {
            // The string is tested as a file path first. Only when no such file exists is it
            // treated as the key text itself. A key text that happens to match an existing path
            // would be loaded from that file instead.
            String signedMessage;

            if (File.Exists(privateKey)) {
                // load a private key from a file
                using (Stream privateKeyStream = File.OpenRead(privateKey))
                    signedMessage = SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
            }
            else {
                // treat privateKey as an ASCII armored private key
                using (Stream privateKeyStream = new MemoryStream(PgpConversionHelper.EncodeAscii(privateKey))) {
                    // The ASCII bytes of the key text are signed with exactly like a key file.
                    // Armored or binary content is resolved inside the stream overload.
                    signedMessage = SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
                }
            }

            // The key stream is disposed before the result is returned. The stream overload must
            // finish reading the key before it returns.
            return signedMessage;
        }

        /// <summary>
        /// Creates digital signature and an ASCII encoded V4 version signed message from the provided string
        /// </summary>
        /// <param name="message">the string to be signed</param>
        /// <param name="privateKey"> the private key as string - may be a path to a file that contains the private key or the ASCII armored text </param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns> the signed message </returns>
        public String SignString(String message, String privateKey, String privateKeyPassword) {

            // step #1 we have to extract the private key as stream 

            if (File.Exists(privateKey)) {
                // load a private key from a file
                return SignString(message, new FileInfo(privateKey), privateKeyPassword);
            }
            else {
                // The in-memory key stream is disposed after SignString returns, because the
                // return happens inside the using block.
                using (Stream privateKeyStream = new MemoryStream(PgpConversionHelper.EncodeAscii(privateKey))) {
                    return SignString(message, privateKeyStream, privateKeyPassword);
                }
            }
        }

        /// <summary>
        /// Create V4 digital signature for any <paramref name="stringToSign"/> using the specified <paramref name="keyStore"/> and <paramref name="privateKeyUserId"/>
        /// </summary>
        /// <param name="stringToSign">the string value that needs to be signed</param>
        /// <param name="keyStore">the key store that stores the keys</param>
        /// <param name="privateKeyUserId">the UserID portion of the key</param>
        /// <param name="privateKeyPassword">private key passphrase</param>
        /// <returns>the signed message</returns>
        public String SignString(String stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword) {
            // The key store is checked here, before the lookup, so a null store fails with the
            // parameter name. No null reference would escape from GetSecretKeysStreamByUserId.
            CheckEmptyParam(keyStore, "keyStore");

            // This stream is not disposed here. Its lifetime is left to the stream overload or to
            // the garbage collector.
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);

            // The user id only selects the key. The signature itself is produced as in the stream
            // overload.
            return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Create V4 digital signature for any <paramref name="stringToSign"/> using the specified <paramref name="keyStore"/> and <paramref name="privateKeyId"/> - finds the key using a long id.
        /// </summary>
        /// <param name="stringToSign">the string value that needs to be signed</param>
        /// <param name="keyStore">the key store that stores the keys</param>
        /// <param name="privateKeyId">the long id of the key</param>
        /// <param name="privateKeyPassword">private key passphrase</param>
        /// <returns>the signed message</returns>
        public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) {
            // The store is checked before the key id lookup, so a missing store is reported by
            // name.
            CheckEmptyParam(keyStore, "keyStore");

            // The key is found by the 64-bit key id, not by user id. What happens when no key
            // matches is decided by GetSecretKeyStreamByKeyId.
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            // The returned key stream is not disposed in this method.
            return SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Create V3 digital signature for any <paramref name="stringToSign"/> using the specified <paramref name="keyStore"/> and <paramref name="privateKeyId"/> - finds the key using a long id.
        /// </summary>
        /// <param name="stringToSign">the string value that needs to be signed</param>
        /// <param name="keyStore">the key store that stores the keys</param>
        /// <param name="privateKeyId">the long id of the key</param>
        /// <param name="privateKeyPassword">private key passphrase</param>
        /// <returns>the signed message</returns>
        public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) {
            // The store is checked before the key id lookup, as in the other overloads.
            CheckEmptyParam(keyStore, "keyStore");

            // The secret key is taken from the store by its long id.
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId);
            // The V3 stream overload produces the older-format signed message.
            return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Create V3 digital signature for any <paramref name="stringToSign"/> using the specified <paramref name="keyStore"/> and <paramref name="privateKeyUserId"/>
        /// </summary>
        /// <param name="stringToSign">the string value that needs to be signed</param>
        /// <param name="keyStore">the key store that stores the keys</param>
        /// <param name="privateKeyUserId">the UserID portion of the key</param>
        /// <param name="privateKeyPassword">private key passphrase</param>
        /// <returns>the signed message</returns>
        public String SignStringV3(String stringToSign, KeyStore keyStore, String privateKeyUserId, String privateKeyPassword) {
            // A null key store is rejected before the user id lookup.
            CheckEmptyParam(keyStore, "keyStore");

            // The key found by user id is passed on as a raw stream, and its disposal is left to
            // the caller chain.
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId);

            // This overload differs from the V4 one only in the signing overload it calls.
            return this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Create OpenPGP detached signature for the data stored in the given <paramref name="fileStream"/> using the private key with <paramref name="userId"/> => OutputStream
        /// The signature can be used to verify that a particular part of the content has not been changed.
        /// </summary>
        ///
        /// <param name="fileStream">the source stream for which to create a detached signature</param>
        /// <param name="keyStore">the key store where to lookup the private key used to create the signature</param>
        /// <param name="userId">the user identity connected with the private key</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <param name="outStream">output stream where to write the detached signature data</param>
        /// <param name="asciiArmor">whether the signature is written ASCII armored</param>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, String userId, String privateKeyPassword, Stream outStream, bool asciiArmor) {
            // The store is validated before the lookup by user id.
            CheckEmptyParam(keyStore, "keyStore");

            // The stream holding the matched secret key is not disposed here.
            Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, userId);

            // The caller's outStream and asciiArmor flag are passed through unchanged, so armor
            // handling stays in one place.
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Create OpenPGP detached signature for the data stored in the given <paramref name="fileStream"/> using the private key with long <paramref name="keyId"/> => OutputStream
        /// The signature can be used to verify that a particular part of the content has not been changed.
        /// </summary>
        ///
        /// <param name="fileStream">the source stream for which to create a detached signature</param>
        /// <param name="keyStore">the key store where to lookup the private key used to create the signature</param>
        /// <param name="keyId">the long id of the private key used to sign the data</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <param name="outStream">output stream where to write the detached signature data</param>
        /// <param name="asciiArmor">whether the signature is written ASCII armored</param>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, long keyId, String privateKeyPassword, Stream outStream, bool asciiArmor) {

            // The store is validated before the lookup by key id.
            CheckEmptyParam(keyStore, "keyStore");

            // The secret key stream is taken from the store by the long key id.
            Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, keyId);

            // Armor and output handling are shared with the other detached overloads.
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Create OpenPGP detached signature for the data provided in <paramref name="dataStream"/> using the provided <paramref name="privateKeyStream"/> (a raw stream not significant if ASCII armor or not) => OutputStream
        /// The signature can be used to verify that a particular part of the content has not been changed.
        /// </summary>
        /// <param name="dataStream">the source stream for which to create a detached signature</param>
        /// <param name="privateKeyStream">the stream that contains the private key use to create the signature</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <param name="outStream">output stream where to write the detached signature data</param>
        /// <param name="asciiArmor">whether the signature is written ASCII armored</param>
        public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, String privateKeyPassword, Stream outStream, bool asciiArmor) {

            // ProbeStreamPosition is called before any reading, so the data stream is in a known
            // state when the hashing starts.
            ProbeStreamPosition(dataStream);

            // encapsulatingStream keeps the caller's stream. outStream is then rebound to the
            // armor wrapper, so the later writes all go through the armor.
            Stream encapsulatingStream = null;
            if (asciiArmor) {
                encapsulatingStream = outStream;
                outStream = new ArmoredOutputStream(encapsulatingStream);
                // The armor headers must be set before the signature packet is written.
                PrepareOutputStream(outStream);
            }

            PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey pgpPrivKey = PgpConversionHelper.ExtractPrivateKey(pgpSecKey, privateKeyPassword);
            // The key id is logged in hex, which makes it easy to match against the key id found
            // in the signature during verification.
            LogFormatted("Private key used for signature [KeyID HEX = {0}]", KeyPairInformation.KeyIdToHex(pgpPrivKey.KeyId));
            LogFormatted("Hash Algorithm used: {0}", hashAlgorithm.ToString());

            HashAlgorithmTag hashTag = PgpConversionHelper.ParseHashAlgorithm(hashAlgorithm.ToString());
            // legacyMode overrides the configured hash with MD5, to suit older readers of V3
            // signatures.
            if (legacyMode) {
                hashTag = HashAlgorithmTag.MD5;
            }

            // A V3 signature generator is always used here, so detached signatures are
            // older-format even though the library also offers V4 signing.
            PgpV3SignatureGenerator v3SignGenerator = new
            PgpV3SignatureGenerator(
                        pgpSecKey.PublicKey.Algorithm,
                        hashTag);

            // The document type is BinaryDocument, so the bytes are hashed exactly as read, with
            // no line-ending normalisation. A verifier must feed the identical bytes.
            v3SignGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // The data is hashed in 1 MiB chunks, so streams of any size are signed without being
            // held fully in memory.
            byte[] dataBuffer = new byte[1048576];
            int chunkSize;
            while ((chunkSize = dataStream.Read(dataBuffer, 0, dataBuffer.Length)) > 0) {
                v3SignGenerator.Update(dataBuffer, 0, chunkSize);
            }

            // write signature
            v3SignGenerator.Generate().Encode(outStream);

            // close streams
            outStream.Flush();
            // Only the armor wrapper is closed, which writes its footer. The caller's own stream
            // stays open, and in the binary case outStream is the caller's stream and is left open
            // too.
            if (asciiArmor) {
                // close the armored stream, ignoring any exception thrown during "close"
                PgpConversionHelper.CloseQuietly(outStream);
            }
        }



        /// <summary>
        /// Create OpenPGP detached signature for input <paramref name="stringToSign"/> text using the private key provided in <paramref name="privateKeyStream"/> (a raw stream not significant if ASCII armor or not)
        /// </summary>
        /// <remarks>The provided <paramref name="privateKeyPassword"/> is the passphrase used to unlock the private key and use it for signing </remarks>
        /// <param name="stringToSign">string to be signed</param>
        /// <param name="privateKeyStream">stream containing the private key</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <returns>string that contains the detached signature</returns>
        public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword) {

            // The string is signed as its UTF-8 bytes. A verifier must encode the text the same
            // way, as DetachedVerifyString does.
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream outputStream = new MemoryStream()) {

                // The output is always ASCII armored here, which makes the result readable as
                // text.
                DetachedSignStream(inputStream, privateKeyStream, privateKeyPassword, outputStream, true);

                // The armor wrapper has already been closed by DetachedSignStream, so outputStream
                // holds the complete armored block.
                return PgpConversionHelper.MemoryStreamToString(outputStream);
            }
        }

        /// <summary>
        /// Create OpenPGP detached signature for input <paramref name="stringToSign"/> text using the private key provided in <paramref name="privateKeyFile"/>
        /// </summary>
        /// <remarks>The provided <paramref name="privateKeyPassword"/> is the passphrase used to unlock the private key and use it for signing </remarks>
        /// <param name="stringToSign">string to be signed</param>
        /// <param name="privateKeyFile">the private key file or the private key itself</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <returns>string that contains the detached signature</returns>
        public string DetachedSignString(string stringToSign, string privateKeyFile, string privateKeyPassword) {
            // OpenKeySource takes either a file path or the key text itself. The name
            // "privateKeyFile" is used when it reports a bad argument.
            using (Stream privateKeyStream = PgpConversionHelper.OpenKeySource(privateKeyFile, "privateKeyFile")) {
                using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
                using (MemoryStream outputStream = new MemoryStream()) {

                    // The key stream stays open until signing finishes, because the call sits
                    // inside its using block.
                    DetachedSignStream(inputStream, privateKeyStream, privateKeyPassword, outputStream, true);

                    // The result is read before the using blocks dispose the memory stream.
                    return PgpConversionHelper.MemoryStreamToString(outputStream);
                }
            }
        }

        /// <summary>
        /// Create OpenPGP detached signature for input <paramref name="stringToSign"/> text using the private key with UserID <paramref name="privateKeyUserId"/> in the provided <paramref name="keyStore"/> to unlock it use <paramref name="privateKeyPassword"/>
        /// </summary>
        /// <remarks>The provided <paramref name="privateKeyPassword"/> is the passphrase used to unlock the private key and use it for signing </remarks>
        /// <param name="stringToSign">string to be signed</param>
        /// <param name="keyStore">the key store that stores the keys</param>
        /// <param name="privateKeyUserId">the UserID of the private key used to create the signature</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <returns>string that contains the detached signature</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) {
            // The store is checked before any stream is created.
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream outputStream = new MemoryStream()) {

                // This overload disposes the key stream taken from the store, unlike the
                // SignString overloads, which do not.
                using (Stream privateKeyStream = GetSecretKeysStreamByUserId(keyStore, privateKeyUserId)) {
                    // The signature is always armored for the string result.
                    DetachedSignStream(inputStream, privateKeyStream, privateKeyPassword, outputStream, true);
                    // The armored signature is read while the memory stream is still open.
                    return PgpConversionHelper.MemoryStreamToString(outputStream);
                }
            }
        }

        /// <summary>
        /// Create OpenPGP detached signature for input <paramref name="stringToSign"/> text using the private key with long id <paramref name="privateKeyId"/> in the provided <paramref name="keyStore"/> to unlock it use <paramref name="privateKeyPassword"/>
        /// </summary>
        /// <remarks>The provided <paramref name="privateKeyPassword"/> is the passphrase used to unlock the private key and use it for signing </remarks>
        /// <param name="stringToSign">string to be signed</param>
        /// <param name="keyStore">the key store that stores the keys</param>
        /// <param name="privateKeyId">the id of the private key used to create the signature</param>
        /// <param name="privateKeyPassword">password of the private key</param>
        /// <returns>string that contains the detached signature</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) {
            // The store is checked before any stream is created.
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream outputStream = new MemoryStream()) {

                // The key stream from the store is disposed once the signature is written.
                using (Stream privateKeyStream = GetSecretKeyStreamByKeyId(keyStore, privateKeyId)) {

                    // The signature is always armored for the string result.
                    DetachedSignStream(inputStream, privateKeyStream, privateKeyPassword, outputStream, true);

                    // The armored signature is read while the memory stream is still open.
                    return PgpConversionHelper.MemoryStreamToString(outputStream);
                }
            }
        }

        /// <summary>
        /// Verify integrity of the signing of the provided <paramref name="messageText"/> using the provided <paramref name="detachedSignature"/> and the public key provided as a stream <paramref name="publicKeyStream"/>
        /// </summary>
        /// <param name="messageText">the signed text</param>
        /// <param name="detachedSignature">the detached signature</param>
        /// <param name="publicKeyStream">the stream containing the public key that has been used to sign the data</param>
        /// <returns>result of the verification</returns>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream) {

            // The message is encoded as UTF-8 to match the bytes DetachedSignString hashed. The
            // signature text is encoded as ASCII, as suits armored input.
            using (Stream messageStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream detachedSignatureStream = new MemoryStream(PgpConversionHelper.EncodeAscii(detachedSignature))) {
                // The public key stream belongs to the caller and is not disposed here.
                return DetachedVerifyStream(messageStream, detachedSignatureStream, publicKeyStream);
            }
        }

        /// <summary>
        /// Verify integrity of the signing of the provided <paramref name="messageText"/> using the provided <paramref name="detachedSignature"/> and the public key provided as a file <paramref name="publicKeyFile"/>
        /// </summary>
        /// <param name="messageText">the signed text</param>
        /// <param name="detachedSignature">the detached signature</param>
        /// <param name="publicKeyFile">the file containing the public key that has been used to sign the data</param>
        /// <returns>result of the verification</returns>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, string publicKeyFile) {
            // The message is encoded as UTF-8 to match the bytes hashed during signing.
            using (Stream messageStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream detachedSignatureStream = new MemoryStream(PgpConversionHelper.EncodeAscii(detachedSignature))) {
                // The key is accepted as a path or as inline key text. The name "publicKeyFile" is
                // used when it reports a bad argument.
                using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFile, "publicKeyFile")) {
                    // Both temporary streams and the key stream are disposed after the
                    // verification result is returned.
                    return DetachedVerifyStream(messageStream, detachedSignatureStream, publicKeyStream);
                }
            }
        }

        /// <summary>
        /// Verify integrity of the signing of the provided <paramref name="messageText"/> using the provided <paramref name="detachedSignature"/> and the public key found in <paramref name="keyStore"/>
        /// </summary>
        /// <param name="messageText">the signed text</param>
        /// <param name="detachedSignature">the detached signature</param>
        /// <param name="keyStore">the keyStore containing the public key that has been used to sign the data</param>
        /// <returns>result of the verification</returns>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore) {
            // The message is encoded as UTF-8 to match the bytes hashed during signing.
            using (Stream messageStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream detachedSignatureStream = new MemoryStream(PgpConversionHelper.EncodeAscii(detachedSignature))) {
                // The matching key is looked up in the store using the key id carried in the
                // signature.
                return DetachedVerifyStream(messageStream, detachedSignatureStream, keyStore);
            }
        }

        /// <summary>
        /// Verify integrity of the signing of the data in <paramref name="detachedSignatureStream"/> using the provided <paramref name="dataStream"/> and given <paramref name="publicKeyStream"/>
        /// </summary>
        /// <param name="dataStream">the data that has been signed</param>
        /// <param name="detachedSignatureStream">the detached signature</param>
        /// <param name="publicKeyStream">the public key used to create the signature</param>
        /// <returns>result of the verification</returns>
        public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream) {

            // check parameters
            CheckEmptyParam(dataStream, "dataStream");
            // Null inputs are rejected before any parsing, so the error names the bad parameter.
            CheckEmptyParam(detachedSignatureStream, "detachedSignatureStream to be verified");
            CheckEmptyParam(publicKeyStream, "publicKeyStream - used to verify the signature");

            PgpSignature pgpSignature;
            object messageObj;
            DecryptionContext result;
            PgpPublicKey pgpPublicKey = null;

            // GetDecodedStream handles both armored and binary signatures, so callers need not say
            // which they pass.
            Stream inputStream = PgpConversionHelper.GetDecodedStream(detachedSignatureStream);
            // Only the first packet is read. A detached signature is expected to begin with a
            // signature list.
            PgpObjectFactory objFactory = new PgpObjectFactory(inputStream);

            messageObj = null;

            try {
                messageObj = objFactory.NextPgpObject();
            }
            catch (IOException ex) {
                // Unparsable input is reported as non-PGP data rather than as a broken signature.
                throw new NonPGPDataException("The input is not a valid OpenPGP signed message", ex);
            }

            result = new DecryptionContext();

            // Any first object other than a signature list throws, so a full signed message passed
            // here fails instead of verifying.
            if (messageObj is PgpSignatureList) {
                LogMessage("Verifying detached signature");

                PgpSignatureList signatureList = (PgpSignatureList)messageObj;
                pgpSignature = null;
                pgpPublicKey = null;
                // The first signature whose key id is found in the public key source is used. Any
                // later signatures are not checked.
                for (int idx = 0; idx < signatureList.Count; ++idx) {
                    pgpSignature = signatureList[idx];
                    LogFormatted("Signature created with key id {0}", KeyPairInformation.KeyIdToHex(pgpSignature.KeyId));
                    // The same publicKeyStream is read again for each signature. Whether it can be
                    // re-read after the first pass depends on ReadPublicKey.
                    pgpPublicKey = ReadPublicKey(publicKeyStream, pgpSignature.KeyId);
                    if (pgpPublicKey != null) {
                        break;
                    }
                }

                // If no signature matches a key, the method returns PublicKeyNotMatching without
                // reading dataStream.
                if (pgpPublicKey == null) {
                    LogMessage("No matching public key founds!");
                    result.VerificationResult = SignatureCheckResult.PublicKeyNotMatching;
                    return result.VerificationResult;
                }

                // The signature is initialised with the matched key before any data is fed to it.
                pgpSignature.InitVerify(pgpPublicKey);

                byte[] bytes = new byte[1048576];
                int chunkSize;
                // The data is hashed in 1 MiB chunks from its current position to the end. Bytes
                // before that position are not covered.
                while ((chunkSize = dataStream.Read(bytes, 0, bytes.Length)) > 0) {
                    pgpSignature.Update(bytes, 0, chunkSize);
                }

                // A false result means the data or the signature changed. It is reported as
                // SignatureBroken and does not throw.
                bool verificationResult = pgpSignature.Verify();

                if (verificationResult) {
                    LogMessage("Verification result is OK");
                    result.VerificationResult = SignatureCheckResult.SignatureVerified;
                }
                else {
                    LogMessage("Verification result is broken");
                    result.VerificationResult = SignatureCheckResult.SignatureBroken;
                }
            }
            else {
                // Any other packet type throws instead of returning a result code.
                throw new PGPException("Unknown message format: " + messageObj);
            }

            return result.VerificationResult;
        }

        /// <summary>
        /// Verify integrity of the signing of the data in <paramref name="detachedSignatureStream"/> using the provided <paramref name="dataStream"/> and public key available in <paramref name="keyStore"/>
        /// </summary>
        /// <param name="dataStream">the data that has been signed</param>        
        /// <param name="detachedSignatureStream">the detached signature</param>
        /// <param name="keyStore">the key store containing the public key used to create the signature</param>        
        /// <returns>result of the verification</returns>
        public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore) {

            // check parameters
            CheckEmptyParam(dataStream, "dataStream");
            // Null inputs are rejected before any parsing, so the error names the bad parameter.
            CheckEmptyParam(detachedSignatureStream, "detachedSignatureStream to be verified");
            CheckEmptyParam(keyStore, "keyStore");

            PgpSignature pgpSignature;
            object messageObj;
            DecryptionContext result;
            PgpPublicKey pgpPublicKey = null;

            // Armored and binary detached signatures are both accepted.
            Stream inputStream = PgpConversionHelper.GetDecodedStream(detachedSignatureStream);
            PgpObjectFactory objFactory = new PgpObjectFactory(inputStream);

            messageObj = null;

            try {
                messageObj = objFactory.NextPgpObject();
            }
            catch (IOException ex) {
                // Unparsable input is reported as non-PGP data rather than as a broken signature.
                throw new NonPGPDataException("The input is not a valid OpenPGP signed message", ex);
            }

            result = new DecryptionContext();

            if (messageObj is PgpSignatureList) {
                LogMessage("Verifying detached signature with key store");

                PgpSignatureList signatureList = (PgpSignatureList)messageObj;
                pgpSignature = null;
                pgpPublicKey = null;
                // The first signature whose key id is found in the store is verified. Any others
                // are ignored.
                for (int idx = 0; idx < signatureList.Count; ++idx) {
                    pgpSignature = signatureList[idx];
                    LogFormatted("Signature created with key id {0}", KeyPairInformation.KeyIdToHex(pgpSignature.KeyId));
                    pgpPublicKey = GetPublicKeyFromKeyStore(keyStore, pgpSignature.KeyId);
                    if (pgpPublicKey != null) {
                        break;
                    }
                }

                // If the store holds none of the signing keys, the data is never read.
                if (pgpPublicKey == null) {
                    LogMessage("No matching public key founds!");
                    result.VerificationResult = SignatureCheckResult.PublicKeyNotMatching;
                    return result.VerificationResult;
                }

                // The signature is initialised with the matched key before any data is fed to it.
                pgpSignature.InitVerify(pgpPublicKey);

                byte[] bytes = new byte[1048576];
                int chunkSize;
                // The data is read from its current position to the end, in 1 MiB chunks.
                while ((chunkSize = dataStream.Read(bytes, 0, bytes.Length)) > 0) {
                    pgpSignature.Update(bytes, 0, chunkSize);
                }

                // A failed check gives SignatureBroken rather than an exception.
                bool verificationResult = pgpSignature.Verify();

                if (verificationResult) {
                    LogMessage("Verification result is OK");
                    result.VerificationResult = SignatureCheckResult.SignatureVerified;
                }
                else {
                    LogMessage("Verification result is broken");
                    result.VerificationResult = SignatureCheckResult.SignatureBroken;
                }
            }
            else {
                // Any packet type other than a signature list throws.
                throw new PGPException("Unknown message format: " + messageObj);
            }

            return result.VerificationResult;
        }

        /// <summary>
        /// If publicKey names an existing file, the file overload is used. Otherwise the string is
        /// taken as key text. OpenKeySource is also applied to signedString, so a signed string
        /// that happens to match an existing path would be read from that file.
        /// </summary>
        public SignatureCheckResult VerifyString(string signedString, string publicKey, out string plainText) {

            if (File.Exists(publicKey)) {
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);
            }
            else {
                using (Stream signedStream = PgpConversionHelper.OpenKeySource(signedString, "signedString")) {
                    // The initial 1 MiB capacity only reserves space. The stream still grows if
                    // the extracted content is larger.
                    using (MemoryStream outputStream = new MemoryStream(1048576)) {
                        using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKey, "publicKey")) {
                            SignatureCheckResult result = VerifyStream(signedStream, publicKeyStream, outputStream);

                            // The extracted content is decoded to a string after verification,
                            // from whatever VerifyStream wrote.
                            plainText = PgpConversionHelper.MemoryStreamToString(outputStream);

                            return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This overload verifies the message and throws away the signed content.
        /// </summary>
        public SignatureCheckResult VerifyString(string signedString, string publicKey) {

            if (File.Exists(publicKey)) {
                string plainText;
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);
            }
            else {
                using (Stream signedStream = PgpConversionHelper.OpenKeySource(signedString, "signedString")) {
                    // DiscardStream absorbs the extracted content, because the caller only wants
                    // the result.
                    using (DiscardStream outputStream = new DiscardStream()) {
                        using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKey, "publicKey")) {
                            SignatureCheckResult result = VerifyStream(signedStream, publicKeyStream, outputStream);

                            return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Here the signed string is encoded as UTF-8, while the Stream overloads use ASCII. This
        /// differs for signed text containing non-ASCII characters.
        /// </summary>
        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore, out string plainText) {

            Stream signedStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));

            MemoryStream outputStream = new MemoryStream(1048576);
            SignatureCheckResult result = VerifyStream(signedStream, keyStore, outputStream);

            // convert the plain text from the stream to string
            byte[] plainTextData = outputStream.ToArray();
            // The extracted content is decoded as UTF-8. Content in another encoding would come
            // back altered.
            plainText = Encoding.UTF8.GetString(plainTextData, 0, plainTextData.Length);

            return result;
        }

        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore) {
            // The message is encoded as UTF-8 and verified against the key store. The content is
            // discarded.
            Stream signedStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));

            DiscardStream outputStream = new DiscardStream();

            SignatureCheckResult result = VerifyStream(signedStream, keyStore, outputStream);

            return result;
        }

        /// <summary>
        /// The signed text is encoded as ASCII, which suits armored messages. The caller's key
        /// stream is not disposed.
        /// </summary>
        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream) {

            Stream signedStream = new MemoryStream(PgpConversionHelper.EncodeAscii(signedString));

            DiscardStream outputStream = new DiscardStream();

            return VerifyStream(signedStream, publicKeyStream, outputStream);
        }

        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream, out string plainText) {

            // The signed text is encoded as ASCII, as in the overload above.
            Stream signedStream = new MemoryStream(PgpConversionHelper.EncodeAscii(signedString));

            MemoryStream outputStream = new MemoryStream(1048576);

            SignatureCheckResult result = VerifyStream(signedStream, publicKeyStream, outputStream);

            byte[] plainTextData = outputStream.ToArray();
            // DecodeUtf8Bytes turns the extracted bytes back into text.
            plainText = PgpConversionHelper.DecodeUtf8Bytes(plainTextData);

            return result;
        }

        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore) {
            // Despite the name VerifyStream, no content is returned here. The call is delegated to
            // the variant that discards it.
            return VerifyStreamWithoutExtracting(dataFileStream, keyStore);
        }

        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream) {
            // No content is kept. Only the signature result matters here.
            Stream outputStream = new DiscardStream();
            return VerifyStream(dataFileStream, publicKeyStream, outputStream);
        }

        /// <summary>
        /// Verifies a signed file and leaves the signed object intact.
        /// </summary>
        /// <param name="dataFileStream">the stream that contains the signed file</param>
        /// <param name="publicKeyStream">the public key used to verify the signature</param>
        /// <param name="privateKeyStream">the private key used to decrypt encrypted layers</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns>result of the verification</returns>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream, Stream privateKeyStream, string privateKeyPassword) {
            // The private key lets the signature be checked inside encrypted layers, while the
            // content is discarded.
            Stream outputStream = new DiscardStream();
            return VerifyStreamCore(dataFileStream, publicKeyStream, outputStream, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Without a private key stream, encrypted input throws FileIsEncryptedException instead of
        /// being verified.
        /// </summary>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream) {
            using (Stream outputStream = new DiscardStream()) {
                // null output
                return VerifyStreamCore(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
            }
        }

        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputStream) {
            // Passing null for the private key disables decryption of encrypted layers.
            return VerifyStreamCore(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
        }

        public SignatureCheckResult VerifyStream(Stream dataFileStream, string publicKeyFile, Stream outputStream) {

            // The key is accepted as a path or as inline key text, and it stays open for the whole
            // verification.
            using (Stream publicKeyStream = PgpConversionHelper.OpenKeySource(publicKeyFile, "publicKeyFile")) {
                return VerifyStreamCore(dataFileStream, publicKeyStream, outputStream, null, String.Empty);
            }
        }

        internal SignatureCheckResult VerifyStreamCore(Stream inputStream, Stream publicKeyStream, Stream outputStream, Stream privateKeyStream, String privateKeyPassword) {

            // After decoding, armored input shows up as an ArmoredInputStream. This is what the
            // cleartext check below relies on.
            inputStream = PgpConversionHelper.GetDecodedStream(inputStream);
            object messageObj;
            DecryptionContext result;

            // check for ArmoredInputStream cleartext
            if (inputStream is ArmoredInputStream) {
                ArmoredInputStream armoredInput = (ArmoredInputStream)inputStream;

                // A cleartext-signed message has no packet structure at the start, so it must be
                // sent to ClearTextReader before the packet factory tries to parse it.
                if (armoredInput.IsClearText()) {
                    LogMessage("This is a cleartext (unencrypted) signed message");
                    ClearTextReader ct = new ClearTextReader();
                    SignatureCheckResult verifyResult;
                    try {
                        verifyResult = ct.verifyClearText(armoredInput, null, publicKeyStream, outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException) {
                        verifyResult = SignatureCheckResult.SignatureBroken;
                    }
                    return verifyResult;
                }
            }

            PgpObjectFactory objFactory = new PgpObjectFactory(inputStream);

            messageObj = null;

            try {
                // Unparsable input throws NonPGPDataException rather than returning a result code.
                messageObj = objFactory.NextPgpObject();
            }
            catch (IOException ex) {
                throw new NonPGPDataException("The input is not a valid OpenPGP signed message", ex);
            }

            // the first object might be a PGP marker packet.
            if (messageObj is PgpMarker) {
                LogMessage("Skipping first packet - PGP marker");
                messageObj = objFactory.NextPgpObject();
            }


            result = new DecryptionContext();

            // Encrypted input is decrypted only when a private key stream is given. The public key
            // stream is passed along so that signatures inside the encrypted data can be checked.
            if (messageObj is PgpEncryptedDataList && privateKeyStream != null) {
                PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)messageObj;
                DecryptWithKeyStore(encryptedList, true, result, null, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
            }
            else if (messageObj is PgpCompressedData) {
                // Only in this branch is a SignatureException turned into SignatureBroken. In the
                // one-pass and signature-list branches it propagates.
                try {
                    ReadCompressedData((PgpCompressedData)messageObj, true, result, null, publicKeyStream, outputStream);
                }
                catch (Org.BouncyCastle.Security.SignatureException) {
                    result.VerificationResult = SignatureCheckResult.SignatureBroken;
                }
            }
            else if (messageObj is PgpOnePassSignatureList) {
                PgpOnePassSignatureList onePassList = (PgpOnePassSignatureList)messageObj;
                VerifyOnePassSignedData(onePassList, objFactory, null, publicKeyStream, outputStream, result);
            }
            else if (messageObj is PgpSignatureList) {
                PgpSignatureList signatureList = (PgpSignatureList)messageObj;
                VerifySignedData(signatureList, objFactory, null, publicKeyStream, outputStream, result);
            }
            else if (messageObj is PgpLiteralData) {
                PgpLiteralData literalData = (PgpLiteralData)messageObj;
                // Literal data with no signature only copies the content. The result stays at the
                // DecryptionContext default.
                WriteLiteralData(literalData, outputStream);
            }
            else if (messageObj is PgpEncryptedDataList) {
                throw new FileIsEncryptedException("The data is encrypted");
            }
            else {
                throw new NonPGPDataException("Unknown message format: " + messageObj);
            }

            // The helper methods record their outcome in result, and this method returns it.
            return result.VerificationResult;
        }

        /// <summary>
        /// Verifies the digital signature on the signed file. The file is left intact. The verification may be performed with a private key from the key store to open encrypted layers
        /// </summary>
        /// <param name="dataFileStream">the stream that contains the signed file</param>
        /// <param name="keyStore">the key store that contains the public key for verification and optionally the private key to decrypt layers of the file </param>
        /// <param name="privateKeyPassword">the password to decrypt the encrypted layers if any</param>
        /// <returns>result of the verification</returns>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore, String privateKeyPassword) {
            // The same store supplies the private key for decryption and the public key for
            // verification. The content is discarded.
            return VerifyStreamWithKeyStoreCore(dataFileStream, keyStore, new DiscardStream(), privateKeyPassword);
        }

        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputStream) {
            // An empty password is passed. If the store's private key needs a real password,
            // encrypted layers will fail to open.
            return VerifyStreamWithKeyStoreCore(dataFileStream, keyStore, outputStream, string.Empty);
        }

        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore) {
            DiscardStream outputStream = new DiscardStream();
            // No content is kept and no password is given, so this suits signed messages that are
            // not encrypted.
            return VerifyStreamWithKeyStoreCore(dataFileStream, keyStore, outputStream, String.Empty);
        }

        /// <summary>
        /// Verify if the input <paramref name="inputStream"/> stream contains a digital signature and write the plain text content to <paramref name="outputStream"/>. The public key of the sender is found in <paramref name="keyStore"/>. To decrypt any encrypted layers in the file the private key available in <paramref name="keyStore"/> and <paramref name="privateKeyPassword"/> are used.
        /// </summary>
        /// <param name="inputStream">the stream that contains the signed file</param>
        /// <param name="keyStore">the key store with the public key used to verify the signature and the private key used to decrypt</param>
        /// <param name="outputStream">the stream where the plain text content is written</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns>result of the verification</returns>
        internal SignatureCheckResult VerifyStreamWithKeyStoreCore(Stream inputStream, KeyStore keyStore, Stream outputStream, String privateKeyPassword) {

            // After decoding, armored input shows up as an ArmoredInputStream. This is what the
            // cleartext check below relies on.
            inputStream = PgpConversionHelper.GetDecodedStream(inputStream);
            object messageObj;
            DecryptionContext result;

            // check for ArmoredInputStream cleartext
            if (inputStream is ArmoredInputStream) {
                ArmoredInputStream armoredInput = (ArmoredInputStream)inputStream;

                // A cleartext message must be handled before the packet factory, which cannot
                // parse its leading text.
                if (armoredInput.IsClearText()) {
                    LogMessage("This is a cleartext (unencrypted) signed message");
                    ClearTextReader ct = new ClearTextReader();
                    SignatureCheckResult verifyResult;
                    try {
                        // For cleartext, the key comes from the store, so no public key stream is
                        // passed.
                        verifyResult = ct.verifyClearText(armoredInput, keyStore, null, outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException) {
                        verifyResult = SignatureCheckResult.SignatureBroken;
                    }
                    return verifyResult;
                }
            }

            PgpObjectFactory objFactory = new PgpObjectFactory(inputStream);

            messageObj = null;

            try {
                messageObj = objFactory.NextPgpObject();
            }
            catch (IOException ex) {
                // Parse failures of the first packet throw NonPGPDataException.
                throw new NonPGPDataException("The input is not a valid OpenPGP signed message", ex);
            }

            // the first object might be a PGP marker packet.
            if (messageObj is PgpMarker) {
                // A single leading marker packet is skipped before the message type is tested.
                LogMessage("Skipping first packet - PGP marker");
                messageObj = objFactory.NextPgpObject();
            }

            result = new DecryptionContext();

            // Unlike VerifyStreamCore, this try covers every branch. A signature exception from
            // any message type gives SignatureBroken.
            try {
                if (messageObj is PgpEncryptedDataList) {
                    PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)messageObj;
                    // Encrypted data is always attempted here, because the store supplies the
                    // private key. No key stream is passed.
                    DecryptWithKeyStore(encryptedList, true, result, keyStore, null, privateKeyPassword, null, outputStream);
                }
                else if (messageObj is PgpCompressedData) {
                    ReadCompressedData((PgpCompressedData)messageObj, true, result, keyStore, null, outputStream);
                }
                else if (messageObj is PgpOnePassSignatureList) {
                    PgpOnePassSignatureList onePassList = (PgpOnePassSignatureList)messageObj;
                    VerifyOnePassSignedData(onePassList, objFactory, keyStore, null, outputStream, result);
                }
                else if (messageObj is PgpSignatureList) {
                    PgpSignatureList signatureList = (PgpSignatureList)messageObj;
                    VerifySignedData(signatureList, objFactory, keyStore, null, outputStream, result);
                }
                else if (messageObj is PgpLiteralData) {
                    PgpLiteralData literalData = (PgpLiteralData)messageObj;
                    WriteLiteralData(literalData, outputStream);
                }
                else {
                    // An unknown first packet throws PGPException, whereas VerifyStreamCore throws
                    // NonPGPDataException for the same case.
                    throw new PGPException("Unknown message format: " + messageObj);
                }
            }
            catch (Org.BouncyCastle.Security.SignatureException ex) {
                LogMessage("Signature exception = " + ex);
                // The failure is logged and returned as SignatureBroken, not rethrown.
                result.VerificationResult = SignatureCheckResult.SignatureBroken;
                return result.VerificationResult;
            }

            return result.VerificationResult;
        }

        #endregion
    }
}
