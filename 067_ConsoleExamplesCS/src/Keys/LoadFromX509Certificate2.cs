using System;

using CalvoRia.OpenSsl;
using System.Security.Cryptography.X509Certificates;

namespace ConsoleExamplesCS.Keys
{
    /// <summary>
    /// Loads OpenSSL keys from a .NET certificate object.
    /// </summary>
    public class LoadFromX509Certificate2
    {
        public void Demo()
        {
            // The loads below need a certificate that has a private key: the shipped PKCS#12 store.
            X509Certificate2 cert = new X509Certificate2(@"Data\keystore.p12", "password", X509KeyStorageFlags.Exportable);
            PrivateKey privKey = PrivateKey.Load(cert.PrivateKey);

            bool wrapAtChar = true;
            // The result is discarded; only the final Console.Write prints the key.
            privKey.ToBase64String(wrapAtChar);

            CalvoRia.OpenSsl.PublicKey publicKey = CalvoRia.OpenSsl.PublicKey.Load(cert.PublicKey);

            KeyPair kp = new KeyPair(cert);
            Console.Write(privKey.ToBase64String(true));
        }
    }
}
