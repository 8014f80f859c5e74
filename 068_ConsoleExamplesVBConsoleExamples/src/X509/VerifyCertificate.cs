using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class VerifyCertificate
    {
        public VerifyCertificate()
        {
        }

        public void Demo()
        {
            // this does create Ca certificate ("cacert.crt" file), 
            // user certificate sss request (CSR) file first ("john_doe.csr") and the 
            // user certificate ("john_doe.cert") on behalf of the Ca
            CreateCACertificate.Demo();
            // The order matters: CreateCertificateFromCSR loads files from the two calls before
            // it.
            CreateCSR.Demo();
            CreateCertificateFromCSR.Demo();

            // load John Doe certficate
            Certificate userCert = Certificate.Load("john_doe.cert");

            // here we can verify if the certificate has been issued by the 
            // CA all we need to Verify user certificate with the CA certificate
            bool verified = userCert.Verify("cacert.crt");
        }
    }
}
