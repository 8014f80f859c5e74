using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class CreateCSR
    {
        public CreateCSR()
        {
        }

        public static void Demo()
        {
            // create RSA keys for the John Doe
            OpenSslRsa rsa = new OpenSslRsa();
            // The requester keeps the private key; only the CSR goes to the CA.
            KeyPair keys = rsa.GenerateRsaKeyPair(KeyLength.Length2048);

            // define X500 name (could also be for example SAN)
            Properties properties = new Properties();
            properties.CommonName = "John Doe";
            properties.Country = "US";
            properties.Organization = "Sample Company";
            properties.OrganizationalUnit = "Fringe Devision";
            properties.Locality = "Little Rock";
            properties.EmailAddress = "john.doe@company.example";

            // create and save CSR file
            CertificateSigningRequest csr = new CertificateSigningRequest(keys.Public, keys.Private, properties);

            // The CSR carries the public key and name, signed with the private key to prove
            // possession.
            csr.Save("john_doe.csr");
        }
    }
}
