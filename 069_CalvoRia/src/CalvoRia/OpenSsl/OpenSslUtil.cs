using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using CalvoRia.OpenSsl.Exceptions;
using CalvoRia.OpenSsl.Rsa;

namespace CalvoRia.OpenSsl
{

    /// <summary>
    /// This class contains only static members that allow simple and fast cryptographic operations
    /// </summary>
    public class OpenSslUtil
    {

        public enum Padding
        {
            Pkcs1 = 0,
            Oaep  = 1,
            Raw   = 2
        }

        #region private static fields
        //ciphers
        // The licence-checked providers are made on first use: Mono runs a type initializer
        // at the first call of any member, the CLR (beforefieldinit) only at a field access, so
        // the helpers that use no provider (PEM, key loading, hex) run here as they do there.
        private static OpenSslCipher cipherInstance;
        private static OpenSslCipher cipher { get { return cipherInstance ?? (cipherInstance = new OpenSslCipher()); } }

        private static CalvoRia.OpenSsl.OpenSslDigest digestInstance;
        private static CalvoRia.OpenSsl.OpenSslDigest digest { get { return digestInstance ?? (digestInstance = new CalvoRia.OpenSsl.OpenSslDigest()); } }

        private static CalvoRia.OpenSsl.Rsa.OpenSslRsa rsaInstance;
        private static CalvoRia.OpenSsl.Rsa.OpenSslRsa rsaProvider { get { return rsaInstance ?? (rsaInstance = new CalvoRia.OpenSsl.Rsa.OpenSslRsa()); } }

        private static CalvoRia.OpenSsl.Dh.OpenSslDh dhProvider = new CalvoRia.OpenSsl.Dh.OpenSslDh();

        private static CalvoRia.OpenSsl.Dsa.OpenSslDsa dsaProvider = new CalvoRia.OpenSsl.Dsa.OpenSslDsa();

        private static CalvoRia.OpenSsl.Cms.OpenSslCms cmsInstance;
        private static CalvoRia.OpenSsl.Cms.OpenSslCms cmsProvider { get { return cmsInstance ?? (cmsInstance = new CalvoRia.OpenSsl.Cms.OpenSslCms()); } }

        private static CalvoRia.OpenSsl.Cms.OpenSslSmime smimeInstance;
        private static CalvoRia.OpenSsl.Cms.OpenSslSmime smimeProvider { get { return smimeInstance ?? (smimeInstance = new CalvoRia.OpenSsl.Cms.OpenSslSmime()); } }

        /// <summary>
        /// If no key usage requirements was set for certificate signing we will use these key usages
        /// </summary>
        private static CalvoRia.OpenSsl.X509.KeyUsages[] defaultKeyUsages = new CalvoRia.OpenSsl.X509.KeyUsages[]
        {
            CalvoRia.OpenSsl.X509.KeyUsages.CrlSign, 
            CalvoRia.OpenSsl.X509.KeyUsages.DigitalSignature, 
            CalvoRia.OpenSsl.X509.KeyUsages.KeyCertSign, 
            CalvoRia.OpenSsl.X509.KeyUsages.NonRepudiation, 
            CalvoRia.OpenSsl.X509.KeyUsages.DataEncipherment, 
            CalvoRia.OpenSsl.X509.KeyUsages.KeyAgreement, 
            CalvoRia.OpenSsl.X509.KeyUsages.KeyEncipherment
        };

        #endregion

        #region public static Utility
        /// <summary>
        /// Returns string representation of byte array ( Hex string )
        /// </summary>
        /// <param name="ba"></param>
        /// <returns>HEX string</returns>
        public static string ToHexString(byte[] ba)
        {
            System.Text.StringBuilder hexString = new System.Text.StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hexString.AppendFormat(StringResolver.Resolve(-523465518), b);
            return hexString.ToString();
        }


        /// <summary>
        /// Returns string representation of byte array ( Hex string )
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static string ByteArrayToHex(byte[] array)
        {
            return BinToHex(array);
        }

        /// <summary>
        /// Binary to hex string
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static string BinToHex(byte[] array)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder(array.Length * 2);
            int b = 0;
            for (int i = 0; i < array.Length; i++)
            {
                b = array[i] >> 4;
                hex.Append((char)(87 + b + (((b - 10) >> 31) & -39)));

                b = array[i] & 0xF;
                hex.Append((char)(87 + b + (((b - 10) >> 31) & -39)));
            }
            return hex.ToString();
        }


        /// <summary>
        /// Converts hex string to byte array
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] HexToByteArray(string hexString)
        {
            byte[] raw = new byte[hexString.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                string s = hexString.Substring(i * 2, 2);
                raw[i] = Byte.Parse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }
            return raw;
        }

        #region helper methods


        /// <summary>
        /// Converts an ASN Object to PEM
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="result"></param>
        internal static void WritePem(object obj, Stream result)
        {
            PemWriter w = new PemWriter(new StreamWriter(result));

            w.WriteObject(new MiscPemGenerator(obj));

            w.Writer.Flush();
        }

        /// <summary>
        /// Converts an ASN Object to PEM
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        internal static string PemString(object obj)
        {
            StringBuilder result = new StringBuilder();
            PemWriter w = new PemWriter(new StringWriter(result));

            w.WriteObject(new MiscPemGenerator(obj));
            return result.ToString();
        }

        /// <summary>
        /// Converts and ASN object to PEM
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>ASCII bytes</returns>
        internal static byte[] ToPemBytes(object obj)
        {
            return System.Text.Encoding.ASCII.GetBytes(PemString(obj));
        }

        internal static byte[] LoadBytes(string keyOrFile)
        {
            if (string.IsNullOrEmpty(keyOrFile))
                throw new ArgumentNullException(StringResolver.Resolve(-523465497));

            if (File.Exists(keyOrFile))
                return File.ReadAllBytes(keyOrFile);
            return System.Text.Encoding.UTF8.GetBytes(keyOrFile);
        }

        /// <summary>
        /// Creates a PrivateKey instance from PEM or DER PKCS#8 data.
        /// </summary>
        /// <param name="privateKeyFilename"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public static AsymmetricKeyParameter CreatePrivateKey(string privateKeyFilename, string privateKeyPassword)
        {
            return LoadPrivateKey(LoadBytes(privateKeyFilename), privateKeyPassword);
        }

        /// <summary>
        /// Creates a PrivateKey instance from PEM or DER PKCS#8 data.
        /// </summary>
        /// <param name="keyBytes"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">password is wrong</exception>
        internal static AsymmetricKeyParameter LoadPrivateKey(byte[] keyBytes, string privateKeyPassword)
        {
            privateKeyPassword = (privateKeyPassword == null) ? string.Empty : privateKeyPassword;

            try
            {

                // load PEM
                var keyObj = new PemReader(new StreamReader(new MemoryStream(keyBytes)), PasswordFinders.Create(privateKeyPassword)).ReadObject();

                if (keyObj is AsymmetricKeyParameter)
                {
                    return (AsymmetricKeyParameter)keyObj;
                }
                else if (keyObj is AsymmetricCipherKeyPair)
                {
                    return ((AsymmetricCipherKeyPair)keyObj).Private;
                }
            }
            catch (Org.BouncyCastle.OpenSsl.PemException pe)
            {
                if (pe.Message.Contains(StringResolver.Resolve(-523465494)))
                    throw new Exceptions.WrongPasswordException(pe.Message, pe);
                //else ignore must be DER key
            }

            // second option
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;

            try
            {
                cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(keyBytes, privateKeyPassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
                if (cert != null)
                    return ConvertAsymmetricAlgorithm(cert.PrivateKey).Private;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // seems not a PKCS#12 or just wrong password
                // just skip
            }

            //try ASN.1 key
            try
            {
                return PrivateKeyFactory.CreateKey(keyBytes);
            }
            catch (Exception)
            {
                //skip
            }

            //try encrypted ASN.1 key
            try
            {
                return PrivateKeyFactory.DecryptKey(privateKeyPassword.ToCharArray(), keyBytes);
            }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ie)
            {
                throw new Exceptions.WrongPasswordException(ie.Message, ie);
            }
            catch (ArgumentException)
            {
                //try pkcs#12 container with a certificate and a key with the same ID
                Pkcs12Store pfx;
                Org.BouncyCastle.Pkcs.AsymmetricKeyEntry privateKey = null;

                using (var stream = new MemoryStream(keyBytes))
                {
                    try
                    {
                        (pfx = new Pkcs12StoreBuilder().Build()).Load(stream, privateKeyPassword.ToCharArray());
                        var iter = pfx.Aliases.GetEnumerator();
                        string alias = string.Empty;
                        while (iter.MoveNext())
                        {
                            alias = iter.Current;
                            if (pfx.IsKeyEntry(alias))
                            {
                                privateKey = pfx.GetKey(alias);
                                break;
                            }
                        }
                    }
                    catch (IOException exc)
                    {
                        if (exc.Message.Contains(StringResolver.Resolve(-523465697)))
                            throw new Exceptions.WrongPasswordException(exc.Message, exc);
                    }
                    if (privateKey == null)
                        throw new Exceptions.WrongPrivateKeyException(StringResolver.Resolve(-523465687));
                    
                    //double check
                    if (!privateKey.Key.IsPrivate)
                        throw new Exceptions.WrongPrivateKeyException(StringResolver.Resolve(-523465636) + privateKey.Key);

                    return privateKey.Key;
                }
            }
        }

        /// <summary>
        /// Creates a PublicKey instance from PEM or DER SubjectPublicKeyInfo data.
        /// </summary>
        /// <param name="keyOrFile"></param>
        /// <returns></returns>
        internal static AsymmetricKeyParameter ParsePublicKeyText(string keyOrFile)
        {
            return ReadPublicKey(LoadBytes(keyOrFile));
        }

        /// <summary>
        /// Creates a PublicKey instance from PEM or DER SubjectPublicKeyInfo data.
        /// </summary>
        /// <param name="keyBytes"></param>
        /// <returns></returns>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPublicKeyException">If key is wrong, damaged or has bad format</exception>
        internal static AsymmetricKeyParameter ReadPublicKey(byte[] keyBytes)
        {
            string s = System.Text.Encoding.ASCII.GetString(keyBytes);
            if (System.Text.RegularExpressions.Regex.Match(s, StringResolver.Resolve(-523465259)).Success)
                keyBytes = OpenSslUtil.HexToByteArray(s);
            else if (CalvoRia.Base64.Base64Util.IsPossiblyBase64(s))
                keyBytes = CalvoRia.Base64.Base64Util.Decode(s);
            
            //try PEM
            var keyObj = new PemReader(new StreamReader(new MemoryStream(keyBytes))).ReadObject();

            // is it a certificate?
            if (keyObj is X509Certificate)
            {
                return ((X509Certificate)keyObj).GetPublicKey();
            }
            else if (keyObj is AsymmetricKeyParameter)
            {
                return (AsymmetricKeyParameter)keyObj;
            }

            //try ASN.1 key
            try
            {
                return PublicKeyFactory.CreateKey(keyBytes);                
            }
            catch (Exception e)
            {
                throw new Exceptions.WrongPublicKeyException(e.Message, e);
            }
        }

        public static bool IsHexString(string input)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(input, StringResolver.Resolve(-523455599));
        }
        #endregion String helpers

        #region Stream helper methods

        /// <summary>
        /// Checks whether the contents of the stream can be interpreted
        /// as base64-encoded data. The stream must have the ability to seek in it.
        /// </summary>
        /// <param name="inputStream">stream</param>
        /// <returns>true if it could be base64-encoded, false otherwise</returns>
        public static bool IsBase64(System.IO.Stream inputStream)
        {
            if (!inputStream.CanSeek) throw new ArgumentException(StringResolver.Resolve(-523455564), StringResolver.Resolve(-523455536));

            int b;
            int headerLength = (inputStream.Length > 60) ? 60 : (int)inputStream.Length;

            long streamPosition = inputStream.Position;

            b = inputStream.ReadByte();
            byte[] a = new byte[headerLength];

            int index = 1;
            int counter = 1; //as we have read one byte allready

            a[0] = (byte)b;
            while (index != headerLength && (b = inputStream.ReadByte()) >= 0)
            {
                if (!IsBase64Char(b))
                {
                    inputStream.Position = streamPosition;
                    return false;
                }
                switch (b)
                {
                    case '\n':
                    case '\r':
                        break;
                    default:
                        a[counter++] = (byte)b;
                        break;
                }
                index++;
            }
            inputStream.Position = streamPosition;
            return true;
        }

        internal static bool IsBase64Char(int b)
        {
            if (b < 65 || b > 90)  // A-Z
            {
                if (b < 97 || b > 122) // a-z
                {
                    if (b < 48 || b > 57) // 0-9
                    {
                        switch (b)
                        {
                            case '+':
                            case '/':
                            case '\r':
                            case '\n':
                            case '=':
                                return true;
                            default:
                                return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// It will revert back to position 0 if possible. Use for all methods, where stream is an input param
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        internal static System.IO.Stream RewindStream(System.IO.Stream inputStream)
        {
            if (inputStream.CanSeek && inputStream.Position > 0)
                inputStream.Position = 0;
            return inputStream;
        }
        #endregion

        #region Convert .net keys to BouncyCastle keys

        internal static int HexDigitValue(char ch)
        {
            return ch - ((ch < ':') ? '0' : '7');
        }

        private static AsymmetricCipherKeyPair ConvertAsymmetricAlgorithm(System.Security.Cryptography.AsymmetricAlgorithm alg)
        {
            if (alg is System.Security.Cryptography.DSA)
                return ConvertDSACryptoServiceProvider((System.Security.Cryptography.DSA)alg);
            if (alg is System.Security.Cryptography.RSA)
                return ConvertRSACryptoServiceProvider((System.Security.Cryptography.RSA)alg);
            throw new ArgumentException(StringResolver.Resolve(-523401367), StringResolver.Resolve(-523455525));
        }

        private static AsymmetricCipherKeyPair ConvertDSACryptoServiceProvider(System.Security.Cryptography.DSA dss)
        {
            return GetAsymmetricCipherKeyPair(dss.ExportParameters(true));
        }

        private static AsymmetricCipherKeyPair GetAsymmetricCipherKeyPair(System.Security.Cryptography.DSAParameters dp)
        {
            Org.BouncyCastle.Crypto.Parameters.DsaValidationParameters validationParameters = (dp.Seed != null) ? new Org.BouncyCastle.Crypto.Parameters.DsaValidationParameters(dp.Seed, dp.Counter) : null;

            Org.BouncyCastle.Crypto.Parameters.DsaParameters parameters = new Org.BouncyCastle.Crypto.Parameters.DsaParameters(new Org.BouncyCastle.Math.BigInteger(1, dp.P), new Org.BouncyCastle.Math.BigInteger(1, dp.Q), new Org.BouncyCastle.Math.BigInteger(1, dp.G), validationParameters);

            Org.BouncyCastle.Crypto.Parameters.DsaPublicKeyParameters pub = new Org.BouncyCastle.Crypto.Parameters.DsaPublicKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, dp.Y), parameters);

            Org.BouncyCastle.Crypto.Parameters.DsaPrivateKeyParameters pri = new Org.BouncyCastle.Crypto.Parameters.DsaPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, dp.X), parameters);

            return new Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair(pub, pri);
        }

        private static AsymmetricCipherKeyPair ConvertRSACryptoServiceProvider(System.Security.Cryptography.RSA rsa)
        {
            return GetAsymmetricCipherKeyPair(rsa.ExportParameters(true));
        }

        private static AsymmetricCipherKeyPair GetAsymmetricCipherKeyPair(System.Security.Cryptography.RSAParameters rp)
        {
            Org.BouncyCastle.Math.BigInteger modulus = new Org.BouncyCastle.Math.BigInteger(1, rp.Modulus);
            Org.BouncyCastle.Math.BigInteger pubExp = new Org.BouncyCastle.Math.BigInteger(1, rp.Exponent);

            Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters pub = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, modulus, pubExp);

            Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters priv = new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(
              modulus, pubExp, new Org.BouncyCastle.Math.BigInteger(1, rp.D),
              new Org.BouncyCastle.Math.BigInteger(1, rp.P), new Org.BouncyCastle.Math.BigInteger(1, rp.Q),
              new Org.BouncyCastle.Math.BigInteger(1, rp.DP),
              new Org.BouncyCastle.Math.BigInteger(1, rp.DQ), new Org.BouncyCastle.Math.BigInteger(1, rp.InverseQ));

            return new Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair(pub, priv);
        }
        #endregion

        #endregion public static Utility

        #region public static Cipher


        /// <summary>
        /// Encrypts a file with symmetric algorithm.
        /// </summary>
        /// <param name="fileName">File path plain(unencrypted) data</param>
        /// <param name="outputFileName">File path encrypted data</param>
        /// <param name="method">Cipher method</param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Encrypt(string fileName, string outputFileName, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256)
        {
            cipher.EncryptFile(method, fileName, outputFileName, password, passwordHash, false, true);
        }

        /// <summary>
        /// Encrypts a file with symmetric algorithm.
        /// </summary>
        /// <param name="fileName">File path plain(unencrypted) data</param>
        /// <param name="outputFileName">File path encrypted data</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <exception cref="WarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used</exception>
        public static void Encrypt(string fileName, string outputFileName, CipherAlgorithm method, byte[] key)
        {
            cipher.EncryptFile(method, fileName, outputFileName, key, false, true);
        }

        /// <summary>
        /// Encrypts a file with symmetric algorithm.
        /// </summary>
        /// <param name="fileName">File path plain(unencrypted) data</param>
        /// <param name="outputFileName">File path encrypted data</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <exception cref="WarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Encrypt(string fileName, string outputFileName, CipherAlgorithm method, byte[] key, byte[] iv)
        {
            cipher.EncryptFile(method, fileName, outputFileName, key, iv, false, true);
        }


        /// <summary>
        /// Encrypts a stream with symmetric algorithm.
        /// </summary>
        /// <param name="dataStream">Plain(unencrypted) data</param>
        /// <param name="outputStream">Cipher output</param>
        /// <param name="method">Cipher method</param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Encrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256)
        {
            cipher.EncryptStream(method, dataStream, outputStream, password, passwordHash, false, true);
        }

        /// <summary>
        /// Encrypts a stream with symmetric algorithm.
        /// </summary>
        /// <param name="dataStream">Plain(unencrypted) data</param><param name="outputStream">Cipher output</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Encrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, CipherAlgorithm method, byte[] key)
        {
            cipher.EncryptStream(method, dataStream, outputStream, key, false, true);
        }

        /// <summary>
        /// Encrypts a stream with symmetric algorithm.
        /// </summary>
        /// <param name="dataStream">Plain(unencrypted) data</param>
        /// <param name="outputStream">Cipher output</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Encrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, CipherAlgorithm method, byte[] key, byte[] iv)
        {
            cipher.EncryptStream(method, dataStream, outputStream, key, iv, false, true);
        }

        /// <summary>
        /// Encrypts an array of bytes with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher byte array</returns>
        /// <exception cref="WarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used</exception>
        public static byte[] Encrypt(string data, CipherAlgorithm method, byte[] key, byte[] iv, bool base64Encode = true)
        {
            return cipher.EncryptBytes(method, System.Text.Encoding.UTF8.GetBytes(data), key, iv, base64Encode);
        }

        /// <summary>
        /// Encrypts an array of bytes with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method </param>
        /// <param name="key">symmetric key</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher byte array</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static byte[] Encrypt(byte[] data, CipherAlgorithm method, byte[] key, bool base64Encode = true)
        {
            return cipher.EncryptBytes(method, data, key, base64Encode);
        }


        /// <summary>
        /// Encrypts an array of bytes with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method </param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher byte array</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static byte[] Encrypt(byte[] data, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256, bool base64Encode = true)
        {
            return cipher.EncryptBytes(method, data, password, passwordHash, base64Encode);
        }


        /// <summary>
        /// Encrypts an array of bytes with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher byte array</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static byte[] Encrypt(byte[] data, CipherAlgorithm method, byte[] key, byte[] iv, bool base64Encode = true)
        {
            return cipher.EncryptBytes(method, data, key, iv, base64Encode);
        }

        //string


        /// <summary>
        /// Encrypts a string with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher string</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string EncryptString(string data, CipherAlgorithm method, byte[] key, byte[] iv, bool base64Encode = true)
        {
            return cipher.EncryptString(method, data, key, iv, base64Encode, true);
        }

        /// <summary>
        /// Encrypts a string with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method </param>
        /// <param name="key">symmetric key</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string EncryptString(string data, CipherAlgorithm method, byte[] key, bool base64Encode = true)
        {
            return cipher.EncryptString(method, data, key, base64Encode, true);
        }


        /// <summary>
        /// Encrypts a string with symmetric algorithm.
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="method">Cipher method </param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <param name="base64Encode">Base64 encode result if true</param>
        /// <returns>Cipher string</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string EncryptString(string data, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256, bool base64Encode = true)
        {
            return cipher.EncryptString(method, data, password, passwordHash, base64Encode, true);
        }

        /// <summary>
        /// Decrypts a file with symmetric algorithm.
        /// </summary>
        /// <param name="fileName">File path encrypted data</param>
        /// <param name="outputFileName">File path plain(unencrypted) data</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Decrypt(string fileName, string outputFileName, CipherAlgorithm method, byte[] key, byte[] iv = null)
        {
            if (iv != null && iv.Length > 0)
                cipher.DecryptFile(method, fileName, outputFileName, key, iv);
            else
                cipher.DecryptFile(method, fileName, outputFileName, key);
        }


        /// <summary>
        /// Decrypts a file with symmetric algorithm with OpenSSL compatible key derivation function.
        /// </summary>
        /// <param name="fileName">File path encrypted data</param>
        /// <param name="outputFileName">File path plain(unencrypted) data</param>
        /// <param name="method">Cipher method</param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Decrypt(string fileName, string outputFileName, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256)
        {
            cipher.DecryptFile(method, fileName, outputFileName, password, passwordHash);
        }


        /// <summary>
        /// Decrypts a stream with symmetric algorithm.
        /// </summary>
        /// <param name="encryptedStream">Encrypted/cipher data</param>
        /// <param name="outputStream">Plain(unencrypted) data output</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Decrypt(System.IO.Stream encryptedStream, System.IO.Stream outputStream, CipherAlgorithm method, byte[] key, byte[] iv = null)
        {
            if (iv != null && iv.Length > 0)
                cipher.DecryptStream(method, encryptedStream, outputStream, key, iv);
            else
                cipher.DecryptStream(method, encryptedStream, outputStream, key);
        }

        /// <summary>
        /// Decrypts a stream with symmetric algorithm.
        /// </summary>
        /// <param name="encryptedStream">Encrypted/cipher data</param>
        /// <param name="outputStream">Plain(unencrypted) data output</param>
        /// <param name="method">Cipher method</param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void Decrypt(System.IO.Stream encryptedStream, System.IO.Stream outputStream, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256)
        {
            cipher.DecryptStream(method, encryptedStream, outputStream, password, passwordHash);
        }


        /// <summary>
        /// Decrypts a byte array with symmetric algorithm.
        /// </summary>
        /// <param name="data">Encrypted(cipher) data to decrypt, can be base64/hex-encoded</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <returns>Plain(unencrypted) data bytes</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static byte[] Decrypt(string data, CipherAlgorithm method, byte[] key, byte[] iv = null)
        {
            if (iv != null && iv.Length > 0)
                return cipher.DecryptBytes(method, System.Text.Encoding.UTF8.GetBytes(data), key, iv);
            else
                return cipher.DecryptBytes(method, System.Text.Encoding.UTF8.GetBytes(data), key);

        }


        /// <summary>
        /// Decrypts a byte array with symmetric algorithm.
        /// </summary>
        /// <param name="data">Encrypted(cipher) data to decrypt, can be base64/hex-encoded</param>
        /// <param name="method">Cipher method</param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <returns>Plain(unencrypted) data bytes</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static byte[] Decrypt(string data, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256)
        {
            return cipher.DecryptBytes(method, System.Text.Encoding.UTF8.GetBytes(data), password, passwordHash);
        }


        /// <summary>
        /// Decrypts a string with symmetric algorithm.
        /// </summary>
        /// <param name="data">Encrypted(cipher) string to decrypt, can be base64/hex-encoded</param>
        /// <param name="method">Cipher method</param>
        /// <param name="password">Password based key, part of PBKDF2 derivation masterkey</param>
        /// <param name="passwordHash">Hash algorithm for PBKDF2</param>
        /// <returns>Plain(unencrypted) data string</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string DecryptString(string data, CipherAlgorithm method, string password, HashAlgorithm passwordHash = HashAlgorithm.Sha256)
        {
            return cipher.DecryptString(method, data, password, passwordHash);
        }

        /// <summary>
        /// Decrypts a string with symmetric algorithm.
        /// </summary>
        /// <param name="data">Encrypted(cipher) string to decrypt, can be base64/hex-encoded</param>
        /// <param name="method">Cipher method</param>
        /// <param name="key">symmetric key</param>
        /// <param name="iv">initialization vector</param>
        /// <returns>Plain(unencrypted) data string</returns>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string DecryptString(string data, CipherAlgorithm method, byte[] key, byte[] iv = null)
        {
            if (iv != null && iv.Length > 0)
                return cipher.DecryptString(method, data, key, iv);
            return cipher.DecryptString(method, data, key);
        }

        #endregion public static Cipher

        #region public static PKI

        #region RSA/DSA Keypair && Key load

        public static KeyPair GenerateKeyPair(KeyAlgorithm algorithm, KeyLength keyLen)
        {
            return KeyPair.GenerateKeyPair(algorithm, keyLen);
        }

        /// <summary>
        /// Loads private key from key pair
        /// </summary>
        /// <param name="kp"></param>
        /// <returns></returns>
        public static PrivateKey GetPrivateKey(KeyPair kp)
        {
            return kp.Private;
        }

        /// <summary>
        /// Loads a PEM/DER coded private key
        /// </summary>
        /// <param name="fileName">File name with key</param>
        /// <param name="privateKeyPassword">Password for the key if crypted</param>
        /// <returns></returns>
        public static PrivateKey GetPrivateKey(string fileName, string privateKeyPassword = null)
        {
            if (privateKeyPassword == null)
                return PrivateKey.Load(fileName);
            return PrivateKey.Load(fileName, privateKeyPassword);
        }

        /// <summary>
        /// Loads a PEM/DER coded private key
        /// </summary>
        /// <param name="keyStream">InputStream key</param>
        /// <param name="privateKeyPassword">Password for the key if crypted</param>
        /// <returns></returns>
        public static PrivateKey GetPrivateKey(System.IO.Stream keyStream, string privateKeyPassword = null)
        {
            if (privateKeyPassword == null)
                return PrivateKey.Load(keyStream);
            return PrivateKey.Load(keyStream, privateKeyPassword);
        }

        /// <summary>
        /// Loads a PEM/DER coded private key
        /// </summary>
        /// <param name="keyBytes">Key as byte array</param>
        /// <param name="privateKeyPassword">Password for the key if crypted</param>
        /// <returns></returns>
        public static PrivateKey GetPrivateKey(byte[] keyBytes, string privateKeyPassword = null)
        {
            if (privateKeyPassword == null)
                return PrivateKey.Load(keyBytes);
            return PrivateKey.Load(keyBytes, privateKeyPassword);
        }


        /// <summary>
        /// Loads a PEM/DER coded public key
        /// </summary>
        /// <param name="kp"></param>
        /// <returns></returns>
        public static PublicKey GetPublicKey(KeyPair kp)
        {
            return kp.Public;
        }

        /// <summary>
        /// Loads a PEM/DER coded public key
        /// </summary>
        /// <param name="fileName">File name with key</param>
        /// <returns></returns>
        public static PublicKey GetPublicKey(string fileName)
        {
            return PublicKey.Load(fileName);
        }

        /// <summary>
        /// Loads a PEM/DER coded public key
        /// </summary>
        /// <param name="keyStream">InputStream key</param>
        /// <returns></returns>
        public static PublicKey GetPublicKey(System.IO.Stream keyStream)
        {
            return PublicKey.Load(keyStream);
        }

        /// <summary>
        /// Loads a PEM/DER coded public key
        /// </summary>
        /// <param name="keyBytes">Key as byte array</param>
        /// <returns></returns>
        public static PublicKey GetPublicKey(byte[] keyBytes)
        {
            return PublicKey.Load(keyBytes);
        }

        #endregion

        #region Diffie–Hellman ( DH key exchange )

        /// <summary>
        /// Computes Diffie-Hellman key with public and private DH key
        /// </summary>
        /// <param name="remotePublicKey">Remote's public key</param>
        /// <param name="localPrivateKey">Local's private key</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        /// <returns></returns>
        public static byte[] ComputeDhKey(CalvoRia.OpenSsl.PublicKey remotePublicKey, CalvoRia.OpenSsl.PrivateKey localPrivateKey)
        {
            return dhProvider.ComputeSharedSecret(remotePublicKey, localPrivateKey);
        }

        /// <summary>
        /// Computes Diffie-Hellman key with public and private DH key
        /// </summary>
        /// <param name="remotePublicKey">Remote's public key</param>
        /// <param name="localPrivateKey">Local's private key</param>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        /// <returns></returns>
        public static byte[] ComputeDhKey(byte[] remotePublicKey, byte[] localPrivateKey)
        {
            CalvoRia.OpenSsl.PublicKey pubKey = CalvoRia.OpenSsl.PublicKey.Load(remotePublicKey);
            CalvoRia.OpenSsl.PrivateKey privKey = CalvoRia.OpenSsl.PrivateKey.Load(localPrivateKey);
            
            return ComputeDhKey(pubKey, privKey);
        }

        #endregion

        #region Hash

        public static byte[] Digest(string data, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm)
        {
            return digest.Hash(data, hashAlgorithm);
        }

        public static byte[] Digest(byte[] data, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm)
        {
            return digest.Hash(data, hashAlgorithm);
        }

        public static byte[] Digest(Stream data, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm)
        {
            return digest.Hash(data, hashAlgorithm);
        }

        public static byte[] Digest(FileInfo data, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm)
        {
            return digest.Hash(data, hashAlgorithm);
        }

        #endregion

        #region Asymmetric
        
        #region Public encrypt
        /// <summary>
        /// Encrypts data with the public key.
        /// </summary>
        /// <param name="data">The data to be encrypted.</param>
        /// <param name="pubKey">The public key.</param>
        /// <param name="base64Encode">True if the output should be base64-encoded.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <returns>The encrypted data.</returns>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string PublicEncryptString(string data, PublicKey pubKey, bool base64Encode = true, Padding padding = Padding.Pkcs1)
        {
            if (pubKey is CalvoRia.OpenSsl.Rsa.RsaPublicKey)
                return rsaProvider.EncryptString(data, pubKey, base64Encode, (OpenSslRsa.Padding)padding);
            throw new NotImplementedException(pubKey.ToString());
        }


        /// <summary>
        /// Encrypts data with the public key.
        /// </summary>
        /// <param name="data">The data to be encrypted.</param>
        /// <param name="publicKeyFileName">The file name of the public key.</param>
        /// <param name="base64Encode">True if the output should be base64-encoded.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <returns>The encrypted data.</returns>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static string PublicEncryptString(string data, string publicKeyFileName, bool base64Encode = true, Padding padding = Padding.Pkcs1)
        {
            PublicKey pubKey = PublicKey.Load(publicKeyFileName);
            
            return PublicEncryptString(data, pubKey, base64Encode, padding);
        }


        /// <summary>
        /// Encrypts data with the public key.
        /// </summary>
        /// <param name="fileName">The name of the file with the data to be encrypted.</param>
        /// <param name="outputFileName">The name of the file where the encrypted file to be output.</param>
        /// <param name="publicKeyFileName">The public key file name.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void PublicEncrypt(string fileName, string outputFileName, string publicKeyFileName, Padding padding = Padding.Pkcs1)
        {
            bool base64Encode = false;

            PublicKey pubKey = PublicKey.Load(publicKeyFileName);

            if (pubKey is CalvoRia.OpenSsl.Rsa.RsaPublicKey)
            {
                rsaProvider.EncryptFile(fileName, publicKeyFileName, outputFileName, base64Encode, (OpenSslRsa.Padding)padding);
                return;
            }
            throw new NotImplementedException(pubKey.ToString());
        }


        /// <summary>
        /// Encrypts data with the public key.
        /// </summary>
        /// <param name="dataStream">The input stream that holds the data to be encrypted.</param>
        /// <param name="outputStream">The output stream where the encrypted stream to be output.</param>
        /// <param name="publicKeyFileName">The public key file name.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void PublicEncrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, string publicKeyFileName, Padding padding = Padding.Pkcs1)
        {
            bool base64Encode = false;

            PublicKey pubKey = PublicKey.Load(publicKeyFileName);

            if (pubKey is CalvoRia.OpenSsl.Rsa.RsaPublicKey)
            {
                rsaProvider.EncryptStream(dataStream, publicKeyFileName, outputStream, base64Encode, (OpenSslRsa.Padding)padding);
                return;
            }
            throw new NotImplementedException(pubKey.ToString());
        }
        #endregion

        #region Private decrypt

        /// <summary>
        /// Decrypts the encrypted data using the private key.
        /// </summary>
        /// <param name="data">The encrypted data.</param>
        /// <param name="privateKey">The private key.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <returns>The decrypted data.</returns>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException">If the private key isn't supplied and wrong on is provided on user's request</exception>
        /// <exception cref="CalvoRia.OpenSsl.OpenSslException">If generic OpenSSL error occurs</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        /// <returns></returns>
        public static string PrivateDecryptString(string data, PrivateKey privateKey, Padding padding = Padding.Pkcs1)
        {
            if (privateKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                return rsaProvider.DecryptString(data, privateKey, (OpenSslRsa.Padding)padding);
            }
            throw new NotImplementedException(privateKey.ToString());
        }

        /// <summary>
        /// Decrypts the file containing the encrypted data (and randomly generated key) and uses private key to decipher the symmetric key and afterwards uses the symetric key to decrypt the data.
        /// The resulting data is outputted in a separate file.
        /// </summary>
        /// <param name="fileName">The name of the file containing the encrypted data.</param>
        /// <param name="outputFileName">The name of the file where the decrypted data should be output to.</param>
        /// <param name="privateKeyFileName">The file name of the private key to be used to decipher the symmetric key.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException">If the private key isn't supplied and wrong on is provided on user's request</exception>
        /// <exception cref="CalvoRia.OpenSsl.OpenSslException">If generic OpenSSL error occurs</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void PrivateDecrypt(string fileName, string outputFileName, string privateKeyFileName, Padding padding = Padding.Pkcs1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName);
            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.DecryptFile(fileName, privateKeyFileName, outputFileName, (OpenSslRsa.Padding)padding);
                return;
            }
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }


        /// <summary>
        /// Decrypts the file containing the encrypted data (and randomly generated key) and uses private key to decipher the symmetric key and afterwards uses the symetric key to decrypt the data.
        /// The resulting data is outputted in a separate file.
        /// </summary>
        /// <param name="fileName">The name of the file containing the encrypted data.</param>
        /// <param name="outputFileName">The name of the file where the decrypted data should be output to.</param>
        /// <param name="privateKeyFileName">The file name of the private key to be used to decipher the symmetric key.</param>
        /// <param name="privateKeyPassword">The password if the private key is encrypted.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException">If the private key isn't supplied and wrong on is provided on user's request</exception>
        /// <exception cref="CalvoRia.OpenSsl.OpenSslException">If generic OpenSSL error occurs</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void PrivateDecrypt(string fileName, string outputFileName, string privateKeyFileName, string privateKeyPassword, Padding padding = Padding.Pkcs1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName, privateKeyPassword);

            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.DecryptFile(fileName, privateKeyFileName, privateKeyPassword, outputFileName, (OpenSslRsa.Padding)padding);
                return;
            }
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }


        /// <summary>
        /// Decrypts the stream containing the encrypted data (and randomly generated key) and uses private key file to decipher the symmetric key and afterwards uses the symetric key to decrypt the data.
        /// The resulting data is outputted in a output stream.
        /// </summary>
        /// <param name="dataStream">The input stream that holds the encrypted data.</param>
        /// <param name="outputStream">The output stream that holds the decrypted data.</param>
        /// <param name="privateKeyFileName">The file name of the private key to be used to decipher the symmetric key.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException">If the private key isn't supplied and wrong on is provided on user's request</exception>
        /// <exception cref="CalvoRia.OpenSsl.OpenSslException">If generic OpenSSL error occurs</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void PrivateDecrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, string privateKeyFileName, Padding padding = Padding.Pkcs1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName);

            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.DecryptStream(dataStream, privateKeyFileName, outputStream, (OpenSslRsa.Padding)padding);
                return;
            }
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }


        /// <summary>
        /// Decrypts the stream containing the encrypted data (and randomly generated key) and uses private key file to decipher the symmetric key and afterwards uses the symetric key to decrypt the data.
        /// The resulting data is outputted in a output stream.
        /// </summary>
        /// <param name="dataStream">The input stream that holds the encrypted data.</param>
        /// <param name="outputStream">The output stream that holds the decrypted data.</param>
        /// <param name="privateKeyFileName">The file name of the private key to be used to decipher the symmetric key.</param>
        /// <param name="privateKeyPassword">The password if the private key is encrypted.</param>
        /// <param name="padding">The padding algorithm.</param>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPasswordException">If password is wrong</exception>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException">If the private key isn't supplied and wrong on is provided on user's request</exception>
        /// <exception cref="CalvoRia.OpenSsl.OpenSslException">If generic OpenSSL error occurs</exception>
        /// <exception cref="OpenSslWarningException">If warning happened and operation is aborted, for example if PKCS7/PKCS5 padding is set, and possible wrong key was used. Thrown with highest priority.</exception>
        public static void PrivateDecrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, string privateKeyFileName, string privateKeyPassword, Padding padding = Padding.Pkcs1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName, privateKeyPassword);

            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.DecryptStream(dataStream, privateKeyFileName, privateKeyPassword, outputStream, (OpenSslRsa.Padding)padding);
                return;
            }
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }
        #endregion

        #region RSA/DSA Sign, Verify

        #region sign

        /// <summary>
        /// Signs the data given. If it is RSA key and it has been set to encrypt/decrypt public/private, then PKCS#1 signature is performed
        /// </summary>
        /// <param name="data">Data as string</param>
        /// <param name="privateKey">Private key</param>
        /// <param name="hashAlgorithm">Hashing type</param>
        /// <param name="base64Encode">True if it has to be base64 encoded</param>
        /// <returns></returns>
        public static string SignString(string data, PrivateKey privateKey, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true)
        {
            if (privateKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                return rsaProvider.SignString(data, privateKey, hashAlgorithm, base64Encode, true);
            }
            else if (privateKey is CalvoRia.OpenSsl.Dsa.DsaPrivateKey)
            {
                return dsaProvider.SignString(data, privateKey, hashAlgorithm, base64Encode, true);
            }
            throw new NotImplementedException(privateKey.ToString());
        }

        /// <summary>
        /// Signs the data given. If it is RSA key and it has been set to encrypt/decrypt public/private, then PKCS#1 signature is performed
        /// </summary>
        /// <param name="data">Data as string</param>
        /// <param name="privateKeyFile">Private key file</param>
        /// <param name="hashAlgorithm">Hashing type</param>
        /// <param name="base64Encode">True if it has to be base64 encoded</param>
        public static string SignString(string data, string privateKeyFile, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool base64Encode = true)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFile);
            return SignString(data, privKey, hashAlgorithm, base64Encode);
        }


        /// <summary>
        /// Signs the data given. If it is RSA key and it has been set to encrypt/decrypt public/private, then PKCS#1 signature is performed
        /// </summary>
        /// <param name="fileName">Input data file</param>
        /// <param name="outputFileName">Output signature file</param>
        /// <param name="privateKeyFileName">Private key file</param>
        /// <param name="hashAlgorithm">Hashing type</param>
        public static void Sign(string fileName, string outputFileName, string privateKeyFileName, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName);
            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.SignFile(fileName, privKey, outputFileName, hashAlgorithm);
                return;
            }
            else if (privKey is CalvoRia.OpenSsl.Dsa.DsaPrivateKey)
            {
                dsaProvider.SignFile(fileName, privKey, outputFileName, hashAlgorithm);
                return;
            }

            throw new NotImplementedException(privKey.Algorithm.ToString());
        }


        /// <summary>
        /// Signs the data given. If it is RSA key and it has been set to encrypt/decrypt public/private, then PKCS#1 signature is performed
        /// </summary>
        /// <param name="fileName">Input data file</param>
        /// <param name="outputFileName">Output signature file</param>
        /// <param name="privateKeyFileName">Private key file</param>
        /// <param name="privateKeyPassword">Private key password, if protected with password</param>
        /// <param name="hashAlgorithm">Hashing type</param>
        public static void Sign(string fileName, string outputFileName, string privateKeyFileName, string privateKeyPassword, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName, privateKeyPassword);
            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.SignFile(fileName, privKey, outputFileName, hashAlgorithm);
                return;
            }
            else if (privKey is CalvoRia.OpenSsl.Dsa.DsaPrivateKey)
            {
                dsaProvider.SignFile(fileName, privKey, outputFileName, hashAlgorithm);
                return;
            }
            
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }


        /// <summary>
        /// Signs the data given. If it is RSA key and it has been set to encrypt/decrypt public/private, then PKCS#1 signature is performed
        /// </summary>
        /// <param name="dataStream">Input data stream</param>
        /// <param name="outputStream">Output signature stream</param>
        /// <param name="privateKeyFileName">Private key file</param>
        /// <param name="hashAlgorithm">Hashing type</param>
        public static void Sign(System.IO.Stream dataStream, System.IO.Stream outputStream, string privateKeyFileName, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName);

            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.SignStream(dataStream, privKey, outputStream, hashAlgorithm, OpenSslRsa.Padding.Pkcs1);
                return;
            }
            else if (privKey is CalvoRia.OpenSsl.Dsa.DsaPrivateKey)
            {
                dsaProvider.SignStream(dataStream, privKey, outputStream, hashAlgorithm);
                return;
            }
            
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }

        /// <summary>
        /// Signs the data given. If it is RSA key and it has been set to encrypt/decrypt public/private, then PKCS#1 signature is performed
        /// </summary>
        /// <param name="dataStream">Input data stream</param>
        /// <param name="outputStream">Output signature stream</param>
        /// <param name="privateKeyFileName">Private key file</param>
        /// <param name="privateKeyPassword">Private key password, if protected with password</param>
        /// <param name="hashAlgorithm">Hashing type</param>
        public static void Sign(System.IO.Stream dataStream, System.IO.Stream outputStream, string privateKeyFileName, string privateKeyPassword, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey privKey = PrivateKey.Load(privateKeyFileName, privateKeyPassword);
            if (privKey is CalvoRia.OpenSsl.Rsa.RsaPrivateKey)
            {
                rsaProvider.SignStream(dataStream, privKey, outputStream, hashAlgorithm, OpenSslRsa.Padding.Pkcs1);
                return;
            }
            else if (privKey is CalvoRia.OpenSsl.Dsa.DsaPrivateKey)
            {
                dsaProvider.SignStream(dataStream, privKey, outputStream, hashAlgorithm);
                return;
            }
            
            throw new NotImplementedException(privKey.Algorithm.ToString());
        }
        #endregion

        #region Verify
        /// <summary>
        /// Verifies the signature of the given data using a specified public key.
        /// </summary>
        /// <param name="data">The original (signed) data as string</param>
        /// <param name="signature">The signature as string</param>
        /// <param name="pubKey">The public key object.</param>
        /// <param name="hashAlgorithm">The hashing method.</param>
        /// <returns>True if the signature is valid.</returns>
        public static bool VerifyString(string data, string signature, PublicKey pubKey, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            if (pubKey is CalvoRia.OpenSsl.Rsa.RsaPublicKey)
            {
                return rsaProvider.VerifyString(data, signature, pubKey, hashAlgorithm);
            }
            else if (pubKey is CalvoRia.OpenSsl.Dsa.DsaPublicKey)
            {

                return dsaProvider.VerifyString(data, signature, pubKey, hashAlgorithm);
            }
            throw new NotImplementedException(pubKey.ToString());
        }


        /// <summary>
        /// Verifies the signature of the given data using a specified public key.
        /// </summary>
        /// <param name="data">The original (signed) data as string</param>
        /// <param name="signature">The signature as string</param>
        /// <param name="publicKeyFile">The file with public key.</param>
        /// <param name="hashAlgorithm">The hashing method.</param>
        /// <returns>True if the signature is valid.</returns>
        public static bool VerifyString(string data, string signature, string publicKeyFile, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
                PublicKey pubKey = PublicKey.Load(publicKeyFile);
                return VerifyString(data, signature, pubKey, hashAlgorithm);
        }

        /// <summary>
        /// Verifies the signature of the given data using a specified public key.
        /// </summary>
        /// <param name="fileName">The original (signed) data file.</param>
        /// <param name="signatureFile">The file containing the signature.</param>
        /// <param name="pubKey">The public key.</param>
        /// <param name="hashAlgorithm">The hashing method.</param>
        /// <returns>True if the signature is valid.</returns>
        public static bool Verify(string fileName, string signatureFile, PublicKey pubKey, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            if (pubKey is CalvoRia.OpenSsl.Rsa.RsaPublicKey)
            {
                return rsaProvider.VerifyFile(fileName, signatureFile, pubKey, hashAlgorithm);
            }
            else if (pubKey is CalvoRia.OpenSsl.Dsa.DsaPublicKey)
            {
                return dsaProvider.VerifyFile(fileName, signatureFile, pubKey, hashAlgorithm);
            }
            throw new NotImplementedException(pubKey.ToString());
        }


        /// <summary>
        /// Verifies the signature of the given data using a specified public key.
        /// </summary>
        /// <param name="fileName">The original (signed) data file.</param>
        /// <param name="signatureFile">The file containing the signature.</param>
        /// <param name="publicKeyFileName">The file with public key.</param>
        /// <param name="hashAlgorithm">The hashing method.</param>
        /// <returns>True if the signature is valid.</returns>
        public static bool Verify(string fileName, string signatureFile, string publicKeyFileName, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PublicKey pubKey = PublicKey.Load(publicKeyFileName);
            return Verify(fileName, signatureFile, pubKey, hashAlgorithm);
        }


        /// <summary>
        /// Verifies the signature of the given data using a specified public key.
        /// </summary>
        /// <param name="dataStream">The original (signed) data stream.</param>
        /// <param name="signatureStream">The stream containing the signature.</param>
        /// <param name="publicKeyFileName">The file with the public key.</param>
        /// <param name="hashAlgorithm">The hashing method.</param>
        /// <returns>True if the signature is valid.</returns>
        public static bool Verify(System.IO.Stream dataStream, System.IO.Stream signatureStream, string publicKeyFileName, CalvoRia.OpenSsl.HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            //revert back to position 0
            dataStream = RewindStream(dataStream);
            signatureStream = RewindStream(signatureStream);

            PublicKey pubKey = PublicKey.Load(publicKeyFileName);

            if (pubKey is CalvoRia.OpenSsl.Rsa.RsaPublicKey)
            {
                return rsaProvider.VerifyStream(dataStream, signatureStream, pubKey, hashAlgorithm);
            }

            throw new NotImplementedException(pubKey.ToString());
        }
        #endregion

        #endregion

        #region X509

        #region Certificate - Load, save, check private key purpose
        /// <summary>
        /// Loads X509 certificate from .cer or .pem files with the certificate(s)
        /// </summary>
        /// <param name="certificateFile"></param>
        /// <returns></returns>
        public static CalvoRia.OpenSsl.X509.Certificate X509Read(string certificateFile)
        {
            return CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
        }

        /// <summary>
        /// Loads X509 certificate from bytearray
        /// </summary>
        /// <param name="certificateData">Certificate in PEM format</param>
        /// <returns></returns>
        public static CalvoRia.OpenSsl.X509.Certificate X509Read(byte[] certificateData)
        {
            return CalvoRia.OpenSsl.X509.Certificate.Load(certificateData);
        }

        /// <summary>
        /// Loads X509 certificate from Stream
        /// </summary>
        /// <param name="certificateData">Certificate in PEM format</param>
        /// <returns></returns>
        public static CalvoRia.OpenSsl.X509.Certificate X509Read(System.IO.Stream certificateData)
        {
            return CalvoRia.OpenSsl.X509.Certificate.Load(certificateData);
        }

        /// <summary>
        /// Returns string representation of a X509 certificate
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string X509ToString(CalvoRia.OpenSsl.X509.Certificate cert)
        {
            return cert.ToString();
        }

        /// <summary>
        /// Saves certificate to specified file
        /// </summary>
        /// <param name="cert">Certificate</param>
        /// <param name="fileName">Output file name</param>
        /// <param name="pemFormat"></param>
        public static void X509Save(CalvoRia.OpenSsl.X509.Certificate cert, string fileName, bool pemFormat = true)
        {
            cert.Save(fileName, pemFormat);
        }


        /// <summary>
        /// Check if the public key in a certificate relates to given private key, use this to verify that the private key shuld be used to decipher message encrypted with that certificate
        /// </summary>
        /// <param name="pubKey">Public key from the certificate</param>
        /// <param name="key">Private RSA key</param>
        /// <returns></returns>
        public static bool X509CheckPrivateKey(CalvoRia.OpenSsl.PublicKey pubKey, CalvoRia.OpenSsl.PrivateKey key)
        {
            return pubKey.ToBouncyCastleKey().Equals(key.GetPublicKey().ToBouncyCastleKey());
        }

        /// <summary>
        /// Check if the public key in a certificate relates to given private key, use this to verify that the private key shuld be used to decipher message encrypted with that certificate
        /// </summary>
        /// <param name="cert">certificate</param>
        /// <param name="key">Private RSA key</param>
        /// <returns></returns>
        public static bool X509CheckPrivateKey(CalvoRia.OpenSsl.X509.Certificate cert, CalvoRia.OpenSsl.PrivateKey key)
        {
            return cert.GetPublicKey().ToBouncyCastleKey().Equals(key.GetPublicKey().ToBouncyCastleKey());
        }


        /// <summary>
        /// Check if the public key in a certificate relates to given private key, use this to verify that the private key shuld be used to decipher message encrypted with that certificate
        /// </summary>
        /// <param name="certificateData">PEM coded certificate</param>
        /// <param name="privateKeyData">PEM coded private key</param>
        /// <returns></returns>
        public static bool X509CheckPrivateKey(byte[] certificateData, byte[] privateKeyData)
        {
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateData);
            CalvoRia.OpenSsl.PrivateKey privKey = PrivateKey.Load(privateKeyData);

            return cert.GetPublicKey().ToBouncyCastleKey().Equals(privKey.GetPublicKey().ToBouncyCastleKey());
        }


        /// <summary>
        /// Check if the public key in a certificate relates to given private key, use this to verify that the private key shuld be used to decipher message encrypted with that certificate
        /// </summary>
        /// <param name="certificate">PEM coded certificate or file</param>
        /// <param name="privateKey">PEM coded private key or file</param>
        /// <returns></returns>
        public static bool X509CheckPrivateKey(string certificate, string privateKey)
        {
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificate);
            CalvoRia.OpenSsl.PrivateKey privKey = PrivateKey.Load(privateKey);

            return cert.GetPublicKey().ToBouncyCastleKey().Equals(privKey.GetPublicKey().ToBouncyCastleKey());
        }


        /// <summary>
        /// Check if the public key in a certificate relates to given private key, use this to verify that the private key shuld be used to decipher message encrypted with that certificate
        /// </summary>
        /// <param name="certificateFile">PEM/DER coded certificate</param>
        /// <param name="privateKeyFile">PEM/DER coded private key</param>
        /// <returns></returns>
        public static bool X509CheckPrivateKey(System.IO.FileInfo certificateFile, System.IO.FileInfo privateKeyFile)
        {
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(System.IO.File.ReadAllBytes(certificateFile.FullName));
            CalvoRia.OpenSsl.PrivateKey privKey = PrivateKey.Load(privateKeyFile.FullName);

            return cert.GetPublicKey().ToBouncyCastleKey().Equals(privKey.GetPublicKey().ToBouncyCastleKey());
        }

        public static bool X509CheckPurpose(CalvoRia.OpenSsl.X509.Certificate cert, CalvoRia.OpenSsl.X509.KeyUsages purpose)
        {
            return cert.HasKeyUsage(purpose);
        }

        public static bool X509CheckPurpose(byte[] certificateData, CalvoRia.OpenSsl.X509.KeyUsages purpose)
        {
            return CalvoRia.OpenSsl.X509.Certificate.Load(certificateData).HasKeyUsage(purpose);
        }

        public static bool X509CheckPurpose(string certificate, CalvoRia.OpenSsl.X509.KeyUsages purpose)
        {

            return CalvoRia.OpenSsl.X509.Certificate.Load(certificate).HasKeyUsage(purpose);
        }

        public static bool X509CheckPurpose(System.IO.FileInfo certificate, CalvoRia.OpenSsl.X509.KeyUsages purpose)
        {
            return CalvoRia.OpenSsl.X509.Certificate.Load(System.IO.File.ReadAllBytes(certificate.FullName)).HasKeyUsage(purpose);
        }
        #endregion

        #region Pkcs12/PFX Container ( certificates and private keys )

        /// <summary>
        /// Loads a PKCS#12 container file .pfx
        /// </summary>
        /// <param name="pkcs12FileName">Stores certificates and private keys</param>
        /// <param name="password">Password for private keys</param>
        /// <returns></returns>
        public static PfxStore Pkcs12Read(string pkcs12FileName, string password)
        {
            return PfxStore.Load(pkcs12FileName, password);
        }

        /// <summary>
        /// Loads a PKCS#12 container file .pfx
        /// </summary>
        /// <param name="pkcs12Data">Stream with Pfx store</param>
        /// <param name="password">Password for private keys</param>
        /// <returns></returns>
        public static PfxStore Pkcs12Read(System.IO.Stream pkcs12Data, string password)
        {
            return PfxStore.Load(pkcs12Data, password);
        }

        /// <summary>
        /// Loads a PKCS#12 container file .pfx
        /// </summary>
        /// <param name="pkcs12Data">PKCS#12 data</param>
        /// <param name="password">Password for private keys</param>
        /// <returns></returns>
        public static PfxStore Pkcs12Read(byte[] pkcs12Data, string password)
        {
            return PfxStore.Load(pkcs12Data, password);
        }

        /// <summary>
        /// Creates a new PKCS12 container (.PFX) with the certificates and private key provided
        /// </summary>
        /// <param name="certificates">List of certificates. Usually the first one is the one for the private key</param>
        /// <param name="privateKey">Private key to store</param>
        /// <returns></returns>
        public static PfxStore Pkcs12Create(CalvoRia.OpenSsl.X509.Certificate[] certificates, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
            PfxStore res = new PfxStore();
            foreach (CalvoRia.OpenSsl.X509.Certificate c in certificates)
            {
                res.AddCertificate(c);
            }
            res.AddPrivateKey(privateKey);

            return res;
        }

        /// <summary>
        /// Saves the PFX store to the file specified
        /// </summary>
        /// <param name="store">Store</param>
        /// <param name="fileName">Output file</param>
        /// <param name="password">Password to protect private keys</param>
        public static void Pkcs12Save(PfxStore store, string fileName, string password)
        {
            store.Save(fileName, password);
        }

        /// <summary>
        /// Saves the PFX store to an output stream
        /// </summary>
        /// <param name="store">Store</param>
        /// <param name="outputStream">Output stream</param>
        /// <param name="password">Password to protect private keys</param>
        public static void Pkcs12Save(PfxStore store, System.IO.Stream outputStream, string password)
        {
            store.Save(outputStream, password);
        }

        #endregion

        #region S/MIME ( sign, encrypt & decrypt messages )
        /// <summary>
        /// Creates an S/MIME message including the signature
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificateFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="headers"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        public static void SmimeSign(string fileName, string outputFileName, string certificateFile, string privateKeyFile,
                string[] headers = null, CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile);
            
            bool detached = (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached ? true : false;

            smimeProvider.SignFile(fileName, privateKey, signCert, outputFileName, headers, detached, HashAlgorithm.None, extraCertificates);
        }

        /// <summary>
        /// Creates an S/MIME message including the signature
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificate"></param>
        /// <param name="privateKey"></param>
        /// <param name="headers"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        public static void SmimeSign(string fileName, string outputFileName, CalvoRia.OpenSsl.X509.Certificate certificate, CalvoRia.OpenSsl.PrivateKey privateKey,
            string[] headers = null, CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            bool detached = (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached ? true : false;
            smimeProvider.SignFile(fileName, privateKey, certificate, outputFileName, headers, detached, HashAlgorithm.None, extraCertificates);
        }

        /// <summary>
        /// Creates an MIME message including signature
        /// </summary>
        /// <param name="message"></param>
        /// <param name="certificateFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="headers"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        /// <returns></returns>
        public static string SmimeSignString(string message, string certificateFile, string privateKeyFile, string[] headers = null, CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            CalvoRia.OpenSsl.PrivateKey privateKey = CalvoRia.OpenSsl.PrivateKey.Load(privateKeyFile);
            return SmimeSignString(message, signCert, privateKey, headers, options, extraCertificates);
        }

        /// <summary>
        /// Creates an MIME message including signature
        /// </summary>
        /// <param name="message"></param>
        /// <param name="certificate"></param>
        /// <param name="privateKey"></param>
        /// <param name="headers"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        /// <returns></returns>
        public static string SmimeSignString(string message, CalvoRia.OpenSsl.X509.Certificate certificate, CalvoRia.OpenSsl.PrivateKey privateKey, string[] headers = null, CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            bool detached = (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached ? true : false;
            return smimeProvider.SignString(message, privateKey, certificate, headers, detached, HashAlgorithm.None, extraCertificates);
        }

        /// <summary>
        /// Encrypts an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificate"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <param name="headers"></param>
        public static void SmimeEncrypt(string fileName, string outputFileName, CalvoRia.OpenSsl.X509.Certificate certificate, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3, string[] headers = null)
        {
            smimeProvider.EncryptFile(fileName, certificate, outputFileName, headers, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificateFile"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <param name="headers"></param>
        public static void SmimeEncrypt(string fileName, string outputFileName, string certificateFile, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3, string[] headers = null)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            smimeProvider.EncryptFile(fileName, signCert, outputFileName, headers, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificates"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <param name="headers"></param>
        public static void SmimeEncrypt(string fileName, string outputFileName, CalvoRia.OpenSsl.X509.Certificate[] certificates, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3, string[] headers = null)
        {
            smimeProvider.EncryptFile(fileName, certificates, outputFileName, headers, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts an S/MIME message
        /// </summary>
        /// <param name="mimeMessage"></param>
        /// <param name="certificate"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static string SmimeEncryptString(string mimeMessage, CalvoRia.OpenSsl.X509.Certificate certificate, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3, string[] headers = null)
        {
            return smimeProvider.EncryptString(mimeMessage, certificate, headers, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts an S/MIME message
        /// </summary>
        /// <param name="mimeMessage"></param>
        /// <param name="certificateFile"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static string SmimeEncryptString(string mimeMessage, string certificateFile, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3, string[] headers = null)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            return smimeProvider.EncryptString(mimeMessage, signCert, headers, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts an S/MIME message
        /// </summary>
        /// <param name="mimeMessage"></param>
        /// <param name="certificates"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static string SmimeEncryptString(string mimeMessage, CalvoRia.OpenSsl.X509.Certificate[] certificates, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3, string[] headers = null)
        {
            return smimeProvider.EncryptString(mimeMessage, certificates, headers, cipherAlgorithm);
        }

        /// <summary>
        /// Decrypts an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="privateKey"></param>
        public static void SmimeDecrypt(string fileName, string outputFileName, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
            smimeProvider.DecryptFile(fileName, privateKey, outputFileName);
        }

        /// <summary>
        /// Decrypts an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="privateKeyFile"></param>
        public static void SmimeDecrypt(string fileName, string outputFileName, string privateKeyFile)
        {
            smimeProvider.DecryptFile(fileName, privateKeyFile, outputFileName);
        }

        /// <summary>
        /// Decrypts an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        public static void SmimeDecrypt(string fileName, string outputFileName, string privateKeyFile, string privateKeyPassword)
        {
            smimeProvider.DecryptFile(fileName, privateKeyFile, privateKeyPassword, outputFileName);
        }

        /// <summary>
        /// Decrypts an S/MIME message and returns the result as string
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static string SmimeDecryptString(string fileName, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
            return smimeProvider.DecryptString(fileName, privateKey);
        }

        /// <summary>
        /// Decrypts an S/MIME message and returns the result as string
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="privateKeyFile"></param>
        /// <returns></returns>
        public static string SmimeDecryptString(string fileName, string privateKeyFile)
        {
            return smimeProvider.DecryptString(fileName, privateKeyFile);
        }

        /// <summary>
        /// Decrypts an S/MIME message and returns the result as string
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public static string SmimeDecryptString(string fileName, string privateKeyFile, string privateKeyPassword)
        {
            return smimeProvider.DecryptString(fileName, privateKeyFile, privateKeyPassword);
        }

        /// <summary>
        /// Verifies an S/MIME message
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool SmimeVerify(string fileName)
        {
            return smimeProvider.VerifyFile(fileName, null);
        }

        /// <summary>
        /// Verifies an S/MIME message
        /// </summary>
        /// <param name="dataStream"></param>
        /// <returns></returns>
        public static bool SmimeVerify(System.IO.Stream dataStream)
        {
            return smimeProvider.VerifyStream(dataStream);
        }

        /// <summary>
        /// Verifies an S/MIME message
        /// </summary>
        /// <param name="smimeMessage"></param>
        /// <returns></returns>
        public static bool SmimeVerifyString(string smimeMessage)
        {
            return smimeProvider.VerifyString(smimeMessage);
        }
        #endregion

        #region CMS/PKCS7 ( sign, encrypt & decrypt messages )

        /// <summary>
        /// Creates a CMS/PKCS7 signed message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificate"></param>
        /// <param name="privateKey"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        public static void CmsSign(string fileName, string outputFileName, CalvoRia.OpenSsl.X509.Certificate certificate, CalvoRia.OpenSsl.PrivateKey privateKey,
                CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.None, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            cmsProvider.SignFile(fileName, privateKey, certificate, outputFileName, (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, HashAlgorithm.Sha1, true, extraCertificates);
        }


        /// <summary>
        /// Creates a CMS/PKCS7 signed message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificateFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        public static void CmsSign(string fileName, string outputFileName, string certificateFile, string privateKeyFile,
                CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.None, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            X509.Certificate x509Cert = null;

            if (!string.IsNullOrEmpty(certificateFile))
            {
                x509Cert = X509.Certificate.Load(certificateFile);
            }

            CalvoRia.OpenSsl.PrivateKey privateKey = CalvoRia.OpenSsl.PrivateKey.Load(privateKeyFile);

            cmsProvider.SignFile(fileName, privateKey, x509Cert, outputFileName, (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, HashAlgorithm.Sha1, true, extraCertificates);
        }

        /// <summary>
        /// Creates a CMS/PKCS7 signed message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificateFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        public static void CmsSign(string fileName, string outputFileName, string certificateFile, string privateKeyFile, string privateKeyPassword,
                CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.None, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            CalvoRia.OpenSsl.X509.Certificate x509Cert;

            x509Cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            
            CalvoRia.OpenSsl.PrivateKey privateKey = CalvoRia.OpenSsl.PrivateKey.Load(privateKeyFile, privateKeyPassword);

            cmsProvider.SignFile(fileName, privateKey, x509Cert, outputFileName, (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, HashAlgorithm.Sha1, true, extraCertificates);
        }

        /// <summary>
        /// Creates a CMS/PKCS7 signed message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="certificate"></param>
        /// <param name="privateKey"></param>
        /// <param name="options"></param>
        /// <param name="extraCertificates"></param>
        /// <returns></returns>
        public static string CmsSignString(string message, CalvoRia.OpenSsl.X509.Certificate certificate, CalvoRia.OpenSsl.PrivateKey privateKey, 
            CalvoRia.OpenSsl.Cms.Pkcs7Options options = CalvoRia.OpenSsl.Cms.Pkcs7Options.None, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            return cmsProvider.SignString(message, privateKey, certificate, (options & CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached) == CalvoRia.OpenSsl.Cms.Pkcs7Options.Detached, HashAlgorithm.Sha1, extraCertificates);
        }


        /// <summary>
        /// Encrypts a message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificate"></param>
        /// <param name="headers"></param>
        /// <param name="cipherAlgorithm"></param>
        public static void CmsEncrypt(string fileName, string outputFileName, CalvoRia.OpenSsl.X509.Certificate certificate, string[] headers = null, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3)
        {
            cmsProvider.EncryptFile(fileName, certificate, outputFileName, cipherAlgorithm, true);
        }

        /// <summary>
        /// Encrypts a message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificateFile"></param>
        /// <param name="cipherAlgorithm"></param>
        public static void CmsEncrypt(string fileName, string outputFileName, string certificateFile, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            cmsProvider.EncryptFile(fileName, signCert, outputFileName, cipherAlgorithm, true);
        }

        /// <summary>
        /// Encrypts a message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificates"></param>
        /// <param name="cipherAlgorithm"></param>
        public static void CmsEncrypt(string fileName, string outputFileName, CalvoRia.OpenSsl.X509.Certificate[] certificates, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3)
        {
            cmsProvider.EncryptFile(fileName, certificates, outputFileName, cipherAlgorithm, true);
        }

        /// <summary>
        /// Encrypts a message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificate"></param>
        /// <param name="headers"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <returns></returns>
        public static string CmsEncryptString(string message, string outputFileName, CalvoRia.OpenSsl.X509.Certificate certificate, string[] headers = null, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3)
        {
            return cmsProvider.EncryptString(message, certificate, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts a message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificateFile"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <returns></returns>
        public static string CmsEncryptString(string message, string outputFileName, string certificateFile, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            return cmsProvider.EncryptString(message, signCert, cipherAlgorithm);
        }

        /// <summary>
        /// Encrypts a message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="outputFileName"></param>
        /// <param name="certificates"></param>
        /// <param name="cipherAlgorithm"></param>
        /// <returns></returns>
        public static string CmsEncryptString(string message, string outputFileName, CalvoRia.OpenSsl.X509.Certificate[] certificates, CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm cipherAlgorithm = CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm.Des3)
        {
            return cmsProvider.EncryptString(message, certificates, cipherAlgorithm);
        }

        /// <summary>
        /// Decrypts PKCS#7/CMS message and returns the resulting data as string
        /// </summary>
        /// <param name="message"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static string CmsDecryptString(string message, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
                return cmsProvider.DecryptString(message, privateKey);
        }

        /// <summary>
        /// Decrypts PKCS#7/CMS message and returns the resulting data as string
        /// </summary>
        /// <param name="message"></param>
        /// <param name="privateKeyFile"></param>
        /// <returns></returns>
        public static string CmsDecryptString(string message, string privateKeyFile)
        {
            return cmsProvider.DecryptString(message, privateKeyFile);
        }

        /// <summary>
        /// Decrypts PKCS#7/CMS message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="privateKey"></param>
        public static void CmsDecrypt(string fileName, string outputFileName, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
            cmsProvider.DecryptFile(fileName, privateKey, outputFileName);
        }

        /// <summary>
        /// Decrypts PKCS#7/CMS message
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="privateKeyFile"></param>
        public static void CmsDecrypt(string fileName, string outputFileName, string privateKeyFile)
        {
            cmsProvider.DecryptFile(fileName, privateKeyFile, outputFileName);
        }

        /// <summary>
        /// Decrypts PKCS#7/CMS message
        /// </summary>
        /// <param name="dataStream"></param>
        /// <param name="outputStream"></param>
        /// <param name="privateKey"></param>
        public static void CmsDecrypt(System.IO.Stream dataStream, System.IO.Stream outputStream, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
            cmsProvider.DecryptStream(dataStream, privateKey, outputStream);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="signature"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool CmsVerify(byte[] signature, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyBytes(signature, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool CmsVerifyDetached(byte[] data, byte[] signature, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyBytes(data, signature, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="signatureStream"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool CmsVerify(System.IO.Stream signatureStream, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyStream(signatureStream, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="dataStream"></param>
        /// <param name="signatureStream"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool CmsVerifyDetached(System.IO.Stream dataStream, System.IO.Stream signatureStream, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyStream(dataStream, signatureStream, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool CmsVerify(string fileName, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyFile(fileName, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="signatureFileName"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool CmsVerifyDetached(string fileName, string signatureFileName, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyFile(fileName, signatureFileName, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="signatureFileName"></param>
        /// <param name="certificateFile"></param>
        /// <returns></returns>
        public static bool CmsVerifyDetached(string fileName, string signatureFileName, string certificateFile)
        {
            CalvoRia.OpenSsl.X509.Certificate signCert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);

            return cmsProvider.VerifyFile(fileName, signatureFileName, signCert);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="signature"></param>
        /// <param name="certificate">Signers certificate, if provided must be one of the signers, else exception is thrown. If signature has no certificate, then this parameter cannot be null.</param>
        /// <returns>Whether certificate used is able to verify the signature.</returns>
        /// <exception cref="CryptographicException">If no signers are present or certificate provided didn't sign the document</exception>
        public static bool CmsVerifyString(string signature, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyString(signature, certificate);
        }

        /// <summary>
        /// Verifies the signature
        /// </summary>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <param name="certificate"></param>
        public static bool CmsVerifyStringDetached(string data, string signature, CalvoRia.OpenSsl.X509.Certificate certificate = null)
        {
            return cmsProvider.VerifyString(data, signature, certificate);
        }
        #endregion

        #region X509 Signatures ( create,read,save,sign,revoke/crl)

        #region CSR - create, save, read, convert
        /// <summary>
        /// Sign certificate signing request
        /// </summary>
        /// <param name="csr">Certificate request</param>
        /// <param name="caCert">Certificate of Certificate authority which to sign the certificate with. Can be null, if this is a self-signed certificate.</param>
        /// <param name="caPrivateKey">Private key of the SA, if not self-signed certificate. In that case the subject's privateKey</param>
        /// <param name="days">Days the certificate to be valid</param>
        /// <param name="serialNumber">If a new or existing certificate is to be used for the new CSR</param>
        /// <param name="altNames">Suggested further properties of the certificate, if approved overwrites the CSR properties</param>
        /// <param name="keyUsages">Certificate key usages and constraints</param>
        /// <returns>Signed certificate</returns>
        /// <exception cref="CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException">If SA's private key is specified but the private key can be used to decrypt information from the csr,
        ///     or the subject private key can be used to decrypt info encrypter with caCert public RSA key.</exception>
        public static CalvoRia.OpenSsl.X509.Certificate CsrSign(CalvoRia.OpenSsl.X509.CertificateSigningRequest csr, CalvoRia.OpenSsl.X509.Certificate caCert, CalvoRia.OpenSsl.PrivateKey caPrivateKey,
            int days = 365, long serialNumber = 0, CalvoRia.OpenSsl.X509.AlternativeName[] altNames = null, CalvoRia.OpenSsl.X509.KeyUsages[] keyUsages = null)
        {
            if (keyUsages == null || keyUsages.Length == 0)
                keyUsages = defaultKeyUsages;

            if (altNames == null)
                altNames = new CalvoRia.OpenSsl.X509.AlternativeName[0];

            bool ca = false;
            if (caCert != null)
            {
                return CalvoRia.OpenSsl.X509.Certificate.CreateCertificate(
                    csr.SubjectPublicKey,
                    caCert.SubjectPublicKey,
                    caPrivateKey,
                    csr.Subject,
                    caCert.Subject,
                    altNames,
                    serialNumber.ToString(),
                    caCert.SerialNumber,
                    ca,
                    keyUsages,
                    DateTime.UtcNow,
                    DateTime.UtcNow.AddDays(days)
                    );
            }
            else
            {
                if (!X509CheckPrivateKey(csr.SubjectPublicKey, caPrivateKey))
                    throw new Exceptions.WrongPrivateKeyException(StringResolver.Resolve(-523455506));
                ca = true;
                return CalvoRia.OpenSsl.X509.Certificate.CreateCertificate(
                    csr.SubjectPublicKey,
                    csr.SubjectPublicKey,
                    caPrivateKey,
                    csr.Subject,
                    csr.Subject,
                    altNames,
                    serialNumber.ToString(),
                    serialNumber.ToString(),
                    ca,
                    keyUsages,
                    DateTime.UtcNow,
                    DateTime.UtcNow.AddDays(days)
                    );
            }
        }

        /// <summary>
        /// Generate a new certificate signing request, usually used to send request to SA for a new certificate to be issued
        /// </summary>
        /// <param name="certificateProperties"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static CalvoRia.OpenSsl.X509.CertificateSigningRequest CsrCreate(CalvoRia.OpenSsl.X509.X509Name certificateProperties, CalvoRia.OpenSsl.PrivateKey privateKey)
        {
            return new CalvoRia.OpenSsl.X509.CertificateSigningRequest(privateKey.GetPublicKey(), privateKey, certificateProperties);
        }

        /// <summary>
        /// Load a new certificate signing request
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static CalvoRia.OpenSsl.X509.CertificateSigningRequest CsrLoad(string fileName)
        {
            return CalvoRia.OpenSsl.X509.CertificateSigningRequest.Load(fileName);
        }

        /// <summary>
        /// Save a new certificate signing request  to a file
        /// </summary>
        /// <param name="csr"></param>
        /// <param name="fileName"></param>
        public static void CsrSave(CalvoRia.OpenSsl.X509.CertificateSigningRequest csr, string fileName)
        {
            csr.Save(fileName);
        }

        /// <summary>
        /// String representation of the CSR
        /// </summary>
        /// <param name="csr"></param>
        /// <returns></returns>
        public static string CsrToString(CalvoRia.OpenSsl.X509.CertificateSigningRequest csr)
        {
            return csr.ToString();
        }

        #endregion
        #endregion

        #endregion

        #endregion

        #endregion

    }
}
