using CalvoRia.OpenSsl; // the DLL
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.RSA
{
    /// <summary>
    /// RSA round trip of a string using key files, with a Base64 intermediate form.
    /// </summary>
    class RsaDecrypt
    {
        public static void Demo()
        {
            OpenSslRsa osf = new OpenSslRsa();

            string encryptedBase64 = osf.EncryptString("Hello world",
                @"Data\public_key.pem",
                true, // base64 encode the result or not
                OpenSslRsa.Padding.Oaep
                );

            string decryptedText = osf.DecryptString(encryptedBase64,
                @"Data\private_key.pem",
                "",
                 OpenSslRsa.Padding.Oaep // You MUST use the same Padding when encrypting and decrypting
                );
        }
    }
}
