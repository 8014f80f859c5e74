using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesVB.ConsoleExamplesVB.X509
{
    public class PfxStoreCreate
    {
        public PfxStoreCreate()
        {
        }

        public void Demo()
        {
            // will generate and save cacert.crt and caprivate.key
            CreateCACertificate.Demo();

            // create new PFX store (it is also know as PKCS#12 store)
            PfxStore store = new PfxStore();

            // add CA certificate to the store
            Certificate certificateAuthority = Certificate.Load("cacert.crt");
            // The same alias on the certificate and the key links them in the PFX store.
            store.AddCertificate("My CA", certificateAuthority);

            // add private key to the store
            PrivateKey privateKey = PrivateKey.Load("caprivate.key");
            store.AddKey("My CA", privateKey);

            // store as password protected pfx local file (alternatively we could use streams)
            store.Save("myca.pfx", "my ca password");

            // now if needed we can use it to sign for example an intermediate CA or client certificates
        }
    }
}
