using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Keys
{
    public class DerToPem
    {
        public DerToPem()
        {
        }

        /// <summary>
        /// PemToDer.Demo runs before the loads. The loads read public.der and private.der from the
        /// working directory.
        /// </summary>
        public static void Demo()
        {
            //demonstrates loading a der private and public key and exporting to PEM keys
            PemToDer.Demo();

            //load the files
            PublicKey publicKey = PublicKey.Load(@"public.der");
            // true saves in PEM form. Both keys reuse this flag.
            bool asPem = true;
            publicKey.Save(@"public.pem", asPem);

            PrivateKey privateKey = PrivateKey.Load(@"private.der");
            privateKey.Save(@"private.pem", asPem);
        }

    }
}
