using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.Cms
{
    public class SignVerifyCmsFile
    {
        public static void Demo()
        {
            OpenSslCms cms = new OpenSslCms();

            // The certificate is embedded in the signed output, which is what allows verification
            // without one.
            cms.SignFile(@"Data\Input.txt", @"Data\private_key.pem", @"Data\public.crt", @"Data\signed.dat",
                          false, // attached signature
                          HashAlgorithm.Sha1, true); // using the Sha1 hash - setting true to include encapsulated certificate

            // Now we verify the signed data
            cms.VerifyFile(@"Data\signed.dat", (Certificate)null);
        }
    }
}
