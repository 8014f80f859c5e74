using System.Text;
using CalvoRia.Base64;

namespace ConsoleExamplesCS.Base64
{
    public class Base64StringDemo
    {
        public void Demo()
        {
            // convert to Base64
            string encoded = Base64Util.Encode("Hello World", true);

            // convert back to normal text
            var decoded = Base64Util.Decode(encoded);

            // this conversion is done via UTF-8, maybe not appropriate for binary data 
            Encoding.UTF8.GetString(decoded);
        }
    }
}
