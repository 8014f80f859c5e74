using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class CreateSelfSignedCertificate
    {
        public CreateSelfSignedCertificate()
        {
        }

        public void Demo()
        {
            // create RSA keys 
            OpenSslRsa rsa = new OpenSslRsa();
            // The same key pair is used both for the subject and for signing, which makes the
            // certificate self signed.
            KeyPair keys = rsa.GenerateRsaKeyPair(KeyLength.Length2048);

            // define X500 name
            Properties properties = new Properties();
            properties.CommonName = "John Doe";
            properties.Country = "US";
            properties.Organization = "Sample Company";
            properties.OrganizationalUnit = "Fringe Devision";
            properties.Locality = "Little Rock";
            properties.EmailAddress = "john.doe@company.example";

            // and then create & save the self signed certificate
            // optionaly you can save public key from the cert with cert.GetPublicKey().Save(file, pem);
            Certificate cert = Certificate.CreateSelfSignedCertificate(keys.Public, keys.Private, properties);

            // as with all keys and certificate we can save them in DER or PEM format
            bool convertToPem = true;
            // With convertToPem set to true, all three files are written as PEM text.
            cert.Save("selfsigned.crt", convertToPem);
            cert.GetPublicKey().Save("certkey.pem", convertToPem);
            // The private key is written out here; the public key file above holds only the public
            // part.
            keys.Private.Save("privatekey.pem", convertToPem);
        }
    }
}
