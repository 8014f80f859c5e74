using System;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesVB.ConsoleExamplesCS.RSA
{
    internal class RsaSignString
    {
        public RsaSignString()
        {
            
        }

        public static void Demo()
        {
            // Sign with SHA512
            
            // Sign given string 
            OpenSslRsa rsa = new OpenSslRsa();
            bool useBase64 = true;
            // The empty string is the key password; SHA512 is hashed before signing, and useBase64
            // returns printable text.
            String signedData = rsa.SignString("Hello world", @"Data\private_key.pem", "", HashAlgorithm.Sha512, useBase64, true);

            // Sign with the Raw version, which returns the signature as a byte array
            byte[] signedBinary = rsa.SignStringRaw("Hello world", @"Data\private_key.pem", "", HashAlgorithm.Sha512);
        }
    }
}
