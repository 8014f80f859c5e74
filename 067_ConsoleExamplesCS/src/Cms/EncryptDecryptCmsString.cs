/*
 * Encrypts "Hello World" as CMS for the certificate in Data\public.crt and decrypts it with
 * Data\private_key.pem.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Cms
{
    public class EncryptDecryptCmsString
    {
        public void Demo()
        {
            OpenSslCms cms = new OpenSslCms();


            string privateKeyFile = @"Data\private_key.pem";
            string publicKeyFile = @"Data\public.crt";
            string data = "Hello World";

            OpenSslCms.EncryptionAlgorithm algorithm = OpenSslCms.EncryptionAlgorithm.Blowfish;

            // The algorithm comes from OpenSslCms.EncryptionAlgorithm and is cast to
            // CmsCipherAlgorithm, the type this EncryptString call takes.
            string encrypted = cms.EncryptString(data, publicKeyFile, (CmsCipherAlgorithm)algorithm);
            cms.DecryptString(encrypted, privateKeyFile);


        }
    }
}
