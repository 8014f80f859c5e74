using System;
using System.Linq;
using System.Text;
using System.IO; //required for file access
using CalvoRia.Base64; //Base64 package
using CalvoRia.OpenSsl;  //OpenSSL wrapper for .Net

namespace ConsoleExamplesVB.ConsoleExamplesVB.Base64
{
    public class Base64OutputStreamDemo
    {
        public Base64OutputStreamDemo()
        {
        }

        /// <summary>
        /// Encodes "Hello World" through a stream wrapper rather than in one call. The result is
        /// read only after the encoding stream has been disposed, so any data it still holds has
        /// been written to resultBuffer.
        /// </summary>
        public void Demo()
        {

            //convert string to byte array, 
            //try with different encodings and see how they affect the output
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(@"Hello World");

            //Create a MemoryStream with the byte buffer as a source
            using (System.IO.Stream sourceStream = new MemoryStream(byteArray))
            {
                //Create a buffer to write to
                using (MemoryStream resultBuffer = new System.IO.MemoryStream())
                {
                    //Create the output stream required 
                    using (System.IO.Stream outputStream = new Base64OutputStream(resultBuffer))
                    {
                        //copy the source stream into the output stream using a 1k buffer
                        int bytesRead;
                        // The 1024-byte buffer only limits the chunk size. The 11 UTF-8 bytes of
                        // "Hello World" are copied in a single pass.
                        byte[] buff = new byte[1024];
                        // Read returns 0 only at end of stream, which ends the loop. Writing
                        // bytesRead rather than buff.Length keeps leftover buffer bytes out of the
                        // encoder.
                        while ((bytesRead = sourceStream.Read(buff, 0, buff.Length)) > 0)
                            outputStream.Write(buff, 0, bytesRead);

                    }//close and flush pending data in the output stream

                    //print out the result
                    Console.WriteLine(
                        System.Text.Encoding.UTF8.GetString(resultBuffer.ToArray()));

                }//close result stream
            }//close source stream
        }

    }
}
