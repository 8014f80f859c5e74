using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;

namespace CalvoRia.Pgp {
    /// <summary>
    /// PGP library for Windows snf Windows Phone 8
    /// </summary>
    public partial class PGPLib {

        #region Methods

        /// <summary>
        /// <para>Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.</para>
        /// <para>The plain text message can be extracted from the returned message without verification.</para>
        /// <para>This method produce resulting message using OpenPGP version 3 which is preferred method when dealing with additional tools like (PHP, OpenSSL, .NET libs etc). It is also known 
        /// as GnuPG 1.x compatible method.</para>
        /// </summary>
        /// <param name="stringToSign">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="privateKeyStream">A stream with the OpenPGP binary formatted secret key packets.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        /// <example>
        /// <code language="cs">
        ///             PGPLib pgp = new PGPLib();
        /// pgp.Compression = CompressionAlgorithm.BZip2;	//default is ZIP
        /// 
        /// string sigV3 = pgp.SignStringV3("This library can use both PGP3 and PGP4 signatures", @"SECRET_KEY.asc", "passphrase");
        /// 
        /// Console.WriteLine(sigV3);
        /// 
        /// </code>
        /// </example>
        public string SignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword) {
            // This buffer collects the armored output and is read back only after both using
            // blocks close, so the armor trailer and any compressed-stream end are already written
            // by the time it is turned into a string.
            MemoryStream outStream = new MemoryStream ();
            // The message is signed as its UTF-8 bytes, so a verifier must hash the same UTF-8
            // encoding to get a match. For example, "é" is two bytes here, not one.
            using (Stream inStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign))) 
            {
                // Disposing the armored stream at the end of this block writes the armor footer.
                // Because of that, the return at the bottom must stay outside this block.
                using (ArmoredOutputStream aOut = new ArmoredOutputStream(outStream))
                {
                
                    // Set header
                    SetAsciiVersionHeader(aOut);

                    // The key is chosen and checked before anything is written to the output. A
                    // missing or unusable key therefore fails without leaving a half-built message
                    // behind.
                    PgpSecretKey pgpSec = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    // The password is used twice: once to pick the secret key and once to unlock
                    // it. A wrong password surfaces here, before any output is written.
                    PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(pgpSec, privateKeyPassword);

                    // The signature algorithm comes from the key itself, while the hash comes from
                    // the instance setting. Its name is passed as a string and parsed back, so the
                    // setting's names must match what ParseHashAlgorithm accepts.
                    PgpSignatureGenerator sGen = new PgpSignatureGenerator(pgpSec.PublicKey.Algorithm, BaseLib.ParseHashAlgorithm(this.hash.ToString()));

                    // The signature is created as a binary-document signature, not a text
                    // signature. The bytes are hashed exactly as given, with no line-ending
                    // normalisation.
                    sGen.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                    PgpSignatureSubpacketGenerator spGen;

					// Each pass replaces the hashed subpackets set by the pass before it. As a
					// result, only the last user id returned by the key is carried in the
					// signature. A key with no user ids leaves the hashed subpackets unset.
					foreach (string uid in pgpSec.PublicKey.GetUserIds())
                    {
                        spGen = new PgpSignatureSubpacketGenerator();
                        Debug("Signing with User Id {0}", uid);
                        spGen.SetSignerUserId(false, uid);
                        sGen.SetHashedSubpackets(spGen.Generate());
                    } 


                    // The compression algorithm is taken from the key's own preferences, not from
                    // any instance setting. The same key therefore always yields the same
                    // compression choice.
                    CompressionAlgorithmTag type = PreferredCompression(pgpSec.PublicKey);
                    // The compressed-data generator is created even when compression is off. The
                    // cGen.Close() call further down must stay harmless in that case, because Open
                    // was never called on it.
                    PgpCompressedDataGenerator cGen = new PgpCompressedDataGenerator(type);
                    BcpgOutputStream bOut = null;
                    // With no compression, the packets go straight into the armor. Otherwise they
                    // go through the compressor, which itself writes into the armor.
                    if (type.Equals(CompressionAlgorithmTag.Uncompressed)) {
                        Debug("No compression used");
                        bOut = new BcpgOutputStream(aOut);
                    } else {
                        Debug("Compression used is {0}", type.ToString());
                        bOut = new BcpgOutputStream(cGen.Open(aOut));
                    }


                    // The whole input is copied here while it is being hashed. The literal packet
                    // needs its length before it is written, and the signature packet has to be
                    // written first.
                    MemoryStream ms = new MemoryStream();

                    // Read the input data, update the signature as we read it
                    byte[] buf = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                    // The loop reads in chunks of 1,048,576 bytes (1 MiB). Both the copy and the
                    // hash receive exactly the bytes read, so a short final read is handled
                    // correctly.
                    Int32 read;
                    while ((read = inStream.Read(buf, 0, buf.Length)) > 0) {
                        ms.Write(buf, 0, read);
                        // The hash is fed the same bytes that are copied into ms. What is signed
                        // is exactly what ends up in the literal packet.
                        sGen.Update(buf, 0, read);
                    }

                    // The signature packet is written before the literal data, in the version-3
                    // style where the signature comes first. Changing this order would change the
                    // message layout that readers expect.
                    sGen.Generate().Encode(bOut);

                    PgpLiteralDataGenerator lGen = new PgpLiteralDataGenerator();
                    // ms.Position equals the total number of bytes written so far, so it serves as
                    // the literal length. For example, "abc" gives 3. The packet is marked as text
                    // ('t') and given a fixed file name.
                    Stream lOut = lGen.Open(bOut, 't', "text.txt", ms.Position, DateTime.UtcNow);
                    // ms is positioned at its end at this point. WriteLiteralData has to read from
                    // the start of ms to emit the bytes that were counted.
                    BaseLib.WriteLiteralData(lOut, ms);
                    // The literal generator is closed first, then the compressor. The inner packet
                    // must end before the compressed stream that wraps it.
                    lGen.Close();

                    cGen.Close();
                }
            }
            // The text is decoded as ASCII. This holds because armored output only ever contains
            // ASCII characters.
            return BaseLib.AsciiGetString(outStream);

        }

        /// <summary>
        /// <para>Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.</para>
        /// <para>The plain text message can be extracted from the returned message without verification.</para>
        /// <para>This method produce resulting message using OpenPGP version 3 which is preferred method when dealing with additional tools like (PHP, OpenSSL, .NET libs etc). It is also known 
        /// as GnuPG 1.x compatible method.</para>
        /// </summary>
        /// <param name="stringToSign">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="privateKey">File or ASCII armored PGP formated key block containing the pritave key to use. If file such is not found, the method interpret the string as actual key.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        /// <example>
        ///<code lang="cs">
        /// 	PGPLib pgp = new PGPLib();
        /// pgp.Compression = CompressionAlgorithm.BZip2;	//default is ZIP
        /// string sigV3 = pgp.SignStringV3("This library can use both PGP3 and PGP4 signatures", @"SECRET_KEY.asc", "passphrase");
        /// 
        /// Console.WriteLine(sigV3);
        /// 
        /// </code>
        /// </example>
        public string SignStringV3(string stringToSign, string privateKey, string privateKeyPassword) 
        {
			// If the string names an existing file, that file is read. Otherwise the string itself
			// is taken as key material, encoded as ASCII. A path that does not exist is therefore
			// parsed as a key and fails as such.
			if (File.Exists(privateKey))
            {
                using (Stream keyStream = File.OpenRead(privateKey))
                {
                    // The return sits inside the using block, so the file stays open until signing
                    // has finished.
                    return SignStringV3(stringToSign, keyStream, privateKeyPassword);
                }

            } 
            else 
            {
                // The key text is turned into bytes with ASCII encoding. This is enough for
                // armored key blocks, which are ASCII by construction.
                using(Stream keyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey))) 
                {
                    return SignStringV3(stringToSign, keyStream, privateKeyPassword);
                }
            }

        }

        /// <summary>
        /// <para>Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.</para>
        /// <para>The plain text message can be extracted from the returned message without verification.</para>
        /// </summary>
        /// <param name="message">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="privateKey">File or ASCII armored PGP formated key block containing the pritave key to use. If file such is not found, the method interpret the string as actual key.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        public string SignString(string message, string privateKey, string privateKeyPassword) 
        {
			// Same file-or-text rule as the other overloads: an existing path wins, and anything
			// else is parsed as key text.
			if (File.Exists(privateKey))
			{
                // The file branch passes a FileInfo and leaves opening and closing the file to
                // that overload.
                return SignString(message, new FileInfo(privateKey), privateKeyPassword);
            }
            else
            {
                using (Stream keyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
                {
                    return SignString(message, keyStream, privateKeyPassword);
                }
                
            }
            
           

        }


        /// <summary>
        /// Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.
        /// The plain text message can be extracted from the returned message without verification.
        /// </summary>
        /// <param name="stringToSign">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="keyStore">The KeyStore containing the public key.</param>
        /// <param name="privateKeyUserId">The User Id associated with the key to use.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) 
        {

            // The key store is checked before any key stream is built from it.
            CheckEmptyParam(keyStore, "keyStore");
            // This stream is built from the key store and holds only what that lookup returns. It
            // is not disposed here.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            return SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }


        /// <summary>
        /// Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.
        /// The plain text message can be extracted from the returned message without verification.
        /// </summary>
        /// <param name="stringToSign">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="keyStore">The KeyStore containing the public key.</param>
        /// <param name="privateKeyId">The Key Id associated with the key to use.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) 
        {

            // The key store is checked before it is searched by key id.
            CheckEmptyParam(keyStore, "keyStore");
            // This stream is built by key id rather than by user id. It is not disposed here.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            return SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// <para>Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.</para>
        /// <para>The plain text message can be extracted from the returned message without verification.</para>
        /// <para>This method produce resulting message using OpenPGP version 3 which is preferred method when dealing with additional tools like (PHP, OpenSSL, .NET libs etc). It is also known 
        /// as GnuPG 1.x compatible method.</para>
        /// </summary>
        /// <param name="stringToSign">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="keyStore">The KeyStore containing the public key.</param>
        /// <param name="privateKeyId">The Key Id associated with the key to use.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) 
        {

            // The key store is checked before it is searched by key id.
            CheckEmptyParam(keyStore, "keyStore");
            // The stream is not disposed here. It lives only as long as this call needs it.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }
        
        /// <summary>
        /// <para>Clear signs a text message using the supplied OpenPGP private key, stores the new signed message to X.</para>
        /// <para>The plain text message can be extracted from the returned message without verification.</para>
        /// <para>This method produce resulting message using OpenPGP version 3 which is preferred method when dealing with additional tools like (PHP, OpenSSL, .NET libs etc). It is also known 
        /// as GnuPG 1.x compatible method.</para>
        /// </summary>
        /// <param name="stringToSign">The text containing the message to sign. Usually this is the message to sign.</param>
        /// <param name="keyStore">(optional) The KeyStore containing the public key.</param>
        /// <param name="privateKeyUserId">The User Id associated with the key to use.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <returns>The text containing the signed message. The signature can be verified with no secret key and the original plain text can be obtained without
        ///  using the secret key in this method too.</returns>
        public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) 
        {

            // The key store is checked before it is searched by user id.
            CheckEmptyParam(keyStore, "keyStore");
            // The stream is built by user id and then handed to the stream-based V3 signer.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Create a signature and puts that signarute is the supplied output stream. 
        /// The original signed data is not included in the output stream. 
        /// </summary>
        /// <param name="fileStream">The original data that need to be signed.</param>
        /// <param name="keyStore">(optional)The KeyStore containing the key to use for signing.</param>
        /// <param name="userId">The User ID associated with the key to be used. If Null then the first available and usable key is used
        /// from the supplied KeyStore.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <param name="outStream">(optional) The out put stream in wich the signature is to be stored.</param>
        /// <param name="asciiArmor">If true the outputed signature file is formated using the OpenPGP ascii 
        /// armor. If false the signtaure is set as binary data.</param>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied UserID.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, string userId, string privateKeyPassword,  Stream outStream, bool asciiArmor) 
        {
            // The key store is checked before the user-id lookup. The signing itself is done by
            // the stream-based overload.
            CheckEmptyParam(keyStore, "keyStore");
            // The key is looked up by user id, and the result is passed on as a key stream.
            Stream privateKeyStream = createPrivateRingStream(keyStore, userId);
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);

        }

        /// <summary>
        /// Create a signature and puts that signarute is the supplied output stream. 
        /// The original signed data is not included in the output stream.
        /// </summary>
        /// <param name="fileStream">The original data that need to be signed.</param>
        /// <param name="keyStore">(optional)The KeyStore containing the key to use for signing.</param>
        /// <param name="keyId">The key id associated with the key to be used. If Null then the first available and usable key is used
        /// from the supplied KeyStore.</param>
        /// <param name="privateKeyPassword">The password for the supplied key.</param>
        /// <param name="outStream">(optional) The out put stream in wich the signature is to be stored.</param>
        /// <param name="asciiArmor">If true the outputed signature file is formated using the OpenPGP ascii 
        /// armor. If false the signtaure is set as binary data.</param>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied keyid.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, long keyId, string privateKeyPassword, Stream outStream, bool asciiArmor) 
        {
            // The key store is checked before the key-id lookup.
            CheckEmptyParam(keyStore, "keyStore");
            // The key is looked up by key id, and the result is passed on as a key stream.
            Stream privateKeyStream = createPrivateRingStream(keyStore, keyId);
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);

        }

        /// <summary>
        /// Create a signature and puts that signarute is the supplied output stream. 
        /// The original signed data is not included in the output stream. 
        /// </summary>
        /// <param name="dataStream">The original data that need to be signed.</param>
        /// <param name="privateKeyStream">The Stream to the binary encoded secret key</param>
        /// <param name="privateKeyPassword">The secret key password/pass phrase.</param>
        /// <param name="outStream">(optional) The out put stream in wich the signature is to be stored.</param>
        /// <param name="asciiArmor">If true the outputed signature file is formated using the OpenPGP ascii 
        /// armor. If false the signtaure is set as binary data.</param>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied UserID.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor) 
        {

            // The data stream is rewound before hashing, so a memory stream that was just filled
            // is signed from its first byte.
            RewindMemoryStream(dataStream);

            // aOut keeps the caller's original stream. outStream is then reassigned to the armor
            // wrapper, so every later write goes through the armor.
            Stream aOut = null;
            if (asciiArmor)
            {
                aOut = outStream;
                // From this point on, outStream refers to the armor wrapper, not to the stream the
                // caller passed in.
                outStream = new ArmoredOutputStream(aOut);

                // Set header
                SetAsciiVersionHeader(outStream);
            }

            // The key is chosen and unlocked before anything is hashed or written, so a bad key or
            // password fails early.
            PgpSecretKey pgpSec = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(pgpSec, privateKeyPassword);

            // The key id is logged in hex so it can be matched against the key used by the
            // verifier.
            Debug("Signing with private key {0}", KeyPairInformation.KeyIdToHex(pgpPrivKey.KeyId));
            Debug("Signature has is {0}", this.hash.ToString());

			// The hash comes from the instance setting, parsed from its name.
			HashAlgorithmTag hashAlgorithm = BaseLib.ParseHashAlgorithm(this.hash.ToString());

			// In PGP 2 compatible mode, the configured hash is ignored and MD5 is always used.
			if (pgp2Compatible)
			{
				hashAlgorithm = HashAlgorithmTag.MD5;
			}

			// This is a version-3 signature generator, which is what produces the detached v3
			// output.
			PgpV3SignatureGenerator signatureV3Generator = new PgpV3SignatureGenerator(pgpSec.PublicKey.Algorithm, hashAlgorithm);

            // The signature is created as a binary-document signature, so the data bytes are
            // hashed unchanged.
            signatureV3Generator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // Read the input data, update the signature as we read it
            byte[] buf = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
            // The data is read in 1 MiB chunks, and only the bytes actually read are hashed. An
            // empty stream still produces a signature, over zero bytes.
            Int32 read;
            while ((read = dataStream.Read(buf, 0, buf.Length))>0) 
            {
         		signatureV3Generator.Update(buf, 0, read);
            }

            // Only the signature packet is written. The signed data itself is never copied into
            // the output.
            signatureV3Generator.Generate().Encode(outStream);

            // The stream is flushed before the armor is closed, so no buffered signature bytes are
            // lost.
            outStream.Flush();

            // The armor is closed only when this method created it. The caller's own stream is
            // never closed here.
            if (asciiArmor)
            {
                // This writes the armor footer into the caller's stream.
                BaseLib.CloseAsciiStream(outStream);
            }


        }


        /// <summary>
        /// Returns OpenPGP ASCII formated detached signature for the specified string message.
        /// </summary>
        /// <param name="stringToSign">The (plain text) string to sign.</param>
        /// <param name="privateKeyStream">The Stream to the ASCII armored secret key.</param>
        /// <param name="privateKeyPassword">The password for the given secret key.</param>
        /// <returns>OpenPGP ASCII armored detached signtature as string.</returns>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied UserID.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword) {

            // The string is signed as its UTF-8 bytes. A verifier must use the same encoding to
            // get a match.
            using (Stream stringToSignStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream sigOutStream = new MemoryStream())
            {
                // The signature is always armored here, because the result is returned as text.
                this.DetachedSignStream(stringToSignStream, privateKeyStream, privateKeyPassword,sigOutStream, true);

                // The armored signature is ASCII, so decoding it as ASCII loses nothing.
                return BaseLib.AsciiGetString(sigOutStream);
            }
        }


        /// <summary>
        /// Returns OpenPGP ASCII formated detached signature for the specified string message.
        /// </summary>
        /// <param name="stringToSign">The (plain text) string to sign.</param>
        /// <param name="privateKeyFile">The filepath or ASCII armored secret key to use for signing.</param>
        /// <param name="privateKeyPassword">The password for the given secret key. If filepath does
        /// not exists, the method evaluates the string as actual key data</param>
        /// <returns>OpenPGP ASCII armored detached signtature as string.</returns>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied UserID.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public string DetachedSignString(string stringToSign, string privateKeyFile, string privateKeyPassword) {

            // The key argument may be a file path or the key text itself. All three streams are
            // disposed once the signature has been read out.
            using (Stream privateKeyStream = BaseLib.ReadFileOrAsciiString(privateKeyFile, "privateKeyFile"))
            using (Stream stringToSignStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream sigOutStream = new MemoryStream())
            {
                // The signature is armored so that it can be returned as a string.
                this.DetachedSignStream(stringToSignStream, privateKeyStream, privateKeyPassword, sigOutStream, true);

                return BaseLib.AsciiGetString(sigOutStream);
            }
        }
        
        /// <summary>
        /// Returns OpenPGP ASCII formated detached signature for the specified string message.
        /// </summary>
        /// <param name="stringToSign">The (plain text) string to sign.</param>
        /// <param name="keyStore">The KeyStore containing the key form which to use for signing.</param>
        /// <param name="privateKeyUserId">The user id associated with secret key to use for signing.</param>
        /// <param name="privateKeyPassword">The password for the given secret key.</param>
        /// <returns>OpenPGP ASCII armored detached signtature as string.</returns>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied UserID.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword) 
        {

            // The key store is checked before any stream is created.
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream stringToSignStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream sigOutStream = new MemoryStream())
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                // The key stream is built from the key store and disposed when this block ends.
                this.DetachedSignStream(stringToSignStream, privateKeyStream, privateKeyPassword, sigOutStream, true);

                return BaseLib.AsciiGetString(sigOutStream);
            }

        }
        
        /// <summary>
        /// Returns OpenPGP ASCII formated detached signature for the specified string message.
        /// </summary>
        /// <param name="stringToSign">The (plain text) string to sign.</param>
        /// <param name="keyStore">The KeyStore containing the key form which to use for signing.</param>
        /// <param name="privateKeyId">The key id associated with secret key to use for signing.</param>
        /// <param name="privateKeyPassword">The password for the given secret key.</param>
        /// <returns>OpenPGP ASCII armored detached signtature as string.</returns>
        /// <exception cref="ArgumentException">The supplied KeyStore does not contain valid key that can be used for signing.</exception>
        /// <exception cref="PGPException">The supplied KeyStore does not have the key corresponding to the supplied UserID.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionFailedException">There is a problem decrypting the PGP private Key. Most likely due to invalid password supplied.</exception>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword) 
        {
            // The key store is checked before any stream is created.
            CheckEmptyParam(keyStore, "keyStore");

            using (Stream stringToSignStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream sigOutStream = new MemoryStream())
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                // The key stream is looked up by key id and disposed when this block ends.
                this.DetachedSignStream(stringToSignStream, privateKeyStream, privateKeyPassword, sigOutStream, true);

                return BaseLib.AsciiGetString(sigOutStream);
            }


        }

       
        /// <summary>
        /// Verifies message signtature using detached signature.
        /// Note: This method is NOT for parsing clear signed text messages. For clear signed texts there is no need for
        /// separate plain text and signtaure. Signatures in clear signed text is named "inline signatures".
        /// </summary>
        /// <param name="messageText">The original signed message</param>
        /// <param name="detachedSignature">OpenPGP ASCII armored detached signature</param>
        /// <param name="publicKeyStream">A steam to OpenPGP ASCII armored public key</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP formated detached signature.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream) 
        {
            // The message is hashed as UTF-8, which matches how the string signers encode their
            // input.
            Stream messageStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText));
            // The detached signature is expected as armored text, so it is read with ASCII
            // encoding.
            Stream detachedSignatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature));

            return DetachedVerifyStream(messageStream, detachedSignatureStream, publicKeyStream);

        }

        /// <summary>
        /// Verifies message signtature using detached signature.
        /// Note: This method is NOT for parsing clear signed text messages. For clear signed texts there is no need for
        /// separate plain text and signtaure. Signatures in clear signed text is named "inline signatures".
        /// </summary>
        /// <param name="messageText">The original signed message</param>
        /// <param name="detachedSignature">OpenPGP ASCII armored detached signature</param>
        /// <param name="publicKeyFile">A filepath to ASCII armored OpenPGP public key</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP formated detached signature.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, string publicKeyFile) 
        {

            // The message, the signature and the key are all disposed once the check returns.
            using (Stream messageStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText)))
            using (Stream detachedSignatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature)))
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                return DetachedVerifyStream(messageStream, detachedSignatureStream, publicKeyStream);
            }
        }

        /// <summary>
        /// Verifies message signtature using detached signature.
        /// Note: This method is NOT for parsing clear signed text messages. For clear signed texts there is no need for
        /// separate plain text and signtaure. Signatures in clear signed text is named "inline signatures".
        /// </summary>
        /// <param name="messageText">The original signed message</param>
        /// <param name="detachedSignature">OpenPGP ASCII armored detached signature.</param>
        /// <param name="keyStore">KeyStore containing the corresponding public key</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP formated detached signature.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore) 
        {
            // Same encodings as in the stream-key overload: UTF-8 for the message and ASCII for
            // the signature.
            Stream messageStream = new MemoryStream(Encoding.UTF8.GetBytes(messageText));
            Stream detachedSignatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature));

            return DetachedVerifyStream(messageStream, detachedSignatureStream, keyStore);

        }

        /// <summary>
        /// Verifies message signtature using detached signature.
        /// Note: This method is NOT for parsing clear signed data streams. For clear signed file streams there is no need for
        /// separate file and signtaure. Signatures in clear signed files is named "inline signatures".
        /// 
        /// For clear signatures use VerifyStream.
        /// </summary>
        /// <param name="dataStream">A stream containing the signed data</param>
        /// <param name="detachedSignatureStream">OpenPGP formated detached signature stream</param>
        /// <param name="publicKeyStream">The public key used to sign the data</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the arguments is null.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
		public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream) {

            // All three inputs are checked before any parsing starts.
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(detachedSignatureStream, "detachedSignatureStream");
            CheckEmptyParam(publicKeyStream, "publicKeyStream");

            // The decoder stream handles both armored and binary signature input.
            Stream signatureDecoderStream = BaseLib.GetDecoderStream(detachedSignatureStream);

            PgpObjectFactory objectFactory = new PgpObjectFactory(signatureDecoderStream);
            Object message = null;
            try
            {
                // Only the first packet is read. A signature input that does not begin with a
                // signature list is rejected below.
                message = objectFactory.NextPgpObject();
            }
            catch (IOException pgpFormatException)
            {
                // Parse failures are rethrown as NonPGPDataException, so callers can tell input
                // that is not OpenPGP apart from a bad signature.
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", pgpFormatException);
            }
            SignatureCheck signatureCheck = new SignatureCheck();
            if (message is PgpSignatureList)  
            {
                Debug("Found signature");

                PgpSignatureList signatureList = (PgpSignatureList)message;

				PgpSignature signature = null;
				PgpPublicKey key = null;

                // The signatures are tried in order, and the first one whose key can be found is
                // the one verified. Any later signatures are not checked.
                for (int index = 0; index < signatureList.Count; index++)
                {
                    signature = signatureList[index];
                    Debug("Detached signature for key ID {0}", KeyPairInformation.KeyIdToHex(signature.KeyId));

                    // The same key stream is handed to each lookup in this loop.
                    key = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                    if (null != key)
                    {
                        break;
                    }
                }

                // If no signature has a matching key, the result is a mismatch, not an exception.
                // The data stream is not read in that case.
                if (null == key)
                {
                    Debug("No matching public key found");
                    signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
                    return signatureCheck.result;
                }

                // Verification must be set up with the matched key before any data bytes are fed
                // in.
                signature.InitVerify(key);

                // Read the input data, update the signature as we read it
                int read;
                byte[] buf = new byte[BaseLib.DEFAULT_BUFFER_SIZE];

                // The data is hashed exactly as given, in 1 MiB chunks, with no rewinding. The
                // caller's stream position decides where hashing starts.
                while ((read = dataStream.Read(buf, 0, buf.Length)) > 0)
                {
                    signature.Update(buf, 0, read);

                }

                // A false result means the hash did not match, and it is reported as
                // SignatureBroken rather than thrown.
                if (signature.Verify())
                {
                    Debug("Signature verified");
                    signatureCheck.result = SignatureCheckResult.SignatureVerified;
                }
                else
                {
                    Debug("Signature cannot be verified. Probably is tampered.");
                    signatureCheck.result = SignatureCheckResult.SignatureBroken;
                }

            } 
            else 
            {
                // Any first packet other than a signature list is treated as an unknown format.
                throw new PGPException("Unknown message format: " + message);
            }
            return signatureCheck.result; ;

        }

        /// <summary>
        /// Verifies message signtature using detached signature and supplied key store.
        /// Note: This method is NOT for parsing clear signed data streams. For clear signed file streams there is no need for
        /// separate file and signtaure. Signatures in clear signed files is named "inline signatures".
        /// 
        /// For clear signatures use VerifyStream.
        /// </summary>
        /// <param name="dataStream">A stream containing the signed data</param>
        /// <param name="detachedSignatureStream">OpenPGP formated detached signature stream</param>
        /// <param name="keyStore">keystore containing the public key used to sign the data</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the arguments is null.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
		public SignatureCheckResult DetachedVerifyStream(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore) {
            // All three inputs are checked before any parsing starts.
            CheckEmptyParam(dataStream, "dataStream");
            CheckEmptyParam(detachedSignatureStream, "detachedSignatureStream");
            CheckEmptyParam(keyStore, "keyStore");

            Stream signatureDecoderStream = BaseLib.GetDecoderStream(detachedSignatureStream);

            // This overload is the same as the stream-key version, except that keys are looked up
            // in the key store.
            PgpObjectFactory objectFactory = new PgpObjectFactory(signatureDecoderStream);
            Object message = null;
            try
            {
                message = objectFactory.NextPgpObject();
            }
            catch (IOException pgpFormatException)
            {
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", pgpFormatException);
            }

            SignatureCheck signatureCheck = new SignatureCheck();
            if (message is PgpSignatureList) 
            {
                Debug("Detached signature found");

                PgpSignatureList signatureList = (PgpSignatureList)message;
                PgpSignature signature = null;
                PgpPublicKey key = null;

                // The first signature whose key id is found in the store wins, and any later
                // signatures are not checked.
                for (int index = 0; index < signatureList.Count; index++)
                {
                    signature = signatureList[index];
                    Debug("Detached signature for key ID {0}", KeyPairInformation.KeyIdToHex(signature.KeyId));

                    key = ReadPublicVerificationKey(keyStore, signature.KeyId);
                    if (null != key)
                    {
                        break;
                    }
                }

                // If no signature has a matching key, the result is PublicKeyNotMatching and the
                // data is never read.
                if (null == key)
                {
                    Debug("No matching public key found");
                    signatureCheck.result = SignatureCheckResult.PublicKeyNotMatching;
                    return signatureCheck.result;
                }

                signature.InitVerify(key);

                // Read the input data, update the signature as we read it
                int read;

                // The data is hashed in 1 MiB chunks, starting from the stream's current position.
                byte[] buf = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
                while ((read = dataStream.Read(buf, 0, buf.Length)) > 0)
                {
                    signature.Update(buf, 0, read);
                    
                }

                if (signature.Verify())
                {
                    Debug("Signature verified");
                    signatureCheck.result = SignatureCheckResult.SignatureVerified;
                }
                else
                {
                    Debug("Signature cannot be verified. Probably is tampered.");
                    signatureCheck.result = SignatureCheckResult.SignatureBroken;
                }

            } else 
            {
                throw new PGPException("Unknown message format: " + message);
            }
            return signatureCheck.result; ;

        }

        /// <summary>
        /// Verifies a clear signed message or binary signature and extracts the contents to a file or stream.
        /// </summary>
        /// <param name="signedString">A string containing the signed data. Also can contain PGP clear text signed message.</param>
        /// <param name="publicKey">File or ASCII armored PGP formated key block containing the public key to use. If file such is not found, the method interpret the string as actual key.</param>
        /// <param name="plainText">Output string containing the plain text only.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// Also extracts the original signed file in specified string output variable. If the original message is not armored(but clear) 
        /// the method returns the clear text message using UTF8 encoding without doing any conversions.</returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyString(string signedString, string publicKey, out string plainText) 
        {
			if (File.Exists(publicKey))
			{
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);

            } 
            else 
            {
                // Both the signed text and the key go through the file-or-text rule. The extracted
                // content is collected in memory.
                using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
                using (MemoryStream outStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE))
                using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
                {
                    SignatureCheckResult result = VerifyStream(encryptedStream, keyStream, outStream);
                    // The extracted content is decoded as ASCII here, while some other overloads
                    // decode it as UTF-8.
                    plainText = BaseLib.AsciiGetString(outStream);
                    return result;
                }

            } 
            
        }

        /// <summary>
        /// Verifies a clear signed message or binary signature.
        /// </summary>
        /// <param name="signedString">A string containing the signed data. Also can contain PGP clear text signed message.</param>
        /// <param name="publicKey">File or ASCII armored PGP formated key block containing the public key to use. If file such is not found, the method interpret the string as actual key.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// </returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyString(string signedString, string publicKey) 
        {
			// The file branch passes through the out overload and then discards the extracted
			// text.
			if (File.Exists(publicKey))
			{
                String plainText;
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);

            } 
            else 
            {
                using (Stream encryptedStream = BaseLib.ReadFileOrAsciiString(signedString, "signedString"))
                using (DummyStream outStream = new DummyStream())
                using (Stream keyStream = BaseLib.ReadFileOrAsciiString(publicKey, "publicKey"))
                {
                    return VerifyStream(encryptedStream, keyStream, outStream);
                }

            } 
            
        }

        /// <summary>
        /// Verifies a clear signed message or binary signature and extracts the contents to a file or stream.
        /// </summary>
        /// <param name="signedString">A string containing the signed data. Also can contain PGP clear text signed message.</param>
        /// <param name="keyStore">Key store containing the corresponding public key.</param>
        /// <param name="plainText">Output string containing the plain text only.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// Also extracts the original signed file in specified string output variable. If the original message is not armored(but clear) 
        /// the method returns the clear text message using UTF8 encoding without doing any conversions.</returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore, out string plainText) 
        {
            // The signed text is encoded as UTF-8 here, as in the stream-key overloads.
            Stream encryptedStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            // The initial capacity is 1 MiB and grows as needed.
            MemoryStream outStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE);

            SignatureCheckResult result = VerifyStream(encryptedStream, keyStore, outStream);
            byte[] data = outStream.ToArray();
            // The extracted content is decoded as UTF-8.
            plainText = Encoding.UTF8.GetString(data, 0, data.Length);

            return result;
        }

        /// <summary>
        /// Verifies a clear signed message or binary signature.
        /// </summary>
        /// <param name="signedString">A string containing the signed data. Also can contain PGP clear text signed message.</param>
        /// <param name="keyStore">Key store containing the corresponding public key.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// </returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyString(string signedString, KeyStore keyStore) 
        {
            Stream encryptedStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            // The extracted content goes to DummyStream because only the result is needed.
            DummyStream outStream = new DummyStream();

            SignatureCheckResult result = VerifyStream(encryptedStream, keyStore, outStream);

            return result;
        }

        /// <summary>
        /// Verify clear signed message or binary signature. 
        /// No extraction of plaint text included.
        /// </summary>
        /// <param name="signedString">A string containing the signed data. Also can contain PGP clear text signed message.</param>
        /// <param name="publicKeyStream">The public key used to sign the data.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// </returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream) 
        {
            // The signed text is read as UTF-8, and the content goes to DummyStream.
            Stream encryptionStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            return VerifyStream(encryptionStream, publicKeyStream, new DummyStream());
        }


        /// <summary>
        /// Verifies a clear signed message or binary signature using public key from the supplied filepath or ASCII armored key.
        /// </summary>
        /// <param name="signedString">A string containing the signed data. Also can contain PGP clear text signed message.</param>
        /// <param name="publicKeyStream">A stream containing the public key. This key should match the private key used to sign the message.</param>
        /// <param name="plainText">Output string containing the plain text only.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// Also extracts the original signed file in specified string output variable. If the original message is not armored(but clear) 
        /// the method returns the clear text message using UTF8 encoding without doing any conversions.</returns>
        /// <exception cref="ArgumentException">The supplied argument null or an empty string.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyString(string signedString, Stream publicKeyStream, out string plainText) {
            // The signed input is read as UTF-8, and the extracted bytes are decoded as UTF-8
            // below.
            Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            MemoryStream outStream = new MemoryStream(BaseLib.DEFAULT_BUFFER_SIZE);

            SignatureCheckResult result = VerifyStream(inputStream, publicKeyStream, outStream);
            var streamBytes = outStream.ToArray();
            plainText = BaseLib.UTF8GetString(streamBytes);

            return result;
        }

        /// <summary>
        /// Verifies the signature of the OpenPGP signed file. The file can be both clear signed and just signed binary file.
        /// </summary>
        /// <param name="dataFileStream">Input stream with the signed file</param>
        /// <param name="keyStore">KeyStore containing the corresponding public key</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore) {
            // The key-store check is done by the non-extracting path.
            return VerifyStreamWithoutExtracting(dataFileStream, keyStore);
        }

        /// <summary>
        /// Verify the signed OpenPGP file. 
        /// No output file extraction here.
        /// </summary>
        /// <param name="dataFileStream">Input stream with the signed file</param>
        /// <param name="publicKeyStream">Input stream containing a public key(key = matching the private key
        /// used to sign the original file), can contain binary OpenPGP data or ASCII armored key block</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream) 
        {

            // DummyStream takes the place of an output stream so that the content is discarded.
            return VerifyStream(dataFileStream, publicKeyStream, new DummyStream());
        }

        /// <summary>
        /// Verifies the signture of a combined signed &amp; encrypted message.
        /// No output file extraction here.
        /// </summary>
        /// <param name="dataFileStream">The Stream of combined signed &amp; encrypted message.</param>
        /// <param name="publicKeyStream">Public key used for verification.</param>
        /// <param name="privateKeyStream">Private key used for decryption.</param>
        /// <param name="privateKeyPassword">Password for the private key.</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, Stream publicKeyStream, Stream privateKeyStream, String privateKeyPassword) 
        {

            // The private key is passed so that the encrypted-data branch in InternalVerifyStream
            // can be reached.
            return InternalVerifyStream(dataFileStream, publicKeyStream, new DummyStream(), privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// Verify the signed OpenPGP file. 
        /// No output file extraction here.
        /// </summary>
        /// <param name="dataFileStream">Input stream with the signed file</param>
        /// <param name="publicKeyStream">Input stream containing a public key(key = matching the private key
        /// used to sign the original file), can contain binary OpenPGP data or ASCII armored key block</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream) {
            using (Stream outputStream = new DummyStream())
            {
                // With a null private key, encrypted input is rejected with
                // FileIsEncryptedException instead of being decrypted.
                return InternalVerifyStream(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
            }
        }

        /// <summary>
        /// Verifies the OpenPGP signed file and extract the signed data to a file.
        /// </summary>
        /// <param name="dataFileStream">The signed OpenPGP file</param>
        /// <param name="publicKeyStream">Input stream containing a public key(key = matching the private key
        /// used to sign the original file), can contain binary OpenPGP data or ASCII armored key block</param>
        /// <param name="outputStream">Stream to receive the signed data</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// You can than check the output text file if you want to be sure that the verified file is the one you are
        /// expecting.</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputStream) {
            // With a null private key, encrypted input cannot be decrypted here.
            return InternalVerifyStream(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
        }

        /// <summary>
        /// publicKeyFile is treated as a file path or as key text, and the key stream is disposed
        /// once verification ends.
        /// </summary>
        public SignatureCheckResult VerifyStream(Stream dataFileStream, string publicKeyFile, Stream outputStream)
        {
            using (Stream publicKeyStream = BaseLib.ReadFileOrAsciiString(publicKeyFile, "publicKeyFile"))
            {
                return InternalVerifyStream(dataFileStream, publicKeyStream, outputStream, null, string.Empty);
            }
        }

        /// <summary>
        /// Internal method for verifying OpenPGP signed data.
        /// </summary>
        /// <param name="dataFileStream">Input stream with the signed file</param>
        /// <param name="publicKeyStream">Input stream containing a public key(key = matching the private key
        /// used to sign the original file), can contain binary OpenPGP data or ASCII armored key block</param>
        /// <param name="outputFileStream">In case that the original file is still included in signed file name
        /// of the output file into which the original, unsigned file will extracted</param>
        /// <param name="privateKeyStream">Input stream containing a private key, can contain binary OpenPGP data or ASCII armored key block</param>
        /// <param name="privateKeyPassword">Password for the private key;</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// You can than check the output text file if you want to be sure that the verified file is the one you are
        /// expecting.</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
		internal SignatureCheckResult InternalVerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputFileStream, Stream privateKeyStream, string privateKeyPassword) {
            // The decoder stream works out whether the input is armored. Clear-signed text can
            // only be recognised through the armored stream.
            dataFileStream = BaseLib.GetDecoderStream(dataFileStream);

            // Clear-signed text is not a packet stream, so it has to be detected and handled
            // before the object factory tries to parse packets.
            if(dataFileStream is ArmoredInputStream)
            {
                ArmoredInputStream clearSignedStream = (ArmoredInputStream)dataFileStream;
                if (clearSignedStream.IsClearText())
                {
                    Debug("Clear text signature found");

                    ClearSignedHelper verifier = new ClearSignedHelper();
                    try
                    {
                        // The key store argument is null, so the helper uses the public key stream
                        // instead.
                        return verifier.verify(clearSignedStream, null, publicKeyStream, outputFileStream);
                    }
					catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        // A signature exception from the clear-text check is reported as a broken
                        // signature, not thrown.
                        return SignatureCheckResult.SignatureBroken;
                    }
                }
            }

            PgpObjectFactory objectFactory = new PgpObjectFactory(dataFileStream);

            Object message = null;
            try
            {
                // Only the first packet decides which branch handles the message.
                message = objectFactory.NextPgpObject();
            }
            catch (IOException pgpFormatException)
            {
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", pgpFormatException);
            }

            // Skip a leading OpenPGP marker packet.
            if (message is PgpMarker) {
                Debug("Skipping PGP marker");
                // Only one marker packet is skipped. If another marker follows, it falls through
                // to the unknown-format branch.
                message = objectFactory.NextPgpObject();
            }

            SignatureCheck signatureCheck = new SignatureCheck();

            // Encrypted input is decrypted only when a private key was given. Otherwise it reaches
            // the FileIsEncryptedException branch below.
            if ((message is PgpEncryptedDataList) && (privateKeyStream != null))
            {
                PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)message;
                // prepares signature check and triggers decryption
                ParseEncryptedData(encryptedDataList, true, signatureCheck, null, privateKeyStream, privateKeyPassword, publicKeyStream, outputFileStream);

            }
            else if (message is PgpCompressedData)
            {
                // For compressed data, a signature exception is turned into SignatureBroken. The
                // other branches here let it propagate.
                try
                {
                    ParseCompressedData((PgpCompressedData)message, true, signatureCheck, null, publicKeyStream, outputFileStream);
                }
				catch (Org.BouncyCastle.Security.SignatureException) {
					return SignatureCheckResult.SignatureBroken;
				}
            }
            else if (message is PgpOnePassSignatureList)
            {
                PgpOnePassSignatureList signature = (PgpOnePassSignatureList)message;
                ParseSignedData(signature, objectFactory, null, publicKeyStream, outputFileStream, signatureCheck);
            }
            else if (message is PgpSignatureList)
            {
                PgpSignatureList signatureList = (PgpSignatureList)message;
                // This branch handles a signature list that comes first, which is the version-3
                // layout that SignStringV3 produces.
                ParseSignedDataVersion3(signatureList, objectFactory, null, publicKeyStream, outputFileStream, signatureCheck);

            }
            else if (message is PgpLiteralData)
            {
                PgpLiteralData literalData = (PgpLiteralData)message;
                // Bare literal data carries no signature. The content is extracted, and the result
                // is whatever the signature check object holds by default.
                ParseLiteralData(literalData, outputFileStream);
            }

            else
            {
                // Encrypted input that reaches this point had no private key, so the caller is
                // directed to the decrypting methods.
                if (message is PgpEncryptedDataList) {
                    throw new CalvoRia.Pgp.Exceptions.FileIsEncryptedException("The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.");
                }
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown message format: " + message);
            }

            return signatureCheck.result;

        }

        /// <summary>
        /// Verify OpenPGP signature using key stored in keystore.
        /// </summary>
        /// <param name="dataFileStream">Stream with the signed data</param>
        /// <param name="keyStore">Key store with public key matching to the secret key used to sign the data</param>
        /// <param name="privateKeyPassword">Password for the private key;</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// You can than check the output text file if you want to be sure that the verified file is the one you are
        /// expecting.</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore, string privateKeyPassword) 
        {
            // The password is passed through for the encrypted branch, and the content goes to
            // DummyStream.
            return InternalVerifyStream(dataFileStream, keyStore, new DummyStream(), privateKeyPassword);
        }

        public SignatureCheckResult VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputStream) {
            // An empty password means encrypted input can only be opened with keys that need no
            // password.
            return InternalVerifyStream(dataFileStream, keyStore, outputStream, string.Empty);
        }

        /// <summary>
        /// Verify message signature using key stored in keystore.
        /// </summary>
        /// <param name="dataFileStream">Stream with the signed data</param>
        /// <param name="keyStore">Key store with public key matching to the secret key used to sign the data</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered).</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
        public SignatureCheckResult VerifyStreamWithoutExtracting(Stream dataFileStream, KeyStore keyStore) 
        {
            // The content is discarded, and an empty password is used for any encrypted input.
            return InternalVerifyStream(dataFileStream, keyStore, new DummyStream(), string.Empty);
        }

        /// <summary>
        /// Internal method for verifying OpenPGP signed data.
        /// </summary>
        /// <param name="dataFileStream">Input stream with the signed file</param>
        /// <param name="keyStore">Key store containing the verifying key (corresponding to the key used to sign the message)</param>
        /// <param name="outputFileStream">In case that the original file is still included in signed file name
        /// of the output file into which the original, unsigned file will extracted</param>
        /// <param name="privateKeyPassword">Password for the private key;</param>
        /// <returns>SignatureCheckResult object informing us if public key is properly matched and if 
        /// the messages is validly signed(if signature is not tampered). 
        /// You can than check the output text file if you want to be sure that the verified file is the one you are
        /// expecting.</returns>
        /// <exception cref="ArgumentException">One of the method arguments is null</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">The supplied data is not a valid OpenPGP message</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.FileIsEncryptedException">The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.</exception>
        /// <exception cref="PGPException">Common exception for parsing OpenPGP messages. This is also a general error thrown if there is a problem detecting the correct data type from the data stream.</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NotSupportedCompressionAlgorithmException">Method was unable to decompress the data</exception>
		internal SignatureCheckResult InternalVerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputFileStream, string privateKeyPassword) {
            // The input is decoded first so that clear-signed armored text can be detected.
            dataFileStream = BaseLib.GetDecoderStream(dataFileStream);

            if(dataFileStream is ArmoredInputStream)
            {
                ArmoredInputStream clearSignedStream = (ArmoredInputStream)dataFileStream;
                if (clearSignedStream.IsClearText())
                {
                    Debug("Clear text signature found");
                    ClearSignedHelper verifier = new ClearSignedHelper();
                    try
                    {
                        // Here the key store is used and the public key stream argument is null,
                        // the reverse of the stream overload.
                        return verifier.verify(clearSignedStream, keyStore, null, outputFileStream);
                    }
					catch (Org.BouncyCastle.Security.SignatureException)
					{
						return SignatureCheckResult.SignatureBroken;
					}
                }
            }

            PgpObjectFactory objectFactory = new PgpObjectFactory(dataFileStream);

            Object message = null;
            try
            {
                message = objectFactory.NextPgpObject();
            }
            catch (IOException pgpFormatException)
            {
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", pgpFormatException);
            }

            // Skip a leading OpenPGP marker packet.
            if (message is PgpMarker) {
                Debug("Skipping PGP marker");
                // Only one leading marker packet is skipped.
                message = objectFactory.NextPgpObject();
            }

            SignatureCheck signatureCheck = new SignatureCheck();
            // This try block covers every branch, so a signature exception from any of them
            // becomes SignatureBroken.
            try {
                // Encrypted input is always attempted here, using the key store's keys and the
                // given password.
                if (message is PgpEncryptedDataList) 
                {
                    PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)message;

                    // prepares signature check and triggers decryption
                    ParseEncryptedData(encryptedDataList, true, signatureCheck, keyStore,
                            null, privateKeyPassword, null, outputFileStream);
                }
                else if (message is PgpCompressedData) 
                {
                    ParseCompressedData((PgpCompressedData)message, true, signatureCheck, keyStore, null, outputFileStream);
                } 
                else if (message is PgpOnePassSignatureList) 
                {
                    PgpOnePassSignatureList signature = (PgpOnePassSignatureList)message;
                    ParseSignedData(signature, objectFactory, keyStore, null, outputFileStream, signatureCheck);
                }
                else if (message is PgpSignatureList)  
                {
                    ParseSignedDataVersion3((PgpSignatureList)message, objectFactory, keyStore, null, outputFileStream, signatureCheck);
                } 
                else if (message is PgpLiteralData) 
                {
                    PgpLiteralData literalData = (PgpLiteralData)message;
                    ParseLiteralData(literalData, outputFileStream);
                } 
                else 
                {
                    // Unlike the stream overload, unknown input here throws PGPException, not
                    // NonPGPDataException.
                    throw new PGPException("Unknown message format: " + message);
                }

            } 
			catch (Org.BouncyCastle.Security.SignatureException e) 
			{
				Debug("SignatureException " + e);
				return SignatureCheckResult.SignatureBroken;
			}

            return signatureCheck.result; 
        }



        #endregion


    }

}
