using System;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Smime
{
    public class EncryptDecryptSmimeBytes
    {
        public EncryptDecryptSmimeBytes()
        {
        }

        // This first example shows how to encrypt and decrypt byte array. 
        public void Demo()
        {
            // create new instance of OpenSslSmime
            OpenSslSmime smime = new OpenSslSmime();

            String privateKeyPath = @"Data\private_key.pem";
            String certPath = @"Data\public.crt";
            // The sample payload is three bytes; any length can be used.
            byte[] data = new byte[] { 1, 2, 3 };

            // encrypt the byte array
            CmsCipherAlgorithm cmsCipherAlgorithm = CmsCipherAlgorithm.Aes128;
            // Encryption needs only the recipient certificate; decryption needs the matching
            // private key.
            byte[] encryptedData = smime.EncryptBytes(data, certPath, cmsCipherAlgorithm);

            // decrypt the byte array
            byte[] decryptedData = smime.DecryptBytes(encryptedData, privateKeyPath);
        }
    }
}
