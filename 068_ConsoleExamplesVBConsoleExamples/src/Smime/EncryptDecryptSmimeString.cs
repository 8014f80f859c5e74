using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Smime
{
    public class EncryptDecryptSmimeString
    {
        public EncryptDecryptSmimeString()
        {
        }

        // This first example shows how to encrypt and decrypt string. 
        public void Demo()
        {
            // create new instance of OpenSslSmime
            OpenSslSmime smime = new OpenSslSmime();

            string privateKeyPath = @"Data\private_key.pem";
            string certPath = @"Data\public.crt";
            // The encrypted result comes back as a string, so it can be stored or sent as text.
            string originalString = "Hello World";

            // encrypt the string
            string encryptedString = smime.EncryptString(originalString, certPath, null, CmsCipherAlgorithm.Des3);

            // decrypt the string
            string decryptedString = smime.DecryptString(encryptedString, privateKeyPath);
        }
    }
}
