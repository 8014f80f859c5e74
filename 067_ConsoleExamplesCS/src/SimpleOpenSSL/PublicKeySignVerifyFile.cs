using System.Linq;

using CalvoRia.OpenSsl; // the DLL

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Signs a file's SHA-256 hash with a private key and verifies it with the public key.
    /// </summary>
    public class PublicKeySignVerifyFile
    {
        public void Demo()
        {
            // Sign example
            OpenSslUtil.Sign(@"Data\Input.txt", // file to be signed
                @"Data\signature.sig", // the path to the result, this file shall contain the signature 
                @"Data\private_key.pem", //private key
                HashAlgorithm.Sha256); // you can also use SHA1 or MD5

            // The hash must match the one used for signing, or verification fails.
            OpenSslUtil.Verify(@"Data\Input.txt",// input data path, the one that we signed above
                @"Data\signature.sig", // signature
                @"Data\public_key.pem", // public key from the party that "signed" the data
                HashAlgorithm.Sha256); 
        }
    }
}
