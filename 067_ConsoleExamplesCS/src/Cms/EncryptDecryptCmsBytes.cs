/*
 * Encrypts a three-byte array as CMS with AES-256 for the certificate in Data\public.crt. It then
 * decrypts the result with the matching private key in Data\private_key.pem.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Cms
{
    public class EncryptDecryptCmsBytes
    {
        public void Demo()
        {
            OpenSslCms cms = new OpenSslCms();
            string privateKeyFile = @"Data\private_key.pem";
            string publicKeyFile = @"Data\public.crt";
            byte[] data = { 1, 2, 3 };

            CmsCipherAlgorithm algorithm = CmsCipherAlgorithm.Aes256;
            byte[] encrypted = cms.EncryptBytes(data, publicKeyFile, algorithm, true);
            cms.DecryptBytes(encrypted, privateKeyFile);
        }
    }
}
