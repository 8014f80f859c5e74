using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.RSA
{
    /// <summary>
    /// Signs a string with SHA-256 twice: Base64 with MIME wrapping, and in raw form.
    /// </summary>
    class RsaSignString
    {
        public static void Demo()
        {
            OpenSslRsa osf = new OpenSslRsa();

            bool base64 = true;
            // MIME output wraps the Base64 into lines.
            bool mime = true;

            // sign example
            osf.SignString("Hello world", // textual data
                @"Data\private_key.pem", // private key (should have a password?)
                "", // password for the private key
                CalvoRia.OpenSsl.HashAlgorithm.Sha256, // it may be MD2, MD5, SHA-1, RIPEMD-160, SHA-256, SHA-384, and SHA-512.
                base64, // base64encode the output
                mime // mime the output
                );

            // Raw form returns the signature bytes with no encoding.
            osf.SignStringRaw("Hello world", // textual data
                @"Data\private_key.pem", // private key (should have a password?)
                "", // password for the private key
                CalvoRia.OpenSsl.HashAlgorithm.Sha256 // it may be MD2, MD5, SHA-1, RIPEMD-160, SHA-256, SHA-384, and SHA-512.
                );
        }
    }
}
