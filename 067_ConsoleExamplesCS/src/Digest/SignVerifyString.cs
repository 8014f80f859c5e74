/*
 * Signs "Hello world" with SHA-256 twice, once as raw bytes and once as hex text, then verifies
 * only the raw signature.
 */
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Digest
{
    public class SignVerifyString
    {
        public static void Demo()
        {
            string toSign = "Hello world";

            OpenSslDigest digester = new OpenSslDigest();

            byte[] signature = digester.SignStringRaw(toSign, @"Data\private_key.pem", HashAlgorithm.Sha256);

            bool returnHex = true; // instead of raw binary signature we can use the HEX string representation
            var signatureHex = digester.SignString(toSign, @"Data\private_key.pem", HashAlgorithm.Sha256, returnHex, true);

            // VerifyString takes the byte array from SignStringRaw, not signatureHex.
            digester.VerifyString(toSign, signature, @"Data\public.crt", HashAlgorithm.Sha256);
        }
    }
}
