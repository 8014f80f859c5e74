using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Produces a detached S/MIME signed message and verifies it.
    /// </summary>
    public class SmimeSignVerifyFile
    {
        public static void Demo()
        {
            // sign the file
            OpenSslUtil.SmimeSign(@"Data\Input.txt", // file to be signed
                @"Data\Signed.eml", // the path to the result S/MIME signed data (MIME message) 
                @"Data\public.crt", // public key (the one attached to the MIME message)
                @"Data\private_key.pem", // private key of the public key
                null, // options
                Pkcs7Options.Detached, // detached signature
                null);

            // verify it
            OpenSslUtil.SmimeVerify(@"Data\Signed.eml");

        }
    }
}
