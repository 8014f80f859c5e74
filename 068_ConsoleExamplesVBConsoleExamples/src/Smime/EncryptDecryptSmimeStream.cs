using System.IO;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesVB.ConsoleExamplesVB.Smime
{
    public class EncryptDecryptSmimeStream
    {
        public EncryptDecryptSmimeStream()
        {
        }

        // This example shows how to encrypt and decrypt streams 
        public static void Demo()
        {
            // create new instance of OpenSslSmime
            OpenSslSmime smime = new OpenSslSmime();

            // Ciphertext is kept in memory, so the whole encrypted input must fit in RAM.
            MemoryStream encryptedMemoryStream = new MemoryStream();

            // encrypt the input.txt file to certain memory stream
            using (Stream sourceStream = File.OpenRead(@"Data\Input.txt"))
            {
                // EncryptStream writes to encryptedMemoryStream and leaves its position at the
                // end.
                smime.EncryptStream(sourceStream, @"Data\public.crt", encryptedMemoryStream, null, CmsCipherAlgorithm.Des3);
            }

            // get the encrypted content and decrypt it to another file
            using (Stream outStream = File.Create(@"Data\Output.txt"))
            {
                // The stream is read from its current position, which is still at the end after
                // encryption unless it is rewound.
                smime.DecryptStream(encryptedMemoryStream, @"Data\private_key.pem", outStream);
            }
        }
    }
}
