using System;
using CalvoRia.OpenSsl;
using System.IO;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Prints the SHA-1 digest of a file as hex.
    /// </summary>
    public class DigestDemo
    {
        public static void Demo()
        {
            // Hex output is twice the digest length, so SHA-1's 20 bytes print as 40 characters.
            Console.WriteLine(OpenSslUtil.ByteArrayToHex(
                // MD5, SHA-1, SHA-256, etc
                // choose the algorithm that you wish
                OpenSslUtil.Digest(new FileInfo(@"Data\Input.txt"), 
                HashAlgorithm.Sha1)));
        }
    }
}
