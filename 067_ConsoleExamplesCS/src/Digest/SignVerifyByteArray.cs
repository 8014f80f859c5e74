/*
 * Signs three bytes with the private key using SHA-256 and verifies the signature with the
 * certificate's public key.
 */
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Digest
{
    public class SignVerifyByteArray
    {
        public void Demo()
        {
            OpenSslDigest digester = new OpenSslDigest();
            byte[] toSign = new byte[] { 1, 2, 3 };
            byte[] signature = digester.SignBytes(toSign, @"Data\private_key.pem", HashAlgorithm.Sha256);
            // Verification uses the same hash algorithm as signing.
            digester.VerifyBytes(toSign, signature, @"Data\public.crt", HashAlgorithm.Sha256);
        }
    }
}
