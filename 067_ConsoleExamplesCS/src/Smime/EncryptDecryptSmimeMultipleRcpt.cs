/*
 * Encrypts Data\Input.txt once for two recipients loaded from PKCS#12 files, then decrypts the
 * envelope using only the second recipient's certificate.
 */
using CalvoRia.OpenSsl.Cms;
using System.Security.Cryptography.X509Certificates;

namespace ConsoleExamplesCS.Smime
{
    public class EncryptDecryptSmimeMultipleRcpt
    {
        public void Demo()
        {
            // load the pfx file
            X509Certificate2 rcpt1 = new X509Certificate2(@"C:\Projects\fabrikam.pfx", "<pfx-password-1>", X509KeyStorageFlags.Exportable);
            // The Exportable flag allows the private key loaded from the store to be exported.
            X509Certificate2 rcpt2 = new X509Certificate2(@"C:\Projects\northwind.pkcs12.p12", "<pfx-password-2>", X509KeyStorageFlags.Exportable);

            OpenSslSmime smime = new OpenSslSmime();
            X509Certificate2[] rcpts = { rcpt1, rcpt2 };

            // encrypt
            smime.EncryptFile(@"Data\Input.txt", rcpts, @"Data\enveloped.dat", null);
            // decrypt file
            smime.DecryptFile(@"Data\enveloped.dat", rcpt2, @"Data\Output.txt");
        }
    }
}
