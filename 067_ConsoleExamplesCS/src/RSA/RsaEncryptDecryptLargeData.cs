using System.Linq;

using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Rsa;

namespace ConsoleExamplesCS.Rsa
{
    /// <summary>
    /// Encrypts a file with AES and protects only the short AES password with RSA, since RSA alone
    /// handles little data.
    /// </summary>
    public class RsaEncryptDecryptLargeData
    {
        public static void Main(string[] args)
        {
            // this sample shows you how to encrypt large amount of data using a small RSA key
            // and how to work with RSA+AES 
            OpenSslRsa rsa = new OpenSslRsa(); // the DLL

            // generate a 1024 RSA key pair
            KeyPair kp = rsa.GenerateRsaKeyPair(KeyLength.Length1024);

            // key for the symmetric cipher
            string symmetricKey = "my random symmetric key";

            // encrypt the random symmetric key using the public RSA key
            string encryptedAESKeyB64 = rsa.EncryptString(symmetricKey,     // your string
                kp.Public, // public key for encryption
                true, // base64 encode the result or not
                 OpenSslRsa.Padding.Oaep); // You MUST use the same Padding when encrypting and decrypting

            // intialize AES
            OpenSslCipher aes = new OpenSslCipher();

            // encrypt the file using AES and the random symmetric key
            aes.EncryptFile(CipherAlgorithm.Aes_256, // use a block cipher, the stream ones (RC4 for example are insecure without HMAC
                @"Data\Input.txt", // input file
                @"Data\Encrypted.bin", // encrypted output
                symmetricKey, // password 
                false, // base64-encode, we don't want this cause it will make the file bigger
                true); // derive the key and IV from the provided symmetricKey. Strongly recommended.

            // now let see how to decrypt this 

            // decrypt the symmetric key
            string decryptedSymmetricKey = rsa.DecryptString(encryptedAESKeyB64, kp.Private, OpenSslRsa.Padding.Oaep); 

            // decrypt the file using AES
            aes.DecryptFile(CipherAlgorithm.Aes_256,
                @"Data\Encrypted.bin", // input file
                @"Data\Decrypted.txt", // decrypted output file
                decryptedSymmetricKey); // the password, we decrypted it using RSA

        }
    }
}
