/*
 * Encrypts Data\Input.txt once for two recipients, each certificate loaded with its private key
 * from a password-protected PKCS#12 file, then decrypts the result as the second recipient. RC2
 * reaches EncryptFile through a plain enum cast, so it relies on both enums sharing numeric
 * values.
 */
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public class EncryptDecryptCmsMultipleRcpt
    {
        public EncryptDecryptCmsMultipleRcpt()
        {
        }

        public void Demo()
        {
            //Load the recipient certificates
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert1 = new System.Security.Cryptography.X509Certificates.X509Certificate2(@"C:\Projects\velvedex.pfx", "<pfx-password>", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
            // Only cert2 is later passed to DecryptFile, so it must carry its private key.
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(@"C:\Projects\calvoria.pkcs12.p12", "<p12-password>", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);

            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();
            // Each certificate in this array becomes a recipient of the enveloped output, so
            // either holder's private key can open it.
            System.Security.Cryptography.X509Certificates.X509Certificate2[] certs = new System.Security.Cryptography.X509Certificates.X509Certificate2[] {  cert1, cert2 };

            //The default is OpenSslCms.EncryptionAlgorithm.RC4_40
            OpenSslCms.EncryptionAlgorithm encryptionAlgorithm = OpenSslCms.EncryptionAlgorithm.RC2;

            // Passed only to EncryptFile; DecryptFile takes no such flag.
            bool useMultipart = true; 

            //Encrypt
            cms.EncryptFile(@"Data\Input.txt",certs,@"Data\enveloped.dat",(CmsCipherAlgorithm)encryptionAlgorithm,useMultipart);

            //Decrypt
            cms.DecryptFile(@"Data\enveloped.dat",cert2,@"Data\Output.txt");
        }

    }
}
