using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Keys
{
    /// <summary>
    /// Converts the PEM key pair written by KeyPairDemo into DER files next to it.
    /// </summary>
    public class PemToDer
    {
        public static void Demo()
        {
            //generate these keys for the example
            KeyPairDemo.Demo();

            //convert our PEM keys to DER
            PublicKey pubKey = PublicKey.Load("public.pem");
            // False means each DER file is written fresh rather than appended to.
            bool append = false;
            pubKey.Save("public.der", append);

            // Loading private.pem only works after KeyPairDemo has created it above.
            PrivateKey privateKey = PrivateKey.Load("private.pem");
            privateKey.Save("private.der", append);
        }
    }
}
