using System.Linq;

using CalvoRia.OpenSsl; // the DLL
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.RSA
{
    /// <summary>
    /// Signs a string and then verifies that Base64 signature with the public key.
    /// </summary>
    class RsaVerifyString
    {
        public static void Demo()
        {
            OpenSslRsa osf = new OpenSslRsa();

            // sometimes you may need the base64 encoded signature
            string b64Signature = osf.SignString("Hello world", // the string to be signed
                @"Data\private_key.pem", // your private key used for signing
                HashAlgorithm.Sha256, // MD2, MD5, SHA-1, RIPEMD-160, SHA-256, SHA-384, and SHA-512.
                true, // base64 encode
                true); // mime encode

            // the result from the SignString will be the b64Signature parameter here
            osf.VerifyString("Hello world", // the string to be checked
                b64Signature, // signature base64 encoded
                @"Data\public_key.pem", // public key from the party that "signed" the string
                HashAlgorithm.Sha256); // it may be MD2, MD5, SHA-1, RIPEMD-160, SHA-256, SHA-384, and SHA-512.

        }
    }
}
