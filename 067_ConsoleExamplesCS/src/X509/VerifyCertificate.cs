using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    /// <summary>
    /// Builds the CA, CSR and issued certificate, then checks the issued certificate against the
    /// CA.
    /// </summary>
    public class VerifyCertificate
    {
        public void Demo()
        {
            // create CA certificate
            CreateCACertificate.Demo();
            // Create a new Client Certificate Signing Request 
            CreateCSR.Demo();
            // sign the CSR
            CreateCertificateFromCSR.Demo();
            // load the signed certificate
            Certificate cert = Certificate.Load("john_doe.cert");
            // verify it using the CA certificate
            cert.Verify("cacert.crt"); // this will not throw exception, means verification OK

        }
    }
}
