using CalvoRia.OpenSsl; // the DLL
using CalvoRia.OpenSsl.X509; // the DLL

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Bundles a certificate and its private key into a PKCS#12 file protected by a password.
    /// </summary>
    public class PKCS12Create
    {
        public static void Demo()
        {
            // load certificate
            Certificate certificate = Certificate.Load(@"Data\public.crt");
            // load private key
            PrivateKey privateKey = PrivateKey.Load(@"Data\private_key.pem");
            // create PKCS12 store
            PfxStore store = OpenSslUtil.Pkcs12Create(new Certificate[] { certificate }, privateKey);
            // can save it for future use, encrypted with a password
            store.Save(@"Data\mykeys.p12", "my password");
        }
    }
}
