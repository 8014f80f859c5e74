using System;
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class EncryptDecryptBytes
    {
        public EncryptDecryptBytes()
        {
        }

        /// <summary>
        /// The certificate's public key encrypts and the private key decrypts. The two files must
        /// belong to the same key pair.
        /// </summary>
        public void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //The paths to the File containing the certificate and key - PEM or DER formatted
            String keyFile = @"Data\private_key.pem";
            // PEM or DER formats are both accepted, as the comment above states.
            String certificateFile = @"Data\public.crt";

            //dummy source bytes
            byte[] sourceBytes = { 1, 2, 3 };

            //Use Blowfish for encryption
            OpenSslCms.EncryptionAlgorithm encryptionAlgorithm = OpenSslCms.EncryptionAlgorithm.Blowfish;

            //Encrypt
            byte[] encrypted = cms.EncryptBytes(sourceBytes, certificateFile, (CmsCipherAlgorithm)encryptionAlgorithm, true);

            //Decrypt
            byte[] decrypted = cms.DecryptBytes(encrypted, keyFile);            

        }

    }
}
