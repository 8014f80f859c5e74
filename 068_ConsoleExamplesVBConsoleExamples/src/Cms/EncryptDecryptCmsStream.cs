/*
 * Encrypts Data\Input.txt with AES-256 for the public.crt certificate into an in-memory stream,
 * then decrypts that stream with the private key into Data\Output.txt.
 */
using System.IO;
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class EncryptDecryptCmsStream
    {
        public EncryptDecryptCmsStream()
        {
        }

        public static void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Use AES256 for encryption
            OpenSslCms.EncryptionAlgorithm encryptionAlgorithm = OpenSslCms.EncryptionAlgorithm.Aes256;

            // Passed only to EncryptStream; DecryptStream takes no such flag.
            bool useMultipart = true;
            //Encrypt

            MemoryStream encrypted = new MemoryStream();
            using (Stream plainInput = File.OpenRead(@"Data\Input.txt"))
            {
                // Writes the CMS output into encrypted; the using block closes only the input
                // file, so encrypted stays open for the decrypt step.
                cms.EncryptStream(plainInput,
                    @"Data\public.crt",
                    encrypted,
                    (CmsCipherAlgorithm)encryptionAlgorithm,
                    useMultipart);
            }

            //Decrypt
            using (Stream plainOutput = File.Create(@"Data\Output.txt"))
            {
                // Reads the encrypted bytes straight from memory; Output.txt is created before
                // this call runs.
                cms.DecryptStream(encrypted,
                        @"Data\private_key.pem",
                    plainOutput);
            }

        }

    }
}
