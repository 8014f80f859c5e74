/*
 * Writes the UTF-8 bytes of "Hello World" through a Base64OutputStream into a MemoryStream, in
 * 1024-byte chunks, and prints what that MemoryStream holds as UTF-8 text.
 */
using System;
using System.IO;
using System.Text;
using CalvoRia.Base64;

namespace ConsoleExamplesCS.Base64
{
    public class Base64OutputStreamDemo
    {
        public void Demo()
        {
            using (Stream stream = new MemoryStream(Encoding.UTF8.GetBytes("Hello World")))
            {
                using (var encryptedStream = new MemoryStream())
                {
                    using (Stream encStream = new Base64OutputStream(encryptedStream))
                    { 
                        byte[] buffer = new byte[1024];
                        int read = 0;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Passing `read` instead of buffer.Length keeps leftover buffer bytes
                            // out of a short final chunk.
                            encStream.Write(buffer, 0, read);
                        }

                        // Closing encStream writes the last bytes and their padding before the
                        // output is printed.
                        encStream.Close();
                        // MemoryStream.ToArray still returns the written bytes even if closing
                        // encStream also closed encryptedStream.
                        Console.WriteLine(Encoding.UTF8.GetString(encryptedStream.ToArray()));
                    }
                }
            }
        }
    }
}
