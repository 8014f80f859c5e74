using CalvoRia.OpenSsl.Cms;
using System.Security.Cryptography.X509Certificates;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Smime
{
    public class EncryptDecryptSmimeWithX509Certificate2
    {
        public EncryptDecryptSmimeWithX509Certificate2()
        {
        }

        // This third example shows how to encrypt email using X509Certificate2 class
        public static void Demo()
        {
            // import X509Certificate2 for PFX store
            X509Certificate2 certificate = new X509Certificate2(@"C:\Projects\recipient2.pkcs12.p12", "<pfx-password>", X509KeyStorageFlags.Exportable);

            // create new instance of OpenSslSmime
            OpenSslSmime smime = new OpenSslSmime();

            // encrypt the file
            smime.EncryptFile(@"Data\Input.txt", certificate, @"Data\enveloped.dat", null, CmsCipherAlgorithm.Des3);

            // decrypt the file
            smime.DecryptFile(@"Data\enveloped.dat", certificate, @"Data\Output.txt");
        }
    }
}
