using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// CMS encrypts a file to one certificate and decrypts it with the matching private key.
    /// </summary>
    public class CmsEncryptDecrypFile
    {
        public static void Demo()
        {
            OpenSslUtil.CmsEncrypt(
                @"Data\Input.txt", // input file to be encrypted
                @"Data\encrypted.dat", // encrypted output file
                @"Data\public.crt", // public key for the 1st recipient of the encrypted data
                CmsCipherAlgorithm.Des3); // cipher algorithm

            OpenSslUtil.CmsDecrypt(@"Data\encrypted.dat", // source file that will be decrypted
                @"Data\Output.txt",  // output file
                @"Data\private_key.pem"); // private key for decrypting
        }
    }
}
