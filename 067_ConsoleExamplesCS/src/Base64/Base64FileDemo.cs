using CalvoRia.Base64;

namespace ConsoleExamplesCS.Base64
{
    public class Base64FileDemo
    {
        public void Demo()
        {
            // convert to Base64
            Base64Util.Encode(@"Data\Input.txt", @"Data\Output.txt", true);

            // convert back to normal text
            Base64Util.Decode(@"Data\Output.txt", @"Data\Decoded.txt");
        }
    }
}
