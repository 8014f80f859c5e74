using System;
using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class X509ExportDemo
    {
        /// <summary>
        /// Prints a certificate as Base64 DER and writes a copy to a new file.
        /// </summary>
        public static void Demo()
        {
            Certificate cert = Certificate.Load(@"Data\public.crt"); // certificate
            Console.WriteLine(
                // DER encode and base64 encode the certificate
                // I can use it inside another PEM file for example
                OpenSslUtil.X509ToString(cert));
            // True saves it Base64-encoded with PEM armor rather than as raw DER.
            OpenSslUtil.X509Save(cert, // the certificate
                @"Data\new.crt", // the path to new added certificate
                true); // save it Base64 encoded
        }
    }
}
