using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl; // hashing algorithm
using CalvoRia.OpenSsl.X509; // certificates

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class SignVerifyCmsFile
    {
        public SignVerifyCmsFile()
        {
        }

        /// <summary>
        /// Signs without detaching (false), so Data\signed.dat carries the content and VerifyFile
        /// needs only that file.
        /// </summary>
        public static void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Set up the bool paramater to true if you want to produce TEXT email signature
            bool produceTextEmailSignature = true;

            //Sign the file  - exceptions are not caught in this example
            cms.SignFile(@"Data\Input.txt", 
                    @"Data\private_key.pem", 
                    @"Data\public.crt", 
                    @"Data\signed.dat", 
                    false, 
                HashAlgorithm.Sha1, 
                    produceTextEmailSignature);

            //Verify, we just need to pass the signed file and optionally
            //a certificate that will be used to verify the signature (instead of any certificate that 
            //may be embedded into the signature)
            bool result = cms.VerifyFile(@"Data\signed.dat", (Certificate)null);
        }
    }
}
