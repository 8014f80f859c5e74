/*
 * Wraps a BouncyCastle PKCS#10 request together with its subject name and public key. An instance
 * comes either from the public constructor, which builds and signs a new request, or from Load,
 * which reads PEM or raw data from a file, byte array or stream. Both paths fill the request,
 * Subject and SubjectPublicKey. CertificateAuthority reads the internal request directly, and Save
 * and ToString write it out as PEM.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;


namespace CalvoRia.OpenSsl.X509
{
    public class CertificateSigningRequest
    {
        /// <summary>
        /// Internal so that CertificateAuthority can take the subject and key from it.
        /// </summary>
        internal Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest request;
        /// <summary>
        /// Used only by Load, which fills all three fields before returning.
        /// </summary>
        private CertificateSigningRequest()
        {

        }

        private X509Name _certificatePropeties;
        private PublicKey _publicKey;



        /// <summary>
        /// Generates a certificate signing request.
        /// </summary>
        public CertificateSigningRequest(PublicKey publicKey, PrivateKey privateKey, X509Name certificateProperties)
        {
            Org.BouncyCastle.Asn1.X509.X509Name name = certificateProperties.ToBouncyCastle();

            // The request is always signed as SHA-256 with RSA with no attributes, so privateKey
            // needs to be an RSA key matching publicKey.
            Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest csr = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id, name, publicKey.ToBouncyCastleKey(), null, privateKey.ToBouncyCastleKey());

            // Keeps the caller's X509Name object as given, whereas Load builds a new one from the
            // parsed subject.
            this.SetSubject(certificateProperties);
            this.SetSubjectPublicKey(publicKey);
            this.request = csr;
        }

        public X509Name Subject
        {
            get
            {
                return _certificatePropeties;
            }
        }

        private void SetSubject(X509Name properties)
        {
            _certificatePropeties = properties;
        }

        public PublicKey SubjectPublicKey
        {
            get
            {
                return _publicKey;
            }
        }

        private void SetSubjectPublicKey(PublicKey publicKey)
        {
            _publicKey = publicKey;
        }


        /// <summary>
        /// Creates new CSR by reading the `csrFile` binary data.
        /// </summary>
        /// <param name="csrFile"></param>
        /// <returns></returns>
        public static CertificateSigningRequest Load(String csrFile)
        {
            // The file stream is disposed once Load(Stream) has returned.
            using (var fStream = File.OpenRead(csrFile))
            {
                return Load(fStream);
            }
        }

        /// <summary>
        /// Creates new CSR by reading the binary <paramref name="csrData"/>
        /// </summary>
        public static CertificateSigningRequest Load(byte[] csrData)
        {
            using (var memStream = new MemoryStream(csrData))
            {
                return Load(memStream);
            }
        }

        public static CertificateSigningRequest Load(Stream csrStream)
        { 
            // The stream is rewound before reading, so a caller's earlier reads do not skip part
            // of the request.
            OpenSslUtil.RewindStream(csrStream);

            string content;
            {
                // The reader is not disposed, because disposing a StreamReader closes its stream,
                // and the stream is needed again for the raw-data fallback.
                StreamReader reader = new StreamReader(csrStream, System.Text.Encoding.UTF8);
                content = reader.ReadToEnd();
            }

            Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest csr = null;

            // Read the CSR file as string. If it has '-----BEGIN CERTIFICATE REQUEST-----' we parse it with PemReader. Otherwise it is raw data
            if (content.Contains("-----BEGIN CERTIFICATE REQUEST-----"))
            {
                Object obj = new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(content)).ReadObject();

                if (obj is Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest)
                {
                    csr = obj as Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest;
                }
                else
                {
                    // The PEM text held some other object, so the original bytes are parsed
                    // directly as a request instead.
                    OpenSslUtil.RewindStream(csrStream);
                    csr = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(csrStream);
                }
            }
            else
            {
                OpenSslUtil.RewindStream(csrStream);
                csr = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(csrStream);
            }

            // The subject is converted through Properties.FromX509Name and cast to X509Name.
            var props = (X509Name)Properties.FromX509Name(csr.GetCertificationRequestInfo().Subject);
            var key = PublicKey.FromBouncyCastleKey(csr.GetPublicKey());

            var certSigningRequest = new CertificateSigningRequest();
            certSigningRequest.SetSubject(props);
            certSigningRequest.SetSubjectPublicKey(key);
            certSigningRequest.request = csr;

            return certSigningRequest;
        }

        public void Save(string fileName)
        {
            using (var file = File.Create(fileName))
            {
                Save(file);
            }
        }

        public void Save(Stream outputStream)
        { 
            OpenSslUtil.WritePem(this.request, outputStream);
        }

        /// <summary>
        /// Declared with new, so this PEM text is returned only when the call is made through a
        /// CertificateSigningRequest reference. Through an object reference, the default ToString
        /// runs instead.
        /// </summary>
        public new string ToString()
        {
            return OpenSslUtil.PemString(this.request);
        }
    }
}
