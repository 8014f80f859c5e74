using System;

using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    /// <summary>
    /// Issues an end-entity certificate by signing a freshly created CSR with the root CA.
    /// </summary>
    public class CreateCertificateFromCSR
    {
        // generate a valid serial number for your certificate
        private static long GetNextId()
        {
            return 1000;
        }

        public static void Demo()
        {
            // create a CA certificate - CA_Cert.Demo()
            CreateCACertificate.Demo();

            // load the ca certificate
            Certificate caCert = Certificate.Load("cacert.crt");
            // load the ca key
            CalvoRia.OpenSsl.PrivateKey caKey = CalvoRia.OpenSsl.PrivateKey.Load("caprivate.key");

            // create a certificate authority object
            CertificateAuthority ca = new CertificateAuthority(caCert,caKey);
            // set the CA Urls (highly recommended)
            ca.UrlOfCACertificate = "https://myca.example/myca.crt";
            ca.UrlOfCertificatePolicies = "https://myca.example/terms";
            ca.UrlOfCrlList = "https://myca.example/crl.list";
            ca.UrlOfOcsp = "https://myca.example/ocsp";

            // create a key pair, a Certificate Signing Request - CreateCSR
            CreateCSR.Demo();
            // load the CSR
            CertificateSigningRequest csr = 
                CalvoRia.OpenSsl.X509.CertificateSigningRequest.Load("john_doe.csr");

            // get new serial number
            long id = GetNextId();
            // sign the certificate for a year
            Certificate newCert = ca.CreateCertificate(csr, // csr
                id,  // serial number
                DateTime.UtcNow.AddYears(1) // valid for 1 year
                );
            // save it
            newCert.Save("john_doe.cert",  // path
                true); // with PEM armor
        }

    }
}
