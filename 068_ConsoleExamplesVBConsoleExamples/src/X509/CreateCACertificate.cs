using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class CreateCACertificate
    {
        public CreateCACertificate()
        {
        }

        public static void Demo()
        {
            // create RSA keys for the CA
            OpenSslRsa rsa = new OpenSslRsa();
            // The same key pair is both the certificate subject key and the key that signs it,
            // since the CA is a root.
            KeyPair keys = rsa.GenerateRsaKeyPair(KeyLength.Length2048);

            // define X500 name (could also be for example SAN)
            Properties properties = new Properties();
            properties.CommonName = "My CA";
            properties.Country = "US";
            properties.Organization = "My CA company";
            properties.OrganizationalUnit = "Certificate Authority";
            properties.Locality = "My towm";
            properties.EmailAddress = "office@myca.com";

            // optionaly we can define X509 extensions
            AlternativeName[] extensions = new AlternativeName[] { new AlternativeName(AlternativeNameType.DnsName, "myca.com") };

            // create and save CA certifcate
            Certificate ca = Certificate.CreateRootCACertificate(keys.Public, keys.Private, properties);

            // The second argument asks for PEM output.
            ca.Save("cacert.crt", true);

            // at first you need to save somewhere also the CAs private key
            // it will be needed to create new certificates on behalf of the CA
            keys.Private.Save("caprivate.key", true);
        }
    }
}
