using System;

using CalvoRia.OpenSsl; // the DLL

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class GetPublicKey
    {
        /// <summary>
        /// Writes a freshly generated public key as PEM, then reads it back and prints it.
        /// </summary>
        public void Demo()
        {
            // Generate a key pair
            OpenSslUtil.GenerateKeyPair(KeyAlgorithm.Rsa, KeyLength.Length2048).Public.Save(@"Data\public.key", true);

            // extract the public key and print it in Base64
            Console.WriteLine(OpenSslUtil.GetPublicKey(@"Data\public.key")
                .ToBase64String(true));  // true means new line every 64 chars
        }
    }
}
