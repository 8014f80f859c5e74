using CalvoRia.OpenSsl; //general functions

namespace ConsoleExamplesVB.ConsoleExamplesVB.Digest
{
    public class SignVerifyFile
    {
        public SignVerifyFile()
        {
        }

        /// <summary>
        /// The signature is written to its own file, so VerifyFile takes both the data file and
        /// signature.sig.
        /// </summary>
        public static void Demo()
        {
            //Create a OpenSslDigest instance
            OpenSslDigest openSsl = new OpenSslDigest();

            //Sign using a private key file in Pem format and the SHA256 algorithm
            openSsl.SignFile(
                    @"Data\Input.txt",                    
                    @"Data\private_key.pem",
                    @"Data\signature.sig",
                HashAlgorithm.Sha256);


            //Verify, we supply our original file, the signature file path, 
            //the public key to use and again the digest algorithm
            //since we did not use the default
            bool response = openSsl.VerifyFile(
                    @"Data\Input.txt",
                    @"Data\signature.sig",
                    @"Data\public.crt",
                HashAlgorithm.Sha256);
        }
    }
}
