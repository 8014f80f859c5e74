/*
 * Round-trips "Hello world" through RSA: it encrypts the text with the public key file, then
 * decrypts the result with the matching private key file, both with PKCS#1 padding.
 */
using System;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesVB.ConsoleExamplesVB.RSA
{
    internal class RsaDecrypt
    {
        public RsaDecrypt()
        {
        }

        public static void Demo()
        {
            // Decrypt given encrypted string 

            String originalString = "Hello world";

            // Encrypt the original string
            OpenSslRsa rsa = new OpenSslRsa();
            // Both calls must use the same padding scheme, or the decryption will not recover the
            // text.
            String encryptedString = rsa.EncryptString(originalString, @"Data\public_key.pem", true, OpenSslRsa.Padding.Pkcs1);

            // Decrypt 
            String decryptedString = rsa.DecryptString(encryptedString, @"Data\private_key.pem", "", OpenSslRsa.Padding.Pkcs1);
        }
    }
}
