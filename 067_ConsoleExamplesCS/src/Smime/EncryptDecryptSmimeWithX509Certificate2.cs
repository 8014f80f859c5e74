/*
 * Loads one PKCS#12 certificate and passes that same object to both steps, encrypting
 * Data\Input.txt to Data\enveloped.dat and decrypting it back to Data\Output.txt.
 */
using System.Security.Cryptography.X509Certificates;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Smime
{
    public class EncryptDecryptSmimeWithX509Certificate2
    {
        public static void Demo()
        {
            // load the pfx file
            X509Certificate2 pfx = new X509Certificate2(@"C:\Projects\northwind.pkcs12.p12", "<pfx-password-2>", X509KeyStorageFlags.Exportable);

            OpenSslSmime smime = new OpenSslSmime();

            // encrypt
            smime.EncryptFile(@"Data\Input.txt", pfx, @"Data\enveloped.dat", null);
            // decrypt
            smime.DecryptFile(@"Data\enveloped.dat", pfx, @"Data\Output.txt");
        }
    }
}
