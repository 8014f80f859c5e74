using System;

using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.X509
{
    /// <summary>
    /// Bundles the CA certificate and its key under one alias into a password-protected PFX file.
    /// </summary>
    public class PfxStoreCreate
    {
        public void Demo()
        {
            // create a CA certificate - CA_Cert.Demo()
            CreateCACertificate.Demo();

            // create a Pfx store object
            CalvoRia.OpenSsl.PfxStore store = new CalvoRia.OpenSsl.PfxStore();
            // load the ca certificate
            Certificate caCert = Certificate.Load("cacert.crt");
            // add it
            store.AddCertificate("My CA", // alias
                caCert);
            // load the ca key
            CalvoRia.OpenSsl.PrivateKey caKey = CalvoRia.OpenSsl.PrivateKey.Load("caprivate.key");
            // add it
            store.AddKey("My CA", // alias, same as the certificate
                caKey);
            // print what's inside
            for (int i = 0; i < store.AliasesCount; i++)
            {
                Console.WriteLine(store.GetAlias(i));
            }
            // save it
            store.Save("myca.pfx", "my ca password");
        }
    }
}
