/*
 * Creates a 2048-bit RSA key, saves its private half to Data, then builds a certificate signing
 * request for a fixed subject signed with that key and saves it as Data\cert_request.csr.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class CSRCreateDemo
    {
        public static void Demo()
        {
            // generate private key
            KeyPair kp = OpenSslUtil.GenerateKeyPair(KeyAlgorithm.Rsa, KeyLength.Length2048);
            // save it also
            bool withPemArmor = true;
            kp.Private.Save(@"Data\request_private_key.pem", withPemArmor);

            X509Name subject = new X509Name()
            {
                Name = "Contoso",
                CountryCode = "US",
                PostalAddress = "100 Sample Road, apt. 1",
                EmailAddress = "asp@contoso.example"
            };

            // CsrCreate receives only the private key, and the request is saved without a PEM
            // flag.
            OpenSslUtil.CsrCreate(subject, // subject of the request
                kp.Private // private key to use for signing
                ).Save(@"Data\cert_request.csr");
        }
    }
}
