using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CalvoRia.OpenSsl.Exceptions;
using CalvoRia.OpenSsl.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Eac;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using CalvoRia.Base64;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.TeleTrust;
using MimeKit.IO;

namespace CalvoRia.OpenSsl.Cms
{
    /// <summary>
    /// Provides API for encrypting/decrypting and signing/verifying of input streams, buffers, files or strings.
    /// </summary>  
    public class OpenSslSmime
    {
        static readonly Dictionary<string, string> digestOidToMicalg = new Dictionary<string, string>();
        static readonly Dictionary<string, string> signingAlgorithmOidToEncryptionMicalg = new Dictionary<string, string>();

        static OpenSslSmime()
        {
            AddMicAlgMapping(NistObjectIdentifiers.DsaWithSha224, "sha224", "dsa");
            AddMicAlgMapping(NistObjectIdentifiers.DsaWithSha256, "sha256", "dsa");
            AddMicAlgMapping(NistObjectIdentifiers.DsaWithSha384, "sha384", "dsa");
            AddMicAlgMapping(NistObjectIdentifiers.DsaWithSha512, "sha512", "dsa");

            AddMicAlgMapping(OiwObjectIdentifiers.DsaWithSha1, "sha1", "dsa");
            AddMicAlgMapping(OiwObjectIdentifiers.MD4WithRsa, "md4", "rsaEncryption");
            AddMicAlgMapping(OiwObjectIdentifiers.MD4WithRsaEncryption, "md4", "rsaEncryption");
            AddMicAlgMapping(OiwObjectIdentifiers.MD5WithRsa, "md5", "rsaEncryption");
            AddMicAlgMapping(OiwObjectIdentifiers.Sha1WithRsa, "sha1", "rsaEncryption");

            AddMicAlgMapping(PkcsObjectIdentifiers.MD2WithRsaEncryption, "md2", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.MD4WithRsaEncryption, "md4", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.MD5WithRsaEncryption, "md5", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.Sha1WithRsaEncryption, "sha1", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.Sha224WithRsaEncryption, "sha224", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.Sha256WithRsaEncryption, "sha256", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.Sha384WithRsaEncryption, "sha384", "rsaEncryption");
            AddMicAlgMapping(PkcsObjectIdentifiers.Sha512WithRsaEncryption, "sha512", "rsaEncryption");

            AddMicAlgMapping(X9ObjectIdentifiers.ECDsaWithSha1, "sha1", "ecdsa");
            AddMicAlgMapping(X9ObjectIdentifiers.ECDsaWithSha224, "sha224", "ecdsa");
            AddMicAlgMapping(X9ObjectIdentifiers.ECDsaWithSha256, "sha256", "ecdsa");
            AddMicAlgMapping(X9ObjectIdentifiers.ECDsaWithSha384, "sha384", "ecdsa");
            AddMicAlgMapping(X9ObjectIdentifiers.ECDsaWithSha512, "sha512", "ecdsa");
            AddMicAlgMapping(X9ObjectIdentifiers.IdDsaWithSha1, "sha1", "dsa");

            AddMicAlgMapping(EacObjectIdentifiers.id_TA_ECDSA_SHA_1, "sha1", "ecdsa");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_ECDSA_SHA_224, "sha224", "ecdsa");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_ECDSA_SHA_256, "sha256", "ecdsa");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_ECDSA_SHA_384, "sha384", "ecdsa");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_ECDSA_SHA_512, "sha512", "ecdsa");

            AddMicAlgMapping(EacObjectIdentifiers.id_TA_RSA_v1_5_SHA_1, "sha1", "rsaEncryption");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_RSA_v1_5_SHA_256, "sha256", "rsaEncryption");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_RSA_PSS_SHA_1, "sha1", "rsaPSS");
            AddMicAlgMapping(EacObjectIdentifiers.id_TA_RSA_PSS_SHA_256, "sha256", "rsaPSS");

            signingAlgorithmOidToEncryptionMicalg.Add(X9ObjectIdentifiers.IdDsa.Id, "dsa");
            signingAlgorithmOidToEncryptionMicalg.Add(PkcsObjectIdentifiers.RsaEncryption.Id, "rsaEncryption");
            signingAlgorithmOidToEncryptionMicalg.Add(TeleTrusTObjectIdentifiers.TeleTrusTRsaSignatureAlgorithm.Id, "rsaEncryption");
            signingAlgorithmOidToEncryptionMicalg.Add(X509ObjectIdentifiers.IdEARsa.Id, "rsaEncryption");
            signingAlgorithmOidToEncryptionMicalg.Add(CmsSignedGenerator.EncryptionRsaPss, "rsaPSS");
            signingAlgorithmOidToEncryptionMicalg.Add(CryptoProObjectIdentifiers.GostR3410x94.Id, "gostr3410-94");
            signingAlgorithmOidToEncryptionMicalg.Add(CryptoProObjectIdentifiers.GostR3410x2001.Id, "gostr3410-2001");

            signingAlgorithmOidToEncryptionMicalg.Add(Org.BouncyCastle.Asn1.Rosstandart.RosstandartObjectIdentifiers.id_tc26_signwithdigest_gost_3410_12_256.Id, "gostr3410-2001");
            signingAlgorithmOidToEncryptionMicalg.Add(Org.BouncyCastle.Asn1.Rosstandart.RosstandartObjectIdentifiers.id_tc26_signwithdigest_gost_3410_12_512.Id, "gostr3410-94");

            digestOidToMicalg.Add(PkcsObjectIdentifiers.MD2.Id, "md2");
            digestOidToMicalg.Add(PkcsObjectIdentifiers.MD4.Id, "md4");
            digestOidToMicalg.Add(PkcsObjectIdentifiers.MD5.Id, "md5");
            digestOidToMicalg.Add(OiwObjectIdentifiers.IdSha1.Id, "sha1");
            digestOidToMicalg.Add(NistObjectIdentifiers.IdSha224.Id, "sha224");
            digestOidToMicalg.Add(NistObjectIdentifiers.IdSha256.Id, "sha256");
            digestOidToMicalg.Add(NistObjectIdentifiers.IdSha384.Id, "sha384");
            digestOidToMicalg.Add(NistObjectIdentifiers.IdSha512.Id, "sha512");
            digestOidToMicalg.Add(TeleTrusTObjectIdentifiers.RipeMD128.Id, "ripemd128");
            digestOidToMicalg.Add(TeleTrusTObjectIdentifiers.RipeMD160.Id, "ripemd160");
            digestOidToMicalg.Add(TeleTrusTObjectIdentifiers.RipeMD256.Id, "ripemd256");
            digestOidToMicalg.Add(CryptoProObjectIdentifiers.GostR3411.Id, "gostr3411");
            digestOidToMicalg.Add(CryptoProObjectIdentifiers.GostR3411x94WithGostR3410x2001.Id, "gostr3411");
        }
        OpenSslCms cms = new OpenSslCms();

        #region From MIME file

        /// <summary>
        /// Extracts the signed content from a signed MIME message.
        /// </summary>
        /// <param name="mimeFile">Path to input file.</param>
        /// <param name="outputFile">Path to output file.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        public void ExtractSignedContent(string mimeFile, string outputFile)
        {
            using (Stream inputStream = File.OpenRead(mimeFile))
            using (Stream outputStream = File.Create(outputFile))
            {
                ExtractSignedContent(inputStream, outputStream);
            }
        }

        /// <summary>
        /// Extracts the signed content from a signed MIME message.
        /// </summary>
        /// <param name="mimeMessage">Signed MIME message.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        public byte[] ExtractSignedContent(byte[] mimeMessage)
        {
            MemoryStream outputStream = new MemoryStream();

            // stream-to-stream streaming
            using (Stream inputStream = new MemoryStream(mimeMessage))
            using (outputStream)
                ExtractSignedContent(inputStream, outputStream);

            return outputStream.ToArray();
        }

        /// <summary>
        /// Extracts the signed content from a signed MIME message.
        /// </summary>
        /// <param name="mimeFile">Path to input file.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        public string ExtractSignedContentFromFile(string mimeFile)
        {
            using (Stream inputStream = File.OpenRead(mimeFile))
            using (MemoryStream outputStream = new MemoryStream())
            {
                ExtractSignedContent(inputStream, outputStream);

                return Encoding.UTF8.GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Extracts the signed content from a signed MIME message.
        /// </summary>
        /// <param name="mimeMessage">Signed MIME message.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        public string ExtractSignedContent(string mimeMessage)
        {
            MemoryStream outputStream = new MemoryStream();

            // stream-to-stream streaming
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(mimeMessage)))
            using (outputStream)
                ExtractSignedContent(inputStream, outputStream);

            return Encoding.UTF8.GetString(outputStream.ToArray());
        }

        /// <summary>
        /// Extracts the signed content from a signed MIME message.
        /// </summary>
        /// <param name="mimeDataStream">Input stream with signed MIME message.</param>
        /// <param name="contentOutputStream">Output stream for the extracted data.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        public void ExtractSignedContent(Stream mimeDataStream, Stream contentOutputStream)
        {
            MimeMessage message = ParseMimeMessage(mimeDataStream);

            if (message.Body is MultipartSigned)
            {
                MultipartSigned multipartSigned = (MultipartSigned)message.Body;

                if (multipartSigned[0] is Multipart)
                {
                    Multipart multipart1 = (Multipart)multipartSigned[0];

                    ((MimePart)multipart1[0]).Content.DecodeTo(contentOutputStream);
                }
                else
                {
                    multipartSigned[0].WriteTo(contentOutputStream);
                }
            }
            else if (message.Body is ApplicationPkcs7Mime)
            {
                ApplicationPkcs7Mime secure = (ApplicationPkcs7Mime)message.Body;

                if (secure.SecureMimeType == SecureMimeType.SignedData)
                {
                    secure.WriteTo(contentOutputStream, true);
                }
                else
                {
                    throw new CmsFormatException("Unsupported Secure Mime Type: " + secure.SecureMimeType);
                }
            }
            else
            {
                throw new CmsFormatException("Unsupported S/MIME Body Type: " + message.Body);
            }
        }

        internal MimeMessage ParseMimeMessage(Stream mimeDataStream)
        {
            OpenSslUtil.RewindStream(mimeDataStream);
            try
            {
                MimeMessage message = MimeMessage.Load(mimeDataStream);
                return message;
            }
            catch (FormatException e)
            {
                throw new CmsFormatException(e.Message, e);
            }
        }
        #endregion


        #region SignFile

        /// <summary>
        /// Signs a file with certificate and key from PFX store.
        /// </summary>
        /// <param name="fileName">The path to the file that needs to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <param name="keyAlias">The alias of the certificate to be used.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public void SignFile(string fileName, PfxStore pfxStore, string keyAlias, string outputFileName, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey pk = pfxStore.GetPrivateKey(keyAlias);
            Certificate cert = pfxStore.GetCertificate(keyAlias);
            if (pk == null)
            {
                throw new WrongPrivateKeyException(string.Format("The alias {0} does not contain a private key.", keyAlias));
            }

            SignFile(fileName, pk, cert, outputFileName, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a file with key and certificate from PFX store.
        /// </summary>
        /// <param name="fileName">The path to the file that needs to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public void SignFile(string fileName, PfxStore pfxStore, string outputFileName, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey pk = null;
            Certificate cert = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(alias))
                {
                    pk = pfxStore.GetPrivateKey(alias);
                    cert = pfxStore.GetCertificate(alias);
                    break;
                }
            }

            if (pk == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }

            SignFile(fileName, pk, cert, outputFileName, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a file with certificate and key from X509Certificate2.
        /// </summary>
        /// <param name="fileName">The path to the file that needs to be signed.</param>
        /// <param name="key">The X509Certificate2 containing the certificate and key.</param>
        /// <param name="include">Determines what other in-path certificates to include in the build chain for path validation.</param>
        /// <param name="outputFileName">Name of the output file.</param> 
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignFile(string fileName, X509Certificate2 key, X509IncludeOption include, string outputFileName, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            byte[] output = new byte[0];

            using (System.IO.Stream input = System.IO.File.OpenRead(fileName))
            {
                output = Sign(input, key, include, headers, detached, hashAlgorithm);
            }

            using (FileStream input = File.OpenRead(fileName))
            using (Stream outputStream = File.Create(outputFileName))
            {
                outputStream.Write(output, 0, output.Length);
            }
        }

        /// <summary>
        /// Signs a file with the specified certificate and private key.
        /// </summary>
        /// <param name="fileName">The path to the file that needs to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignFile(string fileName, byte[] privateKeyData, byte[] certificateData, string outputFileName, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            Certificate certificate = Certificate.Load(certificateData);

            SignFile(fileName, privateKey, certificate, outputFileName, headers, detached, hashAlgorithm);
        }


        /// <summary>
        /// Signs a file with the specified certificate and private key.
        /// </summary>
        /// <param name="fileName">The path to the file that needs to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The password of the private key.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param> 
        public void SignFile(string fileName, string privateKeyFile, string privateKeyPassword, string certificateFile, string outputFileName, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateFile);

            SignFile(fileName, privateKey, certificate, outputFileName, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a file with the specified certificate and private key.
        /// </summary>
        /// <param name="fileName">The path to the file that needs to be signed.</param>
        /// <param name="privateKey">The private key to use for the signing. It should correspond to the certificate public key.</param>
        /// <param name="certificate">The X509 certificate to use for the signing.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignFile(string fileName, PrivateKey privateKey, Certificate certificate, string outputFileName, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None, Certificate[] extraCertificates = null)
        {
            byte[] output = new byte[0];
            using (FileStream input = File.OpenRead(fileName))
            {
                if (detached)
                {
                    output = Sign(input, certificate, privateKey, headers, hashAlgorithm, extraCertificates);
                }
                else
                {
                    output = SignOpaque(input, certificate, privateKey, headers, hashAlgorithm, extraCertificates);
                }
            }

            using (Stream outputStream = File.Create(outputFileName))
            {
                outputStream.Write(output, 0, output.Length);
            }
        }

        #endregion

        #region Stream Methods

        /// <summary>
        /// Signs an input stream with the specified certificate and private key.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignStream(System.IO.Stream dataStream, string privateKeyFile, string certificateFile, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            SignStream(dataStream, privateKeyFile, string.Empty, certificateFile, outputStream, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs an input stream with certificate and key from X509Certificate2.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="key">The X509Certificate2 containing the certificate and key.</param>
        /// <param name="include">Determines what other in-path certificates to include in the build chain for path validation.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignStream(System.IO.Stream dataStream, X509Certificate2 key, X509IncludeOption include, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            byte[] output = Sign(dataStream, key, include, headers, detached, hashAlgorithm);

            outputStream.Write(output, 0, output.Length);
            outputStream.Flush();
            if (outputStream is MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Signs an input stream with the specified certificate and private key.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignStream(System.IO.Stream dataStream, byte[] privateKeyData, string privateKeyPassword, byte[] certificateData, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateData);

            SignStream(dataStream, privateKey, certificate, outputStream, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs an input stream with the specified certificate and private key.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignStream(System.IO.Stream dataStream, byte[] privateKeyData, byte[] certificateData, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            Certificate certificate = Certificate.Load(certificateData);

            SignStream(dataStream, privateKey, certificate, outputStream, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs an input stream with the specified certificate and private key.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignStream(System.IO.Stream dataStream, string privateKeyFile, string privateKeyPassword, string certificateFile, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateFile);

            SignStream(dataStream, privateKey, certificate, outputStream, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs an input stream with the specified certificate and private key.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="privateKey">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificate">The X509 certificate to use for signing.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public void SignStream(System.IO.Stream dataStream, PrivateKey privateKey, Certificate certificate, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None, Certificate[] extraCertificates = null)
        {
            byte[] output = new byte[0];

            if (detached)
            {
                output = Sign(dataStream, certificate, privateKey, headers, hashAlgorithm, extraCertificates);
            }
            else
            {
                output = SignOpaque(dataStream, certificate, privateKey, headers, hashAlgorithm, extraCertificates);
            }

            outputStream.Write(output, 0, output.Length);
            outputStream.Flush();

            if (outputStream is MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Signs an input stream with certificate and key from PFX store.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <param name="keyAlias">The alias of the certificate to be used.</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public void SignStream(System.IO.Stream dataStream, PfxStore pfxStore, string keyAlias, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey pk = pfxStore.GetPrivateKey(keyAlias);
            Certificate cert = pfxStore.GetCertificate(keyAlias);
            if (pk == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }

            SignStream(dataStream, pk, cert, outputStream, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs an input stream with key and certificate from PFX store.
        /// </summary>
        /// <param name="dataStream">The stream to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12)</param>
        /// <param name="outputStream">The stream where to write the signature and data.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public void SignStream(System.IO.Stream dataStream, PfxStore pfxStore, System.IO.Stream outputStream, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey pk = null;
            Certificate cert = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(alias))
                {
                    pk = pfxStore.GetPrivateKey(alias);
                    cert = pfxStore.GetCertificate(alias);
                    break;
                }
            }

            if (pk == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }

            SignStream(dataStream, pk, cert, outputStream, headers, detached, hashAlgorithm);
        }

        #endregion

        #region SignBytes

        /// <summary>
        /// Signs a buffer with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public byte[] SignBytes(byte[] data, string privateKeyFile, string certificateFile, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            return SignBytes(data, privateKeyFile, string.Empty, certificateFile, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a buffer with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="certificate">The X509Certificate2 containing the certificate and key.</param>
        /// <param name="include">Determines what other in-path certificates to include in the build chain for path validation.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public byte[] SignBytes(byte[] data, X509Certificate2 certificate, X509IncludeOption include, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            using (MemoryStream inputStream = new MemoryStream(data))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignStream(inputStream, certificate, include, outputStream, headers, detached, hashAlgorithm);

                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Signs a buffer with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public byte[] SignBytes(byte[] data, byte[] privateKeyData, string privateKeyPassword, byte[] certificateData, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateData);

            return SignBytes(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a buffer with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public byte[] SignBytes(byte[] data, byte[] privateKeyData, byte[] certificateData, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            Certificate certificate = Certificate.Load(certificateData);

            return SignBytes(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a buffer with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public byte[] SignBytes(byte[] data, string privateKeyFile, string privateKeyPassword, string certificateFile, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateFile);

            return SignBytes(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a buffer with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="privateKey">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificate">The X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public byte[] SignBytes(byte[] data, PrivateKey privateKey, Certificate certificate, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            byte[] output = new byte[0];

            using (Stream input = new MemoryStream(data))
            {
                if (detached)
                {
                    output = Sign(input, certificate, privateKey, headers, hashAlgorithm);
                }
                else
                {
                    output = SignOpaque(input, certificate, privateKey, headers, hashAlgorithm);
                }
            }

            using (MemoryStream outputStream = new MemoryStream())
            {
                outputStream.Write(output, 0, output.Length);
                outputStream.Flush();

                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Signs a buffer with certificate and key from PFX store.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <param name="keyAlias">The alias of the certificate to be used.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public byte[] SignBytes(byte[] data, PfxStore pfxStore, string keyAlias, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = pfxStore.GetPrivateKey(keyAlias);
            Certificate certificate = pfxStore.GetCertificate(keyAlias);

            if (privateKey == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }
            return SignBytes(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a buffer with key and certificate from PFX store.
        /// </summary>
        /// <param name="data">The buffer to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12)</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public byte[] SignBytes(byte[] data, PfxStore pfxStore, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = null;
            Certificate certificate = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(alias))
                {
                    privateKey = pfxStore.GetPrivateKey(alias);
                    certificate = pfxStore.GetCertificate(alias);
                    break;
                }
            }

            if (privateKey == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }

            return SignBytes(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        #endregion

        #region SignString

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public string SignString(string data, string privateKeyFile, string certificateFile, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            return SignString(data, privateKeyFile, string.Empty, certificateFile, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="certificate">The X509Certificate2 containing the certificate and key.</param>
        /// <param name="include">Determines what other in-path certificates to include in the build chain for path validation.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public string SignString(string data, X509Certificate2 certificate, X509IncludeOption include, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignStream(inputStream, certificate, include, outputStream, headers, detached, hashAlgorithm);

                return Encoding.UTF8.GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public string SignString(string data, byte[] privateKeyData, string privateKeyPassword, byte[] certificateData, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateData);

            return SignString(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="privateKeyData">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificateData">The X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public string SignString(string data, byte[] privateKeyData, byte[] certificateData, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            Certificate certificate = Certificate.Load(certificateData);

            return SignString(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="privateKeyFile">The path to the private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="certificateFile">The path to the X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        public string SignString(string data, string privateKeyFile, string privateKeyPassword, string certificateFile, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            Certificate certificate = Certificate.Load(certificateFile);
            return SignString(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="privateKey">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificate">The X509 certificate to use for signing.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param> 
        public string SignString(string data, PrivateKey privateKey, Certificate certificate, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None, Certificate[] extraCertificates = null)
        {
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignStream(inputStream, privateKey, certificate, outputStream, headers, detached, hashAlgorithm, extraCertificates);

                return Encoding.UTF8.GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Signs a string with the specified certificate and private key.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="privateKey">The private key to use for signing. It should correspond to the certificate public key.</param>
        /// <param name="certificate">The X509 certificate to use for signing.</param>
        /// <param name="headers">This parameter is obsolete and is provided for backward compatibility only.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        public string SignString(string data, PrivateKey privateKey, Certificate certificate, string[] headers, bool detached = false)
        {
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                SignStream(inputStream, privateKey, certificate, outputStream, headers, detached, HashAlgorithm.None);

                return Encoding.UTF8.GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Signs a string with certificate and key from PFX store.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <param name="keyAlias">The alias of the certificate to be used.</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public string SignString(string data, PfxStore pfxStore, string keyAlias, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = pfxStore.GetPrivateKey(keyAlias);
            Certificate certificate = pfxStore.GetCertificate(keyAlias);

            if (privateKey == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }
            return SignString(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs a string with key and certificate from PFX store.
        /// </summary>
        /// <param name="data">The string to be signed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12)</param>
        /// <param name="headers">The headers to include in the output file e.g. Subject, From, To etc. When using Subject, From or To OpenSSL does not check whether these are the same as in the certificate.</param>
        /// <param name="detached">Creates a detached S/MIME signature.</param>
        /// <param name="hashAlgorithm">The hash/digest algorithm to use.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is absent or when it is a decryption key.</exception>
        public string SignString(string data, PfxStore pfxStore, string[] headers = null, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.None)
        {
            PrivateKey privateKey = null;
            Certificate certificate = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(alias))
                {
                    privateKey = pfxStore.GetPrivateKey(alias);
                    certificate = pfxStore.GetCertificate(alias);
                    break;
                }
            }

            if (privateKey == null)
            {
                throw new WrongPrivateKeyException("There are no key pairs in the specified PfxStore.");
            }

            return SignString(data, privateKey, certificate, headers, detached, hashAlgorithm);
        }

        #endregion

        #region VerifyFile

        /// <summary>
        /// Checks whether a file is correctly signed and the chain certificates (if any) - sign the file end-certificate.
        /// </summary>
        /// <param name="fileName">The path to the file the signature is verified from.</param>
        /// <param name="chain"></param>
        /// <returns></returns>
        public bool VerifyFile(string fileName, Certificate[] chain = null)
        {
            using (System.IO.Stream input = System.IO.File.OpenRead(fileName))
            {
                return VerifyFile(input, chain, chain == null);
            }
        }

        private bool VerifyFile(Stream inputStream, Certificate[] certificates, bool ignoreCertificateErrors)
        {
            MimeMessage message = MimeMessage.Load(inputStream);

            TemporarySecureMimeContext tmpContext = new TemporarySecureMimeContext();

            if (certificates != null)
            {
                foreach (Certificate certificate in certificates)
                {
                    tmpContext.Import(certificate.GetInnerCertificate());
                }
            }

            if (message.Body is MultipartSigned)
            {
                DigitalSignatureCollection signatures = ((MultipartSigned)message.Body).Verify(tmpContext);

                foreach (IDigitalSignature signature in signatures)
                {
                    try
                    {
                        if (signature is SecureMimeDigitalSignature && ignoreCertificateErrors)
                        {
                            return signature.Verify(true);
                        }

                        return signature.Verify();
                    }
                    catch (DigitalSignatureVerifyException e)
                    {
                        throw new CertificateVerificationException(e.Message, e);
                    }
                }
            }
            else if (message.Body is ApplicationPkcs7Mime)
            {
                ApplicationPkcs7Mime secure = message.Body as ApplicationPkcs7Mime;
                if(secure != null)
                { 
                    if (secure.SecureMimeType == SecureMimeType.SignedData)
                    {
                        MimeEntity dummy;
                        foreach (IDigitalSignature signature in secure.Verify(tmpContext, out dummy))
                        {
                            try
                            {
                                return signature.Verify();
                            }
                            catch (DigitalSignatureVerifyException e)
                            {
                                throw new CertificateVerificationException(e.Message, e);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new CmsFormatException("Unsupported Secure Mime Type: " + message.Body.ContentType.MimeType);
            }

            return false;

        }

        #endregion

        #region VerifyStream

        /// <summary>
        /// Checks whether an input stream is correctly signed.
        /// </summary>
        /// <param name="dataStream">The stream the signature is verified from.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        /// <returns></returns>
        public bool VerifyStream(Stream dataStream)
        {
            return VerifyFile(dataStream, null, true);
        }

        /// <summary>
        /// Checks whether an input string is correctly signed.
        /// </summary>
        /// <param name="smimeMessage">The S/MIME message that will be verified.</param>
        /// <exception cref="CmsFormatException">If input stream is not in SignedData format.</exception>
        /// <returns></returns>
        public bool VerifyString(string smimeMessage)
        {
            using (Stream mimeData = new MemoryStream(Encoding.UTF8.GetBytes(smimeMessage)))
            {
                return VerifyFile(mimeData, null, true);
            }
        }

        #endregion

        #region DecryptFile

        /// <summary>
        /// Decrypts file using the private key found in PFX store.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12) containing the private key to be used for decryption.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key of missing from the PFX storte.</exception>
        public void DecryptFile(string fileName, PfxStore pfxStore, string outputFileName)
        {
            PrivateKey pk = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(alias))
                {
                    pk = pfxStore.GetPrivateKey(alias);
                    break;
                }
            }

            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            DecryptFile(fileName, pk, outputFileName);
        }

        /// <summary>
        /// Decrypts file using the private key with specified alias from PFX store.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12) containing the private key to be used for decryption.</param>
        /// <param name="keyAlias">Alias of the private key in the PFX store. Specifies the key to be used for decompression.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key of missing from the PFX storte.</exception>
        public void DecryptFile(string fileName, PfxStore pfxStore, string keyAlias, string outputFileName)
        {
            PrivateKey pk = pfxStore.GetPrivateKey(keyAlias);
            DecryptFile(fileName, pk, outputFileName);
        }

        /// <summary>
        /// Decrypts file using a PEM private key file (PKCS#8 encoded RSA private key).
        /// </summary>
        /// <param name="fileName">The path to the input file.</param> 
        /// <param name="privateKeyFile">A path to a file containing PEM certificate (PKCS#8 encoded RSA private key).</param>
        /// <param name="outputFileName">Name of the output file.</param>
        public void DecryptFile(string fileName, string privateKeyFile, string outputFileName)
        {
            DecryptFile(fileName, privateKeyFile, string.Empty, outputFileName);
        }

        /// <summary>
        /// Decrypts file using X509Certificate2 containing the certificate and the private key.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param> 
        /// <param name="decryptionKey"></param>
        /// <param name="outputFileName">Name of the output file.</param>
        public void DecryptFile(string fileName, X509Certificate2 decryptionKey, string outputFileName)
        {
            PrivateKey pk = CryptoHelpers.ToPrivateKey(decryptionKey);
            DecryptFile(fileName, pk, outputFileName);
        }

        /// <summary>
        /// Decrypts file using a PEM decryption key (PKCS#8 certificate, encoded RSA private key).
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>  
        /// <param name="privateKeyData">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key. (not the PFX password)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        public void DecryptFile(string fileName, byte[] privateKeyData, string privateKeyPassword, string outputFileName)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            DecryptFile(fileName, privateKey, outputFileName);
        }

        /// <summary>
        /// Decrypts a buffer with the specified unencrypted PKCS#1 certificate.
        /// </summary>
        /// <param name="fileName">The file to be decrypted.</param>
        /// <param name="privateKeyData">The private key to use for decryption. It should correspond to the certificate public key that was used for encryption.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        public void DecryptFile(string fileName, byte[] privateKeyData, string outputFileName)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            DecryptFile(fileName, privateKey, outputFileName);
        }

        /// <summary>
        /// Decrypts file using a PEM certificate with RSA private key to be used fro decryption.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key.(not the password of the certificate)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        public void DecryptFile(string fileName, string privateKeyFile, string privateKeyPassword, string outputFileName)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            DecryptFile(fileName, privateKey, outputFileName);
        }

        /// <summary>
        /// Decrypts file using an RSA private key to be used fro decryption.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="privateKey">PEM encoded PKCS#8 private key</param>
        /// <param name="outputFileName">Name of the output file.</param> 
        public void DecryptFile(string fileName, PrivateKey privateKey, string outputFileName)
        {
            using (Stream input = File.OpenRead(fileName))
            {
                byte[] dec = Decrypt(input, privateKey);
                File.WriteAllBytes(outputFileName, dec);
            }
        }

        #endregion

        #region DecryptStream
        /// <summary>
        /// Decrypts an input stream using the private key found in PFX store (e.g. .pfx or .p12)
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="pfxStore">PFX store containing the decryption key.</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is missing from the PFX store.</exception>
        public void DecryptStream(Stream encryptedStream, PfxStore pfxStore, Stream outputStream)
        {
            PrivateKey pk = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(alias))
                {
                    pk = pfxStore.GetPrivateKey(alias);
                    break;
                }
            }

            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            DecryptStream(encryptedStream, pk, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using the private key with specified alias found in the PFX store (e.g. .pfx or .p12)
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="pfxStore">PFX store containing the decryption key.</param>
        /// <param name="keyAlias">Alias of the private key found in pfxStore to be used for decryption.</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is missing from the PFX store.</exception>
        public void DecryptStream(Stream encryptedStream, PfxStore pfxStore, string keyAlias, Stream outputStream)
        {
            PrivateKey pk = pfxStore.GetPrivateKey(keyAlias);
            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            DecryptStream(encryptedStream, pk, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using a PEM decryption key (PKCS#8 certificate, encoded RSA private key)
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>
        public void DecryptStream(Stream encryptedStream, string privateKeyFile, Stream outputStream)
        {
            DecryptStream(encryptedStream, privateKeyFile, string.Empty, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using a certificate and a private key contained in X509Certificate2
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="decryptionKey">Certificate and private key for the decryption.</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>
        public void DecryptStream(Stream encryptedStream, X509Certificate2 decryptionKey, Stream outputStream)
        {
            PrivateKey pk = CryptoHelpers.ToPrivateKey(decryptionKey);
            DecryptStream(encryptedStream, pk, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using a PEM decryption key (PKCS#8 certificate, encoded RSA private key).
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="privateKeyData">File containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key. (not the PFX password)</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>  
        public void DecryptStream(Stream encryptedStream, byte[] privateKeyData, string privateKeyPassword, Stream outputStream)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            DecryptStream(encryptedStream, privateKey, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using a PEM decryption key (PKCS#8 certificate, encoded RSA private key).
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="privateKeyData">An unencrypted PEM certificate, encoded RSA private key.</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>
        public void DecryptStream(Stream encryptedStream, byte[] privateKeyData, Stream outputStream)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            DecryptStream(encryptedStream, privateKey, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using a PEM certificate file with a private key for decryption.
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key. (not the PFX password)</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>  
        public void DecryptStream(Stream encryptedStream, string privateKeyFile, string privateKeyPassword, Stream outputStream)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            DecryptStream(encryptedStream, privateKey, outputStream);
        }

        /// <summary>
        /// Decrypts an input stream using an RSA private key for decryption.
        /// </summary>
        /// <param name="encryptedStream">The stream to be decrypted.</param> 
        /// <param name="privateKey">An RSA private key.</param>
        /// <param name="outputStream">The stream where to write the output of the decryption</param>
        public void DecryptStream(Stream encryptedStream, PrivateKey privateKey, Stream outputStream)
        {
            byte[] dec = Decrypt(encryptedStream, privateKey);
            outputStream.Write(dec, 0, dec.Length);
            outputStream.Flush();
            if (outputStream is MemoryStream)
            {
                outputStream.Position = 0;
            }
        }
        #endregion

        #region DecryptBytes
        /// <summary>
        /// Decrypts a buffer using the private key found in PFX store (e.g. .pfx or .p12).
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is missing from the PFX store.</exception>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, PfxStore pfxStore)
        {
            PrivateKey pk = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(alias))
                {
                    pk = pfxStore.GetPrivateKey(alias);
                    break;
                }
            }

            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            return DecryptBytes(encryptedData, pk);
        }

        /// <summary>
        /// Decrypts a buffer using the private key with specified alias from the PFX store (e.g. .pfx or .p12).
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <param name="keyAlias">Alias of the private key in the PFX store. Specifies the key to be used for decompression.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is missing from the PFX store.</exception>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, PfxStore pfxStore, string keyAlias)
        {
            PrivateKey pk = pfxStore.GetPrivateKey(keyAlias);
            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            return DecryptBytes(encryptedData, pk);
        }

        /// <summary>
        /// Decrypts a buffer using a PEM decryption key (PKCS#8 certificate, encoded RSA private key).
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        public byte[] DecryptBytes(byte[] encryptedData, string privateKeyFile)
        {
            return DecryptBytes(encryptedData, privateKeyFile, string.Empty);
        }

        /// <summary>
        /// Decrypts a buffer using a certificate and a private key contained in X509Certificate2.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="decryptionKey">Certificate and private key for the decryption.</param>
        public byte[] DecryptBytes(byte[] encryptedData, X509Certificate2 decryptionKey)
        {
            PrivateKey pk = CryptoHelpers.ToPrivateKey(decryptionKey);
            return DecryptBytes(encryptedData, pk);
        }

        /// <summary>
        /// Decrypts a buffer using a certificate and its private key.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyData">The key to use for decryption. It should correspond to the certificate public key used for the encryption.</param>
        /// <param name="privateKeyPassword">The private key password.</param> 
        public byte[] DecryptBytes(byte[] encryptedData, byte[] privateKeyData, string privateKeyPassword)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            return DecryptBytes(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts a buffer with the specified unencrypted PKCS#8 certificate.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyData">PEM certificate, encoded RSA private key.</param>
        public byte[] DecryptBytes(byte[] encryptedData, byte[] privateKeyData)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            return DecryptBytes(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts a buffer using a certificate and its private key.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key. (not the PFX password)</param> 
        public byte[] DecryptBytes(byte[] encryptedData, string privateKeyFile, string privateKeyPassword)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            return DecryptBytes(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts a buffer using a private key.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKey">An RSA private key.</param>
        public byte[] DecryptBytes(byte[] encryptedData, PrivateKey privateKey)
        {
            using (Stream inputStream = new MemoryStream(encryptedData))
            {
                return Decrypt(inputStream, privateKey);
            }
        }
        #endregion

        #region DecryptString
        /// <summary>
        /// Decrypts a string using a PEM decryption key  (PKCS#8 certificate, encoded RSA private key).
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        public string DecryptString(string encryptedData, string privateKeyFile)
        {
            return DecryptString(encryptedData, privateKeyFile, string.Empty);
        }

        /// <summary>
        /// Decrypts a string using a certificate and a private key contained in X509Certificate2.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="decryptionKey">Certificate and private key for the decryption.</param>
        public string DecryptString(string encryptedData, X509Certificate2 decryptionKey)
        {
            PrivateKey pk = CryptoHelpers.ToPrivateKey(decryptionKey);
            return DecryptString(encryptedData, pk);
        }

        /// <summary>
        /// Decrypts a buffer with the specified certificate and its private key.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyData">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key.</param> 
        public string DecryptString(string encryptedData, byte[] privateKeyData, string privateKeyPassword)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData, privateKeyPassword);
            return DecryptString(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts a buffer with the specified unencrypted PKCS#8 certificate.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyData">PEM certificate, encoded RSA private key</param>
        public string DecryptString(string encryptedData, byte[] privateKeyData)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyData);
            return DecryptString(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts a string using the private key found in PFX store (e.g. .pfx or .p12).
        /// </summary>
        /// <param name="encryptedData">The buffer to be decompressed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12).</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is missing from the PFX store.</exception>
        /// <returns></returns>
        public string DecryptString(string encryptedData, PfxStore pfxStore)
        {
            PrivateKey pk = null;
            foreach (string alias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(alias))
                {
                    pk = pfxStore.GetPrivateKey(alias);
                    break;
                }
            }

            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            return DecryptString(encryptedData, pk);
        }

        /// <summary>
        /// Decrypts a string using the private key with specified alias from PFX store.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decompressed.</param>
        /// <param name="pfxStore">PKCS#12 store (something like .pfx or .p12) containing the private key to be used for decryption.</param>
        /// <param name="keyAlias">Alias of the private key in the PFX store. Specifies the key to be used for decompression.</param>
        /// <exception cref="WrongPrivateKeyException">Thrown when the private key is missing from the PFX store.</exception>
        /// <returns></returns>
        public string DecryptString(string encryptedData, PfxStore pfxStore, string keyAlias)
        {
            PrivateKey pk = pfxStore.GetPrivateKey(keyAlias);
            if (pk == null)
            {
                throw new WrongPrivateKeyException("There is no private key in the specified PFX store.");
            }

            return DecryptString(encryptedData, pk);
        }

        /// <summary>
        /// Decrypts a string using a certificate and its private key.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKeyFile">A file containing PEM certificate, encoded RSA private key.</param>
        /// <param name="privateKeyPassword">The password of the private key. (not the PFX password)</param> 
        public string DecryptString(string encryptedData, string privateKeyFile, string privateKeyPassword)
        {
            PrivateKey privateKey = PrivateKey.Load(privateKeyFile, privateKeyPassword);
            return DecryptString(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts a string using an RSA private key.
        /// </summary>
        /// <param name="encryptedData">The buffer to be decrypted.</param>
        /// <param name="privateKey">An RSA private key.</param>
        public string DecryptString(string encryptedData, PrivateKey privateKey)
        {
            using (Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(encryptedData)))
            {
                byte[] decryptedData = Decrypt(inputStream, privateKey);
                return Encoding.UTF8.GetString(decryptedData);
            }
        }
        #endregion

        #region EncryptFile

        /// <summary>
        /// Encrypts a file with a PEM certificate.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificateFileName">The path to the certificate with which to encore the file. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFile(string fileName, string certificateFileName, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certificate = Certificate.Load(certificateFileName);
            EncryptFile(fileName, certificate, outputFileName, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a file with a certificate.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificate">The X509Certificate2 in .NET containing the certificate used in encryption.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFile(string fileName, X509Certificate2 certificate, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = new Certificate(DotNetUtilities.FromX509Certificate(certificate));
            EncryptFile(fileName, cert, outputFileName, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a file with a certificate.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificates">An x509 certificate collection in .NET containing the certificates in which to encrypt the file.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFile(string fileName, X509Certificate2[] certificates, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            foreach (X509Certificate2 certificate in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(certificate);
                certs.Add(new Certificate(cert));
            }
            EncryptFile(fileName, certs.ToArray(), outputFileName, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a file with a certificate.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificate">The X509 PEM certificate in bytes with which to encore the file. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFile(string fileName, byte[] certificate, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = Certificate.Load(certificate);
            EncryptFile(fileName, cert, outputFileName, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a file with a certificate in DER binary format (i.e. without -----BEGIN certificate ---- and -----END certificate ---- delimeters)
        /// Use only for DER binary encoded certificates. 
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificate">The X509 PEM certificate in bytes with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFileBinary(string fileName, byte[] certificate, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = Certificate.Load(certificate);
            EncryptFileBinary(fileName, cert, outputFileName, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a file with a certificate.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificate">The X509 PEM certificate in bytes with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFile(string fileName, Certificate certificate, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            certs.Add(certificate);
            EncryptFile(fileName, certs.ToArray(), outputFileName, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a file with a certificate in DER binary format
        /// (i.e. without -----BEGIN certificate ---- and -----END certificate ---- delimeters).
        /// Use only for DER binary encoded certificates. 
        /// </summary>
        ///<param name="fileName">The path to the input file.</param>
        ///<param name="certificate">The X509 PEM certificate in bytes with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        ///<param name="outputFileName">Name of the output file.</param>
        ///<param name="headers">Unused. Left for compatibility with previous versions.</param>
        ///<param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFileBinary(string fileName, Certificate certificate, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            certs.Add(certificate);
            EncryptFileBinary(fileName, certs.ToArray(), outputFileName, headers, keyAlgorithm);

        }

        /// <summary>
        /// Encrypts a file with multiple certificates.
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificates">A collection of the PEM certificates with which to encore the file. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputFileName">Name of the output file.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptFile(string fileName, Certificate[] certificates, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            new CmsProcessableFile(new FileInfo(fileName));
            byte[] encrypted = new byte[0];

            using (Stream input = System.IO.File.OpenRead(fileName))
            {
                encrypted = BuildEncryptedMessage(input, new List<Certificate>(certificates), headers, keyAlgorithm);
            }

            using (Stream outputStream = System.IO.File.Create(outputFileName))
            {
                outputStream.Write(encrypted, 0, encrypted.Length);
            }
        }

        /// <summary>
        /// Encrypts a file with multiple certificates in DER binary format
        /// (i.e. without -----BEGIN certificate ---- and -----END certificate ---- delimeters).
        /// Use only for DER binary encoded certificates. 
        /// </summary>
        /// <param name="fileName">The path to the input file.</param>
        /// <param name="certificates">A collection of the DER certificates with which to encore the file. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputFileName">File to be created with the encrypted data.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to CipherAlgoritm.Des3 (i.e. Triple DES) for compatibility with OpenSSL.</param>
        public void EncryptFileBinary(string fileName, Certificate[] certificates, string outputFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            new CmsProcessableFile(new FileInfo(fileName));
            byte[] encrypted = new byte[0];

            using (Stream input = System.IO.File.OpenRead(fileName))
            {
                encrypted = BuildEncryptedBytes(input, new List<Certificate>(certificates), headers, keyAlgorithm);
            }

            using (Stream outputStream = System.IO.File.Create(outputFileName))
            {
                outputStream.Write(encrypted, 0, encrypted.Length);
            }
        }
        #endregion

        #region EncryptStream

        /// <summary>
        /// Encrypts an input stream with a PEM certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificateFileName">The path to the X509 PEM certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStream(Stream dataStream, string certificateFileName, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certificate = Certificate.Load(certificateFileName);
            EncryptStream(dataStream, certificate, outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificate">The X509Certificate2 containing the certificate used in encryption.</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStream(Stream dataStream, X509Certificate2 certificate, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certDotNetVersion = new Certificate(DotNetUtilities.FromX509Certificate(certificate));
            EncryptStream(dataStream, certDotNetVersion, outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificates">An array of X509Certificate2 containing the certificate used in encryption.</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStream(Stream dataStream, X509Certificate2[] certificates, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certsDotNetVersion = new List<Certificate>();

            foreach (X509Certificate2 certificate in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(certificate);
                certsDotNetVersion.Add(new Certificate(cert));
            }
            EncryptStream(dataStream, certsDotNetVersion.ToArray(), outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a PEM certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificate">The X509 PEM certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>  
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStream(Stream dataStream, byte[] certificate, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = Certificate.Load(certificate);
            EncryptStream(dataStream, cert, outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificate">The X509 certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStreamBinary(Stream dataStream, byte[] certificate, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = Certificate.Load(certificate);
            EncryptStreamBinary(dataStream, cert, outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificate">The X509 PEM certificate to with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStream(Stream dataStream, Certificate certificate, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            certs.Add(certificate);
            EncryptStream(dataStream, certs.ToArray(), outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificate">The X509 certificate to with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStreamBinary(Stream dataStream, Certificate certificate, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            certs.Add(certificate);
            EncryptStreamBinary(dataStream, certs.ToArray(), outputStream, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts an input stream with a certificate.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificates">A collection of the PEM certificates with which to encore the file. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStream(Stream dataStream, Certificate[] certificates, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            byte[] encrypted = BuildEncryptedMessage(dataStream, new List<Certificate>(certificates), headers, keyAlgorithm);
            outputStream.Write(encrypted, 0, encrypted.Length);
            outputStream.Flush();

            OpenSslUtil.RewindStream(outputStream);
        }

        /// <summary>
        /// Encrypts an input stream with multiple certificates in DER binary format.
        /// </summary>
        /// <param name="dataStream">The stream to be encrypted.</param>
        /// <param name="certificates">A collection of the DER certificates with which to encore the stream. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="outputStream">The stream where to write the encryption result.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param> 
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public void EncryptStreamBinary(Stream dataStream, Certificate[] certificates, Stream outputStream, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            byte[] encrypted = BuildEncryptedBytes(dataStream, new List<Certificate>(certificates), headers, keyAlgorithm);

            if (Base64Util.IsPossiblyBase64(new MemoryStream(encrypted)))
            {
                encrypted = Base64Util.Decode(encrypted);
            }

            outputStream.Write(encrypted, 0, encrypted.Length);
            outputStream.Flush();

            OpenSslUtil.RewindStream(outputStream);
        }
        #endregion

        #region EncryptBytes

        /// <summary>
        /// Encrypts a buffer with a PEM certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificateFileName">The path to the certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public byte[] EncryptBytes(byte[] data, string certificateFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certificate = Certificate.Load(certificateFileName);
            return EncryptBytes(data, certificate, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a buffer with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificate">The X509 certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public byte[] EncryptBytes(byte[] data, X509Certificate2 certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certDotNetVersion = new Certificate(DotNetUtilities.FromX509Certificate(certificate));
            return EncryptBytes(data, certDotNetVersion, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a buffer with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificates">The X509 certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public byte[] EncryptBytes(byte[] data, X509Certificate2[] certificates, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certsDotNetVersion = new List<Certificate>();

            foreach (X509Certificate2 certificate in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(certificate);
                certsDotNetVersion.Add(new Certificate(cert));
            }

            return EncryptBytes(data, certsDotNetVersion.ToArray(), headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a buffer with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificate">The X509 PEM certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public byte[] EncryptBytes(byte[] data, byte[] certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = Certificate.Load(certificate);
            return EncryptBytes(data, cert, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a buffer with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificate">The X509 certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public byte[] EncryptBytes(byte[] data, Certificate certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            certs.Add(certificate);
            return EncryptBytes(data, certs.ToArray(), null, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a buffer with multiple certificates.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificates">The X509 PEM certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public byte[] EncryptBytes(byte[] data, Certificate[] certificates, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            byte[] result = new byte[0];

            using (MemoryStream input = new MemoryStream(data))
            {
                result = BuildEncryptedMessage(input, new List<Certificate>(certificates), headers, keyAlgorithm);
            }

            using (MemoryStream output = new MemoryStream())
            {
                output.Write(result, 0, result.Length);
                return output.ToArray();
            }
        }
        #endregion

        #region EncryptString

        /// <summary>
        /// Encrypts a string with a PEM certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificateFileName">The path to the certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>  
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public string EncryptString(string data, string certificateFileName, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certificate = Certificate.Load(certificateFileName);
            return EncryptString(data, certificate, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a string with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificate">The X509Certificate2 containing the certificate used in encryption.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>   
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public string EncryptString(string data, X509Certificate2 certificate, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate certDotNetVersion = new Certificate(DotNetUtilities.FromX509Certificate(certificate));
            return EncryptString(data, certDotNetVersion, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a string with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificates">The X509Certificate2 containing the certificate used in encryption.</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public string EncryptString(string data, X509Certificate2[] certificates, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certsDotNetVersion = new List<Certificate>();

            foreach (X509Certificate2 certificate in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(certificate);
                certsDotNetVersion.Add(new Certificate(cert));
            }

            return EncryptString(data, certsDotNetVersion.ToArray(), headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a string with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificate">The X509 PEM certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public string EncryptString(string data, byte[] certificate, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            Certificate cert = Certificate.Load(certificate);
            return EncryptString(data, cert, headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a string with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificate">The X509 certificate with which to encore the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public string EncryptString(string data, Certificate certificate, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            List<Certificate> certs = new List<Certificate>();
            certs.Add(certificate);
            return EncryptString(data, certs.ToArray(), headers, keyAlgorithm);
        }

        /// <summary>
        /// Encrypts a string with a certificate.
        /// </summary>
        /// <param name="data">The buffer to encrypt.</param>
        /// <param name="certificates">An array of X509 certificates with which to encrypt the message. (should be in X509 PEM format and usually has extension of CRT)</param>
        /// <param name="headers">Unused. Left for compatibility with previous versions.</param>
        /// <param name="keyAlgorithm">Should be set to EVP_DES_ede3_cbc() (i.e. Triple DES) for compatibility with OpenSSL. This parameter is set by default and does not need to be set in normal circumstances.</param>
        public string EncryptString(string data, Certificate[] certificates, string[] headers = null, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {
            byte[] input = new byte[0];
            using (MemoryStream memstream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                input = BuildEncryptedMessage(memstream, new List<Certificate>(certificates), headers, keyAlgorithm);
            }
            using (MemoryStream outputStream = new MemoryStream())
            {
                outputStream.Write(input, 0, input.Length);
                return Encoding.UTF8.GetString(outputStream.ToArray());
            }
        }

        #endregion


        #region Common Methods

        internal byte[] CreateSigningPreamble()
        {
            StringBuilder builder = new StringBuilder("Content-Type: text/plain");
            builder.AppendLine();
            builder.AppendLine("Content-Transfer-Encoding: binary");
            builder.AppendLine("Content-Description: S/MIME Signed Message");
            builder.AppendLine("Content-Disposition: attachment; filename=\"smime.p7m\"");
            builder.AppendLine();
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        internal byte[] CreateOpaquePreamble()
        {
            StringBuilder builder = new StringBuilder("Content-Type: text/plain");
            builder.AppendLine();
            builder.AppendLine("Content-Transfer-Encoding: binary");
            builder.AppendLine("Content-Description: S/MIME Opaque Signed Message");
            builder.AppendLine("Content-Disposition: attachment; filename=\"smime.p7m\"");
            builder.AppendLine();
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        internal byte[] CreateEncryptionPreamble()
        {
            StringBuilder builder = new StringBuilder("Content-Type: text/plain");
            builder.AppendLine();
            builder.AppendLine("Content-Transfer-Encoding: 7-bit");
            builder.AppendLine("Content-Description: S/MIME Encrypted Message");
            builder.AppendLine("Content-Disposition: attachment; filename=\"smime.p7m\"");
            builder.AppendLine();
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        internal byte[] CreateCompressedPreamble()
        {
            StringBuilder builder = new StringBuilder("Content-Type: text/plain");
            builder.AppendLine();
            builder.AppendLine("Content-Transfer-Encoding: base64");
            builder.AppendLine("Content-Description: S/MIME Compressed Message");
            builder.AppendLine("Content-Disposition: attachment; filename=\"smime.p7m\"");
            builder.AppendLine();
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        SmimeParts ParseSmimeParts(Stream input)
        {
            SmimeParts parts = new SmimeParts();

            string envelopedData = CryptoHelpers.DecodeUtf8(Streams.ReadAll(input));
            StringBuilder output = new StringBuilder();

            StringReader stringReader = new StringReader(envelopedData);

            string line = stringReader.ReadLine();
            while (line != null)
            {
                if (line.StartsWith("Content-Type:"))
                {
                    parts.ContentType = line.Substring(13).Trim();
                }
                if (line.StartsWith("Content-Type: application/x-enveloped-data; name=\"smime.p7m\"; authEnvelopedData="))
                {
                    parts.ContentDisposition = line.Substring(20).Trim();
                }
                if (line.StartsWith("Content-Type: application/x-enveloped-data;")) parts.ContentTypeParams = line.Substring(13).Trim();
                if (line.StartsWith("Content-Type: application/x-enveloped-data; name=\"smime.p7m\"; gcmIV="))
                {
                    parts.ContentTransferEncoding = line.Substring(26).Trim();
                }
                if (CryptoHelpers.IsBase64String(line))
                {
                    output.Append(line);
                    output.Append("0A");
                }

                line = stringReader.ReadLine(); // Next line            
            }

            parts.Body = output.ToString();

            return parts;
        }

        byte[] Sign(Stream input, X509Certificate2 certificate, X509IncludeOption include, string[] headers, bool detached, HashAlgorithm hashAlgorithm)
        {
            if (detached)
            {
                return Sign(input, new Certificate(DotNetUtilities.FromX509Certificate(certificate)), CryptoHelpers.ToPrivateKey(certificate), headers, hashAlgorithm);
            }
            else
            {
                return SignOpaque(input, new Certificate(DotNetUtilities.FromX509Certificate(certificate)), CryptoHelpers.ToPrivateKey(certificate), headers, hashAlgorithm);
            }
        }

        DigestAlgorithm GetDigestAlgorithm(HashAlgorithm hashAlgorithm)
        {

            switch (hashAlgorithm)
            {
                case HashAlgorithm.Md2:
                    return DigestAlgorithm.MD2;
                case HashAlgorithm.Md4:
                    return DigestAlgorithm.MD4;
                case HashAlgorithm.Md5:
                    return DigestAlgorithm.MD5;
                case HashAlgorithm.RipeMd160:
                    return DigestAlgorithm.RipeMD160;
                case HashAlgorithm.RipeMd128:
                    return DigestAlgorithm.RipeMD160;
                case HashAlgorithm.RipeMd256:
                    return DigestAlgorithm.RipeMD160;
                case HashAlgorithm.RipeMd320:
                    return DigestAlgorithm.RipeMD160;
                case HashAlgorithm.Sha1:
                    return DigestAlgorithm.Sha1;
                case HashAlgorithm.Sha224:
                    return DigestAlgorithm.Sha224;
                case HashAlgorithm.Sha256:
                    return DigestAlgorithm.Sha256;
                case HashAlgorithm.Sha384:
                    return DigestAlgorithm.Sha384;
                case HashAlgorithm.Sha512:
                    return DigestAlgorithm.Sha512;
                case HashAlgorithm.Tiger:
                    return DigestAlgorithm.Tiger192;
                default:
                    return DigestAlgorithm.Sha1;                
            }
        }

        private byte[] Sign(System.IO.Stream input, Certificate certificate, PrivateKey pk, string[] headers, HashAlgorithm hashAlgorithm, Certificate[] extraCertificates = null)
        {
            MimeMessage data = null;

            try
            {
                data = MimeMessage.Load(input);
            }
            catch (FormatException)
            {
                OpenSslUtil.RewindStream(input);
                //probably not correctly formatted
                data = new MimeMessage();
                string[] h;
                bool from = false;
                bool to = false;
                bool subject = false;
                if (headers != null && headers.Length != 0)
                {
                    
                    foreach (string header in headers)
                    {
                        h = header.Split(':');
                        if (h[0].ToLower().Equals("from") && h.Length > 1)
                        {
                            data.From.Add(new MailboxAddress(string.Empty, h[1]));
                            from = true;
                        }
                        else if (h[0].ToLower().Equals("to") && h.Length > 1)
                        {
                            data.To.Add(new MailboxAddress(string.Empty, h[1]));
                            to = true;
                        }
                        else if (h[0].ToLower().Equals("subject") && h.Length > 1)
                        {
                            data.Subject = h[1];
                            subject = true;
                        }
                    }
                }
                if (!from)
                {
                    data.From.Add(new MailboxAddress(string.Empty, string.Empty));
                }
                if (!to)
                {
                    data.To.Add(new MailboxAddress(string.Empty, string.Empty));
                }
                if (!subject)
                {
                    data.Subject = string.Empty;
                }

                data.Body = new TextPart("plain")
                {
                    Text = Encoding.UTF8.GetString(Streams.ReadAll(input))
                };
            }

            using (TemporarySecureMimeContext ctxt = new TemporarySecureMimeContext())
            {
                DigestAlgorithm digestAlgorithm = DigestAlgorithm.Sha1;
                if (hashAlgorithm == HashAlgorithm.None)
                {
                    DerObjectIdentifier signer = SignerUtilities.GetObjectIdentifier(certificate.GetInnerCertificate().SigAlgName);
                    digestAlgorithm = GetDigestAlgorithm(MapAlgorithmName(signer.Id));
                }
                else
                {
                    digestAlgorithm = GetDigestAlgorithm(hashAlgorithm);
                }
                CmsSigner cs = new CmsSigner(certificate.GetInnerCertificate(), pk.ToBouncyCastleKey())
                {
                    DigestAlgorithm = digestAlgorithm
                };
                if (extraCertificates != null) cs.CertificateChain.AddRange(Array.ConvertAll(extraCertificates, c => c.GetInnerCertificate()));
                data.Body = MultipartSigned.Create(ctxt, cs, data.Body);
            }

            using (MemoryStream outputStream = new MemoryStream())
            {
                data.WriteTo(outputStream);

                return outputStream.ToArray();
            }
        }

        private static void AddMicAlgMapping(DerObjectIdentifier oid, string digestAlgorithm, string signingAlgorithm)
        {
            string digestOid = oid.Id;

            digestOidToMicalg.Add(digestOid, digestAlgorithm);
            signingAlgorithmOidToEncryptionMicalg.Add(digestOid, signingAlgorithm);
        }

        internal string MapAlgorithmName(string oid)
        {
            string key;
            if (digestOidToMicalg.TryGetValue(oid, out key) && key != null)
            {
                return key;
            }

            return oid;
        }

        /// <summary>
        /// Gets the digest algorithm using the supplied MIC algorithm name.
        /// </summary>
        /// <returns>The digest algorithm.</returns>
        /// <param name="micalg">MIC algorithm name.</param>
        /// <remarks>
        /// Gets the digest algorithm using the supplied MIC algorithm name.
        /// </remarks>
        public static DigestAlgorithm GetDigestAlgorithm(string micalg)
        {
            if (micalg == null)
                throw new ArgumentNullException("micalg");

            string lowerCaseMicAlg = micalg.ToLowerInvariant();
            // NOTE: rfc3851 section 3.4.3.2 makes it clear that these should be lower case, but some clients use upper case
            switch (lowerCaseMicAlg)
            {
                case "md5":
                    return DigestAlgorithm.MD5;
                case "md2":
                    return DigestAlgorithm.MD2;
                case "sha-1":
                    return DigestAlgorithm.Sha1;
                case "sha1":
                    return DigestAlgorithm.Sha1;
                case "sha-224":
                    return DigestAlgorithm.Sha224;
                case "sha224":
                    return DigestAlgorithm.Sha224;
                case "sha-256":
                    return DigestAlgorithm.Sha256;
                case "sha256":
                    return DigestAlgorithm.Sha256;
                case "sha-384":
                    return DigestAlgorithm.Sha384;
                case "sha384":
                    return DigestAlgorithm.Sha384;
                case "sha-512":
                    return DigestAlgorithm.Sha512;
                case "sha512":
                    return DigestAlgorithm.Sha512;
                case "ripemd160":
                    return DigestAlgorithm.RipeMD160;
                case "tiger":
                    return DigestAlgorithm.Tiger192;
                case "haval":
                    return DigestAlgorithm.Haval5160;
                case "md4":
                    return DigestAlgorithm.MD4;
                default:
                    return DigestAlgorithm.None;
            }
        }

        private byte[] SignOpaque(Stream input, Certificate certificate, PrivateKey privateKey, string[] headers, HashAlgorithm hashAlgorithm, Certificate[] extraCertificates = null)
        {
            MimeMessage data = null;
            try
            {
                data = MimeMessage.Load(input);
            }
            catch (FormatException)
            {
                OpenSslUtil.RewindStream(input);
                //probably not correctly formatted
                data = new MimeMessage();
                string[] h;
                bool from = false;
                bool to = false;
                bool subject = false;
                if (headers != null && headers.Length != 0)
                {
                    
                    foreach (string header in headers)
                    {
                        h = header.Split(':');
                        if (h[0].ToLower().Equals("from") && h.Length > 1)
                        {
                            data.From.Add(new MailboxAddress(string.Empty, h[1]));
                            from = true;
                        }
                        else if (h[0].ToLower().Equals("to") && h.Length > 1)
                        {
                            data.To.Add(new MailboxAddress(string.Empty, h[1]));
                            to = true;
                        }
                        else if (h[0].ToLower().Equals("subject") && h.Length > 1)
                        {
                            data.Subject = h[1];
                            subject = true;
                        }

                    }
                }
                if (!from)
                {
                    data.From.Add(new MailboxAddress(string.Empty, string.Empty));
                }
                if (!to)
                {
                    data.To.Add(new MailboxAddress(string.Empty, string.Empty));
                }
                if (!subject)
                {
                    data.Subject = string.Empty;
                }

                data.Body = new TextPart("plain")
                {
                    Text = Encoding.UTF8.GetString(Streams.ReadAll(input))
                };
            }

            using (TemporarySecureMimeContext ctxt = new TemporarySecureMimeContext())
            {
                DigestAlgorithm digestAlgorithm = DigestAlgorithm.Sha1;
                if (hashAlgorithm == HashAlgorithm.None)
                {
                    DerObjectIdentifier sign = SignerUtilities.GetObjectIdentifier(certificate.GetInnerCertificate().SigAlgName);
                    string digestOid = MapAlgorithmName(sign.Id);

                    // find the digest algorithm
                    digestAlgorithm = ctxt.GetDigestAlgorithm(digestOid);
                }
                else
                {
                    digestAlgorithm = GetDigestAlgorithm(hashAlgorithm);
                }

                CmsSigner signer = new CmsSigner(certificate.GetInnerCertificate(), privateKey.ToBouncyCastleKey())
                {
                    DigestAlgorithm = digestAlgorithm
                };
                if (extraCertificates != null) signer.CertificateChain.AddRange(Array.ConvertAll(extraCertificates, c => c.GetInnerCertificate()));

                data.Body = ApplicationPkcs7Mime.Sign(ctxt, signer, data.Body);
            }

            using (MemoryStream outputStream = new MemoryStream())
            {
                data.WriteTo(outputStream);
                return outputStream.ToArray();
            }
        }

        byte[] Decrypt(Stream input, PrivateKey privateKey)
        {
            SmimeParts parts = ParseSmimeParts(input);
            return cms.DecryptBytes(parts.DecodeBody(), privateKey);
        }

        internal byte[] BuildEncryptedMessage(System.IO.Stream input, List<Certificate> certificates, string[] headers, CmsCipherAlgorithm keyAlgorithm)
        {
            MimeMessage message = null;
            try
            {
                message = MimeMessage.Load(input);
            }
            catch (FormatException)
            {
                OpenSslUtil.RewindStream(input);
                // probably not correctly formatted
                message = new MimeMessage();
                string[] h;

                bool from = false;
                bool to = false;
                bool subject = false;
                if (headers != null && headers.Length != 0)
                {
                    foreach (string header in headers)
                    {
                        h = header.Split(':');
                        if (h[0].ToLower().Equals("from") && h.Length > 1)
                        {
                            message.From.Add(new MailboxAddress(string.Empty, h[1]));
                            from = true;
                        }
                        else if (h[0].ToLower().Equals("to") && h.Length > 1)
                        {
                            message.To.Add(new MailboxAddress(string.Empty, h[1]));
                            to = true;
                        }
                        else if (h[0].ToLower().Equals("subject") && h.Length > 1)
                        {
                            message.Subject = h[1];
                            subject = true;
                        }
                    }
                }
                if (!from)
                {
                    message.From.Add(new MailboxAddress(string.Empty, string.Empty));
                }
                if (!to)
                {
                    message.To.Add(new MailboxAddress(string.Empty, string.Empty));
                }
                if (!subject)
                {
                    message.Subject = string.Empty;
                }

                message.Body = new TextPart("plain")
                {
                    Text = Encoding.UTF8.GetString(Streams.ReadAll(input))
                };
            }

            using (TemporarySecureMimeContext ctxt = new TemporarySecureMimeContext())
            {
                CmsRecipientCollection recipients = new CmsRecipientCollection();
                foreach (Certificate cert in certificates)
                {
                    recipients.Add(new CmsRecipient(cert.GetInnerCertificate(), SubjectIdentifierType.IssuerAndSerialNumber));
                }
                message.Body = ApplicationPkcs7Mime.Encrypt(ctxt, recipients, message.Body);
            }

            using (MemoryStream outputStream = new MemoryStream())
            {
                message.WriteTo(outputStream);
                return outputStream.ToArray();
            }
        }

        internal byte[] BuildEncryptedBytes(System.IO.Stream input, List<Certificate> certificates, string[] headers, CmsCipherAlgorithm keyAlgorithm)
        {
            MimeMessage message = null;
            try
            {
                message = MimeMessage.Load(input);
            }
            catch (FormatException)
            {
                OpenSslUtil.RewindStream(input);
                // probably not correctly formatted
                message = new MimeMessage();
                message.Body = new TextPart("plain")
                {
                    Text = Encoding.UTF8.GetString(Streams.ReadAll(input))
                };
            }

            using (TemporarySecureMimeContext ctxt = new TemporarySecureMimeContext())
            {
                CmsRecipientCollection recipients = new CmsRecipientCollection();
                foreach (Certificate cert in certificates)
                {
                    recipients.Add(new CmsRecipient(cert.GetInnerCertificate(), SubjectIdentifierType.IssuerAndSerialNumber));
                }
                message.Body = ApplicationPkcs7Mime.Encrypt(ctxt, recipients, message.Body);
            }

            using (MemoryStream output = new MemoryStream())
            {
                if (message.Body is MimePart)
                {
                    ((MimePart)message.Body).Content.WriteTo(output);
                }
                else
                {
                    message.Body.WriteTo(output, true);
                }
                return output.ToArray();
            }
        }
        #endregion

        internal sealed class SmimeParts
        {
            internal string ContentType;
            internal string ContentDisposition;
            internal string ContentTypeParams;
            internal string ContentTransferEncoding;
            internal string Body;

            /// <summary>
            /// The body's bytes: Base64 is decoded, any other transfer encoding is taken as it is.
            /// </summary>
            internal byte[] DecodeBody()
            {
                return "base64".Equals(ContentTransferEncoding, StringComparison.OrdinalIgnoreCase) ? Base64Util.Decode(Body) : Encoding.UTF8.GetBytes(Body);
            }
        }
    }
}
