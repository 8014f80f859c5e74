/*
 * Generates a 2048-bit RSA pair and builds a certificate signing request for a fixed person
 * subject from both halves, saving it as john_doe.csr in the working directory.
 */
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    public class CreateCSR
    {
        public static void Demo()
        {
            // generate private key
            CalvoRia.OpenSsl.KeyPair kp = 
                (new CalvoRia.OpenSsl.Rsa.OpenSslRsa()).GenerateRsaKeyPair(CalvoRia.OpenSsl.KeyLength.Length2048);

            // create subject of the certificate
            X509Name subject = new X509Name()
            {
                CommonName = "John Doe",
                CountryCode = "US",
                Organization = "Northwind Labs Inc",
                OrganizationUnit = "Fringe Devision",
                Locality = "Little Rock", // city
                EmailAddress = "john.doe@northwind.example"
            };

            // create CSR
            CertificateSigningRequest csr = new CertificateSigningRequest(kp.Public, kp.Private, subject);
            // CreateCertificateFromCSR runs this demo and then loads john_doe.csr, so both must
            // use the same name.
            csr.Save("john_doe.csr");
        }
    }
}
