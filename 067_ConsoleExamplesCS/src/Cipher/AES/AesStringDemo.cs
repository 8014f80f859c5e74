/*
 * Encrypts "Hello World" with AES-256-CBC four ways through OpenSslCipher and decrypts each result
 * back into toEncrypt. Two results are Base64 text, made with a key or a pass phrase. The other
 * two pass false and true as the last two arguments, which the existing comment calls hex output.
 */
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Cipher.AES
{
    class AesStringDemo
    {
        public static void Main(string[] args)
        {

            OpenSslCipher aes = new OpenSslCipher();

            // generate key / initialization vector (check class description or OpenSSL Github wiki for more info)
            var key = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            var iv = new byte[] { 150, 9, 112, 39, 32, 5, 136, 219, 251, 43, 44, 191, 217, 236, 3, 106 };

            string toEncrypt = "Hello World";

            bool toBase64 = true;
            // convert to Base64
            var encrypted = aes.EncryptString(CipherAlgorithm.Aes_256_Cbc, toEncrypt, key, toBase64);

            // write Hex string - NOT converting to Base64
            var encryptedHex = aes.EncryptString(CipherAlgorithm.Aes_256_Cbc, toEncrypt, key, iv, false, true);

            // use password instead of key / iv
            var encryptedWithPass = aes.EncryptString(CipherAlgorithm.Aes_256_Cbc, toEncrypt, "my password", toBase64);

            // Like encryptedHex this passes false and true, and it also hashes the pass phrase
            // with SHA-512.
            var encryptedWithPass2 = aes.EncryptString(CipherAlgorithm.Aes_256_Cbc, toEncrypt, "my password", HashAlgorithm.Sha512, false, true);


            toEncrypt = aes.DecryptString(CipherAlgorithm.Aes_256_Cbc, encrypted, key);
            // encryptedHex was made with iv, so iv is passed again.
            toEncrypt = aes.DecryptString(CipherAlgorithm.Aes_256_Cbc, encryptedHex, key, iv);
            toEncrypt = aes.DecryptString(CipherAlgorithm.Aes_256_Cbc, encryptedWithPass, "my password");

            // Sha512 matches the hash used when encryptedWithPass2 was made.
            toEncrypt = aes.DecryptString(CipherAlgorithm.Aes_256_Cbc, encryptedWithPass2, "my password", HashAlgorithm.Sha512);



        }
    }
}
