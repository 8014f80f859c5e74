using System;
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl; // hashing algorithm
using CalvoRia.OpenSsl.X509; // certificates

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class SignVerifyCmsString
    {
        public SignVerifyCmsString()
        {
        }

        /// <summary>
        /// SignString takes the key and certificate file paths. VerifyString needs the original
        /// text because it is given separately.
        /// </summary>
        public static void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //The key source.
            String keyString = @"Data\private_key.pem";

            //A cert
            String certString = @"Data\public.crt";

            //Something to sign
            String stringToSign = "Hello World";

            //Indeed, produce TEXT email signature stuff
            bool produceTextEmailSignature = true;

            //Set up the digest to use
            HashAlgorithm digestAlgorithm = HashAlgorithm.Sha256;

            //Sign the string  - exceptions are not caught in this example
            String signed = cms.SignString(stringToSign, keyString, certString, produceTextEmailSignature, digestAlgorithm);

            //Verify
            bool result = cms.VerifyString(stringToSign, signed, (Certificate)null);
            
        }
    }
}
