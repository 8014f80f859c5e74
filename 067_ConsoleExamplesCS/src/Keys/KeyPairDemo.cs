/*
 * Generates a 2048-bit RSA key pair and writes both halves to PEM files in the working directory.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.Keys
{
    public class KeyPairDemo
    {
        public static void Demo()
        {
            KeyPair pair = (KeyPair)(new OpenSslRsa()).GenerateRsaKeyPair(KeyLength.Length2048);
            pair.Private.Save("private.pem", true);
            pair.Public.Save("public.pem", true);
        }
    }
}
