/*
 * Demonstrates how to encrypt/decrypt bytes using AES
 */

using System;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cipher.AES
{
    class AesBytesDemo
    {

        public AesBytesDemo()
        {
        }

        /// <summary>
        /// Each decrypt below must use the same algorithm, key, IV and password as the encrypt call
        /// whose output it takes. Otherwise decryption fails or returns different bytes.
        /// </summary>
        public static void Main(String[] args)
        {
            // One cipher instance serves all the encrypt and decrypt calls in this method.
            OpenSslCipher cipher = new OpenSslCipher();

            // the data to encrypt, it could be any bytes you want
            byte[] data = Convert.FromBase64String("lglwJyAFiNv7Kyy/2ez7BA==");

            // the key to use for encryption demo (use your own 128-bit key)
            byte[] key = new byte[16];

            // the iv to use (just demo)
            byte[] iv = Convert.FromBase64String("lglwJyAFiNv7Kyy/2ez7BA==");

            // salt for the password encryption
            bool usePassword = true;

            // in most cases you don't need to use the salt
            bool useSalt = false;

            // Encrypt using a key and iv
            byte[] saltedPrefixedEncrypted = cipher.EncryptBytes(CipherAlgorithm.Aes_128_Cbc, data, key, useSalt);

            // This overload takes the IV explicitly, so decrypting its output needs the same iv as
            // well as the key.
            byte[] saltedPrefixedEncryptedBase64 = cipher.EncryptBytes(CipherAlgorithm.Aes_128_Cbc, data, key, iv, useSalt);

            //Encrypt using a password
            byte[] passwordEncryptedBinarySalted = cipher.EncryptBytes(CipherAlgorithm.Aes_128_Cbc, data, "my password", usePassword);

            //explicitly specify the hash for the password
            byte[] passwordEncryptedBinaryUnsalted = cipher.EncryptBytes(CipherAlgorithm.Aes_128_Cbc, data, "my password", HashAlgorithm.Sha512, false);

            // decrypt
            byte[] decrypted = cipher.DecryptBytes(CipherAlgorithm.Aes_128_Cbc, saltedPrefixedEncrypted, key);

            // Passes the same key and iv that produced saltedPrefixedEncryptedBase64.
            decrypted = cipher.DecryptBytes(CipherAlgorithm.Aes_128_Cbc, saltedPrefixedEncryptedBase64, key, iv);

            // No hash is named here, so the password is hashed the same way as in the encrypt call
            // that also named none.
            decrypted = cipher.DecryptBytes(CipherAlgorithm.Aes_128_Cbc, passwordEncryptedBinarySalted, "my password");

            // SHA512 must be repeated here because the matching encrypt call named it. Leaving it
            // out would derive a different key from "my password".
            decrypted = cipher.DecryptBytes(CipherAlgorithm.Aes_128_Cbc, passwordEncryptedBinaryUnsalted, "my password", HashAlgorithm.Sha512);

        }
    }
}
