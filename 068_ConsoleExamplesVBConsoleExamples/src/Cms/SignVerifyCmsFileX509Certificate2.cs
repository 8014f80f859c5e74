using System.Linq;
using CalvoRia.OpenSsl; // hashing algorithm
using CalvoRia.OpenSsl.Cms; //load OpenSSL CMS package
using CalvoRia.OpenSsl.X509; // certificates

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cms
{
    public  class SignVerifyCmsFileX509Certificate2
    {
        public SignVerifyCmsFileX509Certificate2()
        {
        }
        /// <summary>
        /// Signs with the key inside the PKCS#12 file and embeds the whole certificate chain.
        /// Because the signature is detached, VerifyFile needs Input.txt too.
        /// </summary>
        public static void Demo()
        {
            // First load a X509Certificate2 from a pfx file
            System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(@"C:\Projects\calvoria.pkcs12.p12", "<p12-password>", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);

            //Create a CMS instance
            OpenSslCms cms = new OpenSslCms();

            //Set up the bool paramater to true if you want to produce TEXT email signature
            bool produceTextEmailSignature = true;

            //the digest algorithm
            HashAlgorithm digest = HashAlgorithm.Sha256;

            //create a detached signature
            bool detachedSignature = true;

            //Sign the file  - exceptions are not caught in this example
            cms.SignFile(@"Data\Input.txt", x509Certificate2, System.Security.Cryptography.X509Certificates.X509IncludeOption.WholeChain, @"Data\signed.dat", detachedSignature, digest, produceTextEmailSignature);

            //Verify the result.
            bool result = cms.VerifyFile(@"Data\Input.txt", @"Data\signed.dat", (Certificate)null);

    }
}
}
