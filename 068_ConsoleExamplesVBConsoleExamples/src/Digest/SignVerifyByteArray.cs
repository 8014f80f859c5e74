using CalvoRia.OpenSsl; //general functions

namespace ConsoleExamplesVB.ConsoleExamplesVB.Digest
{
    public class SignVerifyByteArray
    {
        public SignVerifyByteArray()
        {
        }

        /// <summary>
        /// Sign and verify must use the same hash, SHA256, and the certificate must match the
        /// private key.
        /// </summary>
        public void Demo()
        {
            //Create a OpenSslDigest instance
            OpenSslDigest openSsl = new OpenSslDigest();

            //dummy source bytes
            byte[] sourceBytes = { 1, 2, 3 };

            //Sign using a private key file in Pem format and the SHA256 algorithm
            byte[] signedBytes = openSsl.SignBytes(
                    sourceBytes,
                @"Data\private_key.pem",
                HashAlgorithm.Sha256);

            //Verify, we supply our original data, the signature that was returned by the SignBytes call,
            //the certificate and the same digest algorithm as we used above          
            bool result = openSsl.VerifyBytes(sourceBytes,
                signedBytes,
                @"Data\public.crt",
                HashAlgorithm.Sha256);
        }
    }
}
