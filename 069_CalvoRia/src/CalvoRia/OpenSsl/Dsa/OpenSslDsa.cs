/*
 * Creates DSA key pairs, and makes and checks DSA signatures over strings, byte arrays, streams
 * and files, using BouncyCastle. Nearly every public overload only converts its input and
 * delegates. Key text goes through OpenSslUtil.LoadBytes, a missing password becomes string.Empty,
 * strings become UTF-8 bytes, and files are opened as streams. All signing ends in the private
 * SignBytes or the PrivateKey overload of SignStream, and all checking ends in the private
 * VerifyBytes or the PublicKey overload of VerifyStream. Each of these builds a DsaDigestSigner
 * over a DsaSigner and the chosen digest, and the class has no fields, so one instance can serve
 * any number of calls.
 */
using System;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using System.IO;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.OpenSsl.Exceptions;
using NCiphers.Hashing;
using CalvoRia.Base64;

namespace CalvoRia.OpenSsl.Dsa
{
    public class OpenSslDsa
    {

        public OpenSslDsa() : base()
        {
        }
        /// <summary>
        /// Returns the pair as the general KeyPair type, wrapping each BouncyCastle key with
        /// FromBouncyCastleKey. The key material comes from GenerateKeyPair, which first builds
        /// fresh domain parameters on every call.
        /// </summary>
        public KeyPair GenerateDsaKeyPair(KeyLength dsaKeyLength)
        {
            AsymmetricCipherKeyPair myPair = GenerateKeyPair(dsaKeyLength);
            return new KeyPair(PublicKey.FromBouncyCastleKey(myPair.Public), PrivateKey.FromBouncyCastleKey(myPair.Private));
        }
        /// <summary>
        /// Encodes the text as UTF-8 before signing, so a verifier must hash the same UTF-8 bytes.
        /// The result is the raw signature, not Base64 or hex text.
        /// </summary>
        public byte[] SignStringRaw(string inputData, byte[] privateKeyBytes, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(inputData);
            return SignBytes(messageBytes, privateKeyBytes, privateKeyPassword, digestAlgorithm);
        }
        /// <summary>
        /// Treats the key as unencrypted by passing string.Empty as the password.
        /// </summary>
        public byte[] SignStringRaw(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStringRaw(inputData, privateKeyBytes, string.Empty, digestAlgorithm);
        }
        /// <summary>
        /// Turns the key text into bytes with OpenSslUtil.LoadBytes, then signs exactly as the
        /// key-bytes overload does.
        /// </summary>
        public byte[] SignStringRaw(string inputData, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);

            return SignStringRaw(inputData, privateKeyBytes, privateKeyPassword, digestAlgorithm);
        }
        public byte[] SignStringRaw(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStringRaw(inputData, privateKey, string.Empty, digestAlgorithm);
        }

        /// <summary>
        /// Signs the UTF-8 bytes of the text, then renders the signature as Base64 through
        /// Base64Util.Encode with its second argument true, or as hex from OpenSslUtil.ToHexString
        /// when base64Encode is false.
        /// </summary>
        public string SignString(string inputData, byte[] privateKeyBytes, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            byte[] rawData = Encoding.UTF8.GetBytes(inputData);
            byte[] dsaSignature = SignBytes(rawData, privateKeyBytes, privateKeyPassword, digestAlgorithm);

            string encodedSignature = base64Encode ? Base64Util.Encode(dsaSignature, true) : OpenSslUtil.ToHexString(dsaSignature);

            // Only occurrences of Environment.NewLine are removed ("\r\n" on Windows, "\n"
            // elsewhere), so line breaks written in another style would stay in the text.
            if (!withNewLines)
                encodedSignature = encodedSignature.Replace(Environment.NewLine, string.Empty);

            return encodedSignature;
        }

        /// <summary>
        /// Follows the same encoding steps as the key-bytes overload, but signs with an already
        /// loaded PrivateKey, so no key parsing or password is involved.
        /// </summary>
        public string SignString(string inputData, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            byte[] rawData = Encoding.UTF8.GetBytes(inputData);
            byte[] dsaSignature = SignBytes(rawData, privateKey, digestAlgorithm);

            string encodedSignature = base64Encode ? Base64Util.Encode(dsaSignature, true) : OpenSslUtil.ToHexString(dsaSignature);

            if (!withNewLines)
                encodedSignature = encodedSignature.Replace(Environment.NewLine, string.Empty);

            return encodedSignature;
        }
        public string SignString(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignString(inputData, privateKeyBytes, string.Empty, digestAlgorithm, base64Encode, withNewLines);
        }
        /// <summary>
        /// Key text is converted with OpenSslUtil.LoadBytes and the password is passed on, ending
        /// in the key-bytes overload.
        /// </summary>
        public string SignString(string inputData, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            byte[] privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);

            return SignString(inputData, privateKeyBytes, privateKeyPassword, digestAlgorithm, base64Encode, withNewLines);
        }
        public string SignString(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignString(inputData, privateKey, string.Empty, digestAlgorithm, base64Encode, withNewLines);
        }

        /// <summary>
        /// Passes string.Empty as the password, so the key bytes are loaded as an unencrypted key.
        /// </summary>
        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytes(messageBytes, privateKey, string.Empty, digestAlgorithm);
        }
        /// <summary>
        /// PrivateKey.Load parses the key bytes with the password. The BouncyCastle form of the key
        /// then goes to the private SignBytes, which hashes and signs the whole array in one pass.
        /// </summary>
        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey key = PrivateKey.Load(privateKey, privateKeyPassword);
            return SignBytes(messageBytes, key.ToBouncyCastleKey(), digestAlgorithm);
        }
        public byte[] SignBytes(byte[] messageBytes, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytes(messageBytes, privateKey.ToBouncyCastleKey(), digestAlgorithm);
        }
        public byte[] SignBytes(byte[] messageBytes, PrivateKey privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytes(messageBytes, privateKey.ToBouncyCastleKey(), digestAlgorithm);
        }


        public byte[] SignStream(Stream inputStream, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStream(inputStream, privateKey, string.Empty, digestAlgorithm);
        }
        public void SignStream(Stream inputStream, string privateKey, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignStream(inputStream, privateKey, string.Empty, outputStream, digestAlgorithm);
        }
        /// <summary>
        /// Loads the key text to bytes and parses it with the password, then streams the input
        /// through the PrivateKey overload.
        /// </summary>
        public byte[] SignStream(Stream inputStream, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] privateKeyBytes = OpenSslUtil.LoadBytes(privateKey);
            PrivateKey keyLoaded = PrivateKey.Load(privateKeyBytes, privateKeyPassword);

            return SignStream(inputStream, keyLoaded, digestAlgorithm);
        }
        /// <summary>
        /// Builds the signer once, feeds the stream in chunks and signs the final digest, so memory
        /// stays at the 1 MiB buffer whatever the stream length. Reading starts at the stream's
        /// current position and runs to its end. The stream is neither rewound nor closed; that
        /// stays with the caller.
        /// </summary>
        public byte[] SignStream(Stream inputStream, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter keyToUse = privateKey.ToBouncyCastleKey();

            try
            {
                // Casting HashAlgorithm to HashAlgorithms converts by numeric value, so both enums
                // must keep matching values for each algorithm, or a different digest gets chosen.
                DsaDigestSigner signer = new DsaDigestSigner(new DsaSigner(), HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));

                // Passing true selects signing mode, which needs a private key. A public key
                // raises InvalidKeyException, which is rethrown below as WrongPrivateKeyException.
                signer.Init(true, keyToUse);

                byte[] buffer = new byte[1024 * 1024];
                int numberBytesRead = 0;

                // Read returning 0 marks the end of the stream. Only the numberBytesRead bytes
                // filled on each pass are hashed, since a read may return fewer than
                // buffer.Length.
                while ((numberBytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signer.BlockUpdate(buffer, 0, numberBytesRead);
                }

                // BouncyCastle's default DsaSigner draws a fresh random value for each signature,
                // so signing the same data twice gives different bytes. Compare signatures only by
                // verifying them.
                return signer.GenerateSignature();
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ex)
            {
                throw new WrongPrivateKeyException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Writes the raw signature bytes at the output's current position, and leaves flushing and
        /// closing the output to the caller.
        /// </summary>
        public void SignStream(Stream inputStream, PrivateKey privateKey, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] signature = SignStream(inputStream, privateKey, digestAlgorithm);
            outputStream.Write(signature, 0, signature.Length);
        }
        public void SignStream(Stream inputStream, string privateKey, string privateKeyPassword, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] signature = SignStream(inputStream, privateKey, privateKeyPassword, digestAlgorithm);
            outputStream.Write(signature, 0, signature.Length);
        }

        /// <summary>
        /// Returns the signature instead of writing a file, and assumes an empty password.
        /// </summary>
        public byte[] SignFile(string inputFile, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            string privateKeyPassword = string.Empty;

            return SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, digestAlgorithm);
        }

        public byte[] SignFile(FileInfo inputFile, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignFile(inputFile, privateKey, string.Empty, digestAlgorithm);
        }

        public void SignFile(string inputFile, string privateKey, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            string privateKeyPassword = string.Empty;

            SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, new FileInfo(signatureFile), digestAlgorithm);

        }

        public void SignFile(string inputFile, PrivateKey privateKey, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(new FileInfo(inputFile), privateKey, new FileInfo(signatureFile), digestAlgorithm);
        }

        /// <summary>
        /// The signature file is created or truncated before the input is opened, so if opening the
        /// input throws, an empty signature file is left behind. Disposing both streams flushes the
        /// signature to disk.
        /// </summary>
        public void SignFile(FileInfo inputFile, PrivateKey privateKey, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            using (Stream signatureOutputStream = signatureFile.Create())
            {
                using (Stream inputStream = inputFile.OpenRead())
                {

                    this.SignStream(inputStream, privateKey, signatureOutputStream, digestAlgorithm);
                }
            }
        }

        public void SignFile(FileInfo inputFile, string privateKey, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(inputFile, privateKey, string.Empty, signatureFile, digestAlgorithm);
        }

        /// <summary>
        /// Streams the file through SignStream, which loads and parses the key text with the
        /// password. The file is closed once the signature has been returned.
        /// </summary>
        public byte[] SignFile(FileInfo inputFile, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");

            using (Stream inputStream = inputFile.OpenRead())
            {
                return SignStream(inputStream, privateKey, privateKeyPassword, digestAlgorithm);
            }
        }

        public void SignFile(string inputFile, string privateKey, string privateKeyPassword, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, new FileInfo(signatureFile), digestAlgorithm);
        }

        public void SignFile(FileInfo inputFile, string privateKey, string privateKeyPassword, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            using (Stream signatureOutputStream = signatureFile.Create())
            {
                using (Stream inputStream = inputFile.OpenRead())
                {
                    SignStream(inputStream, privateKey, privateKeyPassword, signatureOutputStream, digestAlgorithm);
                }
            }
        }

        public void SignFile(FileInfo inputFile, PrivateKey privateKey, string privateKeyPassword, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            using (Stream signatureOutputStream = signatureFile.Create())
            {
                using (Stream inputStream = inputFile.OpenRead())
                {
                    SignStream(inputStream, privateKey, signatureOutputStream, digestAlgorithm);
                }
            }
        }

        /// <summary>
        /// The signature text becomes bytes through CryptoHelpers.NormalizeKeyString, and the key
        /// text is parsed with OpenSslUtil.ParsePublicKeyText. The data is hashed as UTF-8,
        /// matching the signing side.
        /// </summary>
        public bool VerifyString(string data, string signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter keyToUse = OpenSslUtil.ParsePublicKeyText(publicKey);
            byte[] messageBytes = Encoding.UTF8.GetBytes(data);
            byte[] signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return VerifyBytes(messageBytes, signatureBytes, keyToUse, digestAlgo);
        }
        public bool VerifyString(string data, string signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(data);
            byte[] signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return VerifyBytes(messageBytes, signatureBytes, publicKey.ToBouncyCastleKey(), digestAlgo);
        }
        /// <summary>
        /// Here the key is already bytes and is read with OpenSslUtil.ReadPublicKey, while the
        /// signature still arrives as text.
        /// </summary>
        public bool VerifyString(string data, string signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter keyToUse = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            byte[] messageBytes = Encoding.UTF8.GetBytes(data);
            byte[] signatureBytes = CryptoHelpers.NormalizeKeyString(signature);

            return VerifyBytes(messageBytes, signatureBytes, keyToUse, digestAlgo);
        }

        /// <summary>
        /// The signature is used as raw bytes, so pass the output of SignStringRaw or SignBytes
        /// here, not Base64 or hex text.
        /// </summary>
        public bool VerifyString(string data, byte[] signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter keyToUse = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            byte[] messageBytes = Encoding.UTF8.GetBytes(data);
            byte[] signatureBytes = signature;

            return VerifyBytes(messageBytes, signatureBytes, keyToUse, digestAlgo);
        }

        /// <summary>
        /// Unlike the other text-key overload, this one parses the key with PublicKey.Load rather
        /// than OpenSslUtil.ParsePublicKeyText.
        /// </summary>
        public bool VerifyString(string data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            PublicKey key = PublicKey.Load(publicKey);

            byte[] messageBytes = Encoding.UTF8.GetBytes(data);

            return VerifyBytes(messageBytes, signature, key.ToBouncyCastleKey(), digestAlgo);
        }


        /// <summary>
        /// Key bytes are parsed with DsaPublicKey.Load, then the private VerifyBytes checks the
        /// whole array at once.
        /// </summary>
        public bool VerifyBytes(byte[] data, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            DsaPublicKey key = DsaPublicKey.Load(publicKey);
            return VerifyBytes(data, signature, key.ToBouncyCastleKey(), digestAlgo);
        }
        public bool VerifyBytes(byte[] data, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            return VerifyBytes(data, signature, publicKey.ToBouncyCastleKey(), digestAlgo);
        }
        /// <summary>
        /// Key text becomes bytes through OpenSslUtil.LoadBytes, then follows the key-bytes path.
        /// </summary>
        public bool VerifyBytes(byte[] data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            byte[] publicKeyBytes = OpenSslUtil.LoadBytes(publicKey);
            return VerifyBytes(data, signature, publicKeyBytes, digestAlgo);
        }

        public bool VerifyStream(Stream inputStream, byte[] signature, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] publicKeyBytes = OpenSslUtil.LoadBytes(publicKey);

            return VerifyStream(inputStream, signature, publicKeyBytes, digestAlgorithm);
        }

        /// <summary>
        /// Mirrors the signing stream loop. Init(false) puts the signer into verification mode, the
        /// stream is hashed from its current position to its end in 1 MiB chunks, and the signature
        /// is checked against the final digest. The input stream is left open.
        /// </summary>
        public bool VerifyStream(Stream inputStream, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            try
            {
                DsaDigestSigner signer = new DsaDigestSigner(new DsaSigner(), HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));

                signer.Init(false, publicKey.ToBouncyCastleKey());

                byte[] buffer = new byte[1024 * 1024];
                int numberBytesRead = 0;

                while ((numberBytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signer.BlockUpdate(buffer, 0, numberBytesRead);
                }

                return signer.VerifySignature(signature);
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ex)
            {
                // A key rejected by BouncyCastle is reported as WrongPublicKeyException, whereas a
                // signature that simply does not match makes VerifySignature return false.
                throw new WrongPublicKeyException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Only the signature is read fully into memory with Streams.ReadAll; the data stream is
        /// still hashed in chunks.
        /// </summary>
        public bool VerifyStream(Stream inputStream, Stream signatureStream, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputStream, "inputStream");
            CryptoHelpers.ThrowIfNull(signatureStream, "signatureStream");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");
            byte[] signatureBytes = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signatureBytes, publicKey, digestAlgorithm);
        }

        /// <summary>
        /// Reads the key stream and then the signature stream completely, and takes the key-bytes
        /// path, which parses the key with DsaPublicKey.Load.
        /// </summary>
        public bool VerifyStream(Stream inputStream, Stream signatureStream, Stream publicKeyStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputStream, "inputStream");
            CryptoHelpers.ThrowIfNull(signatureStream, "signatureStream");
            CryptoHelpers.ThrowIfNull(publicKeyStream, "publicKeyStream");

            byte[] publicKeyBytes = Streams.ReadAll(publicKeyStream);
            byte[] signatureBytes = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signatureBytes, publicKeyBytes, digestAlgorithm);
        }

        public bool VerifyStream(Stream inputStream, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            DsaPublicKey key = DsaPublicKey.Load(publicKey);

            return VerifyStream(inputStream, signature, key, digestAlgorithm);
        }

        /// <summary>
        /// The file is opened here and closed after the result returns, and the key text is
        /// converted through OpenSslUtil.LoadBytes further down.
        /// </summary>
        public bool VerifyFile(FileInfo inputFile, byte[] signature, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            using (Stream inputStream = inputFile.OpenRead())
            {
                return VerifyStream(inputStream, signature, publicKey, digestAlgorithm);
            }
        }
        public bool VerifyFile(FileInfo inputFile, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            using (Stream inputStream = inputFile.OpenRead())
            {
                return VerifyStream(inputStream, signature, publicKey, digestAlgorithm);
            }
        }

        /// <summary>
        /// Opens all three files and keeps them open until verification returns. The whole content
        /// of the key file is parsed as a DSA public key.
        /// </summary>
        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, FileInfo publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            using (Stream inputStream = inputFile.OpenRead())
            {
                using (Stream signatureInputStream = signatureFile.OpenRead())
                {
                    using (Stream publicKeyInputStream = publicKey.OpenRead())
                    {
                        return VerifyStream(inputStream, signatureInputStream, publicKeyInputStream, digestAlgorithm);
                    }
                }
            }
        }

        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            using (Stream inputStream = inputFile.OpenRead())
            {
                using (Stream signatureInputStream = signatureFile.OpenRead())
                {
                    return VerifyStream(inputStream, signatureInputStream, publicKey, digestAlgorithm);
                }
            }
        }

        /// <summary>
        /// The paths are wrapped in FileInfo without checking that the files exist, so a missing
        /// file only fails when it is opened.
        /// </summary>
        public bool VerifyFile(string inputFile, string signatureFile, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), new FileInfo(publicKey), digestAlgorithm);
        }

        public bool VerifyFile(string inputFile, string signatureFile, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), publicKey, digestAlgorithm);
        }


        /// <summary>
        /// Hashes the whole message in a single BlockUpdate, so the message must already be in
        /// memory. An empty array is accepted and signs the digest of zero bytes.
        /// </summary>
        private byte[] SignBytes(byte[] messageBytes, AsymmetricKeyParameter keyToUse, HashAlgorithm digestAlgorithm)
        {

            try
            {
                DsaDigestSigner signer = new DsaDigestSigner(new DsaSigner(), HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));
                signer.Init(true, keyToUse);

                signer.BlockUpdate(messageBytes, 0, messageBytes.Length);

                return signer.GenerateSignature();
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ex)
            {
                throw new WrongPrivateKeyException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Counterpart of the private SignBytes: feeds the whole array at once and returns the
        /// answer from VerifySignature.
        /// </summary>
        private bool VerifyBytes(byte[] data, byte[] signature, AsymmetricKeyParameter publicKeyToUse, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            try
            {
                DsaDigestSigner signer = new DsaDigestSigner(new DsaSigner(), HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgo));

                signer.Init(false, publicKeyToUse);
                signer.BlockUpdate(data, 0, data.Length);
                bool response = signer.VerifySignature(signature);

                return response;
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ex)
            {
                throw new WrongPublicKeyException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Generates new DSA domain parameters on every call, then a key pair over them, with one
        /// SecureRandom shared by both steps.
        /// </summary>
        private AsymmetricCipherKeyPair GenerateKeyPair(KeyLength dsaKeyLength)
        {
            SecureRandom random = new SecureRandom();
            DsaParametersGenerator pGen = new DsaParametersGenerator();

            // The KeyLength value is cast to its number and used as the parameter size in bits,
            // and 80 is the certainty argument for the prime tests.
            pGen.Init((int)dsaKeyLength, 80, random);
            DsaParameters dsaParameters = pGen.GenerateParameters();

            DsaKeyGenerationParameters dsaGenParameters = new DsaKeyGenerationParameters(random, dsaParameters);
            DsaKeyPairGenerator kpGen = new DsaKeyPairGenerator();

            kpGen.Init(dsaGenParameters);

            return kpGen.GenerateKeyPair();
        }
    }
}
