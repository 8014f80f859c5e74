namespace CalvoRia.OpenSsl {
using System;
using NCiphers.Ciphers;
using NCiphers.Hashing;
using System.Text;
using Base64;
using OpenSsl;
using OpenSsl.Exceptions;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using System.IO;
using System.Collections.Generic;


    /**
     *  A tool for encryption/decryption operations compatible with OpenSSL
     */
    public class OpenSslCipher
    {

        /**
         *	OpenSSL version of the key derivation algorithm - default one being SHA-256
         */
        public HashAlgorithm PasswordHashMethod { get; set; }


        /// <summary>
        /// Each operation creates its own cipher, so the only state an instance keeps between calls
        /// is PasswordHashMethod.
        /// </summary>
        public OpenSslCipher()
        {
            CryptoHelpers.Activate();
            // Decryption must use the same digest that was used for encryption. Data made with
            // another digest derives the wrong key and usually fails with a padding error.
            PasswordHashMethod = HashAlgorithm.Sha256;
        }

        #region "Cipher Factory"
        /**
         * The algorithms are not thread safe so new one is created for every operation
         * 
         * @param algorithm
         * @return
         */
    private BaseCipher getCipher(CipherAlgorithm algorithm)
        {

            // Key lengths passed here are in bytes: 16, 24 and 32 give the 128, 192 and 256
            // variants. Blowfish, Cast5, Des and Idea take their size from their own class. Every
            // call returns a new instance, so no cipher state is shared between operations.
            BaseCipher cipher = null;

            switch (algorithm)
            {
                case CipherAlgorithm.Aes_128_Cbc:
                        cipher = new AES(CipherBlockMode.CBC, 16);
                break;
            case CipherAlgorithm.Aes_128_Cfb:
                        cipher = new AES(CipherBlockMode.CFB, 16);
                break;
            case CipherAlgorithm.Aes_128_Ecb:
                        cipher = new AES(CipherBlockMode.ECB, 16);
                break;
            case CipherAlgorithm.Aes_128_Ofb:
                        cipher = new AES(CipherBlockMode.OFB, 16);
                break;
            case CipherAlgorithm.Aes_192_Cbc:
                        cipher = new AES(CipherBlockMode.CBC, 24);
                break;
            case CipherAlgorithm.Aes_192_Cfb:
                        cipher = new AES(CipherBlockMode.CFB, 24);
                break;
            case CipherAlgorithm.Aes_192_Ecb:
                        cipher = new AES(CipherBlockMode.ECB, 24);
                break;
            case CipherAlgorithm.Aes_192_Ofb:
                        cipher = new AES(CipherBlockMode.OFB, 24);
                break;
            case CipherAlgorithm.Aes_256_Cbc:
                        cipher = new AES(CipherBlockMode.CBC, 32);
                break;
            case CipherAlgorithm.Aes_256_Cfb:
                        cipher = new AES(CipherBlockMode.CFB, 32);
                break;
            case CipherAlgorithm.Aes_256_Ecb:
                        cipher = new AES(CipherBlockMode.ECB, 32);
                break;
            case CipherAlgorithm.Aes_256_Ofb:
                        cipher = new AES(CipherBlockMode.OFB, 32);
                break;


            case CipherAlgorithm.Blowfish:
                        cipher = new Blowfish(CipherBlockMode.CBC);
                break;
            case CipherAlgorithm.BlowfishCfb:
                        cipher = new Blowfish(CipherBlockMode.CFB);
                break;
            case CipherAlgorithm.BlowfishEcb:
                        cipher = new Blowfish(CipherBlockMode.ECB);
                break;
            case CipherAlgorithm.BlowfishOfb:
                        cipher = new Blowfish(CipherBlockMode.OFB);
                break;

            case CipherAlgorithm.Cast5Cbc:
                        cipher = new Cast5(CipherBlockMode.CBC);
                break;
            case CipherAlgorithm.Cast5Cfb:
                        cipher = new Cast5(CipherBlockMode.CFB);
                break;
            case CipherAlgorithm.Cast5Ecb:
                        cipher = new Cast5(CipherBlockMode.ECB);
                break;
            case CipherAlgorithm.Cast5Ofb:
                        cipher = new Cast5(CipherBlockMode.OFB);
                break;

            case CipherAlgorithm.DesCbc:
                        cipher = new NCiphers.Ciphers.Des(CipherBlockMode.CBC);
                break;
            case CipherAlgorithm.DesCfb:
                        cipher = new NCiphers.Ciphers.Des(CipherBlockMode.CFB);
                break;
            case CipherAlgorithm.DesEcb:
                        cipher = new NCiphers.Ciphers.Des(CipherBlockMode.ECB);
                break;
            case CipherAlgorithm.DesOfb:
                        cipher = new NCiphers.Ciphers.Des(CipherBlockMode.OFB);
                break;

            case CipherAlgorithm.DesEdeCbc:
                        // two-key triple DES
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.CBC, 16);
                break;
            case CipherAlgorithm.DesEdeCfb:
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.CFB, 16);
                break;
            case CipherAlgorithm.DesEdeEcb:
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.ECB, 16);
                break;
            case CipherAlgorithm.DesEdeOfb:
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.OFB, 16);
                break;

            case CipherAlgorithm.DesEde3Cbc:
                        //three-key triple DES
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.CBC, 24);
                break;
            case CipherAlgorithm.DesEde3Cfb:
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.CFB, 24);
                break;
            case CipherAlgorithm.DesEde3Ecb:
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.ECB, 24);
                break;
            case CipherAlgorithm.DesEde3Ofb:
                        cipher = new NCiphers.Ciphers.TripleDes(CipherBlockMode.OFB, 24);
                break;

            case CipherAlgorithm.IdeaCbc:
                        cipher = new NCiphers.Ciphers.Idea(CipherBlockMode.CBC);
                break;
            case CipherAlgorithm.IdeaCfb:
                        cipher = new NCiphers.Ciphers.Idea(CipherBlockMode.CFB);
                break;
            case CipherAlgorithm.IdeaEcb:
                        cipher = new NCiphers.Ciphers.Idea(CipherBlockMode.ECB);
                break;
            case CipherAlgorithm.IdeaOfb:
                        cipher = new NCiphers.Ciphers.Idea(CipherBlockMode.OFB);
                break;
            default:
                // Any CipherAlgorithm member without a case here, including members added to the
                // enum, fails with the member's name as the message.
                throw new NotSupportedException(algorithm.ToString());
        }

            return cipher;

}
        #endregion

        #region "Encryption"
        
        /**
         * Encrypts the incoming stream.
         * The password based method generates random salt, derives key and iv from that salt and the
         * input password (using the digest configured), and writes the salted-cipher data in the output stream provided
         * 
         * @param cipher
         * @param dataInputStream
         * @param encryptedOutputStream
         * @param password
         * @param base64Encode This method creates an automatic base64 encoding stream that wraps the given encryptedOutputStream
         * @param withNewLines Weather to break lines at 76 chars while base64 encoding (if base64Encode is true). Most applications require withNewLines = true
         * @param passwordHash Which MessageDigest to use (md5, sha1, sha256)
         * 
         */
        public void EncryptStream(CipherAlgorithm cipher, Stream dataInputStream, Stream encryptedOutputStream, String password,
            HashAlgorithm passwordHash, bool base64Encode = false, bool withNewLines = true)
        {


            // generate salt
            byte[] salt = new byte[8];
            // A fresh salt per call makes two encryptions of the same data with the same password
            // differ. The salt is written in clear in the header so the decrypter can rebuild the
            // key.
            new SecureRandom().NextBytes(salt);

            BaseCipher aesCipher = getCipher(cipher);

            // generate key
            byte[] key, iv;
            // Key and iv lengths come from the chosen cipher's KeySize and BlockSize, so the same
            // password yields different key material per algorithm. Decryption must use the same
            // algorithm and the same digest.
            DeriveKeyAndIVExact(password, passwordHash, salt, out key, aesCipher.KeySize, out iv, aesCipher.BlockSize);

            // write out header
            using (dataInputStream)
            using (Stream outputStream = encryptedOutputStream) // the decorator streams need disposing too in order to flush properly
            using (Stream outputStreamBase64 = base64Encode ? new Base64OutputStream(outputStream, withNewLines) : outputStream)
            {
                // The header is "Salted__" followed by the 8-byte salt, 16 bytes in all; the
                // password-based decrypt paths read exactly 16 bytes and take the salt from offset
                // 8. It goes through the same stream as the ciphertext, so with base64Encode the
                // header and ciphertext form one continuous base64 text.
                outputStreamBase64.Write(Encoding.ASCII.GetBytes("Salted__"), 0, 8);
                outputStreamBase64.Write(salt, 0, salt.Length);
                outputStreamBase64.Flush();

                // When this using block ends, both the caller's input stream and the caller's
                // output stream are disposed. The caller cannot go on writing to
                // encryptedOutputStream after this call returns.
                EncryptStream(aesCipher, dataInputStream, outputStreamBase64, key, iv);
            }

        }

        public void EncryptStream(CipherAlgorithm cipher, Stream dataInputStream, Stream encryptedOutputStream, String password,
                    bool base64Encode = false, bool withNewLines = true)
        {
            // PasswordHashMethod is read at call time, so changing it affects every later call on
            // this instance.
            EncryptStream(cipher, dataInputStream, encryptedOutputStream, password, PasswordHashMethod,
                base64Encode, withNewLines);
        }

        /**
         * Encrypts the stream provided to the encryptedOutputStream using the provided key and iv
         * 
         * @param cipher
         * @param dataInputStream
         * @param encryptedOutputStream
         * @param key
         * @param iv
         * @param withNewLines Weather to break lines at 76 chars while base64 encoding (if base64Encode is true). Most applications require withNewLines = true
         * @param base64Encode
         */
        public void EncryptStream(CipherAlgorithm cipher, Stream dataInputStream, Stream encryptedOutputStream, byte[] key, byte[] iv,
            bool base64Encode = false, bool withNewLines = true)
        {

            // The caller's stream is reached only through a StreamWrapper. The Base64OutputStream
            // made here is the only stream this method disposes.
            Stream outputStreamBase64 = base64Encode ? new Base64OutputStream(new StreamWrapper(encryptedOutputStream), withNewLines) : encryptedOutputStream;

            BaseCipher aesCipher = getCipher(cipher);

            EncryptStream(aesCipher, dataInputStream, outputStreamBase64, key, iv);
            // Disposing the base64 stream is what completes its output, as the flushing note above
            // says. Without base64Encode nothing further is disposed here.
            if (base64Encode)
                outputStreamBase64.Dispose();
        }


        /**
         * Encrypts the stream provided to the encryptedOutputStream using the provided key and no iv (as one is
         * not required for the simplest ciphers in OpenSSL - just simple block)
         * 
         * @param cipher
         * @param dataInputStream
         * @param encryptedOutputStream
         * @param key
         * @param base64Encode
         */
        public void EncryptStream(CipherAlgorithm cipher, Stream dataInputStream, Stream encryptedOutputStream, byte[] key,
            bool base64Encode = false, bool withNewLines = true)
        {

            Stream outputStream = base64Encode ? new Base64OutputStream(new StreamWrapper(encryptedOutputStream), withNewLines) : encryptedOutputStream;

            BaseCipher aesCipher = getCipher(cipher);

            EncryptStream(aesCipher, dataInputStream, outputStream, key);
            if (base64Encode)
                outputStream.Dispose();
        }

        private void EncryptStream(BaseCipher cipher, Stream dataInputStream, Stream outputStream, byte[] key)
        {
            Stream streamToEncrypt = OpenSslUtil.RewindStream(dataInputStream);
            using (Stream cipherOutputStream = new StreamWrapper(outputStream))
            {

                cipher.EncryptStream(streamToEncrypt, cipherOutputStream, key);
            }

        }

        private void EncryptStream(BaseCipher cipher, Stream dataInputStream, Stream outputStream, byte[] key, byte[] iv)
        {
            Stream streamToEncrypt = OpenSslUtil.RewindStream(dataInputStream);
            using (Stream cipherOutputStream = new StreamWrapper(outputStream))
            {
                cipher.EncryptStream(streamToEncrypt, cipherOutputStream, key, iv);
            }

        }


        /// <summary>
        /// Encrypts given file using password
        /// </summary>
        /// <param name="cipher">the cipher to use (usually AES 256 CBC)</param>
        /// <param name="inputFile">The file we want to encrypt</param>
        /// <param name="outputFile">The file where the encrypted content will be written</param>
        /// <param name="password">The password to use for encryption(used in deriving the encryption key)</param>
        public void EncryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, String password,
            bool base64Encode = false, bool withNewLines = true)
        {
            // Uses whatever PasswordHashMethod holds at the time of the call.
            EncryptFile(cipher, inputFile, outputFile, password, PasswordHashMethod,
                base64Encode, withNewLines);
        }

        public void EncryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, String password, HashAlgorithm passwordHash,
            bool base64Encode = false, bool withNewLines = true)
        {
            // Both files are closed when this block ends, and the inner call disposes them as
            // well. The output file is created or truncated before any encryption starts.
            using (Stream inputStream = File.OpenRead(inputFile))
            using (Stream outputStream = File.Create(outputFile))
            {
                EncryptStream(cipher, inputStream, outputStream, password, passwordHash,
                    base64Encode, withNewLines);
            }
        }

        /// <summary>
        /// Encrypts the given file using the key
        /// </summary>
        /// <param name="cipher">the cipher to use (usually AES 256 CBC)</param>
        /// <param name="inputFile">The file we want to encrypt</param>
        /// <param name="outputFile">The file where the encrypted content will be written</param>
        /// <param name="key">The the encryption key</param>
        public void EncryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, byte[] key,
            bool base64Encode = false, bool withNewLines = true)
        {
            // The output file is created or truncated before any encryption starts, so a failure
            // leaves it partly written.
            using (Stream inputStream = File.OpenRead(inputFile))
            using (Stream outputStream = File.Create(outputFile))
            {
                EncryptStream(cipher, inputStream, outputStream, key, base64Encode, withNewLines);
            }
        }

        /// <summary>
        /// Encrypts the given file using the key and iv
        /// </summary>
        /// <param name="cipher">the cipher to use (usually AES 256 CBC)</param>
        /// <param name="inputFile">The file we want to encrypt</param>
        /// <param name="outputFile">The file where the encrypted content will be written</param>
        /// <param name="key">The encryption key</param>
        /// <param name="iv">The iv</param>
        public void EncryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, byte[] key, byte[] iv,
            bool base64Encode = false, bool withNewLines = true)
        {
            // The output file is created or truncated before any encryption starts, so a failure
            // leaves it partly written.
            using (Stream inputStream = File.OpenRead(inputFile))
            using (Stream outputStream = File.Create(outputFile))
            {
                EncryptStream(cipher, inputStream, outputStream, key, iv, base64Encode, withNewLines);
            }

        }

        /// <summary>
        /// Encrypts the given input string (inputted as string input) using the given password, 
        /// PasswordHashMethod hash algorithm via OpenSsl compatible (EVP_BytesToKey)
        /// key and iv derivation
        /// </summary>
        public String EncryptString(CipherAlgorithm cipher, String input, String password, bool base64Encode = false, bool withNewLines = true)
        {
            // Uses whatever PasswordHashMethod holds at the time of the call.
            return EncryptString(cipher, input, password, PasswordHashMethod, base64Encode, withNewLines);
        }


        /// <param name="input">beware the form - either all in hex string or all text</param>
        public String EncryptString(CipherAlgorithm cipher, String input, String password, HashAlgorithm passwordHash,
            bool base64Encode = false, bool withNewLines = true)
        {
            using (Stream bis = String2Stream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                EncryptStream(cipher, bis, bo, password, passwordHash, base64Encode, withNewLines);

                // The password path has already disposed bo inside EncryptStream;
                // MemoryStream.ToArray still returns the contents after disposal, and this line
                // depends on that. With base64Encode the bytes are base64 ASCII and are returned
                // as text; otherwise the raw ciphertext is returned as a hex string.
                return base64Encode ? Stream2String(bo) : OpenSslUtil.ToHexString(bo.ToArray());
            }
        }

        /// <param name="input">beware the form - either all in hex string or all text</param>
        public String EncryptString(CipherAlgorithm cipher, String input, byte[] key, bool base64Encode = false, bool withNewLines = true)
        {
            using (Stream bis = String2Stream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                EncryptStream(cipher, bis, bo, key, base64Encode, withNewLines);

                return base64Encode ? Stream2String(bo) : OpenSslUtil.ToHexString(bo.ToArray());
            }
        }

        public String EncryptString(CipherAlgorithm cipher, String input, byte[] key, byte[] iv, bool base64Encode = false,
            bool withNewLines = true)
        {
            using (Stream bis = String2Stream(input))
            using (MemoryStream bo = new MemoryStream())
            {

                EncryptStream(cipher, bis, bo, key, iv, base64Encode, withNewLines);

                return base64Encode ? Stream2String(bo) : OpenSslUtil.ToHexString(bo.ToArray());
            }

        }

        public byte[] EncryptBytes(CipherAlgorithm cipher, byte[] input, String password, bool base64Encode)
        {
            // Uses whatever PasswordHashMethod holds at the time of the call.
            return EncryptBytes(cipher, input, password, PasswordHashMethod, base64Encode);
        }

        /// <summary>
        /// A call that passes only cipher, input and password binds to this overload, not the one
        /// above, because that one has no default for base64Encode. Such a call uses SHA-256
        /// whatever PasswordHashMethod holds.
        /// </summary>
        public byte[] EncryptBytes(CipherAlgorithm cipher, byte[] input, String password, HashAlgorithm passwordHash = HashAlgorithm.Sha256,
            bool base64Encode = false)
        {
            using (Stream bis = new MemoryStream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                EncryptStream(cipher, bis, bo, password, passwordHash, base64Encode);
                return bo.ToArray();
            }
        }

        public byte[] EncryptBytes(CipherAlgorithm cipher, byte[] input, byte[] key, bool base64Encode = false)
        {
            using (Stream bis = new MemoryStream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                EncryptStream(cipher, bis, bo, key, base64Encode);
                return bo.ToArray();
            }
        }

        public byte[] EncryptBytes(CipherAlgorithm cipher, byte[] input, byte[] key, byte[] iv, bool base64Encode = false)
        {
            using (Stream bis = new MemoryStream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                EncryptStream(cipher, bis, bo, key, iv, base64Encode);
                return bo.ToArray();
            }
        }
        #endregion
        #region "Decryption"

        /// <summary>
        /// Decrypts the given file using the key
        /// </summary>
        /// <param name="cipher">the cipher to use (usually AES 256 CBC)</param>
        /// <param name="inputFile">The file we want to decrypt</param>
        /// <param name="outputFile">The file where the decrypted content will be written</param>
        /// <param name="key">The decryption key</param>
        public void DecryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, byte[] key)
        {
            // The cipher is created here only so an unsupported algorithm throws
            // NotSupportedException before File.Create creates or truncates the output file.
            // DecryptStream builds its own instance.
            getCipher(cipher);
            using (Stream inputStream = File.OpenRead(inputFile))
            using (Stream outputStream = File.Create(outputFile))
            {
                DecryptStream(cipher, inputStream, outputStream, key);
            }
        }

        /// <summary>
        /// Decrypts the given file and puts the results in the output file
        /// </summary>
        /// <param name="cipher">the cipher to use (usually AES 256 CBC)</param>
        /// <param name="inputFile">The file we want to decrypt</param>
        /// <param name="outputFile">The file where the decrypted content will be written</param>
        /// <param name="key">The decryption key</param>
        /// <param name="iv">The decryption iv</param>
        public void DecryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, byte[] key, byte[] iv)
        {
            // Created only to fail on an unsupported algorithm before the output file is created
            // or truncated.
            getCipher(cipher);
            using (Stream inputStream = File.OpenRead(inputFile))
            using (Stream outputStream = File.Create(outputFile))
            {
                DecryptStream(cipher, inputStream, outputStream, key, iv);
            }
        }

        /// <summary>
        /// Decrypts the file. The key and iv are derived via the EVP_BytesToKey compatible derivation and the PasswordHashMethod digest
        /// </summary>
        /// <param name="cipher">the cipher to use (usually AES 256 CBC)</param>
        /// <param name="inputFile">The file we want to decrypt</param>
        /// <param name="outputFile">The file where the decrypted content will be written</param>
        /// <param name="password">The password used for deriving the key and iv</param>
        public void DecryptFile(CipherAlgorithm cipher, string inputFile, string outputFile, String password)
        {
            // Must be given the same digest that the encrypter used, here whatever
            // PasswordHashMethod currently holds.
            DecryptFile(cipher, inputFile, outputFile, password, PasswordHashMethod);
        }

        public void DecryptFile(CipherAlgorithm cipher, String inputFile, String outputFile, String password,
            HashAlgorithm passwordHash)
        {
            // Created only to fail on an unsupported algorithm before the output file is created
            // or truncated.
            getCipher(cipher);
            using (Stream inputStream = File.OpenRead(inputFile))
            using (Stream outputStream = File.Create(outputFile))
            {

                DecryptStream(cipher, inputStream, outputStream, password, passwordHash);

            }
        }

        public void DecryptStream(CipherAlgorithm cipher, Stream inputEncryptedStream, Stream outputDecryptedStream, byte[] key)
        {

            BaseCipher aesCipher = getCipher(cipher);
            Stream inputStream = OpenSslUtil.RewindStream(inputEncryptedStream);
            Stream cipherOutputStream = new StreamWrapper(outputDecryptedStream);

            // Base64 is detected from the input itself rather than chosen by the caller, so this
            // method accepts both raw and base64 ciphertext.
            Stream inputStreamBase64 = OpenSslUtil.IsBase64(inputStream) ? new Base64InputStream(inputStream) : inputStream;

            try
            {
                aesCipher.DecryptStream(inputStreamBase64, cipherOutputStream, key);


                cipherOutputStream.Flush();
            }
            catch (InvalidCipherTextException e)
            {
                // The library's InvalidCipherTextException is rewrapped so callers catch
                // OpenSslException. Other exception types pass through unchanged.
                throw new OpenSslException(e.Message, e);
            }
            finally
            {
                // Only a Base64InputStream created here is disposed. A raw stream passed in by the
                // caller is left open.
                if (inputStreamBase64 is Base64InputStream)
                {
                    Stream t = inputStreamBase64;
                    using (t) { }
                }
            }


        }

        public void DecryptStream(CipherAlgorithm cipher, Stream inputEncryptedStream, Stream outputDecryptedStream, byte[] key, byte[] iv)
        {

            BaseCipher aesCipher = getCipher(cipher);
            Stream inputStream = OpenSslUtil.RewindStream(inputEncryptedStream);

            Stream cipherOutputStream = new StreamWrapper(outputDecryptedStream);
            Stream inputStreamBase64 = OpenSslUtil.IsBase64(inputStream) ? new Base64InputStream(inputStream) : inputStream;

            try
            {
                aesCipher.DecryptStream(inputStreamBase64, cipherOutputStream, key, iv);
            }
            catch (InvalidCipherTextException e)
            {
                throw new OpenSslException(e.Message, e);
            }
            finally
            {
                // Only a Base64InputStream created here is disposed; the caller's raw stream is
                // left open.
                if (inputStreamBase64 is Base64InputStream)
                {
                    Stream t = inputStreamBase64;
                    using (t) { }
                }
            }
        }



        public void DecryptStream(CipherAlgorithm cipher, Stream inputEncryptedStream, Stream outputDecryptedStream, String password)
        {
            // Must be given the same digest that the encrypter used, here whatever
            // PasswordHashMethod currently holds.
            DecryptStream(cipher, inputEncryptedStream, outputDecryptedStream, password, PasswordHashMethod);
        }

        public void DecryptStream(CipherAlgorithm cipher, Stream inputEncryptedStream, Stream outputDecryptedStream, String password,
            HashAlgorithm passwordHash)
        {
            BaseCipher aesCipher = getCipher(cipher);


            Stream cipherInputStream = OpenSslUtil.RewindStream(inputEncryptedStream); //should be placed in using - but sometimes we need to just peek and not read
            Stream cipherOutputStream = new StreamWrapper(outputDecryptedStream);

            Stream inputStreamBase64 = OpenSslUtil.IsBase64(cipherInputStream) ? new Base64InputStream(cipherInputStream) : cipherInputStream;

            // read magic number + salt
            byte[] headerSaltAndCipherContent = new byte[16];
            // Bytes 0–7 hold the "Salted__" marker and are not compared; bytes 8–15 are the salt.
            // Reading them also leaves the stream at the first ciphertext byte, which is where
            // decryption must start.
            inputStreamBase64.Read(headerSaltAndCipherContent, 0, headerSaltAndCipherContent.Length);

            // split out the salt
            byte[] salt = new byte[8];
            Buffer.BlockCopy(headerSaltAndCipherContent, 8, salt, 0, salt.Length);


            // generate key
            byte[] key, iv;
            // The salt comes from the header, so key and iv match the encrypter's only when
            // password, digest and algorithm also match.
            DeriveKeyAndIVExact(password, passwordHash, salt, out key, aesCipher.KeySize, out iv, aesCipher.BlockSize);

            try
            {
                aesCipher.DecryptStream(inputStreamBase64, cipherOutputStream, key, iv);
            }
            catch (InvalidCipherTextException e)
            {
                // A wrong password is told apart only by the exception's message text. If that
                // text changes, the case falls through to a plain OpenSslException.
                if (e.Message != null && e.Message.Contains("unknown padding"))
                {
                    // too general, includes corrupt data
                    throw new WrongPasswordException("Probably you have supplied wrong password", e);
                }
                else
                {
                    throw new OpenSslException(e.Message, e);
                }
            }

        }

        /// <summary>
        /// Decrypts a string that has been Encrypted/base64encoded via openssl ( the format is OpenSsl specific)
        /// </summary>
        /// <param name="cipher"></param>
        /// <param name="input">beware the exact format - all hex or all text</param>
        /// <param name="key"></param>
        /// <returns></returns>
        public String DecryptString(CipherAlgorithm cipher, String input, byte[] key)
        {

            using (Stream bis = String2Stream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                DecryptStream(cipher, bis, bo, key);

                return Stream2String(bo);
            }
        }

        /// <summary>
        /// Decrypts a string that has been Encrypted/base64encoded via openssl ( the format is OpenSsl specific)
        /// </summary>
        /// <param name="cipher"></param>
        /// <param name="input">beware the exact format - all hex or all text</param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public String DecryptString(CipherAlgorithm cipher, String input, byte[] key, byte[] iv)
        {
            using (Stream bis = String2Stream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                DecryptStream(cipher, bis, bo, key, iv);

                return Stream2String(bo);
            }
        }

        /// <summary>
        /// Decrypts a string that has been Encrypted/base64encoded via openssl using key and iv derivation
        /// OpenSslFormat is what openssl -e returns
        /// </summary>
        /// <param name="cipher"></param>
        /// <param name="input">beware the exact format - all hex or all text</param>
        /// <param name="password"></param>
        /// <returns></returns>
        public String DecryptString(CipherAlgorithm cipher, String input, String password)
        {
            // Must be given the same digest that the encrypter used, here whatever
            // PasswordHashMethod currently holds.
            return DecryptString(cipher, input, password, PasswordHashMethod);
        }


        public String DecryptString(CipherAlgorithm cipher, String input, String password, HashAlgorithm passwordHash)
        {
            BaseCipher aesCipher = getCipher(cipher);

            using (Stream bis = String2Stream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                // The using disposes whichever stream was chosen. Cipher exceptions are not
                // rewrapped on this path and reach the caller as thrown.
                using (Stream inputStream = (OpenSslUtil.IsBase64(bis) ? (Stream)new Base64InputStream(bis) : bis))
                {

                    // read magic number + salt
                    byte[] headerSaltAndCipherContent = new byte[16];
                    // Bytes 0–7 are the "Salted__" marker and bytes 8–15 the salt. The stream is
                    // left at the first ciphertext byte for the decrypt below.
                    inputStream.Read(headerSaltAndCipherContent, 0, headerSaltAndCipherContent.Length);

                    // split out the salt
                    byte[] salt = new byte[8];
                    Buffer.BlockCopy(headerSaltAndCipherContent, 8, salt, 0, salt.Length);

                    // generate key
                    byte[] key, iv;
                    DeriveKeyAndIVExact(password, passwordHash, salt, out key, aesCipher.KeySize, out iv, aesCipher.BlockSize);

                    //salt is obviously not needed from now on

                    aesCipher.DecryptStream(inputStream, bo, key, iv);

                    // The plaintext is decoded as UTF-8, so binary plaintext does not come back
                    // intact here; DecryptBytes returns the raw bytes instead.
                    return Stream2String(bo);
                }
            }
        }

        /// <summary>
        /// Decrypts bytes that have been Encrypted/base64encoded via openssl ( the format is OpenSsl specific)
        /// </summary>
        /// <param name="cipher"></param>
        /// <param name="input"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(CipherAlgorithm cipher, byte[] input, byte[] key)
        {

            // Created only to fail early on an unsupported algorithm; DecryptStream builds its own
            // instance.
            getCipher(cipher);

            using (Stream bis = new MemoryStream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                DecryptStream(cipher, bis, bo, key);

                return bo.ToArray();
            }
        }

        /// <summary>
        /// Decrypts bytes that have been Encrypted/base64encoded via openssl ( the format is OpenSsl specific)
        /// </summary>
        /// <param name="cipher"></param>
        /// <param name="input"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(CipherAlgorithm cipher, byte[] input, byte[] key, byte[] iv)
        {

            getCipher(cipher);

            using (Stream bis = new MemoryStream(input))
            using (MemoryStream bo = new MemoryStream())
            {
                DecryptStream(cipher, bis, bo, key, iv);
                return bo.ToArray();
            }
        }

        /// <summary>
        /// Decrypts bytes that have been Encrypted/base64encoded via openssl using key and iv derivation
        /// OpenSslFormat is what openssl -e returns
        /// </summary>
        /// <param name="cipher"></param>
        /// <param name="input"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(CipherAlgorithm cipher, byte[] input, String password)
        {
            // Must be given the same digest that the encrypter used, here whatever
            // PasswordHashMethod currently holds.
            return DecryptBytes(cipher, input, password, PasswordHashMethod);
        }

        public byte[] DecryptBytes(CipherAlgorithm cipher, byte[] input, String password, HashAlgorithm passwordHash)
        {

            getCipher(cipher);

            using (Stream bis = new MemoryStream(input))
            using (MemoryStream bo = new MemoryStream())
            {

                DecryptStream(cipher, bis, bo, password, passwordHash);
                return bo.ToArray();
            }
        }


        #endregion

        #region "Miscl"

        public static void Main(String[] args)
        {
            OpenSslCipher c = new OpenSslCipher();

            byte[] src = Encoding.UTF8.GetBytes("1234567890abcdefghijklmnopqrstuvwxyz");
            byte[] salt = new byte[8] { (byte)138, (byte)23, (byte)62, (byte)160, (byte)150, (byte)142, (byte)201, (byte)111 };

            byte[] saltedSrc = new byte[src.Length + salt.Length];

            Array.Copy(salt, saltedSrc, salt.Length);
            Array.Copy(src, 0, saltedSrc, salt.Length, src.Length);


            saltedSrc = HashTools.MD5(saltedSrc);
            Console.ReadLine();

        }

        private void DeriveKeyAndIVExact(string password, byte[] salt, out byte[] key,
            int keySize, out byte[] iv, int ivSize)
        {

            DeriveKeyAndIVExact(password, PasswordHashMethod, salt, out key, keySize, out iv, ivSize);
        }

        /// <summary>
        /// This method does the actual key derivation using the PKCS5 standard that is implemented in OpenSsl 
        /// As the key size and iv size are known from the start we can limit our operations to only needed
        /// bytes (and dont waste resources on building larger arrays and copying stuff around)
        /// </summary>
        /// <param name="password"></param> 
        /// <param name="passwordDigest"></param> 
        /// <param name="salt"></param>   
        /// <param name="key"></param>   
        /// <param name="iv"></param> 
        private void DeriveKeyAndIVExact(string password, HashAlgorithm passwordDigest, byte[] salt, out byte[] key,
                    int keySize, out byte[] iv, int ivSize)
        {

            // ugly but minimizes array & byteBuffer creation
            List<byte> keyMaterial = new List<byte>(keySize + ivSize);
            // The password is encoded as UTF-8, so a non-ASCII password gives a different key from
            // any encrypter that encodes it otherwise. An empty password is accepted, and each
            // round then hashes only the previous digest and the salt.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            // Empty in the first round, so the first hash input is just the password followed by
            // the salt.
            byte[] lastDigest = new byte[0];

            // Each round hashes the previous digest, then the password bytes, then the salt, and
            // appends the result: D1 = H(password || salt), D2 = H(D1 || password || salt), and so
            // on, one hash per round. The key is the first keySize bytes and the iv the next
            // ivSize bytes; any digest bytes past that are dropped.
            while (true)
            {

                byte[] combined = new byte[lastDigest.Length + passwordBytes.Length + salt.Length];
                Buffer.BlockCopy(lastDigest, 0, combined, 0, lastDigest.Length);
                Buffer.BlockCopy(passwordBytes, 0, combined, lastDigest.Length, passwordBytes.Length);
                Buffer.BlockCopy(salt, 0, combined, lastDigest.Length + passwordBytes.Length, salt.Length);
                // The cast maps by underlying numeric value, so HashAlgorithm and HashAlgorithms
                // must keep matching member values. Otherwise a different digest is used without
                // any error.
                lastDigest = HashTools.Digest((HashAlgorithms)passwordDigest, combined);

                keyMaterial.AddRange(lastDigest);

                // Worked sizes: with SHA-256 (32-byte digests), keySize 32 and ivSize 16, two
                // rounds give 64 bytes. Bytes 0–31 become the key, 32–47 the iv, and 48–63 go
                // unused. With MD5 (16-byte digests) the same sizes take three rounds, exactly 48
                // bytes. The body always runs at least once, even if both sizes are zero.
                if (keyMaterial.Count >= keySize + ivSize)
                    break;

            }

            key = new byte[keySize];
            iv = new byte[ivSize];
            keyMaterial.CopyTo(0, key, 0, key.Length);
            // The iv is taken from the bytes straight after the key. Swapping the order gives key
            // and iv values that no longer match data keyed by this derivation.
            keyMaterial.CopyTo(key.Length, iv, 0, iv.Length);

        }

        /// <summary>
        /// The form is decided per call from the input alone. A plain-text input that
        /// OpenSslUtil.IsHexString accepts, such as "cafe", is read as hex and becomes 2 bytes
        /// rather than 4.
        /// </summary>
        private Stream String2Stream(String input)
        {
            // the input is either a hex string representing the binary result, or it is plain text
            return OpenSslUtil.IsHexString(input) ? new MemoryStream(OpenSslUtil.HexToByteArray(input))
                : new MemoryStream(Encoding.UTF8.GetBytes(input));
        }

        private String Stream2String(MemoryStream input)
        {
            // Serves both decrypted plaintext and base64 output; base64 is ASCII and so decodes
            // unchanged.
            return Encoding.UTF8.GetString(input.ToArray());
        }


        #endregion




    }
}
