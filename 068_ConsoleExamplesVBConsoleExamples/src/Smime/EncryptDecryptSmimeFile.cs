using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Smime
{
    public class EncryptDecryptSmimeFile
    {
        public EncryptDecryptSmimeFile()
        {
        }

        // This first example shows how to encrypt and decrypt file. 
        public static void Demo()
        {
            // create new instance of OpenSslSmime
            OpenSslSmime smime = new OpenSslSmime();

            // encrypt the file
            smime.EncryptFile(@"Data\Input.txt", @"Data\public.crt", @"Data\signed.dat", null, CmsCipherAlgorithm.Des3);

            // decrypt the file
            smime.DecryptFile(@"Data\signed.dat", @"Data\private_key.pem", @"Data\Output.txt");
        }
    }
}
