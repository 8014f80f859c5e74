/*
 * Generates a 2048-bit RSA pair, creates a self-signed certificate for a fixed subject, and writes
 * three PEM files: the certificate, the public key read back from the certificate, and the
 * generated private key.
 */
using CalvoRia.OpenSsl.X509;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.X509
{
    public class CreateSelfSignedCertificate
    {
        public void Demo()
        {
            // generate a key pair
            KeyPair kp = (new OpenSslRsa()).GenerateRsaKeyPair(KeyLength.Length2048);
            // subject parameters
            X509Name subject = new X509Name()
            {
                CommonName = "John Doe",
                CountryCode = "US",
                Organization = "Northwind Labs Inc",
                OrganizationUnit = "Fringe Devision",
                Locality = "Little Rock",
                EmailAddress = "john.doe@northwind.example"
            };
            // create a self-signed certificate
            Certificate selfCert = Certificate.CreateSelfSignedCertificate(kp.Public, kp.Private,
                subject);
            // save it
            bool withPemArmor = true;
            selfCert.Save("selfsigned.crt",
                withPemArmor);
            // This public key is taken from the certificate rather than from kp.Public, so
            // certkey.pem holds what the certificate itself carries.
            selfCert.GetPublicKey().Save("certkey.pem", withPemArmor);
            kp.Private.Save("privatekey.pem", withPemArmor);

        }
    }
}
