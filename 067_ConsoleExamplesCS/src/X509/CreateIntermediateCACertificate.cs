using System;

using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    /// <summary>
    /// Issues an intermediate CA certificate signed by the root CA for a public key read from
    /// intermediate.pub.
    /// </summary>
    public class CreateIntermediateCACertificate
    {
        public static void Demo()
        {
            // create a CA certificate - CA_Cert.Demo()
            CreateCACertificate.Demo();

            // load the ca certificate
            Certificate caCert = Certificate.Load("cacert.crt");
            // load the ca key
            CalvoRia.OpenSsl.PrivateKey caKey = CalvoRia.OpenSsl.PrivateKey.Load("caprivate.key");

            // create a certificate authority object
            CertificateAuthority ca = new CertificateAuthority(caCert, caKey);
            // set the CA Urls (highly recommended)
            ca.UrlOfCACertificate = "https://myca.example/myca.crt";
            ca.UrlOfCertificatePolicies = "https://myca.example/terms";
            ca.UrlOfCrlList = "https://myca.example/crl.list";
            ca.UrlOfOcsp = "https://myca.example/ocsp";

            // load the public key for the new cert
            CalvoRia.OpenSsl.PublicKey publicKey = CalvoRia.OpenSsl.PublicKey.Load("intermediate.pub");

            // create subject of the certificate
            Properties subject = new Properties("My Intermediate CA");

            // create alternative names
            AlternativeName[] altNames = new AlternativeName[]{
				new AlternativeName(AlternativeNameType.DnsName,"myintermca.example")
			};

            // how many dependent certificates you can issue
            // when pathLenConstraint == 0 --> no more intermediate certificates can be issued, only end certificates (unlimited)
            // path len is 3 -> max 3x intermediate CA + 1xCA = 4x intermediate certificates + unlimited end certificates
            int pathLenConstraint = 0;

            // Uses a random serial number, so repeated runs do not reuse one; the certificate
            // expires five years from now in UTC.
            Certificate newCert = ca.CreateIntermediateCACertificate(publicKey,
                (X509Name)subject,
                Certificate.CreateRandomSearialNumber(), // serial number 
                altNames, // alt names
                pathLenConstraint, // pathen length
                DateTime.UtcNow.AddYears(5) // valid for 5 years
                );
            // save it
            newCert.Save("interm.cert",  // path 
                true); // encode with PEM
        }
    }
}
