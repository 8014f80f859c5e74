using CalvoRia.OpenSsl; // the DLL

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// RSA-encrypts a file with a public key and decrypts it with the private key.
    /// </summary>
    public class PublicKeyEncryptDecryptFile
    {
        public void Demo()
        {
            // RSA encrypts at most about one key length of data, so this only works for small
            // input files.
            OpenSslUtil.PublicEncrypt(@"Data\Input.txt",// the file to be encrypted
                @"Data\encrypted.dat", // encrypted output file
                @"Data\public_key.pem", // the public key for the encryption
                OpenSslUtil.Padding.Oaep); // padding method

            OpenSslUtil.PrivateDecrypt(@"Data\encrypted.dat", // the file to decrypt
                @"Data\output.txt", //decrypted data
                @"Data\private_key.pem", // the private key for the decryption
                OpenSslUtil.Padding.Oaep);// MUST MATCH the padding of encryption


            // The same with a string; the result is discarded.
            OpenSslUtil.PublicEncryptString("Hello World",   // your string
                @"Data\public_key.pem", // public key
                true, // base64 encode the result or not
                OpenSslUtil.Padding.Oaep);
        }
    }
}
