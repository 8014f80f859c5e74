/*
 * Generates a 2048-bit RSA pair, creates a root CA certificate for a fixed subject, and saves it
 * as cacert.crt and the private key as caprivate.key. CreateCertificateFromCSR,
 * CreateIntermediateCACertificate, PfxStoreCreate and VerifyCertificate run this demo first, then
 * load both files.
 */
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    public class CreateCACertificate
    {
        public static void Demo()
        {
            // generate a key pair
            CalvoRia.OpenSsl.KeyPair kp = (new CalvoRia.OpenSsl.Rsa.OpenSslRsa()).GenerateRsaKeyPair(CalvoRia.OpenSsl.KeyLength.Length2048);
            // subject parameters
            X509Name subject = new X509Name()
            {
                CommonName = "My CA",
                CountryCode = "US",
                Organization = "My CA company",
                OrganizationUnit = "Certificate Authority",
                Locality = "San Diego",
                EmailAddress = "office@myca.example"
            };
            // create a self-signed certificate
            Certificate certificate = Certificate.CreateRootCACertificate(kp.Public, kp.Private,subject);
            // save it
            certificate.Save("cacert.crt", true);
            // also save the private key
            kp.Private.Save("caprivate.key", true);
        }
    }
}
