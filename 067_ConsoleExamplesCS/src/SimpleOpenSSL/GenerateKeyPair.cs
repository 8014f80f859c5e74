using System;

using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Generates an RSA key pair and prints only the public key as wrapped Base64.
    /// </summary>
    public class GenerateKeyPair
    {
        public void Demo()
        {
            // getting the public key, you can also get the private one if interested
            Console.WriteLine(OpenSslUtil.GenerateKeyPair(KeyAlgorithm.Rsa, // you can use also KeyAlgorithm.DSA
                KeyLength.Length2048 // you can also use Length_1024 or Length_4096
                ).Public.ToBase64String(true)); // true means white space every 64 chars
        }
    }
}
