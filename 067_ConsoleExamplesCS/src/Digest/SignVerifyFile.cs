using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Digest
{
    public class SignVerifyFile
    {
        public static void Demo()
        {
            // Input.txt must be unchanged between signing and verifying, and both steps must use
            // the same hash algorithm.
            OpenSslDigest digester = new OpenSslDigest();

            // We sign the file with our private key in PEM format. The resulting signature is saved in "signature.sig"
            digester.SignFile(@"Data\Input.txt", @"Data\private_key.pem", @"Data\signature.sig", HashAlgorithm.Sha256);

            // Check if the signature is valid using the certificate "public.crt" containing the public key
            digester.VerifyFile(@"Data\Input.txt", @"Data\signature.sig", @"Data\public.crt", HashAlgorithm.Sha256);
        }
    }
}
