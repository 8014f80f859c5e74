/*
 * Loads the private key from Data without a password and the public key from the same folder, then
 * prints whether X509CheckPrivateKey reports that the two belong together.
 */
using System;

using CalvoRia.OpenSsl; // the DLL

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class X509CheckPrivateKey
    {
        public static void Demo()
        {
            PrivateKey privateKey = OpenSslUtil.GetPrivateKey(@"Data\private_key.pem", null);
            if (OpenSslUtil.X509CheckPrivateKey(OpenSslUtil.GetPublicKey(@"Data\public_key.pem"), // the public key
                privateKey) // private key for this public key
                )
                Console.WriteLine("Keys match!");
            else
                Console.WriteLine("Keys don't match!");
        }
    }
}
