using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl; // hashing algorithm
using CalvoRia.OpenSsl.X509; // certificates
namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class SignVerifyCmsFileDetached
    {
        public SignVerifyCmsFileDetached()
        {
        }

        /// <summary>
        /// With detachedSignature true, Data\signed.dat holds only the signature. VerifyFile must
        /// therefore also be given the original Data\Input.txt.
        /// </summary>
        public static void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Create a detached signature
            bool detachedSignature = true;

            //Set up the bool paramater to true if you want to produce TEXT email signature
            bool produceTextEmailSignature = true;

            //Sign the file  - exceptions are not caught in this example
            cms.SignFile(@"Data\Input.txt", 
                @"Data\private_key.pem", 
                    @"Data\public.crt", 
                    @"Data\signed.dat", 
                    detachedSignature, 
                HashAlgorithm.Sha1, 
                    produceTextEmailSignature);

            //Verify, we just need to pass the file we want to verify, the path to the detached signature as parameter, and optionally
            //a certificate that will be used to verify the signature (instead of any certificate that 
            //may be embedded into the signature)
            bool result = cms.VerifyFile(@"Data\Input.txt", @"Data\signed.dat", (Certificate)null);
        }
    }
}
