/*
 * Encodes "Hello World" with Base64Util and puts that text's UTF-8 bytes in a MemoryStream. It
 * reads them through a Base64InputStream in 1024-byte chunks into a second MemoryStream, then
 * prints the collected bytes as UTF-8 text.
 */
using System;
using System.IO;
using System.Text;
using CalvoRia.Base64;

namespace ConsoleExamplesCS.Base64
{
    public class Base64InputStreamDemo
    {
        public void Demo()
        {
            var original = Base64Util.Encode("Hello World", true);

            using (Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(original)))
            {
                using (Stream encStream = new Base64InputStream(stream))
                { 
                    using (var encryptedStream = new MemoryStream())
                    {
                        byte[] buffer = new byte[1024];
                        int read = 0;
                        // Read returns 0 at end of input, which ends the loop.
                        while ((read = encStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Only `read` bytes are copied, so a short final chunk adds nothing
                            // extra.
                            encryptedStream.Write(buffer, 0, read);
                        }

                        Console.WriteLine(Encoding.UTF8.GetString(encryptedStream.ToArray()));
                    }
                }
            }
        }
    }
}
