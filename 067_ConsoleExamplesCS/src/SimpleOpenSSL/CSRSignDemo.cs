/*
 * Builds a certificate signing request from a fresh RSA key and a fixed subject, then signs it
 * with that same private key and no signing certificate, saving the resulting certificate in PEM
 * form as Data\ca_cert.cert.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class CSRSignDemo
    {
        public static void Demo()
        {
            // generate private key
            KeyPair kp = OpenSslUtil.GenerateKeyPair(KeyAlgorithm.Rsa,
                KeyLength.Length2048);

            X509Name subject = new X509Name()
            {
                Name = "Contoso",
                CountryCode = "US",
                PostalAddress = "100 Sample Road, apt. 1",
                EmailAddress = "asp@contoso.example"
            };

            CertificateSigningRequest csr = OpenSslUtil.CsrCreate(subject, kp.Private);

            // 1825 days is five years of 365 days each.
            int days = 1825;

            Certificate signingCert = null;

            // self-signed
            OpenSslUtil.CsrSign(csr, signingCert,
                kp.Private,
                days,
                0,
                null,
                null).Save(@"Data\ca_cert.cert",
                true // encode with PEM
                );

        }
    }
}
