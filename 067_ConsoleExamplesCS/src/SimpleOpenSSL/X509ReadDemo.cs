/*
 * Reads Data\public.crt and prints its Subject to the console.
 */
using System;

using CalvoRia.OpenSsl;
using CalvoRia.OpenSsl.X509;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    public class X509ReadDemo
    {
        public static void Demo()
        {
            Console.WriteLine(OpenSslUtil.X509Read(@"Data\public.crt").Subject); // certificate path
        }
    }
}
