/*
 * Encrypts "Hello World" as an S/MIME string for Data\public.crt and decrypts it with
 * Data\private_key.pem; the decrypted text is discarded.
 */
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Smime
{
    public class EncryptDecryptSmimeString
    {
        public void Demo()
        {
            OpenSslSmime smime = new OpenSslSmime();

            const string PrivateKeyPath = @"Data\private_key.pem";
            const string CertPath = @"Data\public.crt";

            string stringData = "Hello World";

            // smime encrypted string
            string encryptedSmime = smime.EncryptString(stringData, CertPath, null);

            // decrypting
            smime.DecryptString(encryptedSmime, PrivateKeyPath);

        }
    }
}
