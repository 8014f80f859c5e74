using System;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class CreateCertificateFromCSR
    {
        public CreateCertificateFromCSR()
        {
        }

        // usually database identity column, can start from 1000 or any high number
        private static long GetNextId()
        {
            // Every call returns the same value, so all certificates issued here share serial
            // 1000.
            return 1000;
        }

        public static void Demo()
        {
            // will generate and save cacert.crt and caprivate.key
            CreateCACertificate.Demo();

            // Certificate Authority Certificate
            Certificate caCert = Certificate.Load("cacert.crt");

            // Private Key of the Certificate Authority Certificate
            PrivateKey caKey = PrivateKey.Load("caprivate.key");

            // this is needed to sign new certificates on behalf of the CA
            CertificateAuthority authority = new CertificateAuthority(caCert, caKey);

            // we can specify our own values
            authority.UrlOfCACertificate = "https://myca/myca.crt";
            // These URLs go into certificates issued by this authority and are what
            // CertificateProperties reads back.
            authority.UrlOfCertificatePolicies = "https://myca/terms";
            authority.UrlOfCrlList = "https://myca/crl.list";
            authority.UrlOfOcsp = "https://myca/ocsp";

            // create Certificate Signing Request
            CreateCSR.Demo();

            // load he CSR
            CertificateSigningRequest csr = CertificateSigningRequest.Load("john_doe.csr");

            // lets have our fake Serial Number
            long serialNumber = GetNextId();

            // create X509 version 3 user certificate that will be valid for one year, 
            // again we can specify X509 extensions like in any other similar call
            Certificate userCert = authority.CreateCertificate(csr, serialNumber, DateTime.UtcNow.AddYears(1));

            // save the user certificate
            userCert.Save("john_doe.cert", true);
        }
    }
}
