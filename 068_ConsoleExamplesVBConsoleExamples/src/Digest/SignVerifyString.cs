using System;
using CalvoRia.OpenSsl; //general functions

namespace ConsoleExamplesVB.ConsoleExamplesVB.Digest
{
    public class SignVerifyString
    {
        public SignVerifyString()
        {
        }

        /// <summary>
        /// Only signedBytes is verified. The string form in result is produced just to show the
        /// other overload.
        /// </summary>
        public static void Demo()
        {
            //The source
            String sourceString = "Hello world";

            //Create a OpenSslDigest instance
            OpenSslDigest openSsl = new OpenSslDigest();

            //Sign using a private key file in Pem format and the SHA256 algorithm
            //the result is an array of raw signature bytes that is returned so it can be then managed accordingly
            //by the caller
            byte[] signedBytes = openSsl.SignStringRaw(sourceString, @"Data\private_key.pem", HashAlgorithm.Sha256);

            //We can call this method as well. It returns the signature as a string.
            //The fourth and fifth parameters control the encoding of the result
            String result = openSsl.SignString(sourceString, @"Data\private_key.pem",
                    HashAlgorithm.Sha256,
                    true,
                    true);


            //Verify. We use the raw signature returned by the first call
            //together with the certificate and the same digest algorithm
            bool boolResult = openSsl.VerifyString(sourceString,
                 signedBytes,
                    @"Data\public.crt",
                    HashAlgorithm.Sha256);
        }

    }
}
