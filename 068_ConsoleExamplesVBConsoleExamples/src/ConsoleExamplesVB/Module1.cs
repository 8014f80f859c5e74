/*
 * Console entry point: Main runs a single demo, the RSA string encryption, so running another demo
 * means changing the call below.
 */
using System;
using CalvoRia.Base64;
using ConsoleExamplesVB.ConsoleExamplesVB.Keys;
using ConsoleExamplesVB.ConsoleExamplesVB.RSA;
using ConsoleExamplesVB.ConsoleExamplesVB.Smime;
using ConsoleExamplesVB.ConsoleExamplesVB.X509;
using ConsoleExamplesVB.ConsoleExamplesCS.RSA;

namespace ConsoleExamplesVB
{
    internal static class Module1
    {
        [STAThread]
        public static void Main()
        {
            RsaEncryption.Demo();
        }
    }
}
