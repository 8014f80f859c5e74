/*
 * Signs and verifies data with Ed25519 or Ed448 keys through Bouncy Castle, and generates new key
 * pairs for either curve. The public overloads take the data as a string, byte array, stream or
 * file, and take keys as text, bytes or already loaded key objects. They convert their inputs and
 * pass them on until they reach one of a few core paths: SignBytesInternal or SignStream(Stream,
 * PrivateKey) for signing, and VerifyBytesInternal or VerifyStream(Stream, byte[], EdDsaPublicKey)
 * for verification. Those core paths pick the concrete Bouncy Castle signer through the
 * SetupSigner overloads, based on the runtime type of the underlying key. The class has no fields,
 * so each call builds and uses its own signer object.
 */
using System;
using System.IO;
using System.Text;

using CalvoRia.Base64;
using CalvoRia.OpenSsl.Exceptions;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;

namespace CalvoRia.OpenSsl.EdDsa {
    /// <summary>
    /// Class which provides EdDSA signing and verification functionality
    /// </summary>
    public class OpenSslEdDsa {
        #region Construction
        /// <summary>
        /// Constructor for EdDSA class
        /// </summary>
        public OpenSslEdDsa() {
            // Runs once for each instance, before any signing or verification method can be
            // called, so whatever Activate prepares is in place first.
            CryptoHelpers.Activate();
        }
        #endregion

        /// <summary>
        /// Generates a new EdDSA keypair 
        /// </summary>
        public EdDsaKeyPair GenerateEdDsaKeyPair(EdCurve edCurve) {
            // A new SecureRandom is created on each call and is the only source of randomness
            // given to the key generator.
            SecureRandom rand = new SecureRandom();

            // The curve is compared with Equals against each supported value in turn. A value
            // matching neither Ed25519 nor Ed448 falls through to the NotSupportedException at the
            // end.
            if (EdCurve.Ed25519.Equals(edCurve)) {
                // The generator is looked up by the curve's name, and the parameters object passed
                // to Init on the next line is of the same curve.
                IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("Ed25519");
                generator.Init(new Ed25519KeyGenerationParameters(rand));
                var bouncyKeyPair = generator.GenerateKeyPair();

                // The raw Bouncy Castle keys are wrapped by the PublicKey and PrivateKey factories
                // and then narrowed with as, so the pair holds EdDsaPublicKey and EdDsaPrivateKey
                // objects.
                return new EdDsaKeyPair(PublicKey.FromBouncyCastleKey(bouncyKeyPair.Public) as EdDsaPublicKey, PrivateKey.FromBouncyCastleKey(bouncyKeyPair.Private) as EdDsaPrivateKey);
            }
            else if (EdCurve.Ed448.Equals(edCurve)) {
                // As in the first branch, the generator is looked up by the curve's name and is
                // given the Ed448 parameters.
                IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("Ed448");
                generator.Init(new Ed448KeyGenerationParameters(rand));
                var bouncyKeyPair = generator.GenerateKeyPair();

                return new EdDsaKeyPair(PublicKey.FromBouncyCastleKey(bouncyKeyPair.Public) as EdDsaPublicKey, PrivateKey.FromBouncyCastleKey(bouncyKeyPair.Private) as EdDsaPrivateKey);
            }

            throw new NotSupportedException("Not supported the following curve ! " + edCurve);
        }

        /// <summary>
        /// Sign provided data using the signer<br />
        /// 
        /// This method returns bytes.
        /// </summary>
        /// <param name="privateKeyBytes">Byte content of the
        ///            private key<br />
        /// It could be encoded in Base64 or P8-P12 binary (PKCS#8) encoding.
        /// </param>
        /// <param name="privateKeyPassword">A password to
        ///            protect the provided File<br />
        /// </param>
        /// <returns> Binary signed data </returns>
        public byte[] SignStringRaw(String inputData, byte[] privateKeyBytes, String privateKeyPassword) {
            // The text is signed as its UTF-8 bytes, so a verifier must encode the same text the
            // same way. For example, "é" becomes the two bytes C3 A9.
            byte[] data = Encoding.UTF8.GetBytes(inputData);

            return SignBytes(data, privateKeyBytes, privateKeyPassword);
        }

        /// <summary>
        /// Sign provided data using the signer<br />
        /// 
        /// This method returns bytes.
        /// </summary>
        /// <param name="privateKeyBytes">Byte content of the
        ///            private key<br />
        /// It could be encoded in Base64 or P8-P12 binary (PKCS#8) encoding.
        /// </param>
        /// <returns> Binary signed data </returns>
        public byte[] SignStringRaw(String inputData, byte[] privateKeyBytes) {
            // Passes an empty password on to the overload above, so this is the form for callers
            // that have no password.
            return SignStringRaw(inputData, privateKeyBytes, "");
        }

        /// <summary>
        /// Sign provided data using the signer<br />
        /// 
        /// This method returns raw bytes if the signature.
        /// 
        /// </summary>
        /// <param name="privateKey">String private key (PEM,P8) format, or its Base64 encoding.
        /// </param>
        /// <param name="privateKeyPassword">A password to
        ///            protect the provided privateKey<br />
        /// </param>
        /// <returns> Binary signed data </returns>
        public byte[] SignStringRaw(String inputData, String privateKey, String privateKeyPassword) {
            // LoadBytes turns the key text into bytes, and the byte[] overload then hands those
            // bytes to PrivateKey.Load through SignBytes.
            byte[] privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);

            return SignStringRaw(inputData, privateKeyBytes, privateKeyPassword);
        }

        /// <summary>
        /// Sign provided data using the signer<br />
        /// 
        /// This method returns raw bytes of the signature.
        /// 
        /// </summary>
        /// <param name="privateKey">String private key (PEM,P8) format, or its Base64 encoding.
        /// </param>
        /// <returns> Binary signed data </returns>
        public byte[] SignStringRaw(String inputData, String privateKey) {
            return SignStringRaw(inputData, privateKey, "");
        }

        /// <summary>
        /// Signs the UTF-8 bytes of the text and returns the signature as text. The text is Base64
        /// by default, or hex from OpenSslUtil.ToHexString when base64Encode is false.
        /// </summary>
        public String SignString(String inputData, byte[] privateKeyBytes, String privateKeyPassword, bool base64Encode = true, bool withNewLines = true) {
            byte[] data = Encoding.UTF8.GetBytes(inputData);
            byte[] signature = SignBytes(data, privateKeyBytes, privateKeyPassword);

            String result;
            if (base64Encode) result = Base64Util.Encode(signature, true);
            else result = OpenSslUtil.ToHexString(signature);

            if (!withNewLines) {
                // Removes every Environment.NewLine from the result, so Base64 output that was
                // split into lines comes back as a single line. Hex output is unchanged unless it
                // contains that sequence.
                result = result.Replace(Environment.NewLine, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Formats the signature exactly as the byte[] overload above does, but takes an already
        /// loaded key, so there is no parsing or password step.
        /// </summary>
        public String SignString(String inputData, EdDsaPrivateKey privateKey, bool base64Encode = true, bool withNewLines = true) {
            byte[] data = Encoding.UTF8.GetBytes(inputData);
            byte[] signature = SignBytes(data, privateKey);

            String result;
            if (base64Encode) result = Base64Util.Encode(signature, true);
            else result = OpenSslUtil.ToHexString(signature);

            if (!withNewLines) {
                result = result.Replace(Environment.NewLine, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Delegates with an empty password and keeps the caller's encoding and line-break choices.
        /// </summary>
        public String SignString(String inputData, byte[] privateKeyBytes, bool base64Encode = true, bool withNewLines = true) {
            return SignString(inputData, privateKeyBytes, "", base64Encode, withNewLines);
        }

        public String SignString(String inputData, String privateKey, String privateKeyPassword, bool base64Encode = true, bool withNewLines = true) {
            // The key text is converted to bytes here; loading and decrypting happen later, inside
            // SignBytes.
            byte[] privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);
            return SignString(inputData, privateKeyBytes, privateKeyPassword, base64Encode, withNewLines);
        }

        public String SignString(String inputData, String privateKey, bool base64Encode = true, bool withNewLines = true) {
            return SignString(inputData, privateKey, "", base64Encode, withNewLines);
        }

        /// <summary>
        /// Delegates with an empty password to the overload that loads the key.
        /// </summary>
        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey) {
            return SignBytes(messageBytes, privateKey, "");
        }

        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, String privateKeyPassword) {
            // Load parses the key bytes with the given password. The result is then narrowed to
            // EdDsaPrivateKey with as before it is handed to the key-object overload.
            PrivateKey key = PrivateKey.Load(privateKey, privateKeyPassword);
            return SignBytes(messageBytes, key as EdDsaPrivateKey);
        }

        /// <summary>
        /// Chooses the signer from the runtime type of the converted key: Ed25519 parameters get an
        /// Ed25519Signer, Ed448 parameters get an Ed448Signer, and any other key type throws
        /// NotSupportedException. Init(true, ...) puts the signer into signing mode.
        /// </summary>
        private ISigner SetupSigner(PrivateKey privateKey) {
            if (privateKey.ToBouncyCastleKey() is Ed25519PrivateKeyParameters) {
                var signer = new Ed25519Signer();
                signer.Init(true, privateKey.ToBouncyCastleKey());
                return signer;
            }
            else if (privateKey.ToBouncyCastleKey() is Ed448PrivateKeyParameters) {
                // The empty array is the Ed448 context. The verifying overload below passes the
                // same empty context, and signatures only check out when the context used to sign
                // matches the one used to verify.
                var signer = new Ed448Signer(new byte[0]);
                signer.Init(true, privateKey.ToBouncyCastleKey());
                return signer;
            }

            // The message includes the key's ToString output to show which key type was rejected.
            throw new NotSupportedException("The provided PrivateKey is not supported : " + privateKey);
        }

        /// <summary>
        /// Mirrors the private-key overload, except Init(false, ...) puts the signer into
        /// verification mode. The curve and context must match the ones used when signing.
        /// </summary>
        private ISigner SetupSigner(PublicKey publicKey) {
            if (publicKey.ToBouncyCastleKey() is Ed25519PublicKeyParameters) {
                var signer = new Ed25519Signer();
                signer.Init(false, publicKey.ToBouncyCastleKey());
                return signer;
            }
            else if (publicKey.ToBouncyCastleKey() is Ed448PublicKeyParameters) {
                var signer = new Ed448Signer(new byte[0]);
                signer.Init(false, publicKey.ToBouncyCastleKey());
                return signer;
            }

            throw new NotSupportedException("The provided PublicKey is not supported : " + publicKey);
        }

        /// <summary>
        /// Signs with a key that is already loaded, so no parsing or password handling happens in
        /// this path.
        /// </summary>
        public byte[] SignBytes(byte[] messageBytes, EdDsaPrivateKey privateKey) {
            return SignBytesInternal(messageBytes, privateKey);
        }

        public byte[] SignBytes(byte[] messageBytes, EdDsaPrivateKey privateKey, String privateKeyPassword) {
            return SignBytesInternal(messageBytes, privateKey);
        }

        /// <summary>
        /// Delegates with an empty password and returns the raw signature bytes instead of writing
        /// them anywhere.
        /// </summary>
        public byte[] SignStream(Stream inputStream, string privateKey) {
            return SignStream(inputStream, privateKey, "");
        }

        public void SignStream(Stream inputStream, string privateKey, Stream outputStream) {
            // Delegates with an empty password; the raw signature is written to outputStream.
            SignStream(inputStream, privateKey, "", outputStream);
        }

        public byte[] SignStream(Stream inputStream, String privateKey, String privateKeyPassword) {
            // The password is passed on to Load, so this overload also reads password-protected
            // keys.
            var signKey = PrivateKey.Load(OpenSslUtil.LoadBytes(privateKey), privateKeyPassword);
            // Hands off to the key-object overload, which selects the signer and reads the stream.
            return SignStream(inputStream, signKey);
        }

        /// <summary>
        /// Reads the stream from its current position to the end, signs those bytes, and returns
        /// the raw signature.
        /// </summary>
        public byte[] SignStream(Stream inputStream, PrivateKey privateKey) {
            try {
                // The signer is set up before the stream is read, so an unsupported key type
                // throws before any input is consumed.
                ISigner signer = SetupSigner(privateKey);

                byte[] inputStreamBytes = null;
                using (MemoryStream pipedArray = new MemoryStream()) {
                    // The whole remaining stream is copied into memory because BlockUpdate
                    // receives a single array. A 1 GB input therefore needs about 1 GB of memory
                    // here.
                    Streams.PipeAll(inputStream, pipedArray);
                    inputStreamBytes = pipedArray.ToArray();
                }

                signer.BlockUpdate(inputStreamBytes, 0, inputStreamBytes.Length);
                // Ed25519 signatures are 64 bytes and Ed448 signatures are 114 bytes, as fixed by
                // the EdDSA standard.
                return signer.GenerateSignature();
            }
            catch (InvalidKeyException ex) {
                // A key rejected by Bouncy Castle is rethrown as WrongPrivateKeyException, with
                // the original exception kept as InnerException.
                throw new WrongPrivateKeyException(ex.Message, ex);
            }
        }

        public void SignStream(Stream inputStream, PrivateKey privateKey, Stream outputStream) {
            var signature = SignStream(inputStream, privateKey);
            // Writes only the raw signature bytes with no encoding. The output stream is neither
            // flushed nor closed here; that is left to the caller.
            outputStream.Write(signature, 0, signature.Length);
        }

        public void SignStream(Stream inputStream, String privateKey, String privateKeyPassword, Stream outputStream) {
            var signature = SignStream(inputStream, privateKey, privateKeyPassword);
            outputStream.Write(signature, 0, signature.Length);
        }

        public byte[] SignFile(string inputFile, String privateKey) {
            String privateKeyPassword = String.Empty;
            // Wraps the path in a FileInfo and passes an empty password to the overload that
            // returns the signature bytes.
            return SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword);
        }

        public byte[] SignFile(FileInfo inputFile, String privateKey) {
            return SignFile(inputFile, privateKey, String.Empty);
        }

        /// <summary>
        /// Wraps both paths in FileInfo objects and passes an empty password; the signature is
        /// written to signatureFile.
        /// </summary>
        public void SignFile(string inputFile, String privateKey, string signatureFile) {
            String privateKeyPassword = String.Empty;
            SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, new FileInfo(signatureFile));
        }

        public void SignFile(string inputFile, PrivateKey privateKey, string signatureFile) {
            // Wraps both paths in FileInfo objects for the key-object overload below.
            SignFile(new FileInfo(inputFile), privateKey, new FileInfo(signatureFile));
        }

        /// <summary>
        /// Both file arguments are checked before anything is opened.
        /// </summary>
        public void SignFile(FileInfo inputFile, PrivateKey privateKey, FileInfo signatureFile) {
            CryptoHelpers.ThrowIfNull(inputFile, "InputFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(signatureFile, "SignatureFile could not be NULL!");


            // FileInfo.Create makes the signature file, overwriting any existing file at that
            // path. Both files are closed by the usings, whether signing returns or throws.
            using (Stream outputStream = signatureFile.Create()) {
                using (Stream inputStream = inputFile.OpenRead()) {
                    SignStream(inputStream, privateKey, outputStream);
                }
            }
        }

        public void SignFile(FileInfo inputFile, String privateKey, FileInfo signatureFile) {
            // Delegates with an empty password to the overload that writes the signature file.
            SignFile(inputFile, privateKey, String.Empty, signatureFile);
        }

        /// <summary>
        /// Returns the raw signature bytes and does not write a signature file.
        /// </summary>
        public byte[] SignFile(FileInfo inputFile, String privateKey, String privateKeyPassword) {
            CryptoHelpers.ThrowIfNull(inputFile, "InputFile could not be NULL!");

            using (Stream inputStream = inputFile.OpenRead()) {
                return SignStream(inputStream, privateKey, privateKeyPassword);
            }
        }

        public void SignFile(string inputFile, String privateKey, String privateKeyPassword, string signatureFile) {
            // Wraps both paths in FileInfo objects and keeps the password.
            SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, new FileInfo(signatureFile));
        }

        /// <summary>
        /// Same file handling as the key-object overload above, but the key text is loaded together
        /// with the password inside SignStream.
        /// </summary>
        public void SignFile(FileInfo inputFile, String privateKey, String privateKeyPassword, FileInfo signatureFile) {
            CryptoHelpers.ThrowIfNull(inputFile, "InputFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(signatureFile, "SignatureFile could not be NULL!");

            using (Stream outputStream = signatureFile.Create()) {
                using (Stream inputStream = inputFile.OpenRead()) {
                    SignStream(inputStream, privateKey, privateKeyPassword, outputStream);
                }
            }
        }

        public void SignFile(FileInfo inputFile, PrivateKey privateKey, String privateKeyPassword, FileInfo signatureFile) {
            CryptoHelpers.ThrowIfNull(inputFile, "InputFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(signatureFile, "SignatureFile could not be NULL!");

            using (Stream outputStream = signatureFile.Create()) {
                using (Stream inputStream = inputFile.OpenRead()) {
                    SignStream(inputStream, privateKey, outputStream);
                }
            }
        }

        #region Verification

        /// <summary>
        /// The key text is loaded by EdDsaPublicKey.Load, the data is encoded as UTF-8 to match the
        /// signing side, and the signature text is turned into bytes by
        /// CryptoHelpers.NormalizeKeyString.
        /// </summary>
        public Boolean VerifyString(String data, String signature, String publicKey) {
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKey);

            byte[] encodedData = Encoding.UTF8.GetBytes(data);
            byte[] encodedSignature = CryptoHelpers.NormalizeKeyString(signature);

            return VerifyBytesInternal(encodedData, encodedSignature, key);
        }

        /// <summary>
        /// Same conversion as the overload above, but uses a key that is already loaded.
        /// </summary>
        public Boolean VerifyString(String data, String signature, EdDsaPublicKey publicKey) {
            byte[] encodedData = Encoding.UTF8.GetBytes(data);
            byte[] encodedSignature = CryptoHelpers.NormalizeKeyString(signature);

            return VerifyBytesInternal(encodedData, encodedSignature, publicKey);
        }

        public Boolean VerifyString(String data, String signature, byte[] publicKeyBytes) {
            // The key comes as bytes and goes straight to EdDsaPublicKey.Load; the signature is
            // still given as text.
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKeyBytes);

            byte[] encodedData = Encoding.UTF8.GetBytes(data);
            byte[] encodedSignature = CryptoHelpers.NormalizeKeyString(signature);

            return VerifyBytesInternal(encodedData, encodedSignature, key);
        }

        public Boolean VerifyString(String data, byte[] signature, byte[] publicKeyBytes) {
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKeyBytes);

            byte[] encodedData = Encoding.UTF8.GetBytes(data);
            // The signature is used as raw bytes, with no decoding step.
            byte[] encodedSignature = signature;

            return VerifyBytesInternal(encodedData, encodedSignature, key);
        }

        /// <summary>
        /// Verifies the provided data with the signature and a public key represented by String.
        /// </summary>
        /// <param name="signature">The data's signature as unencoded binary (not base64).</param>
        /// <param name="publicKey">A public key used to verify the data's signature.  String.</param>
        public Boolean VerifyString(String data, byte[] signature, String publicKey) {
            // The key is loaded from text while the signature is taken as raw bytes, which is the
            // reverse of the byte[]-key overload above.
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKey);

            byte[] encodedData = Encoding.UTF8.GetBytes(data);

            return VerifyBytesInternal(encodedData, signature, key);
        }

        /// <summary>
        /// Verifies the provided data with the signature and a public key represented by an Unencoded(binary) byte[] 
        /// </summary>
        /// <param name="publicKey">A public key (PEM, P8) or Base64 encoded (byte[] not base64 string representation)</param>
        public Boolean VerifyBytes(byte[] data, byte[] signature, byte[] publicKey) {
            // Loads the key bytes and verifies the data exactly as given, with no text encoding
            // step.
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKey);

            return VerifyBytesInternal(data, signature, key);
        }
        /// <summary>
        /// Verifies the provided data with the signature and a public key represented by an Unencoded(binary) byte[] 
        /// </summary>
        /// <param name="publicKey">A public key (PEM, P8) or Base64 encoded (byte[] not base64 string representation)</param>
        public Boolean VerifyBytes(byte[] data, byte[] signature, EdDsaPublicKey publicKey) {
            return VerifyBytesInternal(data, signature, publicKey);
        }
        /// <summary>
        /// Verifies the provided data with the signature and a public key represented by an UNENCODED String or Base64 encoded(byte[] not base64 string representation)
        /// </summary>
        public Boolean VerifyBytes(byte[] data, byte[] signature, String publicKey) {
            // Loads the key from text and then goes through the key-object overload.
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKey);

            return VerifyBytes(data, signature, key);
        }

        public Boolean VerifyStream(Stream inputStream, byte[] signature, String publicKey) {
            // The key text is converted by LoadBytes and then loaded by EdDsaPublicKey.Load in the
            // byte[] overload, unlike VerifyString, which passes the text to Load directly.
            System.Byte[] publicKeyBytes = OpenSslUtil.LoadBytes(publicKey);

            return VerifyStream(inputStream, signature, publicKeyBytes);
        }

        /// <summary>
        /// Reads the input stream from its current position to the end into memory, then checks the
        /// raw signature against those bytes.
        /// </summary>
        public Boolean VerifyStream(Stream inputStream, byte[] signature, EdDsaPublicKey publicKey) {
            CryptoHelpers.ThrowIfNull(publicKey, "Public key is NULL");

            try {
                ISigner signer = SetupSigner(publicKey);

                byte[] inputStreamBytes = null;
                using (MemoryStream pipedArray = new MemoryStream()) {
                    Streams.PipeAll(inputStream, pipedArray);
                    inputStreamBytes = pipedArray.ToArray();
                }
                signer.BlockUpdate(inputStreamBytes, 0, inputStreamBytes.Length);
                // VerifySignature returns false on a mismatch, so false means the data, signature
                // and key do not belong together.
                return signer.VerifySignature(signature);
            }
            catch (InvalidKeyException ex) {
                throw new WrongPrivateKeyException(ex.Message, ex);
            }
        }

        public Boolean VerifyStream(Stream inputStream, Stream signatureStream, EdDsaPublicKey publicKey) {
            CryptoHelpers.ThrowIfNull(inputStream, "Input stream is NULL");
            CryptoHelpers.ThrowIfNull(signatureStream, "Signature stream is NULL");
            CryptoHelpers.ThrowIfNull(publicKey, "Public key is NULL");

            // The signature stream is read to its end and used as raw bytes with no decoding.
            byte[] signature = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signature, publicKey);
        }

        public Boolean VerifyStream(Stream inputStream, Stream signatureStream, Stream publicKeyStream) {
            CryptoHelpers.ThrowIfNull(inputStream, "Input stream is NULL");
            CryptoHelpers.ThrowIfNull(signatureStream, "Signature stream is NULL");
            CryptoHelpers.ThrowIfNull(publicKeyStream, "Public key is NULL");

            // The key and signature streams are both read fully into arrays. The key bytes are
            // then parsed by EdDsaPublicKey.Load in the byte[] overload.
            byte[] publicKeyBytes = Org.BouncyCastle.Utilities.IO.Streams.ReadAll(publicKeyStream);
            byte[] signature = Org.BouncyCastle.Utilities.IO.Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signature, publicKeyBytes);
        }

        public Boolean VerifyStream(Stream inputStream, byte[] signature, byte[] publicKey) {
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKey);

            return VerifyStream(inputStream, signature, key);
        }

        public bool VerifyFile(FileInfo inputFile, byte[] signature, String publicKey) {
            // The input file is opened only for the duration of the check and is closed by the
            // using whether verification returns or throws.
            using (Stream inputStream = inputFile.OpenRead()) {
                return VerifyStream(inputStream, signature, publicKey);
            }
        }

        /// <summary>
        /// Same as the overload above, but the key bytes go directly to EdDsaPublicKey.Load.
        /// </summary>
        public bool VerifyFile(FileInfo inputFile, byte[] signature, byte[] publicKey) {
            using (Stream inputStream = inputFile.OpenRead()) {
                return VerifyStream(inputStream, signature, publicKey);
            }
        }

        /// <summary>
        /// All three files stay open together until the stream-based check returns, and the nested
        /// usings close them in reverse order.
        /// </summary>
        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, FileInfo publicKey) {
            CryptoHelpers.ThrowIfNull(inputFile, "InputFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(signatureFile, "SignatureFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey could not be NULL!");

            using (Stream inputStream = inputFile.OpenRead()) {
                using (Stream signatureStream = signatureFile.OpenRead()) {
                    using (Stream publicKeyStream = publicKey.OpenRead()) {
                        return VerifyStream(inputStream, signatureStream, publicKeyStream);
                    }
                }
            }
        }

        /// <summary>
        /// The signature file holds raw signature bytes, and they are read whole by the stream
        /// overload.
        /// </summary>
        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, EdDsaPublicKey publicKey) {
            CryptoHelpers.ThrowIfNull(inputFile, "InputFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(signatureFile, "SignatureFile could not be NULL!");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey could not be NULL!");

            using (Stream inputStream = inputFile.OpenRead()) {
                using (Stream signatureStream = signatureFile.OpenRead()) {
                    return VerifyStream(inputStream, signatureStream, publicKey);
                }
            }
        }

        public bool VerifyFile(String inputFile, String signatureFile, String publicKey) {
            // The key is loaded before any file is opened, so a key that cannot be loaded fails
            // without touching the input or signature files.
            EdDsaPublicKey key = EdDsaPublicKey.Load(publicKey);
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), key);
        }

        /// <summary>
        /// Wraps both paths in FileInfo objects and uses the loaded key as given.
        /// </summary>
        public bool VerifyFile(String inputFile, String signatureFile, EdDsaPublicKey publicKey) {
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), publicKey);
        }

        #endregion

        #region Internal methods
        /// <summary>
        /// Common end point for byte-array signing: it selects the signer, feeds it the whole
        /// message in one block, and returns the raw signature.
        /// </summary>
        private byte[] SignBytesInternal(byte[] messageBytes, EdDsaPrivateKey privateKey) {
            try {
                ISigner signer = SetupSigner(privateKey);

                // The full array is passed from offset 0, so an empty message is signed as zero
                // bytes and still yields a signature of full length.
                signer.BlockUpdate(messageBytes, 0, messageBytes.Length);
                return signer.GenerateSignature();
            }
            catch (InvalidKeyException ex) {
                throw new WrongPrivateKeyException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Common end point for byte-array verification; it returns the boolean result from
        /// VerifySignature unchanged.
        /// </summary>
        private bool VerifyBytesInternal(byte[] data, byte[] signature, EdDsaPublicKey publicKey) {
            try {
                ISigner verifier = SetupSigner(publicKey);

                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(signature);
            }
            catch (InvalidKeyException ex) {
                // Unlike the signing path, a key rejected here is reported as
                // WrongPublicKeyException, with the original exception kept as InnerException.
                throw new WrongPublicKeyException(ex.Message, ex);
            }
        }
        #endregion
    }
}
