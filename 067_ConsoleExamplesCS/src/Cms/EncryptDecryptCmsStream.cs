using System.IO;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Cms
{
    public class EncryptDecryptCmsStream
    {
        public static void Demo()
        {

            OpenSslCms cms = new OpenSslCms();


            // The EncryptionAlgorithm value is cast to CmsCipherAlgorithm before it is passed to
            // EncryptStream.
            OpenSslCms.EncryptionAlgorithm algorithm = OpenSslCms.EncryptionAlgorithm.Aes256;
            bool includeKeyID = true;

            // We encrypt the Stream with the given public key (using a X509 certificate). The resulting data is written to another stream
            Stream outputStream = new MemoryStream();
            using (Stream inputStream = File.OpenRead(@"Data\Input.txt"))
            {

                // The MemoryStream is left open after this call, so it can be rewound and read
                // below.
                cms.EncryptStream(inputStream, @"Data\public.crt", outputStream, (CmsCipherAlgorithm)algorithm, includeKeyID);

            }

            // Writing leaves the position at the end, so without this reset decryption would read
            // nothing.
            outputStream.Position = 0;

            using (Stream stream2 = File.Create(@"Data\Output.txt"))
            {

                // The decrypted bytes go straight into Output.txt, which is closed when the using
                // block ends.
                cms.DecryptStream(outputStream, @"Data\private_key.pem", stream2);
            }
        }
    }
}
