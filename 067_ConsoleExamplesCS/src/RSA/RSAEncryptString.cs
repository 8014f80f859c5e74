using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.RSA
{
    /// <summary>
    /// Encrypts a string with a public key file and discards the Base64 result.
    /// </summary>
    class RsaEncryptString
    {
        public static void Demo()
        {
            OpenSslRsa osf = new OpenSslRsa();
            osf.EncryptString("Hello world",       // your string
                @"Data\public_key.pem", // public key
                true, // base64encode the result or not
                true);
        }
    }
}
