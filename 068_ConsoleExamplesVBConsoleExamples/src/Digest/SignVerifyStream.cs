using CalvoRia.OpenSsl; //general functions
using System.IO;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Digest
{
    public class SignVerifyStream
    {
        public SignVerifyStream()
        {
        }

        public static void Demo()
        {
            //Create a OpenSslDigest instance
            OpenSslDigest openSsl = new OpenSslDigest();

            // Declared outside the first using so the signature stays available after the input
            // stream is closed.
            byte[] signedBytes;

            // Open the source stream for read
            using (Stream fileInput = File.OpenRead(@"Data\Input.txt"))
            {

                //Sign using a private key file in Pem format and the SHA256 algorithm
                signedBytes = openSsl.SignStream(fileInput,
                        @"Data\private_key.pem",
                    HashAlgorithm.Sha256);
            }

            //Verify, we supply our original data, the signature that was returned by the SignStream method,
            //the certificate and the same digest algorithm as we used above
            using (Stream fileInput = File.OpenRead(@"Data\Input.txt"))
            {
                // A fresh stream is opened because the first one was read to its end while
                // signing.
                bool result = openSsl.VerifyStream(fileInput, signedBytes,
                    @"Data\public.crt",
                    HashAlgorithm.Sha256);
            }
        }
    }
}
