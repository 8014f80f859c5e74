/*
 * Demonstrates how to encrypt/decrypt using AES streams
 */
using System;
using System.IO;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Cipher.AES
{
    /// <summary>
    /// Encrypts Data\Input.txt into Data\Encrypted.aes with AES-128-CBC, then decrypts that file
    /// back into a memory stream using the same key and IV.
    /// </summary>
    class AesStreamDemo
    {
        public AesStreamDemo()
        {
        }

        public static void Main(String[] args)
        {
            OpenSslCipher cipher = new OpenSslCipher();

            // the key and IV to use
            byte[] key = new byte[16]; // use your own 128-bit key
            byte[] iv = Convert.FromBase64String("lglwJyAFiNv7Kyy/2ez7BA==");

            // Receives the output of DecryptStream below; it is held in memory, not written to a
            // file.
            Stream encrypted;
            // The nested using blocks close Encrypted.aes before it is reopened for reading;
            // File.Create holds it unshared, so an earlier File.OpenRead would throw.
            using (Stream plainInput = File.OpenRead(@"Data\Input.txt"))
            {
                using (Stream encryptedOutput = File.Create(@"Data\Encrypted.aes"))
                {

                    cipher.EncryptStream(CipherAlgorithm.Aes_128_Cbc,
                            plainInput,
                        encryptedOutput,
                        key,
                        iv,
                        false, true);
                }
            }

            encrypted = new MemoryStream();

            // Decrypt
            using (Stream encryptedInput = File.OpenRead(@"Data\Encrypted.aes"))
            {
                // Needs the same key and iv that EncryptStream used above.
                cipher.DecryptStream(CipherAlgorithm.Aes_128_Cbc,
                        encryptedInput,
                    encrypted,
                    key,
                    iv);
            }

            // Rewinds the stream so a later reader starts at the first decrypted byte rather than
            // at its end.
            encrypted.Position = 0;

        }
    }
}
