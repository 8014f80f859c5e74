/*
 * Demonstrates how to encrypt/decrypt file using AES
 */

using System;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cipher.AES
{
    class AesFileDemo
    {
        public AesFileDemo()
        {
        }

        /// <summary>
        /// Four files are encrypted, then decrypted, each with the settings of its own encrypt
        /// call. All decrypts write to Data\Output.txt, so each one replaces the previous result.
        /// </summary>
        public static void Main(String[] args)
        {
            OpenSslCipher cipher = new OpenSslCipher();

            //use an input file with some dummy text

            // Encrypt using key without an explicit IV, 
            // otherwise with a key and IV use the other overloaded method
            byte[] key = new byte[32]; // use your own 256-bit key
            // The same iv must be given to both EncryptFile and DecryptFile for
            // EncryptedWithIV.enc.
            byte[] iv = Convert.FromBase64String("lglwJyAFiNv7Kyy/2ez7BA==");

            // with salt
            bool useSalt = true;

            // Encrypt with a key
            cipher.EncryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\Input.txt",
                @"Data\Encrypted.dat",
                key,
                false, true);

            // with specific IV
            cipher.EncryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\Input.txt",
                @"Data\EncryptedWithIV.enc",
                key,
                iv,
                false, true);

            //alternatively use a password
            cipher.EncryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\Input.txt",
                @"Data\EncryptedWithPassword.enc",
                "pass phrase",
                useSalt, true);

            // or explicitly specify the hash for the password
            cipher.EncryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\Input.txt",
                @"Data\EncryptedWithPassword2.enc",
                "pass phrase",
                HashAlgorithm.Sha512,
                false, true);

            //decrypt with a key
            cipher.DecryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\Encrypted.dat",
                @"Data\Output.txt",
                key);

            //decrypt with a key && specific initialization vector
            cipher.DecryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\EncryptedWithIV.enc",
                @"Data\Output.txt",
                key,
                iv);

            //decrypt with a password
            cipher.DecryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\EncryptedWithPassword.enc",
                @"Data\Output.txt",
                "pass phrase");

            //decrypt again with a password
            cipher.DecryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\EncryptedWithPassword.enc",
                @"Data\Output.txt",
                "pass phrase");

            // SHA512 is repeated because EncryptedWithPassword2.enc was produced with it. The
            // password alone would not decrypt this file.
            cipher.DecryptFile(CipherAlgorithm.Aes_256_Cbc,
                    @"Data\EncryptedWithPassword2.enc",
                @"Data\Output.txt",
                "pass phrase",
                HashAlgorithm.Sha512);
        }
    }
}
