/*
 * Encrypts three bytes as S/MIME with AES-128 for the certificate in Data\public.crt, then
 * decrypts the result with Data\private_key.pem; the decrypted bytes are not kept.
 */
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Smime
{
    public class EncryptDecryptSmimeBytes
    {
        public void Demo()
        {
            OpenSslSmime smime = new OpenSslSmime();

            const string PrivateKeyPath = @"Data\private_key.pem";
            const string CertPath = @"Data\public.crt";

            // bytes you wish to encrypt
            byte[] rawData = new byte[] { 1, 2, 3 };
            // choose a cipher
            CmsCipherAlgorithm cipher = CmsCipherAlgorithm.Aes128;
            // smime encrypted string
            byte[] encryptedSmime = smime.EncryptBytes(rawData, CertPath, cipher);

            // decrypting
            smime.DecryptBytes(encryptedSmime, PrivateKeyPath);

        }
    }
}
