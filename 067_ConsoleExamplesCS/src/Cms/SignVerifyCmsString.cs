/*
 * Signs "Hello World" as CMS with SHA-256, using the private key and certificate files, then
 * verifies the signature against that same string.
 */
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.Cms
{
    public class SignVerifyCmsString
    {
        public static void Demo()
        {
            OpenSslCms cms = new OpenSslCms();

            string privateKeyFile = @"Data\private_key.pem";
            string publicKeyFile = @"Data\public.crt";
            string data = "Hello World";

            bool signatureDetached = true;
            HashAlgorithm hashAlgorithm = HashAlgorithm.Sha256;

            string signed = cms.SignString(data, privateKeyFile, publicKeyFile, signatureDetached, hashAlgorithm);
            // The signature is detached, so the original data is passed with it; casting null to
            // Certificate picks this overload.
            cms.VerifyString(data, signed, (Certificate)null);
        }
    }
}
