using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.Cms
{
    public class SignVerifyCmsFileWithCertificate
    {
        public static void Demo()
        {

            // Let's load the certificate and private key by ourselves
            // read the keys in advance and pass them as objects directly not locations on disk
            PrivateKey pk = PrivateKey.Load(@"Data\private_key.pem");
            Certificate signingCert = Certificate.Load(@"Data\public.crt");

            OpenSslCms cms = new OpenSslCms();

            // the method will know that the objects are Certificate & PrivateKey instances
            cms.SignFile(@"Data\Input.txt", pk, signingCert, @"Data\signed.dat",
                        false, // attached signature
                        HashAlgorithm.Sha1, true); // using the Sha1 hash - setting true to include encapsulated certificate

            // Passing null works because the certificate was embedded in signed.dat during
            // signing.
            cms.VerifyFile(@"Data\signed.dat", (Certificate)null);
        }
    }
}
