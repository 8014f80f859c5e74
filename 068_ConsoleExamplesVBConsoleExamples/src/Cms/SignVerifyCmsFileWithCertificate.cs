using CalvoRia.OpenSsl; // access OpenSsl keys and certificates
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl.X509; //access OpenSsl certificates

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class SignVerifyCmsFileWithCertificate
    {
        public SignVerifyCmsFileWithCertificate()
        {
        }

        /// <summary>
        /// Same as signing with file paths, but the key and certificate are loaded once as objects,
        /// which could then be reused.
        /// </summary>
        public static void Demo()
        {
            // First load the key and the certificate using the key and cert file. DER or PEM formats are supported
            PrivateKey privateKey = PrivateKey.Load(@"Data\private_key.pem");
            // The certificate must match privateKey for the signature to verify.
            Certificate cert = Certificate.Load(@"Data\public.crt");


            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Set up the bool paramater to true if you want to produce TEXT email signature
            bool produceTextEmailSignature = true;

            //Sign the file  - exceptions are not caught in this example
            cms.SignFile(@"Data\Input.txt",
                privateKey,
                cert,
                @"Data\signed.dat", 
                false, 
                HashAlgorithm.Sha1,
                produceTextEmailSignature);

            //Verify
            bool result = cms.VerifyFile(@"Data\signed.dat", (Certificate)null);
        }
    }
}
