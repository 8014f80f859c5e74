/*
 * Signs Data\Input.txt from one file stream with SHA-256 and verifies the signature over a second
 * stream of the same file. The signature is kept in a local variable between the two steps.
 */
using System.IO;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Digest
{
    public class SignVerifyStream
    {
        public static void Demo()
        {
            byte[] signature;

            OpenSslDigest digester = new OpenSslDigest();
            // Make sure to close the input streams!
            using (Stream inputStream = File.OpenRead(@"Data\Input.txt"))
            {
                signature = digester.SignStream(inputStream, @"Data\private_key.pem", HashAlgorithm.Sha256);
            }
            // A fresh stream is opened because the first one was disposed after signing.
            using (Stream inputStream = File.OpenRead(@"Data\Input.txt"))
            {
                digester.VerifyStream(inputStream, signature, @"Data\public.crt", HashAlgorithm.Sha256);
            }
        }
    }
}
