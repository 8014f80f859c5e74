using System.Linq;

using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Encrypts and decrypts a file twice, first with an explicit IV and salt, then with a
    /// password.
    /// </summary>
    public class EncryptDecryptFile
    {
        public void Demo()
        {
            // 16 bytes is one AES block, the IV size for every AES key length.
            byte[] IV = new byte[] { 0X32, 0XC7, 0X0A, 0X9F, 0X84, 0X37, 0XEC, 0XBD, 0X33, 0XF3, 0XF4, 0X5B, 0X11, 0X88,
				0x27, 0xE6 };

            // placeholder salt, replace with your own value
            byte[] SALT = new byte[] { 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00,
				0X00, 0x00, 0x00 };

            // The key is derived from the IV and salt alone, so decryption needs exactly the same
            // IV, salt and algorithm.
            OpenSslUtil.Encrypt(@"Data\Input.txt",//the input file
                @"Data\encrypted.dat",//encrypted output file
                CipherAlgorithm.Aes_256, // any algorithm, AES128, AES192...
                IV,
                SALT);
            OpenSslUtil.Decrypt(@"Data\encrypted.dat",//file to be decrypted
                @"Data\output.txt",//output file
                CipherAlgorithm.Aes_256, // IV, SALT, Algorithm, password MUST MATCH 
                IV,
                SALT);

            // Overwrites encrypted.dat and output.txt from the first round.
            string password = "my password";
            // it can derive the IV and SALT from the password 
            OpenSslUtil.Encrypt(@"Data\Input.txt",//the input file
                @"Data\encrypted.dat",//encrypted output file
                CipherAlgorithm.Aes_256, // any algorithm, AES128, AES192...
                password, // using password instead of IV and SALT
                HashAlgorithm.Sha1); // when using password, you also need to choose key derivation function

            OpenSslUtil.Decrypt(@"Data\encrypted.dat",//file to be decrypted
                 @"Data\output.txt",//output file
                 CipherAlgorithm.Aes_256,
                 password,
                 HashAlgorithm.Sha1);
        }
    }
}
