/*
 * Demonstrates how to generate an RSA key pair and save it in PEM format
 */

using CalvoRia.OpenSsl; //reference to the available OpenSsl algorithm and keys enums
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Keys
{
    public class KeyPairDemo
    {
        public KeyPairDemo()
        {
        }

        /// <summary>
        /// Both keys are saved as PEM (true) into the working directory, replacing files with those
        /// names.
        /// </summary>
        public static void Demo()
        {
            // create the provider instance
            OpenSslRsa openSslRsa = new OpenSslRsa();

            // generate a key pair of 2048 bits for RSA
            KeyPair keyPair = openSslRsa.GenerateRsaKeyPair(KeyLength.Length2048);

            // save the private key
            keyPair.Private.Save("private.pem", true);

            // save the public key
            keyPair.Public.Save("public.pem", true);

        }

    }


}
