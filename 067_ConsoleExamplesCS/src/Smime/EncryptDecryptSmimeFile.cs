/*
 * Encrypts Data\Input.txt to Data\encrypted.dat for the certificate in Data\public.crt, then
 * decrypts it to Data\Output.txt with the private key.
 */
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Smime
{
    public class EncryptDecryptSmimeFile
    {
        public static void Demo()
        {
            OpenSslSmime smime = new OpenSslSmime();
            // encrypt
            smime.EncryptFile(@"Data\Input.txt", @"Data\public.crt", @"Data\encrypted.dat", null);
            // decrypt
            smime.DecryptFile(@"Data\encrypted.dat", @"Data\private_key.pem", @"Data\Output.txt");
            
        }
    }
}
