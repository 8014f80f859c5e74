using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Keys
{
    public class PemToDer
    {
        public PemToDer()
        {
        }

        public static void Demo()
        {
            // First generate our keypair 
            KeyPairDemo.Demo();

            // Load public key from pem file
            PublicKey pub = PublicKey.Load("public.pem");

            // Passing false to Save writes binary DER; true would write PEM text instead.
            bool pemFormat = false;

            // Save public key in DER format
            pub.Save("public.der", pemFormat);

            // Load private key from pem file
            PrivateKey prv = PrivateKey.Load("private.pem");

            // Save private key in der format
            prv.Save("private.der", pemFormat);
        }
    }
}
