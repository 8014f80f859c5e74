using System.Security.Cryptography.X509Certificates;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.Cms
{
    public class SignVerifyCmsFileDetached
    {
        public static void Demo()
        {
            OpenSslCms cms = new OpenSslCms();

            bool detachedSignature = true;

            HashAlgorithm hash = HashAlgorithm.Sha256;
            bool certificateID = true;

            // generate a signature
            cms.SignFile(@"Data\Input.txt", @"Data\private_key.pem", @"Data\public.crt", @"Data\signed.dat", detachedSignature, hash, certificateID);

            // Now Suppose that we receive a signature and wish to verify it
            // In this scenario the file we put for verification is the "Input.txt" which is the original content (data).

            cms.VerifyFile(@"Data\Input.txt", @"Data\signed.dat", (Certificate)null);

        }
    }
}
