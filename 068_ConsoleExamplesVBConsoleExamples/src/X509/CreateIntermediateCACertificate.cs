using System;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class CreateIntermediateCACertificate
    {
        public CreateIntermediateCACertificate()
        {
        }

        public static void Demo()
        {
            // CA is your company Certificate Authority that we will use to sign the authority certificate of the new CA
            CreateCACertificate.Demo();

            Certificate caCert = Certificate.Load("cacert.crt");
            // The root CA key signs the intermediate certificate below.
            PrivateKey caKey = PrivateKey.Load("caprivate.key");

            CertificateAuthority authority = new CertificateAuthority(caCert, caKey);

            // we can specify our own values
            authority.UrlOfCACertificate = "https://myca.com/myca.crt";
            authority.UrlOfCertificatePolicies = "https://myca.com/terms";
            authority.UrlOfCrlList = "https://myca.com/crl.list";
            authority.UrlOfOcsp = "https://myca.com/ocsp";

            // let's load the public key of the new authority certificate, 
            // if you need to create the keypair use the Rsa class as demonstrated before
            PublicKey publicKey = PublicKey.Load("intermediate.pub");

            // this time lets construct the properties object so it is versatile as possible
            Properties properties = new Properties("My Intermediate CA");

            // optionaly we can define X509 extensions
            AlternativeName[] extensions = new AlternativeName[] { new AlternativeName(AlternativeNameType.DnsName, "myintermca.com") };

            // pathlen defines how many intermediate CAs can generate other intermediate certificates
            int pathlen = 0;

            // now create and save the new intermediate CA certificate
            Certificate interca = authority.CreateIntermediateCACertificate(publicKey, properties, Certificate.CreateRandomSearialNumber(), extensions, pathlen, DateTime.UtcNow.AddYears(5));
            interca.Save("interm.cert", true);
        }
    }
}
