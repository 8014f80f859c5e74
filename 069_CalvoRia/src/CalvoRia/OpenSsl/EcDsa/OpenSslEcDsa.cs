/*
 * Signs and verifies data with ECDSA through Bouncy Castle, and generates EC key pairs on named
 * curves. Every sign overload turns its input into bytes or a stream and its key into a key
 * object, then ends in either the private SignBytes or the SignStream that takes a PrivateKey.
 * Every verify overload likewise ends in the private VerifyBytes or the VerifyStream that takes a
 * PublicKey. Those four methods each build their own DsaDigestSigner over ECDsaSigner with the
 * chosen digest, so nothing is shared between calls. An InvalidKeyException raised inside them is
 * rethrown as the library's wrong-private-key or wrong-public-key exception.
 */
using System;
using System.IO;
using System.Text;
using CalvoRia.Base64;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;

using NCiphers.Hashing;

namespace CalvoRia.OpenSsl.EcDsa
{
    /// <summary>
    /// Has no fields; each method builds its own signer and buffer, so any instance serves any
    /// number of calls.
    /// </summary>
    public class OpenSslEcDsa
    {
        public OpenSslEcDsa()
        {
            
        }

        /// <summary>
        /// Creates a key pair on the chosen curve. ECPair runs first, so an unsupported curve
        /// throws NotSupportedException before any key work. Building the generation parameters
        /// from a curve OID keeps that OID with the curve parameters of the resulting keys.
        /// </summary>
        public EcDsaKeyPair GenerateEcDsaKeyPair(EcCurve ecCurve)
        {
            IAsymmetricCipherKeyPairGenerator gen = GeneratorUtilities.GetKeyPairGenerator("EC");
            // A fresh SecureRandom drives the private scalar, so each call yields a different
            // pair.
            SecureRandom rand = new SecureRandom();
            var parameters = ECPair(ecCurve);
            gen.Init(new ECKeyGenerationParameters(parameters, rand));
            AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
            // The Bouncy Castle keys are wrapped through the factory methods; the as casts give
            // null instead of throwing if a factory returns a type other than the EC wrappers.
            return new EcDsaKeyPair(PublicKey.FromBouncyCastleKey(pair.Public) as EcDsaPublicKey, PrivateKey.FromBouncyCastleKey(pair.Private) as EcDsaPrivateKey);
        }
        #region Sign apis       

            #region String sign

        #region String raw sign apis

        /// <summary>
        /// Returns the signature bytes exactly as the signer produced them, with no text encoding.
        /// The string is signed as its UTF-8 bytes, so a verifier must hash the same UTF-8 bytes,
        /// as VerifyString does.
        /// </summary>
        public byte[] SignStringRaw(string inputData, byte[] privateKeyBytes, String privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(inputData); //pass as UTF8 bytes            
            return SignBytes(inputBytes, privateKeyBytes, privateKeyPassword, digestAlgorithm);
        }

        /// <summary>
        /// An empty password stands for an unencrypted key in byte form.
        /// </summary>
        public byte[] SignStringRaw(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStringRaw(inputData, privateKeyBytes, String.Empty, digestAlgorithm);
        }

        /// <summary>
        /// OpenSslUtil.LoadBytes turns the key string into the byte form that the byte-key overload
        /// passes on to PrivateKey.Load.
        /// </summary>
        public byte[] SignStringRaw(string inputData, string privateKey, String privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] keyData = OpenSslUtil.LoadBytes(privateKey);

            return SignStringRaw(inputData, keyData, privateKeyPassword, digestAlgorithm);
        }

        public byte[] SignStringRaw(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignStringRaw(inputData, privateKey, String.Empty, digestAlgorithm);
        }
        #endregion

        /// <summary>
        /// Returns text: Base64 by default, hex from OpenSslUtil.ToHexString when base64Encode is
        /// false.
        /// </summary>
        public String SignString(string inputData, byte[] privateKeyBytes, String privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(inputData); //pass as UTF8 bytes
            byte[] signature = SignBytes(inputBytes, privateKeyBytes, privateKeyPassword, digestAlgorithm);
            string signedData = (base64Encode ? CalvoRia.Base64.Base64Util.Encode(signature, true) : OpenSslUtil.ToHexString(signature));
            // Strips every occurrence of Environment.NewLine, so the result is a single line when
            // the encoder breaks lines with that sequence.
            if (!withNewLines) signedData = signedData.Replace(Environment.NewLine, String.Empty);
            return signedData;
        }

        /// <summary>
        /// Same output as the byte-key overload, but the key is already parsed, so there is no load
        /// or password step.
        /// </summary>
        public string SignString(string inputData, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(inputData); //pass as UTF8 bytes
            byte[] signature = SignBytes(inputBytes, privateKey, digestAlgorithm);
            string signedData = (base64Encode ? CalvoRia.Base64.Base64Util.Encode(signature, true) : OpenSslUtil.ToHexString(signature));
            if (!withNewLines) signedData = signedData.Replace(Environment.NewLine, String.Empty);
            return signedData;
        }

        public String SignString(string inputData, byte[] privateKeyBytes, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignString(inputData, privateKeyBytes, String.Empty, digestAlgorithm, base64Encode, withNewLines);
        }

        /// <summary>
        /// Converts the key text to bytes and follows the byte-key path, where the password reaches
        /// PrivateKey.Load.
        /// </summary>
        public String SignString(string inputData, string privateKey, String privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            byte[] keyData = OpenSslUtil.LoadBytes(privateKey);

            return SignString(inputData, keyData, privateKeyPassword, digestAlgorithm, base64Encode, withNewLines);
        }

        public String SignString(string inputData, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true, bool withNewLines = true)
        {
            return SignString(inputData, privateKey, String.Empty, digestAlgorithm, base64Encode, withNewLines);
        }
        #endregion  //END String sign

            #region ByteArray Sign
        /// <summary>
        ///  Signs the data with the provided private key bytes
        /// </summary>
        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Delegates with an empty password, meaning the key bytes must not need one.
            return SignBytes(messageBytes, privateKey, String.Empty, digestAlgorithm);
        }

        public byte[] SignBytes(byte[] messageBytes, byte[] privateKey, String privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // PrivateKey.Load parses the key bytes using the password; the result is converted to
            // a Bouncy Castle key for the private SignBytes.
            PrivateKey pk = PrivateKey.Load(privateKey, privateKeyPassword);
            return SignBytes(messageBytes, pk.ToBouncyCastleKey(), digestAlgorithm);
        }

        public byte[] SignBytes(byte[] messageBytes, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Overload resolution picks the private SignBytes because the converted key is an
            // AsymmetricKeyParameter.
            return SignBytes(messageBytes, privateKey.ToBouncyCastleKey(), digestAlgorithm);
        }

        public byte[] SignBytes(byte[] messageBytes, PrivateKey privateKey, String privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignBytes(messageBytes, privateKey.ToBouncyCastleKey(), digestAlgorithm);
        }

        #endregion

            #region Stream sign

        /// <summary>
        ///  Signs the data in the InputStream with the private key into a byte[]
        /// </summary>
        public byte[] SignStream(Stream inputStream, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Delegates with an empty password, so the key text must not need one.
            return SignStream(inputStream, privateKey, String.Empty, digestAlgorithm);
        }

        /// <summary>
        ///  Signs the data in the InputStream with the private key and writes the output to the OutputStream
        /// </summary>
        public void SignStream(Stream inputStream, string privateKey, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignStream(inputStream, privateKey, String.Empty, outputStream, digestAlgorithm);
        }

        /// <summary>
        ///  Signs the data in the InputStream with the private key into a byte[]
        /// </summary>
        public byte[] SignStream(Stream inputStream, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The password is passed on to the key load, so password-protected text is decrypted
            // before signing.
            byte[] keyData = OpenSslUtil.LoadBytes(privateKey);

            PrivateKey pk = PrivateKey.Load(keyData, privateKeyPassword);
            // The key is loaded through PrivateKey.Load, like the byte path.
            return SignStream(inputStream, pk, digestAlgorithm);
        }

        /// <summary>
        ///  Signs the data in the InputStream with the private key into a byte[]
        /// </summary>
        public byte[] SignStream(Stream inputStream, PrivateKey privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The key is converted before the try block, so an error raised during conversion is
            // not rethrown as WrongPrivateKeyException.
            AsymmetricKeyParameter key = privateKey.ToBouncyCastleKey();
            try
            {

                // DsaDigestSigner hashes every byte fed to it with the chosen digest and has
                // ECDsaSigner sign that hash. The cast to HashAlgorithms goes by numeric value, so
                // the two enums must keep matching numbers. This setup is repeated in the private
                // SignBytes and in both verify paths; they must stay alike, or byte and stream
                // signatures stop agreeing.
                DsaDigestSigner signer = new DsaDigestSigner(                        
                            new ECDsaSigner(), //The ECDsaSigner implementation of ECDSA
                           HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));
                            // true selects signing. ECDSA uses a random nonce for each signature,
                            // so signing the same input twice gives different bytes that both
                            // verify.
                            signer.Init(true, key);

                    //init input buffer                    
                    byte[] inputBuffer = new byte[1024 * 1024];

                    //read input and update signer
                    int readLength = 0;
                    // Read returns 0 only at end of stream. With the 1,048,576-byte buffer, a 2.5
                    // MiB input takes at least three reads, for example 1 MiB, 1 MiB and 0.5 MiB,
                    // each hashed in turn. An empty stream feeds nothing, and the signature then
                    // covers the digest of zero bytes.
                    while ((readLength = inputStream.Read(inputBuffer, 0, inputBuffer.Length)) > 0)
                    {
                        // Only readLength bytes are fed, because a short read leaves bytes from
                        // the previous read in the rest of the buffer.
                        signer.BlockUpdate(inputBuffer, 0, readLength);
                    }

                    //generate signature
                    return signer.GenerateSignature();                
            }
            catch (InvalidKeyException e)
            {
                // Only InvalidKeyException is rewrapped; errors from reading the stream or from
                // signing pass through unchanged.
                throw new CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException(e.Message, e);
            }
        }

        /// <summary>
        ///  Signs the data in the InputStream with the private key and writes the output to the OutputStream
        /// </summary>
        public void SignStream(Stream inputStream, PrivateKey privateKey, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The whole signature is built in memory and written in one call; the output stream is
            // neither flushed nor closed here.
            byte[] signature = SignStream(inputStream, privateKey, digestAlgorithm);

            outputStream.Write(signature, 0, signature.Length);
        }

        /// <summary>
        ///  Signs the data in the InputStream with the private key and writes the output to the OutputStream
        /// </summary>
        public void SignStream(Stream inputStream, string privateKey, string privateKeyPassword, Stream outputStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Key loading with the password happens inside the byte-returning overload; this one
            // only writes its result.
            byte[] signature = SignStream(inputStream, privateKey, privateKeyPassword, digestAlgorithm);

            outputStream.Write(signature, 0, signature.Length);
        }

        #endregion
               
            #region File sign
        /// <summary>
        /// Signs the file
        /// </summary>
        public byte[] SignFile(string inputFile, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            string pass = string.Empty;
            // Wraps the path in a FileInfo and signs with an empty password.
            return SignFile(new FileInfo(inputFile), privateKey, pass, digestAlgorithm);
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public byte[] SignFile(FileInfo inputFile, string privateKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return SignFile(inputFile, privateKey, string.Empty, digestAlgorithm);
        }


        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(string inputFile, string privateKey, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            string pass = string.Empty;
            // Both paths become FileInfo objects, and the key text is loaded with an empty
            // password.
            SignFile(new FileInfo(inputFile), privateKey, pass, new FileInfo(signatureFile), digestAlgorithm);
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(string inputFile, PrivateKey privateKey, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Path form of the overload that takes a parsed key.
            SignFile(new FileInfo(inputFile), privateKey, new FileInfo(signatureFile), digestAlgorithm);
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(FileInfo inputFile, PrivateKey privateKey, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Null checks run before anything touches the file system.
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            // The signature file is created, or truncated if it exists, before the input is
            // opened. If opening the input then fails, an empty signature file remains.
            using (Stream outStream = signatureFile.Create())
            {
                // The nested usings dispose the input first and the output second, including when
                // signing throws.
                using (Stream inStream = inputFile.OpenRead())
                {
                    SignStream(inStream, privateKey, outStream, digestAlgorithm);
                }
            }
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(FileInfo inputFile, string privateKey, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(inputFile, privateKey, string.Empty, signatureFile, digestAlgorithm);
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public byte[] SignFile(FileInfo inputFile, string privateKey, string privateKeyPassword, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // No signature file is involved, so only the input needs checking.
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
                     
            // The input stays open only while signing; the signature comes back as bytes.
            using (Stream inStream = inputFile.OpenRead())
            {
              return SignStream(inStream, privateKey, privateKeyPassword, digestAlgorithm);                    
            }
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(string inputFile, string privateKey, string privateKeyPassword, string signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            SignFile(new FileInfo(inputFile), privateKey, privateKeyPassword, new FileInfo(signatureFile), digestAlgorithm);
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(FileInfo inputFile, string privateKey, string privateKeyPassword, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            // Same order as the key-object overload: the output is created first, then the input
            // is opened.
            using (Stream outStream = signatureFile.Create())
            {
                using (Stream inStream = inputFile.OpenRead())
                {
                    SignStream(inStream, privateKey, privateKeyPassword, outStream, digestAlgorithm);
                }
            }
        }

        /// <summary>
        /// Signs the file
        /// </summary>
        public void SignFile(FileInfo inputFile, PrivateKey privateKey, string privateKeyPassword, FileInfo signatureFile, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // The password argument is not passed on; the key object goes straight to the stream
            // signer.
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");

            using (Stream outStream = signatureFile.Create())
            {
                using (Stream inStream = inputFile.OpenRead())
                {
                    SignStream(inStream, privateKey, outStream, digestAlgorithm);
                }
            }
        }
        #endregion
        #endregion //end sign apis

        #region Verify apis
        #region String Verify        
        /// <summary>
        /// Parses the key text straight to a Bouncy Castle key, without going through
        /// EcDsaPublicKey. The signature text becomes bytes through
        /// CryptoHelpers.NormalizeKeyString, and the data is UTF-8 encoded to match SignString.
        /// </summary>
        public bool VerifyString(string data, string signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter key = OpenSslUtil.ParsePublicKeyText(publicKey);
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            byte[] sig = CryptoHelpers.NormalizeKeyString(signature);

            // Returns false for a signature that does not match. The digest must be the one used
            // for signing, because the signer hashes the data with it.
            return this.VerifyBytes(bytes, sig, key, digestAlgo);
        }

        public bool VerifyString(string data, string signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            byte[] sig = CryptoHelpers.NormalizeKeyString(signature);

            return this.VerifyBytes(bytes, sig, publicKey, digestAlgo);
        }

        /// <summary>
        /// Key bytes are read with OpenSslUtil.ReadPublicKey rather than EcDsaPublicKey.Load.
        /// </summary>
        public bool VerifyString(string data, string signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter key = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            byte[] sig = CryptoHelpers.NormalizeKeyString(signature);

            return this.VerifyBytes(bytes, sig, key, digestAlgo);
        }

        public bool VerifyString(string data, byte[] signature, byte[] publicKeyBytes, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            AsymmetricKeyParameter key = OpenSslUtil.ReadPublicKey(publicKeyBytes);
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            // The signature is already in bytes, so it is used as given.
            byte[] sig = signature;

            return this.VerifyBytes(bytes, sig, key, digestAlgo);
        }

        public bool VerifyString(string data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            // Loads the key text through EcDsaPublicKey.Load and verifies through the PublicKey
            // overload.
            PublicKey pk = EcDsaPublicKey.Load(publicKey);

            byte[] bytes = Encoding.UTF8.GetBytes(data);

            return this.VerifyBytes(bytes, signature, pk, digestAlgo);
        }

        #endregion

        #region Bytearrays Verify      
        public bool VerifyBytes(byte[] data, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            // Byte keys are parsed by EcDsaPublicKey.Load; the loaded key then goes through the
            // PublicKey overload.
            EcDsaPublicKey pk = EcDsaPublicKey.Load(publicKey);
            return this.VerifyBytes(data, signature, pk, digestAlgo);            
        }

        public bool VerifyBytes(byte[] data, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {            
            // Overload resolution picks the private VerifyBytes because the argument is an
            // AsymmetricKeyParameter.
            return this.VerifyBytes(data, signature, publicKey.ToBouncyCastleKey(), digestAlgo);

        }

        public bool VerifyBytes(byte[] data, byte[] signature, string publicKey, HashAlgorithm digestAlgo = HashAlgorithm.Sha1)
        {
            // Key text becomes bytes through OpenSslUtil.LoadBytes and then follows the byte-key
            // path.
            byte[] key = OpenSslUtil.LoadBytes(publicKey);
            return VerifyBytes(data, signature, key, digestAlgo);
        }

        #endregion

        #region Stream Verify

        public bool VerifyStream(Stream inputStream, byte[] signature, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            byte[] key = OpenSslUtil.LoadBytes(publicKey);

            return VerifyStream(inputStream, signature, key, digestAlgorithm);
        }

        public bool VerifyStream(Stream inputStream, byte[] signature, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Checked first because ToBouncyCastleKey is called on the key below.
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            try
            {       
                DsaDigestSigner signer = new DsaDigestSigner(                        
                            new ECDsaSigner(), //The ECDsaSigner implementation of ECDSA
                           HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));
                    // false selects verification. Key conversion happens inside the try, so a
                    // conversion InvalidKeyException becomes WrongPublicKeyException.
                    signer.Init(false, publicKey.ToBouncyCastleKey());

                    //init input buffer                    
                    byte[] inputBuffer = new byte[1024 * 1024];

                    //read input and update signer
                    int readLength = 0;
                    // Same chunked read as signing: only readLength bytes per read are hashed, and
                    // the loop ends when Read returns 0.
                    while ((readLength = inputStream.Read(inputBuffer, 0, inputBuffer.Length)) > 0)
                    {
                        signer.BlockUpdate(inputBuffer, 0, readLength);
                    }

                    //verify
                    return signer.VerifySignature(signature);
            }
            catch (InvalidKeyException e)
            {
                throw new CalvoRia.OpenSsl.Exceptions.WrongPublicKeyException(e.Message, e);
            }
        }

        public bool VerifyStream(Stream inputStream, Stream signatureStream, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputStream, "inputStream");
            CryptoHelpers.ThrowIfNull(signatureStream, "signatureStream");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            //get signature
            byte[] signature = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signature, publicKey, digestAlgorithm);
        }

        public bool VerifyStream(Stream inputStream, Stream signatureStream, Stream publicKeyStream, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputStream, "inputStream");
            CryptoHelpers.ThrowIfNull(signatureStream, "signatureStream");
            CryptoHelpers.ThrowIfNull(publicKeyStream, "publicKeyStream");

            //get public key
            byte[] key = Streams.ReadAll(publicKeyStream);
            //get signature
            byte[] signature = Streams.ReadAll(signatureStream);

            return VerifyStream(inputStream, signature, key, digestAlgorithm);
        }

        public bool VerifyStream(Stream inputStream, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Parses the key bytes once and hands the key object to the stream verifier.
            EcDsaPublicKey pk = EcDsaPublicKey.Load(publicKey);
            return VerifyStream(inputStream, signature, pk, digestAlgorithm);
        }

        #endregion

        #region File Verify

        public bool VerifyFile(FileInfo inputFile, byte[] signature, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // No null check runs here; the key text is loaded by the string overload of
            // VerifyStream.
            using (Stream inStream = inputFile.OpenRead())
            {
                return VerifyStream(inStream, signature, publicKey, digestAlgorithm);
            }
        }

        public bool VerifyFile(FileInfo inputFile, byte[] signature, byte[] publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            using (Stream inStream = inputFile.OpenRead())
            {
                return VerifyStream(inStream, signature, publicKey, digestAlgorithm);
            }
        }

        /// <summary>
        /// All three arguments are files: the data, the raw signature and the public key. The key
        /// file is read as bytes.
        /// </summary>
        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, FileInfo publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            // The nested usings close all three files, innermost first, even when verification
            // throws.
            using (Stream inStream = inputFile.OpenRead())
            {
                using (Stream signStream = signatureFile.OpenRead())
                {
                    using (Stream keyStream = publicKey.OpenRead())
                    {
                        return VerifyStream(inStream, signStream, keyStream, digestAlgorithm);
                    }
                }
            }
        }

        public bool VerifyFile(FileInfo inputFile, FileInfo signatureFile, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            CryptoHelpers.ThrowIfNull(inputFile, "inputFile");
            CryptoHelpers.ThrowIfNull(signatureFile, "signatureFile");
            CryptoHelpers.ThrowIfNull(publicKey, "publicKey");

            using (Stream inStream = inputFile.OpenRead())
            {
                using (Stream signStream = signatureFile.OpenRead())
                {
                    return VerifyStream(inStream, signStream, publicKey, digestAlgorithm);
                }
            }
        }

        /// <summary>
        /// Here publicKey is a path to a key file, not key text.
        /// </summary>
        public bool VerifyFile(string inputFile, string signatureFile, string publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), new FileInfo(publicKey), digestAlgorithm);
        }

        public bool VerifyFile(string inputFile, string signatureFile, PublicKey publicKey, HashAlgorithm digestAlgorithm = HashAlgorithm.Sha1)
        {
            // Only the data and signature are files; the key is already parsed.
            return VerifyFile(new FileInfo(inputFile), new FileInfo(signatureFile), publicKey, digestAlgorithm);
        }

        #endregion
        #endregion //End verify apis

        #region curve data
        /// <summary>
        /// These are the NIST names registered in Bouncy Castle. The k1 Koblitz curves map to the
        /// "K-" names, and the binary "B-" names are the r-type curves. Keep the pairs
        /// aligned when adding curves, since a swap produces a valid key on the wrong curve.
        /// </summary>
        static DerObjectIdentifier ECPair(EcCurve ec)
        {
            // Each EcCurve value maps to exactly one curve OID. Any value without a case,
            // including an undefined number cast to the enum, throws NotSupportedException
            // carrying that value's name or number. Example: SecP384r1 looks up the NIST name
            // "P-384".
            switch (ec)
            {
                case EcCurve.SecP224r1:
                    return NistNamedCurves.GetOid("P-224");
                case EcCurve.SecP384r1:
                    return NistNamedCurves.GetOid("P-384");
                case EcCurve.SecP521r1:
                    return NistNamedCurves.GetOid("P-521");
                case EcCurve.SecT163r2:
                    return NistNamedCurves.GetOid("B-163");
                case EcCurve.SecT233r1:
                    return NistNamedCurves.GetOid("B-233");
                case EcCurve.SecT283r1:
                    return NistNamedCurves.GetOid("B-283");
                case EcCurve.SecT409r1:
                    return NistNamedCurves.GetOid("B-409");
                case EcCurve.SecT571r1:
                    return NistNamedCurves.GetOid("B-571");
                case EcCurve.SecT163k1:
                    return NistNamedCurves.GetOid("K-163");
                case EcCurve.SecT233k1:
                    return NistNamedCurves.GetOid("K-233");
                case EcCurve.SecT283k1:
                    return NistNamedCurves.GetOid("K-283");
                case EcCurve.SecT409k1:
                    return NistNamedCurves.GetOid("K-409");
                case EcCurve.SecT571k1:
                    return NistNamedCurves.GetOid("K-571");
                case EcCurve.BrainpoolP160R1:
                    // Brainpool curves have no NIST names, so their OIDs come straight from the
                    // TeleTrusT constants.
                    return TeleTrusTObjectIdentifiers.BrainpoolP160R1;
                case EcCurve.BrainpoolP160T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP160T1;
                case EcCurve.BrainpoolP192R1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP192R1;
                case EcCurve.BrainpoolP192T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP192T1;
                case EcCurve.BrainpoolP224R1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP224R1;
                case EcCurve.BrainpoolP224T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP224T1;
                case EcCurve.BrainpoolP256R1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP256R1;
                case EcCurve.BrainpoolP256T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP256T1;
                case EcCurve.BrainpoolP320R1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP320R1;
                case EcCurve.BrainpoolP320T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP320T1;
                case EcCurve.BrainpoolP384R1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP384R1;
                case EcCurve.BrainpoolP384T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP384T1;
                case EcCurve.BrainpoolP512R1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP512R1;
                case EcCurve.BrainpoolP512T1:
                    return TeleTrusTObjectIdentifiers.BrainpoolP512T1;
                default:
                    throw new NotSupportedException(ec.ToString());
            }
        }
        #endregion

        /// <summary>
        /// The in-memory twin of the stream signer; all of data goes to the signer in one
        /// BlockUpdate, so data must not be null.
        /// </summary>
        private byte[] SignBytes(byte[] data, AsymmetricKeyParameter key, HashAlgorithm digestAlgorithm)
        {
            try
            {
                DsaDigestSigner signer = new DsaDigestSigner(                        
                            new ECDsaSigner(), //The ECDsaSigner implementation of ECDSA
                           HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));
                signer.Init(true, key);
                // An empty array feeds nothing, and the signature then covers the digest of zero
                // bytes.
                signer.BlockUpdate(data, 0, data.Length);
                return signer.GenerateSignature();
            }
            catch (InvalidKeyException e)
            {
                throw new CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException(e.Message, e);
            }
        }

        /// <summary>
        /// The in-memory twin of the stream verifier. It returns false on a mismatch and rethrows
        /// key errors as WrongPublicKeyException.
        /// </summary>
        private bool VerifyBytes(byte[] data, byte[] signature, AsymmetricKeyParameter key, HashAlgorithm digestAlgorithm)
        {
            try
            {
                DsaDigestSigner signer = new DsaDigestSigner(                        
                            new ECDsaSigner(), //The ECDsaSigner implementation of ECDSA
                           HashTools.CreateDigestAlgorithm((HashAlgorithms)digestAlgorithm));
                signer.Init(false, key);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (InvalidKeyException e)
            {
                throw new CalvoRia.OpenSsl.Exceptions.WrongPublicKeyException(e.Message, e);
            }
        }
    }
}
