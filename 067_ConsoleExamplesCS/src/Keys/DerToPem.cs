using CalvoRia.OpenSsl;


namespace ConsoleExamplesCS.Keys
{
    /// <summary>
    /// Converts DER key files to PEM by loading them and saving with armor.
    /// </summary>
    public class DerToPem
    {
        public static void Demo()
        {
            // convert pem to der
            PemToDer.Demo();

            // load the public key
            PublicKey publicKey = PublicKey.Load("public.der");
            //load the private key
            PrivateKey privateKey = PrivateKey.Load("private.der");

            bool base64 = true; // encode with PEM armor

            // save the public key
            publicKey.Save("public.pem", base64);
            // and the private
            privateKey.Save("private.pem", base64);
        }
    }
}
