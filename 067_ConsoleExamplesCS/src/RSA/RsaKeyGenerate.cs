/*
 * Generates a 2048-bit RSA key pair through RsaKeyPair and saves its halves as Data\public_key.pem
 * and Data\private_key.pem, the same paths the RSA, SimpleOpenSSL and Smime demos load, with the
 * base64 flag set.
 */
using CalvoRia.OpenSsl; // the DLL
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.RSA
{
    class RsaKeyGenerate
    {
        /// <summary>
        /// RSA Key Generate
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            OpenSslRsa osf = new OpenSslRsa();
            RsaKeyPair keyPair = RsaKeyPair.GenerateKeyPair(
                KeyLength.Length2048);
            RsaPublicKey publicKey = keyPair.GetPublicKey();
            RsaPrivateKey privateKey = keyPair.GetPrivateKey();

            bool base64Encode = true;

            publicKey.Save(@"Data\public_key.pem",
                base64Encode);
            privateKey.Save(@"Data\private_key.pem",
                base64Encode);


        }
    }
}
