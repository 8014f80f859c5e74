using System;
using System.Collections.Generic;
using System.IO;
using CalvoRia.OpenSsl.Exceptions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace CalvoRia.OpenSsl.X509
{
    /// <summary>
    /// Represents X509 certificate and contains all the provided functions by <c>Extended OpenSsl</c>.
    /// </summary>
    /// <seealso href="http://tools.ietf.org/html/rfc1422">RFC 1422 (PEM Certificates)</seealso>
    /// <seealso href="http://tools.ietf.org/html/rfc3280">RFC 3280 (The Internet X509 Certificate Format Profile)</seealso>
    /// <seealso href="http://tools.ietf.org/html/rfc5280">RFC5280 (Update to RFC 3280)</seealso>
    public class Certificate
    {


        /// <summary>
        /// Returns the subject reference for this certificate.
        /// </summary>
        public X509Name Subject
        {
            get
            {
                return this.subject;
            }
        }

        /// <summary>
        /// Sets the subject.
        /// </summary>
        /// <param name="subject">The new subject.</param>
        private void SetSubject(X509Name subject)
        {
            this.subject = subject;
        }

        /// <summary>
        /// Returns the issuer reference for this certificate.
        /// </summary>
        public X509Name Issuer
        {
            get
            {
                return this.issuer;
            }
        }

        /// <summary>
        /// Sets the issuer.
        /// </summary>
        /// <param name="issuer">The new issuer.</param>
        private void SetIssuer(X509Name issuer)
        {
            this.issuer = issuer;
        }

        /// <summary>
        /// Returns the serial number for this certificate.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return this.serialNumber;
            }
        }

        /// <summary>
        /// Sets the serial number.
        /// </summary>
        /// <param name="serialNumber">The new serial number.</param>
        private void SetSerialNumber(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }

        /// <summary>
        /// Returns the version number for this certificate.
        /// </summary>
        public int Version
        {
            get
            {
                return cert.Version;
            }
        }

        /// <summary>
        /// Returns the start validity date for this certificate.
        /// </summary>
        public DateTime ValidFrom
        {
            get
            {
                return cert.NotBefore;
            }
        }

        /// <summary>
        /// Returns the end validity date for this certificate.
        /// </summary>
        public DateTime ValidTo
        {
            get
            {
                return cert.NotAfter;
            }
        }

        /// <summary>
        /// Contains the subject alternative names of the certificate.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This implementation will contain alternative name as a string (up to v1.4.3.52 this was the only implementation.
        /// From v1.4.3.53 we also include the type (<see cref="SubjectAlternativeNameTypes"/>). To get the name use <c>AlternativeName.ToString() </c>.
        /// Currently only general name specified in RFC3280 will be returned.
        /// </para>
        /// <para>
        /// The length of the returned string collection must be the same as the length returned by <see cref="SubjectAlternativeNameTypes"/>.
        /// </para>
        /// </remarks>
        public List<String> SubjectAlternativeNames
        {
            get { return this.san; }
        }

        /// <summary>
        /// Contains the issuer alternative names of the certificate.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This implementation will contain alternative name as a string (up to v1.4.3.52 this was the only implementation.
        /// From v1.4.3.53 we also include the type (<see cref="IssuerAlternativeNameTypes"/>). To get the name use <c>AlternativeName.ToString() </c>.
        /// Currently only general name specified in RFC3280 will be returned.
        /// </para>
        /// <para>
        /// The length of the returned string collection must be the same as the length returned by <see cref="IssuerAlternativeNameTypes"/>.
        /// </para>
        /// </remarks>
        public List<String> IssuerAlternativeNames
        {
            get { return this.ian; }
        }

        /// <summary>
        /// Contains the subject alternative names of the certificate.
        /// </summary>
        public List<AlternativeName> SubjectAlternativeNameTypes
        {
            get { return this.sanType; }
        }

        /// <summary>
        /// Contains the issuer alternative names of the certificate.
        /// </summary>
        public List<AlternativeName> IssuerAlternativeNameTypes
        {
            get { return this.ianType; }
        }

        /// <summary>
        /// Returns the subject public key.
        /// </summary>
        /// <example>
        /// <code>
        /// Certificate cert = Certificate.Load("publicKey");
        /// PublicKey publicKey = cert.SubjectPublicKey;
        /// </code>
        /// </example>
        /// <value>The subject public key.</value>
        public PublicKey SubjectPublicKey
        {
            get
            {
                return this.publicKey;
            }
        }

        /// <summary>
        /// Sets the subject public key.
        /// </summary>
        /// <param name="publicKey">The new subject public key.</param>
        private void SetSubjectPublicKey(PublicKey publicKey)
        {
            this.publicKey = publicKey;
        }

        private X509Name subject;
        private X509Name issuer;
        private string serialNumber;
        private PublicKey publicKey;
        private X509Certificate cert;
        private PrivateKey privateKey;
        private List<AlternativeName> sanType = new List<AlternativeName>();
        private List<AlternativeName> ianType = new List<AlternativeName>();
        private List<string> san = new List<string>();
        private List<string> ian = new List<string>();

        /// <summary>
        /// Certificates representing the chain.
        /// </summary>
        internal List<Certificate> certificateChain = new List<Certificate>();

        /// <summary>
        /// Copies the subject, issuer, hex serial, alternative names and public key out of the
        /// BouncyCastle certificate, and keeps that certificate as the backing object for every
        /// later call.
        /// </summary>
        internal Certificate(X509Certificate bcCertificate)
        {

            this.SetSubject((X509Name)Properties.FromX509Name(bcCertificate.SubjectDN));
            this.SetIssuer((X509Name)Properties.FromX509Name(bcCertificate.IssuerDN));
            // Lowercase hex, matching the format the Sign methods expect.
            this.SetSerialNumber(bcCertificate.SerialNumber.ToString(16));

            // the first (index 0) in the pair is the type, the second (index 1) is the value (in this case a string with the name)
            if (bcCertificate.GetSubjectAlternativeNames() != null)
            {
                foreach (IList subjectAlternative in bcCertificate.GetSubjectAlternativeNames())
                {
                    // Each entry is a pair made of the integer GeneralName tag and the string
                    // value.
                    int nameType = (int)subjectAlternative[0];
                    string alternative = (string)subjectAlternative[1];

                    // A tag with no matching AlternativeNameType is recorded as OtherName rather
                    // than rejected.
                    AlternativeNameType alternativeType = AlternativeNameType.OtherName;
                    if (Enum.IsDefined(typeof(AlternativeNameType), nameType))
                    {
                        alternativeType = (AlternativeNameType)Enum.ToObject(typeof(AlternativeNameType), nameType);
                    }

                    // The string list and the typed list are filled in the same step, so the two
                    // keep equal length and order.
                    SubjectAlternativeNames.Add(alternative);
                    SubjectAlternativeNameTypes.Add(new AlternativeName(alternativeType, alternative));
                }
            }

            // the first (index 0) in the pair is the type, the second (index 1) is the value (in this case a string with the name)
            if (bcCertificate.GetIssuerAlternativeNames() != null)
            {
                foreach (IList issuerAlternative in bcCertificate.GetIssuerAlternativeNames())
                {
                    int nameType = (int)issuerAlternative[0];
                    string alternative = (string)issuerAlternative[1];

                    AlternativeNameType alternativeType = AlternativeNameType.OtherName;
                    if (Enum.IsDefined(typeof(AlternativeNameType), nameType))
                    {
                        alternativeType = (AlternativeNameType)Enum.ToObject(typeof(AlternativeNameType), nameType);
                    }
                    IssuerAlternativeNames.Add(alternative);
                    IssuerAlternativeNameTypes.Add(new AlternativeName(alternativeType, alternative));

                }
            }

            SetSubjectPublicKey(PublicKey.FromBouncyCastleKey(bcCertificate.GetPublicKey()));

            this.cert = bcCertificate;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CalvoRia.OpenSsl.X509.Certificate"/> class from .NET implementation of X509 certificate.
        /// </summary>
        /// <param name="cert">The .NET X509 certificate implementation.</param>
        public Certificate(System.Security.Cryptography.X509Certificates.X509Certificate cert) : this(new X509CertificateParser().ReadCertificate(cert.GetRawCertData()))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CalvoRia.OpenSsl.X509.Certificate"/> class from .NET implementation of X509 certificate. This new implementation also supports loading of private keys which are stored non-exportable.
        /// </summary>
        /// <param name="cert">The .NET X509 certificate implementation.</param>
        public Certificate(X509Certificate2 cert)
            : this(new X509CertificateParser().ReadCertificate(cert.GetRawCertData()))
        {
            // A private key is taken only when the .NET certificate carries one; otherwise
            // privateKey stays null, and the ToX509Certificate2 overloads with a password export
            // without a key.
            if (cert.PrivateKey != null)
            {
                this.privateKey = PrivateKey.Load(cert.PrivateKey);
            }
        }

        internal X509Certificate GetInnerCertificate()
        {
            return this.cert;
        }

        /// <summary>
        /// Returns the certificates representing the chain of this certificate.
        /// </summary>
        /// <returns>The certificate chain.</returns>
        public Certificate[] GetCertificateChain()
        {
            // Returns a copy, so changing the array does not alter the stored chain.
            return this.certificateChain.ToArray();
        }

        /// <summary>
        /// Adds a certificate to the chain of this certificate.
        /// </summary>
        /// <param name="cert">The certificate to add.</param>
        public void AddCertificateChainItem(Certificate cert)
        {
            this.certificateChain.Add(cert);
        }

        /// <summary>
        /// Determines if the certificate has the provided key usage.
        /// </summary>
        /// <param name="usage">The key usage to check.</param>
        /// <returns>True if the key usage is present, false otherwise.</returns>
        public bool HasKeyUsage(KeyUsages usage)
        {
            // The key usage flags come in RFC 5280 bit order; an absent extension means no usage
            // is present. Each test checks the array length before indexing, because a short array
            // means that bit is unset.
            var usages = this.cert.GetKeyUsage();
            if (usages == null)
            {
                return false;
            }

            if (KeyUsages.CrlSign.Equals(usage))
            {
                return usages.Length > 6 && usages[6];
            }

            if (KeyUsages.DataEncipherment.Equals(usage))
            {
                return usages.Length > 3 && usages[3];
            }

            if (KeyUsages.DecipherOnly.Equals(usage))
            {
                return usages.Length > 8 && usages[8];
            }

            if (KeyUsages.DigitalSignature.Equals(usage))
            {
                return usages.Length > 0 && usages[0];
            }

            if (KeyUsages.EncipherOnly.Equals(usage))
            {
                return usages.Length > 7 && usages[7];
            }

            if (KeyUsages.KeyAgreement.Equals(usage))
            {
                return usages.Length > 4 && usages[4];
            }

            if (KeyUsages.KeyCertSign.Equals(usage))
            {
                return usages.Length > 5 && usages[5];
            }

            if (KeyUsages.KeyEncipherment.Equals(usage))
            {
                return usages.Length > 2 && usages[2];
            }

            // Reached only when usage is not one of the types tested above; anything unmatched
            // gives false.
            return KeyUsages.NonRepudiation.Equals(usage) && usages.Length > 1 && usages[1];
        }

        /// <summary>
        /// Gets the key usages for this certificate. If no key usages are found - empty array is returned.
        /// </summary>
        /// <returns>The key usages.</returns>
        public KeyUsages[] GetKeyUsages()
        {
            var usages = this.cert.GetKeyUsage();
            List<KeyUsages> result = new List<KeyUsages> { };
            if (usages == null)
            {
                return result.ToArray();
            }

            // The cast assumes each KeyUsages value equals its RFC 5280 bit position, for example
            // index 5 for certificate signing.
            for (int i = 0; i < usages.Length; i++)
            {
                if (usages[i])
                {
                    result.Add((KeyUsages)i);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// ThumbPrint is a known as a shorten version of the key which is supposed to be unique for the key.
        /// </summary>
        /// <returns>The thumbprint.</returns>
        public string GetThumbprint()
        {
            // SHA-1 over the full DER encoding yields 20 bytes, which become 40 hex characters.
            var encodedCert = this.cert.GetEncoded();
            var sha1 = OpenSslDigest.Digest(HashAlgorithm.Sha1, encodedCert);
            return OpenSslUtil.ToHexString(sha1);
        }

        /// <summary>
        /// Returns the underlying instance of the public key associated with this certificate.
        /// </summary>
        /// <returns>The public key.</returns>
        public PublicKey GetPublicKey()
        {
            var publicKeyInfo = this.cert.GetPublicKey();
            return CalvoRia.OpenSsl.PublicKey.FromBouncyCastleKey(publicKeyInfo);
        }

        /// <summary>
        /// Loads the certificate from the file which has to be PEM encoded certificate.
        /// </summary>
        /// <returns>The created <see cref="T:CalvoRia.OpenSsl.X509.Certificate"/> instance.</returns>
        /// <param name="dataStream">The full path of the file. Must not be null or empty.</param>
        /// <exception cref="T:System.ArgumentNullException">fileName is null.</exception>
        /// <exception cref="T:System.ArgumentException">fileName is empty, contains one or more invalid characters, or refers to a non-file device such as `"con:"`, `"com1:"`, `"lpt1:"`, etc. in an NTFS environment.</exception>
        /// <exception cref="T:CalvoRia.OpenSsl.Exceptions.WrongPublicKeyException">If anything is wrong with the file format or the key is from another type</exception>
        /// <exception cref="T:System.ArgumentNullException"><c>certificateFile</c> is <c>null</c>.</exception>
        /// <exception cref="T:System.ArgumentException">Path is empty, contains only white spaces, contains invalid characters, refers to a device, or refers to a corrupted file.</exception>
        /// <exception cref="T:System.IO.FileNotFoundException"><c>certificateFile</c> does not reference an existing file system object.</exception>
        /// <exception cref="T:System.IO.IOException">I/O error, such as the stream being closed.</exception>
        /// <exception cref="T:System.IO.FileNotFoundException">path is invalid (for example, it is on an unmapped drive).</exception>
        /// <exception cref="T:System.IO.IOException">An I/O error, such as specifying `"FileMode.CreateNew"` when the file specified by path already exists, occured.</exception>
        /// <exception cref="T:System.Security.SecurityException">The caller does not have the required permission.</exception>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The specified path is invalid, (for example, it is on an unmapped drive).</exception>
        /// <exception cref="T:System.UnauthorizedAccessException">The access requested is not permitted by the operating system for the specified path.</exception>
        public static Certificate Load(Stream dataStream)
        {
            // Rewinding first lets a stream that has already been read, or the MemoryStream from
            // the byte[] overload, be parsed from the start.
            OpenSslUtil.RewindStream(dataStream);

            // Only the first PEM object is read. If it is not a certificate, for example a key
            // block, WrongPublicKeyException is thrown.
            var obj = new PemReader(new StreamReader(dataStream)).ReadObject();
            if (obj is X509Certificate)
            {
                return new Certificate((X509Certificate)obj);
            }
            throw new WrongPublicKeyException(StringResolver.ya(-523456339));
        }

        /// <summary>
        /// Loads the certificate from the file which has to be PEM encoded certificate.
        /// </summary>
        /// <returns>The created <see cref="T:CalvoRia.OpenSsl.X509.Certificate"/> instance.</returns>
        /// <param name="certificateFile">The full path of the file. Must not be null or empty.</param>
        /// <exception cref="T:System.ArgumentNullException">fileName is null.</exception>
        /// <exception cref="T:System.ArgumentException">fileName is empty, contains one or more invalid characters, or refers to a non-file device such as `"con:"`, `"com1:"`, `"lpt1:"`, etc. in an NTFS environment.</exception>
        /// <exception cref="T:CalvoRia.OpenSsl.Exceptions.WrongPublicKeyException">If anything is wrong with the file format or the key is from another type</exception>
        /// <exception cref="T:System.ArgumentNullException"><c>certificateFile</c> is <c>null</c>.</exception>
        /// <exception cref="T:System.ArgumentException">Path is empty, contains only white spaces, contains invalid characters, refers to a device, or refers to a corrupted file.</exception>
        /// <exception cref="T:System.IO.FileNotFoundException"><c>certificateFile</c> does not reference an existing file system object.</exception>
        /// <exception cref="T:System.IO.IOException">I/O error, such as the stream being closed.</exception>
        /// <exception cref="T:System.IO.FileNotFoundException">path is invalid (for example, it is on an unmapped drive).</exception>
        /// <exception cref="T:System.IO.IOException">An I/O error, such as specifying `"FileMode.CreateNew"` when the file specified by path already exists, occured.</exception>
        /// <exception cref="T:System.Security.SecurityException">The caller does not have the required permission.</exception>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The specified path is invalid, (for example, it is on an unmapped drive).</exception>
        /// <exception cref="T:System.UnauthorizedAccessException">The access requested is not permitted by the operating system for the specified path.</exception>
        public static Certificate Load(string certificateFile)
        {
            return Load(OpenSslUtil.LoadBytes(certificateFile));
        }

        /// <summary>
        /// Loads the certificate from the provided byte array which has to be PEM encoded certificate.
        /// </summary>
        /// <returns>The created <see cref="T:CalvoRia.OpenSsl.X509.Certificate"/> instance.</returns>
        /// <param name="certificateData">The certificate byte array.</param>
        /// <exception cref="WrongPublicKeyException">If anything is wrong with the file format or the key is from another type</exception>
        public static Certificate Load(byte[] certificateData)
        {
            // The memory stream is disposed once parsing returns; the result does not depend on
            // it.
            using (Stream stream = new MemoryStream(certificateData))
            {
                return Certificate.Load(stream);
            }
        }

        /// <summary>
        /// Creates a random 64-bit serial number.
        /// </summary>
        /// <returns>The random search alial number.</returns>
        public static string CreateRandomSearialNumber()
        {
            // Returned as lowercase hex without a prefix, for example 255 becomes "ff", because
            // the Sign methods parse serials with radix 16.
            return GenerateRandomSerial().ToString(16);
        }

        /// <summary>
        /// Uniform in the range 1 to 2^63-1 inclusive, so the serial is never zero or negative and
        /// fits in a signed 64-bit value.
        /// </summary>
        internal static BigInteger GenerateRandomSerial()
        {
            Org.BouncyCastle.Security.SecureRandom random = new Org.BouncyCastle.Security.SecureRandom();
            return BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(0x7fffffffffffffff), random);
        }

        /// <summary>
        /// Creates a root Certification Authority X509 certificate. Uses SHA256 algorithm to sign the certificate.
        /// </summary>
        /// <returns>The root CA certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <example>
        /// <code>
        /// PublicKey pk0 = PublicKey.Load(pathToPublicKey);
        /// PrivateKey pk1 = PublicKey.Load(pathToPrivateKey, password);
        /// X509Name name = new X509Name();
        /// name.Country = "US";
        /// name.CommonName = "Root CA";
        /// Certificate cert = Certificate.CreateRootCACertificate(pk0, pk1, name);
        /// </code>
        /// </example>
        /// <seealso cref="CreateRootCACertificate(PublicKey, PrivateKey, X509Name, DateTime, DateTime)"/>
        public static Certificate CreateRootCACertificate(PublicKey subjectPublicKey, PrivateKey subjectPrivateKey, X509Name subjectProperties)
        {
            // Defaults to a validity period from now until DateTime.MaxValue.
            return CreateRootCACertificate(subjectPublicKey, subjectPrivateKey, subjectProperties, DateTime.UtcNow, DateTime.MaxValue);
        }

        /// <summary>
        /// Creates a root Certification Authority X509 certificate with a validity period. Uses SHA256 algorithm to sign the certificate.
        /// </summary>
        /// <returns>The root CA certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <param name="validFrom">Specifies the date when the certificate is valid.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        public static Certificate CreateRootCACertificate(PublicKey subjectPublicKey, PrivateKey subjectPrivateKey, X509Name subjectProperties, DateTime validFrom, DateTime validTo)
        {
            // Root CAs always get this fixed usage set and a fresh random serial.
            const int usages = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyCertSign | KeyUsage.CrlSign;

            string serial = GenerateRandomSerial().ToString(16);
            AsymmetricKeyParameter subjectKey = subjectPublicKey.ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = subjectPrivateKey.ToBouncyCastleKey();

            return Sign(
                subjectKey,
                privateKey,
                subjectProperties,
                new AlternativeName[0],
                serial,
                new KeyUsage(usages),
                validFrom,
                validTo);
        }

        /// <summary>
        /// Creates a root Certification Authority X509 certificate. Uses SHA256 algorithm to sign the certificate
        /// </summary>
        /// <returns>The root CA certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateRootCACertificate(byte[] subjectPublicKey, byte[] subjectPrivateKey, X509Name subjectProperties)
        {
            return CreateRootCACertificate(subjectPublicKey, subjectPrivateKey, subjectProperties, DateTime.UtcNow, DateTime.MaxValue);
        }

        /// <summary>
        /// Creates a root Certification Authority X509 certificate with a validity period. Uses SHA256 algorithm to sign the certificate
        /// </summary>
        /// <returns>The root CA certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <param name="validFrom">Specifies the date when the certificate is valid.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateRootCACertificate(byte[] subjectPublicKey, byte[] subjectPrivateKey, X509Name subjectProperties, DateTime validFrom, DateTime validTo)
        {
            const int usages = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyCertSign | KeyUsage.CrlSign;

            string serial = GenerateRandomSerial().ToString(16);
            AsymmetricKeyParameter subjectKey = PublicKey.Load(subjectPublicKey).ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = PrivateKey.Load(subjectPrivateKey).ToBouncyCastleKey();

            return Sign(subjectKey, privateKey, subjectProperties,
                                new AlternativeName[0],
                                serial,
                                new KeyUsage(usages),
                                validFrom,
                                validTo);
        }

        /// <summary>
        /// Creates a self-signed certificate based on the provided properties and keys. Uses SHA256 algorithm to sign the certificate
        /// </summary>
        /// <returns>The self signed certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateSelfSignedCertificate(byte[] subjectPublicKey, byte[] subjectPrivateKey, X509Name subjectProperties)
        {
            var usages = new[]
            {
                KeyUsages.CrlSign, KeyUsages.DigitalSignature, KeyUsages.KeyCertSign,
                KeyUsages.NonRepudiation, KeyUsages.DataEncipherment, KeyUsages.KeyAgreement, KeyUsages.KeyEncipherment
            };

            BigInteger serial = GenerateRandomSerial();
            AsymmetricKeyParameter subjectKey = PublicKey.Load(subjectPublicKey).ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = PrivateKey.Load(subjectPrivateKey).ToBouncyCastleKey();

            // The subject key is passed as the issuer key, so the authority and subject key
            // identifiers are equal. Validity runs from now until DateTime.MaxValue.
            return Sign(subjectKey, privateKey, subjectKey, subjectProperties, subjectProperties, new AlternativeName[0], serial.ToString(16), serial.ToString(16), usages, DateTime.UtcNow, DateTime.MaxValue);
        }

        /// <summary>
        /// Creates a self-signed certificate based on the provided properties and keys. Default version number is 3. Uses SHA256 algorithm to sign the certificate
        /// </summary>
        /// <returns>The self signed certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subject">Subject properties.</param>
        /// <param name="keyUsages">Key usages - just a list like KeyUsages.KeyEncipherment | KeyUsages.KeyCertSign ... etc</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateSelfSignedCertificate(byte[] subjectPublicKey, byte[] subjectPrivateKey, X509Name subject, KeyUsages[] keyUsages, DateTime validTo)
        {
            AsymmetricKeyParameter subjectKey = PublicKey.Load(subjectPublicKey).ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = PrivateKey.Load(subjectPrivateKey).ToBouncyCastleKey();
            BigInteger serial = BigInteger.Zero;
            // A serial set on the subject is read as decimal by Convert.ToInt64 and then
            // re-encoded as hex for Sign. For example, "1000" becomes "3e8", which parses back to
            // 1000. A non-numeric value throws FormatException, and one too large for a long
            // throws OverflowException.
            if (!string.IsNullOrEmpty(subject.SerialNumber))
            {
                serial = BigInteger.ValueOf(Convert.ToInt64(subject.SerialNumber));
            }
            else
            {
                serial = GenerateRandomSerial();
            }

            return Sign(subjectKey, privateKey, subjectKey, subject, subject, new AlternativeName[0], serial.ToString(16), serial.ToString(16), keyUsages, DateTime.UtcNow, validTo);
        }

        /// <summary>
        /// Creates a self-signed certificate based on the provided properties and keys. Default version number is 3. Uses SHA256 algorithm to sign the certificate
        /// </summary>
        /// <returns>The self signed certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subject">Subject properties.</param>
        /// <param name="alternativeNames">Alternative dns names.</param>
        /// <param name="keyUsages">Key usages - just a list like KeyUsages.KeyEncipherment | KeyUsages.KeyCertSign ... etc</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateSelfSignedCertificate(byte[] subjectPublicKey, byte[] subjectPrivateKey, X509Name subject, AlternativeName[] alternativeNames, KeyUsages[] keyUsages, DateTime validTo)
        {
            AsymmetricKeyParameter subjectKey = PublicKey.Load(subjectPublicKey).ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = PrivateKey.Load(subjectPrivateKey).ToBouncyCastleKey();
            BigInteger serial = BigInteger.Zero;
            if (!string.IsNullOrEmpty(subject.SerialNumber))
            {
                serial = BigInteger.ValueOf(Convert.ToInt64(subject.SerialNumber));
            }
            else
            {
                serial = GenerateRandomSerial();
            }

            return Sign(subjectKey, privateKey, subject, alternativeNames, serial.ToString(16), new KeyUsage(254), DateTime.UtcNow, validTo);
        }

        /// <summary>
        /// Creates a self-signed certificate based on the provided properties and keys. Default version number is 3. Uses SHA256 algorithm to sign the certificate
        /// </summary>
        /// <returns>The self signed certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="subjectPrivateKey">Subject private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <example>
        /// <code>
        /// PublicKey pk1 = PublicKey.Load(pathToPublicKey);
        /// PrivateKey pk2 = PublicKey.Load(pathToPrivateKey, password);
        /// X509Name name = new X509Name();
        /// name.Country = "US";
        /// name.CommonName = "Certificate Authority";
        ///
        /// Certificate rootCA = Certificate.CreateSelfSignedCertificate(pk1, pk2, name);
        /// </code>
        /// </example>
        public static Certificate CreateSelfSignedCertificate(PublicKey subjectPublicKey, PrivateKey subjectPrivateKey, X509Name subjectProperties)
        {
            AsymmetricKeyParameter subjectKey = subjectPublicKey.ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = subjectPrivateKey.ToBouncyCastleKey();
            BigInteger serial = GenerateRandomSerial();
            return Sign(subjectKey, privateKey, subjectProperties, new AlternativeName[0],
                                    serial.ToString(16), new KeyUsage(254), DateTime.UtcNow, DateTime.MaxValue);
        }

        /// <summary>
        /// Creates a self-signed certificate based on the provided properties and keys.
        /// </summary>
        /// <returns>The self signed certificate.</returns>
        /// <example>
        /// <code>
        /// PublicKey pk1 = PublicKey.Load(pathToPublicKey);
        /// PrivateKey pk2 = PublicKey.Load(pathToPrivateKey, password);
        /// X509Name name = new X509Name();
        /// name.Country = "US";
        /// name.CommonName = "Certificate Authority";
        /// DateTime validFrom = DateTime.UtcNow;
        /// DateTime validTo = DateTime.MaxValue;
        /// KeyUsages[] usages = new[] { KeyUsages.CrlSign, KeyUsages.DigitalSignature, KeyUsages.KeyCertSign, KeyUsages.NonRepudiation, KeyUsages.DataEncipherment, KeyUsages.KeyAgreement, KeyUsages.KeyEncipherment };
        /// Certificate rootCA = Certificate.CreateSelfSignedCertificate(pk1, pk2, name, alternativeNames, true, usages, validFrom, validTo);
        /// </code>
        /// </example>
        public static Certificate CreateSelfSignedCertificate(PublicKey subjectPublicKey, PrivateKey subjectPrivateKey, X509Name subjectProperties, AlternativeName[] subjectAlternativeNames, bool isCertificateAuthority, KeyUsages[] extendedUsages, DateTime validFrom, DateTime validTo)
        {
            BigInteger serial = GenerateRandomSerial();
            return CreateCertificate(subjectPublicKey, subjectPublicKey, subjectPrivateKey, subjectProperties, subjectProperties, subjectAlternativeNames, serial.ToString(16), serial.ToString(16), isCertificateAuthority, extendedUsages, validFrom, validTo);
        }

        /// <summary>
        /// Creates X509 certificate based on the provided properties and keys.
        /// </summary>
        /// <returns>The certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="issuerPublicKey">Issuer public key.</param>
        /// <param name="issuerPrivateKey">Issuer private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <param name="issuerProperties">Issuer properties.</param>
        /// <param name="subjectAlternativeNames">Subject alternative dns names.</param>
        /// <param name="issuerSerialNumber">Issuer serial number.</param>
        /// <param name="isCertificateAuthority">If set to <c>true</c> is certificate authority.</param>
        /// <param name="extededUsages">Extended usages.</param>
        /// <param name="validFrom">Specifies the date when the certificate is valid.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateCertificate(byte[] subjectPublicKey, byte[] issuerPublicKey, byte[] issuerPrivateKey, X509Name subjectProperties, X509Name issuerProperties, AlternativeName[] subjectAlternativeNames, string issuerSerialNumber, bool isCertificateAuthority, KeyUsages[] extededUsages, DateTime validFrom, DateTime validTo)
        {
            BigInteger subjectSerial = GenerateRandomSerial();
            return CreateCertificate(subjectPublicKey, issuerPublicKey, issuerPrivateKey, subjectProperties, issuerProperties, subjectAlternativeNames, subjectSerial.ToString(16), issuerSerialNumber, extededUsages, validFrom, validTo);
        }

        /// <summary>
        /// Creates X509 certificate based on the provided properties and keys.
        /// </summary>
        /// <returns>The certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="issuerPublicKey">Issuer public key.</param>
        /// <param name="issuerPrivateKey">Issuer private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <param name="issuerProperties">Issuer properties.</param>
        /// <param name="subjectAlternativeNames">Subject alternative dns names.</param>
        /// <param name="subjectSerialNumber">Subject serial number.</param>
        /// <param name="issuerSerialNumber">Issuer serial number.</param>
        /// <param name="extendedUsages">Extended usages.</param>
        /// <param name="validFrom">Specifies the date when the certificate is valid.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateCertificate(byte[] subjectPublicKey, byte[] issuerPublicKey, byte[] issuerPrivateKey, X509Name subjectProperties, X509Name issuerProperties, AlternativeName[] subjectAlternativeNames, string subjectSerialNumber, string issuerSerialNumber, KeyUsages[] extendedUsages, DateTime validFrom, DateTime validTo)
        {
            // The issuer private key is loaded with an empty password.
            AsymmetricKeyParameter issuerKey = OpenSslUtil.ReadPublicKey(issuerPublicKey);
            AsymmetricKeyParameter issuerPrivate = OpenSslUtil.LoadPrivateKey(issuerPrivateKey, string.Empty);
            AsymmetricKeyParameter subjectKey = OpenSslUtil.ReadPublicKey(subjectPublicKey);
            return Sign(issuerKey, issuerPrivate, subjectKey, subjectProperties, issuerProperties, subjectAlternativeNames, subjectSerialNumber, issuerSerialNumber, extendedUsages, validFrom, validTo);
        }

        /// <summary>
        /// Creates X509 certificate based on the provided properties and keys.
        /// </summary>
        /// <returns>The certificate.</returns>
        /// <param name="subjectPublicKey">Subject public key.</param>
        /// <param name="issuerPublicKey">Issuer public key.</param>
        /// <param name="issuerPrivateKey">Issuer private key.</param>
        /// <param name="subjectProperties">Subject properties.</param>
        /// <param name="issuerProperties">Issuer properties.</param>
        /// <param name="subjectAlternativeNames">Subject alternative dns names.</param>
        /// <param name="subjectSerialNumber">Subject serial number.</param>
        /// <param name="issuerSerialNumber">Issuer serial number.</param>
        /// <param name="isCertificateAuthority">If set to <c>true</c> is certificate authority.</param>
        /// <param name="extendedUsages">Extended usages.</param>
        /// <param name="validFrom">Specifies the date when the certificate is valid.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateCertificate(PublicKey subjectPublicKey, PublicKey issuerPublicKey, PrivateKey issuerPrivateKey, X509Name subjectProperties, X509Name issuerProperties, AlternativeName[] subjectAlternativeNames, string subjectSerialNumber, string issuerSerialNumber, bool isCertificateAuthority, KeyUsages[] extendedUsages, DateTime validFrom, DateTime validTo)
        {
            AsymmetricKeyParameter issuerKey = issuerPublicKey.ToBouncyCastleKey();
            AsymmetricKeyParameter issuerPrivate = issuerPrivateKey.ToBouncyCastleKey();
            AsymmetricKeyParameter subjectKey = subjectPublicKey.ToBouncyCastleKey();
            return Sign(issuerKey, issuerPrivate, subjectKey, subjectProperties, issuerProperties, subjectAlternativeNames, subjectSerialNumber, issuerSerialNumber, extendedUsages, validFrom, validTo);
        }

        /// <summary>
        /// Creates a root Certification Authority X509 certificate with alternative names.
        /// </summary>
        /// <returns>The root CA certificate.</returns>
        /// <param name="certificatePublicKey">The certificate public key.</param>
        /// <param name="certificatePrivateKey">The certificate private key.</param>
        /// <param name="certificateProperties">The certificate properties.</param>
        /// <param name="alternativeNames">The alternative names.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateRootCACertificate(PublicKey certificatePublicKey, PrivateKey certificatePrivateKey, X509Name certificateProperties, AlternativeName[] alternativeNames, DateTime validTo)
        {
            AsymmetricKeyParameter subjectKey = certificatePublicKey.ToBouncyCastleKey();
            AsymmetricKeyParameter privateKey = certificatePrivateKey.ToBouncyCastleKey();
            // The serial comes back as hex, already in the form that Sign parses.
            string serial = CreateRandomSearialNumber();
            const int usages = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyCertSign | KeyUsage.CrlSign;

            return Sign(subjectKey, privateKey, certificateProperties, alternativeNames, serial, new KeyUsage(usages), DateTime.UtcNow, validTo);
        }

        /// <summary>
        /// Creates the intermediate certificate authority.
        /// </summary>
        /// <returns>The intermediate certificate authority.</returns>
        /// <param name="certificatePublicKey">Certificate public key.</param>
        /// <param name="issuerPublicKey">Issuer public key.</param>
        /// <param name="issuerPrivateKey">Issuer private key.</param>
        /// <param name="certificateProperties">Certificate properties.</param>
        /// <param name="issuerProperties">Issuer properties.</param>
        /// <param name="certificateSerialNumber">Certificate (subject) serial number.</param>
        /// <param name="issuerSerialNumber">Issuer serial number.</param>
        /// <param name="alternativeNames">Alternative names.</param>
        /// <param name="allowedCertificationPathLength">Allowed certification path length.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        /// <exception cref="ArgumentNullException">If any of the key files is null.</exception>
        /// <exception cref="ArgumentException">One or more of the key files are invalid.</exception>
        /// <exception cref="WrongKeyTypeException">One or both keys are not RSA or EC.</exception>
        public static Certificate CreateIntermediateCACertificate(PublicKey certificatePublicKey, PublicKey issuerPublicKey, PrivateKey issuerPrivateKey, X509Name certificateProperties, X509Name issuerProperties, string certificateSerialNumber, string issuerSerialNumber, AlternativeName[] alternativeNames, int allowedCertificationPathLength, DateTime validTo)
        {
            // The issuer key pair signs the certificate, and certificatePublicKey becomes the
            // subject key. The validity period starts at the current UTC time.
            AsymmetricKeyParameter subjectPublicKey = issuerPublicKey.ToBouncyCastleKey();
            AsymmetricKeyParameter subjectPrivateKey = issuerPrivateKey.ToBouncyCastleKey();
            AsymmetricKeyParameter certificate = certificatePublicKey.ToBouncyCastleKey();
            return BuildCertificateWithPathLength(subjectPublicKey, subjectPrivateKey, certificate, certificateProperties, issuerProperties, alternativeNames, certificateSerialNumber, issuerSerialNumber, allowedCertificationPathLength, DateTime.UtcNow, validTo);
        }

        /// <summary>
        /// Determines if the certificate is still valid
        /// </summary>
        /// <returns>True/false</returns>
        public bool IsValidNow { get { return cert.IsValidNow; } }

        /// <summary>
        /// Saves the certificate to a file as a PEM encoded data
        /// </summary>
        /// <param name="fileName">Full path to a file</param>
        /// <param name="pemFormat">If set to <c>true</c> the export will be in PEM format.</param>
        public void Save(string fileName, bool pemFormat = true)
        {
            // File.Create overwrites an existing file.
            using (var stream = File.Create(fileName))
            {
                this.Save(stream, pemFormat);
            }
        }

        /// <summary>
        /// Writes the certificate to the provided output stream.
        /// </summary>
        /// <param name="outputStream">Output stream to export the data.</param>
        /// <param name="pemFormat">
        /// Use <c>true</c> if you want the created document to have the PEM header "-- BEGIN CERTIFICATE-", <c>false</c> to
        /// create raw DER encoded document.
        /// </param>
        public void Save(Stream outputStream, bool pemFormat = true)
        {
            if (pemFormat)
            {
                // PEM writing adds the BEGIN/END CERTIFICATE armour; the else branch writes raw
                // DER.
                OpenSslUtil.WritePem(this.cert, outputStream);
            }
            else
            {
                var data = this.cert.GetEncoded();
                outputStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Returns the certificate in PEM format.
        /// </summary>
        /// <returns>The PEM formatted string</returns>
        public override string ToString()
        {
            return OpenSslUtil.PemString(this.cert);
        }

        /// <summary>
        /// Gets the encoded DER version of the certificate.
        /// </summary>
        /// <returns>The encoded DER version of the certificate.</returns>
        public byte[] GetEncoded()
        {
            return this.cert.GetEncoded();
        }

        /// <summary>
        /// Determines if the certificate is self-signed.
        /// </summary>
        /// <returns>True if the certificate is self-signed, false otherwise.</returns>
        public bool IsSelfSigned()
        {
            // Only proves the certificate was signed by its own subject key; the subject and
            // issuer names are not compared.
            return this.Verify(this.SubjectPublicKey);
        }

        /// <summary>
        /// Verifies the certificate using the provided public key.
        /// </summary>
        /// <returns>True if verification is successful, false otherwise (meaning the certificate is invalid or issuer public key is not correct). </returns>
        public bool Verify(PublicKey publicKey)
        {
            return this.InternalVerify(publicKey.ToBouncyCastleKey());
        }

        /// <summary>
        /// Verifies the certificate using the provided certificate object (the certificate must be loaded with a public key).
        /// </summary>
        /// <returns>True if verification is successful, false otherwise (meaning the certificate is invalid or issuer public key is not correct). </returns>
        public bool Verify(Certificate certificate)
        {
            return this.InternalVerify(certificate.GetPublicKey().ToBouncyCastleKey());
        }

        /// <summary>
        /// Verifies the certificate using the provided public key file (the certificate must be loaded with a public key).
        /// </summary>
        /// <returns>True if verification is successful, false otherwise (meaning the certificate is invalid or issuer public key is not correct). </returns>
        public bool Verify(string fileName)
        {
            var publicKey = CalvoRia.OpenSsl.PublicKey.Load(fileName);
            AsymmetricKeyParameter key = publicKey.ToBouncyCastleKey();
            return this.InternalVerify(key);
        }

        /// <summary>
        /// Verifies the certificate using the provided public key stream.
        /// </summary>
        /// <returns>True if verification is successful, false otherwise (meaning the certificate is invalid or issuer public key is not correct). </returns>
        public bool Verify(Stream keyStream)
        {
            var publicKey = CalvoRia.OpenSsl.PublicKey.Load(keyStream);
            AsymmetricKeyParameter key = publicKey.ToBouncyCastleKey();
            return this.InternalVerify(key);
        }

        /// <summary>
        /// Verifies the certificate using the provided byte array (which contains the public key).
        /// </summary>
        /// <returns>True if verification is successful, false otherwise (meaning the certificate is invalid or issuer public key is not correct). </returns>
        public bool Verify(byte[] publicKey)
        {
            AsymmetricKeyParameter key = OpenSslUtil.ReadPublicKey(publicKey);
            return this.InternalVerify(key);
        }

        /// <summary>
        /// Gets the subject key identifier of this certificate.
        /// </summary>
        /// <returns>The subject key identifier.</returns>
        public string GetSubjectKeyIdentifier()
        {
            // Returns null when the extension is absent.
            var subjectKeyIdentifier = this.cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(X509Extensions.SubjectKeyIdentifier);
            if (subjectKeyIdentifier != null)
            {
                return OpenSslUtil.ToHexString(SubjectKeyIdentifier.GetInstance(subjectKeyIdentifier.GetParsedValue()).GetKeyIdentifier());
            }

            return null;
        }

        /// <summary>
        /// Gets the authority key identifier of this certificate.
        /// </summary>
        /// <returns>The authority key identifier.</returns>
        public string GetAuthorityKeyIdentifier()
        {
            var authorityKeyIdentifier = this.cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(X509Extensions.AuthorityKeyIdentifier);
            if (authorityKeyIdentifier != null)
            {
                return OpenSslUtil.ToHexString(AuthorityKeyIdentifier.GetInstance(authorityKeyIdentifier.GetParsedValue()).GetKeyIdentifier());
            }

            return null;
        }

        /// <summary>
        /// Gets the URL of the Online Certificate Status Protocol.
        /// </summary>
        /// <returns>The URL of the Online Certificate Status Protocol.</returns>
        public string GetUrlOfOcsp()
        {

            // http://tools.ietf.org/html/rfc5280
            // id-ad-ocsp OBJECT IDENTIFIER ::= { id-ad 1 }
            const string OCSP_ID = "1.3.6.1.5.5.7.48.1"; // dotted numeric identifier of the AccessMethod

            var cert = this.cert;
            var extensionValue = cert.CertificateStructure.TbsCertificate.Extensions;
            if (extensionValue != null)
            {
                var authorityInfoAccess = cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(X509Extensions.AuthorityInfoAccess);
                if (authorityInfoAccess != null)
                {
                    AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(authorityInfoAccess.GetParsedValue());
                    AccessDescription[] descriptions = aia.GetAccessDescriptions();

                    // The first access description with the OCSP method wins; later ones are
                    // ignored.
                    foreach (AccessDescription ad in descriptions)
                    {
                        if (OCSP_ID.Equals(ad.AccessMethod.Id))
                        {
                            return ad.AccessLocation.Name.ToString();
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// URL of the certificate which is signed this one
        /// </summary>
        /// <see cref=" http://tools.ietf.org/html/rfc5280  "/>
        /// <see cref="http://tools.ietf.org/html/rfc5280#section-4.2.2.1"/>
        /// <returns>The url of ca certificate.</returns>
        public string GetUrlOfCACertificate()
        {
            const string id_ad_caIssuers = "1.3.6.1.5.5.7.48.2";

            var cert = this.cert;
            var extensionValue = cert.CertificateStructure.TbsCertificate.Extensions;
            if (extensionValue != null)
            {
                var authorityInfoAccess = cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(X509Extensions.AuthorityInfoAccess);
                if (authorityInfoAccess != null)
                {
                    var aia = AuthorityInformationAccess.GetInstance(authorityInfoAccess.GetParsedValue());
                    AccessDescription[] descriptions = aia.GetAccessDescriptions();

                    foreach (AccessDescription ad in descriptions)
                    {
                        if (id_ad_caIssuers.Equals(ad.AccessMethod.Id))
                        {
                            return ad.AccessLocation.Name.ToString();
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// URL of the Certificate Revocation list.
        /// </summary>
        /// <see cref=" http://tools.ietf.org/html/rfc5280  "/>
        /// <see cref="http://tools.ietf.org/html/rfc5280#section-4.2.1.13"/>
        /// <returns>URL to certificate revocation list.</returns>
        public string GetUrlOfCrlList()
        {
            var cert = this.cert;
            var extensionValue = cert.CertificateStructure.TbsCertificate.Extensions;
            if (extensionValue != null)
            {
                var crlDistributionPoints = cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(X509Extensions.CrlDistributionPoints);
                if (crlDistributionPoints != null)
                {
                    CrlDistPoint crldp = CrlDistPoint.GetInstance(crlDistributionPoints.GetParsedValue());
                    DistributionPoint[] distributionPoints = crldp.GetDistributionPoints();
                    // Returns the first URI, whether it appears inside a full name or as the point
                    // itself.
                    foreach (var dp in distributionPoints)
                    {
                        if (dp.DistributionPointName.Name is GeneralNames)
                        {
                            GeneralName[] gns = ((GeneralNames)dp.DistributionPointName.Name).GetNames();
                            foreach (GeneralName gn in gns)
                            {
                                if (gn.TagNo == GeneralName.UniformResourceIdentifier)
                                {
                                    return gn.Name.ToString();
                                }
                            }
                        }
                        if (dp.DistributionPointName.PointType == GeneralName.UniformResourceIdentifier)
                        {
                            return dp.DistributionPointName.ToString();
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// URL to certificate policies - we expect to find certification practice statement with format url-to-cps
        /// </summary>
        /// <see cref=" http://tools.ietf.org/html/rfc5280  "/>
        /// <see cref="http://tools.ietf.org/html/rfc5280#section-4.2.1.4"/>
        /// <returns>URL to CPS</returns>
        public string GetUrlOfCertificatePolicies()
        {
            Asn1Sequence qualifier;

            var cert = this.cert;
            var extensionValue = cert.CertificateStructure.TbsCertificate.Extensions;
            if (extensionValue != null)
            {
                var certificatePolicies = cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(X509Extensions.CertificatePolicies);
                if (certificatePolicies != null)
                {
                    CertificatePolicies cp = CertificatePolicies.GetInstance(certificatePolicies.GetParsedValue());
                    PolicyInformation[] pis = cp.GetPolicyInformation();

                    foreach (PolicyInformation pi in pis)
                    {
                        var policyQualifiers = pi.PolicyQualifiers;

                        foreach (var policyObject in policyQualifiers)
                        {
                            qualifier = policyObject as Asn1Sequence;
                            // A CPS qualifier is a two-element sequence of the qualifier
                            // identifier followed by its value; the first match wins.
                            if (qualifier != null && qualifier.Count == 2)
                            {
                                if (qualifier[0].ToString().Equals(PolicyQualifierID.IdQtCps.Id))
                                {
                                    return qualifier[1].ToString();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Signs a certificate for subjectPublicKey with the issuer key pair. Despite the parameter
        /// names, caPublicKey only feeds the authority key identifier and caPrivateKey produces the
        /// signature. Serials are hex strings; for example "3e8" parses as 1000.
        /// </summary>
        private static Certificate Sign(AsymmetricKeyParameter caPublicKey, AsymmetricKeyParameter caPrivateKey, AsymmetricKeyParameter subjectPublicKey, X509Name subjectProperties, X509Name issuerProperties, AlternativeName[] subjectAlternativeNames, string serialNumber, string issuerSerialNumber, KeyUsages[] extededUsages, DateTime validFrom, DateTime validTo)
        {
            // get the CA signing factory
            ISignatureFactory factory = GetSignatureFactory(caPrivateKey);

            // build the certificate  properties
            var generator = new X509V3CertificateGenerator();
            var authorityCertificateName = issuerProperties.ToBouncyCastle();
            var serial = new BigInteger(serialNumber, 16);

            generator.SetIssuerDN(authorityCertificateName);
            generator.SetSubjectDN(subjectProperties.ToBouncyCastle());
            generator.SetSerialNumber(serial);
            generator.SetNotAfter(validTo);
            generator.SetNotBefore(validFrom);
            generator.SetPublicKey(subjectPublicKey);

            var issuerSerial = new BigInteger(issuerSerialNumber, 16);

            AddAuthorityKeyIdentifier(generator, authorityCertificateName, caPublicKey, issuerSerial);
            AddSubjectKeyIdentifier(generator, subjectPublicKey);
            // Here BasicConstraints is always written as critical with a CA flag of false,
            // whatever the caller passed.
            AddBasicConstraints(generator, false);

            // check the usages if any and add them to the extension
            if (extededUsages != null && extededUsages.Length > 0)
            {
                AddKeyUsageExtension(generator, extededUsages);
            }

            // check the alternative names and add them to the extension
            if (subjectAlternativeNames != null && subjectAlternativeNames.Length > 0)
            {
                AddSubjectAlternativeNames(generator, subjectAlternativeNames);
            }

            return new Certificate(generator.Generate(factory));
        }

        /// <summary>
        /// Gets the CA signing factory.
        /// </summary>
        /// <returns>CA signing factory</returns>
        /// <param name="caPrivateKey">The signer private key</param>
        /// <exception cref="ArgumentException">If the provided key is wrong for the current implementation</exception>
        private static ISignatureFactory GetSignatureFactory(AsymmetricKeyParameter caPrivateKey)
        {
            ISignatureFactory factory;
            if (caPrivateKey is ECPrivateKeyParameters)
            {
                factory = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha256.ToString(), caPrivateKey);
            }
            else if (caPrivateKey is RsaPrivateCrtKeyParameters)
            {
                factory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), caPrivateKey);
            }
            else
            {
                throw new ArgumentException(StringResolver.ya(-523456299) + caPrivateKey);
            }
            return factory;
        }

        /// <summary>
        /// Issues a CA certificate whose BasicConstraints carries a path length, for example 0,
        /// which allows no further CA below it. KeyUsage is always the fixed critical set of
        /// digital signature, non-repudiation, certificate signing and CRL signing.
        /// </summary>
        internal static Certificate BuildCertificateWithPathLength(AsymmetricKeyParameter caPublicKey, AsymmetricKeyParameter caPrivateKey, AsymmetricKeyParameter subjectPublicKey, X509Name subjectProperties, X509Name issuerProperties, AlternativeName[] subjectAlternativeNames, string serialNumber, string issuerSerialNumber, int allowedCertificationPathLength, DateTime validFrom, DateTime validTo)
        {
            // get the CA signing factory
            var factory = GetSignatureFactory(caPrivateKey);

            // build the certificate  properties
            var generator = new X509V3CertificateGenerator();
            var authorityCertificateName = issuerProperties.ToBouncyCastle();
            var serial = new BigInteger(serialNumber, 16);

            generator.SetIssuerDN(authorityCertificateName);
            generator.SetSubjectDN(subjectProperties.ToBouncyCastle());
            generator.SetSerialNumber(serial);
            generator.SetNotAfter(validTo);
            generator.SetNotBefore(validFrom);
            generator.SetPublicKey(subjectPublicKey);

            var issuerSerial = new BigInteger(issuerSerialNumber, 16);
            AddAuthorityKeyIdentifier(generator, authorityCertificateName, caPublicKey, issuerSerial);
            AddSubjectKeyIdentifier(generator, subjectPublicKey);
            AddPathLengthConstraint(generator, allowedCertificationPathLength);

            // add the default usages that we always need to add
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyCertSign | KeyUsage.CrlSign));


            // check the alternative names and add them to the extension
            if (subjectAlternativeNames != null && subjectAlternativeNames.Length > 0)
            {
                AddSubjectAlternativeNames(generator, subjectAlternativeNames);
            }

            return new Certificate(generator.Generate(factory));
        }

        /// <summary>
        /// Generates a self-signed certificate authority certificate.
        /// </summary>
        /// <returns>The signed certificate</returns>
        /// <param name="subjectPublicKey">Certificate public key.</param>
        /// <param name="subjectPrivateKey">Certificate private key.</param>
        /// <param name="subjectProperties">Certificate properties.</param>
        /// <param name="subjectAlternativeNames">Alternative names.</param>
        /// <param name="serialNumber">Serial number.</param>
        /// <param name="usages">Key usages.</param>
        /// <param name="validFrom">Specifies the date when the certificate is valid.</param>
        /// <param name="validTo">Specifies the date when the certificate expires.</param>
        private static Certificate Sign(AsymmetricKeyParameter subjectPublicKey, AsymmetricKeyParameter subjectPrivateKey, X509Name subjectProperties, AlternativeName[] subjectAlternativeNames, string serialNumber, KeyUsage usages, DateTime validFrom, DateTime validTo)
        {
            // get the signing factory
            var factory = GetSignatureFactory(subjectPrivateKey);

            // build the certificate  properties
            var generator = new X509V3CertificateGenerator();
            var authorityCertificateName = subjectProperties.ToBouncyCastle();
            var serial = new BigInteger(serialNumber, 16);

            generator.SetIssuerDN(authorityCertificateName);
            generator.SetSubjectDN(subjectProperties.ToBouncyCastle());
            generator.SetSerialNumber(serial);
            generator.SetNotAfter(validTo);
            generator.SetNotBefore(validFrom);
            generator.SetPublicKey(subjectPublicKey);

            var issuerSerial = new BigInteger(serialNumber, 16);
            AddAuthorityKeyIdentifier(generator, authorityCertificateName, subjectPublicKey, issuerSerial);
            AddSubjectKeyIdentifier(generator, subjectPublicKey);
            AddBasicConstraints(generator, true);

            // add the requested usages
            generator.AddExtension(X509Extensions.KeyUsage, true, usages);

            // check the alternative names and add them to the extension
            if (subjectAlternativeNames != null && subjectAlternativeNames.Length > 0)
            {
                AddSubjectAlternativeNames(generator, subjectAlternativeNames);
            }

            return new Certificate(generator.Generate(factory));
        }

        /// <summary>
        /// Each alternative name becomes one GeneralName in input order. The extension is
        /// non-critical, and an empty array would produce an empty sequence, so callers check the
        /// length first.
        /// </summary>
        internal static void AddSubjectAlternativeNames(X509V3CertificateGenerator generator, AlternativeName[] subjectAlternativeNames)
        {
            Asn1Encodable[] subjectAlternativeNamesX509 = new Asn1Encodable[subjectAlternativeNames.Length];
            for (int i = 0; i < subjectAlternativeNames.Length; i++)
            {
                subjectAlternativeNamesX509[i] = new GeneralName(subjectAlternativeNames[i].GetProtocolCode(), subjectAlternativeNames[i].Value);
            }
            generator.AddExtension(X509Extensions.SubjectAlternativeName.Id,
                                   false,
                                   new DerSequence(subjectAlternativeNamesX509));
        }

        /// <summary>
        /// ORs the BouncyCastle KeyUsage bit for each requested usage. Duplicates are harmless, and
        /// values that match no branch add nothing. This KeyUsage extension is written as
        /// non-critical.
        /// </summary>
        internal static void AddKeyUsageExtension(X509V3CertificateGenerator generator, KeyUsages[] usages)
        {
            int x = 0;

            foreach (KeyUsages usage in usages)
            {
                if (KeyUsages.CrlSign.Equals(usage))
                {
                    x = x | KeyUsage.CrlSign;
                }

                if (KeyUsages.DataEncipherment.Equals(usage))
                {
                    x = x | KeyUsage.DataEncipherment;
                }

                if (KeyUsages.DecipherOnly.Equals(usage))
                {
                    x = x | KeyUsage.DecipherOnly;
                }

                if (KeyUsages.DigitalSignature.Equals(usage))
                {
                    x = x | KeyUsage.DigitalSignature;
                }

                if (KeyUsages.EncipherOnly.Equals(usage))
                {
                    x = x | KeyUsage.EncipherOnly;
                }

                if (KeyUsages.KeyAgreement.Equals(usage))
                {
                    x = x | KeyUsage.KeyAgreement;
                }

                if (KeyUsages.KeyCertSign.Equals(usage))
                {
                    x = x | KeyUsage.KeyCertSign;
                }

                if (KeyUsages.KeyEncipherment.Equals(usage))
                {
                    x = x | KeyUsage.KeyEncipherment;
                }

                if (KeyUsages.NonRepudiation.Equals(usage))
                {
                    x = x | KeyUsage.NonRepudiation;
                }
            }

            generator.AddExtension(X509Extensions.KeyUsage.Id,
                                   false,
                                   new KeyUsage(x));
        }

        internal static void AddBasicConstraints(X509V3CertificateGenerator generator, bool isCa)
        {
            generator.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(isCa)); // Basic Constraints
        }

        internal static void AddPathLengthConstraint(X509V3CertificateGenerator generator, int allowedCertificationPathLength)
        {
            generator.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(allowedCertificationPathLength));
        }

        internal static void AddSubjectKeyIdentifier(X509V3CertificateGenerator generator, AsymmetricKeyParameter subjectPublicKey)
        {
            // The identifier is derived from the encoded SubjectPublicKeyInfo, so the same key
            // always gives the same identifier.
            SubjectKeyIdentifier subjectKeyIdentifier = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectPublicKey));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, subjectKeyIdentifier);
        }

        /// <summary>
        /// A null key or a null DN leaves that part out of the authority key identifier; the serial
        /// is always included.
        /// </summary>
        internal static void AddAuthorityKeyIdentifier(X509V3CertificateGenerator generator, Org.BouncyCastle.Asn1.X509.X509Name issuerDN, AsymmetricKeyParameter issuerPublicKey, BigInteger issuerSerialNumber)
        {
            AuthorityKeyIdentifier keyIdentifier = new AuthorityKeyIdentifier(
                issuerPublicKey != null ? SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(issuerPublicKey) : null,
                issuerDN != null ? new GeneralNames(new GeneralName(issuerDN)) : null,
                issuerSerialNumber);

            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, keyIdentifier);
        }

        /// <summary>
        /// X509 certificate chain verification
        /// </summary>
        /// <param name="additionalCerts">A <see cref="T:List<Certificate>"/>.</param>
        /// <returns>A <see cref="CertificateVerificationResult"/>.</returns>
        public CertificateVerificationResult Verify(List<Certificate> additionalCerts)
        {

            var cert = this;

            // create a list to hold the certificates
            var certificateChain = new List<X509Certificate>();
            var trustAnchors = new List<X509Certificate>();

            // read the provided additional certificates and separate each certificate in the chain (multiple calls included)
            foreach (Certificate c in additionalCerts)
            {
                if (!c.cert.IsValidNow)
                {
                    throw new CertificateExpiredException(string.Format(StringResolver.ya(-523456264), c.SerialNumber));
                }

                // The self-signed test checks the signature against the certificate's own key, not
                // whether subject and issuer names match.
                if (c.IsSelfSigned())
                {
                    // add this certificate as a trust certificate (root certificate)
                    trustAnchors.Add(c.cert);
                }
                else
                {
                    // add the certificate to the list so we can verify it later
                    certificateChain.Add(c.cert);
                }
            }

            // add the current certificate to the list
            certificateChain.Add(cert.cert);

            PkixCertPathBuilderResult result = PerformChainVerification(cert, trustAnchors, certificateChain);

            CertificateVerificationResult results = new CertificateVerificationResult();
            List<Certificate> v = new List<Certificate>();

            // Per PKIX, the built path does not contain the trust anchor, so the root is stored
            // separately through SetRoot.
            foreach (X509Certificate c in result.CertPath.Certificates)
            {
                v.Add(new Certificate(c));

            }

            results.SetRoot(new Certificate(result.TrustAnchor.TrustedCert));
            results.certificationPath = v;

            return results;
        }

        /// <summary>
        /// Returnes .NET representation of this certificate.
        /// </summary>
        /// <remarks>
        /// The .NET X509 implementation does not load the private key of the certificate. You may also use <c>X509Certificate.ConvertToX509Certificate2</c> to get .NET X509 certificate implementation that loads the private key. On some computers this method does not necessary work correctly and may return X509Certificate without private key. Try <c>ToX509Certificate2</c> if you are not sure if the private key will be loaded.
        /// </remarks>
        /// <returns>The X509 certificate.</returns>
        public System.Security.Cryptography.X509Certificates.X509Certificate ToX509Certificate()
        {
            return DotNetUtilities.ToX509Certificate(this.cert);
        }

        /// <summary>
        /// Converts this certificate to .NET X509 certificate. If there is a private key associated with this certificate it will be loaded with the new .NET representation of the certificate.
        /// </summary>
        /// <remarks>
        /// Simple <c>ConvertToX509Certificate2</c> does not load the private key together with the certificate.
        /// </remarks>
        /// <returns>The X509 certificate with loaded private key.</returns>
        /// <param name="password">The password to protect the certificate.</param>
        public X509Certificate2 ToX509Certificate2(SecureString password)
        {
            if (this.privateKey != null)
            {
                return this.ToX509Certificate2(this.privateKey, password);
            }

            // With no private key stored, only the certificate is loaded; the password and key
            // flags are still passed.
            return new X509Certificate2(this.cert.GetEncoded(), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Converts this certificate to .NET X509 certificate. If there is a private key associated with this certificate it will be loaded with the new .NET representation of the certificate.
        /// </summary>
        /// <remarks>
        /// Simple <c>ConvertToX509Certificate2</c> does not load the private key together with the certificate.
        /// </remarks>
        /// <returns>The X509 certificate with loaded private key.</returns>
        /// <param name="privateKey">The private key to be loaded in the certificate.</param>
        /// <param name="password">The password to protect the private key.</param>
        public X509Certificate2 ToX509Certificate2(PrivateKey privateKey, SecureString password)
        {
            return PfxStore.CreateX509Certificate2(this, privateKey, password);
        }

        /// <summary>
        /// Converts this certificate to .NET X509 certificate.
        /// </summary>
        /// <remarks>
        /// This method does not load the private key of the certificate. You may also use <c>X509Certificate.ConvertToX509Certificate2</c> to get .NET X509 certificate implementation that loads the private key. On some computers this method does not necessary work correctly and may return X509Certificate without private key. Try <c>ToX509Certificate2(password)</c>.
        /// </remarks>
        /// <returns>The X509 certificate.</returns>
        public X509Certificate2 ToX509Certificate2()
        {
            return new X509Certificate2(this.cert.GetEncoded());
        }

        /// <summary>
        /// Converts this certificate to .NET X509 certificate. If there is a private key associated with this certificate it will be loaded with the new .NET representation of the certificate.
        /// </summary>
        /// <remarks>
        /// Simple <c>ConvertToX509Certificate2</c> does not load the private key together with the certificate.
        /// </remarks>
        /// <returns>The X509 certificate with loaded private key.</returns>
        /// <param name="privateKey">The private key to be loaded in the certificate.</param>
        /// <param name="password">The password to protect the private key.</param>
        public X509Certificate2 ToX509Certificate2(PrivateKey privateKey, string password)
        {
            return PfxStore.CreateX509Certificate2(this, privateKey, password);
        }

        /// <summary>
        /// Converts this certificate to .NET X509 certificate. If there is a private key associated with this certificate it will be loaded with the new .NET representation of the certificate.
        /// </summary>
        /// <remarks>
        /// Simple <c>ConvertToX509Certificate2</c> does not load the private key together with the certificate.
        /// </remarks>
        /// <returns>The X509 certificate with loaded private key.</returns>
        /// <param name="password">The password to protect the certificate.</param>
        public X509Certificate2 ToX509Certificate2(string password)
        {
            if (this.privateKey != null)
            {
                return this.ToX509Certificate2(this.privateKey, password);
            }

            return new X509Certificate2(this.cert.GetEncoded(), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Builds a PKIX path from the target up to one of the trust anchors, using only the
        /// supplied certificates as candidate intermediates. Builder failures are rethrown as
        /// CertificateVerificationException, keeping the original message and inner exception.
        /// </summary>
        private static PkixCertPathBuilderResult PerformChainVerification(Certificate cert, List<X509Certificate> trustAnchors, List<X509Certificate> certificateChain)
        {
            var targetConstraints = new X509CertStoreSelector();
            targetConstraints.Certificate = cert.cert;

            var trust = new HashSet<TrustAnchor>();
            foreach (X509Certificate c in trustAnchors)
            {
                trust.Add(new TrustAnchor(c, null));
            }

            var pkixParams = new PkixBuilderParameters(trust, targetConstraints);

            // Revocation checking is turned off, so no CRL or OCSP data is needed and a revoked
            // certificate can still produce a valid path.
            pkixParams.IsRevocationEnabled = false;

            // The intermediate store must hold the target as well as the intermediates, because
            // the target selector is matched against the stores.
            var intermediateStore = Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(certificateChain);
            pkixParams.AddStoreCert(intermediateStore);

            var builder = new PkixCertPathBuilder();

            try
            {
                return builder.Build(pkixParams);
            }
            catch (PkixCertPathBuilderException e)
            {
                throw new CertificateVerificationException(e.Message, e);
            }
        }

        /// <summary>
        /// Checks the signature over the TBS bytes with the algorithm named in the certificate
        /// itself, so the key must fit that algorithm. A key that does not match returns false.
        /// </summary>
        private bool InternalVerify(AsymmetricKeyParameter key)
        {
            var cert = this.cert;
            var tbsCert = cert.GetTbsCertificate();
            var sig = cert.GetSignature();

            ISigner signature = SignerUtilities.GetSigner(cert.SigAlgName);
            signature.Init(false, key);
            signature.BlockUpdate(tbsCert, 0, tbsCert.Length);
            return signature.VerifySignature(sig);
        }
    }
}
