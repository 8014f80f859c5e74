using CalvoRia.OpenSsl.Rsa;
using System;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesCS.RSA
{
    public class RsaEncryptDecryptLargeData
    {
        public RsaEncryptDecryptLargeData()
        {
        }
        
        // This example shows how to encrypt and decrypt listels stream or file !

        public static void Main(string[] args)
        {
            // we will use the OpenSslRsa class ( you can create the keys with many other options, the output encoding is not only PEM !)
            OpenSslRsa rsa = new OpenSslRsa();

            // generate 1024 bit keypair
            KeyPair pair = rsa.GenerateRsaKeyPair(KeyLength.Length1024);
                    
            // let's say we want to encrypt "data" with 128bit Blowfish cipher, as an example and wish to encrypt the symmetric key with RSA for the receiver
            String randomKey = "my random symmetric key";
            
            // encrypt (or wrap) the key with RSA pkcs#1 padding, one of the many padding schemes supported.
            String encryptedRandomKey = rsa.EncryptString(randomKey, pair.Public, true, OpenSslRsa.Padding.Pkcs1);
            
            // now lets prepare everything we need for the Blowfish encryption
            OpenSslCipher cipher = new OpenSslCipher();
            
            // lets encrypt the file Blowfish 128 bit CBC mode, we use the key in raw mode, not meant to be a printable string
            cipher.EncryptFile(CipherAlgorithm.BlowfishCbc, @"Data\Input.txt", @"Data\Encrypted.bin", randomKey, false, true);
            
            // on the receiver side we for example receive the encrypted random key (encryptedKey) and the encrypted data (encrypted.bin)
            // first of all we must decrypt the encrypted symmetric key 
            String decryptedRandomKey = rsa.DecryptString(encryptedRandomKey, pair.Private, OpenSslRsa.Padding.Pkcs1);
            
            // now we are ready to decrypt
            cipher.DecryptFile(CipherAlgorithm.BlowfishCbc, @"Data\Encrypted.bin", @"Data\Decrypted.txt", decryptedRandomKey);
        }
    }
}
