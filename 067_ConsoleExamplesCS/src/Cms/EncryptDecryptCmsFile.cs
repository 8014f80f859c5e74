using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Cms
{
    public class EncryptDecryptCmsFile
    {
        public static void Demo()
        {
            OpenSslCms cms = new OpenSslCms();

            // We encrypt the file with the given public key (using a X509 certificate). The resulting data is saved in "signed.dat"
            CmsCipherAlgorithm algorithm = CmsCipherAlgorithm.Aes256;
            // Encrypts for the certificate holder, so only the matching private key can decrypt
            // the output.
            bool keyID = true; // the encrypted data will include an identification (a public key hash) of the recipient
            cms.EncryptFile(@"Data\Input.txt", @"Data\public.crt", @"Data\signed.dat", algorithm, keyID);

            // Now we decrypt the data with the corresponding private key
            cms.DecryptFile(@"Data\signed.dat", @"Data\private_key.pem", @"Data\Output.txt");
        }
    }
}
