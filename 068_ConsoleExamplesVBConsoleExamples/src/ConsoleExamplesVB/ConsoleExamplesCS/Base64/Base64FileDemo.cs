using CalvoRia.Base64;

namespace ConsoleExamplesVB.ConsoleExamplesCS.Base64
{
    public class Base64FileDemo
    {
        public Base64FileDemo()
        {
        }

        public void Demo()
        {
            // Base64 encode the input file to the output file
            // We can mark the output to be urlsafe or not
            Base64Util.Encode(@"Data\Input.txt", @"Data\Output.txt", true);

            // Base64 decode the input file to the decoded file
            Base64Util.Decode(@"Data\Output.txt", @"Data\Decoded.txt");
        }
    }
}
