using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.Dsa;
using CalvoRia.OpenSsl.Dh;
using CalvoRia.Base64;
using CalvoRia.OpenSsl.EcDsa;
using CalvoRia.OpenSsl.EdDsa;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Class representing a Public key. It is a simple wrapper around BouncyCastle's AsymmetricKeyParameter
    /// </summary>
    public abstract class PublicKey
    {
        /// <summary>
        /// Returns the underlying BouncyCastle public key
        /// </summary>
        /// <returns> the underlying public key</returns>
        internal abstract AsymmetricKeyParameter ToBouncyCastleKey();

        /// <summary>
        /// Creates an empty Public Key
        /// </summary>
        internal PublicKey()
        {
        }

        /// <summary>
        /// Used by all Loading methods
        /// </summary>
        /// <param name="key">BC key parameters</param>
        /// <returns>.Net PublicKey type</returns>
        internal static PublicKey FromBouncyCastleKey(AsymmetricKeyParameter key)
        {
            PublicKey sslKey = null;

            // RsaKeyParameters is checked first. A private RSA key, whose type derives from it,
            // would also match this test.
            if (key is RsaKeyParameters)
            {
                sslKey = new RsaPublicKey((RsaKeyParameters)key);
            }
            else if (key is DsaPublicKeyParameters)
            {
                return new DsaPublicKey((DsaPublicKeyParameters)key);
            }
            else if (key is DHPublicKeyParameters)
            {
                return new DhPublicKey((DHPublicKeyParameters)key);
            }
            else if (key is ECPublicKeyParameters)
            {
                return new EcDsaPublicKey((ECPublicKeyParameters)key);
            }
            else if (key is Ed25519PublicKeyParameters)
            {
                return new EdDsaPublicKey((Ed25519PublicKeyParameters)key);
            }
            else if (key is Ed448PublicKeyParameters)
            {
                return new EdDsaPublicKey((Ed448PublicKeyParameters)key);
            }

            // An unrecognized key type, or a null one, returns null here rather than throwing,
            // unlike PrivateKey.FromBouncyCastleKey.
            return sslKey;
        }

        /// <summary>
        /// Loads the public key from specified <see cref="System.Security.Cryptography.X509Certificates.PublicKey" />
        /// </summary>
        /// <param name="pub">Public key</param>
        /// <returns>Loaded public key</returns>
        public static PublicKey Load(System.Security.Cryptography.X509Certificates.PublicKey pub)
        {
            // pub.Key builds a .NET algorithm object, and the overload below converts it through
            // DotNetUtilities.
            return Load(pub.Key);
        }

        /// <summary>
        /// Loads the public key from specified <see cref="AsymmetricAlgorithm" />
        /// </summary>
        /// <param name="asymmetricAlg">ECDsa</param>
        /// <returns>Loaded public key</returns>
        public static PublicKey Load(AsymmetricAlgorithm asymmetricAlg)
        {
            // For a public-only algorithm object, only ciph.Public is populated, and that is all
            // this method uses.
            AsymmetricCipherKeyPair ciph = DotNetUtilities.GetKeyPair(asymmetricAlg);

            return FromBouncyCastleKey(ciph.Public);
        }

        /// <summary>
        /// Loads the public key from data buffer / data can be in PEM or DER format
        /// </summary>
        /// <param name="data">The data buffer</param>
        /// <returns>Loaded key parameters</returns>
        public static PublicKey Load(byte[] data)
        {
            return FromBouncyCastleKey(OpenSslUtil.ReadPublicKey(data));
        }

        /// <summary>
        /// Constructs the key from DER(binary) or PEM(text) formatted file
        /// </summary>
        /// <param name="fileName">The name/path of the file</param>
        /// <returns>The public key</returns>
        public static PublicKey Load(String fileName)
        {
            return Load(OpenSslUtil.LoadBytes(fileName));
        }

        /// <summary>
        /// Loads the public key from a stream (in PEM or DER format)
        /// </summary>
        /// <param name="inputStream">the input stream, with binary or text containing the key</param>
        /// <returns>The public key</returns>
        public static PublicKey Load(Stream inputStream)
        {
            OpenSslUtil.RewindStream(inputStream);
            // The remaining stream content, from the start after the rewind, is read fully and
            // parsed as PEM or DER bytes.
            return FromBouncyCastleKey(OpenSslUtil.ReadPublicKey(Streams.ReadAll(inputStream)));
        }

        /// <summary>
        /// Generates an encoded byte representation of the key
        /// </summary>
        /// <returns>encoded byte array</returns>
        public byte[] GetEncoded()
        {
            // The DER form is the X.509 SubjectPublicKeyInfo structure.
            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(ToBouncyCastleKey()).GetDerEncoded();
        }

        /// <summary>
        /// Saves the public key in PEM format within the specified stream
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
        /// Converts this key to Base64 representation
        /// </summary>
        /// <returns>converted string</returns>
        public string ToPemString()
        {
            return OpenSslUtil.PemString(ToBouncyCastleKey());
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
                // Base64 is taken over the DER bytes, giving the body of a PEM block without its
                // header and footer lines.
                this.Save(ms, false);

                return Base64Util.Encode(ms.ToArray(), withNewLines);
            }
        }
    }
}
