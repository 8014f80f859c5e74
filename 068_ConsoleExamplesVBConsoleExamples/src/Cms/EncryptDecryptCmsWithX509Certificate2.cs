using System.Linq;
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl.X509; // X509 certificate operations

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class EncryptDecryptCmsWithX509Certificate2
    {
        public EncryptDecryptCmsWithX509Certificate2()
        {
        }
        
        /// <summary>
        /// One X509Certificate2 serves both steps. Its public key encrypts and its private key
        /// decrypts.
        /// </summary>
        public static void Demo()
        {
            // First load a X509Certificate2 from a pfx file
            System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(@"C:\Projects\calvoria.pkcs12.p12", "<p12-password>", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
            

            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Use Triple DES for encryption
            OpenSslCms.EncryptionAlgorithm encryptionAlgorithm = OpenSslCms.EncryptionAlgorithm.TrippleDes;

            // Passed to EncryptFile only.
            bool useMultipart = true; 

            //Encrypt
            cms.EncryptFile(@"Data\Input.txt", x509Certificate2, @"Data\enveloped.dat", (CmsCipherAlgorithm)encryptionAlgorithm, useMultipart);

            //Decrypt
            cms.DecryptFile(@"Data\enveloped.dat", x509Certificate2, @"Data\Output.txt");

        }
        
    }
}
