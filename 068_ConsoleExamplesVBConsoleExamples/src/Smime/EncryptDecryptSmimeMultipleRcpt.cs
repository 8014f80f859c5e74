using CalvoRia.OpenSsl.Cms;
using System.Security.Cryptography.X509Certificates;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Smime
{
    public class EncryptDecryptSmimeMultipleRcpt
    {
        public EncryptDecryptSmimeMultipleRcpt()
        {
        }

        // This example shows how to encrypt file for multiple recipients
        public void Demo()
        {
            // certificates can be imported from PFX store
            X509Certificate2 receiver1 = new X509Certificate2(@"C:\Projects\recipient1.pfx", "<recipient1-pfx-password>", X509KeyStorageFlags.Exportable);
            // Exportable lets the private key be taken out of the PFX store, which decryption
            // below relies on.
            X509Certificate2 receiver2 = new X509Certificate2(@"C:\Projects\recipient2.pkcs12.p12", "<pfx-password>", X509KeyStorageFlags.Exportable);

            // create new instance of OpenSslSmime
            OpenSslSmime smime = new OpenSslSmime();

            // encrypt the file
            X509Certificate2[] recipients = new X509Certificate2[] { receiver1, receiver2 };
            // Each certificate in the array becomes a recipient, so either private key can open
            // enveloped.dat.
            smime.EncryptFile(@"Data\Input.txt", recipients, @"Data\enveloped.dat", null, CmsCipherAlgorithm.Des3);

            // decrypt the file
            smime.DecryptFile(@"Data\enveloped.dat", receiver2, @"Data\Output.txt");
        }
    }
}
