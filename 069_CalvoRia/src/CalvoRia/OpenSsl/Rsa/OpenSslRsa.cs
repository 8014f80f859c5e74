using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CalvoRia.Base64;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using NCiphers.Hashing;


namespace CalvoRia.OpenSsl.Rsa
{
    /// <summary>
    /// Main class that exposes a number of different RSA cryptography operations.
    /// <para>Crypto operations: Encryption,Decryption,Signing and Verification.Each operation has overloaded
    /// versions for different data storage texted,files,Streams and byte arrays.</para>
    /// </summary>
    public class OpenSslRsa
    {

        public OpenSslRsa()
        {
            // Every instance calls this on construction. None of the operations below call it
            // themselves.
            CryptoHelpers.Activate();
        }

        /// <summary>
        /// Read only by the overloads that take no padding argument, which are the EncryptFile
        /// overloads with withNewLines. Every overload with a paddingMode parameter uses that
        /// parameter instead, and its default is Pkcs1 whatever this property holds.
        /// </summary>
        private Padding _paddingMode = Padding.Pkcs1;

        /// <summary>
        /// Read by EncryptString and EncryptFile overloads that take a padding argument and no
        /// withNewLines, and by EncryptStream(Stream, string, ...). The EncryptStream overloads
        /// that take a stream first and a byte[] or PublicKey key pass true instead. SignString
        /// does not read it.
        /// </summary>
        private bool _emitBase64NewLines = true;

        /// <summary>
        /// Padding mode used for Encryption and Decryption,
        /// as well as for signature creation. Default mode is PKCS1.
        /// </summary>
        public Padding PaddingMode
        {
            get { return _paddingMode; }
            // The value is not checked. An undefined number falls back to PKCS#1 in
            // CreateAsymmetricBlockCipher(Padding).
            set { _paddingMode = value; }
        }

        /// <summary>
        /// Global setting for emiting base64 data with new lines. By default new lines are included.
        /// </summary>
        public bool EmitBase64NewLines
        {
            get { return _emitBase64NewLines; }
            set { _emitBase64NewLines = value; }
        }

        /// <summary>
        /// Generates public/private RSA key pair of the desired lenght.Writes both keys into files.
        /// </summary>
        /// <param name="rsaKeyLength"><see cref="KeyLength">KeyLength</see> - Supported key sizes up to 8192 bit</param>
        /// <param name="publicKeyFile">Filename to write the RSA public key (OpenSSH compatible format)</param>
        /// <param name="privateKeyFile">Filename to write the RSA private key (PEM format)</param>
        public void GenerateRsaKeyPair(KeyLength rsaKeyLength, string publicKeyFile, string privateKeyFile)
        {
            // Both files are written through ToPemBytes, and existing files are overwritten. The
            // public file is written first, so if the private write fails, the public key is left
            // on disk without its pair.
            var keypair = RsaKeyPair.GenerateBouncyKeyPair(rsaKeyLength);

            File.WriteAllBytes(publicKeyFile, OpenSslUtil.ToPemBytes(keypair.Public));

            File.WriteAllBytes(privateKeyFile, OpenSslUtil.ToPemBytes(keypair.Private));
        }


        /// <summary>
        /// Generates public/private RSA key pair of the desired length.
        /// </summary>
        /// <param name="rsaKeyLength">Supported key sizes up to 8192 bit</param>
        /// <param name="publicKeyBytes">RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="privateKeyBytes">RSA private key bytes (OpenSSH compatible format) </param>
        public void GenerateRsaKeyPair(KeyLength rsaKeyLength, out byte[] publicKeyBytes, out byte[] privateKeyBytes)
        {
            // Nothing is written to disk here; both keys come back as PEM byte arrays.
            var keypair = RsaKeyPair.GenerateBouncyKeyPair(rsaKeyLength);

            publicKeyBytes = OpenSslUtil.ToPemBytes(keypair.Public);

            privateKeyBytes = OpenSslUtil.ToPemBytes(keypair.Private);
        }

        /// <summary>
        /// Generates public/private RSA key pair of length according to <see cref="KeyLength">KeyLength</see>
        /// </summary>
        /// <param name="rsaKeyLength">Supported key sizes up to 8192 bit</param>
        /// <returns><see cref="RsaKeyPair">RsaKeyPair</see> object that will contain generated private and public keys</returns>
        public RsaKeyPair GenerateRsaKeyPair(KeyLength rsaKeyLength)
        {
            // Returns key objects from RsaKeyPair.GenerateKeyPair, with no PEM encoding step here.
            return RsaKeyPair.GenerateKeyPair(rsaKeyLength);
        }

        #region Encrypt

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// The operation is equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -pubin -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="publicKeyFile">File name of the RSA public key.(PEM format)</param>
        /// <param name="outputFile">The file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string</param>
        /// <param name="withNewLines">Insert new line every 64 characters</param>
        public void EncryptFile(FileInfo inputFile, FileInfo publicKeyFile, FileInfo outputFile, bool base64Encode, bool withNewLines)
        {
            // Arguments are checked before any file is opened, so a null argument leaves an
            // existing output file untouched.
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(publicKeyFile, "publicKeyFile");
            CryptoHelpers.ThrowIfNull(outputFile, "outputFile");

            // The key file is read in full before the input is opened, so a missing key file fails
            // before the output file is created.
            var bytes = File.ReadAllBytes(publicKeyFile.FullName);

            using (Stream inFile = inputFile.OpenRead())
            {
                // Create truncates an existing output file. If encryption then throws, the file is
                // left partly written or empty.
                using (Stream outFile = outputFile.Create())
                {

                    EncryptStream(PaddingMode, inFile, bytes, outFile, base64Encode, withNewLines);
                }

            }
        }

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// The operation is equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -pubin -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="publicKeyFile">File name of the RSA public key.(PEM format)</param>
        /// <param name="outputFile">The file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>

        public void EncryptFile(FileInfo inputFile, FileInfo publicKeyFile, FileInfo outputFile, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(publicKeyFile, "publicKeyFile");
            CryptoHelpers.ThrowIfNull(outputFile, "outputFile");

            var bytes = File.ReadAllBytes(publicKeyFile.FullName);

            using (Stream inFile = inputFile.OpenRead())
            {
                using (Stream outFile = outputFile.Create())
                {
                    // Line breaks come from EmitBase64NewLines here, not from a parameter.
                    EncryptStream(paddingMode, inFile, bytes, outFile, base64Encode, EmitBase64NewLines);
                }

            }
        }

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// The operation is equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="publicKey">Public Key object to use for encryption</param>
        /// <param name="outputFile">The file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string</param>
        /// <param name="withNewLines">Insert new line every 64 characters</param>
        public void EncryptFile(FileInfo inputFile, PublicKey publicKey, FileInfo outputFile, bool base64Encode, bool withNewLines)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");
            CryptoHelpers.ThrowIfNull(outputFile, "outputFile");

            using (Stream inFile = inputFile.OpenRead())
            {
                using (Stream outFile = outputFile.Create())
                {

                    // The PublicKey object is converted to a library key inside EncryptStream; no
                    // key file is read.
                    EncryptStream(PaddingMode, inFile, publicKey, outFile, base64Encode, withNewLines);
                }

            }
        }

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// The operation is equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="publicKey">Public Key object to use for encryption</param>
        /// <param name="outputFile">The file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>

        public void EncryptFile(FileInfo inputFile, PublicKey publicKey, FileInfo outputFile, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");
            CryptoHelpers.ThrowIfNull(outputFile, "outputFile");

            using (Stream inFile = inputFile.OpenRead())
            {
                using (Stream outFile = outputFile.Create())
                {

                    EncryptStream(paddingMode, inFile, publicKey, outFile, base64Encode, EmitBase64NewLines);
                }

            }
        }

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -pubin -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">Full path to the file to read data from.</param>
        /// <param name="publicKeyFile">File name of the RSA public key.(OpenSSH compatible format)</param>
        /// <param name="outputFile"> Full path to the file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string.Default is true</param>
        /// <param name="withNewLines">Insert new line every 64 characters.Default is true.</param>
        public void EncryptFile(string inputFile, string publicKeyFile, string outputFile, bool base64Encode, bool withNewLines)
        {
            // There are no null checks on this path; a null path fails inside the File call with
            // its own argument exception.
            var bytes = File.ReadAllBytes(publicKeyFile);

            using (Stream inFile = File.OpenRead(inputFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {
                    EncryptStream(PaddingMode, inFile, bytes, outFile, base64Encode, withNewLines);

                }
            }
        }

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -pubin -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">Full path to the file to read data from.</param>
        /// <param name="publicKeyFile">File name of the RSA public key.(OpenSSH compatible format)</param>
        /// <param name="outputFile"> Full path to the file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string.Default is true</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void EncryptFile(string inputFile, string publicKeyFile, string outputFile, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            var bytes = File.ReadAllBytes(publicKeyFile);

            using (Stream inFile = File.OpenRead(inputFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {
                    EncryptStream(paddingMode, inFile, bytes, outFile, base64Encode, EmitBase64NewLines);
                }
            }
        }

        /// <summary>
        /// Encrypts a file using RSA public key and writes the result into new file.
        /// <para>openssl rsautl -encrypt +more openssl switch -in filename -out filename -inkey publickeyfilename</para>
        /// </summary>
        /// <param name="inputFile">Full path to the file to read data from.</param>
        /// <param name="publicKey"> <see cref="PublicKey">Public Key file</see> object</param>
        /// <param name="outputFile"> Full path to the file to write the encrypted data to.</param>
        /// <param name="base64Encode">Encrypted data will be writen as base64 string</param>
        /// <param name="withNewLines">Insert new line every 64 characters</param>
        public void EncryptFile(string inputFile, PublicKey publicKey, string outputFile, bool base64Encode, bool withNewLines)
        {
            using (Stream inFile = File.OpenRead(inputFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {
                    EncryptStream(PaddingMode, inFile, publicKey, outFile, base64Encode, withNewLines);

                }
            }
        }


        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyFile">Full path to the file containing the PEM formated public RSA key</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="withNewLines"></param>
        /// <returns></returns>
        public string EncryptString(string inputData, FileInfo publicKeyFile, bool base64Encode, bool withNewLines)
        {
            var encryptedData = EncryptString(inputData, File.ReadAllBytes(publicKeyFile.FullName), base64Encode, withNewLines);
            return encryptedData;
        }

        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyFile">Full path to the file containing the PEM formated public RSA key</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns></returns>
        public string EncryptString(string inputData, FileInfo publicKeyFile, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            var encryptedData = EncryptString(inputData, File.ReadAllBytes(publicKeyFile.FullName), base64Encode, paddingMode);
            
            return encryptedData;
        }


        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyData">RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="withNewLines"></param>
        /// <returns>base64 or hex represantation of encrypted data bytes</returns>
        public string EncryptString(string inputData, byte[] publicKeyData, bool base64Encode, bool withNewLines)
        {
            // UTF-8 is the byte form every string overload uses, and the decrypt side reads it
            // back the same way. One RSA block holds the whole message, so with PKCS#1 and a
            // 2048-bit key the UTF-8 form may be at most 245 bytes. A character outside ASCII
            // takes 2 to 4 of those bytes.
            var messageBytes = Encoding.UTF8.GetBytes(inputData);

            // This overload always pads with PKCS#1 through the EncryptBytes default. Neither
            // PaddingMode nor a padding argument is consulted.
            if (!base64Encode)
            {
                // Hex output is two characters per ciphertext byte: 512 characters for a 2048-bit
                // key.
                return OpenSslUtil.ToHexString(EncryptBytes(messageBytes, publicKeyData));
            }
            // Base64 of a 256-byte ciphertext is 344 characters. With line breaks every 64
            // characters, that is five full lines plus one of 24.
            return Base64Util.Encode(EncryptBytes(messageBytes, publicKeyData), withNewLines);
        }

        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyData">RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>base64 or hex represantation of encrypted data bytes</returns>
        public string EncryptString(string inputData, byte[] publicKeyData, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);

            var encryptedBytes = EncryptBytes(messageBytes, publicKeyData, paddingMode);

            if (!base64Encode)
            {
                return OpenSslUtil.ToHexString(encryptedBytes);
            }

            // Line breaks here follow the EmitBase64NewLines property, not a parameter.
            return Base64Util.Encode(encryptedBytes, _emitBase64NewLines);
        }

        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKey">Public key</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns></returns>
        public string EncryptString(string inputData, PublicKey publicKey, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);

            var encryptedBytes = EncryptBytes(messageBytes, publicKey, paddingMode);

            if (!base64Encode)
            {
                return OpenSslUtil.ToHexString(encryptedBytes);
            }

            // Line breaks here follow the EmitBase64NewLines property, not a parameter.
            return Base64Util.Encode(encryptedBytes, _emitBase64NewLines);
        }


        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyData">RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>encrypted data bytes</returns>
        public byte[] EncryptStringRaw(string inputData, byte[] publicKeyData, Padding paddingMode = Padding.Pkcs1)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);
            return EncryptBytes(messageBytes, publicKeyData, paddingMode);
        }


        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKey">RSA public key string - usually multiline with line breaks</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>encrypted data bytes</returns>
        public byte[] EncryptStringRaw(string inputData, string publicKey, Padding paddingMode = Padding.Pkcs1)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);
            return EncryptBytes(messageBytes, OpenSslUtil.LoadBytes(publicKey), paddingMode);
        }


        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyData">RSA public key string - usually multiline with line breaks</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="withNewLines"></param>
        /// <returns>base64 or hex represantation of encrypted data bytes</returns>
        public string EncryptString(string inputData, string publicKeyData, bool base64Encode, bool withNewLines)
        {
            return EncryptString(inputData, OpenSslUtil.LoadBytes(publicKeyData), base64Encode, withNewLines);
        }

        /// <summary>
        /// Encrypts a text string using RSA public key. Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="inputData"> Message to be encrypted </param>
        /// <param name="publicKeyData">RSA public key string - usually multiline with line breaks</param>
        /// <param name="base64Encode">If true will return base64 encoded soring. Otherwise it will be a hex encoded string.Default is true</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>base64 or hex represantation of encrypted data bytes</returns>
        public string EncryptString(string inputData, string publicKeyData, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            return EncryptString(inputData, OpenSslUtil.LoadBytes(publicKeyData), base64Encode, paddingMode);
        }


        /// <summary>
        /// Encrypts an array of bytes using OpenSSH RSA public key.Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="messageBytes">Message to be encrypted</param>
        /// <param name="publicKeyData"> RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Encrypted bytes</returns>
        public byte[] EncryptBytes(byte[] messageBytes, byte[] publicKeyData, Padding paddingMode = Padding.Pkcs1)
        {
            var publicKey = PublicKey.Load(publicKeyData);

            return EncryptBytes(messageBytes, publicKey, paddingMode);
        }

        /// <summary>
        /// Encrypts an array of bytes using OpenSSH RSA public key.Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="messageBytes">Message to be encrypted</param>
        /// <param name="publicKey"> RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Encrypted bytes</returns>
        public byte[] EncryptBytes(byte[] messageBytes, PublicKey publicKey, Padding paddingMode = Padding.Pkcs1)
        {
            return EncryptBytes(paddingMode, messageBytes, publicKey);
        }

        /// <summary>
        /// Encrypts an array of bytes using RSA public key and pads them(if needed) to make them suitable for decryption with raw RSA algorithm.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <param name="messageBytes">Message to be encrypted</param>
        /// <param name="publicKeyData"> RSA public key bytes (OpenSSH compatible format)</param>
        /// <returns>Byte array represantation of encrypted data</returns>
        public byte[] EncryptBytes(Padding paddingMode, byte[] messageBytes, byte[] publicKeyData)
        {
            var publicKey = RsaPublicKey.Load(publicKeyData);

            return EncryptBytes(paddingMode, messageBytes, publicKey);
        }

        /// <summary>
        /// Encrypts an array of bytes using RSA public key and pads them(if needed) to make them suitable for decryption with raw RSA algorithm.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <param name="messageBytes">Message to be encrypted</param>
        /// <param name="publicKey"> RSA public key bytes (OpenSSH compatible format)</param>
        /// <returns>Byte array represantation of encrypted data</returns>
        public byte[] EncryptBytes(Padding paddingMode, byte[] messageBytes, PublicKey publicKey)
        {
            var asymmetricBlockCipher = CreateAsymmetricBlockCipher(paddingMode);

            // The key object is converted to a library key on every call.
            asymmetricBlockCipher.Init(forEncryption: true, parameters: publicKey.ToBouncyCastleKey());

            try
            {
                // The whole array is one RSA operation with no chunking, so messageBytes must fit
                // one block (245 bytes with PKCS#1 and a 2048-bit key). An empty array is valid
                // and still yields a full k-byte ciphertext. PKCS#1 and OAEP padding are random,
                // so encrypting the same message twice gives different bytes; raw mode gives the
                // same bytes each time.
                return asymmetricBlockCipher.ProcessBlock(messageBytes, 0, messageBytes.Length);
            }
            catch (InvalidCipherTextException e)
            {
                // Only padding failures are rewrapped. An oversized message propagates as the
                // library raises it.
                throw new OpenSslException(e.Message, e);
            }

        }

        /// <summary>
        /// Encrypts data from stream using RSA public key and writes the result into stream.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <param name="messageStream"></param>
        /// <param name="publicKeyData"> RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="outStream"></param>
        /// <param name="base64Encode">If true encrypted data will be base64 encoded bytes otherwise it will be raw data</param>
        /// <param name="withNewLines">If true will insert a new line every 64 characters</param>
        public void EncryptStream(Padding paddingMode, Stream messageStream, byte[] publicKeyData, Stream outStream, bool base64Encode = true, bool withNewLines = true)
        {
            // ReadPublicKey returns a library key directly, so this path goes to the private
            // overload without building a PublicKey object.
            var key = OpenSslUtil.ReadPublicKey(publicKeyData);

            EncryptStream(paddingMode, messageStream, key, outStream, base64Encode, withNewLines);
        }

        /// <summary>
        /// Encrypts data from stream using RSA public key and writes the result into stream.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="messageStream"></param>
        /// <param name="publicKeyFile"> Real path to the file containing the PEM formated public key</param>
        /// <param name="outStream"></param>
        /// <param name="base64Encode">If true encrypted data will be base64 encoded bytes otherwise it will be raw data</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void EncryptStream(Stream messageStream, string publicKeyFile, Stream outStream, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            var key = OpenSslUtil.ParsePublicKeyText(publicKeyFile);
            
            EncryptStream(paddingMode, messageStream, key, outStream, base64Encode, EmitBase64NewLines);         
        }

        /// <summary>
        /// Encrypts data from stream using RSA public key and writes the result into stream.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <param name="messageStream"></param>
        /// <param name="publicKey">Public Key object</param>
        /// <param name="outStream"></param>
        /// <param name="base64Encode">If true encrypted data will be base64 encoded bytes otherwise it will be raw data</param>
        /// <param name="withNewLines">If true will insert a new line every 64 characters</param>
        public void EncryptStream(Padding paddingMode, Stream messageStream, PublicKey publicKey, Stream outStream, bool base64Encode = true, bool withNewLines = true)
        {
            var key = publicKey.ToBouncyCastleKey();

            EncryptStream(paddingMode, messageStream, key, outStream, base64Encode, withNewLines);
        }

        /// <summary>
        /// Encrypts data from stream using RSA public key and writes the result into stream.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="messageStream"></param>
        /// <param name="publicKeyData">RSA public key bytes (OpenSSH compatible format)</param>
        /// <param name="outStream"></param>
        /// <param name="base64Encode">If true encrypted data will be base64 encoded bytes otherwise it will be raw data</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>

        public void EncryptStream(Stream messageStream, byte[] publicKeyData, Stream outStream, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            // withNewLines is fixed at true here; EmitBase64NewLines is not consulted.
            EncryptStream(paddingMode, messageStream, publicKeyData, outStream, base64Encode, true);
        }


        /// <summary>
        /// Encrypts data from stream using RSA public key and writes the result into stream.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="messageStream"></param>
        /// <param name="publicKey"> Public Key object</param>
        /// <param name="outStream"></param>
        /// <param name="base64Encode">If true encrypted data will be base64 encoded bytes otherwise it will be raw data</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void EncryptStream(Stream messageStream, PublicKey publicKey, Stream outStream, bool base64Encode = true, Padding paddingMode = Padding.Pkcs1)
        {
            // withNewLines is fixed at true here; EmitBase64NewLines is not consulted.
            EncryptStream(paddingMode, messageStream, publicKey, outStream, base64Encode, true);
        }


        /// <summary>
        /// Encrypts data from stream using RSA public key and writes the result into stream.
        /// Equivalent to:
        /// <para>openssl rsautl -encrypt +more openssl switch -inkey publickeyfilename -pubin </para>
        /// </summary>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <param name="messageStream"></param>
        /// <param name="publicKey"> Public Key object</param>
        /// <param name="outStream"></param>
        /// <param name="base64Encode">If true encrypted data will be base64 encoded bytes otherwise it will be raw data</param>
        /// <param name="withNewLines">If true will insert a new line every 64 characters</param>
        private void EncryptStream(Padding paddingMode, Stream messageStream, AsymmetricKeyParameter publicKey, Stream outStream, bool base64Encode, bool withNewLines)
        {
            // The cipher is initialised once and reused for every chunk. Each ProcessBlock call is
            // a complete RSA operation with its own padding, so the output is a run of independent
            // k-byte blocks (256 bytes each for a 2048-bit key).
            var asymmetricBlockCipher = CreateAsymmetricBlockCipher(paddingMode);
            asymmetricBlockCipher.Init(true, publicKey);

            // Only the local parameter is replaced; the caller's stream reference is unchanged.
            // The Base64 flags apply to the ciphertext as a whole, not to each block.
            if (base64Encode) { outStream = new Base64OutputStream(outStream, withNewLines); }

            try
            {
                // Each Read result is encrypted as one block, so the buffer is sized to the
                // padding limit (245 bytes with PKCS#1 and a 2048-bit key). An empty input stream
                // writes no blocks.
                var inputBytes = new byte[asymmetricBlockCipher.GetInputBlockSize()];
                int len = 0;

                while ((len = messageStream.Read(inputBytes, 0, inputBytes.Length)) > 0)
                {
                    // Chunk boundaries follow whatever Read returns. Every ciphertext block has
                    // the fixed k-byte length, and DecryptStream reads the blocks back in that
                    // size.
                    var encryptedBytes = asymmetricBlockCipher.ProcessBlock(inputBytes, 0, len);
                    outStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                }

                // The Base64 wrapper created above is disposed here, inside the try and only after
                // every block is written. When base64Encode is false, this method neither flushes
                // nor disposes the caller's stream.
                if (base64Encode) { using (outStream) { } }

            }
            catch (InvalidCipherTextException e)
            {
                throw new OpenSslException(e.Message, e);
            }
            catch (ArgumentException e)
            {
                // The match is on the library's exact message text. If that wording changes, the
                // length message below is no longer used and the exception is rethrown as it is,
                // like every other argument error.
                if (e.Message.Contains("input too large for RSA cipher."))
                {
                    throw new OpenSslException("Data Length Error! When using raw RSA mode make sure the input data not exceeding key length! ", e);
                }
                throw e;
            }
        }

        #endregion


        #region Decrypt

        /// <summary>
        /// Decrypts a string using RSA private key. Can decrypt both (base64 or hex encoded) and raw bytes string
        /// </summary>
        /// <param name="encryptedData">base64 or hex encoded encrypted data string or raw encrypted bytes </param>
        /// <param name="privateKeyBytes">byte[] - RSA private key bytes in PEM format</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Decrypted UTF8 message</returns>
        public string DecryptString(string encryptedData, byte[] privateKeyBytes, string privateKeyPassword = "", Padding paddingMode = Padding.Pkcs1)
        {
            var bytes = CryptoHelpers.NormalizeKeyString(encryptedData);

            // The decrypted bytes are read as UTF-8, and bytes that are not valid UTF-8 become
            // U+FFFD instead of raising an error. With Raw padding and a mismatched key, the
            // result can be a garbled string rather than an exception.
            return Encoding.UTF8.GetString(DecryptBytes(bytes, privateKeyBytes, privateKeyPassword, paddingMode));
        }

        public string DecryptString(string encryptedData, RSAParameters privateKey, Padding paddingMode = Padding.Pkcs1)
        {
            // Sign 1 makes each big-endian array a non-negative number. Without it, a leading byte
            // of 0x80 or above would be read as negative: a single 0x80 byte gives 128, not −128.
            // All eight fields are used, so the parameters must include the private CRT values, as
            // RSA.ExportParameters(true) provides. The arguments go in the order modulus, public
            // exponent, private exponent, P, Q, DP, DQ, InverseQ.
            PrivateKey key = new RsaPrivateKey(new RsaPrivateCrtKeyParameters(new BigInteger(1, privateKey.Modulus),
                                                  new BigInteger(1, privateKey.Exponent),
                                                  new BigInteger(1, privateKey.D), new BigInteger(1, privateKey.P),
                                                  new BigInteger(1, privateKey.Q), new BigInteger(1, privateKey.DP),
                                                  new BigInteger(1, privateKey.DQ),
                                                  new BigInteger(1, privateKey.InverseQ)));

            var bytes = CryptoHelpers.NormalizeKeyString(encryptedData);

            // The result is read as UTF-8; invalid sequences become U+FFFD rather than raising an
            // error.
            return Encoding.UTF8.GetString(DecryptBytes(bytes, key, paddingMode));
        }

        /// <summary>
        /// Decrypts a string using RSA private key. Can decrypt both (base64 or hex encoded) and raw bytes string
        /// </summary>
        /// <param name="encryptedData">base64 or hex encoded encrypted data string or raw encrypted bytes </param>
        /// <param name="privateKey">Real file path to the file containing the RSA private key in PEM format</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Decrypted UTF8 message</returns>
        public string DecryptString(string encryptedData, string privateKey, string privateKeyPassword = "", Padding paddingMode = Padding.Pkcs1)
        {
            var privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);

            var bytes = CryptoHelpers.NormalizeKeyString(encryptedData);

            return Encoding.UTF8.GetString(DecryptBytes(bytes, privateKeyBytes, privateKeyPassword, paddingMode));
        }

        /// <summary>
        /// Decrypts a string using RSA private key. Can decrypt both (base64 or hex encoded) and raw bytes string
        /// </summary>
        /// <param name="encryptedData">base64 or hex encoded encrypted data string or raw encrypted bytes </param>
        /// <param name="privateKey"><see cref="PrivateKey">PrivateKey</see> file object</param>
        /// <param name="paddingMode"><see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Decrypted UTF8 message</returns>
        public string DecryptString(string encryptedData, PrivateKey privateKey, Padding paddingMode = Padding.Pkcs1)
        {
            var bytes = CryptoHelpers.NormalizeKeyString(encryptedData);

            // The result is read as UTF-8; invalid sequences become U+FFFD rather than raising an
            // error.
            return Encoding.UTF8.GetString(DecryptBytes(bytes, privateKey, paddingMode));
        }

        /// <summary>
        /// Decrypts the contents of file by using RSA private key and writes the clear text result into a new file.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -ingfilename filename -out filename -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="encryptedFile"> Full path to encrypted file.</param>
        /// <param name="privateKey">File path to RSA private key</param>
        /// <param name="outputFile"> Full path to new file to write decryption output.</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptFile(FileInfo encryptedFile, string privateKey, string outputFile, Padding paddingMode = Padding.Pkcs1)
        {
            // An empty password means the key file is read as unprotected. A protected key needs
            // the overload that takes privateKeyPassword.
            var password = string.Empty;

            var privateKeyData = OpenSslUtil.LoadBytes(privateKey);

            using (Stream inFile = encryptedFile.OpenRead())
            {
                // The output file is created before decryption starts. A failure on any block
                // leaves it holding the plaintext written so far.
                using (Stream outFile = File.Create(outputFile))
                {
                    DecryptStream(inFile, privateKeyData, password, outFile, paddingMode);
                }
            }
        }

        /// <summary>
        /// Decrypts the contents of file by using RSA private key and writes the clear text result into a new file.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="encryptedFile"> Full path to encrypted file.</param>
        /// <param name="privateKey">File path to RSA private key</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="outputFile">Full path to new file to write decryption output.</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>

        public void DecryptFile(FileInfo encryptedFile, string privateKey, string privateKeyPassword, string outputFile, Padding paddingMode = Padding.Pkcs1)
        {
            var privateKeyData = OpenSslUtil.LoadBytes(privateKey);

            using (Stream inFile = encryptedFile.OpenRead())
            {
                using (Stream outFile = File.Create(outputFile))
                {

                    DecryptStream(inFile, privateKeyData, privateKeyPassword, outFile, paddingMode);
                }
            }
        }

        /// <summary>
        /// Decrypts the contents of file by using RSA private key and writes the clear text result into a new file.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="encryptedFile"> Full path to encrypted file.</param>
        /// <param name="privateKey">File path to RSA private key</param>
        /// <param name="outputFile">Full path to new file to write decryption output.</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptFile(string encryptedFile, string privateKey, string outputFile, Padding paddingMode = Padding.Pkcs1)
        {
            // An empty password means the key file is read as unprotected.
            var password = string.Empty;

            var privateKeyData = OpenSslUtil.LoadBytes(privateKey);

            using (Stream inFile = File.OpenRead(encryptedFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {
                    DecryptStream(inFile, privateKeyData, password, outFile, paddingMode);
                }
            }
        }

        /// <summary>
        /// Decrypts the contents of file by using RSA private key and writes the clear text result into a new file.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="encryptedFile"> Full path to encrypted file.</param>
        /// <param name="privateKey">RSA private key object</param>
        /// <param name="outputFile">Full path to new file to write decryption output.</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptFile(string encryptedFile, RSAParameters privateKey, string outputFile, Padding paddingMode = Padding.Pkcs1)
        {
            // Same conversion as in DecryptString(string, RSAParameters). All eight private CRT
            // fields must be present.
            PrivateKey key = new RsaPrivateKey(new RsaPrivateCrtKeyParameters(new BigInteger(1, privateKey.Modulus),
                    new BigInteger(1, privateKey.Exponent),
                    new BigInteger(1, privateKey.D), new BigInteger(1, privateKey.P),
                    new BigInteger(1, privateKey.Q), new BigInteger(1, privateKey.DP),
                    new BigInteger(1, privateKey.DQ),
                    new BigInteger(1, privateKey.InverseQ)));

            using (Stream inFile = File.OpenRead(encryptedFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {
                    DecryptStream(inFile, key, outFile, paddingMode);
                }
            }
        }

        /// <summary>
        /// Decrypts the contents of file by using RSA private key and writes the clear text result into a new file.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="encryptedFile"> Full path to encrypted file.</param>
        /// <param name="privateKey">RSA private key object</param>
        /// <param name="outputFile">Full path to new file to write decryption output.</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptFile(string encryptedFile, PrivateKey privateKey, string outputFile, Padding paddingMode = Padding.Pkcs1)
        {
            using (Stream inFile = File.OpenRead(encryptedFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {

                    DecryptStream(inFile, privateKey, outFile, paddingMode);
                }
            }
        }

        /// <summary>
        /// Decrypts the contents of file by using RSA private key and writes the clear text result into a new file.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="encryptedFile"> Full path to encrypted file.</param>
        /// <param name="privateKey">File path to RSA private key</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="outputFile">Full path to new file to write decryption output.</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>

        public void DecryptFile(string encryptedFile, string privateKey, string privateKeyPassword, string outputFile, Padding paddingMode = Padding.Pkcs1)
        {
            var privateKeyData = OpenSslUtil.LoadBytes(privateKey);

            using (Stream inFile = File.OpenRead(encryptedFile))
            {
                using (Stream outFile = File.Create(outputFile))
                {
                    DecryptStream(inFile, privateKeyData, privateKeyPassword, outFile, paddingMode);
                }
            }
        }

        /// <summary>
        /// Decrypts a byte array using the <see cref="RsaPrivateKey">RsaPrivateKey</see> provided . 
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageBytes">Encrypted data</param>
        /// <param name="privateKeyData">RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Decrypted data</returns>
        public byte[] DecryptBytes(byte[] messageBytes, byte[] privateKeyData, string privateKeyPassword = "", Padding paddingMode = Padding.Pkcs1)
        {
            var privateKey = OpenSslUtil.LoadPrivateKey(privateKeyData, privateKeyPassword);

            var asymmetricBlockCipher = CreateAsymmetricBlockCipher(paddingMode);

            asymmetricBlockCipher.Init(forEncryption: false, parameters: privateKey);

            try
            {
                // The whole array is one RSA block, so it must be the ciphertext of a single
                // encryption, at most k bytes. Multi-block output from EncryptStream is handled by
                // DecryptStream instead.
                return asymmetricBlockCipher.ProcessBlock(messageBytes, 0, messageBytes.Length);
            }
            catch (InvalidCipherTextException e)
            {
                // Only padding failures are rewrapped. A block of the wrong length propagates as
                // the library raises it.
                throw new OpenSslException(e.Message, e);
            }
        }


        /// <summary>
        /// Decrypts a byte array using the <see cref="RSAParameters">RSA Private parameters</see>provided . 
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageBytes">Encrypted data</param>
        /// <param name="privateKey">RSA private parameters</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Decrypted data</returns>
        public byte[] DecryptBytes(byte[] messageBytes, RSAParameters privateKey, Padding paddingMode = Padding.Pkcs1)
        {
            // Same conversion as in DecryptString(string, RSAParameters). All eight private CRT
            // fields must be present.
            PrivateKey key = new RsaPrivateKey(new RsaPrivateCrtKeyParameters(new BigInteger(1, privateKey.Modulus),
                                                 new BigInteger(1, privateKey.Exponent),
                                                 new BigInteger(1, privateKey.D), new BigInteger(1, privateKey.P),
                                                 new BigInteger(1, privateKey.Q), new BigInteger(1, privateKey.DP),
                                                 new BigInteger(1, privateKey.DQ),
                                                 new BigInteger(1, privateKey.InverseQ)));

            return DecryptBytes(messageBytes, key, paddingMode);
        }


        /// <summary>
        /// Decrypts a byte array using the <see cref="PrivateKey">PrivateKey</see> provided . 
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageBytes">Encrypted data</param>
        /// <param name="privateKey">RSA private key object</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        /// <returns>Decrypted data</returns>
        public byte[] DecryptBytes(byte[] messageBytes, PrivateKey privateKey, Padding paddingMode = Padding.Pkcs1)
        {
            var privateKeyParameter = privateKey.ToBouncyCastleKey();

            var asymmetricBlockCipher = CreateAsymmetricBlockCipher(paddingMode);

            asymmetricBlockCipher.Init(forEncryption: false, parameters: privateKeyParameter);

            try
            {
                // One block only, as in the byte-array overload above. The key object is converted
                // on every call.
                return asymmetricBlockCipher.ProcessBlock(messageBytes, 0, messageBytes.Length);
            }
            catch (InvalidCipherTextException e)
            {
                throw new OpenSslException(e.Message, e);
            }
        }


        /// <summary>
        /// Decrypts a stream using RSA private key and writes the clear text result into a output stream.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageStream">The stream to read the encrypted data from</param>
        /// <param name="privateKeyData">RSA private key byte array</param>
        /// <param name="outStream">The stream used to write the decrypted data to</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>

        public void DecryptStream(Stream messageStream, byte[] privateKeyData, Stream outStream, Padding paddingMode = Padding.Pkcs1)
        {
            var password = string.Empty;

            DecryptStream(messageStream, privateKeyData, password, outStream, paddingMode);
        }

        /// <summary>
        /// Decrypts a stream using RSA private key and writes the clear text result into a output stream.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageStream">The stream to read the encrypted data from</param>
        /// <param name="privateKeyData">RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="outStream">The stream used to write the decrypted data to</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptStream(Stream messageStream, byte[] privateKeyData, string privateKeyPassword, Stream outStream, Padding paddingMode = Padding.Pkcs1)
        {
            // The key is loaded, and any password applied, before the message stream is read.
            var privateKey = RsaPrivateKey.Load(privateKeyData, privateKeyPassword);

            DecryptStream(messageStream, privateKey, outStream, paddingMode);
        }

        /// <summary>
        /// Decrypts a stream using RSA private key and writes the clear text result into a output stream.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageStream">The stream to read the encrypted data from</param>
        /// <param name="privateKeyFileName">Full path to the file containing the RSA private key in PEM format</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="outStream">The stream used to write the decrypted data to</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptStream(Stream messageStream, string privateKeyFileName, string privateKeyPassword, Stream outStream, Padding paddingMode = Padding.Pkcs1)
        {
            var privateKey = PrivateKey.Load(privateKeyFileName, privateKeyPassword);
            DecryptStream(messageStream, privateKey, outStream, paddingMode);
        }

        /// <summary>
        /// Decrypts a stream using RSA private key and writes the clear text result into a output stream.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageStream">The stream to read the encrypted data from</param>
        /// <param name="privateKeyFileName">Full path to the file containing the RSA private key in PEM format</param>
        /// <param name="outStream">The stream used to write the decrypted data to</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptStream(Stream messageStream, string privateKeyFileName, Stream outStream, Padding paddingMode = Padding.Pkcs1)
        {
            var privateKey = PrivateKey.Load(privateKeyFileName);

            DecryptStream(messageStream, privateKey, outStream, paddingMode);
        }

        /// <summary>
        /// Decrypts a stream using RSA private key and writes the clear text result into a output stream.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageStream">The stream to read the encrypted data from</param>
        /// <param name="privateKey">RSA private key object</param> 
        /// <param name="outStream">The stream used to write the decrypted data to</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptStream(Stream messageStream, RSAParameters privateKey, Stream outStream, Padding paddingMode = Padding.Pkcs1)
        {
            // Same conversion as in DecryptString(string, RSAParameters). All eight private CRT
            // fields must be present.
            PrivateKey key = new RsaPrivateKey(new RsaPrivateCrtKeyParameters(new BigInteger(1, privateKey.Modulus),
                                                 new BigInteger(1, privateKey.Exponent),
                                                 new BigInteger(1, privateKey.D), new BigInteger(1, privateKey.P),
                                                 new BigInteger(1, privateKey.Q), new BigInteger(1, privateKey.DP),
                                                 new BigInteger(1, privateKey.DQ),
                                                 new BigInteger(1, privateKey.InverseQ)));

            DecryptStream(messageStream, key, outStream, paddingMode);
        }

        /// <summary>
        /// Decrypts a stream using RSA private key and writes the clear text result into a output stream.
        /// Equivalent to:
        /// <para>openssl rsautl -decrypt +more openssl switch -inkey privatekeyfilename </para>
        /// </summary>
        /// <param name="messageStream">The stream to read the encrypted data from</param>
        /// <param name="privateKey">RSA private key object</param> 
        /// <param name="outStream">The stream used to write the decrypted data to</param>
        /// <param name="paddingMode"> <see cref="Padding">Padding</see> - Padding algorithm to use for decryption. PKCS1 is default one. Supply None for raw padding.</param>
        public void DecryptStream(Stream messageStream, PrivateKey privateKey, Stream outStream, Padding paddingMode = Padding.Pkcs1)
        {

            var asymmetricBlockCipher = CreateAsymmetricBlockCipher(paddingMode);

            // The padding must match the one used to encrypt. Pss takes the PKCS#1 fallback in
            // CreateAsymmetricBlockCipher(Padding).
            asymmetricBlockCipher.Init(forEncryption: false, parameters: privateKey.ToBouncyCastleKey());

            // When the stream looks like Base64, it is read through a decoding wrapper. Output
            // from EncryptStream can therefore be passed in unchanged whether or not base64Encode
            // was set. There is no flag to force either reading.
            if (Base64Util.IsPossiblyBase64(messageStream))
            {
                messageStream = new Base64InputStream(messageStream);
            }

            try
            {
                // For decryption the input block size is the modulus length in bytes: 256 for a
                // 2048-bit key, whatever the padding. This matches the fixed-size blocks
                // EncryptStream writes. Each Read result is decrypted as one block, so the stream
                // must deliver whole blocks; a shorter read is decrypted on its own.
                var buffer = new byte[asymmetricBlockCipher.GetInputBlockSize()];

                var read = 0;

                while ((read = messageStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var output = asymmetricBlockCipher.ProcessBlock(buffer, 0, read);

                    // Each block's plaintext is written as soon as it is decrypted. A failure on a
                    // later block leaves the earlier plaintext already in outStream.
                    outStream.Write(output, 0, output.Length);
                }

            }
            catch (InvalidCipherTextException e)
            {
                throw new OpenSslException(e.Message, e);
            }
            catch (DataLengthException e)
            {
                // A block of the wrong length, for example from a truncated file or from Base64
                // text that was not recognised as such, is reported as OpenSslException, the same
                // as a padding failure.
                throw new OpenSslException(e.Message, e);
            }

            // Reached only when every block has decrypted. The stream is flushed but not closed,
            // and it stays owned by the caller.
            outStream.Flush();
        }

        #endregion



        #region Sign


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKeyBytes">OpenSSL RSA private key bytes (PEM format)</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStringRaw(string inputData, byte[] privateKeyBytes, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The UTF-8 bytes of the string are signed, so a verifier must hash the same UTF-8
            // form, as VerifyString does.
            var messageBytes = Encoding.UTF8.GetBytes(inputData);

            return SignBytes(messageBytes, privateKeyBytes, privateKeyPassword, digestAlgorithm);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKeyBytes">OpenSSL RSA private key bytes (PEM format)</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStringRaw(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStringRaw(inputData, privateKeyBytes, string.Empty, digestAlgorithm);
        }


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStringRaw(string inputData, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            var privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);

            return SignStringRaw(inputData, privateKeyBytes, privateKeyPassword, digestAlgorithm);
        }


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStringRaw(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStringRaw(inputData, privateKey, string.Empty, digestAlgorithm);
        }


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKeyBytes">OpenSSL RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignString(string inputData, byte[] privateKeyBytes, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);


            var signatureBytes = SignBytes(messageBytes, privateKeyBytes, privateKeyPassword, digestAlgorithm);


            // Base64 is always produced with line breaks and then stripped on request, so
            // EmitBase64NewLines has no effect here. The stripping removes only
            // Environment.NewLine sequences. A 2048-bit signature is 256 bytes, which is 344
            // Base64 characters or 512 hex characters.
            var signatureString = base64Encode ? Base64Util.Encode(signatureBytes, true) : OpenSslUtil.ToHexString(signatureBytes);

            if (!withNewLines)
            {
                signatureString = signatureString.Replace(Environment.NewLine, string.Empty);
            }

            return signatureString;
        }


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKeyBytes">OpenSSL RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignStringPSS(string inputData, byte[] privateKeyBytes, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);

            var signatureBytes = SignBytesPSS(messageBytes, privateKeyBytes, privateKeyPassword, digestAlgorithm);

            // Same encoding rule as SignString: breaks are always added, then removed when
            // withNewLines is false.
            var signatureString = base64Encode ? Base64Util.Encode(signatureBytes, true) : OpenSslUtil.ToHexString(signatureBytes);

            if (!withNewLines)
            {
                signatureString = signatureString.Replace(Environment.NewLine, string.Empty);
            }

            return signatureString;
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignString(string inputData, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);


            var signatureBytes = SignBytes(messageBytes, privateKey, digestAlgorithm);


            // Same encoding rule as SignString: breaks are always added, then removed when
            // withNewLines is false.
            var signatureString = base64Encode ? Base64Util.Encode(signatureBytes, true) : OpenSslUtil.ToHexString(signatureBytes);

            if (!withNewLines)
            {
                signatureString = signatureString.Replace(Environment.NewLine, string.Empty);
            }

            return signatureString;
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignStringPSS(string inputData, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            var messageBytes = Encoding.UTF8.GetBytes(inputData);


            var signatureBytes = SignBytesPSS(messageBytes, privateKey, digestAlgorithm);


            // Same encoding rule as SignString: breaks are always added, then removed when
            // withNewLines is false.
            var signatureString = base64Encode ? Base64Util.Encode(signatureBytes, true) : OpenSslUtil.ToHexString(signatureBytes);

            if (!withNewLines)
            {
                signatureString = signatureString.Replace(Environment.NewLine, string.Empty);
            }

            return signatureString;
        }


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKeyBytes">OpenSSL RSA private key byte array</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignString(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignString(inputData, privateKeyBytes, string.Empty, digestAlgorithm, base64Encode, withNewLines);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKeyBytes">OpenSSL RSA private key byte array</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignStringPSS(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignStringPSS(inputData, privateKeyBytes, string.Empty, digestAlgorithm, base64Encode, withNewLines);
        }


        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignString(string inputData, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            var privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);

            return SignString(inputData, privateKeyBytes, privateKeyPassword, digestAlgorithm, base64Encode, withNewLines);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputData">Data to sign</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="base64Encode"></param>
        /// <param name="withNewLines"></param>
        /// <returns>signature string</returns>
        public string SignString(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignString(inputData, privateKey, string.Empty, digestAlgorithm, base64Encode, withNewLines);
        }

        public string SignStringPSS(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            // The key is loaded with an empty password, so only unprotected keys work through this
            // overload.
            var privateKeyObject = PrivateKey.Load(privateKey, string.Empty);
            return SignStringPSS(inputData, privateKeyObject, digestAlgorithm, base64Encode, withNewLines);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <param name="privateKey">OpenSSL RSA private key byte array</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytes(messageBytes, privateKey, string.Empty, digestAlgorithm);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <param name="privateKey">OpenSSL RSA private key byte array</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignBytesPSS(byte[] messageBytes, byte[] privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytesPSS(messageBytes, privateKey, string.Empty, digestAlgorithm);
        }


        /// <summary>
        /// Private encryption / sign is purely mathematical direct encryption, which is mathematical dual with public key encryption. 
        /// Private encryption / sign can be performed on raw data without padding and instead could also be expressed as X^D mod M. 
        /// Equivalent to:
        /// <para>openssl here is no direct equivalent. It uses X?D mod M with the raw input.</para>
        /// </summary>
        /// <param name="messageBytes">Data to process</param>
        /// <param name="privateKey">OpenSSL RSA private key byte array</param>
        /// <param name="padding"> <see cref="Padding">Padding</see> - Padding algorithm to use for encrypt. Supply None for raw encryption.</param>
        /// <returns>signature bytes</returns>
        public byte[] PrivateEncrypt(byte[] messageBytes, byte[] privateKey, Padding padding = Padding.Raw)
        {
            // The default padding here is Raw, not Pkcs1 as in the encrypt methods, so the input
            // must already be a block numerically below the modulus. An empty password means the
            // key is loaded as unprotected.
            return PrivateEncrypt(messageBytes, privateKey, string.Empty, padding);
        }

        /// <summary>
        /// Private encryption / sign is purely mathematical direct encryption, which is mathematical dual with public key encryption. 
        /// Private encryption / sign can be performed on raw data without padding and instead could also be expressed as X^D mod M. 
        /// Equivalent to:
        /// <para>openssl here is no direct equivalent. It uses X?D mod M with the raw input.</para>
        /// </summary>
        /// <param name="messageBytes">Data to process</param>
        /// <param name="privateKey"><see cref="RsaPrivateKey">RsaPrivateKey</see></param>
        /// <param name="padding"> <see cref="Padding">Padding</see> - Padding algorithm to use for encrypt. Supply None for raw encryption.</param>
        /// <returns>signature bytes</returns>
        public byte[] PrivateEncrypt(byte[] messageBytes, RsaPrivateKey privateKey, Padding padding = Padding.Raw)
        {
            // The key object is converted on each call; no key bytes are parsed.
            return SignBytes(messageBytes, privateKey.ToBouncyCastleKey(), padding);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <param name="privateKey">OpenSSL RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            var key = PrivateKey.Load(privateKey, privateKeyPassword);

            return SignBytes(messageBytes, key.ToBouncyCastleKey(), digestAlgorithm);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <param name="privateKey">OpenSSL RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignBytesPSS(byte[] messageBytes, byte[] privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            var key = PrivateKey.Load(privateKey, privateKeyPassword);

            return SignBytesPSS(messageBytes, key.ToBouncyCastleKey(), digestAlgorithm);
        }


        /// <summary>
        /// Private encryption / sign is purely mathematical direct encryption, which is mathematical dual with public key encryption. 
        /// Private encryption / sign can be performed on raw data without padding and instead could also be expressed as X^D mod M. 
        /// Equivalent to:
        /// <para>openssl here is no direct equivalent. It uses X?D mod M with the raw input.</para>
        /// </summary>
        /// <param name="messageBytes">Data to process</param>
        /// <param name="privateKey">OpenSSL RSA private key byte array</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="padding"> <see cref="Padding">Padding</see> - Padding algorithm to use for encrypt. Supply None for raw encryption.</param>
        /// <returns>signature bytes</returns>
        public byte[] PrivateEncrypt(byte[] messageBytes, byte[] privateKey, string privateKeyPassword, Padding padding = Padding.Raw)
        {
            var key = PrivateKey.Load(privateKey, privateKeyPassword);
            // Key loading happens before the RSA step, so a wrong password fails before any data
            // is processed.
            return SignBytes(messageBytes, key.ToBouncyCastleKey(), padding);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignBytes(byte[] messageBytes, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytes(messageBytes, privateKey.ToBouncyCastleKey(), digestAlgorithm);
        }

        /// <summary>
        /// Signs data using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignBytesPSS(byte[] messageBytes, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytesPSS(messageBytes, privateKey.ToBouncyCastleKey(), digestAlgorithm);
        }


        /// <summary>
        /// Signs stream using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding algorithm to use for sign. Supply None for raw data signing.</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStream(Stream inputStream, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, Padding padding = Padding.Raw)
        {
            return SignStream(inputStream, privateKey, string.Empty, digestAlgorithm, padding);
        }


        /// <summary>
        /// Signs stream using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="outputStream"></param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding algorithm to use for sign. Supply None for raw data signing.</param>
        public void SignStream(Stream inputStream, string privateKey, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, Padding padding = Padding.Raw)
        {
            SignStream(inputStream, privateKey, string.Empty, outputStream, digestAlgorithm, padding);
        }


        /// <summary>
        /// Signs stream using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding algorithm to use for sign. Supply None for raw data signing.</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStream(Stream inputStream, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, Padding padding = Padding.Raw)
        {
            // The key string goes through LoadBytes before RsaPrivateKey.Load, so a wrong password
            // fails before the stream is read.
            var key = RsaPrivateKey.Load(OpenSslUtil.LoadBytes(privateKey), privateKeyPassword);
            return SignStream(inputStream, key, digestAlgorithm, padding);
        }


        /// <summary>
        /// Signs stream using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding algorithm to use for sign. Supply None for raw data signing.</param>
        /// <returns>signature bytes</returns>
        public byte[] SignStream(Stream inputStream, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, Padding padding = Padding.Raw)
        {
            var keyParams = privateKey.ToBouncyCastleKey();

            try
            {
                // Only the PSS branch uses this instance, as the mask-generation digest and as the
                // source of the salt length. The message itself is hashed by a separate instance
                // created in the call. The cast converts by numeric value, so the digest chosen
                // depends only on the number behind the HashAlgorithm value. Renumbering either
                // enum changes which digest is used.
                var digest = NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgorithm);

                // Any padding other than Pss, including the default Raw and also Pkcs1, signs with
                // RsaDigestSigner. It hashes the stream and signs the DER DigestInfo with PKCS#1
                // v1.5 padding. Raw therefore gives exactly the same signature as Pkcs1 on this
                // path.
                ISigner signer = new RsaDigestSigner(NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgorithm));

                // For Pss the salt length is the digest length and the trailer is 0xBC. These
                // match the PssSigner(engine, digest) defaults that SignBytesPSS and CheckSignPSS
                // use, so a PSS signature of a stream verifies with VerifyBytesPSS over the same
                // bytes.
                if (padding == Padding.Pss)
                    signer = new PssSigner(new RsaBlindedEngine(), NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgorithm), digest, digest.GetDigestSize(), PssSigner.TrailerImplicit);

                signer.Init(forSigning: true, parameters: keyParams);

                // The stream is read in 1 MiB (1,048,576-byte) pieces and fed to the signer in
                // order. Only the digest state is kept, so memory use does not grow with the
                // stream. An empty stream signs the digest of zero bytes.
                var buff = new byte[1024*1024];

                var len = 0;

                while ((len = inputStream.Read(buff, 0, buff.Length)) > 0)
                {
                    signer.BlockUpdate(buff, 0, len);
                }

                // The signature is as long as the modulus, for example 256 bytes for a 2048-bit
                // key.
                return signer.GenerateSignature();
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                // A public key passed for signing ends here and is reported as
                // WrongPrivateKeyException.
                throw new WrongPrivateKeyException(e.Message, e);
            }
        }


        /// <summary>
        /// Signs stream using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="outputStream"></param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding algorithm to use for sign. Supply None for raw data signing.</param>

        public void SignStream(Stream inputStream, PrivateKey privateKey, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, Padding padding = Padding.Pkcs1)
        {
            var signature = SignStream(inputStream, privateKey, digestAlgorithm, padding);

            // The raw signature bytes are written with no encoding. The output stream is neither
            // flushed nor closed.
            outputStream.Write(signature, 0, signature.Length);
        }


        /// <summary>
        /// Signs stream using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="outputStream"></param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding algorithm to use for sign. Supply None for raw data signing.</param>

        public void SignStream(Stream inputStream, string privateKey, string privateKeyPassword, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, Padding padding = Padding.Raw)
        {
            var signature = SignStream(inputStream, privateKey, privateKeyPassword, digestAlgorithm, padding);
            // The raw signature bytes are written with no encoding. The output stream is neither
            // flushed nor closed.
            outputStream.Write(signature, 0, signature.Length);
        }

        /// <summary>
        /// Signs a file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignFile(string inputFile, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The empty string goes into the password position of SignFile(FileInfo, string,
            // string, ...), so the key is loaded without a password.
            var privateKeyFile = string.Empty;

            return SignFile(new FileInfo(inputFile), privateKey, privateKeyFile, digestAlgorithm);
        }


        /// <summary>
        /// Signs a file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignFile(FileInfo inputFile, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignFile(inputFile, privateKey, string.Empty, digestAlgorithm);
        }


        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile"> The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(string inputFile, string privateKey, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The empty string goes into the password position of the overload called, so the key
            // is loaded without a password.
            var privateKeyFile = string.Empty;

            SignFile(new FileInfo(inputFile), privateKey, privateKeyFile, new FileInfo(signatureFile), digestAlgorithm);
        }


        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile"> The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(string inputFile, PrivateKey privateKey, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(new FileInfo(inputFile), privateKey, new FileInfo(signatureFile), digestAlgorithm);
        }

        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile"> The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(FileInfo inputFile, PrivateKey privateKey, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            // The signature file is created before the input is opened, so a missing input file
            // still leaves an empty signature file behind.
            using (Stream outFile = signatureFile.Create())
            {
                using (Stream inFile = inputFile.OpenRead())
                {
                    // This resolves to the SignStream overload whose padding default is Pkcs1,
                    // giving a PKCS#1 v1.5 signature.
                    SignStream(inFile, privateKey, outFile, digestAlgorithm);
                }

            }
        }


        /// <summary>
        /// Signs a file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(FileInfo inputFile, string privateKey, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(inputFile, privateKey, string.Empty, signatureFile, digestAlgorithm);
        }


        /// <summary>
        /// Signs a file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignFile(FileInfo inputFile, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");

            using (Stream inFile = inputFile.OpenRead())
            {
                // The padding default on this SignStream overload is Raw, which signs exactly as
                // Pkcs1.
                return SignStream(inFile, privateKey, privateKeyPassword, digestAlgorithm);
            }

        }


        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile"> The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(string inputFile, string privateKey, string privateKeyPassword, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, new FileInfo(signatureFile), digestAlgorithm);
        }

        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        /// <returns>signature bytes</returns>
        public byte[] SignFile(FileInfo inputFile, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");

            using (Stream inFile = inputFile.OpenRead())
            {
                return SignStream(inFile, privateKey, digestAlgorithm);
            }
        }


        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA private key string</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(FileInfo inputFile, string privateKey, string privateKeyPassword, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            using (Stream outFile = signatureFile.Create())
            {
                using (Stream inFile = inputFile.OpenRead())
                {
                    // Padding defaults to Raw on this path, which signs exactly as Pkcs1.
                    SignStream(inFile, privateKey, privateKeyPassword, outFile, digestAlgorithm);
                }

            }
        }


        /// <summary>
        /// Signs file using RSA private key. Equivalent to:
        /// <para>openssl dgst digestAlgorithm -sign privateKeyFile FILENAME </para>
        /// </summary>
        /// <param name="inputFile">The file to read data from.</param>
        /// <param name="privateKey">OpenSSL RSA <see cref="PrivateKey">PrivateKey</see> object</param>
        /// <param name="privateKeyPassword">Required only if the private key is password protected</param>
        /// <param name="signatureFile">The file to write the signature to</param>
        /// <param name="digestAlgorithm"> Digest Algorithm to use for signature creation. Default is SHA1</param>
        public void SignFile(FileInfo inputFile, PrivateKey privateKey, string privateKeyPassword, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            using (Stream outFile = signatureFile.Create())
            {
                using (Stream inFile = inputFile.OpenRead())
                {
                    SignStream(inFile, privateKey, outFile, digestAlgorithm);
                }

            }
        }


        /// <summary>
        /// Verifies RSA signature for specified string. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKey">RSA public key (OpenSSH format)</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>

        public bool VerifyString(string data, string signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var key = OpenSslUtil.ParsePublicKeyText(publicKey);
            // The data is encoded as UTF-8, matching what SignString and SignStringRaw sign.
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = CryptoHelpers.NormalizeKeyText(signature);

            return CheckSign(dataBytes, signatureBytes, key, digestAlgo);
        }

        /// <summary>
        /// Verifies RSA PSS signature for specified string. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKey">RSA public key (OpenSSH format)</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>

        public bool VerifyStringPSS(string data, string signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var key = OpenSslUtil.ParsePublicKeyText(publicKey);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = CryptoHelpers.NormalizeKeyText(signature);

            return CheckSignPSS(dataBytes, signatureBytes, key, digestAlgo);
        }


        /// <summary>
        /// Verifies RSA signature for specified string. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKey">RSA <see cref="PublicKey">Public Key</see> object</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>

        public bool VerifyString(string data, string signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return CheckSign(dataBytes, signatureBytes, publicKey.ToBouncyCastleKey(), digestAlgo);
        }


        /// <summary>
        /// Verifies RSA PSS signature for specified string. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKey">RSA <see cref="PublicKey">Public Key</see> object</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>

        public bool VerifyStringPSS(string data, string signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return CheckSignPSS(dataBytes, signatureBytes, publicKey.ToBouncyCastleKey(), digestAlgo);
        }


        /// <summary>
        /// Verifies RSA Signature for specified string. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKeyBytes"> RSA Public key bytes (OpenSSH compatible format)</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>
        public bool VerifyString(string data, string signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var key = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return CheckSign(dataBytes, signatureBytes, key, digestAlgo);
        }

        /// <summary>
        /// Verifies RSA PSS Signature for specified string. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKeyBytes"> RSA Public key bytes (OpenSSH compatible format)</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>
        public bool VerifyStringPSS(string data, string signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var key = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return CheckSignPSS(dataBytes, signatureBytes, key, digestAlgo);
        }

        /// <summary>
        /// Verifies RSA signature for specified data. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKeyBytes">RSA Public key bytes (OpenSSH compatible format)</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>
        public bool VerifyString(string data, byte[] signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var key = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            // The signature bytes are used as given, with no Base64 or hex decoding.
            var signatureBytes = signature;

            return CheckSign(dataBytes, signatureBytes, key, digestAlgo);
        }

        /// <summary>
        /// Verifies RSA PSS signature for specified data. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKeyBytes">RSA Public key bytes (OpenSSH compatible format)</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>
        public bool VerifyStringPSS(string data, byte[] signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var key = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var signatureBytes = signature;

            return CheckSignPSS(dataBytes, signatureBytes, key, digestAlgo);
        }

        /// <summary>
        /// Verifies RSA Signature for specified data. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKey"> Base64 encoded OpenSSH RSA Public key string</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>
        public bool VerifyString(string data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var rsapublicKey = RsaPublicKey.Load(publicKey);

            var dataBytes = Encoding.UTF8.GetBytes(data);

            // The signature array is used as given; only the key string is parsed.
            return CheckSign(dataBytes, signature, rsapublicKey.ToBouncyCastleKey(), digestAlgo);
        }

        /// <summary>
        /// Verifies RSA PSS Signature for specified data. Equivalent to:
        /// <para>openssl dgst digestAlgo -verify publicKeyFile -signature signatureFile FILE</para>
        /// </summary>
        /// <param name="data">Verify signature of this data</param>
        /// <param name="signature">Signature to verify</param>
        /// <param name="publicKey"> Base64 encoded OpenSSH RSA Public key string</param>
        /// <param name="digestAlgo">Digest Algorithm to use for verification</param>
        /// <returns>The result of the verification process</returns>
        public bool VerifyStringPSS(string data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var rsapublicKey = RsaPublicKey.Load(publicKey);

            var dataBytes = Encoding.UTF8.GetBytes(data);

            return CheckSignPSS(dataBytes, signature, rsapublicKey.ToBouncyCastleKey(), digestAlgo);
        }


        /// <summary>
        /// Verify a signed byte[] message against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="data">array of bytes that generated the signature</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgo">Hash algorithm that was used during signature generation</param>
        /// <returns>true if the signature verification succeeded</returns>
        public bool VerifyBytes(byte[] data, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var rsapublicKey = RsaPublicKey.Load(publicKey);

            return CheckSign(data, signature, rsapublicKey.ToBouncyCastleKey(), digestAlgo);
        }

        /// <summary>
        /// Verify a signed byte[] message against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="data">array of bytes that generated the signature</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgo">Hash algorithm that was used during signature generation</param>
        /// <returns>true if the signature verification succeeded</returns>
        public bool VerifyBytesPSS(byte[] data, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var rsapublicKey = RsaPublicKey.Load(publicKey);

            return CheckSignPSS(data, signature, rsapublicKey.ToBouncyCastleKey(), digestAlgo);
        }

        /// <summary>
        /// Private decryption / verification is purely mathematical direct decryption, which is mathematical dual with public key decryption.
        /// Private decryption / verification can be performed on raw data without padding and instead could also be expressed as X^D mod M.
        /// Equivalent to:
        /// <para>openssl dgst modename - verify publicKeyFile - signature signatureFile FILE</para>
        /// </summary>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for theRSA public key(OpenSsh compatible format)</param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding to be used</param>
        /// <returns></returns>
        public byte[] PublicDecrypt(byte[] signature, PublicKey publicKey, Padding padding = Padding.Raw)
        {
            // The inverse of PrivateEncrypt with the same padding. In Raw mode the leading zero
            // bytes of the original block are not returned. To compare the result with
            // PrivateEncrypt input, that input must be left-padded to the modulus length. Pss
            // raises NotSupportedException.
            return VerifyByte(signature, publicKey.ToBouncyCastleKey(), padding);
        }


        /// <summary>
        /// Private decryption / verification is purely mathematical direct decryption, which is mathematical dual with public key decryption.
        /// Private decryption / verification can be performed on raw data without padding and instead could also be expressed as X^D mod M.
        /// Equivalent to:
        /// <para>openssl dgst modename - verify publicKeyFile - signature signatureFile FILE</para>
        /// </summary>
        /// <param name="signature"></param>
        /// <param name="publicKey">Byte array load </param>
        /// <param name="padding"><see cref="Padding">Padding</see> - Padding to be used</param>
        /// <returns></returns>
        public byte[] PublicDecrypt(byte[] signature, byte[] publicKey, Padding padding = Padding.Raw)
        {
            // The key is parsed with RsaPublicKey.Load on every call.
            var publicKeyObject = RsaPublicKey.Load(publicKey).ToBouncyCastleKey();
            return VerifyByte(signature, publicKeyObject, padding);
        }


        /// <summary>
        /// Verify a signed byte[] message against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="data">array of bytes that generated the signature</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">RSA public key</param>
        /// <param name="digestAlgo">Hash algorithm that was used during signature generation</param>
        /// <returns>true if the signature verification succeeded</returns>
        public bool VerifyBytes(byte[] data, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            return CheckSign(data, signature, publicKey.ToBouncyCastleKey(), digestAlgo);
        }

        /// <summary>
        /// Verify a signed byte[] message against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="data">array of bytes that generated the signature</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">RSA public key</param>
        /// <param name="digestAlgo">Hash algorithm that was used during signature generation</param>
        /// <returns>true if the signature verification succeeded</returns>
        public bool VerifyBytesPSS(byte[] data, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            return CheckSignPSS(data, signature, publicKey.ToBouncyCastleKey(), digestAlgo);
        }

        /// <summary>
        /// Verify a signed byte[] message against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="data">array of bytes that generated the signature</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgo">Hash algorithm that was used during signature generation</param>
        /// <returns>true if the signature verification succeeded</returns>
        public bool VerifyBytes(byte[] data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var publicKeyBytes = OpenSslUtil.LoadBytes(publicKey);
            return VerifyBytes(data, signature, publicKeyBytes, digestAlgo);
        }


        /// <summary>
        /// Verify a signed byte[] message against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="data">array of bytes that generated the signature</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgo">Hash algorithm that was used during signature generation</param>
        /// <returns>true if the signature verification succeeded</returns>
        public bool VerifyBytesPSS(byte[] data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            var publicKeyBytes = OpenSslUtil.LoadBytes(publicKey);
            return VerifyBytesPSS(data, signature, publicKeyBytes, digestAlgo);
        }


        /// <summary>
        /// Verify a signed data stream against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputStream">Stream to read the data from</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyStream(Stream inputStream, byte[] signature, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            var publicKeyBytes = OpenSslUtil.LoadBytes(publicKey);
            return VerifyStream(inputStream, signature, publicKeyBytes, digestAlgorithm);
        }


        /// <summary>
        /// Verify a signed data stream against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputStream">Stream to read the data from</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyStream(Stream inputStream, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            try
            {
                // Stream verification always uses PKCS#1 v1.5 through RsaDigestSigner and takes no
                // padding argument, so a PSS signature does not verify here. The cast to
                // HashAlgorithms picks the digest by numeric value.
                var scheme = new RsaDigestSigner(NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgorithm));

                scheme.Init(false, publicKey.ToBouncyCastleKey());

                // Data is hashed in 1 MiB pieces, so only the digest state is held in memory.
                var inputBytes = new byte[1024 * 1024]; // 1M Block size
                int len = 0;

                while ((len = inputStream.Read(inputBytes, 0, inputBytes.Length)) > 0)
                {
                    scheme.BlockUpdate(inputBytes, 0, len);
                }

                // A signature of the wrong length, or one made with another key or digest, gives
                // false rather than an exception. The DigestInfo carries the algorithm identifier,
                // so the digest here must be the one used to sign.
                return scheme.VerifySignature(signature);
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ivke)
            {
                // InvalidKeyException, for example from a private key passed for verification, is
                // reported as WrongPrivateKeyException on this path.
                throw new WrongPrivateKeyException(ivke.Message, ivke);
            }
        }

        /// <summary>
        /// Verify a signed data stream against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputStream">Stream to read the data from</param>
        /// <param name="signatureStream">Signature to verify</param>
        /// <param name="publicKey">The public key</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyStream(Stream inputStream, Stream signatureStream, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputStream, "inputStream");
            CryptoHelpers.ThrowIfNull(signatureStream, "signatureStream");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");


            // The whole signature is read into memory before any data is hashed. The input stream
            // is consumed afterwards.
            var signature = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signature, publicKey, digestAlgorithm);
        }


        /// <summary>
        /// Verify a signed data stream against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputStream">Stream to read the data from</param>
        /// <param name="signatureStream">Signature to verify</param>
        /// <param name="publicKeyStream">The public key to verify the signature with</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyStream(Stream inputStream, Stream signatureStream, Stream publicKeyStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputStream, "inputStream");
            CryptoHelpers.ThrowIfNull(signatureStream, "signatureStream");
            CryptoHelpers.ThrowIfNull(publicKeyStream, "publicKeyStream");

            // The key and the signature are read in full, key first, before the data stream is
            // touched. Verification then runs through the byte-array key path, which loads the key
            // with RsaPublicKey.Load.
            var publicKey = Streams.ReadAll(publicKeyStream);
            var signature = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signature, publicKey, digestAlgorithm);
        }


        /// <summary>
        /// Verify a signed data stream against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputStream">Stream to read the data from</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyStream(Stream inputStream, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            var rsapublicKey = RsaPublicKey.Load(publicKey);
            return VerifyStream(inputStream, signature, rsapublicKey, digestAlgorithm);
        }

        /// <summary>
        /// Verify a signed file against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyFile(FileInfo inputFile, byte[] signature, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            using (Stream inFile = inputFile.OpenRead())
            {
                return VerifyStream(inFile, signature, publicKey, digestAlgorithm);
            }            
        }


        /// <summary>
        /// Verify a signed file against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="signature">array of bytes for the message signature</param>
        /// <param name="publicKey">array of bytes for the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyFile(FileInfo inputFile, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            using (Stream inFile = inputFile.OpenRead())
            {
                return VerifyStream(inFile, signature, publicKey, digestAlgorithm);
            }
        }


        /// <summary>
        /// Verify a signed file against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="signatureFile">File containing the signature</param>
        /// <param name="publicKey">File containing the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, FileInfo publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            // All three files stay open until the result is returned, and they are closed in
            // reverse order.
            using (Stream inFile = inputFile.OpenRead())
            {
                using (Stream signFile = signatureFile.OpenRead())
                {
                    using (Stream keyFile = publicKey.OpenRead())
                    {
                        return VerifyStream(inFile, signFile, keyFile, digestAlgorithm);
                    }
                }
            }
        }

        /// <summary>
        /// Verify a signed file against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="signatureFile">File containing the signature</param>
        /// <param name="publicKey">RSA public key</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            // Both files stay open until verification finishes; the signature is read in full
            // before the data.
            using (Stream inFile = inputFile.OpenRead())
            {
                using (Stream signFile = signatureFile.OpenRead())
                {
                    return VerifyStream(inFile, signFile, publicKey, digestAlgorithm);                    
                }
            }
        }

        /// <summary>
        /// Verify a signed file against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="signatureFile">File containing the signature</param>
        /// <param name="publicKey">full path to the file containing the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyFile(string inputFile, string signatureFile, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), new FileInfo(publicKey), digestAlgorithm);
        }

        /// <summary>
        /// Verify a signed file against its signature using a public key.Padding type can be configured.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="signatureFile">File containing the signature</param>
        /// <param name="publicKey">full path to the file containing the RSA public key(OpenSsh compatible format)</param>
        /// <param name="digestAlgorithm">Hash algorithm that was used during signature generation</param>
        public bool VerifyFile(string inputFile, string signatureFile, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), publicKey, digestAlgorithm);
        }



        /// <summary>
        /// Backs PublicDecrypt. It returns the recovered block rather than a true or false result.
        /// </summary>
        private byte[] VerifyByte(byte[] signature, AsymmetricKeyParameter publicKey, Padding padding)
        {
            try
            {
                // RsaBlindedEngine blinds only private-key operations. The key here is public, so
                // the result is the same as from an unblinded engine.
                var rsa = CreateAsymmetricBlockCipher(new RsaBlindedEngine(new RsaCoreEngine()), padding);

                rsa.Init(false, publicKey);

                // With Raw padding the output is the magnitude of the result integer, so leading
                // zero bytes are dropped. For example, a 256-byte block beginning 00 01 FF comes
                // back as 255 bytes beginning 01 FF. With Pkcs1, the block type 1 padding is
                // removed and only the embedded message is returned.
                return rsa.ProcessBlock(signature, 0, signature.Length);

            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ivke)
            {
                // A key the engine cannot use in this mode is reported as WrongPublicKeyException.
                throw new WrongPublicKeyException(ivke.Message, ivke);
            }
        }

        /// <summary>
        /// Used only by PrivateEncrypt and PublicDecrypt, through SignBytes with a Padding and
        /// through VerifyByte. Pss raises NotSupportedException here, and any value outside the
        /// enum raises ArgumentOutOfRangeException. This overload wraps the engine the caller
        /// passes in rather than creating its own.
        /// </summary>
        private IAsymmetricBlockCipher CreateAsymmetricBlockCipher(IAsymmetricBlockCipher asymmetricBlockCipher, Padding padding)
        {
            IAsymmetricBlockCipher encrypter;

            switch (padding)
            {
                case Padding.Oaep: encrypter = new OaepEncoding(asymmetricBlockCipher); break;

                case Padding.Pkcs1: encrypter = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(asymmetricBlockCipher); break;

                // PSS is a signature scheme with no block-encryption form, so there is nothing to
                // wrap. The signing and verifying paths build a PssSigner for it instead.
                case Padding.Pss: throw new NotSupportedException("Pss mode is only for Signing/Verifying. Please use one of the PSS modes for signing/verifiying");

                // With no padding the caller's bytes go straight to the RSA primitive, so the
                // input must be numerically smaller than the modulus.
                case Padding.Raw: encrypter = asymmetricBlockCipher; break;

                default: throw new ArgumentOutOfRangeException();
            }

            return encrypter;
        }



        private bool CheckSign(byte[] data, byte[] signature, AsymmetricKeyParameter key, HashAlgorithm digestAlgo)
        {
            try
            {
                // RsaDigestSigner compares the full DigestInfo, including the algorithm
                // identifier, so a SHA-256 signature checked with SHA1 gives false. The cast picks
                // the digest by the numeric value of digestAlgo.
                var verifier = new RsaDigestSigner(NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgo));

                verifier.Init(false, key);

                // The data is hashed in one call. An empty array checks the digest of zero bytes.
                verifier.BlockUpdate(data, 0, data.Length);

                // A malformed or wrong-length signature gives false rather than an exception.
                return verifier.VerifySignature(signature);
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                // A private key passed for verification raises InvalidKeyException at Init and is
                // reported here as WrongPublicKeyException.
                throw new WrongPublicKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// Accepts only PSS signatures whose salt length equals the digest length, with mask
        /// generation on the same digest and trailer 0xBC. A signature made with other parameters
        /// is rejected.
        /// </summary>
        private bool CheckSignPSS(byte[] data, byte[] signature, AsymmetricKeyParameter key, HashAlgorithm digestAlgo)
        {
            var digest = NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgo);

            // The PssSigner is constructed outside the try, so only failures from Init and later
            // are mapped to WrongPublicKeyException.
            var verifier = new PssSigner(new RsaEngine(), digest);

            try
            {
                // Init in verify mode with a private key raises InvalidKeyException in
                // RsaDigestSigner and PssSigner. Here that is reported as WrongPublicKeyException.
                verifier.Init(false, key);

                verifier.BlockUpdate(data, 0, data.Length);

                return verifier.VerifySignature(signature);
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                throw new WrongPublicKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// PKCS#1 v1.5 signing is deterministic: the same key, data and digest always give the same
        /// signature bytes.
        /// </summary>
        private byte[] SignBytes(byte[] data, AsymmetricKeyParameter key, HashAlgorithm digestAlgo)
        {
            try
            {
                var signer = new RsaDigestSigner(NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgo));

                signer.Init(forSigning: true, parameters: key);

                signer.BlockUpdate(data, 0, data.Length);

                return signer.GenerateSignature();
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                // A public key passed for signing raises InvalidKeyException at Init and is
                // reported here as OpenSslException.
                throw new OpenSslException(e.Message, e);
            }
        }

        /// <summary>
        /// A PssSigner built with only a digest uses that digest for both the message hash and mask
        /// generation. Its salt is as long as the digest (20 bytes for SHA-1, 32 for SHA-256) and
        /// its trailer is 0xBC. CheckSignPSS builds the same configuration, so signatures made here
        /// verify there. The salt is random, so two signatures over the same data differ and cannot
        /// be compared byte for byte.
        /// </summary>
        private byte[] SignBytesPSS(byte[] data, AsymmetricKeyParameter key, HashAlgorithm digestAlgo)
        {
            var digest = NCiphers.Hashing.HashTools.CreateDigestAlgorithm((NCiphers.Hashing.HashAlgorithms)digestAlgo);

            var signer = new PssSigner(new RsaEngine(), digest);

            try
            {
                signer.Init(forSigning: true, parameters: key);
                signer.BlockUpdate(data, 0, data.Length);

                return signer.GenerateSignature();
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                throw new OpenSslException(e.Message, e);
            }
        }

        /// <summary>
        /// Backs PrivateEncrypt. No digest is taken here: the bytes themselves are padded (or not,
        /// for Raw) and raised to the private exponent. The data must therefore already fit in one
        /// block.
        /// </summary>
        private byte[] SignBytes(byte[] data, AsymmetricKeyParameter key, Padding padding)
        {
            try
            {
                // Blinding multiplies the input by a random factor before the private-key
                // exponentiation and removes it afterwards, so the timing does not follow the
                // input value and the result is unchanged. Pkcs1Encoding with a private key in
                // encrypt mode pads with block type 1 (00 01 FF … FF 00). PublicDecrypt with Pkcs1
                // removes that padding.
                var signer = CreateAsymmetricBlockCipher(new RsaBlindedEngine(new RsaCoreEngine()), padding);

                signer.Init(true, key);

                // In encrypt mode the output is always left-padded to the modulus length, so a
                // 2048-bit key yields 256 bytes even when the result integer is smaller. The
                // engine rejects an input equal to or above the modulus.
                return signer.ProcessBlock(data, 0, data.Length);
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                // A key the engine cannot use for this operation is reported as
                // WrongPrivateKeyException.
                throw new WrongPrivateKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// Builds the cipher for the Encrypt and Decrypt paths on a plain RsaEngine. Block limits
        /// follow the key length k in bytes. For encryption, PKCS#1 takes at most k − 11 bytes and
        /// OAEP with its default SHA-1 takes at most k − 42. Raw takes up to k bytes that are
        /// numerically below the modulus. For decryption the cipher takes one k-byte block. Example
        /// for a 2048-bit key, where k = 256: 245, 214 and 256 bytes.
        /// </summary>
        private IAsymmetricBlockCipher CreateAsymmetricBlockCipher(Padding padding)
        {
            var asymmetricBlockCipher = new RsaEngine();

            switch (padding)
            {
                case Padding.Pkcs1 : return new Pkcs1Encoding(asymmetricBlockCipher);

                case Padding.Oaep : return new OaepEncoding(asymmetricBlockCipher);

                case Padding.Raw : return asymmetricBlockCipher;

                // Any value without its own case falls back to PKCS#1 v1.5 padding. That includes
                // Pss (2) and out-of-range casts such as (Padding)7. So Encrypt and Decrypt calls
                // that pass Pss run with PKCS#1 here, while the two-argument overload above throws
                // for Pss.
                default : return new Pkcs1Encoding(asymmetricBlockCipher);
            }
        }

        #endregion

        /// <summary>
        /// Padding schemes for RSA operations.
        /// </summary>
        public enum Padding
        {
            /// <summary>
            /// Values are stored as plain integers. Pss (2) is accepted only by the signing and
            /// verifying paths that test for it.
            /// </summary>
            Pkcs1 = 0,
            Oaep = 1,
            Pss = 2,
            Raw = 3,
            /// <summary>
            /// None has the same value as Raw, so the two names are one value. Padding.None ==
            /// Padding.Raw is true, a switch can list only one of them, and ToString on either may
            /// give either name. Every "case Padding.Raw" below also handles None.
            /// </summary>
            None = 3
        }
    }
}
