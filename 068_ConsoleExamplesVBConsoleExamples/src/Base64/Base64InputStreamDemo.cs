using System;
using System.Linq;
using System.Text;
using System.IO; //required for file access
using CalvoRia.Base64; //Base64 package
using CalvoRia.OpenSsl;  //OpenSSL wrapper for .Net

namespace ConsoleExamplesVB.ConsoleExamplesVB.Base64
{
    public class Base64InputStreamDemo
    {
        public Base64InputStreamDemo()
        {
        }

        /// <summary>
        /// Runs the reverse of the output-stream demo. It encodes a string first, then decodes it
        /// back by reading through Base64InputStream.
        /// </summary>
        public void Demo()
        {
            // The encoded text is turned into bytes below so that the decoding stream has a byte
            // source to read from.
            String encodedString = Base64Util.Encode("Hello World", true);

            //convert string to byte array, 
            //try with different encodings and see how they affect the output
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(@encodedString);

            //Create a MemoryStream with the byte buffer as a source
            using (System.IO.Stream sourceStream = new MemoryStream(byteArray))
            {
                //Create the decoding input stream
                using (Base64InputStream outputStream = new Base64InputStream(sourceStream))
                {
                    //Create a buffer to write to
                    using (MemoryStream resultBuffer = new System.IO.MemoryStream())
                    {
                        //copy the decoded data into the buffer using a 1k buffer
                        int bytesRead;
                        // The buffer size only sets how much is decoded per Read call. The output
                        // does not depend on it.
                        byte[] buff = new byte[1024];
                        // Each chunk is written with its actual length bytesRead. The loop stops
                        // when the decoding stream reports end of data with 0.
                        while ((bytesRead = outputStream.Read(buff, 0, buff.Length)) > 0)
                            resultBuffer.Write(buff, 0, bytesRead);

                        //print out the result
                        Console.WriteLine(
                            System.Text.Encoding.UTF8.GetString(resultBuffer.ToArray()));

                    }//close result stream
                }//close the decoding stream
            }//close source stream
        }

    }
}
