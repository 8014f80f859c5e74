/*
 * Entry point that runs the AES byte, file, stream and string demos and then the CMS
 * sign-and-verify demo, passing the same args, then waits for Enter.
 */
using System;
using ConsoleExamplesCS;

namespace ConsoleExamplesCS
{
    class Program
    {
        static void Main(string[] args)
        {
            // The byte demo runs once before the heading and again after it.
            ConsoleExamplesCS.Cipher.AES.AesBytesDemo.Main(args);
            Console.WriteLine("AES tests");
            ConsoleExamplesCS.Cipher.AES.AesBytesDemo.Main(args);
            ConsoleExamplesCS.Cipher.AES.AesFileDemo.Main(args);
            ConsoleExamplesCS.Cipher.AES.AesStreamDemo.Main(args);
            ConsoleExamplesCS.Cipher.AES.AesStringDemo.Main(args);
            ConsoleExamplesCS.Cms.SignVerifyCmsFile.Demo();
            
            Console.WriteLine("===================================");
            Console.WriteLine("   Tests finished");
            Console.WriteLine("===================================");
            Console.ReadLine();
        }

    }


    
}
