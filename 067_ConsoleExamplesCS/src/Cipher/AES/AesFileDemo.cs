/*
 * Encrypts Data\Input.txt four times with AES-128-CBC through OpenSslCipher, each result into its
 * own file: key only, key and IV, pass phrase, and pass phrase hashed with SHA-512. It then
 * decrypts those files with the matching arguments. Every decryption targets the same
 * Data\Output.txt.
 */
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Cipher.AES
{
    class AesFileDemo
    {
        public static void Main(string[] args)
        {

            OpenSslCipher aes = new OpenSslCipher();
            // generate key / initialization vector (check class description or OpenSSL Github wiki for more info)
            var key = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            var iv = new byte[] { 150, 9, 112, 39, 32, 5, 136, 219, 251, 43, 44, 191, 217, 236, 3, 106 };

            aes.EncryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\Input.txt", @"Data\Encrypted.dat", key);


            // pass initialization vector (iv)
            aes.EncryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\Input.txt", @"Data\EncryptedWithIV.enc", key, iv);


            aes.EncryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\Input.txt", @"Data\EncryptedWithPassword.enc", "pass phrase");

            // use SHA512 to hash the pass phrase
            aes.EncryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\Input.txt", @"Data\EncryptedWithPassword2.enc", "pass phrase", HashAlgorithm.Sha512);


            // A file is decrypted with the same algorithm and key material it was encrypted with;
            // Encrypted.dat got no IV, so none is passed here.
            aes.DecryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\Encrypted.dat", @"Data\Output.txt", key);

            // EncryptedWithIV.enc was written with iv, so the same iv is passed back.
            aes.DecryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\EncryptedWithIV.enc", @"Data\Output.txt", key, iv);

            aes.DecryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\EncryptedWithPassword.enc", @"Data\Output.txt", "pass phrase");

            aes.DecryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\EncryptedWithPassword.enc", @"Data\Output.txt", "pass phrase");

            // EncryptedWithPassword2.enc used SHA-512 to hash the pass phrase, so Sha512 must be
            // named again here.
            aes.DecryptFile(CipherAlgorithm.Aes_128_Cbc, @"Data\EncryptedWithPassword2.enc", @"Data\Output.txt", "pass phrase", HashAlgorithm.Sha512);
        }
    }
}
