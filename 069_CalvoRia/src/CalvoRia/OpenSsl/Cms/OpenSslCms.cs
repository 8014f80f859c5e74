namespace CalvoRia.OpenSsl.Cms
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using Org.BouncyCastle.Cms;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.OpenSsl;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509.Store;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Asn1.Nist;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Utilities.IO;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.Asn1.Cms;
    using System.Security.Cryptography.X509Certificates;
    using CalvoRia.OpenSsl.Exceptions;
    using Org.BouncyCastle.Math;
    using global::Org.BouncyCastle.Asn1.Oiw;

    /// <summary>
    /// Provides methods for working with PKCS#7 / CMS Structures such as
    /// Digitaly Signed Messages and Digital Enveloped Messages
    /// </summary>
    public class OpenSslCms
    {
        /// <summary>
        /// Constructs new instance of the Cms class
        /// </summary>
        public OpenSslCms()
        {
            CryptoHelpers.Activate();
        }

#region Class level definitions

        internal static readonly DerObjectIdentifier DesOid = new DerObjectIdentifier("1.2.840.113549.3.7");
        internal static readonly DerObjectIdentifier BlowfishOid = new DerObjectIdentifier("1.3.6.1.4.1.3029.1.2");
        internal static readonly DerObjectIdentifier TwofishOid = new DerObjectIdentifier("1.3.6.1.4.1.3029.1.5");

        /// <summary>
        /// Signature padding schema
        /// 
        /// Pkcs15 :  RSAES-PKCS1-v1.5  | Vulrenable to ère attack   |  default padding
        /// Pss : RSAES-PSS | not vulnerable to padding attack
        /// 
        /// </summary>
        public enum SignatureSchema
        {
            Pkcs15 = 0,
            Pss = 1
        }
        /// <summary>
        /// OpenSSL constants
        /// </summary>
        internal static class AlgorithmNames
        {
            public static String AlgorithmName01 = "alg";
            public static String AlgorithmName02 = "digestInfo";
            public static String AlgorithmName03 = "1.2.840.113549.2.5";
            public static String AlgorithmName04 = "1.3.14.3.2.27";
            public static String AlgorithmName05 = "1.2.840.113549.1.1.1";
            public static string AlgorithmName06 = "1.2.840.113549.1.1.4";
            public static String AlgorithmName07 = "1.2.840.113549.1.1.13";
            public static String AlgorithmName08 = "1.2.840.113549.1.1.12";
            public static String Sha1OidName = OiwObjectIdentifiers.IdSha1.Id;
            public static String AlgorithmName10 = "Passed certificate cannot be used for Digital signature";
            public static String AlgorithmName11 = "Failed to apply the provived private key";
            public static String AlgorithmName12 = "Passed certificate cannot be used for encryption";
        }

        /// <summary>
        /// A digest algorithms wich can be used with the SignBytes method
        /// </summary>
        [Obsolete("Use CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm instead")]
        public struct EncryptionAlgorithm
        {
            private CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm algorithm;
            private EncryptionAlgorithm(CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm algorithm)
            {
                this.algorithm = algorithm;
            }

            public static readonly EncryptionAlgorithm DesEde3 = new EncryptionAlgorithm(CmsCipherAlgorithm.Des3);

            public static readonly EncryptionAlgorithm TrippleDes = CmsCipherAlgorithm.Des3;

            public static readonly EncryptionAlgorithm Des = CmsCipherAlgorithm.Des;

            public static readonly EncryptionAlgorithm RC2 = CmsCipherAlgorithm.RC2;

            public static readonly EncryptionAlgorithm Idea = CmsCipherAlgorithm.Idea;

            public static readonly EncryptionAlgorithm Cast5 = CmsCipherAlgorithm.Cast5;

            public static readonly EncryptionAlgorithm Blowfish = CmsCipherAlgorithm.Blowfish;

            public static readonly EncryptionAlgorithm Twofish = CmsCipherAlgorithm.Twofish;

            public static readonly EncryptionAlgorithm Aes128 = CmsCipherAlgorithm.Aes128;
            public static readonly EncryptionAlgorithm Aes192 = CmsCipherAlgorithm.Aes192;
            public static readonly EncryptionAlgorithm Aes256 = CmsCipherAlgorithm.Aes256;

            public static readonly EncryptionAlgorithm Camellia128 = CmsCipherAlgorithm.Camellia128;
            public static readonly EncryptionAlgorithm Camellia192 = CmsCipherAlgorithm.Camellia192;
            public static readonly EncryptionAlgorithm Camellia256 = CmsCipherAlgorithm.Camellia256;
            public static readonly EncryptionAlgorithm Seed = CmsCipherAlgorithm.Seed;


            public static implicit operator CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm(EncryptionAlgorithm value)
            {
                return value.algorithm;
            }

            public static implicit operator EncryptionAlgorithm(CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm value)
            {
                return new EncryptionAlgorithm(value);
            }
        }
#endregion

        #region Helper functions

        private static String GetOid(CalvoRia.OpenSsl.HashAlgorithm algorithm)
        {
	        CalvoRia.OpenSsl.HashAlgorithm hash = algorithm;

            if (hash == CalvoRia.OpenSsl.HashAlgorithm.Sha1)
            {
                return AlgorithmNames.Sha1OidName;
            }
            else if (hash == CalvoRia.OpenSsl.HashAlgorithm.Sha256)
            {
                return NistObjectIdentifiers.IdSha256.Id;
            }
            else if (hash == CalvoRia.OpenSsl.HashAlgorithm.Sha384)
            {
                return NistObjectIdentifiers.IdSha384.Id;
            }
            
	        else if (hash == CalvoRia.OpenSsl.HashAlgorithm.Sha512)
            {
                return NistObjectIdentifiers.IdSha512.Id;
            }
            else
            {
			    throw new NotSupportedException("This algoritm is not supported for the specified signature schem");
            }
        }
        #endregion

#region Bytes / File / String operation

        #region Inline..

        
        /// <summary>
        /// The string can be in PEM format or base64 format
        /// </summary>
        /// <param name="data"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public String EncryptString(String data, X509Certificate2 certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert

            Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(certificate);
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }


        /// <summary>
        /// The data can be encrypted for more than 1 certificate.
        /// The result message can be decrypted only with one of the associated private keys.
        /// The string can be in PEM format or base64 format
        /// </summary>
        /// <param name="data"></param>
        /// <param name="certificates"></param>
        /// <returns></returns>
        public String EncryptString(String data, X509Certificate2[] certificates, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (X509Certificate2 c in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(c);
                x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            }
      
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }

        /// <summary>
        /// The string can be in PEM format or base64 format
        /// </summary>
        /// <param name="data"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public String EncryptString(String data, CalvoRia.OpenSsl.X509.Certificate certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(certificate);
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }


        /// <summary>
        /// The data can be encrypted for more than 1 certificate.
        /// The result message can be decrypted only with one of the associated private keys.
        /// The string can be in PEM format or base64 format
        /// </summary>
        /// <param name="data"></param>
        /// <param name="certificates"></param>
        /// <returns></returns>
        public String EncryptString(String data, CalvoRia.OpenSsl.X509.Certificate[] certificates, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (CalvoRia.OpenSsl.X509.Certificate c in certificates)
            {
                x509Certificates.Add(c);
            }

            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }


        /// <summary>
        /// The string can be in PEM format or base64 format.
        /// </summary>
        /// <param name="data">The data required to be encrypted</param>
        /// <param name="certificate">The certificate in DER format (ASN.1 encoded)</param>
        /// <returns></returns>
        public String EncryptString(String data, byte[] certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificate);
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(cert);
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }


        /// <summary>
        /// The string can be in PEM format or base64 format
        /// </summary>
        /// <param name="data"></param>
        /// <param name="certificateFile"></param>
        /// <returns></returns>
        public String EncryptString(String data, String certificateFile, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(cert);
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }


        /// <summary>
        /// The data can be encrypted for more than 1 certificate.
        /// The result message can be decrypted only with one of the associated private keys.
        /// The string can be in PEM format or base64 format
        /// </summary>
        /// <param name="data"></param>
        /// <param name="certificateFiles"></param>
        /// <returns></returns>
        public String EncryptString(String data, String[] certificateFiles, String outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (string certificateFile in certificateFiles)
            {
                CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
                x509Certificates.Add(cert);
            }

            CmsProcessableByteArray data1 = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, true);

            return Encoding.UTF8.GetString(encrypted);
        }
#endregion

        #region Search file or memory,. make file

        /// <summary>
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificate">The certificate in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, byte[] certificate, String outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificate);

            this.EncryptFile(fileName, cert, outputFileName, keyAlgorithm, pemFormat);

        }

        /// <summary>
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificateFile">The certificate in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, String certificateFile, String outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);

            this.EncryptFile(fileName, cert, outputFileName, keyAlgorithm, pemFormat);

        }

        /// <summary>
        /// Encrypts the give file for the certificates provided.
        /// 
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificateFiles">The certificates in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, String[] certificateFiles, String outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (String certPath in certificateFiles)
            {
                CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certPath);

                x509Certificates.Add(cert);
            }
            CmsProcessableFile data = new CmsProcessableFile(new FileInfo(fileName));
            byte[] encrypted = this.EncryptEnvelope(data, x509Certificates, keyAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, encrypted);



        }


        /// <summary>
        /// Encrypts the give file for the provided certificate.
        /// 
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificate">The certificates in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, X509Certificate2 certificate, String outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(certificate);

            this.EncryptFile(fileName, new CalvoRia.OpenSsl.X509.Certificate(bouncyCert), outputFileName, keyAlgorithm, pemFormat);
        }

        /// <summary>
        /// Encrypts the give file for the certificates provided.
        /// 
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificates">The certificates in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, X509Certificate2[] certificates, string outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (X509Certificate2 c in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(c);
                x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            }

            CmsProcessableFile data = new CmsProcessableFile(new FileInfo(fileName));
            byte[] encrypted = this.EncryptEnvelope(data, x509Certificates, keyAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, encrypted);
        }


        /// <summary>
        /// Encrypts the give file for the provided certificate.
        /// 
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificate">The certificates in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, CalvoRia.OpenSsl.X509.Certificate certificate, string outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {


            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(certificate);


            CmsProcessableFile data1 = new CmsProcessableFile(new FileInfo(fileName));
            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, encrypted);
        }

        /// <summary>
        /// Encrypts the give file for the certificates provided.
        /// 
        /// The encrypted file can be in PEM format or DER format.
        /// 
        /// </summary>
		/// <param name="fileName">The name of the file required to be encrypted</param>
		/// <param name="certificates">The certificates in DER format (ASN.1 encoded)</param>
		/// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
		/// <param name="pemFormat">true will result in PEM output file</param>
        public void EncryptFile(String fileName, CalvoRia.OpenSsl.X509.Certificate[] certificates, string outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {


            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (CalvoRia.OpenSsl.X509.Certificate c in certificates)
            {
                x509Certificates.Add(c);
            }
            CmsProcessableFile data = new CmsProcessableFile(new FileInfo(fileName));
            byte[] encrypted = this.EncryptEnvelope(data, x509Certificates, keyAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, encrypted);
        }


#endregion

        #region Data(byte[]) operation

        /// <summary>
        /// Encrypts the given blob of data for the provided certificate.
        /// </summary>
        /// <param name="data">The data required to be encrypted.</param>
        /// <param name="certificate">The certificate in binary format (DER)</param>
        /// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, byte[] certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificate);

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(cert);
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
        }

		/// <summary>
		/// Encrypts the given blob of data for the provided certificate.
		/// </summary>
		/// <param name="data">The data required to be encrypted.</param>
		/// <param name="certificate">The certificate</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
        /// <param name="pemFormat">If true the encrypted data will be wrapped in -----BEGIN PKCS7----- ----END PKCS7-----</param>
		/// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, X509Certificate2 certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {
            //convert to BC's cert

            Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(certificate);

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
        }

        /// <summary>
        /// Encrypts the given blob of data for the provided certificates.
        /// </summary>
        /// <param name="data">The data required to be encrypted.</param>
        /// <param name="certificates">The certificates in binary format (DER)</param>
        /// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, X509Certificate2[] certificates, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (X509Certificate2 c in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(c);
                x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            }
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
        }


        /// <summary>
        /// Encrypts the given blob of data for the provided certificates.
        /// </summary>
        /// <param name="data">The data required to be encrypted.</param>
        /// <param name="certificates">The certificates</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
        /// <param name="pemFormat">If true the encrypted data will be wrapped in -----BEGIN PKCS7----- ----END PKCS7-----</param>
        /// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, CalvoRia.OpenSsl.X509.Certificate certificate, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(certificate);
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
        }

        /// <summary>
        /// Encrypts the given blob of data for the provided certificates.
        /// </summary>
        /// <param name="data">The data required to be encrypted.</param>
        /// <param name="certificates">The certificates in binary format (DER)</param>
        /// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, CalvoRia.OpenSsl.X509.Certificate[] certificates, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (CalvoRia.OpenSsl.X509.Certificate c in certificates)
            {
                x509Certificates.Add(c);
            }
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
        }



        /// <summary>
        /// Encrypts the given blob of data for the provided certificates.
        /// </summary>
        /// <param name="data">The data required to be encrypted.</param>
        /// <param name="certificateFile">The certificate file in PEM format or DER binary format</param>
        /// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, String certificateFile, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(cert);
            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);
        }



        /// <summary>
        /// Encrypts the given blob of data for the provided certificates.
        /// </summary>
        /// <param name="data">The data required to be encrypted.</param>
        /// <param name="certificateFiles">The list of certificate files in PEM or DER format</param>
        /// <param name="outputFileName">The name of the file where the result is to be written.</param>
        /// <param name="keyAlgorithm">The desired algorithm to be used for data encryption</param>
        /// <param name="pemFormat">if true the result data will be placed between
        /// -----BEGIN PKCS7---------- and ----END PKCS7----
        /// </param>
        /// <returns>The result is a binary blob.</returns>
        public byte[] EncryptBytes(byte[] data, String[] certificateFiles, String outputFileName, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (String certificateFile in certificateFiles)
            {
                CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);
                x509Certificates.Add(cert);
                
            }

            CmsProcessableByteArray data1 = new CmsProcessableByteArray(data);
            return this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

        }


#endregion

        #region Streams

        /// <summary>
        /// Encrypts the given stream for the provided certificate
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificate">The certificate in binary format (DER)</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, byte[] certificate, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificate);

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(cert);
            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);

            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Encrypts the given stream for the provided certificate
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificateFile">The certificate file in PEM or DER format</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, String certificateFile, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert

            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(cert);
            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);

            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }


        /// <summary>
        /// Encrypts the given stream for the provides certificates
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificateFiles">The certificate files in PEM or DER format</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, String[] certificateFiles, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (String certificateFile in certificateFiles)
            {
                CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFile);

                x509Certificates.Add(cert);
            }
            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);

            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }


        /// <summary>
        /// Encrypts the given stream for the provided certificates.
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificate">The certificate</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, X509Certificate2 certificate, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {
            //convert to BC's cert

            Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(certificate);

            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);

            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }


        /// <summary>
        /// Encrypts the given stream for the provided certificates.
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificates">The certificates</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, X509Certificate2[] certificates, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {

            //convert to BC's cert
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (X509Certificate2 c in certificates)
            {
                Org.BouncyCastle.X509.X509Certificate bouncyCert = DotNetUtilities.FromX509Certificate(c);
                x509Certificates.Add(new CalvoRia.OpenSsl.X509.Certificate(bouncyCert));
            }

            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);


            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }


        /// <summary>
        /// Encrypts the given stream for the provided certificates.
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificate">The certificates</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, CalvoRia.OpenSsl.X509.Certificate certificate, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            x509Certificates.Add(certificate);
            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);

            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

       

        /// <summary>
        /// Encrypts the given stream for the provided certificates.
        /// </summary>
        /// <param name="dataStream">The stream required to be encrypted.</param>
        /// <param name="certificates">The certificates</param>
        /// <param name="outputStream">The encryption result will be written to this stream.</param>
        public void EncryptStream(Stream dataStream, CalvoRia.OpenSsl.X509.Certificate[] certificates, Stream outputStream, CmsCipherAlgorithm keyAlgorithm = CmsCipherAlgorithm.Des3, bool pemFormat = true)
        {
            List<CalvoRia.OpenSsl.X509.Certificate> x509Certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            foreach (CalvoRia.OpenSsl.X509.Certificate c in certificates)
            {
                x509Certificates.Add(c);
            }
            CmsProcessableInputStream data1 = new CmsProcessableInputStream(dataStream);


            byte[] encrypted = this.EncryptEnvelope(data1, x509Certificates, keyAlgorithm, pemFormat);

            outputStream.Write(encrypted, 0, encrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }




        #endregion


#endregion





















#region Decrypt functions
        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="fileName">The input file</param>
        /// <param name="decryptionKey">The certificate with private key</param>
        /// <param name="outputFileName">The result of the decyption is written into the output file</param>
        public void DecryptFile(String fileName, X509Certificate2 decryptionKey, String outputFileName)
        {
            PrivateKey key = CryptoHelpers.ToPrivateKey(decryptionKey);

            using (Stream encryptedStream = File.OpenRead(fileName))
            {
                byte[] decrypted = this.DecryptBytes(encryptedStream, key);
                File.WriteAllBytes(outputFileName, decrypted);
            }
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="fileName">The input file</param>
        /// <param name="decryptionKey">The PrivateKey</param>
        /// <param name="outputFileName">The result of the decyption is written into the output file</param>
        public void DecryptFile(String fileName, PrivateKey decryptionKey, String outputFileName)
        {
            using (Stream encryptedStream = File.OpenRead(fileName))
            {
                byte[] decrypted = this.DecryptBytes(encryptedStream, decryptionKey);
                File.WriteAllBytes(outputFileName, decrypted);
            }
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the first private key from the store
        /// </summary>
        /// <param name="fileName">The input file</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <param name="outputFileName">The result of the decyption is written into the output file</param>
        public void DecryptFile(String fileName, PfxStore pfxStore, String outputFileName)
        {

            PrivateKey key = null;
            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            using (Stream encryptedStream = File.OpenRead(fileName))
            {
                byte[] decrypted = this.DecryptBytes(encryptedStream, key);
                File.WriteAllBytes(outputFileName, decrypted);
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key.
        /// </summary>
        /// <param name="fileName">The input file</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <param name="keyAlias">The alias of the private key to use</param>
        /// <param name="outputFileName">The result of the decyption is written into the output file</param>
        public void DecryptFile(String fileName, PfxStore pfxStore, String keyAlias, String outputFileName)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            using (Stream encryptedStream = File.OpenRead(fileName))
            {
                byte[] decrypted = this.DecryptBytes(encryptedStream, key);
                File.WriteAllBytes(outputFileName, decrypted);
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as binary file in PKCS12 format.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecrypFile(String fileName, String pfxFileName, CmsCipherAlgorithm algorithm, String privateKeyPassword, String outputFileName)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="decryptionKeyFile"></param>
        /// <param name="outputFileName"></param>
        public void DecryptFile(String fileName, String decryptionKeyFile, String outputFileName)
        {
            this.DecryptFile(fileName, decryptionKeyFile, String.Empty, outputFileName);

        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as binary file in PKCS12 format.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecrypFile(byte [] encryptedData, byte [] pfxData, CmsCipherAlgorithm algorithm, String privateKeyPassword, String outputFileName)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="pfxFileName"></param>
        /// <param name="algorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        public void DecryptFile(String fileName, String decryptionKeyFile, String privateKeyPassword, String outputFileName)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyFile, privateKeyPassword);

            using (Stream encryptedStream = File.OpenRead(fileName))
            {
                byte[] decrypted = this.DecryptBytes(encryptedStream, key);
                File.WriteAllBytes(outputFileName, decrypted);
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as byte array in PKCS12 format.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecrypFile(String encryptedFileName, byte [] pfxData, CmsCipherAlgorithm algorithm, String privateKeyPassword, String outputFileName)
        /// </summary>
        /// <param name="encryptedFileName"></param>
        /// <param name="pfxData"></param>
        /// <param name="algorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        public void DecryptFile(String fileName, byte[] decryptionKeyData, String outputFileName)
        {
            this.DecryptFile(fileName, decryptionKeyData, string.Empty, outputFileName);

        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as byte array in PKCS12 format.
        /// </summary>
        /// <param name="encryptedFileName"></param>
        /// <param name="pfxData"></param>
        /// <param name="algorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        public void DecryptFile(String fileName, byte[] decryptionKeyData, String privateKeyPassword, String outputFileName)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyData, privateKeyPassword);

            using (Stream encryptedStream = File.OpenRead(fileName))
            {
                byte[] decrypted = this.DecryptBytes(encryptedStream, key);
                File.WriteAllBytes(outputFileName, decrypted);
            }
        }



        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="decryptionKey"></param>
        /// <param name="outputStream"></param>
        public void DecryptStream(Stream encryptedStream, X509Certificate2 decryptionKey, Stream outputStream)
        {
            PrivateKey key = CryptoHelpers.ToPrivateKey(decryptionKey);
            byte[] decrypted = this.DecryptBytes(encryptedStream, key);
            outputStream.Write(decrypted, 0, decrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }

        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="decryptionKey"></param>
        /// <param name="outputStream"></param>
        public void DecryptStream(Stream encryptedStream, PrivateKey decryptionKey, Stream outputStream)
        {
            byte[] decrypted = this.DecryptBytes(encryptedStream, decryptionKey);

            outputStream.Write(decrypted, 0, decrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the first private key from the store
        /// </summary>
        /// <param name="fileName">The input file</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <param name="outputFileName">The result of the decyption is written into the output file</param>
        public void DecryptStream(Stream encryptedStream, PfxStore pfxStore, Stream outputStream)
        {

            PrivateKey key = null;
            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            byte[] decrypted = this.DecryptBytes(encryptedStream, key);
            outputStream.Write(decrypted, 0, decrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }

        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="pfxStore"></param>
        /// <param name="keyAlias"></param>
        /// <param name="outputStream"></param>
        public void DecryptStream(Stream encryptedStream, PfxStore pfxStore, String keyAlias, Stream outputStream)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            byte[] decrypted = this.DecryptBytes(encryptedStream, key);
            outputStream.Write(decrypted, 0, decrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecrypStream(Stream encryptedStream, Stream pfxStream, CmsCipherAlgorithm keyAlgorithm, String privateKeyPassword, Stream outputStream)
        /// </summary>
        public void DecryptStream(Stream encryptedStream, String decryptionKeyFile, Stream outputStream)
        {
            this.DecryptStream(encryptedStream, decryptionKeyFile, String.Empty, outputStream);
        }
        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="pfxStream"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputStream"></param>
        public void DecryptStream(Stream encryptedStream, String decryptionKeyFile, String privateKeyPassword, Stream outputStream)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyFile, privateKeyPassword);
            byte[] decrypted = this.DecryptBytes(encryptedStream, key);
            outputStream.Write(decrypted, 0, decrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }



        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecrypStream(Stream encryptedStream, byte [] pfxData, CmsCipherAlgorithm keyAlgorithm, String privateKeyPassword, Stream outputStream)
        /// </summary>
        public void DecryptStream(Stream encryptedStream, byte[] decryptionKeyData, Stream outputStream)
        {
            this.DecryptStream(encryptedStream, decryptionKeyData, String.Empty, outputStream);
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="pfxData"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputStream"></param>
        public void DecryptStream(Stream encryptedStream, byte[] decryptionKeyData, String privateKeyPassword, Stream outputStream)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyData, privateKeyPassword);
            byte[] decrypted = this.DecryptBytes(encryptedStream, key);

            outputStream.Write(decrypted, 0, decrypted.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }



        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="decryptionKey"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, X509Certificate2 decryptionKey)
        {
            PrivateKey key = CryptoHelpers.ToPrivateKey(decryptionKey);
            Stream encryptedData1 = new MemoryStream(encryptedData);

            try
            {
                return this.DecryptBytes(encryptedData1, key);

            }
            finally
            {
                encryptedData1.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the first private key from the store
        /// </summary>
        /// <param name="encryptedData">The input EnvelopedData structure</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <returns>The result of the decyption</returns>
        public byte[] DecryptBytes(byte[] encryptedData, PfxStore pfxStore)
        {

            PrivateKey key = null;
            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }
            Stream encryptedData1 = new MemoryStream(encryptedData);
            try
            {
                return this.DecryptBytes(encryptedData1, key);
            }
            finally
            {
                encryptedData1.Dispose();
            }
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key.
        /// </summary>
        /// <param name="encryptedData">The input EnvelopedData structure</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <param name="keyAlias">The alias of the private key to use</param>
        /// <param name="keyAlgorithm">The encryption algorithm used</param>
        /// <returns>The result of the decyption</returns>
        public byte[] DecryptBytes(byte[] encryptedData, PfxStore pfxStore, String keyAlias)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }
            Stream encryptedData1 = new MemoryStream(encryptedData);
            try
            {
                return this.DecryptBytes(encryptedData1, key);
            }
            finally
            {
                encryptedData1.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="decryptionKey"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, PrivateKey decryptionKey)
        {

            Stream encryptedData1 = new MemoryStream(encryptedData);

            try
            {
                return this.DecryptBytes(encryptedData1, decryptionKey);
            }
            finally
            {
                encryptedData1.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecryptBytes(byte[] encryptedData, String pfxFileName, CmsCipherAlgorithm keyAlgorithm, String privateKeyPassword)
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="encryptedData"></param>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, String decryptionKeyFile)
        {
            return this.DecryptBytes(encryptedData, decryptionKeyFile, String.Empty);
        }
        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="pfxFileName"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, String decryptionKeyFile, String privateKeyPassword)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyFile, privateKeyPassword);
            Stream encryptedData1 = new MemoryStream(encryptedData);
            try
            {
                return this.DecryptBytes(encryptedData1, key);
            }
            finally
            {
                encryptedData1.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecryptBytes(byte[] encryptedData, byte [] pfxData, CmsCipherAlgorithm keyAlgorithm, String privateKeyPassword)
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="encryptedData"></param>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, byte[] decryptionKeyData)
        {
            return this.DecryptBytes(encryptedData, decryptionKeyData, String.Empty);
        }
        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="pfxFileName"></param>
        /// <param name="keyAlgorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public byte[] DecryptBytes(byte[] encryptedData, byte[] decryptionKeyData, String privateKeyPassword)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyData, privateKeyPassword);
            Stream encryptedData1 = new MemoryStream(encryptedData);
            try
            {
                return this.DecryptBytes(encryptedData1, key);
            }
            finally
            {
                encryptedData1.Dispose();
            }
        }




        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="decryptionKey"></param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, X509Certificate2 decryptionKey)
        {

            PrivateKey key = CryptoHelpers.ToPrivateKey(decryptionKey);

            Stream encryptedStream = new MemoryStream(Encoding.UTF8.GetBytes(encryptedString));
            try
            {
                byte[] decryted = this.DecryptBytes(encryptedStream, key);

                return Encoding.UTF8.GetString(decryted);
            }
            finally
            {
                encryptedStream.Dispose();
            }
        }
        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified key.
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="decryptionKey"></param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, PrivateKey decryptionKey)
        {

            Stream encryptedMessage = new MemoryStream(Encoding.UTF8.GetBytes(encryptedString));
            try
            {
                byte[] decryted = this.DecryptBytes(encryptedMessage, decryptionKey);

                return Encoding.UTF8.GetString(decryted);
            }
            finally
            {
                encryptedMessage.Dispose();
            }
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the first private key from the store
        /// </summary>
        /// <param name="encryptedString">The input EnvelopedData structure</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, PfxStore pfxStore)
        {

            PrivateKey key = null;
            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsPrivateKey(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            Stream encryptedMessage = new MemoryStream(Encoding.UTF8.GetBytes(encryptedString));

            try
            {
                byte[] decrypted = this.DecryptBytes(encryptedMessage, key);

                return Encoding.UTF8.GetString(decrypted);
            }
            finally
            {
                encryptedMessage.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key
        /// </summary>
        /// <param name="encryptedString">The input EnvelopedData structure</param>
        /// <param name="pfxStore">The PfxStore with the private keys</param>
        /// <param name="keyAlias">The alias of the private key to use</param>
        /// <param name="keyAlgorithm">The encryption algorithm used</param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, PfxStore pfxStore, string keyAlias)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            Stream encryptedMessage = new MemoryStream(Encoding.UTF8.GetBytes(encryptedString));

            try
            {
                byte[] decrypted = this.DecryptBytes(encryptedMessage, key);

                return Encoding.UTF8.GetString(decrypted);
            }
            finally
            {
                encryptedMessage.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as binary file in PKCS12 format.
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="pfxFileName"></param>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, String decryptionKeyFile)
        {
            return this.DecryptString(encryptedString, decryptionKeyFile, String.Empty);
        }



        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as binary file in PKCS12 format.
        /// </summary>                      
        /// <param name="encryptedString"></param>
        /// <param name="pfxFileName"></param>
        /// <param name="algorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, String decryptionKeyFile, String privateKeyPassword)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyFile, privateKeyPassword);

            Stream encryptedMessage = new MemoryStream(Encoding.UTF8.GetBytes(encryptedString));
            try
            {
                byte[] decrypted = this.DecryptBytes(encryptedMessage, key);

                return Encoding.UTF8.GetString(decrypted);
            }
            finally
            {
                encryptedMessage.Dispose();
            }
        }


        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as byte array in PKCS12 format.
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="pfxData"></param>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, byte[] decryptionKeyData)
        {
            return this.DecryptString(encryptedString, decryptionKeyData, String.Empty);
        }

        /// <summary>
        /// Decrypts the given EnvelopedData structure with the specified private key passed as byte array in PKCS12 format.
        /// This method does not support decryption with password. For this behavior use OpenSslCms.DecryptString(String encryptedString, byte [] pfxData, CmsCipherAlgorithm keyAlgorithm, String privateKeyPassword)
        /// </summary>                      
        /// <param name="encryptedString"></param>
        /// <param name="pfxData"></param>
        /// <param name="algorithm"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns></returns>
        public String DecryptString(String encryptedString, byte[] decryptionKeyData, String privateKeyPassword)
        {
            PrivateKey key = PrivateKey.Load(decryptionKeyData, privateKeyPassword);

            Stream encryptedMessage = new MemoryStream(Encoding.UTF8.GetBytes(encryptedString));
            try
            {
                byte[] decrypted = this.DecryptBytes(encryptedMessage, key);

                return Encoding.UTF8.GetString(decrypted);
            }
            finally
            {
                encryptedMessage.Dispose();
            }
        }

#endregion



#region Sign functions


        /// <summary>
        /// Signs the provided file with the given certificate/key pair.
        /// </summary>
        /// <param name="fileName">The file to be signed</param>
        /// <param name="pfxStore">The PfxStore containing the key pair</param>
        /// <param name="outputFileName">The result file will be saved here</param>
        public void SignFile(String fileName, PfxStore pfxStore, String outputFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            
            PrivateKey key = null;
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = null;

            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    x509Certificate = pfxStore.GetCertificate(keyAlias);

                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            CmsProcessableFile csvFile = new CmsProcessableFile(new FileInfo(fileName));

            byte[] signed = this.SignWithKey(csvFile, key, x509Certificate, detached, hashAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, signed);

        }

        /// <summary>
        /// Signs the provided file with the given certificate/key pair.
        /// </summary>
        /// <param name="fileName">The file to be signed</param>
        /// <param name="pfxStore">The PfxStore containing the key pair</param>
        /// <param name="keyAlias">The alias of the key to use</param>
        /// <param name="outputFileName">The result file will be saved here</param>
        public void SignFile(String fileName, PfxStore pfxStore, String keyAlias, String outputFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            
            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = pfxStore.GetCertificate(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            CmsProcessableFile csvFile = new CmsProcessableFile(new FileInfo(fileName));

            byte[] signed = this.SignWithKey(csvFile, key, x509Certificate, detached, hashAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, signed);

        }


        /// <summary>
        /// Signs the provided file with the given certificate/key pair.
        /// </summary>
        /// <param name="fileName">The file to be signed</param>
        /// <param name="privateKey">Private key</param>
        /// <param name="certificate">The certificate</param>
        /// <param name="outputFileName">The result file will be saved here</param>
        public void SignFile(String fileName, PrivateKey key, CalvoRia.OpenSsl.X509.Certificate certificate, String outputFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {

            CmsProcessableFile csvFile = new CmsProcessableFile(new FileInfo(fileName));

            byte[] signed = this.SignWithKey(csvFile, key, certificate, detached, hashAlgorithm, pemFormat, extraCertificates);
            File.WriteAllBytes(outputFileName, signed);

        }



        /// <summary>
        /// Signs the provided file with the given certificate/key pair.
        /// </summary>
        /// <param name="fileName">The file to be signed</param>
        /// <param name="privateKey">PEM / DER private key file location</param>
        /// <param name="certificateLocation">PEM / DER certificate location</param>
        /// <param name="outputFileName">The result file will be saved here</param>
        public void SignFile(String fileName, String privateKeyLocation, String certificateLocation, String outputFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            //Load key form file
            PrivateKey key = PrivateKey.Load(privateKeyLocation);
            CalvoRia.OpenSsl.X509.Certificate certificate = CalvoRia.OpenSsl.X509.Certificate.Load(certificateLocation);


            CmsProcessableFile csvFile = new CmsProcessableFile(new FileInfo(fileName));

            byte[] signed = this.SignWithKey(csvFile, key, certificate, detached, hashAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, signed);
        }



        /// <summary>
        /// Just digitaly signs the provided data with the specified key. Does not controll the signtures schema but just performs PKSC#7 (CMS) 
        /// structure packaging
        /// </summary>
        /// <param name="data">The data to sign</param>
        /// <param name="certificate">The certificate</param>
        /// <returns>raw digital signature of the data</returns>
        public byte[] SignBytes(byte[] data, X509Certificate2 certificate, X509IncludeOption include, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(data);

            return this.SignWithCertificate(contentBytes, certificate, include, detached, hashAlgorithm, pemFormat);
        }


        /// <summary>
        /// Signs the provided file with the given certificate/key pair.
        /// </summary>
        /// <param name="fileName">The file to be signed</param>     
        /// <param name="certificateFileName">Que certificate used for signing</param>        
        /// <param name="signatureSchema">Pkcs15 or Pss</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <param name="outputFileName">The result file will be saved here</param>
        public void SignFile(String fileName, X509Certificate2 certificate, X509IncludeOption include, String outputFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            CmsProcessableFile csvFile = new CmsProcessableFile(new FileInfo(fileName));

            byte[] signed = this.SignWithCertificate(csvFile, certificate, include, detached, hashAlgorithm, pemFormat);
            File.WriteAllBytes(outputFileName, signed);

        }


        /// <summary>
        /// Signs the provided stream with the given certificate/key pair writes the result into outputStream.
        /// </summary>
        /// <param name="data">The stream to be signed</param>     
        /// <param name="certificate">Que certificate used for signing</param>        
        /// <param name="signatureSchema">Pkcs15 or Pss</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <param name="outputStream">The result file will be saved here</param>
        public void SignStream(Stream data, X509Certificate2 certificate, X509IncludeOption include, Stream outputStream, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            CmsProcessableInputStream dataStream = new CmsProcessableInputStream(data);

            byte[] signed = this.SignWithCertificate(dataStream, certificate, include, detached, hashAlgorithm, pemFormat);

            outputStream.Write(signed, 0, signed.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Signs the stirng data with the given certificate / key
        /// </summary>
        /// <param name="data">The string to sign</param>
        /// <param name="certificate"></param>
        /// <param name="include"></param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, X509Certificate2 certificate, X509IncludeOption include, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));

            byte[] signed = this.SignWithCertificate(contentBytes, certificate, include, detached, hashAlgorithm, true);

            return Encoding.UTF8.GetString(signed);
        }

/// <summary>
        /// Signs the stirng data with the given certificate / key
        /// </summary>
        /// <param name="data">The string to sign</param>
        /// <param name="pfxStore">The PfxStore with the private key to sign with</param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, PfxStore pfxStore, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {

            PrivateKey key = null;
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = null;

            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    x509Certificate = pfxStore.GetCertificate(keyAlias);

                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] signed = this.SignWithKey(contentBytes, key, x509Certificate, detached, hashAlgorithm, true);

            return Encoding.UTF8.GetString(signed);
        }

        /// <summary>
        /// Signs the stirng data with the given certificate / key
        /// </summary>
        /// <param name="data">The string to sign</param>
        /// <param name="pfxStore">The PfxStore with the private key to sign with</param>
        /// <param name="keyAlias">The alias of the key to use for signing</param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, PfxStore pfxStore, String keyAlias, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = pfxStore.GetCertificate(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] signed = this.SignWithKey(contentBytes, key, x509Certificate, detached, hashAlgorithm, true);

            return Encoding.UTF8.GetString(signed);
        }

        /// <summary>
        /// Signs the stirng data with the given certificate / key
        /// </summary>
        /// <param name="data">The string to sign</param>
        /// <param name="pfxStore">The PfxStore with the private key to sign with</param>
        /// <param name="keyAlias">The alias of the key to use for signing</param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, PrivateKey key, CalvoRia.OpenSsl.X509.Certificate certificate, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {


            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data));
            byte[] signed = this.SignWithKey(contentBytes, key, certificate, detached, hashAlgorithm, true, extraCertificates);

            return Encoding.UTF8.GetString(signed);
        }

        /// <summary>
        /// Signs the string data with the given certificate/key. This is shortcut function and will read the keyfiles using default password.
        /// </summary>
        /// <param name="data">The string to sing</param>
        /// <param name="prvateKeyFileName">Private key PEM / DER File</param>
        /// <param name="certificateLocation">Certificate PEM / DER Location</param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, String prvateKeyFileName, String certificateFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey key = PrivateKey.Load(prvateKeyFileName);
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFileName);

            return this.SignString(data, key, cert, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs the string data with the given certificate/key. This is shortcut function and will read the keyfiles using default password.
        /// </summary>
        /// <param name="data">The string to sing</param>
        /// <param name="prvateKeyFileName">Private key PEM / DER File</param>
        /// <param name="privateKeyPassword">The password protecting the pricate key (if any)</param>
        /// <param name="certificateLocation">Certificate PEM / DER Location</param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, String prvateKeyFileName, String privateKeyPassword, String certificateFileName, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey key = PrivateKey.Load(prvateKeyFileName, privateKeyPassword);
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFileName);

            return this.SignString(data, key, cert, detached, hashAlgorithm);
        }


        /// <summary>
        /// Signs the string data with the given certificate/key. This is shortcut function and will read the keyfiles using default password.
        /// </summary>
        /// <param name="data">The string to sing</param>
        /// <param name="keyStream">A stream containing the key data in DER or PEM format</param>
        /// <param name="privateKeyPassword">The password protecting the pricate key (if any)</param>
        /// <param name="certificateStream">A stream containing the Certificat data in DER or PEM format</param>
        /// <param name="detached"></param>
        /// <param name="signatureSchema"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public String SignString(String data, Stream keyStream, Stream certificateStream, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1)
        {
            PrivateKey key = PrivateKey.Load(keyStream);
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificateStream);

            return this.SignString(data, key, cert, detached, hashAlgorithm);
        }

        /// <summary>
        /// Signs the provided stream with the given certificate/key pair.
        /// </summary>
        /// <param name="data">The stream to be signed</param>
        /// <param name="pfxStore">The PfxStore with the key</param>    
        /// <param name="signatureSchema">Pkcs15 or Pss</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <param name="outputStream">The result file will be saved here</param>
        public void SignStream(Stream data, PfxStore pfxStore, Stream outputStream, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            PrivateKey key = null;
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = null;

            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    x509Certificate = pfxStore.GetCertificate(keyAlias);

                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            CmsProcessableInputStream dataStream = new CmsProcessableInputStream(data);

            byte[] signed = this.SignWithKey(dataStream, key, x509Certificate, detached, hashAlgorithm, pemFormat);

            outputStream.Write(signed, 0, signed.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Signs the provided stream with the given certificate/key pair.
        /// </summary>
        /// <param name="data">The stream to be signed</param>
        /// <param name="pfxStore">The PfxStore with the key</param>    
        /// <param name="keyAlias">The alias of the key to use</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <param name="outputStream">The result file will be saved here</param>
        public void SignStream(Stream data, PfxStore pfxStore, String keyAlias, Stream outputStream, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = pfxStore.GetCertificate(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            CmsProcessableInputStream dataStream = new CmsProcessableInputStream(data);

            byte[] signed = this.SignWithKey(dataStream, key, x509Certificate, detached, hashAlgorithm, pemFormat);

            outputStream.Write(signed, 0, signed.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Signs the provided stream with the given certificate/key pair.
        /// </summary>
        /// <param name="data">The stream to be signed</param>
        /// <param name="privateKey">Private key</param>    
        /// <param name="certificate">The certificate</param>
        /// <param name="outputStream">The result file will be saved here</param>
        public void SignStream(Stream data, PrivateKey key, CalvoRia.OpenSsl.X509.Certificate certificate, Stream outputStream, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            CmsProcessableInputStream dataStream = new CmsProcessableInputStream(data);

            byte[] signed = this.SignWithKey(dataStream, key, certificate, detached, hashAlgorithm, pemFormat);

            outputStream.Write(signed, 0, signed.Length);

            if (outputStream is System.IO.MemoryStream)
            {
                outputStream.Position = 0;
            }
        }

        /// <summary>
        /// Signs the provided stream with the given certificate/key pair.
        /// </summary>
        /// <param name="data">The stream to be signed</param>
        /// <param name="privateKeyFile">Private key PEM / DER stream</param>    
        /// <param name="certificateFile">Certificate PEM / DER stream</param>
        /// <param name="outputStream">The result file will be saved here</param>
        public void SignStream(Stream data, Stream keyStream, Stream certificateStream, Stream outputStream, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            //Load key form file

            PrivateKey key = PrivateKey.Load(keyStream);
            CalvoRia.OpenSsl.X509.Certificate certificate = CalvoRia.OpenSsl.X509.Certificate.Load(certificateStream);

            this.SignStream(data, key, certificate, outputStream, detached, hashAlgorithm, pemFormat);
        }





        /// <summary>
        /// Just digitaly signs the provided data with the specified key. Does not controll the signtures schema but just performs PKSC#7 (CMS) 
        /// structure packaging
        /// </summary>
        /// <param name="data">The data to sign</param>
        /// <param name="key">The key used for signing</param>
        /// <returns>raw digital signature of the data</returns>
        public byte[] SignBytes(byte[] data, PfxStore pfxStore, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {


            PrivateKey key = null;
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = null;

            foreach (String keyAlias in pfxStore.GetAliases())
            {
                if (pfxStore.IsKeyPair(keyAlias))
                {
                    key = pfxStore.GetPrivateKey(keyAlias);
                    x509Certificate = pfxStore.GetCertificate(keyAlias);

                    break;
                }
            }

            if (key == null)
            {
                throw new WrongPrivateKeyException("The provided store does not contain any private key");
            }

            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(data);

            return this.SignWithKey(contentBytes, key, x509Certificate, detached, hashAlgorithm, pemFormat);
        }


        /// <summary>
        /// Just digitaly signs the provided data with the specified key. Does not controll the signtures schema but just performs PKSC#7 (CMS) 
        /// structure packaging
        /// </summary>
        /// <param name="data">The data to sign</param>
        /// <param name="key">The key used for signing</param>
        /// <returns>raw digital signature of the data</returns>
        public byte[] SignBytes(byte[] data, PfxStore pfxStore, String keyAlias, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            PrivateKey key = pfxStore.GetPrivateKey(keyAlias);
            CalvoRia.OpenSsl.X509.Certificate x509Certificate = pfxStore.GetCertificate(keyAlias);

            if (key == null)
            {
                throw new WrongPrivateKeyException(String.Format("The key ring does not contain any private key with given alias '{0}'", keyAlias));
            }

            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(data);

            return this.SignWithKey(contentBytes, key, x509Certificate, detached, hashAlgorithm, pemFormat);
        }


        /// <summary>
        /// Just digitaly signs the provided data with the specified key. Does not controll the signtures schema but just performs PKSC#7 (CMS) 
        /// structure packaging
        /// </summary>
        /// <param name="data">The data to sign</param>
        /// <param name="key">The key used for signing</param>
        /// <returns>raw digital signature of the data</returns>
        public byte[] SignBytes(byte[] data, PrivateKey key, CalvoRia.OpenSsl.X509.Certificate certificate, bool detached = false, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {

            CmsProcessableByteArray contentBytes = new CmsProcessableByteArray(data);

            return this.SignWithKey(contentBytes, key, certificate, detached, hashAlgorithm, pemFormat);
        }




        /// <summary>
        /// Signs the given data with the provided certificate/key pair.
        /// </summary>
        /// <param name="data">The data needs to be signed</param>     
        /// <param name="privateKey">The file containing the private key used to sign the message</param>    
        /// <param name="certificate">The certificate</param>        
        /// <returns>The digital signature raw bytes.</returns>
        public byte[] SignBytes(byte[] data, byte[] privateKey, byte[] certificate, bool detached = true, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            return this.SignBytes(data, privateKey, string.Empty, certificate, detached, hashAlgorithm, pemFormat);
        }

        /// <summary>
        /// Signs the given data with the provided certificate/key pair.
        /// </summary>
        /// <param name="data">The data needs to be signed</param>     
        /// <param name="certificateFileName">The file containing the certificate that will be used to verify the signature.</param>        
        /// <param name="signatureSchema">Pkcs15 or Pss</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <returns>The digital signature raw bytes.</returns>
        public byte[] SignBytes(byte[] data, String privateKeyFileName, String certificateFileName, bool detached = true, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            return this.SignBytes(data, privateKeyFileName, string.Empty, certificateFileName, detached, hashAlgorithm, pemFormat);

        }

        /// <summary>
        /// Signs the given data with the provided certificate/key pair.
        /// </summary>
        /// <param name="data">The data needs to be signed</param>     
        /// <param name="privateKeyFileName">The file containing the private key used to sign the message</param>    
        /// <param name="privateKeyPassword">The password needed to unlock the private key</param>    
        /// <param name="certificateFileName">The file containing the certificate that will be used to verify the signature.</param>        
        /// <param name="signatureSchema">Pkcs15 or Pss</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <returns>The digital signature raw bytes.</returns>
        public byte[] SignBytes(byte[] data, String privateKeyFileName, String privateKeyPassword, String certificateFileName, bool detached = true, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            //Load key form file
            PrivateKey key = PrivateKey.Load(privateKeyFileName, privateKeyPassword);
            CalvoRia.OpenSsl.X509.Certificate certificate = CalvoRia.OpenSsl.X509.Certificate.Load(certificateFileName);

            return this.SignBytes(data, key, certificate, detached, hashAlgorithm, pemFormat);
        }


        /// <summary>
        /// Signs the given data with the provided certificate/key pair.
        /// </summary>
        /// <param name="data">The bytes of the datato sign</param>     
        /// <param name="privateKey">The content of file containing the private key used to sign the message</param>    
        /// <param name="privateKeyPassword">The password needed to unlock the private key</param>    
        /// <param name="certificate">The content of the file containing the certificate that will be used to verify the signature.</param>        
        /// <param name="signatureSchema">Pkcs15 or Pss</param>
        /// <param name="signingDigestAlgorithm">Signing digest algorithm. The following are supported : Sha1(default), Sha256, Sha384, Sha512</param>
        /// <returns>The digital signature raw bytes.</returns>
        public byte[] SignBytes(byte[] data, byte[] privateKey, string privateKeyPassword, byte[] certificate, bool detached = true, HashAlgorithm hashAlgorithm = HashAlgorithm.Sha1, bool pemFormat = true)
        {
            //Load key form file
            PrivateKey key = PrivateKey.Load(privateKey, privateKeyPassword);
            CalvoRia.OpenSsl.X509.Certificate cert = CalvoRia.OpenSsl.X509.Certificate.Load(certificate);

            return this.SignBytes(data, key, cert, detached, hashAlgorithm, pemFormat);
        }


        /// <summary>
        /// Extracts the signature bytes from a signed package.
        /// </summary>
        /// <param name="signedData"></param>
        /// <returns></returns>
        public byte[] ExtractSignedBytes(byte[] signedData)
        {
            MemoryStream contents = new MemoryStream();

            try
            {
                MemoryStream signedData1 = new MemoryStream(signedData);
                try
                {
                    this.ExtractSignedStream(signedData1, contents);
                    return contents.ToArray();
                }
                finally
                {
                    signedData1.Dispose();
                }
            }
            finally
            {
                contents.Dispose();
            }
        }

        public string ExtractSignedString(byte[] signedData)
        {
            MemoryStream contents = new MemoryStream();

            try
            {
                MemoryStream signedData1 = new MemoryStream(signedData);
                try
                {
                    this.ExtractSignedStream(signedData1, contents);
                    return Encoding.UTF8.GetString(contents.ToArray());
                }
                finally
                {
                    signedData1.Dispose();
                }
            }
            finally
            {
                contents.Dispose();
            }
        }

        /// <summary>
        /// Verifies an attached signature.
        /// </summary>
        /// <param name="signedData">The signature bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyBytes(byte[] signedData, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            MemoryStream signedData1 = new MemoryStream(signedData);

            try
            {

                return this.VerifyStream(signedData1, cert);

            }
            finally
            {
                signedData1.Dispose();
            }
        }


        /// <summary>
        /// Verifies a detached signature.
        /// </summary>
        /// <param name="data">The actual bytes that were signed</param>
        /// <param name="signature">The signatures bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyBytes(byte[] data, byte[] signature, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            MemoryStream data1 = new MemoryStream(data);

            try
            {
                MemoryStream signatureStream = new MemoryStream(signature);

                try
                {
                    return this.VerifyStream(data1, signatureStream, cert);
                }
                finally
                {
                    signatureStream.Dispose();
                }
            }
            finally
            {
                data1.Dispose();
            }
        }


        /// <summary>
        /// Extracts the signature bytes from a signed package.
        /// </summary>
        /// <param name="signedData"></param>
        /// <returns></returns>
        public string ExtractSignedString(String signedData)
        {
            MemoryStream contents = new MemoryStream();

            try
            {
                MemoryStream signedData1 = new MemoryStream(Encoding.UTF8.GetBytes(signedData));
                try
                {
                    this.ExtractSignedStream(signedData1, contents);
                    return Encoding.UTF8.GetString(contents.ToArray());
                }
                finally
                {
                    signedData1.Dispose();
                }
            }
            finally
            {
                contents.Dispose();
            }
        }

        /// <summary>
        /// Verifies an attached signature.
        /// </summary>
        /// <param name="signedData">The signature bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyString(String signedData, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            MemoryStream signedData1 = new MemoryStream(Encoding.UTF8.GetBytes(signedData));

            try
            {
                return this.VerifyStream(signedData1, cert);
            }
            finally
            {
                signedData1.Dispose();
            }
        }


        /// <summary>
        /// Verifies a detached signature.
        /// </summary>
        /// <param name="data">The actual bytes that were signed</param>
        /// <param name="signature">The signatures bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyString(String data, String signature, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            MemoryStream data1 = new MemoryStream(Encoding.UTF8.GetBytes(data));

            try
            {
                MemoryStream signatureStream = new MemoryStream(Encoding.UTF8.GetBytes(signature));

                try
                {
                    return this.VerifyStream(data1, signatureStream, cert);
                }
                finally
                {
                    signatureStream.Dispose();
                }
            }
            finally
            {
                data1.Dispose();
            }
        }


        /// <summary>
        /// Verifies an attached signature.
        /// </summary>
        /// <param name="signedData">The signature bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyFile(String signedFileName, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            using (Stream signedStream = File.OpenRead(signedFileName))
            {
                return this.VerifyStream(signedStream, cert);
            }
        }

        /// <summary>
        /// Extracts the signature bytes from a signed package.
        /// </summary>
        /// <param name="signedData"></param>
        /// <returns></returns>
        public void ExtractSignedFile(String signedFileName, string outputContentsFile)
        {
            using (Stream contents = File.Create(outputContentsFile))
            {
                using (Stream signedStream = File.OpenRead(signedFileName))
                {
                    this.ExtractSignedStream(signedStream, contents);
                    return;
                }
            }

        }

        /// <summary>
        /// Verifies a detached signature.
        /// </summary>
        /// <param name="data">The actual bytes that were signed</param>
        /// <param name="signature">The signatures bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyFile(String dataFileName, String signedFileName, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            using (Stream dataStrem = File.OpenRead(dataFileName))
            {
                using (Stream signatureStream = File.OpenRead(signedFileName))
                {
                    return this.VerifyStream(dataStrem, signatureStream, cert);
                }
            }
        }


        /// <summary>
        /// Verifies an attached signature.
        /// </summary>
        /// <param name="signedData">The signature bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyStream(Stream signedStream, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            PemReader pemReader = new PemReader(new StreamReader(signedStream));
            object pemObj = pemReader.ReadObject();
            if (pemObj is ContentInfo)
            {
                CmsSignedData signedData = new CmsSignedData((ContentInfo)pemObj);
                return this.Verify(signedData, cert);
            }
            else
            {
                // if this is a PCKS#7 or CMSSignedData with NO signed content as there is reset the signedStream
                OpenSslUtil.RewindStream(signedStream);

                CmsSignedData signedData = new CmsSignedData(signedStream);

                if (signedData.SignedContent == null)
                {
                    throw new CmsFormatException("Not a signed file, no signed content is present.");
                }

                return this.Verify(signedData, cert);
            }
        }

        /// <summary>
        /// Extracts the signature bytes from a signed package.
        /// </summary>
        /// <param name="signedData"></param>
        /// <returns></returns>
        public void ExtractSignedStream(Stream signedStream, Stream outStream)
        {
            PemReader reader = new PemReader(new StreamReader(signedStream));

            Object o = reader.ReadObject();

            if (o is ContentInfo)
            {
                CmsSignedData signedData = new CmsSignedData((ContentInfo)o);
                signedData.SignedContent.Write(outStream);
            }
            else
            {
                // if this is a PCKS#7 or CMSSignedData with NO signed content as there is reset the signedStream
                OpenSslUtil.RewindStream(signedStream);

                CmsSignedData signedData = new CmsSignedData(signedStream);

                if (signedData.SignedContent == null)
                {
                    throw new CmsFormatException("Not a signed file, no signed content is present.");
                }

                signedData.SignedContent.Write(outStream);
            }
        }


        /// <summary>
        /// Verifies a detached signature.
        /// </summary>
        /// <param name="data">The actual bytes that were signed</param>
        /// <param name="signature">The signatures bytes</param>
        /// <param name="cert">Optinal. The certificate which should be used when verifying the signed data. If missing an attempt to extract it from the singned data will be made.</param>
        /// <returns></returns>
        public bool VerifyStream(Stream dataStream, Stream signedStream, CalvoRia.OpenSsl.X509.Certificate cert = null)
        {
            if (signedStream == null)
            {
                throw new ArgumentNullException("Signature stream cannot be null while verifying the file");
            }

            CmsSignedData signedData = null;

            PemReader reader = new PemReader(new StreamReader(signedStream));
            Object o = reader.ReadObject();

            if (o is ContentInfo)
            {
                signedData = new CmsSignedData(new CmsProcessableInputStream(dataStream), (ContentInfo)o);
                return this.Verify(signedData, cert);
            }
            else
            {
                OpenSslUtil.RewindStream(signedStream);
                signedData = new CmsSignedData(new CmsProcessableInputStream(dataStream), signedStream);
                return this.Verify(signedData, cert);

            }
        }

        private bool Verify(CmsSignedData s, CalvoRia.OpenSsl.X509.Certificate expectedCert)
        {
            var certs = s.GetCertificates();
            System.Collections.IEnumerator it = s.GetSignerInfos().GetSigners().GetEnumerator();

            while (it.MoveNext())
            {
                SignerInformation signer = (SignerInformation)it.Current;

                try
                {
                    if (expectedCert == null)
                    {
                        System.Collections.IEnumerator certIt = certs.EnumerateMatches(signer.SignerID).GetEnumerator();
                        while (certIt.MoveNext())
                        {
                            Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)certIt.Current;

                            if (signer.Verify(cert.GetPublicKey()))
                            {
                                return true;
                            }
                            else
                            {

                                return false;
                            }
                        }
                    }
                    else
                    {
                        if (signer.Verify(expectedCert.GetInnerCertificate().GetPublicKey()))
                        {
                            return true;
                        }
                    }
                }
                catch (CmsException)
                {
                    return false;
                }
            }

            return false;
        }
#endregion

        #region internal  operation

        internal byte[] SignWithCertificate(Org.BouncyCastle.Cms.CmsProcessable data, X509Certificate2 certificate, X509IncludeOption include, bool detached, HashAlgorithm hashAlgorithm, bool pemFormat)
        {
            //Check certificate
            if (certificate == null)
            {
                throw new ArgumentNullException("The certificate to sign with was null");
            }


            Org.BouncyCastle.X509.X509Certificate innerCert = DotNetUtilities.FromX509Certificate(certificate);

            //Check if certificaite is eligible encrypt

            if (!certificate.HasPrivateKey)
            {
                throw new CalvoRia.OpenSsl.Exceptions.WrongPrivateKeyException("The certificate does not contains private key");
            }

            //prepare values

            PrivateKey signingkey = PrivateKey.FromBouncyCastleKey(DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private);

            CalvoRia.OpenSsl.X509.Certificate cert = new CalvoRia.OpenSsl.X509.Certificate(innerCert);

            //build chain
            System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain();
            chain.Build(certificate);

            //build chain list
            List<CalvoRia.OpenSsl.X509.Certificate> certificates = new List<CalvoRia.OpenSsl.X509.Certificate>();
            if (X509IncludeOption.ExcludeRoot.Equals(include) || X509IncludeOption.WholeChain.Equals(include))
            {
                //Load the chain
                foreach (System.Security.Cryptography.X509Certificates.X509ChainElement ele in chain.ChainElements)
                {
                    CalvoRia.OpenSsl.X509.Certificate c = new X509.Certificate(DotNetUtilities.FromX509Certificate(ele.Certificate));

                    //check if the cert is readded or something ele
                    if (X509IncludeOption.ExcludeRoot.Equals(include) && c.IsSelfSigned())
                    {
                        continue;
                    }
                    //check if we wasy to add the endpoint again
                    if (!cert.SerialNumber.Equals(c.SerialNumber))
                    {
                        certificates.Add(c);
                    }
                }
            }
            //finally add the endpoint
            if (!X509IncludeOption.None.Equals(include))
            {
                //it isnt added in any of the chains
                certificates.Add(cert);
            }

            return this.BuildSignedData(data, signingkey, cert, certificates, detached, hashAlgorithm, pemFormat, Pkcs7Options.None);
        }


        internal byte[] SignWithKey(Org.BouncyCastle.Cms.CmsProcessable data, PrivateKey key, CalvoRia.OpenSsl.X509.Certificate c, bool detached, HashAlgorithm hashAlgorithm, bool pemFormat, CalvoRia.OpenSsl.X509.Certificate[] extraCertificates = null)
        {
            List<CalvoRia.OpenSsl.X509.Certificate> certs = new List<X509.Certificate>();
            certs.Add(c);
            if (extraCertificates != null) certs.AddRange(extraCertificates);
            return this.BuildSignedData(data, key, c, certs, detached, hashAlgorithm, pemFormat, Pkcs7Options.None);

        }
        internal byte[] BuildSignedData(Org.BouncyCastle.Cms.CmsProcessable data, PrivateKey key, CalvoRia.OpenSsl.X509.Certificate cert, List<CalvoRia.OpenSsl.X509.Certificate> certsAndCrls, bool detached, HashAlgorithm hashAlgorithm, bool pemFormat, Pkcs7Options options)
        {
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();

            //generate inline Store from System.Collections.Generic.List
            List<Org.BouncyCastle.X509.X509Certificate> innerCerts = new List<Org.BouncyCastle.X509.X509Certificate>();
            foreach (CalvoRia.OpenSsl.X509.Certificate c in certsAndCrls)
            {
                innerCerts.Add(c.GetInnerCertificate());
            }

            var certsAndCrlsList = Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(innerCerts);

            if (!((options & Pkcs7Options.NoCertificates) == Pkcs7Options.NoCertificates))
            {
                gen.AddCertificates(certsAndCrlsList);
            }

            String digest = cert.GetInnerCertificate().SigAlgOid;
            if (!hashAlgorithm.Equals(HashAlgorithm.None))
            {
                digest = GetOid(hashAlgorithm);
            }
            gen.AddSigner(key.ToBouncyCastleKey(), cert.GetInnerCertificate(), digest);


            CmsSignedData signedData = gen.Generate(data, !detached);

            if (pemFormat)
            {
                return OpenSslUtil.ToPemBytes(signedData.ContentInfo);
            }
            else
            {
                return signedData.GetEncoded();
            }
        }



        #endregion

        private string EncryptionAlgorithmToOID(CmsCipherAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case CmsCipherAlgorithm.Aes128:
                    return CmsEnvelopedGenerator.Aes128Cbc;
                case CmsCipherAlgorithm.Aes192:
                    return CmsEnvelopedGenerator.Aes192Cbc;
                case CmsCipherAlgorithm.Aes256:
                    return CmsEnvelopedGenerator.Aes256Cbc;
                case CmsCipherAlgorithm.Blowfish:
                    return BlowfishOid.Id;
                case CmsCipherAlgorithm.Camellia128:
                    return CmsEnvelopedGenerator.Camellia128Cbc;
                case CmsCipherAlgorithm.Camellia192:
                    return CmsEnvelopedGenerator.Camellia192Cbc;
                case CmsCipherAlgorithm.Camellia256:
                    return CmsEnvelopedGenerator.Camellia256Cbc;
                case CmsCipherAlgorithm.Cast5:
                    return "1.2.840.113533.7.66.10";
                case CmsCipherAlgorithm.Des:
                    return DesOid.Id;
                case CmsCipherAlgorithm.Idea:
                    return "1.3.6.1.4.1.188.7.1.1.2";
                case CmsCipherAlgorithm.RC2:
                    return CmsEnvelopedGenerator.RC2Cbc;
                case CmsCipherAlgorithm.Seed:
                    return CmsEnvelopedGenerator.SeedCbc;
                case CmsCipherAlgorithm.Des3:
                    return CmsEnvelopedGenerator.DesEde3Cbc;
                case CmsCipherAlgorithm.Twofish:
                    return TwofishOid.Id;
                default:
                    throw new NotSupportedException(string.Format("The selected CMS cipher algorithm '{0}' is not yet supported in type '{1}', acceptable values are the ones defined in CalvoRia.OpenSsl.Cms.CmsCipherAlgorithm", algorithm, this.GetType().Name));
            }
        }

        internal byte[] EncryptEnvelope(Org.BouncyCastle.Cms.CmsProcessable data, List<CalvoRia.OpenSsl.X509.Certificate> certificates, CmsCipherAlgorithm algorithm, bool pemFormat)
        {

            CmsEnvelopedDataGenerator cmsEnvelopedDataGenerator = new CmsEnvelopedDataGenerator();

            foreach (CalvoRia.OpenSsl.X509.Certificate c in certificates)
            {
                cmsEnvelopedDataGenerator.AddKeyTransRecipient(c.GetInnerCertificate());

            }


            CmsEnvelopedData envelopedData = cmsEnvelopedDataGenerator.Generate(data, this.EncryptionAlgorithmToOID(algorithm));

            if (pemFormat)
            {
                return OpenSslUtil.ToPemBytes(envelopedData.ContentInfo);
            }
            else
            {
                return envelopedData.GetEncoded();

            }

        }


                
        #region Internal decryption functions

        private byte[] DecryptBytes(Stream encryptedData, PrivateKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Cannot find a suitable key.");
            }

            PemReader reader = new PemReader(new StreamReader(encryptedData));
            Object o = reader.ReadObject();

            if (o is ContentInfo)
            {
                // check if its the right type

                if (!CmsObjectIdentifiers.EnvelopedData.Id.Equals((o as ContentInfo).ContentType.Id))
                {
                    throw new CmsFormatException("This is not a Enveloped Data message");
                }

                ContentInfo info = (ContentInfo)o;
                CmsEnvelopedData cmsEnvelopedData = new CmsEnvelopedData(info);
                encryptedData = new MemoryStream((cmsEnvelopedData).GetEncoded(), false);

            }
            else
            {
                OpenSslUtil.RewindStream(encryptedData);
            }

            CmsEnvelopedDataParser dataParser = null;
            try
            {
                dataParser = new CmsEnvelopedDataParser(encryptedData);
            }
            catch (NullReferenceException)
            {
                throw new CmsFormatException("This is not a Enveloped Data message");

            }
            catch (CmsException)
            {
                throw new CmsFormatException("This is not a Enveloped Data message");
            }

            RecipientInformationStore recipientInformationStore = dataParser.GetRecipientInfos();
            String encryptionOid = dataParser.EncryptionAlgOid;
            foreach (RecipientInformation recipient in recipientInformationStore.GetRecipients())
            {
                try
                {
                    Stream stream = recipient.GetContentStream(key.ToBouncyCastleKey()).ContentStream;

                    return Streams.ReadAll(stream);

                }
                catch (CmsException)
                {
                    // This recipient isn't our private key, try the next
                }
            }

            throw new WrongPrivateKeyException("The provided key will not decrypt the contents");
        }

#endregion
    }


}
