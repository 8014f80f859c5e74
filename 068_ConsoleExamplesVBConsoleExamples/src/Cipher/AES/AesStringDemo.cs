/*
 * Demonstrates how to encrypt/decrypt strings using AES
 */
using System;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cipher.AES
{
    class AesStringDemo
    {
        public AesStringDemo()
        {
        }

        /// <summary>
        /// Each DecryptString call pairs with one EncryptString call and repeats its key, iv,
        /// password or hash.
        /// </summary>
        public static void Main(String[] args)
        {
            OpenSslCipher cipher = new OpenSslCipher();

            // Encrypt using key without an explicit IV, 
            // otherwise with a key and IV use the other overloaded method
            byte[] key = new byte[16]; // use your own 128-bit key
            // Only encrypt2 uses this iv, so only its decrypt call passes it.
            byte[] iv = Convert.FromBase64String("lglwJyAFiNv7Kyy/2ez7BA==");

            // a secret message
            String message = "Hello World";

            // with salt
            bool useSalt = true;

            // enclose the encrypted data in lines
            bool encloseInLines = true;
            // encrypt using a key
            String encrypted = cipher.EncryptString(CipherAlgorithm.Aes_128_Cbc,
                    message,
                key,
                    useSalt,
                encloseInLines);

            // encrypt using a key and an explicit IV
            String encrypt2 = cipher.EncryptString(CipherAlgorithm.Aes_128_Cbc,
                    message,
                key,
                iv,
                    false, encloseInLines);

            // encrypt using a password
            String encrypted3 = cipher.EncryptString(CipherAlgorithm.Aes_128_Cbc,
                    message,
                    "my password",
                    false, encloseInLines);

            // encrypt using a password but specify the hash algorithm explicitly
            String encrypted4 = cipher.EncryptString(CipherAlgorithm.Aes_128_Cbc,
                    message,
                    "my password",
                HashAlgorithm.Sha512,
                    false, encloseInLines);

            //decrypt using key 	
            String decrypted = cipher.DecryptString(CipherAlgorithm.Aes_128_Cbc,
                encrypted,
                key);

            // The iv must match the one passed when encrypt2 was produced.
            decrypted = cipher.DecryptString(CipherAlgorithm.Aes_128_Cbc,
                encrypt2,
                key,
                iv);

            // decrypt using a password
            decrypted = cipher.DecryptString(CipherAlgorithm.Aes_128_Cbc,
                encrypted3,
                "my password");

            // we know that the hash is SHA512 so we specify it explicitly
            decrypted = cipher.DecryptString(CipherAlgorithm.Aes_128_Cbc,
                encrypted4,
                "my password",
                HashAlgorithm.Sha512);
        }

    }
}
