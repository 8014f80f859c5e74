using System.Security.Cryptography.X509Certificates;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.Cms
{
    public class SignVerifyCmsFileX509Certificate2
    {
        public static void Demo()
        {

            // Exportable lets the library read the private key out of the PKCS#12 file for
            // signing.
            X509Certificate2 certRSAPrivate = new X509Certificate2(@"C:\Projects\signer.pkcs12.p12", "PFX_PASSWORD_2", X509KeyStorageFlags.Exportable);

            OpenSslCms cms = new OpenSslCms();

            bool detachedSignature = true;
            HashAlgorithm hash = HashAlgorithm.Sha256;
            bool certificateID = true;

            // In this variant we use the X509Certificate2 class
            // it is useful for situations when we have already loaded the keys in .net
            // it holds the private key and certificate and is used instead of file paths
            cms.SignFile(@"Data\Input.txt", certRSAPrivate, X509IncludeOption.WholeChain, @"Data\signed.dat",
                    detachedSignature, hash, certificateID);

            // verify the detached signature against the original data
            cms.VerifyFile(@"Data\Input.txt", @"Data\signed.dat", (Certificate)null);
        }
    }
}
