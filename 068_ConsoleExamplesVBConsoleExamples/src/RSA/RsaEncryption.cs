/*
 * Encrypts "Hello world" with the RSA public key read from Data\public_key.pem, passing two flags
 * by name; the encrypted string stays in a local and is not used further.
 */
using System;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesVB.ConsoleExamplesVB.RSA
{
    internal class RsaEncryption
    {
        public RsaEncryption()
        {
        }

        public static void Demo()
        {
            // Encrypt given string 
            String originalString = "Hello world";

            // Encrypt the original string
            OpenSslRsa rsa = new OpenSslRsa();

            bool useBase64 = true;
            bool pemFormat = true;
            String encryptedString = rsa.EncryptString(originalString, @"Data\public_key.pem", useBase64, pemFormat);
        }
    }
}
