/*
 * Encodes a five-byte array to Base64 and decodes the result straight back, discarding the decoded
 * bytes.
 */
using CalvoRia.Base64;

namespace ConsoleExamplesCS.Base64
{
    public class Base64ByteArray
    {
        public void Demo()
        {
            var originalByteArray = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05 };

            Base64Util.Decode(Base64Util.Encode(originalByteArray, true));
        }
    }
}
