/*
 * Loads two certificates with exportable keys from PKCS#12 files. It encrypts Data\Input.txt as
 * CMS with AES-128 for both recipients into Data\enveloped.dat, then decrypts it with the second
 * certificate alone.
 */
using System.Security.Cryptography.X509Certificates;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Cms
{
    public class EncryptDecryptCmsMultipleRcpt
    {
        public void Demo()
        {
            // load the encryption certificate using X509Certificate2 class
            X509Certificate2 cert1 = new X509Certificate2(@"C:\Projects\recipient.pfx", "PFX_PASSWORD_1", X509KeyStorageFlags.Exportable);
            X509Certificate2 cert2 = new X509Certificate2(@"C:\Projects\signer.pkcs12.p12", "PFX_PASSWORD_2", X509KeyStorageFlags.Exportable);

            OpenSslCms cms = new OpenSslCms();

            cms.EncryptFile(@"Data\Input.txt", new X509Certificate2[] { cert1, cert2 }, @"Data\enveloped.dat",
                    CmsCipherAlgorithm.Aes128, true);

            // The data was encrypted for both certificates, so cert2 alone can open it, using the
            // key loaded with it.
            cms.DecryptFile(@"Data\enveloped.dat", cert2, @"Data\Output.txt");
        }
    }
}
