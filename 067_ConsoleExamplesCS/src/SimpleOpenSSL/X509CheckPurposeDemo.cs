using System;

using CalvoRia.OpenSsl; // the DLL
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Checks whether a certificate's key usages allow digital signatures.
    /// </summary>
    public class X509CheckPurposeDemo
    {
        public static void Demo()
        {
            if (OpenSslUtil.X509CheckPurpose(OpenSslUtil.X509Read(@"Data\public.crt"), // the certificate
                KeyUsages.DigitalSignature) // the usages that I want to allow, in this case Digital Signature
                )
                Console.WriteLine("Allows usage for digital signatures!");
            else
                Console.WriteLine("Disallows usage for digital signatures!");

        }
    }
}
