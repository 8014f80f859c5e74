/*
 * Loads one certificate from a PKCS#12 file and uses it for both sides. It encrypts Data\Input.txt
 * as CMS with triple DES into Data\enveloped.dat and decrypts it back to Data\Output.txt.
 */
using System.Security.Cryptography.X509Certificates;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Cms
{
    public class EncryptDecryptCmsWithX509Certificate2
    {
        public static void Demo()
        {
            // read the certificate from file
            X509Certificate2 certRSAPrivate = new X509Certificate2(@"C:\Projects\signer.pkcs12.p12", "PFX_PASSWORD_2", X509KeyStorageFlags.Exportable);

            OpenSslCms cms = new OpenSslCms();

            // The value is cast to CmsCipherAlgorithm where EncryptFile takes it.
            OpenSslCms.EncryptionAlgorithm algorithm = OpenSslCms.EncryptionAlgorithm.TrippleDes;
            bool keyID = true;

            // we can use the X509Certificate2 certificates to encrypt and decrypt the data

            cms.EncryptFile(@"Data\Input.txt", certRSAPrivate, @"Data\enveloped.dat", (CmsCipherAlgorithm)algorithm, keyID);

            // Decryption needs the private key, so the same certificate object loaded from the
            // PKCS#12 file is passed again.
            cms.DecryptFile(@"Data\enveloped.dat", certRSAPrivate, @"Data\Output.txt");

        }
    }
}
