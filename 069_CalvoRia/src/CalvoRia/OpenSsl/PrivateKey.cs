using System;
using System.Security.Cryptography;
using CalvoRia.OpenSsl.Dsa;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.Exceptions;
using CalvoRia.OpenSsl.Dh;
using CalvoRia.OpenSsl.EcDsa;
using CalvoRia.OpenSsl.EdDsa;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Base64;
using System.IO;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Class representing a private key. It is a simple wrapper around BouncyCastle's AsymmetricKeyParameter
    /// </summary>
    public abstract class PrivateKey
    {
        /// <summary>
        /// Returns the underlying BouncyCastle private key
        /// </summary>
        /// <returns> the underlying private key</returns>
        internal abstract AsymmetricKeyParameter ToBouncyCastleKey();

        /// <summary>
        /// Converts a PrivateKey to the corresponding PublicKey
        /// </summary>
        /// <returns>The public key of this private key</returns>
        public abstract PublicKey GetPublicKey();

        /// <summary>
        /// Creates an empty PrivateKey
        /// </summary>
        internal PrivateKey()
        {
        }

        /// <summary>
        /// Returns the private key as <see cref="AsymmetricAlgorithm" />
        /// </summary>
        /// <returns>RSACryptoServiceProvider, for example</returns>
        public virtual AsymmetricAlgorithm ToAsymmetricAlgorithm()
        {
            throw new NotImplementedException("Key type not supported");
        }

        /// <summary>
        /// Used bye Loading methods
        /// </summary>
        /// <param name="key">BC key parameters</param>
        /// <returns>.Net PrivateKey type</returns>
        internal static PrivateKey FromBouncyCastleKey(AsymmetricKeyParameter key) 
        {
            PrivateKey sslKey = null;

            // RSA keys are matched only in CRT form. A plain RsaKeyParameters private key falls
            // through to the unsupported-key exception.
            if (key is RsaPrivateCrtKeyParameters)
            {
                sslKey = new RsaPrivateKey((RsaPrivateCrtKeyParameters)key);
            }
            else if (key is DsaPrivateKeyParameters)
            {
                return new DsaPrivateKey((DsaPrivateKeyParameters)key);
            }
            else if (key is DHPrivateKeyParameters)
            {
                return new DhPrivateKey((DHPrivateKeyParameters)key);
            }
            else if (key is ECPrivateKeyParameters)
            {
                return new EcDsaPrivateKey((ECPrivateKeyParameters)key);
            }
            else if (key is Ed25519PrivateKeyParameters)
            {
                return new EdDsaPrivateKey((Ed25519PrivateKeyParameters)key);
            }
            else if (key is Ed448PrivateKeyParameters)
            {
                return new EdDsaPrivateKey((Ed448PrivateKeyParameters)key);
            }
            else
            {
                // Any other key type, including null, which fails every "is" test, ends up here.
                // So does any unsupported key.
                throw new WrongPrivateKeyException("unsupported key " + key);
            }

            return sslKey;
        }

        /// <summary>
        /// Gets the Private key algorithm
        /// </summary>
        public KeyAlgorithm Algorithm
        {
            get
            {
                switch (this)
                {
                    case RsaPrivateKey _:
                        return KeyAlgorithm.Rsa;
                    case DsaPrivateKey _:
                        return KeyAlgorithm.Dsa;
                    case DhPrivateKey _:
                        return KeyAlgorithm.Dh;
                    case EcDsaPrivateKey _:
                        return KeyAlgorithm.EcDsa;
                    case EdDsaPrivateKey _:
                        return KeyAlgorithm.EdDsa;
                    default:
                        throw new WrongPrivateKeyException("unsupported key " + this);
                }
            }
        }

        /// <summary>
        /// Loads a private key in type of <see cref="AsymmetricAlgorithm" /> (.NET class for handling key pair)
        /// </summary>
        /// <param name="asymmetricAlg">RSACryptoServiceProvider, for example</param>
        /// <returns>PrivateKey instance</returns>
        public static PrivateKey Load(AsymmetricAlgorithm asymmetricAlg) 
        {
            // DotNetUtilities reads the full key pair, so the algorithm object must contain
            // private parameters for the Private part to exist.
            AsymmetricCipherKeyPair ciph = DotNetUtilities.GetKeyPair(asymmetricAlg);

            return FromBouncyCastleKey(ciph.Private);
        }

        /// <summary>
        /// Loads a private key based on the data buffer (supports pem ond der formats)
        /// </summary>
        /// <param name="data">The data buffer</param>
        /// <param name="password">for protected keys which require password to access</param>
        /// <returns>The private key</returns>
        public static PrivateKey Load(byte[] data, String password)
        {
            return FromBouncyCastleKey(OpenSslUtil.LoadPrivateKey(data, password));
        }

        /// <summary>
        /// Loads the private key from data buffer
        /// </summary>
        /// <param name="data">Data buffer</param>
        public static PrivateKey Load(byte[] data)
        {
            // An empty string stands for "no password". The handling is left to LoadPrivateKey.
            return FromBouncyCastleKey(OpenSslUtil.LoadPrivateKey(data, string.Empty));
        }

        /// <summary>
        /// Loads the private key content from the file, which is in DER (binary) or PEM (text) format
        /// </summary>
        /// <param name="fileName">The name/path of the file</param>
        /// <returns>Initialized Private Key class containing the loaded key</returns>
        public static PrivateKey Load(String fileName) 
        {
            return Load(OpenSslUtil.LoadBytes(fileName));
        }

        /// <summary>
        /// Loads the private key content from the file, which is in DER (binary) or PEM (text) format and is protected by <paramref name="password" />
        /// </summary>
        /// <param name="fileName">The name/path of the file</param>
        /// <param name="password">The password which protects the key</param>
        /// <returns>Initialized Private Key class containing the loaded key</returns>
        public static PrivateKey Load(String fileName, String password) 
        {            
            return Load(OpenSslUtil.LoadBytes(fileName), password);
        }

        /// <summary>
        /// Loads the private key from a stream
        /// </summary>
        /// <param name="inputStream">the input stream, with binary or text containing the key</param>
        /// <returns>The private key</returns>
        public static PrivateKey Load(Stream inputStream)
        {
            // The stream is read from its start, not from its current position, so it needs to be
            // seekable.
            OpenSslUtil.RewindStream(inputStream);
            // Like the buffer overload, an empty string stands for "no password", so both PEM and
            // DER content go through LoadPrivateKey.
            return Load(inputStream, string.Empty);
        }

        /// <summary>
        /// Loads the private key from a stream - protected by specified <paramref name="password"/>
        /// </summary>
        /// <param name="inputStream">the input stream, with binary or text containing the key</param>
        /// <param name="password">The password which protects the key</param>
        /// <returns>The private key</returns>
        public static PrivateKey Load(Stream inputStream, String password)
        {
            OpenSslUtil.RewindStream(inputStream);
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole stream is buffered so that LoadPrivateKey can work on a byte array,
                // just like the file and buffer overloads do.
                Streams.PipeAll(inputStream, ms);
                return FromBouncyCastleKey(OpenSslUtil.LoadPrivateKey(ms.ToArray(), password));
            }
        }

        /// <summary>
        /// Converts this key to Base64 representation
        /// </summary>
        /// <returns>converted string</returns>
        public string ToPemString()
        {
            return OpenSslUtil.PemString(ToBouncyCastleKey());
        }

        /// <summary>
        /// Generates an encoded byte representation of the key
        /// </summary>
        /// <returns>encoded byte array</returns>
        public byte[] GetEncoded()
        {
            // The DER form is PKCS#8 PrivateKeyInfo, which is unencrypted, whatever form the key
            // was loaded from.
            return PrivateKeyInfoFactory.CreatePrivateKeyInfo(ToBouncyCastleKey()).GetDerEncoded();
        }

        /// <summary>
        /// Saves the key in PEM format within the specified stream
        /// </summary>
        /// <param name="outputStream">the stream to write - typically FileStream</param>
        /// <param name="pemFormat">indicated that the key should be saved as PEM and not DER</param>
        public void Save(Stream outputStream, Boolean pemFormat = true)
        {
            if (pemFormat)
            {
                OpenSslUtil.WritePem(ToBouncyCastleKey(), outputStream);
            }
            else
            {
                // DER output is the raw PKCS#8 bytes with no PEM armor.
                byte[] rsdata = this.GetEncoded();
                outputStream.Write(rsdata, 0, rsdata.Length);
            }
        }

        /// <summary>
        /// Saves the key in PEM format in the file which user specifies. 
        /// </summary>
        /// <param name="fileName">the output filename, together with the path if necessary</param>
        /// <param name="pemFormat">indicated that the key should be saved as PEM and not DER</param>
        public void Save(String fileName, Boolean pemFormat = true)
        {
            using (Stream output = System.IO.File.Create(fileName))
            {
                Save(output, pemFormat);
            }
        }

        /// <summary>
        /// Exports key to a memory stream
        /// </summary>
        /// <param name="withNewLines">indicated whether the key to be formatted as PEM (each 64 lines has a new line)</param>
        /// <returns>the key in base64 string</returns>
        public string ToBase64String(Boolean withNewLines = true)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The DER bytes are always what gets encoded. The withNewLines setting only
                // controls line breaks in the output.
                this.Save(ms, false);

                return Base64Util.Encode(ms.ToArray(), withNewLines);
            }
        }
    }
}
