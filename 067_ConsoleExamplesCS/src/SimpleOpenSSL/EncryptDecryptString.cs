using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Same two approaches as EncryptDecryptFile, applied to a string with Base64 output.
    /// </summary>
    public class EncryptDecryptString
    {
        public void Demo()
        {
            byte[] IV = new byte[] { 0X32, 0XC7, 0X0A, 0X9F, 0X84, 0X37, 0XEC, 0XBD, 0X33, 0XF3, 0XF4, 0X5B, 0X11, 0X88,
				0x27, 0xE6 };

            // placeholder salt, replace with your own value
            byte[] SALT = new byte[] { 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00,
				0X00, 0x00, 0x00 };
            // Base64 output can be stored as text; DecryptString then takes the Base64 form.
            bool base64EncodeResult = true;
            // IV and SALT
            string encryptedBase64 = OpenSslUtil.EncryptString("Hello world",
                CipherAlgorithm.Aes_256, // any algorithm, AES128, AES192...
                IV,
                SALT,
                base64EncodeResult); // base64Encode the result or not 

            // it will decrypted to "Hello world"
            OpenSslUtil.DecryptString(encryptedBase64, // string to be decrypted, 
                CipherAlgorithm.Aes_256, // IV, SALT and Algorithm MUST MATCH the ones used for the encryption
                IV,
                SALT);

            // password
            string password = "my password";

            // AES256, the password and SHA1 must all match on decryption or a different key is
            // derived.
            string encryptedBase642 = OpenSslUtil.EncryptString("Hello world",
                CipherAlgorithm.Aes_256, // any algorithm, AES128, AES192...
                password,
                HashAlgorithm.Sha1, // when using password, you also need to choose key derivation function
                base64EncodeResult); // base64Encode the result or not 

            // it will decrypted to "Hello world"
            OpenSslUtil.DecryptString(encryptedBase642, // string to be decrypted
                CipherAlgorithm.Aes_256, // IV, SALT and Algorithm MUST MATCH the ones used for the encryption
                password, // password MUST MATCH
                HashAlgorithm.Sha1);


        }
    }
}
