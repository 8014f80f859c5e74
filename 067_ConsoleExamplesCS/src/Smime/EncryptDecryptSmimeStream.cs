/*
 * Encrypts Data\Input.txt through streams into memory for Data\public.crt, then decrypts that
 * buffer into Data\Output.txt.
 */
using System.IO;

using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Smime
{
    public class EncryptDecryptSmimeStream
    {
        public static void Demo()
        {
            OpenSslSmime smime = new OpenSslSmime();
            // This buffer carries the encrypted envelope between the two steps without touching
            // disk.
            MemoryStream output = new MemoryStream();
            // encrypt
            using (Stream input = File.OpenRead(@"Data\Input.txt"))
                smime.EncryptStream(input, @"Data\public.crt", output, null);
            // decrypt
            using (Stream output2 = File.Create(@"Data\Output.txt"))
                smime.DecryptStream(output, @"Data\private_key.pem", output2);
        }
    }
}
