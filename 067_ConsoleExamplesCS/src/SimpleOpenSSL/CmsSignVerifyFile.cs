using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Creates a detached CMS signature in a separate file, then verifies it against the original
    /// file.
    /// </summary>
    public class CmsSignVerifyFile
    {
        public static void Demo()
        {
            OpenSslUtil.CmsSign(@"Data\Input.txt", // file to be signed
                @"Data\signature.sig", // the path to the result, this file shall contain the signature 
                @"Data\public.crt", // certificate (public key) of the owner of the public key
                @"Data\private_key.pem", //private key of the certificate
                Pkcs7Options.Detached
                );

            OpenSslUtil.CmsVerifyDetached(@"Data\Input.txt",// input data path, the one that we signed above
                @"Data\signature.sig", // signature
                @"Data\public.crt"); // certificate (public key) of the signer

        }
    }
}
