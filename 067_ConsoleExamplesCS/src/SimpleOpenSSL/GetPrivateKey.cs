using System;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class GetPrivateKey
    {
        /// <summary>
        /// Writes a freshly generated private key as PEM, then reads it back and prints it.
        /// </summary>
        public void Demo()
        {
            // Generate a key pair
            OpenSslUtil.GenerateKeyPair(KeyAlgorithm.Rsa, KeyLength.Length2048).Private.Save(@"Data\private.key", true);

            // Null means the key file is not password-protected, which holds for the key saved
            // just above.
            Console.WriteLine(OpenSslUtil.GetPrivateKey(@"Data\private.key", // path to the file containing the private key 
                null).ToBase64String(true));  // password to decrypt the private key, if it is encrypted
        }
    }
}
