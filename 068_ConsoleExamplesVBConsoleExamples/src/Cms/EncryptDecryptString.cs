using System;
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class EncryptDecryptString
    {
        public EncryptDecryptString()
        {
        }

        /// <summary>
        /// The string is encrypted to the certificate and decrypted with the key file. Both must
        /// belong to the same pair.
        /// </summary>
        public void Demo()
        {
            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //The paths to the key files to use - either DER or PEM format
            String keyFile = @"Data\private_key.pem";
            // Either DER or PEM may be used, as noted above.
            String certificateFile = @"Data\public.crt";

            //A test string
            String sourceString = "Hello World";

            //Blowfish will be used
            OpenSslCms.EncryptionAlgorithm encryptionAlgorithm = OpenSslCms.EncryptionAlgorithm.Blowfish;

            //Encrypt sourceString using the certificates public key
            String encrypted = cms.EncryptString(sourceString, certificateFile, (CmsCipherAlgorithm)encryptionAlgorithm);

            //Decrypt the same string
            String decrypted = cms.DecryptString(encrypted, keyFile);

        }

    }
}
