using System.IO;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Cipher.AES
{
    class AesStreamDemo
    {
        public static void Main(string[] args)
        {

            OpenSslCipher aes = new OpenSslCipher();
            // generate key / initialization vector (check class description or OpenSSL Github wiki for more info)
            var key = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            var iv = new byte[] { 150, 9, 112, 39, 32, 5, 136, 219, 251, 43, 44, 191, 217, 236, 3, 106 };


            // MemoryStream keeps the ciphertext in memory so it can be decrypted without a
            // temporary file.
            MemoryStream encryptedStream = new MemoryStream();

            using (Stream input = File.OpenRead(@"Data\Input.txt"))
            {
                // Encryption leaves encryptedStream positioned at its end.
                aes.EncryptStream(CipherAlgorithm.Aes_256_Cbc, input, encryptedStream, key, iv);

            }

            // start decryption by resetting the stream position to the beginning
            encryptedStream.Position = 0;
            MemoryStream decryptedStream = new MemoryStream();


            // The same algorithm, key and IV as in the encryption must be used here.
            aes.DecryptStream(CipherAlgorithm.Aes_256_Cbc, encryptedStream, decryptedStream, key, iv);

            // after decryption is done we reset the stream position so we can save it or just read from the beginning
            decryptedStream.Position = 0;

        }
    }
}
