/*
 * Encrypts the bytes of iv2 four ways with AES-256-CBC through OpenSslCipher and decrypts each
 * result. The four ways are a key alone, key and IV, the pass phrase "my password", and the same
 * phrase hashed with SHA-512. Each decryption passes the same algorithm and key material as the
 * encryption it undoes.
 */
using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Cipher.AES
{
    class AesBytesDemo
    {
        public static void Main(string[] args)
        {

            OpenSslCipher cipher = new OpenSslCipher();
            // generate key / initialization vector (check class description or OpenSSL Github wiki for more info)
            var key = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            // iv2 below has the same values as iv but is a separate array, used as the data to
            // encrypt.
            var iv = new byte[] { 150, 9, 112, 39, 32, 5, 136, 219, 251, 43, 44, 191, 217, 236, 3, 106 };
            var iv2 = new byte[] { 150, 9, 112, 39, 32, 5, 136, 219, 251, 43, 44, 191, 217, 236, 3, 106 };

            var encrypted = cipher.EncryptBytes(CipherAlgorithm.Aes_256_Cbc, iv2, key, false);

            var encrypted2 = cipher.EncryptBytes(CipherAlgorithm.Aes_256_Cbc, iv2, key, iv, false);

            // use a password instead of key / iv
            var encrypted3 = cipher.EncryptBytes(CipherAlgorithm.Aes_256_Cbc, iv2, "my password", HashAlgorithm.Sha256, false);
            var encrypted4 = cipher.EncryptBytes(CipherAlgorithm.Aes_256_Cbc, iv2, "my password", HashAlgorithm.Sha512, false);



            cipher.DecryptBytes(CipherAlgorithm.Aes_256_Cbc, encrypted, key);
            cipher.DecryptBytes(CipherAlgorithm.Aes_256_Cbc, encrypted2, key, iv);
            cipher.DecryptBytes(CipherAlgorithm.Aes_256_Cbc, encrypted3, "my password");
            // encrypted4 used SHA-512 for the pass phrase, so the same hash is named when
            // decrypting it.
            cipher.DecryptBytes(CipherAlgorithm.Aes_256_Cbc, encrypted4, "my password", HashAlgorithm.Sha512);

        }
    }
}
