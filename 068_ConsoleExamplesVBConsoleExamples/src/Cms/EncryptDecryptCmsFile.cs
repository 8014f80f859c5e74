/*
 * Encrypts Data\Input.txt into a CMS file for the public.crt certificate using AES-256, then
 * decrypts it with the matching private key into Data\Output.txt. The algorithm is passed through
 * a plain enum cast to CmsCipherAlgorithm, which maps by underlying numeric value.
 */
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class EncryptDecryptCmsFile
    {
        public EncryptDecryptCmsFile()
        {
        }

        public static void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Use AES256 for encryption
            OpenSslCms.EncryptionAlgorithm encryptionAlgorithm = OpenSslCms.EncryptionAlgorithm.Aes256;

            // Passed only to EncryptFile; DecryptFile takes no such flag.
            bool  useMultipart = true; 

            //Encrypt
            cms.EncryptFile(@"Data\Input.txt",
                    @"Data\public.crt",
                    @"Data\signed.dat",
                    (CmsCipherAlgorithm)encryptionAlgorithm,
                    useMultipart);

            //Decrypt
            cms.DecryptFile(@"Data\signed.dat",
                    @"Data\private_key.pem",
                @"Data\Output.txt");


        }

    }
}
