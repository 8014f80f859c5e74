using System;

using CalvoRia.OpenSsl; // the DLL

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Opens a password-protected PKCS#12 file and prints each alias it contains.
    /// </summary>
    public class PKCS12ReadDemo
    {
        public static void Demo()
        {
            PfxStore store = OpenSslUtil.Pkcs12Read(@"Data\keystore.p12",   // path to p12 / pfx filename
                "password"); // password to open the store

            // An empty store prints nothing.
            foreach (string alias in store.GetAliases())
            {
                Console.WriteLine(alias); // print the alias, you can get the certificate with store.GetCertificate("aliasName")
            }
        }
    }
}
