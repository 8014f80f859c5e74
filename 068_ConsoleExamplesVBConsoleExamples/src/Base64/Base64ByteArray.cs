using System.IO; //required for file access
using CalvoRia.Base64; //Base64 package
using CalvoRia.OpenSsl;  //OpenSSL wrapper for .Net

namespace ConsoleExamplesVB.ConsoleExamplesVB.Base64
{
    public class Base64ByteArray
    {
        public Base64ByteArray()
        {
        }

        /// <summary>
        /// Round-trips five bytes. Decode takes the encoded string unchanged, so decoded is
        /// expected to hold 1, 2, 3, 4, 5 again.
        /// </summary>
        public void Demo()
        {
            //Create a byte array
            byte[] byteArray = { 1, 2, 3, 4, 5 };

            //Encode
            string encoded = Base64Util.Encode(byteArray, true);

            //Decode
            byte[] decoded = Base64Util.Decode(encoded);

        }
    }
}
