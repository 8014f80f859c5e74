using System.IO;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesVB.ConsoleExamplesVB.RSA
{
    internal class RsaKeyGenerate
    {
        public RsaKeyGenerate() : base()
        {
        }

        public static void Main()
        {
            // First we need to create instance of OpenSslRsa class
            OpenSslRsa rsa = new OpenSslRsa();

            // Now we can generate key pairs of different size with its GenerateRsaKeyPair method
            byte[] publicKey = new byte[0];
            // These empty arrays are replaced by the out parameters, so their initial contents are
            // never used.
            byte[] privateKey = new byte[0];
            // TWO_K asks for a 2048 bit key pair; both arrays come back filled with the encoded
            // keys.
            rsa.GenerateRsaKeyPair(KeyLength.Length2048, out publicKey, out privateKey);

            // We can now save it somewhere or send it to third party
            File.WriteAllBytes(@"c:\Projects\RSAKeys\public_key.pem", publicKey);
            // WriteAllBytes overwrites existing files and throws if the directory does not exist.
            File.WriteAllBytes(@"c:\Projects\RSAKeys\private_key.pem", privateKey);
        }
    }
}
