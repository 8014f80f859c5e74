using System.IO;
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl; // hashing algorithm
using CalvoRia.OpenSsl.X509; // certificates

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class SignVerifyCmsStream
    {
        public SignVerifyCmsStream()
        {
        }

        /// <summary>
        /// Streams replace file paths. Nesting the using blocks closes all four streams, including
        /// flushing signed.dat, before it is reopened for verification.
        /// </summary>
        public static void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Set up the bool paramater to true if you want to produce TEXT email signature
            bool produceTextEmailSignature = true;

            //Sign the file  - exceptions are not caught in this example
            using (Stream plainInput = File.OpenRead(@"Data\Input.txt")) {
                using ( Stream encodedKey = File.OpenRead(@"Data\private_key.pem")) {
                    using ( Stream cert = File.OpenRead(@"Data\public.crt")) {
                        using ( Stream fileOutput = File.Create(@"Data\signed.dat")) {
                            // false means not detached, so VerifyStream below needs only the
                            // signed stream.
                            cms.SignStream(plainInput,
                                encodedKey,
                                cert,
                                fileOutput,
                                false,
                                HashAlgorithm.Sha1,
                                produceTextEmailSignature);
                        }
                    }
                }
            }

            //Verify
            using ( Stream fileInput = File.OpenRead(@"Data\signed.dat"))
            {
                // Passing a null Certificate makes verification use the certificate embedded in
                // the signature, as described in the file-based demos.
                bool result = cms.VerifyStream(fileInput, (Certificate)null);
            }

        }
    }
}
