using System;
using System.Text;
using System.IO; //required for file access
using CalvoRia.Base64; //Base64 package
using CalvoRia.OpenSsl;  //OpenSSL wrapper for .Net

namespace ConsoleExamplesVB.ConsoleExamplesVB.Base64
{
    public class Base64StringDemo
    {
        public Base64StringDemo()
        {
        }

        /// <summary>
        /// The decoded bytes are turned back into text with UTF-8. The text only matches dataString
        /// if Encode turned the string into bytes with a compatible encoding.
        /// </summary>
        public void Demo()
        {

            //Create a string
            String dataString = "Hello World";

            //Encode
            String encoded = Base64Util.Encode(dataString, true);

            //Decode
            byte[] decoded = Base64Util.Decode(encoded);

            //Write out as UTF8
            String outputString = System.Text.UTF8Encoding.UTF8.GetString(decoded, 0, decoded.Length);
        }
    }
}
