using System.IO;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.Cms;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.Cms
{
    public class SignVerifyCmsStream
    {
        public static void Demo()
        {

            OpenSslCms cms = new OpenSslCms();

            // Every stream is opened here and closed by its own using block, since SignStream does
            // not close them.
            using (Stream dataToSign = File.OpenRead(@"Data\Input.txt"))
            using (Stream privateKey = File.OpenRead(@"Data\private_key.pem"))
            using (Stream publicKey = File.OpenRead(@"Data\public.crt"))
            using (Stream outputStream = File.Create(@"Data\signed.dat"))
            {

                // the stream will not get closed by the program so we must care about the closing
                // suppose we want to sign the data in the Stream and write it to another Stream
                cms.SignStream(dataToSign, privateKey, publicKey, outputStream,
                               false, // attached signature
                               HashAlgorithm.Sha1, true); // using the Sha1 hash - setting true to include encapsulated certificate

            }

            // Reopened only after the write above has closed signed.dat.
            using (Stream signedData = File.OpenRead(@"Data\signed.dat"))
            {
                // The signature is attached and includes the certificate, so the signed stream
                // alone is enough.
                cms.VerifyStream(signedData, (Certificate)null);
            }

        }
    }
}
